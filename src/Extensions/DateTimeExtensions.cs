/*
 * Date helpers: Monday-based weekday numbers, the timesheet period a date falls in (from the
 * system settings' period start date and weeks per period), week starts, day differences, and the
 * short human-readable date texts shown in lists.
 */
using System;
using System.Globalization;
using TimesheetExpress.ViewModels;

namespace TimesheetExpress.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Monday = 0 ... Sunday = 6.
        /// </summary>
        public static int FromMonday(this DayOfWeek dayOfWeek)
        {
            return ((int)dayOfWeek + 6) % 7;
        }

        /// <summary>
        /// Number of the period the date falls in, counted from the settings' period start date in
        /// periods of WeeksInPeriodIndex + 1 weeks; dates before the start get negative numbers.
        /// </summary>
        public static int CalculatePeriodIndex(this DateTime date)
        {
            var settings = ViewModelLocator.TimesheetListViewModel.SystemSettings;
            var start = settings != null ? settings.PeriodStartDate : DateTime.MinValue.Date;
            var periodDays = 7 * ((settings != null ? settings.WeeksInPeriodIndex : 0) + 1);

            return (int)Math.Floor((date.Date - start).TotalDays / periodDays);
        }

        /// <summary>
        /// The latest date on or before this one that falls on the given first day of the week,
        /// where firstDayOfWeek holds a Monday-based number (see FromMonday).
        /// </summary>
        public static DateTime CalculatePeriodStartDate(this DateTime date, DayOfWeek firstDayOfWeek)
        {
            var daysSinceStart = (date.DayOfWeek.FromMonday() - (int)firstDayOfWeek + 7) % 7;
            return date.Date.AddDays(-daysSinceStart);
        }

        /// <summary>
        /// Whole days from this date to the other; negative when the other is earlier.
        /// </summary>
        public static int DaysBetween(this DateTime date, DateTime other)
        {
            return (other.Date - date.Date).Days;
        }

        public static string ToHumanDateMedium(this DateTime date)
        {
            return date.ToString("ddd d MMM yyyy", CultureInfo.CurrentCulture);
        }

        public static string ToHumanDayOfWeek(this DateTime date)
        {
            return date.ToString("dddd", CultureInfo.CurrentCulture);
        }

        public static string ToHumanDateTimeShort(this DateTime date)
        {
            return date.ToString("d MMM HH:mm", CultureInfo.CurrentCulture);
        }

        public static string ToHumanDateTimeShort(this DateTimeOffset date)
        {
            return date.LocalDateTime.ToHumanDateTimeShort();
        }

        public static bool IsNotNull(this object value)
        {
            return value != null;
        }
    }
}
