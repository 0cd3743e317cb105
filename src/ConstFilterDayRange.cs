/*
 * Codes stored in SystemSettingItem.FilterVisibleDays. A LAST_n code is also the number of days
 * shown, and ALL (-1) means no day limit.
 */
namespace TimesheetExpress
{
    public static class ConstFilterDayRange
    {
        public const int ALL = -1;
        public const int TODAY = 0;
        public const int LAST_7_DAYS = 7;
        public const int LAST_14_DAYS = 14;
        public const int LAST_21_DAYS = 21;
        public const int LAST_28_DAYS = 28;
        public const int LAST_30_DAYS = 30;
        public const int LAST_60_DAYS = 60;
    }
}
