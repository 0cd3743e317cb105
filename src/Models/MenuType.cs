/*
 * Menu destinations, from activities and timesheets through login and register to settings, rating
 * and help.
 */
namespace TimesheetExpress.Models
{
    public enum MenuType
    {
        Activities,
        Timesheets,
        Messages,
        Reports,
        Exports,
        Reminders,
        Login,
        Register,
        Settings,
        Rating,
        Help
    }
}
