/*
 * Shows the timesheets of the chosen team member in a Syncfusion data grid, grouped by period and
 * then by start date, and acts on them from a toolbar. On appearing, the page settles which member
 * to show and then either loads that member's timesheets again or reuses the loaded ones. It
 * filters and sorts them into vm.TimesheetList, reapplies the Expanded, Weekly or Daily grouping
 * mode and scrolls to the relevant record. Approve, unapprove, submit, unsubmit and delete all go
 * through ConfirmAndExecute, which shows a confirmation popup and stores the matching OnConfirm
 * handler in AcceptCommand. Those handlers act on items flagged IsSelected or IsSwipeSelected.
 * Shared state sits on the two view models (IsBusy, CurrentTimesheet, CurrentSwipeItem,
 * IsEditingTimesheet) and on the RefreshLayout flag; event handlers are attached in DoOnLoaded and
 * removed in OnDisappearing.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using FFImageLoading.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.Data;
using Syncfusion.Data.Extensions;
using Syncfusion.XForms.Core;
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.ListView.XForms;
using TimesheetExpress.Models;
using TimesheetExpress.Database;
using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;
using TimesheetExpress.ViewModels;
using TimesheetExpress.ViewPopups;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace TimesheetExpress.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TimesheetListPage : CustomToolbarContentPage
    {
        /// <summary>
        /// The BindingContext is the page itself, so XAML bindings resolve against this page's
        /// properties such as its commands. InitializeComponent has to run before
        /// InitializeDataGrid, because that method uses the dataGrid and pulltorefresh elements it
        /// creates.
        /// </summary>
        public TimesheetListPage(bool refreshLayout = false)
        {
            // RefreshLayout is read by OnAppearing, LoadData, DoOnLoaded and
            // ApplyFilterGroupingMode, and ApplyFilterGroupingMode clears it. Passing true makes
            // the first load re-expand or collapse the groups and deselect every item.
            RefreshLayout = refreshLayout;

            this.BindingContext = this;

            InitializeComponent();
            InitializeViewModel();
            InitializeDataGrid();
            InitializeCommands();
        }

        /// <summary>
        /// Kept as a field because the stream factory built in LoadTeamMemberImage reads it each
        /// time the factory runs. The factory therefore always yields the most recently decoded
        /// bytes.
        /// </summary>
        byte[] byteArray;
        ImageSource imageSource;
        /// <summary>
        /// Both view models come from ViewModelLocator in InitializeViewModel and are used
        /// everywhere without further null checks, except in LoadCurrentTeamMember and
        /// OnPullToRefresh, which check vmt.
        /// </summary>
        private TimesheetListViewModel vm;
        private TeamListViewModel vmt;

        #region Overridden Methods

        /// <summary>
        /// The work is posted to the main thread. The member is resolved first so that LoadData
        /// retrieves the right member's timesheets. When a layout refresh was requested, the load
        /// waits 300 ms before it starts.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            Device.BeginInvokeOnMainThread(async () =>
            {
                LoadCurrentTeamMember();

                if (RefreshLayout)
                {
                    await Task.Delay(300);
                }

                LoadData();
            });
        }

        /// <summary>
        /// Removes the sync and grid handlers so they do not run while the page is hidden.
        /// DoOnLoaded attaches them again on the next load.
        /// </summary>
        protected override void OnDisappearing()
        {
            UnsubscribeEvents();

            base.OnDisappearing();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reapplies the grouping mode and picks a record to scroll to. When timesheetToSelect is
        /// given, it is used; otherwise, in Daily mode, today's last timesheet is used; otherwise
        /// no record is picked here and ScrollToRecord falls back to the last record.
        /// </summary>
        private void ApplyFilterGroupingMode(TimesheetItem timesheetToSelect = null, bool forceRefresh = false)
        {
            RecordEntry timesheetGroupToSelect = null;

            // Expanded is the default when no settings are loaded; otherwise the stored index is
            // cast to FilterGrouping.
            FilterGrouping filterGrouping = FilterGrouping.Expanded;
            if (vm.SystemSettings != null)
            {
                filterGrouping = (FilterGrouping)vm.SystemSettings.FilterGroupModeIndex;
            }

            // Groups are expanded or collapsed only when a refresh is wanted, the settings changed
            // or a record is to be selected. In every other case the user's current expansion
            // state is kept.
            if (RefreshLayout || forceRefresh || vm.SystemSettings.IsModified || timesheetToSelect != null)
            {
                vm.SystemSettings.IsModified = false;

                if (filterGrouping == FilterGrouping.Expanded)
                {
                    dataGrid.ExpandAllGroup();
                }
                else if (filterGrouping == FilterGrouping.Weekly)
                {
                    // GroupDataGrid groups first by TimesheetPeriodIndex and then by
                    // TimesheetStartDate. Weekly mode collapses the groups at level 2, so the
                    // period groups stay open.
                    dataGrid.CollapseGroupsAtLevel(2);
                }
            }

            if (timesheetToSelect != null)
            {
                // There is an update to a timesheet record
                timesheetGroupToSelect = dataGrid.View.Records.Where(x => x.Data is TimesheetItem a && a.Id == timesheetToSelect.Id).FirstOrDefault();
            }
            else if (filterGrouping == FilterGrouping.Daily)
            {
                // No update and Daily grouping, so choose today's last timesheet entry
                TimesheetItem lastTimesheetToday = vm.TimesheetList.Where(x => x.TimesheetStartDate.Date == DateTime.Now.Date).LastOrDefault();
                // vm.TimesheetList is sorted by start time in SetDatasourceApplyFilter, so
                // LastOrDefault takes the latest-starting entry. For example, of entries starting
                // at 09:00 and 13:00 today, the 13:00 one is picked.
                if (lastTimesheetToday != null)
                {
                    timesheetGroupToSelect = dataGrid.View.Records.Where(x => x.Data is TimesheetItem a && a.Id == lastTimesheetToday.Id).FirstOrDefault();
                }
            }

            ScrollToRecord(timesheetGroupToSelect, filterGrouping);

            // The modified flags are cleared after the scroll so that the next DoOnLoaded does not
            // treat this item as freshly modified and select it again.
            if (timesheetToSelect != null)
            {
                timesheetToSelect.IsModified = false;
                timesheetToSelect.IsModifiedImage = false;
            }

            RefreshLayout = false;
        }

        /// <summary>
        /// When the member shown is the current user, the toolbar offers Submit and Unsubmit; for
        /// any other member it offers Approve and Unapprove instead. Delete is always appended
        /// last.
        /// </summary>
        private void ConfigureToolbarItems()
        {
            bool isSubmitting = (vm != null && vm.CurrentTeamMember.MemberId == Global.CurrentUserId);

            List<ToolbarType> toolbarList = new List<ToolbarType>() {
                ToolbarType.mnuSearch,
                ToolbarType.mnuFilter,
                ToolbarType.mnuAdd,
                ToolbarType.mnuSelectItems,
                ToolbarType.mnuSelectAll,
                ToolbarType.mnuClearAll,
                ToolbarType.mnuAddWeek
            };

            if (isSubmitting)
            {
                toolbarList.Add(ToolbarType.mnuSubmit);
                toolbarList.Add(ToolbarType.mnuUnsubmit);
            }
            else
            {
                toolbarList.Add(ToolbarType.mnuApprove);
                toolbarList.Add(ToolbarType.mnuUnapprove);
            }

            toolbarList.Add(ToolbarType.mnuDelete);

            // CreateToolbar builds the items from the list. The mnu fields below are then
            // adjusted, and the result is passed to RefreshToolbar at the end.
            List<ToolbarItem> toolbarItemList = CreateToolbar(toolbarList, false);

            mnuAdd.IsEnabled = true;
            mnuFilter.IconColor = vm.GetFilterColor();

            // Search stays in the main bar and the selection and delete actions go to the overflow
            // menu. On small devices Search is moved to the overflow menu as well.
            mnuSearch.Order = ToolbarItemOrder.Primary;
            mnuClearAll.Order = ToolbarItemOrder.Secondary;
            mnuDelete.Order = ToolbarItemOrder.Secondary;
            mnuSelectAll.Order = ToolbarItemOrder.Secondary;
            mnuSelectItems.Order = ToolbarItemOrder.Secondary;

            // Only one of the two pairs is requested above, so each of these four items is checked
            // for null before its command and order are set.
            if (mnuApprove != null)
            {
                mnuApprove.Command = ApproveCommand;
                mnuApprove.Order = ToolbarItemOrder.Secondary;
            }

            if (mnuSubmit != null)
            {
                mnuSubmit.Command = SubmitCommand;
                mnuSubmit.Order = ToolbarItemOrder.Secondary;
            }

            if (mnuUnapprove != null)
            {
                mnuUnapprove.Command = UnapproveCommand;
                mnuUnapprove.Order = ToolbarItemOrder.Secondary;
            }

            if (mnuUnsubmit != null)
            {
                mnuUnsubmit.Command = UnsubmitCommand;
                mnuUnsubmit.Order = ToolbarItemOrder.Secondary;
            }

            if (App.IsSmallDevice)
            {
                mnuSearch.Order = ToolbarItemOrder.Secondary;
            }

            RefreshToolbar(toolbarItemList);
        }

        /// <summary>
        /// Counts the items chosen either by checkbox (IsSelected) or by swipe (IsSwipeSelected),
        /// builds a singular or plural message and stores the handler to run on acceptance in
        /// AcceptCommand. For example, approving 3 selected items shows "Are you sure you wish to
        /// approve 3 items?" under the header "Confirm Approval".
        /// </summary>
        protected async void ConfirmAndExecute(UserAction userAction)
        {
            string confirmationMessage = "Please select an item";
            string headerText = "Confirm Action";

            // A swiped row counts here only because OnItemSwipeEnded sets IsSwipeSelected on it.
            int selectedItems = vm.TimesheetList.Where(i => i.IsSelected || i.IsSwipeSelected).Count();

            bool confirmAction = false;
            if (selectedItems > 0)
            {
                switch (userAction)
                {
                    case UserAction.Approving:
                        if (selectedItems == 1)
                        {
                            confirmationMessage = "Are you sure you wish to approve this item?";
                        }
                        else
                        {
                            confirmationMessage = "Are you sure you wish to approve " + selectedItems.ToString() + " items?";
                        }
                        headerText = "Confirm Approval";
                        AcceptCommand = new Command(OnConfirmTimesheetApprove);
                        confirmAction = true;
                        break;
                    case UserAction.Unapproving:
                        if (selectedItems == 1)
                        {
                            confirmationMessage = "Are you sure you wish to unapprove this item?";
                        }
                        else
                        {
                            confirmationMessage = "Are you sure you wish to unapprove " + selectedItems.ToString() + " items?";
                        }
                        headerText = "Confirm Unapproval";
                        AcceptCommand = new Command(OnConfirmTimesheetUnapprove);
                        confirmAction = true;
                        break;
                    case UserAction.Submitting:
                        if (selectedItems == 1)
                        {
                            confirmationMessage = "Are you sure you wish to submit this item?";
                        }
                        else
                        {
                            confirmationMessage = "Are you sure you wish to submit " + selectedItems.ToString() + " items?";
                        }
                        headerText = "Confirm Submission";
                        AcceptCommand = new Command(OnConfirmTimesheetSubmit);
                        confirmAction = true;
                        break;
                    case UserAction.Unsubmitting:
                        if (selectedItems == 1)
                        {
                            confirmationMessage = "Are you sure you wish to unsubmit this item?";
                        }
                        else
                        {
                            confirmationMessage = "Are you sure you wish to unsubmit " + selectedItems.ToString() + " items?";
                        }
                        headerText = "Confirm Unsubmit";
                        AcceptCommand = new Command(OnConfirmTimesheetUnsubmit);
                        confirmAction = true;
                        break;
                    case UserAction.Deleting:
                        if (selectedItems == 1)
                        {
                            confirmationMessage = "Are you sure you wish to delete this item?";
                        }
                        else
                        {
                            confirmationMessage = "Are you sure you wish to delete " + selectedItems.ToString() + " items?";
                        }
                        headerText = "Confirm Deletion";
                        AcceptCommand = new Command(OnConfirmTimesheetDelete);
                        confirmAction = true;
                        break;
                }
            }
            else
            {
                // With nothing selected, every action in this switch shows a short message and
                // returns, so no popup opens.
                switch (userAction)
                {
                    case UserAction.Approving:
                    case UserAction.Deleting:
                    case UserAction.Submitting:
                    case UserAction.Unapproving:
                    case UserAction.Unsubmitting:
                        ShowSlideUp("No items selected");
                        return;
                }
            }

            if (confirmAction)
            {
                // This is async void, so callers get control back at this await. Their IsBusy
                // reset therefore happens before the popup appears, and the handler stored in
                // AcceptCommand runs later, on its own.
                var popup = new ConfirmationPopup(this);
                await Task.Delay(50);
                popup.Show(headerText, confirmationMessage);
            }
        }

        /// <summary>
        /// Unmarks the current timesheet and clears both the view model's and the grid's pointer to
        /// it. Nothing happens when there is no current timesheet.
        /// </summary>
        public void DeselectCurrentTimesheet()
        {
            if (vm.CurrentTimesheet != null)
            {
                vm.CurrentTimesheet.SetSelected(false);
                vm.CurrentTimesheet = null;
                dataGrid.CurrentItem = null;
            }
        }

        /// <summary>
        /// Finishes each load. It rebuilds the grid source, then decides whether to select a
        /// timesheet that has just been edited, reapplies grouping where needed, refreshes the
        /// toolbar and attaches the event handlers.
        /// </summary>
        private void DoOnLoaded(bool forceRefresh = false)
        {
            HideBusy();

            // This runs before IsEditingTimesheet is reset below. When the user returns from the
            // edit page that flag is still true, so the source is rebuilt only if the load is
            // forced, the grid has no source yet or the settings changed.
            SetDatasourceApplyFilter(forceRefresh);

            vm.IsEditingTimesheet = false;
            vm.IsAddingTimesheet = false;
            TimesheetItem timesheetModified = null;
            if (vm.CurrentTimesheet != null)
            {
                if (vm.CurrentTimesheet.IsModified || vm.CurrentTimesheet.IsModifiedImage)
                {
                    timesheetModified = vm.CurrentTimesheet;
                }
            }

            // A current timesheet flagged as modified means the page is being returned to after
            // that item was edited, added or shared. It becomes the only selected row, and single
            // selection mode is applied before the grid's selection is replaced.
            if (!dataGrid.IsEditing() && timesheetModified != null)
            {
                // Coming back to this page from Sharing, Adding or Updating a timesheet
                GroupDataGrid();

                // Select the modified timesheet only
                vm.TimesheetList.DeselectAll(false);
                vm.CurrentTimesheet.SetSelected(true);

                dataGrid.SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode.Single;
                dataGrid.SelectedItems.Clear();
                dataGrid.SelectedItems.Add(timesheetModified);
                dataGrid.CurrentItem = null;
                dataGrid.SelectedItem = timesheetModified;

                ApplyFilterGroupingMode(timesheetModified, forceRefresh);
            }
            else if (vm.SystemSettings.IsModified || forceRefresh || RefreshLayout)
            {
                ApplyFilterGroupingMode(timesheetModified, forceRefresh);
            }

            // Cleared only here, after ApplyFilterGroupingMode and SetDatasourceApplyFilter have
            // both seen the flag.
            vm.SystemSettings.IsModified = false;

            ConfigureToolbarItems();
            ShowNetworkStatus();

            // SubscribeEvents removes each handler before adding it, so repeated loads do not
            // attach duplicates.
            SubscribeEvents();
        }

        /// <summary>
        /// Rebuilds the two grouping levels from scratch, period index first and start date second.
        /// It then updates the caption summaries and refreshes the view so the group captions show
        /// current totals.
        /// </summary>
        protected void GroupDataGrid()
        {
            dataGrid.GroupColumnDescriptions.Clear();
            dataGrid.GroupColumnDescriptions.Add(new GroupColumnDescription() { ColumnName = "TimesheetPeriodIndex" });
            dataGrid.GroupColumnDescriptions.Add(new GroupColumnDescription() { ColumnName = "TimesheetStartDate" });

            if (dataGrid.View != null)
            {
                if (dataGrid.View.TopLevelGroup != null)
                {
                    dataGrid.View.TopLevelGroup.UpdateCaptionSummaries();
                }

                dataGrid.View.Refresh();
            }
        }

        /// <summary>
        /// Each command is created only when it is still null, so calling this again keeps the
        /// existing instances. Every command first resets any open swipe and then does nothing
        /// while vm.IsBusy is set.
        /// </summary>
        protected void InitializeCommands()
        {
            if (AddCommand == null)
            {
                // Adds one timesheet after the member's last timesheet and opens it for editing.
                // The Add button stays disabled until ConfigureToolbarItems enables it again on
                // the next load.
                AddCommand = new Command(async () =>
                {
                    ResetSwipe();
                    ShowNetworkStatus();

                    if (!vm.IsBusy)
                    {
                        // Set Create Flag, Disable Add button and Initialize header in case it failed
                        vm.IsEditingTimesheet = true;
                        vm.IsAddingTimesheet = true;
                        mnuAdd.IsEnabled = false;
                        dataGrid.StopEditing();

                        DateTime dateNow = DateTime.Now;
                        int hoursToAdd = 1;
                        int minutesToAdd = 0;

                        // When there is no last timesheet, or it belongs to another member, a
                        // template is made that starts and stops at 08:30 today and uses a 9-hour
                        // length. The new entry then runs from 08:30 to 17:30, and its description
                        // ends with the list count plus one (for example 4 items gives 5).
                        if (vm.LastTimesheet == null || vm.LastTimesheet.UserId != vm.CurrentTeamMember.MemberId)
                        {
                            vm.LastTimesheet = new TimesheetItem()
                            {
                                UserId = vm.CurrentTeamMember.MemberId,
                                CategoryId = Global.Default_Category_Id,
                                CategoryDescription = Global.Default_Category_Description,
                                TimesheetDescription = Global.Default_Category_Description + (vm.TimesheetList.Count + 1).ToString(),
                                TimesheetStartDateTime = dateNow.Date + new TimeSpan(8, 30, 0),
                                TimesheetStopDateTime = dateNow.Date + new TimeSpan(8, 30, 0)
                            };
                            hoursToAdd = 9;
                            minutesToAdd = 0;
                        }

                        // The new entry starts where the last one stopped and copies its user,
                        // category and description. With the default 1-hour length, a last entry
                        // stopping at 14:00 gives a new one from 14:00 to 15:00.
                        TimesheetItem timesheet = new TimesheetItem()
                        {
                            UserId = vm.LastTimesheet.UserId,
                            CategoryId = vm.LastTimesheet.CategoryId,
                            CategoryDescription = vm.LastTimesheet.CategoryDescription,
                            TimesheetDescription = vm.LastTimesheet.TimesheetDescription,
                            TimesheetStartDateTime = vm.LastTimesheet.TimesheetStopDateTime,
                            TimesheetStopDateTime = vm.LastTimesheet.TimesheetStopDateTime + new TimeSpan(hoursToAdd, minutesToAdd, 0)
                        };

                        vm.CurrentTimesheet = timesheet;

                        await this.OpenPage(new TimesheetItemPage());

                        // This ensures you can click again as soon as you swipe back to List (Undo)
                        vm.IsBusy = false;
                    }
                });
            }

            if (AddWeekCommand == null)
            {
                // Creates a whole working week through vm.CreateWorkingWeek, but only when
                // workdays are defined. Otherwise it shows a message asking for weekly hours
                // first.
                AddWeekCommand = new Command(async () =>
                {
                    ResetSwipe();
                    ShowNetworkStatus();

                    if (!vm.IsBusy)
                    {
                        vm.IsBusy = true;
                        await Task.Delay(100);

                        // Set Create Flag, Disable Add button and Initialize header in case it failed
                        vm.IsEditingTimesheet = true;

                        if (vm.WorkdayList != null && vm.WorkdayList.Count() > 0)
                        {
                            mnuAdd.IsEnabled = false;
                            dataGrid.StopEditing();

                            // The view's refresh is deferred while the week is added. The finally
                            // block ends the deferral, refreshes the view, enables Add and hides
                            // the busy indicator even when creation throws.
                            dataGrid.View.BeginInit();

                            try
                            {
                                await vm.CreateWorkingWeek();

                                GroupDataGrid();
                            }
                            finally
                            {
                                dataGrid.View.EndInit();
                                dataGrid.View.Refresh();

                                mnuAdd.IsEnabled = true;
                                HideBusy();
                            }
                        }
                        else
                        {
                            ShowSlideUp("Please define weekly hours first");
                        }

                        vm.IsBusy = false;
                    }
                });
            }

            if (ApproveCommand == null)
            {
                // Approve, Delete, Submit, Unapprove and Unsubmit all follow this pattern. They
                // set IsBusy only around the call to ConfirmAndExecute, which returns as soon as
                // it reaches its first await.
                ApproveCommand = new Command(() =>
                {
                    ResetSwipe();
                    ShowNetworkStatus();

                    if (!vm.IsBusy)
                    {
                        vm.IsBusy = true;
                        ConfirmAndExecute(UserAction.Approving);
                        vm.IsBusy = false;
                    }
                });
            }

            if (ClearAllCommand == null)
            {
                // Clears the current timesheet first and then passes ClearAll to the grid's edit
                // action. SelectAll and SelectItems below follow the same order with their own
                // actions.
                ClearAllCommand = new Command(() =>
                {
                    ResetSwipe();
                    ShowNetworkStatus();

                    if (!vm.IsBusy)
                    {
                        vm.IsBusy = true;

                        DeselectCurrentTimesheet();
                        dataGrid.SetEditAction(DataGridEditAction.ClearAll);

                        vm.IsBusy = false;
                    }
                });
            }

            if (DeleteCommand == null)
            {
                DeleteCommand = new Command(() =>
                {
                    ResetSwipe();
                    ShowNetworkStatus();

                    if (!vm.IsBusy)
                    {
                        vm.IsBusy = true;
                        ConfirmAndExecute(UserAction.Deleting);
                        vm.IsBusy = false;
                    }
                });
            }

            if (FilterCommand == null)
            {
                FilterCommand = new Command(async () =>
                {
                    ResetSwipe();
                    ShowNetworkStatus();

                    if (!vm.IsBusy)
                    {
                        vm.IsBusy = true;
                        await this.OpenPage(new TimesheetFilterPage());
                        vm.IsBusy = false;
                    }
                });
            }

            if (SearchCommand == null)
            {
                // Choosing another team member requires a subscription. Without one, only an
                // upgrade message is shown.
                SearchCommand = new Command(async () =>
                {
                    ResetSwipe();
                    ShowNetworkStatus();

                    if (!vm.IsBusy)
                    {
                        vm.IsBusy = true;

                        if (Global.HasSubscription)
                        {
                            await this.OpenPage(new TeamMemberSelectPage());
                        }
                        else
                        {
                            ShowSlideUp("Upgrade to unlock" + Environment.NewLine + "teams");
                        }

                        vm.IsBusy = false;
                    }
                });
            }

            if (SelectAllCommand == null)
            {
                SelectAllCommand = new Command(() =>
                {
                    ResetSwipe();
                    ShowNetworkStatus();

                    if (!vm.IsBusy)
                    {
                        vm.IsBusy = true;

                        DeselectCurrentTimesheet();
                        dataGrid.SetEditAction(DataGridEditAction.SelectAll);

                        vm.IsBusy = false;
                    }
                });
            }

            if (SelectItemsCommand == null)
            {
                SelectItemsCommand = new Command(() =>
                {
                    ResetSwipe();
                    ShowNetworkStatus();

                    if (!vm.IsBusy)
                    {
                        vm.IsBusy = true;

                        DeselectCurrentTimesheet();
                        dataGrid.SetEditAction(DataGridEditAction.Toggle);

                        vm.IsBusy = false;
                    }
                });
            }

            if (SubmitCommand == null)
            {
                SubmitCommand = new Command(() =>
                {
                    ResetSwipe();
                    ShowNetworkStatus();

                    if (!vm.IsBusy)
                    {
                        vm.IsBusy = true;
                        ConfirmAndExecute(UserAction.Submitting);
                        vm.IsBusy = false;
                    }
                });
            }

            if (UnapproveCommand == null)
            {
                UnapproveCommand = new Command(() =>
                {
                    ResetSwipe();
                    ShowNetworkStatus();

                    if (!vm.IsBusy)
                    {
                        vm.IsBusy = true;
                        ConfirmAndExecute(UserAction.Unapproving);
                        vm.IsBusy = false;
                    }
                });
            }

            if (UnsubmitCommand == null)
            {
                UnsubmitCommand = new Command(() =>
                {
                    ResetSwipe();
                    ShowNetworkStatus();

                    if (!vm.IsBusy)
                    {
                        vm.IsBusy = true;
                        ConfirmAndExecute(UserAction.Unsubmitting);
                        vm.IsBusy = false;
                    }
                });
            }
        }

        /// <summary>
        /// Handlers are removed before they are added so the grid never holds two copies. Sorting
        /// is fixed to TimesheetStartDateTime, ascending, through TimesheetStartDateTimeComparer.
        /// </summary>
        protected void InitializeDataGrid()
        {
            dataGrid.Initialize(false, false);

            dataGrid.QueryRowHeight -= OnGridQueryRowHeight;
            dataGrid.QueryRowHeight += OnGridQueryRowHeight;

            dataGrid.Swiping -= OnGridSwiping;
            dataGrid.Swiping += OnGridSwiping;

            dataGrid.SortComparers.Clear();
            dataGrid.SortColumnDescriptions.Clear();

            dataGrid.SortComparers.Add(new Syncfusion.Data.SortComparer { PropertyName = "TimesheetStartDateTime", Comparer = new TimesheetStartDateTimeComparer() });
            dataGrid.SortColumnDescriptions.Add(new Syncfusion.SfDataGrid.XForms.SortColumnDescription { ColumnName = "TimesheetStartDateTime", SortDirection = Syncfusion.Data.ListSortDirection.Ascending });

            pulltorefresh.Refreshing -= OnPullToRefresh;
            pulltorefresh.Refreshing += OnPullToRefresh;
        }

        /// <summary>
        /// The team member list is set to null each time a page is constructed; the current member
        /// is kept.
        /// </summary>
        protected void InitializeViewModel()
        {
            vm = ViewModelLocator.TimesheetListViewModel;
            vmt = ViewModelLocator.TeamListViewModel;
            vmt.TeamMemberList = null;
        }

        /// <summary>
        /// When no member has been chosen, a member built from the signed-in user is used. The same
        /// instance is then put on both view models, so the list view model and the team view model
        /// refer to one member.
        /// </summary>
        private void LoadCurrentTeamMember()
        {
            // With no team view model this returns before vm.CurrentTeamMember, the labels or the
            // image are set.
            if (vmt == null)
            {
                return;
            }

            if (vmt.CurrentTeamMember == null)
            {
                vmt.CurrentTeamMember = new TeamMemberItem()
                {
                    MemberId = Global.CurrentUserId,
                    MemberName = Global.CurrentUser.UserName,
                    MemberEmail = Global.CurrentUser.UserEmail,
                    MemberImageId = Global.CurrentUser.UserImageId,
                    TeamMemberImage = Global.CurrentUser.UserImage
                };
            }

            vm.CurrentTeamMember = vmt.CurrentTeamMember;

            lblMemberName.Text = vm.CurrentTeamMember.MemberNameUI;
            lblMemberEmail.Text = vm.CurrentTeamMember.MemberEmailUI;

            LoadTeamMemberImage();
        }

        /// <summary>
        /// Decides whether timesheets must be fetched again. A member change or
        /// vm.RequiresTimesheetRetrieve triggers a fetch followed by DoOnLoaded(true); otherwise
        /// DoOnLoaded runs straight away on the data already loaded.
        /// </summary>
        protected void LoadData()
        {
            if (RefreshLayout)
            {
                vm.TimesheetList.DeselectAll(true);
            }

            // After a member change, both lists are emptied so the previous member's rows are not
            // shown while the new ones load.
            if (vmt.IsSelectingMember)
            {
                vm.TimesheetList.Clear();
                vm.TimesheetListSource.Clear();
            }

            if (vm.RequiresTimesheetRetrieve || vmt.IsSelectingMember)
            {
                // Set so that ApplyFilterGroupingMode reapplies the grouping once the new data
                // arrives.
                RefreshLayout = true;

                // The busy message with the member's name appears only when loading someone other
                // than the signed-in user.
                if (vmt.IsSelectingMember && !vmt.CurrentTeamMember.MemberId.Equals(Global.CurrentUserId))
                {
                    ShowBusy("Loading " + vmt.CurrentTeamMember.MemberName);
                }

                // IsSelectingMember is cleared before the fetch is queued, so a member change is
                // acted on only once.
                vmt.IsSelectingMember = false;

                vm.IsEditingTimesheet = false;
                vm.IsAddingTimesheet = false;

                Device.BeginInvokeOnMainThread(async () =>
                {
                    // The member's timesheets are fetched before the team data for that member,
                    // and DoOnLoaded waits for both.
                    await vm.RetrieveTimesheets(vm.CurrentTeamMember.MemberId);
                    await vmt.RetrieveTeamMemberByTeam(vm.CurrentTeamMember.TeamId, vm.CurrentTeamMember.MemberId, true);

                    DoOnLoaded(true);
                });
            }
            else
            {
                DoOnLoaded();
            }
        }

        /// <summary>
        /// Decodes the member's Base64 image into a stream-backed image source. With no image
        /// string it uses the bundled icon instead. Text that is not valid Base64 makes
        /// Convert.FromBase64String throw a FormatException, which this method does not catch.
        /// </summary>
        private void LoadTeamMemberImage()
        {
            if (vm.CurrentTeamMember != null && !String.IsNullOrEmpty(vm.CurrentTeamMember.TeamMemberImage))
            {
                byteArray = Convert.FromBase64String(vm.CurrentTeamMember.TeamMemberImage);
                imageSource = ImageSource.FromStream(() => new MemoryStream(byteArray));

                memberImage.Source = imageSource;
            }
            else
            {
                memberImage.Source = "icons8_male_user_96";
            }
        }

        public void ResetSwipe()
        {
            dataGrid.ResetSwipeOffset();
        }

        /// <summary>
        /// Scrolls to a record and, depending on the grouping mode, expands its group. When no
        /// record is given, it falls back to the last record of the last date group in the last
        /// period group.
        /// </summary>
        public void ScrollToRecord(RecordEntry timesheetRecord, FilterGrouping filterGrouping)
        {
            int rowIndex;
            int recordIndex;
            Group timesheetGroup = null;

            Group topLevelGroup;

            // A record's parent is its start-date group, and that group's parent is the period
            // group.
            if (timesheetRecord != null)
            {
                // Get the timesheet record details
                timesheetGroup = timesheetRecord.Parent as Group;
                topLevelGroup = timesheetGroup.Parent as Group;
            }
            else
            {
                topLevelGroup = dataGrid.View.Groups.LastOrDefault() as Group;
                if (topLevelGroup != null)
                {
                    timesheetGroup = topLevelGroup.Groups.LastOrDefault();
                    if (timesheetGroup != null)
                    {
                        // No update, so select the last or default timesheet
                        timesheetRecord = timesheetGroup.Records.LastOrDefault();
                    }
                }
            }

            // In Daily mode every date group is collapsed and then only the target group is
            // expanded. In Weekly mode the target group is expanded only when a record was found.
            if (filterGrouping == FilterGrouping.Daily)
            {
                dataGrid.CollapseGroupsAtLevel(2);
                if (timesheetGroup != null)
                {
                    dataGrid.ExpandGroup(timesheetGroup);
                }
            }
            else if (filterGrouping == FilterGrouping.Weekly)
            {
                if (timesheetRecord != null && timesheetGroup != null)
                {
                    dataGrid.ExpandGroup(timesheetGroup);
                }
            }

            // The row index is the index resolved for the group's start, plus the record's
            // position within the group, plus one to step past the start row. For example, a group
            // starting at row 12 with the record at position 2 gives row 15.
            if (topLevelGroup != null && timesheetGroup != null && timesheetRecord != null)
            {
                recordIndex = timesheetGroup.Records.IndexOf(timesheetRecord);
                rowIndex = GridIndexResolver.ResolveStartIndexOfGroup(dataGrid, timesheetGroup);

                // The scroll is posted to the main thread and centres the row. This method does
                // not wait for it to finish.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await dataGrid.ScrollToRowIndex(rowIndex + recordIndex + 1, false, ScrollToPosition.Center);
                    await Task.Delay(20);
                });
            }
        }

        /// <summary>
        /// Recomputes which source items are visible and, when needed, rebuilds vm.TimesheetList
        /// from them. All of this is skipped while a timesheet is being edited, unless the load is
        /// forced, the grid has no source or the settings changed.
        /// </summary>
        private void SetDatasourceApplyFilter(bool forceRefresh = false)
        {
            if (!vm.IsEditingTimesheet || forceRefresh || dataGrid.ItemsSource == null || vm.SystemSettings.IsModified)
            {
                // Every item is first hidden, and then FilterTimesheet re-marks it against the
                // current settings, so the result does not depend on earlier visibility.
                vm.TimesheetListSource.ToList().ForEach(x => x.IsVisible = false);
                vm.TimesheetListSource.ToList().ForEach(x => x.FilterTimesheet(vm.SystemSettings));

                if (dataGrid.View != null)
                {
                    dataGrid.View.BeginInit();
                }

                try
                {
                    // The list itself is rebuilt only under these stronger conditions; when this
                    // does not run, only the levels and totals below are recalculated.
                    if (forceRefresh || dataGrid.ItemsSource == null || vm.SystemSettings.IsModified)
                    {
                        // Visible items are sorted by start time, and entries with the same start
                        // are ordered by stop time, latest first. For example, two entries
                        // starting at 09:00 and stopping at 10:00 and 12:00 are listed 12:00
                        // first.
                        var newList =
                                            vm.TimesheetListSource
                                                .Where(x => x.IsVisible == true)
                                                .OrderBy(x => x.TimesheetStartDateTime)
                                                .ThenByDescending(x => x.TimesheetStopDateTime)
                                                .ToObservableCollection();

                        if (vm.TimesheetList == null)
                        {
                            vm.TimesheetList = new ObservableCollection<TimesheetItem>();
                        }

                        // The existing collection is cleared and refilled rather than replaced,
                        // because the grid's ItemsSource is assigned vm.TimesheetList only when it
                        // is null.
                        vm.TimesheetList.Clear();
                        foreach (var item in newList)
                        {
                            vm.TimesheetList.Add(item);
                        }
                    }

                    vm.TimesheetList.CalculateLevelsAndTotals(false);

                    if (dataGrid.ItemsSource == null)
                    {
                        dataGrid.ItemsSource = vm.TimesheetList;
                    }
                }
                finally
                {
                    if (dataGrid.View != null)
                    {
                        // BeginInit was skipped when the view did not yet exist, so EndInit and
                        // Refresh run only when a deferral is actually open.
                        if (dataGrid.View.IsInDeferRefresh)
                        {
                            dataGrid.View.EndInit();
                            dataGrid.View.Refresh();
                        }
                    }
                }
            }

            // The caption summaries are updated even when the rebuild above was skipped, so group
            // totals stay current.
            if (dataGrid.View != null && dataGrid.View.TopLevelGroup != null)
            {
                dataGrid.View.TopLevelGroup.UpdateCaptionSummaries();
            }
        }

        private void ShowNetworkStatus()
        {
        }

        /// <summary>
        /// Each handler is removed before it is added, so SubscribeEvents can run on every load
        /// without stacking handlers.
        /// </summary>
        private void SubscribeEvents()
        {
            vm.DB.OnSyncAction -= OnSyncAction;
            vm.DB.OnSyncAction += OnSyncAction;

            dataGrid.GroupExpanding -= OnGroupExpanding;
            dataGrid.GroupExpanding += OnGroupExpanding;

            dataGrid.SubscribeEvents(OnItemLongPressed, OnItemTapped, OnItemSelectionChanged, OnItemSwipeStarted, OnItemSwipeEnded);
        }

        /// <summary>
        /// Undoes the subscriptions made in SubscribeEvents when the page disappears.
        /// </summary>
        private void UnsubscribeEvents()
        {
            vm.DB.OnSyncAction -= OnSyncAction;
            dataGrid.GroupExpanding -= OnGroupExpanding;
            dataGrid.UnsubscribeEvents(OnItemLongPressed, OnItemTapped, null, OnItemSwipeStarted, OnItemSwipeEnded);
        }
        #endregion

        #region Triggers

        /// <summary>
        /// Hides the popup and then approves the selected items. The busy indicator is shown only
        /// for more than 10 items. The message pluralises on the count: 1 gives "1 Timesheet
        /// approved", 3 gives "3 Timesheets approved".
        /// </summary>
        protected async void OnConfirmTimesheetApprove()
        {
            string userMessage = "";
            int records;
            await CustomPopupPage.HidePopup();

            ResetSwipe();

            try
            {
                if (vm.TimesheetList.Where(i => i.IsSelected || i.IsSwipeSelected).Count() > 10)
                {
                    ShowBusy("Approving...");
                }

                records = await vm.ApproveSelectedTimesheets();

                userMessage += records.ToString() + " Timesheet";
                if (records > 1)
                {
                    userMessage += "s";
                }
                userMessage += " approved";
            }
            finally
            {
                // The finally block stops grid editing and shows the message even when approval
                // throws; in that case the message is still empty.
                dataGrid.StopEditing();
                ShowSlideUp(userMessage);
            }
        }

        /// <summary>
        /// Deletes the selected items with the view's refresh deferred, so the grid refreshes once
        /// after all removals. The swiped row, if any, is marked selected before the deletion.
        /// </summary>
        protected async void OnConfirmTimesheetDelete()
        {
            await CustomPopupPage.HidePopup();

            ResetSwipe();

            string userMessage = "";

            dataGrid.View.BeginInit();
            try
            {
                if (vm.TimesheetList.Where(i => i.IsSelected || i.IsSwipeSelected).Count() > 10)
                {
                    ShowBusy("Deleting...");
                }

                if (vm.CurrentSwipeItem != null)
                {
                    vm.CurrentSwipeItem.SetSelected(true);
                }

                var records = await vm.DeleteSelectedTimesheets();
                userMessage += records.ToString() + " Timesheet";
                if (records > 1)
                {
                    userMessage += "s";
                }
                userMessage += " deleted";
            }
            finally
            {
                dataGrid.View.EndInit();
                dataGrid.View.Refresh();

                dataGrid.StopEditing();

                ShowSlideUp(userMessage);
            }
        }

        /// <summary>
        /// Follows the same steps as approval: hide the popup, show the busy indicator for more
        /// than 10 items, submit, and report a pluralised count such as "2 Timesheets submitted".
        /// </summary>
        protected async void OnConfirmTimesheetSubmit()
        {
            await CustomPopupPage.HidePopup();

            string userMessage = "";
            int records;
            ResetSwipe();

            try
            {
                if (vm.TimesheetList.Where(i => i.IsSelected || i.IsSwipeSelected).Count() > 10)
                {
                    ShowBusy("Submitting...");
                }

                records = await vm.SubmitSelectedTimesheets();

                userMessage += records.ToString() + " Timesheet";
                if (records > 1)
                {
                    userMessage += "s";
                }
                userMessage += " submitted";
            }
            finally
            {
                dataGrid.StopEditing();
                ShowSlideUp(userMessage);
            }
        }

        /// <summary>
        /// Like delete, this first marks the swiped row as selected and then unapproves the
        /// selected items, reporting a count such as "1 Timesheet unapproved".
        /// </summary>
        protected async void OnConfirmTimesheetUnapprove()
        {
            await CustomPopupPage.HidePopup();

            string userMessage = "";
            int records;
            ResetSwipe();

            try
            {
                if (vm.TimesheetList.Where(i => i.IsSelected || i.IsSwipeSelected).Count() > 10)
                {
                    ShowBusy("Unapproving...");
                }

                if (vm.CurrentSwipeItem != null)
                {
                    vm.CurrentSwipeItem.SetSelected(true);
                }

                records = await vm.UnapproveSelectedTimesheets();

                userMessage += records.ToString() + " Timesheet";
                if (records > 1)
                {
                    userMessage += "s";
                }
                userMessage += " unapproved";
            }
            finally
            {
                dataGrid.StopEditing();
                ShowSlideUp(userMessage);
            }
        }

        /// <summary>
        /// Marks the swiped row as selected and then unsubmits the selected items. In every case it
        /// stops editing and shows the message in the finally block.
        /// </summary>
        protected async void OnConfirmTimesheetUnsubmit()
        {
            await CustomPopupPage.HidePopup();

            string userMessage = "";
            int records;
            ResetSwipe();

            try
            {
                if (vm.TimesheetList.Where(i => i.IsSelected || i.IsSwipeSelected).Count() > 10)
                {
                    ShowBusy("Unsubmitting...");
                }

                if (vm.CurrentSwipeItem != null)
                {
                    vm.CurrentSwipeItem.SetSelected(true);
                }

                records = await vm.UnsubmitSelectedTimesheets();

                userMessage += records.ToString() + " Timesheet";
                if (records > 1)
                {
                    userMessage += "s";
                }
                userMessage += " unsubmitted";
            }
            finally
            {
                dataGrid.StopEditing();
                ShowSlideUp(userMessage);
            }
        }

        /// <summary>
        /// Caption summary rows are set to 40 units high; other rows keep the height the grid gives
        /// them.
        /// </summary>
        private void OnGridQueryRowHeight(object sender, QueryRowHeightEventArgs e)
        {
            if (dataGrid.IsCaptionSummaryRow(e.RowIndex) && e.Height != 40d)
            {
                e.Height = 40d;
                e.Handled = true;
            }
        }

        /// <summary>
        /// This flag stays set until OnItemSwipeEnded clears it. While it is set, long presses and
        /// taps are ignored, so a swipe does not also open or toggle a row.
        /// </summary>
        private void OnGridSwiping(object sender, SwipingEventArgs e)
        {
            vm.IsDataGridSwiping = true;
        }

        /// <summary>
        /// Any group expansion clears all selections. In Daily mode it also collapses the level-2
        /// groups.
        /// </summary>
        private void OnGroupExpanding(object sender, GroupChangingEventArgs e)
        {
            vm.TimesheetList.DeselectAll(false);
            if (vm.SystemSettings.FilterGroupModeIndex == (int)FilterGrouping.Daily)
            {
                dataGrid.CollapseGroupsAtLevel(2);
            }
        }

        /// <summary>
        /// A long press on a timesheet row toggles the grid's selection mode, unless a swipe is in
        /// progress.
        /// </summary>
        private void OnItemLongPressed(object sender, GridLongPressedEventArgs e)
        {
            if (!vm.IsDataGridSwiping && e.RowData is TimesheetItem)
            {
                dataGrid.SetEditAction(DataGridEditAction.Toggle);
            }
        }

        /// <summary>
        /// Any new checkbox selection drops the swipe selection, so ConfirmAndExecute does not
        /// count a swiped row as well. Added and removed grid items are then mirrored onto each
        /// timesheet through SetSelected.
        /// </summary>
        private void OnItemSelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                if (vm.CurrentSwipeItem != null)
                {
                    vm.CurrentSwipeItem.IsSwipeSelected = false;
                    vm.CurrentSwipeItem = null;
                }
            }

            foreach (var o in e.AddedItems)
            {
                if (o is TimesheetItem timesheet)
                {
                    timesheet.SetSelected(true);
                }
            }

            foreach (var o in e.RemovedItems)
            {
                if (o is TimesheetItem timesheet)
                {
                    timesheet.SetSelected(false);
                }
            }
        }

        /// <summary>
        /// Opens the swiped timesheet in the edit page when the grid is not in editing mode, then
        /// closes the swipe.
        /// </summary>
        private async void OnItemSwipeRightEdit(object sender, EventArgs e)
        {
            if (vm.CurrentSwipeItem != null && !dataGrid.IsEditing())
            {
                vm.IsEditingTimesheet = true;

                vm.CurrentTimesheet = vm.CurrentSwipeItem;
                if (vm.CurrentTimesheet != null)
                {
                    await this.OpenPage(new TimesheetItemPage());
                }

                ResetSwipe();
            }
        }

        /// <summary>
        /// A swipe delete goes through the same confirmation as the toolbar Delete.
        /// OnItemSwipeEnded has already flagged the row as IsSwipeSelected, so it is counted.
        /// </summary>
        private void OnItemSwipeRightDelete(object sender, EventArgs e)
        {
            ConfirmAndExecute(UserAction.Deleting);
        }

        private void OnItemSwipeStarted(object sender, SwipeStartedEventArgs e)
        {
            // Don't allow swiping if editing
            e.Cancel = dataGrid.IsEditing();
        }

        /// <summary>
        /// Ends the swipe state and, when the grid is not editing, makes the swiped row the only
        /// swipe-selected item.
        /// </summary>
        private void OnItemSwipeEnded(object sender, SwipeEndedEventArgs e)
        {
            vm.IsDataGridSwiping = false;

            // Don't allow swipe selection if editing
            if (!dataGrid.IsEditing())
            {
                // Force un-highlight when swiping gridview
                dataGrid.UnsubscribeEvents(null, null, OnItemSelectionChanged, null, null);

                // The selection handler is detached while these changes are made, so it cannot
                // clear the CurrentSwipeItem set here. The finally block reattaches it even when
                // an exception is thrown.
                try
                {
                    // Ensure you deselect all checked items (ScrollToRecord might leave current item selected)
                    vm.TimesheetList.DeselectAll(false);

                    // Get the selected item's swipe details, use data from both this event and from gridview
                    if (e.RowData is TimesheetItem timesheet)
                    {
                        timesheet.IsSwipeSelected = true;
                        vm.CurrentSwipeItem = timesheet;
                    }
                }
                finally
                {
                    dataGrid.SubscribeEvents(null, null, OnItemSelectionChanged, null, null);
                }
            }
        }

        /// <summary>
        /// Opens the tapped timesheet for editing. IsBusy guards against a second tap while the
        /// first is handled, and the finally block clears IsBusy once the edit page's open call
        /// returns.
        /// </summary>
        private async void OnItemTapped(object sender, GridTappedEventArgs e)
        {
            if (!vm.IsBusy)
            {
                try
                {
                    vm.IsBusy = true;

                    await Task.Delay(20);

                    // Update Network State
                    ShowNetworkStatus();

                    // Don't allow taps while swiping and if already editing, in case they click very fast once before loaded
                    if (!vm.IsDataGridSwiping)
                    {
                        if (!dataGrid.IsEditing())
                        {
                            // Get the selected item
                            if (e.RowData is TimesheetItem timesheet)
                            {
                                vm.CurrentTimesheet = timesheet;

                                // Edit the Timesheet
                                vm.IsEditingTimesheet = true;
                                await this.OpenPage(new TimesheetItemPage());
                            }
                        }
                    }
                }
                finally
                {
                    vm.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Starts a sync for the current team member only when the user has a subscription and a
        /// member is set; otherwise the spinner is stopped at once. After the call returns, the
        /// spinner is also stopped when internet is reported available. OnSyncAction stops it for
        /// the offline outcomes.
        /// </summary>
        private async void OnPullToRefresh(object sender, EventArgs args)
        {
            if (!vm.IsBusy)
            {
                try
                {
                    vm.IsBusy = true;
                    pulltorefresh.StartRefreshing();

                    if (Global.HasSubscription && vmt != null && vmt.CurrentTeamMember != null)
                    {
                        await vm.DB.SyncTimesheetsAsync(vmt.CurrentTeamMember.MemberId, false, false, true);
                    }
                    else
                    {
                        pulltorefresh.EndRefreshing();
                    }

                    if (Global.Network.IsInternetAvailable == true)
                    {
                        pulltorefresh.EndRefreshing();
                    }
                }
                finally
                {
                    vm.IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Events that carry message arguments are ignored. Offline and already-updated outcomes
        /// wait one second before stopping the spinner.
        /// </summary>
        private async void OnSyncAction(object sender, SyncActionEventArgs e)
        {
            if (e != null && e.messageEventArgs == null)
            {
                switch (e.action)
                {
                    case SyncAction.PushStarted:
                    case SyncAction.SyncStartedTimesheets:
                    case SyncAction.SyncStoppedWorkingWeek:
                        break;
                    case SyncAction.PushStopped:
                        pulltorefresh.EndRefreshing();
                        break;
                    case SyncAction.PushStoppedOffline:
                        await Task.Delay(1000);
                        pulltorefresh.EndRefreshing();
                        break;
                    // When a timesheet sync finishes, the member's synced data is refreshed and
                    // the page reloads through DoOnLoaded(true). The reload runs inside a deferred
                    // refresh, with one refresh at the end.
                    case SyncAction.SyncStoppedTimesheets:
                        pulltorefresh.EndRefreshing();

                        await vm.RefreshTimesheetSyncData(vmt.CurrentTeamMember.MemberId);

                        if (dataGrid.View != null)
                        {
                            dataGrid.View.BeginInit();
                        }

                        try
                        {
                            DoOnLoaded(true);
                        }
                        finally
                        {
                            if (dataGrid.View != null)
                            {
                                dataGrid.View.EndInit();
                                dataGrid.View.Refresh();
                            }
                        }
                        break;
                    case SyncAction.SyncStoppedOffline:
                        await Task.Delay(1000);
                        pulltorefresh.EndRefreshing();
                        break;
                    case SyncAction.SyncStoppedAlreadyUpdated:
                        await Task.Delay(1000);
                        pulltorefresh.EndRefreshing();
                        break;
                }
            }
        }
        #endregion
    }
}
