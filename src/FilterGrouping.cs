/*
 * Ways to group filtered entries: expanded, weekly or daily.
 */
namespace TimesheetExpress
{
    public enum FilterGrouping
    {
        Expanded,
        Weekly,
        Daily
    };
}
