/*
 * Reminder kinds for shift and break starts and stops, each with an early variant; Unknown is
 * first and so is the default value.
 */
namespace TimesheetExpress.Models
{
    public enum UserReminderType
    {
        Unknown,
        ShiftEarlyStart,
        ShiftStart,
        BreakEarlyStart,
        BreakStart,
        BreakEarlyStop,
        BreakStop,
        ShiftEarlyStop,
        ShiftStop
    }
}
