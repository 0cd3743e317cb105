/*
 * Date ranges for filtering, from all entries through fixed day counts to today.
 */
namespace TimesheetExpress
{
    public enum FilterDayRange
    {
        All,
        Last60Days,
        Last30Days,
        Last28Days,
        Last21Days,
        Last14Days,
        Last7Days,
        Today
    };
}
