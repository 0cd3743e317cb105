/*
 * Shows the leader's team members in a Syncfusion data grid sorted by team name and lets the user
 * pick one. On each appearance the page takes the shared TeamListViewModel. If TeamMemberList is
 * still null, it is loaded on a background task and DoOnLoaded then runs on the main thread;
 * otherwise DoOnLoaded runs at once. DoOnLoaded binds the list, restores and scrolls to the
 * previously chosen member, and only then subscribes the grid events, which are removed on
 * disappearing. Tapping a row stores it as CurrentTeamMember and pops the page, while vm.IsBusy
 * guards taps and the selection commands against overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syncfusion.XForms.Buttons;
using Syncfusion.Data;
using Syncfusion.SfDataGrid.XForms;

using Xamarin.Forms;

using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;
using TimesheetExpress.Models;
using TimesheetExpress.ViewModels;

namespace TimesheetExpress.Views
{
    public partial class TeamMemberSelectPage : CustomToolbarContentPage
    {
        #region private members
        /// <summary>
        /// When true on appearing, every member is deselected before the list is shown; the flag is
        /// reset to false on each appearance.
        /// </summary>
        private bool refreshLayout;
        private TeamListViewModel vm;
        #endregion

        public TeamMemberSelectPage()
        {
            InitializeComponent();
            InitializeDataGrid();
            InitializeCommands();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            InitializeViewModel();
        }
        protected override void OnDisappearing()
        {
            UnsubscribeEvents();
            base.OnDisappearing();
        }
        /// <summary>
        /// Clears both the item's own selected flag and the grid's CurrentItem, and does nothing
        /// when no member is current.
        /// </summary>
        public void DeselectCurrentTeamMember()
        {
            if (vm.CurrentTeamMember != null)
            {
                vm.CurrentTeamMember.SetSelected(false);
                vm.CurrentTeamMember = null;
                dataGrid.CurrentItem = null;
            }
        }
        private void DoOnLoaded()
        {
            // replace with the latest info from idb
            vm.RetrieveTeamMemberSummaries();
            // hide busy
            HideBusy();
            // get the itemssource
            if (dataGrid.ItemsSource == null)
            {
                // ItemsSource is bound only once, and later appearances reuse the binding to
                // vm.TeamMemberList.
                dataGrid.ItemsSource = vm.TeamMemberList;
            }
            // if there is a previous selection
            if (vm.CurrentTeamMember != null)
            {
                // get the full information of the current team member
                TeamMemberItem matchingTeamMember;
                // Matched by MemberId rather than by reference, so a CurrentTeamMember object set
                // elsewhere is replaced by the instance the grid holds. If nothing matches, the
                // old object is kept.
                matchingTeamMember = vm.TeamMemberList.Where(x => x.MemberId == vm.CurrentTeamMember.MemberId).FirstOrDefault();
                if (matchingTeamMember != null)
                {
                    // make sure it is not null before filling up the data
                    vm.CurrentTeamMember = matchingTeamMember;
                    if (vm.CurrentTeamMember != null)
                    {
                        vm.CurrentTeamMember.SetSelected(true);
                    }
                }
                // fill datagrid
                vm.TeamMemberList.DeselectAll(false);
                // DeselectAll(false) has just cleared every flag, so the current member is
                // reselected and made the grid's only selected item.
                vm.CurrentTeamMember.SetSelected(true);
                dataGrid.SelectedItems.Clear();
                dataGrid.SelectedItems.Add(vm.CurrentTeamMember);
                // scroll to the row index
                int rowIndex;
                rowIndex = GridIndexResolver.ResolveToRowIndex(dataGrid, (dataGrid.SelectedItems[0] as TeamMemberItem));
                // Row 0 is never scrolled to, and caption summary rows are skipped, so only a data
                // row is brought to the top.
                if (rowIndex > 0 && !dataGrid.IsCaptionSummaryRow(rowIndex))
                {
                    dataGrid.ScrollToRowIndex(rowIndex, false, ScrollToPosition.Start);
                }
            }
            // subscribe events
            SubscribeEvents();
        }
        /// <summary>
        /// Groups rows by TeamName. View is null until an ItemsSource is bound, so the caption
        /// summaries and the refresh run only once it exists.
        /// </summary>
        protected void GroupDataGrid()
        {
            dataGrid.GroupColumnDescriptions.Clear();
            dataGrid.GroupColumnDescriptions.Add(new GroupColumnDescription
            {
                ColumnName = "TeamName"
            });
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
        /// Each command is created only if it is not already set. When vm.IsBusy is false, it sets
        /// IsBusy, drops the current member, switches the grid to clear-all, select-all or toggle
        /// mode, and then clears IsBusy.
        /// </summary>
        protected void InitializeCommands()
        {
            if (ClearAllCommand == null)
            {
                ClearAllCommand = new Command(() =>
                 {
                     if (!vm.IsBusy)
                     {
                         vm.IsBusy = true;
                         DeselectCurrentTeamMember();
                         dataGrid.SetEditAction(DataGridEditAction.ClearAll);
                         vm.IsBusy = false;
                     }
                 });
            }
            if (SelectAllCommand == null)
            {
                SelectAllCommand = new Command(() =>
                {
                    if (!vm.IsBusy)
                    {
                        vm.IsBusy = true;
                        DeselectCurrentTeamMember();
                        dataGrid.SetEditAction(DataGridEditAction.SelectAll);
                        vm.IsBusy = false;
                    }
                });
            }
            if (SelectItemsCommand == null)
            {
                SelectItemsCommand = new Command(() =>
                {
                    if (!vm.IsBusy)
                    {
                        vm.IsBusy = true;
                        DeselectCurrentTeamMember();
                        dataGrid.SetEditAction(DataGridEditAction.Toggle);
                        vm.IsBusy = false;
                    }
                });
            }
        }
        protected void InitializeDataGrid()
        {
            dataGrid.Initialize(true, false);
            dataGrid.AllowSwiping = false;
            // Data rows are 135 high, the header row is hidden by height 0, and
            // OnGridQueryRowHeight gives summary rows 50.
            dataGrid.RowHeight = 135;
            dataGrid.HeaderRowHeight = 0;
            dataGrid.QueryRowHeight -= OnGridQueryRowHeight;
            dataGrid.QueryRowHeight += OnGridQueryRowHeight;
            // sort comparers and columns
            dataGrid.SortComparers.Clear();
            dataGrid.SortColumnDescriptions.Clear();
            dataGrid.SortComparers.Add(new SortComparer
            {
                PropertyName = "TeamName",
                Comparer = new TeamNameComparer()
            });
            dataGrid.SortColumnDescriptions.Add(new SortColumnDescription
            {
                ColumnName = "TeamName",
                SortDirection = Syncfusion.Data.ListSortDirection.Ascending
            });
        }
        protected void InitializeViewModel()
        {
            vm = ViewModelLocator.TeamListViewModel;
            if (refreshLayout)
            {
                vm.TeamMemberList.DeselectAll(true);
            }
            refreshLayout = false;
            if (vm.TeamMemberList == null)
            {
                ShowBusy("Loading team members...");
                // Loading runs off the UI thread, and DoOnLoaded is marshalled back with
                // BeginInvokeOnMainThread because it touches the grid.
                Task.Run(async () =>
                {
                    vm.TeamMemberList = await vm.RetrieveTeamMembersForSelection();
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
        private void SubscribeEvents()
        {
            // Called at the end of DoOnLoaded, so the handlers are not attached while it changes
            // SelectedItems.
            dataGrid.SubscribeEvents(OnItemLongPressed, OnItemTapped, OnItemSelectionChanged);
        }
        private void UnsubscribeEvents()
        {
            dataGrid.UnsubscribeEvents(OnItemLongPressed, OnItemTapped, OnItemSelectionChanged);
        }
        private void OnGridQueryRowHeight(object sender, QueryRowHeightEventArgs e)
        {
            // header does not count
            // see if it is grp summary or caption summary
            if (dataGrid.IsGroupSummaryRow(e.RowIndex) || dataGrid.IsCaptionSummaryRow(e.RowIndex))
            {
                // Handled is set only when the height actually changes to 50.
                if (e.Height != 50)
                {
                    e.Height = 50;
                    e.Handled = true;
                }
            }
        }
        private void OnItemLongPressed(object sender, GridLongPressedEventArgs e)
        {
            if (e.RowData is TeamMemberItem)
            {
                // A long press on a member row switches to toggle mode, like SelectItemsCommand
                // but without clearing the current member.
                dataGrid.SetEditAction(DataGridEditAction.Toggle);
            }
        }
        private void OnItemSelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            // The first added TeamMemberItem becomes currentItem, and every added item is flagged
            // as selected. Removed items are unflagged unless they are currentItem. When nothing
            // was added, currentItem stays null and no removed item is unflagged.
            TeamMemberItem currentItem = null;
            foreach (object item in e.AddedItems)
            {
                TeamMemberItem rowData = item as TeamMemberItem;
                if (rowData != null)
                {
                    if (currentItem == null)
                    {
                        currentItem = rowData;
                    }
                    rowData.SetSelected(true);
                }
            }
            foreach (object item in e.RemovedItems)
            {
                TeamMemberItem rowData = item as TeamMemberItem;
                if (rowData != null && currentItem != null && currentItem != rowData)
                {
                    rowData.SetSelected(false);
                }
            }
        }
        private async void OnItemTapped(object sender, GridTappedEventArgs e)
        {
            // IsBusy blocks a second tap while PopAsync is awaited, and the finally block clears
            // it even if navigation throws.
            if (!vm.IsBusy)
            {
                try
                {
                    vm.IsBusy = true;
                    TeamMemberItem rowData = e.RowData as TeamMemberItem;
                    if (rowData != null)
                    {
                        // Both values are set before popping, so they already hold the choice when
                        // the previous page appears.
                        vm.IsSelectingMember = true;
                        vm.CurrentTeamMember = rowData;
                        await Navigation.PopAsync();
                    }
                }
                finally
                {
                    vm.IsBusy = false;
                }
            }
        }
    }
}
