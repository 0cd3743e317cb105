/*
 * Shows the user's workdays in a data grid sorted by week and then by day, and opens
 * WorkdayItemPage to add a workday or edit a tapped one. The constructor sets up the grid and the
 * commands once. Each OnAppearing fetches the view model from ViewModelLocator and either reloads
 * the list on a background task or uses the list in memory. In both cases DoOnLoaded then resets
 * the edit and delete flags, binds the grid and attaches the tap handler, which OnDisappearing
 * detaches again. vm.IsBusy is the guard shared by the three commands and the tap handler, so only
 * one of them runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Syncfusion.Data;
using Syncfusion.SfDataGrid.XForms;
using TimesheetExpress.Extensions;
using TimesheetExpress.Models;
using TimesheetExpress.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TimesheetExpress.Views
{
    /// <summary>
    /// The user's weekly working hours: one row per workday; add or tap opens WorkdayItemPage with
    /// vm.CurrentItem, and the reminder button schedules the shift reminders (subscribers only).
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkdayListPage : CustomToolbarContentPage
    {
        #region Private Variables

        /// <summary>
        /// Set from ViewModelLocator on every appearance, not in the constructor, so the commands
        /// and the tap handler, which all dereference it, only work after the first OnAppearing.
        /// </summary>
        private WorkdayListViewModel vm;

        #endregion

        #region Constructor, Lifecycle and Commands

        // *****************************************************************
        // isMenu: opened from the flyout menu or the settings list, so the
        // workdays are read again from the database
        // *****************************************************************
        public WorkdayListPage(bool isMenu)
        {
            // InitializeViewModel clears this flag the first time the page appears, so only that
            // first appearance after construction forces a database read.
            RefreshLayout = isMenu;
            InitializeComponent();
            InitializeDataGrid();
            InitializeCommands();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            InitializeViewModel();
            ConfigureToolbarItems();
        }

        protected override void OnDisappearing()
        {
            // Detaching here pairs with SubscribeEvents in DoOnLoaded, so the tap handler is
            // attached only while the page is on screen.
            UnsubscribeEvents();
            base.OnDisappearing();
        }

        protected void ConfigureToolbarItems()
        {
            var toolbarItems = new List<ToolbarType>() { ToolbarType.mnuAdd, ToolbarType.mnuReminder };

            // The upgrade item is added only for users without a subscription.
            if (!Global.HasSubscription)
            {
                toolbarItems.Add(ToolbarType.mnuUpgrade);
            }

            var toolbarList = CreateToolbar(toolbarItems);
            // AddCommand disables mnuAdd before it navigates away, so it is re-enabled whenever
            // the toolbar is rebuilt.
            mnuAdd.IsEnabled = true;
            RefreshToolbar(toolbarList);
        }

        protected void InitializeCommands()
        {
            if (AddCommand == null)
            {
                AddCommand = new Command(async () =>
                {
                    // Taps that arrive while another command or a grid tap is still running are
                    // dropped. The finally block clears the flag even if opening the page throws.
                    if (vm.IsBusy)
                    {
                        return;
                    }

                    try
                    {
                        vm.IsBusy = true;

                        vm.CurrentItem = CreateWorkday();
                        vm.IsEditingItem = true;

                        // This blocks a second add while the page is opening. DoOnLoaded enables
                        // the item again on return.
                        mnuAdd.IsEnabled = false;
                        await this.OpenPage(new WorkdayItemPage());
                    }
                    finally
                    {
                        vm.IsBusy = false;
                    }
                });
            }

            if (ReminderCommand == null)
            {
                ReminderCommand = new Command(async () =>
                {
                    if (vm.IsBusy)
                    {
                        return;
                    }

                    // Users without a subscription only see the message. IsBusy is not set on this
                    // path.
                    if (!Global.HasSubscription)
                    {
                        ShowSlideUp("Upgrade to unlock" + Environment.NewLine + "reminders");
                        return;
                    }

                    try
                    {
                        vm.IsBusy = true;

                        if (await vm.SetReminders())
                        {
                            // The wording depends on the number of workdays that have reminders
                            // enabled. For example, three such rows give "Reminders set", and
                            // none, or a null list, gives "Reminders cleared".
                            int count = vm.WorkdayList?.Count(x => x.ShiftReminderEnabled) ?? 0;
                            ShowSlideUp(count == 0 ? "Reminders cleared" : "Reminders set");
                        }
                        else
                        {
                            ShowSlideUp("Reminders not available");
                        }
                    }
                    finally
                    {
                        vm.IsBusy = false;
                    }
                });
            }

            if (UpgradeCommand == null)
            {
                UpgradeCommand = new Command(async () =>
                {
                    if (vm.IsBusy)
                    {
                        return;
                    }

                    try
                    {
                        vm.IsBusy = true;
                        await this.OpenPage(new UserSubscriptionSelectPage(true, true));
                    }
                    finally
                    {
                        vm.IsBusy = false;
                    }
                });
            }
        }

        #endregion

        #region Private Methods

        private void InitializeDataGrid()
        {
            dataGrid.Initialize(includeEdit: false);
            dataGrid.AllowSwiping = false;

            // Clearing first leaves exactly these two sort keys: the week within the cycle, then
            // the day within that week.
            dataGrid.SortColumnDescriptions.Clear();
            dataGrid.SortColumnDescriptions.Add(new SortColumnDescription() { ColumnName = "WeekIndex", SortDirection = ListSortDirection.Ascending });
            dataGrid.SortColumnDescriptions.Add(new SortColumnDescription() { ColumnName = "DayOfWeekIndex", SortDirection = ListSortDirection.Ascending });
        }

        private void InitializeViewModel()
        {
            vm = ViewModelLocator.WorkdayListViewModel;

            // initial page load (or opened from the menu): read from the database
            if (vm.WorkdayList == null || RefreshLayout)
            {
                // The flag is cleared before the load starts, so a later return from
                // WorkdayItemPage reuses the list in memory instead of reading the database again.
                RefreshLayout = false;

                // RetrieveData runs off the UI thread. DoOnLoaded touches the grid and the
                // toolbar, so it is sent back to the main thread. Until it runs, no tap handler is
                // attached.
                Task.Run(async () =>
                {
                    await vm.RetrieveData();

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DoOnLoaded();
                    });
                });
            }
            else
            {
                DoOnLoaded();
            }
        }

        /// <summary>
        /// Shows the list again after loading or on return from adding, editing or deleting a workday.
        /// </summary>
        private void DoOnLoaded()
        {
            // An empty list keeps the grid binding and the Any checks in CreateWorkday from
            // working on null.
            if (vm.WorkdayList == null)
            {
                vm.WorkdayList = new ObservableCollection<WorkdayItem>();
            }

            // After a delete, the current item is dropped. After an add or an edit, only its
            // IsModified flag is cleared.
            if (vm.IsDeletingItem)
            {
                vm.CurrentItem = null;
            }
            else if (vm.CurrentItem != null)
            {
                vm.CurrentItem.IsModified = false;
            }

            vm.IsEditingItem = false;
            vm.IsDeletingItem = false;

            // The grid is rebound only when the collection itself has changed. Refresh then
            // reapplies the sort after items have been added or changed in place.
            if (dataGrid.ItemsSource != vm.WorkdayList)
            {
                dataGrid.ItemsSource = vm.WorkdayList;
            }

            dataGrid.View?.Refresh();

            if (mnuAdd != null)
            {
                mnuAdd.IsEnabled = true;
            }

            SubscribeEvents();
        }

        /// <summary>
        /// A new workday on the first free day of the working cycle, 08:30 - 17:30 with a half-hour break.
        /// </summary>
        private WorkdayItem CreateWorkday()
        {
            var userDaysOfWeek = vm.CommonTypes.WeekDays.ToUserDaysOfWeek();
            // The number of weeks in the cycle is WeeksInPeriodIndex + 1, kept between 1 and
            // WeekList.Count. For example, index 1 with four entries in WeekList gives 2 weeks,
            // and null settings give 1. If WeekList is empty, the result is 0 and the loop below
            // is skipped.
            int weeks = Math.Min(Math.Max((vm.SystemSettings?.WeeksInPeriodIndex ?? 0) + 1, 1), vm.CommonTypes.WeekList.Count);
            int weekIndex = 0;
            // This is the fallback when every day of every week already has a workday: week 0 and
            // the user's first day. First throws if the user has no days of the week.
            var day = userDaysOfWeek.First();

            for (int week = 0; week < weeks; week++)
            {
                // Weeks are scanned in order, and days within a week in the user's order. The
                // first day that has no workday for that week is chosen. For example, if Monday
                // and Tuesday of week 0 are taken and the user's week starts on Monday, Wednesday
                // of week 0 is chosen.
                var free = userDaysOfWeek.FirstOrDefault(d => !vm.WorkdayList.Any(x => x.WeekIndex == week && x.DayOfWeekIndex == d.DayOfWeekIndex));
                if (free != null)
                {
                    weekIndex = week;
                    day = free;
                    break;
                }
            }

            var item = new WorkdayItem()
            {
                UserId = Global.CurrentUserId,
                WeekIndex = weekIndex,
                DayOfWeekIndex = day.DayOfWeekIndex,
                DayOfWeekDescription = day.DayOfWeekDescription,
                StartTime = new TimeSpan(8, 30, 0),
                StopTime = new TimeSpan(17, 30, 0),
                BreakStartTime = new TimeSpan(12, 30, 0),
                BreakStopTime = new TimeSpan(13, 0, 0),
            };
            // The new item carries totals for its default times before the edit page opens.
            item.CalculateTotals();

            return item;
        }

        private void SubscribeEvents()
        {
            dataGrid.SubscribeEvents(null, OnItemTapped);
        }

        private void UnsubscribeEvents()
        {
            dataGrid.UnsubscribeEvents(null, OnItemTapped);
        }

        /// <summary>
        /// The IsBusy guard and the finally block work as they do in the commands, so a tap is
        /// ignored while a command runs, and the reverse.
        /// </summary>
        private async void OnItemTapped(object sender, GridTappedEventArgs e)
        {
            if (vm.IsBusy)
            {
                return;
            }

            try
            {
                vm.IsBusy = true;

                // A tap whose RowData is not a WorkdayItem opens nothing.
                if (e.RowData is WorkdayItem selectedItem)
                {
                    vm.CurrentItem = selectedItem;
                    vm.IsEditingItem = true;
                    await this.OpenPage(new WorkdayItemPage());
                }
            }
            finally
            {
                vm.IsBusy = false;
            }
        }

        #endregion
    }
}
