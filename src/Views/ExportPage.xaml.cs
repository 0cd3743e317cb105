/*
 * Lists team members in a sorted Syncfusion data grid so the user can pick some and export or mail
 * them, with a busy overlay and progress bar showing the work. The constructor sets up the grid
 * and commands. Each appearance fetches the shared TeamListViewModel and, when a refresh was
 * requested, loads members on a background task. DoOnLoaded then binds the grid, builds the
 * toolbar and hooks grid events on the main thread. Commands are ignored while vm.IsBusy is set.
 * Leaving the page cancels any export and unhooks the grid events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;
using TimesheetExpress.Models;
using TimesheetExpress.ViewModels;
using Microsoft.AppCenter.Crashes;
using Plugin.Permissions.Abstractions;
using Syncfusion.Data;
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.XForms.ProgressBar;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TimesheetExpress.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExportPage : CustomToolbarContentPage
    {
        /// <summary>
        /// Shared view model, assigned in each OnAppearing, so it is still null if the page
        /// disappears before it has ever appeared.
        /// </summary>
        TeamListViewModel vm;

        /// <summary>
        /// When refreshLayout is true, the next appearance reloads the members and selects them
        /// all. DoOnLoaded clears the flag, so later appearances only rebind.
        /// </summary>
        public ExportPage(bool refreshLayout = false)
        {
            InitializeComponent();
            RefreshLayout = refreshLayout;

            progressBar.InitializeDeterminate();

            InitializeDataGrid();
            // The commands read vm only when they run, and vm is assigned in OnAppearing.
            InitializeCommands();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, including the return from ExportFilterPage, where a set
            // IsFiltering flag skips the reload.
            InitializeViewModel();
        }

        protected override void OnDisappearing()
        {
            if (vm != null)
            {
                vm.CancelExport();
            }

            // Pairs with SubscribeEvents in DoOnLoaded, so the handlers are not attached twice
            // when the page reappears.
            UnsubscribeEvents();
            base.OnDisappearing();
        }

        #region view methods
        private void ConfigureToolbarItems()
        {
            List<ToolbarItem> toolbarList = CreateToolbar(new List<ToolbarType>
                {
                    ToolbarType.mnuFilter,
                    ToolbarType.mnuMail,
                    ToolbarType.mnuExport,
                    ToolbarType.mnuSelectItems,
                    ToolbarType.mnuSelectAll,
                    ToolbarType.mnuClearAll
                });

            // Needs vm, which is why the toolbar is built from DoOnLoaded rather than the
            // constructor.
            mnuFilter.IconColor = vm.GetFilterColor();

            // arrange toolbar items
            mnuMail.Order                   = ToolbarItemOrder.Primary;
            mnuFilter.Order                 = ToolbarItemOrder.Primary;
            mnuExport.Order                 = ToolbarItemOrder.Secondary;

            // On small devices Mail moves into the overflow menu, which leaves Filter as the only
            // primary item.
            if (App.IsSmallDevice)
            {
                mnuMail.Order = ToolbarItemOrder.Secondary;
            }

            // refresh toolbar with new items
            RefreshToolbar(toolbarList);
        }

        public void DeselectCurrentTeamMember()
        {
            if (vm.CurrentTeamMember != null)
            {
                vm.CurrentTeamMember.SetSelected(false);
                vm.CurrentTeamMember = null;
                dataGrid.CurrentItem = null;
            }
        }

        /// <summary>
        /// Touches the grid and the toolbar, so all work is queued onto the main thread whether the
        /// caller is the background load or OnAppearing.
        /// </summary>
        private void DoOnLoaded()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                progressBar.Hide();
                await Task.Delay(5);

                // Clearing these flags means a later appearance with RefreshLayout set will reload
                // again.
                vm.IsExporting = false;
                vm.IsFiltering = false;
                vm.IsBusy = false;

                // Only the first load binds the grid. Later appearances keep the existing binding.
                if (dataGrid.ItemsSource is null)
                {
                    dataGrid.ItemsSource = vm.TeamMemberList;
                }

                // RefreshLayout is cleared first, so returning to the page does not select
                // everything again. Grid selection and each item's own flag are kept separately,
                // so both are set.
                if (RefreshLayout)
                {
                    // select all team members
                    RefreshLayout = false;

                    dataGrid.SelectAllItems();
                    foreach (TeamMemberItem item in vm.TeamMemberList)
                    {
                        item.SetSelected(true);
                    }
                }

                ConfigureToolbarItems();
                // Handlers are attached only after the bulk selection above, which is why that
                // loop sets each item's flag itself.
                SubscribeEvents();
                await HideBusyAsync();
            });
        }

        protected void GroupDataGrid()
        {
            dataGrid.GroupColumnDescriptions.Clear();
            // Groups rows by TeamName. Any earlier grouping is cleared first, so repeated calls do
            // not stack groups.
            dataGrid.GroupColumnDescriptions.Add(new GroupColumnDescription() { ColumnName = "TeamName" });

            if (dataGrid.View != null)
            {
                if (dataGrid.View.TopLevelGroup != null)
                {
                    // Caption summaries are recomputed for the new grouping before the view
                    // refreshes.
                    dataGrid.View.TopLevelGroup.UpdateCaptionSummaries();
                }

                dataGrid.View.Refresh();
            }
        }

        protected void InitializeCommands()
        {
            // The ?? keeps any command instance that was already assigned, so calling this again
            // does not replace bound commands.
            ClearAllCommand = ClearAllCommand ?? new Command(() =>
            {
                if (!vm.IsBusy)
                {
                    vm.IsBusy = true;

                    DeselectCurrentTeamMember();
                    dataGrid.SetEditAction(DataGridEditAction.ClearAll);

                    vm.IsBusy = false;
                }
            });

            ExportCommand = ExportCommand ?? new Command(async () =>
            {
                if (!vm.IsBusy)
                {
                    vm.IsBusy = true;

                    // Permission is requested on every run. When it is refused, nothing is
                    // exported but IsBusy is still cleared.
                    vm.HasPermissionStorage = await Utils.RequestUserPermissions(Permission.Storage);

                    if (vm.HasPermissionStorage)
                    {
                        // Differs from MailCommand only in passing false here.
                        vm.ExportSelectedMembers(false);
                    }

                    vm.IsBusy = false;
                }
            });

            MailCommand = MailCommand ?? new Command(async () =>
            {
                if (!vm.IsBusy)
                {
                    vm.IsBusy = true;

                    vm.HasPermissionStorage = await Utils.RequestUserPermissions(Permission.Storage);

                    if (vm.HasPermissionStorage)
                    {
                        vm.ExportSelectedMembers(true);
                    }

                    vm.IsBusy = false;
                }
            });

            FilterCommand = FilterCommand ?? new Command(async () =>
            {
                if (!vm.IsBusy)
                {
                    vm.IsBusy = true;
                    // IsFiltering stays set after the filter page closes, so the
                    // InitializeViewModel call on return skips the reload. DoOnLoaded clears it.
                    vm.IsFiltering = true;

                    await this.OpenPage(new ExportFilterPage());

                    vm.IsBusy = false;
                }
            });

            SelectItemsCommand = SelectItemsCommand ?? new Command(() =>
            {
                if (!vm.IsBusy)
                {
                    vm.IsBusy = true;
                    DeselectCurrentTeamMember();

                    dataGrid.SetEditAction(DataGridEditAction.Toggle);

                    vm.IsBusy = false;
                }
            });

            SelectAllCommand = SelectAllCommand ?? new Command(() =>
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

        protected void InitializeDataGrid()
        {
            dataGrid.Initialize(false, false);
            dataGrid.AllowSwiping = false;
            dataGrid.ShowRowHeader = false;
            // Member rows are 135 high and the header row is hidden by setting its height to 0.
            // Summary rows are set separately in OnGridQueryRowHeight.
            dataGrid.RowHeight = 135;
            dataGrid.HeaderRowHeight = 0;
            dataGrid.SelectionMode = SelectionMode.Single;
            // Removing the handler before adding it stops a double subscription if this runs more
            // than once.
            dataGrid.QueryRowHeight -= OnGridQueryRowHeight;
            dataGrid.QueryRowHeight += OnGridQueryRowHeight;

            dataGrid.SortComparers.Clear();
            dataGrid.SortColumnDescriptions.Clear();

            // Rows are ordered ascending by TeamName using TeamNameComparer rather than the
            // default comparison.
            dataGrid.SortComparers.Add(new SortComparer { PropertyName = "TeamName", Comparer = new TeamNameComparer() });
            dataGrid.SortColumnDescriptions.Add(new SortColumnDescription() { ColumnName = "TeamName", SortDirection = ListSortDirection.Ascending });
        }

        protected void InitializeViewModel()
        {
            vm = ViewModelLocator.TeamListViewModel;
            // The progress handler is reassigned on each appearance, so progress messages reach
            // this page instance.
            vm.ProgressMessageEventHandler = OnProgressMessage;

            // Members are reloaded only when a refresh was requested and the page is not returning
            // mid-export or from the filter page.
            if (!vm.IsExporting && !vm.IsFiltering && RefreshLayout)
            {
                // load the team members and bind the data grid
                ShowBusy("Loading team members...");
                // Loading runs off the UI thread. Any failure yields an empty list, so DoOnLoaded
                // still runs and the busy overlay is hidden.
                Task.Run(async () =>
                {
                    try
                    {
                        vm.TeamMemberList = await vm.RetrieveTeamMembersForExport();
                    }
                    catch (Exception)
                    {
                        vm.TeamMemberList = new ObservableCollection<TeamMemberItem>();
                    }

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
            dataGrid.SubscribeEvents(OnItemLongPressed, OnItemTapped, OnItemSelectionChanged, null, null);
        }

        private void UnsubscribeEvents()
        {
            dataGrid.UnsubscribeEvents(OnItemLongPressed, OnItemTapped, OnItemSelectionChanged, null, null);
        }

        #endregion

        #region event handlers

        private void OnGridQueryRowHeight(object sender, QueryRowHeightEventArgs e)
        {
            // Summary and caption rows get a fixed height of 50. Handled is set only when the
            // height actually changes.
            if (dataGrid.IsGroupSummaryRow(e.RowIndex) ||
               dataGrid.IsCaptionSummaryRow(e.RowIndex))
            {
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
                // A long press on a member row, but not on a summary row, switches the grid into
                // toggle selection.
                dataGrid.SetEditAction(DataGridEditAction.Toggle);
            }
        }

        private void OnItemSelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            // Mirrors grid selection into each item's own flag, which is what the export reads as
            // the chosen members.
            foreach (var item in e.AddedItems)
            {
                if (item is TeamMemberItem teamMemberItem)
                {
                    teamMemberItem.SetSelected(true);
                }
            }

            foreach (var item in e.RemovedItems)
            {
                if (item is TeamMemberItem teamMemberItem)
                {
                    teamMemberItem.SetSelected(false);
                }
            }
        }

        private void OnItemTapped(object sender, GridTappedEventArgs e)
        {

        }

        private void OnProgressMessage(object sender, ProgressMessageArgs e)
        {
            // Start, complete and reset messages all hide the overlay and reset the bar to a
            // hidden 0..0 range. Busy and progress parts of the same message are still applied
            // below, because the checks are separate ifs.
            if (e.IsStarting || e.IsCompleting || e.IsResetting)
            {
                HideBusy();
                progressBar.IsVisible = false;
                progressBar.Progress = 0;
                progressBar.Minimum = 0;
                progressBar.Maximum = 0;
            }

            if (e.IsBusyMessage)
            {
                ShowBusy(e.BusyMessage);
            }

            if (e.IsProgressMessage)
            {
                progressBar.IsVisible = true;
                progressBar.Minimum = 0;
                // For example, TotalParts 4 and CurrentPart 1 shows the bar a quarter filled.
                progressBar.Maximum = e.TotalParts;
                progressBar.Progress = e.CurrentPart;

                // An empty message keeps the previous label text.
                if (!string.IsNullOrEmpty(e.ProgressMessage))
                {
                    progressBarLabel.Text = e.ProgressMessage;
                }
            }
        }

        #endregion
    }
}
