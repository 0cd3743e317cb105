/*
 * Hands out one shared instance of each view model, created on first use. Clear drops them all so
 * the next use after a login, logout or sync builds them again from fresh data.
 */
namespace TimesheetExpress.ViewModels
{
    /// <summary>
    /// Each property reads its backing field and, when that is null, creates the view model with
    /// ??= and stores it, so every later read returns the same object until Clear runs.
    /// TimesheetListActiveViewModel and TimesheetListViewModel are two separate
    /// TimesheetListViewModel objects, so the active list and the full list keep their own state.
    /// </summary>
    public static class ViewModelLocator
    {
        /// <summary>
        /// One backing field per property; null means the view model has not been built yet or was
        /// dropped by Clear.
        /// </summary>
        static CategoryListViewModel categoryListViewModel;
        static FlyoutMenuViewModel flyoutMenuViewModel;
        static MessageListViewModel messageListViewModel;
        static SettingsViewModel settingsViewModel;
        static SystemSettingItemViewModel systemSettingItemListViewModel;
        static TeamListViewModel teamListViewModel;
        static TimesheetListViewModel timesheetListActiveViewModel;
        static ExportViewModel timesheetListExportViewModel;
        static TimesheetListViewModel timesheetListViewModel;
        static UserItemViewModel userItemViewModel;
        static WorkdayListViewModel workdayListViewModel;

        public static CategoryListViewModel CategoryListViewModel => categoryListViewModel ??= new CategoryListViewModel();
        public static FlyoutMenuViewModel FlyoutMenuViewModel => flyoutMenuViewModel ??= new FlyoutMenuViewModel();
        public static MessageListViewModel MessageListViewModel => messageListViewModel ??= new MessageListViewModel();
        public static SettingsViewModel SettingsViewModel => settingsViewModel ??= new SettingsViewModel();
        public static SystemSettingItemViewModel SystemSettingItemListViewModel => systemSettingItemListViewModel ??= new SystemSettingItemViewModel();
        public static TeamListViewModel TeamListViewModel => teamListViewModel ??= new TeamListViewModel();
        public static TimesheetListViewModel TimesheetListActiveViewModel => timesheetListActiveViewModel ??= new TimesheetListViewModel();
        public static ExportViewModel TimesheetListExportViewModel => timesheetListExportViewModel ??= new ExportViewModel();
        public static TimesheetListViewModel TimesheetListViewModel => timesheetListViewModel ??= new TimesheetListViewModel();
        public static UserItemViewModel UserItemViewModel => userItemViewModel ??= new UserItemViewModel();
        public static WorkdayListViewModel WorkdayListViewModel => workdayListViewModel ??= new WorkdayListViewModel();

        /// <summary>
        /// Only the fields are reset. A page that already stored one of these objects keeps using
        /// the old one, and only later reads of the properties build new ones. A field added above
        /// needs its own line here, or it survives Clear.
        /// </summary>
        public static void Clear()
        {
            categoryListViewModel = null;
            flyoutMenuViewModel = null;
            messageListViewModel = null;
            settingsViewModel = null;
            systemSettingItemListViewModel = null;
            teamListViewModel = null;
            timesheetListActiveViewModel = null;
            timesheetListExportViewModel = null;
            timesheetListViewModel = null;
            userItemViewModel = null;
            workdayListViewModel = null;
        }
    }
}
