/*
 * Stored schedule row for one day of a week: shift start and stop times, break start and stop
 * times with their offsets, the day's index and description, increment values, a shift-reminder
 * switch, a total held as ticks, and the week's index.
 */
using System;

namespace TimesheetExpress.Models
{
    public class WorkdayItemBase : TimesheetExpressData
    {
        public DateTimeOffset BreakStartTimeUTC { get; set; }
        public DateTimeOffset BreakStopTimeUTC { get; set; }
        public string DayOfWeekDescription { get; set; }
        public int DayOfWeekIndex { get; set; }
        public int HoursIncrement { get; set; }
        public int MinutesIncrement { get; set; }
        public bool ShiftReminderEnabled { get; set; }
        public DateTimeOffset StartTimeUTC { get; set; }
        public DateTimeOffset StopTimeUTC { get; set; }
        public long TotalTicks { get; set; }
        public int WeekIndex { get; set; }

    }
}
