/*
 * Shows team members in a grid so the user can pick some of them and share or unshare categories
 * with them. The mode chosen at construction sets the page title and which of the two actions is
 * the primary toolbar item. The constructor sets up the grid and the commands. Each time the page
 * appears it fetches both view models from ViewModelLocator, may load team members on a background
 * task, and then runs DoOnLoaded on the main thread, which binds the grid, builds the toolbar and
 * only then subscribes grid events; OnDisappearing unsubscribes them. The commands use the team
 * list view model's IsBusy flag to refuse overlapping runs, and the category list view model does
 * the actual sharing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using TimesheetExpress.Models;
using TimesheetExpress.ViewModels;

using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;

namespace TimesheetExpress.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CategorySharePage : CustomToolbarContentPage
    {
        /// <summary>
        /// Team list view model, assigned in InitializeViewModel each time the page appears. The
        /// commands use it without a null check, so they assume the page has appeared at least
        /// once.
        /// </summary>
        private TeamListViewModel vm;
        /// <summary>
        /// Category list view model that performs the share and unshare calls, and whose
        /// IsLayoutRefresh flag the commands set.
        /// </summary>
        private CategoryListViewModel vmc;
        /// <summary>
        /// Fixed at construction; it picks the title, the order of the toolbar items and which
        /// action is primary.
        /// </summary>
        private bool IsShareMode { get; set; }

        #region Constructors
        /// <summary>
        /// Passing refreshLayout as true makes the next appearance reload the team members and
        /// select all of them.
        /// </summary>
        public CategorySharePage(bool isShareMode, bool refreshLayout = false)
        {
            InitializeComponent();

            // Indicates if this page is currently in Share Mode (versus Unshare Mode)
            this.IsShareMode = isShareMode;
            // RefreshLayout is inherited; InitializeViewModel and DoOnLoaded read it, and
            // DoOnLoaded clears it after selecting everything.
            this.RefreshLayout = refreshLayout;

            // The grid and commands are set up here, but the view models they use are only bound
            // once OnAppearing runs.
            InitializeDataGrid();
            InitializeCommands();

            // Update page title based on mode
            if (this.IsShareMode)
            {
                this.Title = "Share";
            }
            else
            {
                this.Title = "Unshare";
            }
        }
        #endregion

        #region Event Handlers
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The view models are fetched again on every appearance, so the load repeats whenever
            // RefreshLayout is still true.
            InitializeViewModel();
        }

        protected override void OnDisappearing()
        {
            // vm is null until OnAppearing has run at least once.
            if (this.vm != null)
            {
                this.vm.CancelExport();
            }

            // Pairs with SubscribeEvents in DoOnLoaded, so handlers don't pile up across repeated
            // appearances.
            UnsubscribeEvents();

            base.OnDisappearing();
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Both modes list the same five items and differ only in order: the current mode's action
        /// comes first.
        /// </summary>
        private void ConfigureToolbarItems()
        {
            List<ToolbarType> toolbarItems;

            if (this.IsShareMode)
            {
                toolbarItems = new List<ToolbarType>
                {
                    ToolbarType.mnuShareCategories,
                    ToolbarType.mnuUnshareCategories,
                    ToolbarType.mnuSelectItems,
                    ToolbarType.mnuSelectAll,
                    ToolbarType.mnuClearAll
                };
            }
            else
            {
                toolbarItems = new List<ToolbarType>
                {
                    ToolbarType.mnuUnshareCategories,
                    ToolbarType.mnuShareCategories,
                    ToolbarType.mnuSelectItems,
                    ToolbarType.mnuSelectAll,
                    ToolbarType.mnuClearAll
                };
            }

            var menus = CreateToolbar(toolbarItems, false);

            // Reorder toolbar menus
            if (this.IsShareMode)
            {
                // In share mode Share is primary and Unshare secondary; unshare mode reverses
                // this.
                this.mnuShareCategories.Order = ToolbarItemOrder.Primary;
                this.mnuUnshareCategories.Order = ToolbarItemOrder.Secondary;
            }
            else
            {
                this.mnuShareCategories.Order = ToolbarItemOrder.Secondary;
                this.mnuUnshareCategories.Order = ToolbarItemOrder.Primary;
            }

            // Applied only after the Order values above are set, so the toolbar shows the
            // reordered items.
            RefreshToolbar(menus);
        }

        /// <summary>
        /// Clears the current row in three places: the item's own flag, the view model and the
        /// grid. The next edit action then starts with no highlighted row. It does nothing when no
        /// row is current.
        /// </summary>
        private void DeselectCurrentTeamMember()
        {
            if (this.vm.CurrentTeamMember != null)
            {
                this.vm.CurrentTeamMember.SetSelected(false);
                this.vm.CurrentTeamMember = null;
                this.dataGrid.CurrentItem = null;
            }
        }

        private void DoOnLoaded()
        {
            // BeginInvokeOnMainThread queues the work, so it runs after the current call returns,
            // even when called from the main thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                HideBusy();
                await Task.Delay(5);

                // Clearing IsExporting and IsFiltering lets a later InitializeViewModel pass its
                // guard and load. Clearing IsBusy lets the commands run again.
                this.vm.IsExporting = false;
                this.vm.IsFiltering = false;
                this.vm.IsBusy = false;

                // The grid is bound only when it has no source; a source that is already set is
                // left unchanged.
                if (this.dataGrid.ItemsSource == null)
                {
                    this.dataGrid.ItemsSource = this.vm.TeamMemberList;
                }

                // The flag is cleared first, so the select-all happens once per refresh. Selection
                // is set on both the grid and each item's IsSelected flag, because the commands
                // read the flags.
                if (this.RefreshLayout)
                {
                    // Select all team members
                    this.RefreshLayout = false;
                    CustomDataGrid.SelectAllItems(this.dataGrid);
                    foreach (var member in this.vm.TeamMemberList)
                    {
                        member.SetSelected(true);
                    }
                }

                // Configure menu items after SfDataGrid has been loaded
                ConfigureToolbarItems();

                // Events are subscribed last, so the select-all above does not pass through
                // OnItemSelectionChanged.
                SubscribeEvents();
            });
        }

        /// <summary>
        /// Each command is created only when its property is null, so calling this again keeps the
        /// existing instances. Every command checks vm.IsBusy and resets it when done.
        /// </summary>
        private void InitializeCommands()
        {
            if (this.ClearAllCommand == null)
            {
                this.ClearAllCommand = new Command(() =>
                {
                    if (!this.vm.IsBusy)
                    {
                        this.vm.IsBusy = true;
                        DeselectCurrentTeamMember();
                        // The edit action is delegated to CustomDataGrid.
                        CustomDataGrid.SetEditAction(dataGrid, DataGridEditAction.ClearAll);
                        this.vm.IsBusy = false;
                    }
                });
            }

            if (this.ShareCategoriesCommand == null)
            {
                // IsBusy stays true across the await, so the other commands are refused while
                // sharing is in progress.
                this.ShareCategoriesCommand = new Command(async () =>
                {
                    if (!this.vm.IsBusy)
                    {
                        this.vm.IsBusy = true;

                        // When user navigates back to Category List Page, its layout should reset its selector position
                        // and this item source should be refreshed
                        this.vmc.IsLayoutRefresh = true;

                        // The busy indicator is shown before the selection is checked.
                        ShowBusy("Sharing. Please wait...");

                        // Get list of team members to share with
                        // Do not include duplicates
                        var selectedMembers = this.vm.TeamMemberList.Where(x => x.IsSelected).Distinct().ToList();
                        // The selection comes from each item's IsSelected flag, which
                        // OnItemSelectionChanged and DoOnLoaded keep in step, not from the grid's
                        // SelectedItems.
                        if (selectedMembers?.Count > 0)
                        {
                            // Share selected categories
                            var count = await this.vmc.ShareSelectedCategories(selectedMembers, true);

                            // count is the value returned by ShareSelectedCategories. Zero or less
                            // only hides the busy indicator and shows no message.
                            if (count > 0)
                            {
                                string msg = "";

                                // Singular wording for exactly one; for example, a count of 3
                                // gives "3 Categories shared".
                                if (count == 1)
                                {
                                    msg = "1 Category shared";
                                }
                                else
                                {
                                    msg = count.ToString() + " Categories shared";
                                }

                                ShowSlideUp(msg, true);
                            }
                            else
                            {
                                HideBusy();
                            }
                        }
                        else
                        {
                            ShowSlideUp("No team members selected");
                        }

                        // Released only after the awaited share call has returned.
                        this.vm.IsBusy = false;
                    }
                });
            }

            if (this.SelectItemsCommand == null)
            {
                this.SelectItemsCommand = new Command(() =>
                {
                    if (!this.vm.IsBusy)
                    {
                        this.vm.IsBusy = true;
                        DeselectCurrentTeamMember();
                        CustomDataGrid.SetEditAction(dataGrid, DataGridEditAction.Toggle);
                        this.vm.IsBusy = false;
                    }
                });
            }

            if (this.SelectAllCommand == null)
            {
                this.SelectAllCommand = new Command(() =>
                {
                    if (!this.vm.IsBusy)
                    {
                        this.vm.IsBusy = true;
                        DeselectCurrentTeamMember();
                        CustomDataGrid.SetEditAction(dataGrid, DataGridEditAction.SelectAll);
                        this.vm.IsBusy = false;
                    }
                });
            }

            if (this.UnshareCategoriesCommand == null)
            {
                // Works like ShareCategoriesCommand but calls UnshareSelectedCategories and uses
                // unshare wording.
                this.UnshareCategoriesCommand = new Command(async () =>
                {
                    if (!this.vm.IsBusy)
                    {
                        this.vm.IsBusy = true;

                        // When user navigates back to Category List Page, its layout should reset its selector position
                        // and this item source should be refreshed
                        this.vmc.IsLayoutRefresh = true;

                        ShowBusy("Unsharing. Please wait...");

                        // Get list of team members to unshare with
                        // Do not include duplicates
                        var selectedMembers = this.vm.TeamMemberList.Where(x => x.IsSelected).Distinct().ToList();
                        // As in sharing, the selection comes from the items' IsSelected flags,
                        // with duplicates removed.
                        if (selectedMembers?.Count > 0)
                        {
                            // Unshare selected categories 
                            var count = await this.vmc.UnshareSelectedCategories(selectedMembers, true);

                            // Zero or less only hides the busy indicator.
                            if (count > 0)
                            {
                                string msg = "";

                                // For example, a count of 2 gives "2 Categories unshared".
                                if (count == 1)
                                {
                                    msg = "1 Category unshared";
                                }
                                else
                                {
                                    msg = count.ToString() + " Categories unshared";
                                }

                                ShowSlideUp(msg, true);
                            }
                            else
                            {
                                HideBusy();
                            }
                        }
                        else
                        {
                            ShowSlideUp("No team members selected");
                        }

                        this.vm.IsBusy = false;
                    }
                });
            }
        }

        /// <summary>
        /// Data rows are 90 high with no row header, no swiping and single selection; a header
        /// height of 0 hides the column headers.
        /// </summary>
        private void InitializeDataGrid()
        {
            CustomDataGrid.Initialize(this.dataGrid, false, false);
            this.dataGrid.AllowSwiping = false;
            this.dataGrid.ShowRowHeader = false;
            this.dataGrid.RowHeight = 90;
            this.dataGrid.HeaderRowHeight = 0;

            this.dataGrid.SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode.Single;

            // Removing the handler before adding it keeps it attached only once if this runs
            // again.
            this.dataGrid.QueryRowHeight -= OnGridQueryRowHeight;
            this.dataGrid.QueryRowHeight += OnGridQueryRowHeight;

            // Clearing first leaves TeamName, ordered ascending by TeamNameComparer, as the only
            // sort.
            this.dataGrid.SortComparers.Clear();
            this.dataGrid.SortColumnDescriptions.Clear();
            this.dataGrid.SortComparers.Add(new Syncfusion.Data.SortComparer() { PropertyName = "TeamName", Comparer = new TeamNameComparer() });
            this.dataGrid.SortColumnDescriptions.Add(new SortColumnDescription() { ColumnName = "TeamName", SortDirection = Syncfusion.Data.ListSortDirection.Ascending });
        }

        private void InitializeViewModel()
        {
            this.vm = ViewModelLocator.TeamListViewModel;
            this.vmc = ViewModelLocator.CategoryListViewModel;

            // Wait for other processes to be done before retrieving team members
            if (!vm.IsExporting && !vm.IsFiltering && this.RefreshLayout)
            {
                // Loads only when a refresh is requested and no export or filter is running;
                // otherwise DoOnLoaded works with the existing list.
                ShowBusy("Loading team members...");

                // The retrieval runs off the UI thread while the busy indicator is shown.
                Task.Run(async () =>
                {
                    try
                    {
                        this.vm.TeamMemberList = await this.vm.RetrieveTeamMembersForShare();
                    }
                    catch (Exception)
                    {
                        // Any failure leaves an empty list rather than an exception, so DoOnLoaded
                        // still runs and clears the busy state.
                        this.vm.TeamMemberList = new ObservableCollection<TeamMemberItem>();
                    }

                    // Returns to the main thread; DoOnLoaded then queues its own work there as
                    // well.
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
            // These handlers must match the ones passed to UnsubscribeEvents for the removal to
            // take effect.
            CustomDataGrid.SubscribeEvents(dataGrid, OnItemLongPressed, OnItemTapped, OnItemSelectionChanged);
        }

        private void UnsubscribeEvents()
        {
            CustomDataGrid.UnsubscribeEvents(dataGrid, OnItemLongPressed, OnItemTapped, OnItemSelectionChanged);
        }

        private void OnGridQueryRowHeight(object sender, QueryRowHeightEventArgs e)
        {
            // Group summary and caption summary rows are set to 50 high; all other rows keep the
            // RowHeight of 90. The event is marked handled only when the height actually changes.
            if ((this.dataGrid.IsGroupSummaryRow(e.RowIndex)) ||
                (this.dataGrid.IsCaptionSummaryRow(e.RowIndex)))
            {
                if (e.Height != 50)
                {
                    e.Height = 50;
                    e.Handled = true;
                    return;
                }
            }
        }

        private void OnItemLongPressed(object sender, GridLongPressedEventArgs e)
        {
            // A long press on a team member row switches the grid into toggle editing; other row
            // data is ignored.
            if (e.RowData is TeamMemberItem)
            {
                CustomDataGrid.SetEditAction(this.dataGrid, DataGridEditAction.Toggle);
            }
        }

        /// <summary>
        /// Copies the grid's selection changes onto each item's IsSelected flag, which the share
        /// and unshare commands read.
        /// </summary>
        private void OnItemSelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            foreach (var obj in e.AddedItems)
            {
                // Set newly-selected team members as selected
                if (obj is TeamMemberItem data)
                {
                    data.SetSelected(true);
                }
            }

            foreach (var obj in e.RemovedItems)
            {
                // Set de-selected team members as unselected
                if (obj is TeamMemberItem data)
                {
                    data.SetSelected(false);
                }
            }

            // Enable/disable Share and Unshare menus
            if (this.mnuShareCategories != null)
            {
                // Both menus are enabled only while at least one row is selected; a null
                // SelectedItems counts as none, because null > 0 is false.
                this.mnuShareCategories.IsEnabled = (dataGrid.SelectedItems?.Count > 0);
            }

            if (this.mnuUnshareCategories != null)
            {
                this.mnuUnshareCategories.IsEnabled = (dataGrid.SelectedItems?.Count > 0);
            }
        }

        /// <summary>
        /// Subscribed with the other handlers, but taps do nothing here.
        /// </summary>
        private void OnItemTapped(object sender, GridTappedEventArgs e)
        {
        }
        #endregion
    }
}
