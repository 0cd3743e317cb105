/*
 * Shows the user's categories in a grid that is sorted by description and grouped by billable
 * flag, and drives adding, editing, deleting, sharing and selecting them. The constructor sets up
 * grid sorting, row-height and swipe handlers and the toolbar commands once. Each appearance
 * fetches the shared view model, loads data if there is none yet, binds and groups the grid,
 * re-selects an item that just came back modified, and attaches grid and sync events. Commands and
 * taps share the view model's IsBusy flag as a guard, and hand the chosen item to CategoryItemPage
 * through vm.CurrentItem. Deletion goes through a confirmation popup whose accept command is
 * OnConfirmItemDelete, and sync messages about shared categories reload and rebind the list.
 */
using Syncfusion.Data;
using Syncfusion.DataSource.Extensions;
using Syncfusion.SfDataGrid.XForms;
using TimesheetExpress.Database;
using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;
using TimesheetExpress.Models;
using TimesheetExpress.ViewModels;
using TimesheetExpress.ViewPopups;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TimesheetExpress.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CategoryListPage : CustomToolbarContentPage
    {
        #region Fields

        /// <summary>
        /// Set from ViewModelLocator in InitializeViewModel on every appearance; commands and grid
        /// handlers dereference it, so they depend on the page having appeared at least once.
        /// </summary>
        CategoryListViewModel vm;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// The flag is only stored here; InitializeViewModel consumes it on the next appearance to
        /// clear all selections and the current item, then resets it, so it takes effect once.
        /// </summary>
        public CategoryListPage(bool refreshLayout = false)
        {
            RefreshLayout = refreshLayout;
            InitializeComponent();
            InitializeDataGrid();
            InitializeCommands();
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Runs again each time the user returns from CategoryItemPage or a share page, so binding,
        /// grouping and selection restoration in DoOnLoaded repeat on every return.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            InitializeViewModel();
            ConfigureToolbarItems();
        }

        protected override void OnDisappearing()
        {
            // Only grid handlers are detached; the DB sync handler stays attached, and
            // SubscribeEvents removes it before re-adding so it is never registered twice.
            UnsubscribeEvents();
            base.OnDisappearing();
        }

        /// <summary>
        /// Rebuilt on each appearance, so a change in Global.HasSubscription swaps Upgrade for
        /// Share and Unshare the next time the page shows.
        /// </summary>
        protected void ConfigureToolbarItems()
        {
            // add / delete / more

            var toolbarItems = new List<ToolbarType>()
            {
                ToolbarType.mnuAdd,
            };

            if (!Global.HasSubscription)
            {
                toolbarItems.Add(ToolbarType.mnuUpgrade);
            }
            else
            {
                toolbarItems.Add(ToolbarType.mnuShareCategories);
                toolbarItems.Add(ToolbarType.mnuUnshareCategories);
            }

            toolbarItems.Add(ToolbarType.mnuSelectItems);
            toolbarItems.Add(ToolbarType.mnuSelectAll);
            toolbarItems.Add(ToolbarType.mnuClearAll);
            toolbarItems.Add(ToolbarType.mnuDelete);

            // AddCommand disables mnuAdd before opening the item page, and this line re-enables it
            // when the page appears again; the null check covers the case where the toolbar has
            // not been built yet.
            if (mnuAdd != null)
                mnuAdd.IsEnabled = true;

            var toolbarList = CreateToolbar(toolbarItems);

            // Order is adjusted after CreateToolbar has produced the items and before
            // RefreshToolbar applies them; Share moves to the overflow only on small devices,
            // while Unshare and Delete always do.
            mnuDelete.Order = ToolbarItemOrder.Secondary;

            if (App.IsSmallDevice)
            {
                if (mnuShareCategories != null)
                    mnuShareCategories.Order = ToolbarItemOrder.Secondary;
            }

            if (mnuUnshareCategories != null)
                mnuUnshareCategories.Order = ToolbarItemOrder.Secondary;

            RefreshToolbar(toolbarList);
        }

        /// <summary>
        /// Counts items that are checked or swipe-selected, so a single swiped row qualifies for
        /// deletion without being checked. For Deleting with 3 such items the popup title is
        /// "Confirm Deletion" and the text asks about deleting 3 items; with 1 item it uses the
        /// singular wording. With no items, or for Adding, valid stays false and no popup is shown.
        /// </summary>
        protected async void ConfirmAndExecute(UserAction userAction)
        {
            string message = "Please select an item";
            string title = "Confirm Action";
            int itemCount = vm.CategoryList.Where(i => i.IsSelected || i.IsSwipeSelected).Count();
            bool valid = false;

            if (itemCount > 0)
            {
                if (userAction == UserAction.Adding)
                {
                }
                else if (userAction == UserAction.Deleting)
                {
                    message =
                        itemCount == 1
                        ? "Are you sure you wish to delete this item?"
                        : "Are you sure you wish to delete " + itemCount + " items?";

                    title = "Confirm Deletion";
                    // Assigned before the popup is shown so that accepting it runs
                    // OnConfirmItemDelete for the current selection.
                    AcceptCommand = new Command(OnConfirmItemDelete);
                    valid = true;
                }
            }

            if (valid)
            {
                await Task.Delay(50);
                CustomPopupPage.Show(new ConfirmationPopup(this), title, message);
            }
        }

        /// <summary>
        /// Clears the current item in the view model, its selected flag and the grid's current item
        /// together; does nothing when the view model has no current item.
        /// </summary>
        public void DeselectCurrentItem()
        {
            // deselect the current row

            if (vm.CurrentItem != null)
            {
                vm.CurrentItem.SetSelected(false);
                vm.CurrentItem = null;
                dataGrid.CurrentItem = null;
            }
        }

        /// <summary>
        /// ItemsSource is assigned only on first load or when forced, as after a sync reload, so
        /// the grid sees the list as it now stands. After grouping, one of two paths runs: a
        /// pending layout refresh clears every selection, or, when the grid is not in edit mode, an
        /// item that came back added or modified becomes the only selection and is scrolled to the
        /// centre. Events are subscribed last, on every call.
        /// </summary>
        void DoOnLoaded(bool forceLayoutRefresh = false)
        {
            // select the item when returning from editing
            // or adding a new category

            if (forceLayoutRefresh || dataGrid.ItemsSource == null)
            {
                dataGrid.ItemsSource = vm.CategoryList;
            }

            GroupDataGrid();

            /// <summary>
            /// perform screen refresh
            /// </summary>

            if (vm.IsLayoutRefresh)
            {
                /// <summary>
                /// clear all selection
                /// </summary>

                vm.IsLayoutRefresh = false;

                DeselectCurrentItem();
                dataGrid.StopEditing();
                vm.CategoryList.DeselectAll();
            }
            /// <summary>
            /// data grid is not in editing mode and there
            /// is a record identified in the view model
            /// </summary>
            else if (!dataGrid.IsEditing() && vm.CurrentItem != null)
            {
                /// <summary>
                /// a record has been added or updated
                /// </summary>

                if (vm.CurrentItem.IsModified || vm.CurrentItem.IsModifiedImage)
                {
                    // reset flags
                    vm.CurrentItem.IsModified = false;
                    vm.CurrentItem.IsModifiedImage = false;

                    // deselect any other selected items
                    vm.CategoryList.DeselectAll();
                    vm.CurrentItem.SetSelected();

                    // removed current selection
                    dataGrid.SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode.None;
                    dataGrid.SelectedItems.Clear();

                    // add current item as selection
                    dataGrid.SelectedItems.Add(vm.CurrentItem);

                    // Only a positive row index is scrolled to, and caption summary rows created
                    // by the grouping are skipped, so a lookup that fails or lands on a group row
                    // leaves the scroll position unchanged.
                    int rowIndex = GridIndexResolver.ResolveToRowIndex(dataGrid, dataGrid.SelectedItems[0] as CategoryItem);

                    if (rowIndex > 0)
                    {
                        if (!(dataGrid.IsCaptionSummaryRow(rowIndex)))
                        {
                            dataGrid.ScrollToRowIndex(rowIndex, false, ScrollToPosition.Center);
                        }
                    }

                    // ensure no current editing
                    dataGrid.CurrentItem = null;
                    dataGrid.SelectedItem = vm.CurrentItem;
                }
            }

            SubscribeEvents();
        }

        /// <summary>
        /// Group descriptions are cleared first so repeated calls on each appearance do not stack
        /// groupings. Caption summaries are updated and the view refreshed only once the grid has
        /// built its view.
        /// </summary>
        protected void GroupDataGrid()
        {
            dataGrid.GroupColumnDescriptions.Clear();
            dataGrid.GroupColumnDescriptions.Add(new GroupColumnDescription() { ColumnName = "CategoryIsBillable" });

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
        /// Each command is created only when the property is still null. Most follow the same
        /// pattern: reset any open swipe, return at once if IsBusy is set, set it, act, then clear
        /// it.
        /// </summary>
        protected void InitializeCommands()
        {
            if (AddCommand == null)
            {
                AddCommand = new Command(async () =>
                {
                    ResetSwipe();

                    if (vm.IsBusy)
                    {
                        return;
                    }
                    
                    try
                    {
                        vm.IsBusy = true;

                        // determine if max records has been reached
                        if (Global.HasSubscription || (vm.CategoryList != null && vm.CategoryList.Count() <= 10))
                        {
                            // The new item is owned by the current user and defaults to auto-stop.
                            // It reaches CategoryItemPage only through vm.CurrentItem and
                            // IsEditingItem, since that page's constructor takes no arguments.
                            var item = new CategoryItem()
                            {
                                UserId = Global.CurrentUserId,
                                CategoryIsAutoStop = true,
                            };

                            vm.CurrentItem = item;
                            vm.IsEditingItem = true;

                            // Add stays disabled after the awaited navigation, and
                            // ConfigureToolbarItems re-enables it when this page appears again.
                            mnuAdd.IsEnabled = false;
                            dataGrid.StopEditing();
                            await this.OpenPage(new CategoryItemPage());
                            mnuAdd.IsEnabled = false;
                        }
                        else
                        {
                            ShowSlideUp("Max. 10 categories available" + Environment.NewLine + "in free version");
                        }
                    }
                    finally
                    {
                        // The finally block releases IsBusy even if navigation throws, so later
                        // commands are not blocked.
                        vm.IsBusy = false;
                    }
                });
            }

            if (ClearAllCommand == null)
            {
                ClearAllCommand = new Command(() =>
                {
                    ResetSwipe();

                    if (vm.IsBusy)
                    {
                        return;
                    }

                    vm.IsBusy = true;
                    DeselectCurrentItem();
                    // The current item is cleared first so a previously edited row does not stay
                    // highlighted while the grid applies the bulk action.
                    dataGrid.SetEditAction(DataGridEditAction.ClearAll);
                    vm.IsBusy = false;
                });
            }

            if (DeleteCommand == null)
            {
                DeleteCommand = new Command(() =>
                {
                    ResetSwipe();

                    if (vm.IsBusy)
                    {
                        return;
                    }

                    vm.IsBusy = true;
                    ConfirmAndExecute(UserAction.Deleting);
                    vm.IsBusy = false;
                });
            }

            if (SelectAllCommand == null)
            {
                SelectAllCommand = new Command(() =>
                {
                    ResetSwipe();

                    if (vm.IsBusy)
                    {
                        return;
                    }

                    vm.IsBusy = true;
                    DeselectCurrentItem();
                    dataGrid.SetEditAction(DataGridEditAction.SelectAll);
                    vm.IsBusy = false;
                });
            }

            if (SelectItemsCommand == null)
            {
                SelectItemsCommand = new Command(() =>
                {
                    ResetSwipe();

                    if (vm.IsBusy)
                    {
                        return;
                    }

                    vm.IsBusy = true;
                    DeselectCurrentItem();
                    dataGrid.SetEditAction(DataGridEditAction.Toggle);
                    vm.IsBusy = false;
                });
            }

            if (ShareCategoriesCommand == null)
            {
                ShareCategoriesCommand = new Command(async () =>
                {
                    if (vm.IsBusy)
                    {
                        return;
                    }

                    vm.IsBusy = true;

                    if (Global.HasSubscription)
                    {
                        // Only checked items count here, unlike ConfirmAndExecute, so a row that
                        // is only swipe-selected does not enable sharing.
                        if (vm.CategoryList.Where(x => x.IsSelected).Distinct()?.ToList()?.Count > 0)
                        {
                            // Share and unshare open the same page and differ only in the first
                            // constructor argument.
                            await this.OpenPage(new CategorySharePage(true, true));
                        }
                        else
                        {
                            ShowSlideUp("No categories selected");
                        }
                    }
                    else
                    {
                        ShowSlideUp("Upgrade to unlock" + Environment.NewLine + "team share");
                    }

                    vm.IsBusy = false;
                });
            }

            if (UnshareCategoriesCommand == null)
            {
                UnshareCategoriesCommand = new Command(async () =>
                {
                    if (vm.IsBusy)
                    {
                        return;
                    }

                    vm.IsBusy = true;

                    if (Global.HasSubscription)
                    {
                        if (vm.CategoryList.Where(x => x.IsSelected).Distinct()?.ToList()?.Count > 0)
                        {
                            await this.OpenPage(new CategorySharePage(false, true));
                        }
                        else
                        {
                            ShowSlideUp("No categories selected");
                        }
                    }
                    else
                    {
                        ShowSlideUp("Upgrade to unlock" + Environment.NewLine + "team share");
                    }

                    vm.IsBusy = false;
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

                    vm.IsBusy = true;
                    await this.OpenPage(new UserSubscriptionSelectPage(true, true));
                    vm.IsBusy = false;
                });
            }
        }

        /// <summary>
        /// Handlers are removed before being added so that calling this again never attaches them
        /// twice. Rows sort ascending by description using CategoryDescriptionComparer, while
        /// grouping is applied separately in GroupDataGrid after the data is bound.
        /// </summary>
        protected void InitializeDataGrid()
        {
            dataGrid.Initialize(includeEdit: false);
            dataGrid.MaxSwipeOffset = 100;

            dataGrid.QueryRowHeight -= OnGridQueryRowHeight;
            dataGrid.QueryRowHeight += OnGridQueryRowHeight;
            dataGrid.Swiping -= OnGridSwiping;
            dataGrid.Swiping += OnGridSwiping;

            dataGrid.SortComparers.Clear();
            dataGrid.SortColumnDescriptions.Clear();

            dataGrid.SortComparers.Add(new SortComparer
            {
                PropertyName = "CategoryDescription",
                Comparer = new CategoryDescriptionComparer()
            });

            dataGrid.SortColumnDescriptions.Add(new SortColumnDescription()
            {
                ColumnName = "CategoryDescription",
                SortDirection = ListSortDirection.Ascending,
            });
        }

        /// <summary>
        /// On first load the data is fetched on a thread-pool task, and DoOnLoaded is marshalled
        /// back to the main thread because it touches the grid. When the list already exists,
        /// DoOnLoaded runs at once. IsEditingItem is cleared each time, so returning from
        /// CategoryItemPage ends the edit state.
        /// </summary>
        protected void InitializeViewModel()
        {
            vm = ViewModelLocator.CategoryListViewModel;

            if (RefreshLayout)
            {
                vm.CategoryList.DeselectAll(true);
                vm.CurrentItem = null;
            }
            RefreshLayout = false;

            vm.IsEditingItem = false;

            // initial page load should go here (call from db)
            if (vm.CategoryList == null)
            {
                _ = Task.Run(async () =>
                {
                    await vm.RetrieveData();

                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        DoOnLoaded(false);
                    });
                });
            }
            else
            {
                DoOnLoaded(false);
            }
        }

        public void ResetSwipe()
        {
            dataGrid.ResetSwipeOffset();
        }

        /// <summary>
        /// The remove-then-add keeps one sync subscription even though DoOnLoaded calls this on
        /// every appearance and after every sync reload.
        /// </summary>
        private void SubscribeEvents()
        {
            vm.DB.OnSyncAction -= OnSyncAction;
            vm.DB.OnSyncAction += OnSyncAction;

            dataGrid.SubscribeEvents(OnItemLongPressed, OnItemTapped, OnItemSelectionChanged, OnItemSwipeStarted, OnItemSwipeEnded);
        }

        private void UnsubscribeEvents()
        {
            dataGrid.UnsubscribeEvents(OnItemLongPressed, OnItemTapped, null, OnItemSwipeStarted, OnItemSwipeEnded);
        }

        /// <summary>
        /// The popup is hidden and any swipe reset before deleting. View changes are batched
        /// between BeginInit and EndInit, and the finally block keeps them paired even if deletion
        /// throws. A swipe-only target is marked selected first so it is treated like a checked
        /// row. For 1 deletion the slide-up reads "1 Category deleted"; for 4 it reads "4
        /// Categories deleted".
        /// </summary>
        protected async void OnConfirmItemDelete()
        {
            string userMessage = "";

            // hide popup
            await CustomPopupPage.HidePopup();

            ResetSwipe();
            dataGrid.View.BeginInit(true);

            try
            {
                if (vm.CurrentSwipeItem != null)
                {
                    vm.CurrentSwipeItem.SetSelected();
                }

                int qty = await vm.DeleteSelectedCategories();

                userMessage += qty.ToString();

                if (qty == 1)
                {
                    userMessage += " Category deleted";
                }
                else
                {
                    userMessage += " Categories deleted";
                }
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
        /// Only caption summary rows, the group headers, are changed and fixed at 40; other rows
        /// are left unhandled so the grid's default height applies. Handled is set only when the
        /// height actually changes.
        /// </summary>
        void OnGridQueryRowHeight(object sender, QueryRowHeightEventArgs e)
        {
            if (!dataGrid.IsCaptionSummaryRow(e.RowIndex))
                return;

            if (e.Height != 40)
            {
                //special height for caption summary - handles groups
                e.Height = 40;
                e.Handled = true;
            }
        }

        /// <summary>
        /// The flag stays set until OnItemSwipeEnded clears it; long press and tap ignore input
        /// while it is set.
        /// </summary>
        void OnGridSwiping(object sender, SwipingEventArgs e)
        {
            vm.IsGridSwiping = true;
        }

        /// <summary>
        /// A long press on a data row switches the grid into toggle selection unless a swipe is in
        /// progress; presses on non-data rows are ignored.
        /// </summary>
        void OnItemLongPressed(object sender, GridLongPressedEventArgs e)
        {
            if (e.RowData is CategoryItem rowData && !vm.IsGridSwiping)
            {
                dataGrid.SetEditAction(DataGridEditAction.Toggle);
            }
        }

        /// <summary>
        /// Checking any row cancels a pending swipe target, so a later delete acts only on checked
        /// rows. Grid selection is copied into each item's selected flag, and Share is enabled only
        /// while the grid holds a selection.
        /// </summary>
        void OnItemSelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                // ensure that any swipe handled state is reset
                // to prevent any subsequent delete action
                if (vm.CurrentSwipeItem != null)
                {
                    vm.CurrentSwipeItem.IsSwipeSelected = false;
                    vm.CurrentSwipeItem = null;
                }
            }

            foreach (var item in e.AddedItems)
            {
                if (item is CategoryItem categoryItem)
                    categoryItem.SetSelected();
            }

            foreach (var item in e.RemovedItems)
            {
                if (item is CategoryItem categoryItem)
                    categoryItem.SetSelected(false);
            }

            if (mnuShareCategories != null)
                mnuShareCategories.IsEnabled = (dataGrid.SelectedItems?.Count > 0);
        }

        /// <summary>
        /// The selection handler is detached while other selections are cleared, so any
        /// selection-changed events raised meanwhile cannot reach OnItemSelectionChanged and wipe
        /// the swipe target set here. The finally block reattaches it even if clearing throws.
        /// </summary>
        void OnItemSwipeEnded(object sender, SwipeEndedEventArgs e)
        {
            vm.IsGridSwiping = false;

            // swipe ended can be triggered after a long pressed action, so we check that we are not editing
            if (!dataGrid.IsEditing())
            {
                dataGrid.UnsubscribeEvents(null, null, OnItemSelectionChanged, null, null);

                try
                {
                    vm.CategoryList.DeselectAll();
                    if (e.RowData is CategoryItem item)
                    {
                        item.IsSwipeSelected = true;
                        vm.CurrentSwipeItem = item;
                    }
                }
                finally
                {
                    dataGrid.SubscribeEvents(null, null, OnItemSelectionChanged, null, null);
                }
            }
        }

        /// <summary>
        /// Uses the same confirmation path as the Delete command; the swiped row is included
        /// because ConfirmAndExecute counts IsSwipeSelected items.
        /// </summary>
        void OnItemSwipeRightDelete(object sender, EventArgs e)
        {
            ConfirmAndExecute(UserAction.Deleting);
        }

        /// <summary>
        /// Swiping is cancelled while the grid is in edit (multi-select) mode, so a swipe cannot
        /// compete with row checking.
        /// </summary>
        void OnItemSwipeStarted(object sender, SwipeStartedEventArgs e)
        {
            e.Cancel = dataGrid.IsEditing();
        }

        /// <summary>
        /// Taps are ignored while busy, swiping or in edit mode. IsBusy stays set until navigation
        /// completes, so a second tap cannot open another item page.
        /// </summary>
        async void OnItemTapped(object sender, GridTappedEventArgs e)
        {
            if (vm.IsBusy)
            {
                return;
            }
            
            try
            {
                vm.IsBusy = true;

                if (!vm.IsGridSwiping && !dataGrid.IsEditing())
                {
                    if (e.RowData is CategoryItem selectedItem)
                    {
                        vm.CurrentItem = selectedItem;
                        vm.IsEditingItem = true;
                        await this.OpenPage(new CategoryItemPage());
                    }
                }
            }
            finally
            {
                vm.IsBusy = false;
            }
        }

        /// <summary>
        /// Reacts only when a user is signed in and the message concerns shared categories with the
        /// SyncStoppedCategories action. Reload and rebind run on the main thread because
        /// DoOnLoaded updates the grid, and binding is forced so the grid uses the list as it
        /// stands after RetrieveData.
        /// </summary>
        private void OnSyncAction(object sender, SyncActionEventArgs e)
        {
            if (Global.CurrentUser != null && e.messageEventArgs != null)
            {
                // check for category share
                if (e.messageEventArgs.IsShareCategoryMessage)
                {
                    switch (e?.action)
                    {
                        // refresh
                        case SyncAction.SyncStoppedCategories:
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                            {
                                await vm.RetrieveData();
                                DoOnLoaded(true);
                            });
                            break;
                    }
                }
            }
        }

        #endregion Methods
    }
}
