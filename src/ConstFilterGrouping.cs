/*
 * Codes stored in SystemSettingItem.FilterGroupMode, in the order of FilterGrouping.
 */
namespace TimesheetExpress
{
    public static class ConstFilterGrouping
    {
        public const int EXPANDED = 0;
        public const int WEEKLY = 1;
        public const int DAILY = 2;
    }
}
