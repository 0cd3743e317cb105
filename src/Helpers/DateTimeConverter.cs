using System;

namespace TimesheetExpress.Helpers
{
    /// <summary>
    /// Moves a time of day between a DateTime (today's date) and a TimeSpan.
    /// </summary>
    public static class DateTimeConverter
    {
        public static TimeSpan? DateTimeToTimeSpan(DateTime dateTime)
        {
            return dateTime.TimeOfDay;
        }

        public static DateTime? TimeSpanToDateTime(TimeSpan timeSpan)
        {
            return DateTime.Today + timeSpan;
        }
    }
}
