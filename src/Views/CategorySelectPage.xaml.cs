/*
 * Shows the categories in a grid sorted by description. Tapping a row picks that category for the
 * active timesheet view model and pops the page, and swiping a row offers edit and delete. Two
 * shared view models from ViewModelLocator carry the state: the timesheet list model owns
 * CategoryList and CurrentCategory, and the category list model owns the editing flag, current
 * item and swiped item. Each appearance reloads both models, reselects and scrolls to the current
 * category, rebuilds the toolbar and then subscribes the grid and switch handlers, which
 * disappearing removes again. IsBusy flags on the models make repeat taps do nothing while a
 * handler is awaiting navigation.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syncfusion.Data;
using Syncfusion.SfDataGrid.XForms;
using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;
using TimesheetExpress.Models;
using TimesheetExpress.ViewModels;
using TimesheetExpress.ViewPopups;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

#endregion

namespace TimesheetExpress.Views
{
    // ReSharper disable once RedundantExtendsListEntry
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CategorySelectPage : CustomToolbarContentPage
    {
        #region Private Fields

        /// <summary>
        /// Category list view model, assigned in InitializeViewModel, so handlers that use it
        /// assume OnAppearing has already run. It is the hand-off point for CurrentItem between
        /// this page and CategoryItemPage.
        /// </summary>
        private CategoryListViewModel vmc;

        /// <summary>
        /// Active timesheet list view model, whose CategoryList feeds the grid and whose
        /// CurrentCategory carries the picked category back to the previous page.
        /// </summary>
        private TimesheetListViewModel vm;

        #endregion

        #region Public Constructors
        public CategorySelectPage()
        {
            this.InitializeComponent();
            // Grid setup and commands are done once here, while view models are fetched on every
            // appearance.
            InitializeDataGrid();
            InitializeCommands();
        }
        #endregion

        #region Protected Methods
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Reloading on each appearance lets the page pick up an item added or edited on
            // CategoryItemPage after returning.
            this.InitializeViewModel();
        }

        protected override void OnDisappearing()
        {
            // Handlers are removed while another page covers this one; DoOnLoaded subscribes them
            // again on the next appearance.
            this.UnsubscribeEvents();

            base.OnDisappearing();
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Add is always listed and Upgrade only without a subscription; mnuAdd is re-enabled
        /// because AddCommand disables it while the item page is open.
        /// </summary>
        protected void ConfigureToolbarItems()
        {
            var toolbarItemsToShow = new List<ToolbarType>
      {
        ToolbarType.mnuAdd
      };

            if (!Global.HasSubscription)
            {
                toolbarItemsToShow.Add(ToolbarType.mnuUpgrade);
            }

            if (mnuAdd != null)
            {
                mnuAdd.IsEnabled = true;
            }

            var toolbarItemList = CreateToolbar(toolbarItemsToShow);
            RefreshToolbar(toolbarItemList);
        }

        /// <summary>
        /// Acts only when vmc.CurrentItem is set, and only Deleting sets showPopup, so any other
        /// action shows nothing. The popup's accept runs OnConfirmDeleteCategory through
        /// AcceptCommand.
        /// </summary>
        private async void ConfirmAndExecute(UserAction userAction)
        {
            if (this.vmc.CurrentItem != null)
            {
                var confirmationMessage = "Please select an item";
                var headerText = "Confirm Action";
                var showPopup = false;

                if (userAction == UserAction.Deleting)
                {
                    confirmationMessage = "Are you sure you wish to delete this category?";
                    headerText = "Confirm Deletion";
                    this.AcceptCommand = new Command(this.OnConfirmDeleteCategory);
                    showPopup = true;
                }


                if (showPopup)
                {
                    var confirmationPopup = new ConfirmationPopup(this);
                    await Task.Delay(50);
                    // The show task is discarded, so this method returns without waiting for the
                    // user's answer.
                    _ = TimesheetExpress.Extensions.CustomPopupPage.Show(confirmationPopup, headerText, confirmationMessage);
                }
            }
        }

        /// <summary>
        /// Clears the item's flag, the view model's current category and the grid's current item
        /// together so all three stay in step; does nothing when no category is current.
        /// </summary>
        public void DeselectCurrentItem()
        {
            if (this.vm.CurrentCategory != null)
            {
                this.vm.CurrentCategory.SetSelected(false);
                this.vm.CurrentCategory = null;
                this.dataGrid.CurrentItem = null;
            }
        }

        private void DoOnLoaded()
        {
            // overcome bindings not initialised issue
            if (this.dataGrid.ItemsSource == null)
            {
                this.dataGrid.ItemsSource = this.vm.CategoryList;
            }

            // Re-sorted on every load because items may have been added or renamed while away.
            this.SortList();

            if (this.vm.CurrentCategory != null)
            {
                // deselect all others 
                this.vm.CategoryList.DeselectAll();

                // select this item and set the grid to this item, if possible
                this.vm.CurrentCategory.SetSelected(true);
                this.dataGrid.SelectedItems.Clear();
                // The grid selection is reduced to just the current category so it matches the
                // item flags set above.
                this.dataGrid.SelectedItems.Add(this.vm.CurrentCategory);

                var rowIndex = GridIndexResolver.ResolveToRowIndex(this.dataGrid, this.dataGrid.SelectedItems[0] as CategoryItem);

                // Only a positive row index is scrolled to, and caption summary rows are skipped;
                // ScrollToPosition.Start places the row at the top.
                if (rowIndex > 0)
                {
                    if (!SfDataGridHelpers.IsCaptionSummaryRow(this.dataGrid, rowIndex))
                    {
                        this.dataGrid.ScrollToRowIndex(rowIndex, false, ScrollToPosition.Start);
                    }
                }
            }

            this.ConfigureToolbarItems();

            // Subscribing last means the selection changes made above are not seen by
            // OnItemSelectionChanged.
            this.SubscribeEvents();
        }

        /// <summary>
        /// Each command is created only when null, so repeated calls keep the existing instances.
        /// </summary>
        protected void InitializeCommands()
        {
            if (this.AddCommand == null)
            {
                this.AddCommand = new Command(
              async () =>
              {
                  if (!this.vm.IsBusy)
                  {
                      try
                      {
                          // Without a subscription the check is Count() <= 10, so with 10
                          // categories an 11th can still be added, while 11 existing ones show the
                          // limit message; a null list also shows it.
                          if (Global.HasSubscription || (this.vm.CategoryList != null && this.vm.CategoryList.Count() <= 10))
                          {
                              var newItem = new CategoryItem
                              {
                                  UserId = Global.CurrentUserId,
                                  CategoryIsAutoStop = true
                              };

                              this.vm.IsBusy = true;
                              // IsEditingItem tells InitializeViewModel, on return, to make
                              // vmc.CurrentItem the current category.
                              this.vmc.IsEditingItem = true;

                              this.mnuAdd.IsEnabled = false;

                              dataGrid.StopEditing();

                              // The new item is handed over through vmc.CurrentItem, and
                              // InitializeViewModel reads it back after the page closes.
                              this.vmc.CurrentItem = newItem;

                              await this.OpenPage(new CategoryItemPage());

                              this.mnuAdd.IsEnabled = true;
                          }
                          else
                          {
                              ShowSlideUp($"Max. 10 categories available{Environment.NewLine}in free version");
                          }

                      }
                      finally
                      {
                          // IsBusy is cleared in finally so a failed navigation does not leave the
                          // command blocked.
                          this.vm.IsBusy = false;
                      }
                  }
              });
            }

            if (this.UpgradeCommand == null)
            {
                this.UpgradeCommand = new Command(
                    async () =>
                    {
                        // The IsBusy guard ignores further taps while the subscription page is
                        // open.
                        if (!this.vm.IsBusy)
                        {
                            this.vm.IsBusy = true;

                            await this.OpenPage(new UserSubscriptionSelectPage(true, true));

                            this.vm.IsBusy = false;
                        }
                    });
            }
        }

        /// <summary>
        /// Each handler is removed before being added so a repeated call does not attach it twice.
        /// </summary>
        protected void InitializeDataGrid()
        {
            dataGrid.Initialize();

            this.dataGrid.Swiping -= this.OnGridSwiping;
            this.dataGrid.Swiping += this.OnGridSwiping;

            this.dataGrid.QueryRowHeight -= this.OnGridQueryRowHeight;
            this.dataGrid.QueryRowHeight += this.OnGridQueryRowHeight;

            this.SortList();
        }

        protected void InitializeViewModel()
        {
            this.vm = ViewModelLocator.TimesheetListActiveViewModel;
            this.vmc = ViewModelLocator.CategoryListViewModel;

            if (this.vm != null && this.vmc != null)
            {
                // Not editing means a normal arrival, so the category model shares the timesheet
                // model's list; editing means a return from CategoryItemPage.
                if (!this.vmc.IsEditingItem)
                {
                    this.vmc.CategoryList = this.vm.CategoryList;

                    if (this.vmc.CurrentItem != null)
                    {
                        // check if edit point was denied
                        if (string.IsNullOrEmpty(this.vmc.CurrentItem.CategoryDescription))
                        {
                            // A current item with a null or empty description is dropped rather
                            // than kept as current.
                            this.vmc.CurrentItem = null;
                        }
                    }
                }
                else
                {
                    // The added or edited item becomes the current category, which DoOnLoaded then
                    // selects and scrolls to.
                    this.vm.CurrentCategory = this.vmc.CurrentItem;
                }

                // The flag is cleared in both branches so the next appearance counts as a normal
                // arrival. If either view model is null, nothing loads and no handlers are
                // subscribed.
                this.vmc.IsEditingItem = false;

                this.DoOnLoaded();
            }
        }

        public void ResetSwipe()
        {
            this.dataGrid.ResetSwipeOffset();
        }

        private void SortList()
        {
            if (this.dataGrid != null)
            {
                if (this.dataGrid.SortComparers != null && this.dataGrid.SortColumnDescriptions != null)
                {
                    // Clearing first leaves exactly one comparer and one sort description after
                    // each call.
                    this.dataGrid.SortComparers.Clear();
                    this.dataGrid.SortColumnDescriptions.Clear();
                }

                this.dataGrid.SortComparers.Add(new SortComparer { PropertyName = "CategoryDescription", Comparer = new Helpers.CategoryDescriptionComparer() });
                this.dataGrid.SortColumnDescriptions.Add(new SortColumnDescription { ColumnName = "CategoryDescription", SortDirection = ListSortDirection.Ascending });
            }
        }

        private void SubscribeEvents()
        {
            // Removing before adding keeps the switch handler attached once across repeated
            // appearances.
            this.routeTrackSwitch.Toggled -= this.OnRouteTrackSwitchToggled;
            this.routeTrackSwitch.Toggled += this.OnRouteTrackSwitchToggled;

            dataGrid.SubscribeEvents(null, this.OnItemTapped, this.OnItemSelectionChanged, this.OnItemSwipeStarted, this.OnItemSwipeEnded);
        }

        private void UnsubscribeEvents()
        {
            this.dataGrid.Swiping -= this.OnGridSwiping;
            this.routeTrackSwitch.Toggled -= this.OnRouteTrackSwitchToggled;

            dataGrid.UnsubscribeEvents(null, this.OnItemTapped, this.OnItemSelectionChanged, this.OnItemSwipeStarted, this.OnItemSwipeEnded);
        }


        /// <summary>
        /// Runs from the popup's accept. The popup is hidden and the swipe reset before the grid
        /// view is suspended with BeginInit, so the removals refresh once at EndInit.
        /// </summary>
        protected async void OnConfirmDeleteCategory()
        {
            var userMessage = "";

            await TimesheetExpress.Extensions.CustomPopupPage.HidePopup();
            this.ResetSwipe();

            this.dataGrid.View.BeginInit();

            try
            {
                if (this.vmc.CurrentSwipeItem != null)
                {
                    // The swiped row is marked selected so DeleteSelectedCategories includes it
                    // alongside any selected rows.
                    this.vmc.CurrentSwipeItem.SetSelected(true);
                }
                var deletedItems = await this.vmc.DeleteSelectedCategories();
                userMessage += deletedItems.ToString();
                // A count of 1 gives "1 Category deleted" and 3 gives "3 Categories deleted"; if
                // deletion throws, finally still restores the grid and shows the empty message.
                userMessage += deletedItems == 1 ? " Category deleted" : " Categories deleted";
            }
            finally
            {
                this.dataGrid.View.EndInit();
                this.dataGrid.View.Refresh();
                this.dataGrid.StopEditing();
                ShowSlideUp(userMessage);
            }
        }

        private async void OnDataGridSwipeRightEdit(object sender, EventArgs e)
        {
            if (!this.vmc.IsBusy)
            {
                try
                {
                    this.vmc.IsBusy = true;

                    if (this.vmc.CurrentSwipeItem != null)
                    {
                        // Editing is skipped while a grid cell is in edit mode. Otherwise the
                        // swiped item becomes CurrentItem with IsEditingItem set, so the return
                        // path in InitializeViewModel adopts it.
                        if (!this.dataGrid.IsEditing())
                        {
                            this.vmc.IsEditingItem = true;

                            this.vmc.CurrentItem = this.vmc.CurrentSwipeItem;

                            if (this.vmc.CurrentItem != null)
                            {
                                await this.OpenPage(new CategoryItemPage());
                            }

                            this.ResetSwipe();
                        }
                    }
                }
                finally
                {
                    this.vmc.IsBusy = false;
                }
            }
        }

        private void OnDataGridSwipeRightDelete(object sender, EventArgs e)
        {
            if (!this.vmc.IsBusy)
            {
                try
                {
                    this.vmc.IsBusy = true;

                    // ConfirmAndExecute is async void and not awaited, so IsBusy is cleared once
                    // the popup is being launched, not when the user answers.
                    this.ConfirmAndExecute(UserAction.Deleting);
                }
                finally
                {
                    this.vmc.IsBusy = false;
                }
            }
        }

        private void OnGridSwiping(object sender, SwipingEventArgs e)
        {
            // Set true when a swipe begins and back to false in OnItemSwipeEnded.
            this.vmc.IsGridSwiping = true;
        }

        private void OnGridQueryRowHeight(object sender, QueryRowHeightEventArgs e)
        {
            // Rows that are not caption summary rows return early and keep their normal height;
            // caption rows are forced to 40, with Handled set only when the height changes.
            if (!this.dataGrid.IsCaptionSummaryRow(e.RowIndex))
            {
                return;
            }

            if (e.Height != 40d)
            {
                e.Height = 40d;
                e.Handled = true;
            }
        }

        private void OnItemSelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            CategoryItem addedItem = null;

            // Any new selection cancels the swipe selection.
            if (e.AddedItems.Count > 0)
            {
                if (this.vmc.CurrentSwipeItem != null)
                {
                    this.vmc.CurrentSwipeItem.IsSwipeSelected = false;
                    this.vmc.CurrentSwipeItem = null;
                }
            }

            foreach (var addedObject in e.AddedItems)
            {
                if (addedObject is CategoryItem categoryItem)
                {
                    // Only the first CategoryItem added is remembered, though every added item is
                    // marked selected.
                    if (addedItem == null)
                    {
                        addedItem = categoryItem;
                    }

                    categoryItem.SetSelected(true);
                }
            }

            foreach (var removedObject in e.RemovedItems)
            {
                if (removedObject is CategoryItem categoryItem)
                {
                    // Removed items are deselected only when something was added and they are not
                    // that item, so when nothing is added, removed items keep their flag.
                    if (addedItem != null)
                    {
                        if (addedItem != categoryItem)
                        {
                            categoryItem.SetSelected(false);
                        }
                    }
                }
            }
        }

        private void OnItemSwipeEnded(object sender, SwipeEndedEventArgs e)
        {
            this.vmc.IsGridSwiping = false;

            // The selection handler is detached around these changes and reattached in finally,
            // even if they throw; the swiped row becomes the only marked item.
            if (!this.dataGrid.IsEditing())
            {
                this.dataGrid.UnsubscribeEvents(null, null, this.OnItemSelectionChanged, null, null);

                try
                {
                    this.vmc.CategoryList.DeselectAll();

                    if (e.RowData is CategoryItem categoryItem)
                    {
                        categoryItem.IsSwipeSelected = true;
                        this.vmc.CurrentSwipeItem = categoryItem;
                    }
                }
                finally
                {
                    this.dataGrid.SubscribeEvents(null, null, this.OnItemSelectionChanged, null, null);
                }
            }
        }

        private void OnItemSwipeStarted(object sender, SwipeStartedEventArgs e)
        {
            // Swiping is cancelled while a grid cell is being edited.
            e.Cancel = this.dataGrid.IsEditing();
        }

        private async void OnItemTapped(object sender, GridTappedEventArgs e)
        {
            if (!this.vm.IsBusy)
            {
                try
                {
                    this.vm.IsBusy = true;

                    if (e.RowData is CategoryItem categoryItem)
                    {
                        // start the activity
                        this.vm.IsAddingActivity = true;
                        this.vm.CurrentCategory = categoryItem;

                        // set tracking only if routetrack is selected or not set in base category
                        if (!this.vm.CurrentCategory.CategoryIsLiveTrack)
                        {
                            this.vm.CurrentCategory.CategoryIsLiveTrack = this.routeTrackSwitch.IsToggled;
                        }

                        await this.Navigation.PopAsync();
                    }
                }
                finally
                {
                    this.vm.IsBusy = false;
                }
            }
        }

        private void OnRouteTrackSwitchToggled(object sender, ToggledEventArgs e)
        {
            // Without a subscription, once 5 or more route tracks have been used (for example 5 >=
            // 5), the switch is forced off and a message shown; with a subscription any toggle
            // stands.
            if (!Global.HasSubscription && LocalSettings.AppRouteTracksUsed >= 5)
            {
                this.routeTrackSwitch.IsToggled = false;
                ShowSlideUp($"Max. 5 routes available{Environment.NewLine}in free version");
            }
        }

        #endregion
    }
}
