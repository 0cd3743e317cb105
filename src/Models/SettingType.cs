/*
 * Settings sections, from app info and categories through profile and teams to working hours.
 */
namespace TimesheetExpress.Models
{
    public enum SettingType
    {
        AppInfo,
        Categories,
        Logout,
        Permissions,
        Profile,
        Reports,
        Subscription,
        System,
        Teams,
        TeamMembership,
        WorkingHours
    }
}
