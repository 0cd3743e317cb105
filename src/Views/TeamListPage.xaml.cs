/*
 * Shows the user's teams on two tabs: tab 0 lists memberships with invitations to answer, and tab
 * 1 lists the user's own teams, which can be added, edited, selected, activated and deleted.
 * OnAppearing takes the shared TeamListViewModel and either reloads teams in the background or
 * calls DoOnLoaded directly. DoOnLoaded binds the grids, restores the selection of a team edited
 * on another page, builds the toolbar and then subscribes the grid, tab and sync events, which
 * OnDisappearing removes. Commands and taps share the view model's IsBusy flag, and confirmations
 * go through popups that call back AcceptCommand or DeclineCommand.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms.Internals;
using Syncfusion.Data;
using TimesheetExpress.Views;
using TimesheetExpress.Models;
using TimesheetExpress.ViewModels;
using TimesheetExpress.ViewPopups;
using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;
using TimesheetExpress.Database;
using Syncfusion.Data.Extensions;
using System.Threading.Tasks;
using DateTime = System.DateTime;
using Xamarin.Essentials;

namespace TimesheetExpress.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TeamListPage : CustomToolbarContentPage
    {
        private TeamListViewModel vm;

        /// <summary>
        /// When true, the next appearance deselects all team lists and, unless a team is being
        /// edited, reloads the teams from the database. InitializeViewModel sets it back to false,
        /// so later appearances, such as the return from TeamItemPage, only redraw.
        /// </summary>
        private bool refreshLayout;

        public TeamListPage (bool refreshLayout = false)
		{
            this.refreshLayout = refreshLayout;

            // The grids must exist before InitializeDataGrid configures them, so
            // InitializeComponent comes first. The view model is read later, in OnAppearing,
            // because the commands only touch it when they run.
            InitializeComponent();
            InitializeDataGrid();
            InitializeCommands();
        }
        
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Events are not subscribed here. DoOnLoaded subscribes them once the grids are bound,
            // which in the reload path happens only after RetrieveTeams ends.
            InitializeViewModel();
        }

        protected override void OnDisappearing()
        {
            // Detaches the handlers that SubscribeEvents added, including the database sync
            // handler, so a hidden page stops reacting to syncs.
            UnsubscribeEvents();

            base.OnDisappearing();
        }

        #region Custom Methods

        /// <summary>
        /// Tab 0 gets an empty list, so it shows no team actions. Tab 1 always gets Add team.
        /// Without a subscription only Upgrade and Delete follow; with one, the activation and
        /// selection items follow as well.
        /// </summary>
        protected void ConfigureToolbarItems()
        {
            var toolbarItems = new List<ToolbarType>();
            if (tabView.SelectedIndex == 1)
            {
                toolbarItems.Add(ToolbarType.mnuAddTeam);
                if (!Global.HasSubscription)
                {
                    toolbarItems.Add(ToolbarType.mnuUpgrade);
                    toolbarItems.Add(ToolbarType.mnuDelete);
                }
                else
                {
                    toolbarItems.Add(ToolbarType.mnuActivateTeams);
                    toolbarItems.Add(ToolbarType.mnuSelectItems);
                    toolbarItems.Add(ToolbarType.mnuSelectAll);
                    toolbarItems.Add(ToolbarType.mnuClearAll);
                    toolbarItems.Add(ToolbarType.mnuDelete);
                }
            }

            var actualToolbarItems = CreateToolbar(toolbarItems);
            // The menu fields get their order and command after CreateToolbar and before
            // RefreshToolbar. These branches mirror the ones above, so each item configured here
            // is one that was listed for the same tab and subscription state.
            if (tabView.SelectedIndex == 1)
            {
                mnuAddTeam.Order = ToolbarItemOrder.Primary;
                mnuAddTeam.Command = AddTeamCommand;
                
                if (!Global.HasSubscription)
                {
                    mnuDelete.Order = ToolbarItemOrder.Secondary;
                    mnuUpgrade.Order = ToolbarItemOrder.Primary;
                    mnuUpgrade.Command = UpgradeCommand;
                }
                else
                {
                    mnuClearAll.Order = ToolbarItemOrder.Secondary;
                    mnuDelete.Order = ToolbarItemOrder.Secondary;
                    mnuActivateTeams.Order = ToolbarItemOrder.Secondary;
                    mnuSelectAll.Order = ToolbarItemOrder.Secondary;
                    mnuSelectItems.Order = ToolbarItemOrder.Secondary;

                    mnuClearAll.Command = ClearAllCommand;
                    mnuDelete.Command = DeleteCommand;
                    mnuActivateTeams.Command = ActivateTeamsCommand;
                    mnuSelectAll.Command = SelectAllCommand;
                    mnuSelectItems.Command = SelectItemsCommand;
                }
            }
            RefreshToolbar(actualToolbarItems);
        }

        /// <summary>
        /// Shows the popup for one action after setting the page commands that the popup will call
        /// back. The three invitation cases set both commands and differ only in which buttons the
        /// popup shows. Any action not listed here shows nothing.
        /// </summary>
        protected async void ConfirmAndExecute(UserAction userAction)
        {
            var confirmationMessage = "Are you sure you wish proceed?";
            var headerText = "Confirm Action";
            switch (userAction)
            {
                case UserAction.AcceptingOrDecliningInvitation:
                    confirmationMessage = "Please choose action for invitation";
                    headerText = "Team Invitation";
                    AcceptCommand = new Command(OnAcceptTeamInvitation);
                    DeclineCommand = new Command(OnDeclineTeamInvitation);
                    var acceptDeclineConfirmation = new TeamConfirmationPopup(this, true, true);

                    await Task.Delay(50);
                    CustomPopupPage.Show(acceptDeclineConfirmation, headerText, confirmationMessage);
                    break;
                case UserAction.AcceptingInvitation:
                    confirmationMessage = "Please choose action for invitation";
                    headerText = "Team Invitation";
                    AcceptCommand = new Command(OnAcceptTeamInvitation);
                    DeclineCommand = new Command(OnDeclineTeamInvitation);
                    var acceptConfirmation = new TeamConfirmationPopup(this, true, false);

                    await Task.Delay(50);
                    CustomPopupPage.Show(acceptConfirmation, headerText, confirmationMessage);
                    break;
                case UserAction.DecliningInvitation:
                    confirmationMessage = "Please choose action for invitation";
                    headerText = "Team Invitation";
                    AcceptCommand = new Command(OnAcceptTeamInvitation);
                    DeclineCommand = new Command(OnDeclineTeamInvitation);
                    var declineConfirmation = new TeamConfirmationPopup(this, false, true);
                    
                    await Task.Delay(50);
                    CustomPopupPage.Show(declineConfirmation, headerText, confirmationMessage);
                    break;
                case UserAction.Deleting:
                    // Nothing is shown when no row is selected and no row was swiped. Zero or one
                    // selected row gives the singular text, so a swipe alone asks about this item;
                    // three selected rows give "delete 3 items".
                    var selectedCount = teamsDataGrid.SelectedItems.Count;
                    if (selectedCount > 0 || vm.CurrentSwipeTeam != null)
                    {
                        if (selectedCount <= 1)
                            confirmationMessage = "Are you sure you wish to delete this item?";
                        else
                            confirmationMessage = "Are you sure you wish to delete " + selectedCount.ToString() + " items?";
                        headerText = "Confirm Deletion";
                        // OnConfirmTeamItemDelete does the deletion when the popup's OK is
                        // pressed.
                        AcceptCommand = new Command(OnConfirmTeamItemDelete);
                        var deleteConfirmation = new ConfirmationPopup(this);
                        
                        await Task.Delay(50);
                        CustomPopupPage.Show(deleteConfirmation, headerText, confirmationMessage);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Clears the selection mark, the view model's current team and the grid's current item
        /// together. Does nothing when no team is current.
        /// </summary>
        public void DeselectCurrentTeamItem()
        {
            if (vm.CurrentTeam != null)
            {
                vm.CurrentTeam.SetSelected(false);
                vm.CurrentTeam = null;
                teamsDataGrid.CurrentItem = null;
            }
        }

        /// <summary>
        /// Same as DeselectCurrentTeamItem, for the membership grid and CurrentTeamMembership.
        /// </summary>
        public void DeselectCurrentTeamMembership()
        {
            if (vm.CurrentTeamMembership != null)
            {
                vm.CurrentTeamMembership.SetSelected(false);
                vm.CurrentTeamMembership = null;
                teamMembershipDataGrid.CurrentItem = null;
            }
        }

        /// <summary>
        /// Ends a load by hiding the busy message and resetting the edit and single-delete flags.
        /// It then binds the grids, restores the selection of a changed team, builds the toolbar
        /// and subscribes events. With forceRefresh, grids that are already bound get their
        /// ItemsSource set again; this is used after an activation check, a sync reload or a single
        /// deletion.
        /// </summary>
        private void DoOnLoaded(bool forceRefresh = false)
        {
            HideBusy();
            vm.IsEditingTeam = false;
            vm.IsDeletingTeamSingle = false;

            if (teamsDataGrid.ItemsSource == null || forceRefresh)
                teamsDataGrid.ItemsSource = vm.TeamList;
            if (teamMembershipDataGrid.ItemsSource == null || forceRefresh)
                teamMembershipDataGrid.ItemsSource = vm.TeamMembershipList;

            // Runs only outside multi-select editing, and only for a team marked modified or with
            // a modified image. The flags are cleared first so the next appearance doesn't repeat
            // this.
            if (!CustomDataGrid.IsEditing(teamsDataGrid) && vm.CurrentTeam != null)
            {
                if (vm.CurrentTeam.IsModified || vm.CurrentTeam.IsModifiedImage)
                {
                    vm.CurrentTeam.IsModified = false;
                    vm.CurrentTeam.IsModifiedImage = false;
                    if (teamsDataGrid.View != null)
                    {
                        try
                        {
                            // EndInit and Refresh sit in finally, so they run even if BeginInit
                            // throws, and the view is redrawn with the changed team.
                            teamsDataGrid.View.BeginInit(true);
                        }
                        finally
                        {
                            teamsDataGrid.View.EndInit();
                            teamsDataGrid.View.Refresh();
                        }
                    }
                    // The edited team becomes the grid's only selection in single mode. Both the
                    // list marks and the grid selection are reset first, so the two agree.
                    teamsDataGrid.ExpandAllGroup();
                    vm.TeamList.DeselectAll(false);
                    vm.CurrentTeam.SetSelected(true);
                    teamsDataGrid.SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode.Single;
                    teamsDataGrid.SelectedItems.Clear();
                    teamsDataGrid.SelectedItems.Add(vm.CurrentTeam);
                    var selectedRow = teamsDataGrid.ResolveToRowIndex(teamsDataGrid.SelectedItems[0] as TeamItem);
                    // Only a positive row index that isn't a group caption row is scrolled to, and
                    // it is centred; any other index is left alone.
                    if (selectedRow > 0 && !teamsDataGrid.IsCaptionSummaryRow(selectedRow))
                    {
                        teamsDataGrid.ScrollToRowIndex(selectedRow, false, ScrollToPosition.Center);
                    }
                    teamsDataGrid.CurrentItem = null;
                    teamsDataGrid.SelectedItem = vm.CurrentTeam;
                }
            }

            // Same restore for the membership grid and CurrentTeamMembership, whose rows are
            // TeamItem objects as well.
            if (!CustomDataGrid.IsEditing(teamMembershipDataGrid) && vm.CurrentTeamMembership != null)
            {
                if (vm.CurrentTeamMembership.IsModified || vm.CurrentTeamMembership.IsModifiedImage)
                {
                    vm.CurrentTeamMembership.IsModified = false;
                    vm.CurrentTeamMembership.IsModifiedImage = false;
                    if (teamMembershipDataGrid.View != null)
                    {
                        try
                        {
                            teamMembershipDataGrid.View.BeginInit(true);
                        }
                        finally
                        {
                            teamMembershipDataGrid.View.EndInit();
                            teamMembershipDataGrid.View.Refresh();
                        }
                    }
                    teamMembershipDataGrid.ExpandAllGroup();
                    vm.TeamMembershipList.DeselectAll(false);
                    vm.CurrentTeamMembership.SetSelected(true);
                    teamMembershipDataGrid.SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode.Single;
                    teamMembershipDataGrid.SelectedItems.Clear();
                    teamMembershipDataGrid.SelectedItems.Add(vm.CurrentTeamMembership);
                    var selectedRow = teamMembershipDataGrid.ResolveToRowIndex(teamMembershipDataGrid.SelectedItems[0] as TeamItem);
                    if (selectedRow > 0 && !teamMembershipDataGrid.IsCaptionSummaryRow(selectedRow))
                    {
                        teamMembershipDataGrid.ScrollToRowIndex(selectedRow, false, ScrollToPosition.Center);
                    }
                    teamMembershipDataGrid.CurrentItem = null;
                    teamMembershipDataGrid.SelectedItem = vm.CurrentTeamMembership;
                }
            }
            // Done last, so handlers start only after the grids have their items. SubscribeEvents
            // removes each handler before adding it, so repeated loads don't stack them.
            ConfigureToolbarItems();
            SubscribeEvents();
        }

        /// <summary>
        /// Each command is built only when it is not yet set. Most start by closing any open swipe
        /// and return at once while the view model is busy, so a second tap during an action is
        /// ignored.
        /// </summary>
        protected void InitializeCommands()
        {
            if (ActivateTeamsCommand == null)
                ActivateTeamsCommand = new Command(async () =>
                {
                    ResetSwipe();

                    // Without a subscription, activation stops before any network check.
                    if (!Global.HasSubscription)
                    {
                        ShowSlideUp("Upgrade to unlock team activation");
                        return;
                    }

                    // Online needs both the device's connection flag and the IsOnline check, and
                    // IsOnline is awaited only when the flag is set.
                    var isAvailable = Global.Network.IsInternetAvailable;
                    if (isAvailable)
                        isAvailable = await Global.Network.IsOnline();

                    if (isAvailable)
                    {
                        if (vm.TeamList == null || vm.TeamList.Count == 0)
                        {
                            ShowSlideUp("No teams to activate");
                            return;
                        }

                        if (vm.IsBusy)
                            return;
                        vm.IsBusy = true;

                        DeselectCurrentTeamItem();
                        CustomDataGrid.SetEditAction(teamsDataGrid, DataGridEditAction.ClearAll);

                        // The account check and the grid reload are queued on the main thread.
                        // Global.HasSubscription is read again after the update, and that value
                        // decides which message shows.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            ShowBusy("Checking account, this may take 20-30 secs...");

                            //Check if ubscription is still valid
                            await InAppBilling.UpdateSubscriptionStatusAsync(Global.CurrentUser, false, true, true, true, false, true);

                            DoOnLoaded(true);

                            if (Global.HasSubscription)
                            {
                                if (vm.TeamList?.Count > 0)
                                    ShowSlideUp("Teams activated");
                            }
                            else ShowSlideUp("Upgrade to unlock team activation");
                        });

                        vm.IsBusy = false;
                    }
                    else
                    {
                        ShowSlideUp("No internet connection");
                    }
                });

            if (AddTeamCommand == null)
                AddTeamCommand = new Command(async () =>
                {
                    ResetSwipe();

                    if (!Global.HasSubscription)
                    {
                        ShowSlideUp("Upgrade to add teams");
                        return;
                    }

                    var isAvailable = Global.Network.IsInternetAvailable;
                    if (isAvailable)
                        isAvailable = await Global.Network.IsOnline();

                    if (isAvailable)
                    {
                        if (vm.IsBusy)
                            return;
                        vm.IsBusy = true;
                        vm.IsAddingTeam = true;

                        try
                        {
                            // The new team belongs to the current user and gets its name from the
                            // view model before TeamItemPage opens on it as CurrentTeam.
                            // IsAddingTeam and IsBusy are cleared in finally, even if opening the
                            // page throws.
                            TeamItem newTeam = new TeamItem() { UserId = Global.CurrentUserId };
                            newTeam.TeamName = vm.CreateNewTeamName(newTeam);

                            DeselectCurrentTeamItem();

                            CustomDataGrid.StopEditing(teamsDataGrid);
                            vm.CurrentTeam = newTeam;
                            await this.OpenPage(new TeamItemPage(true));
                        }
                        finally
                        {
                            vm.IsAddingTeam = false;
                            vm.IsBusy = false;
                        }
                    }
                    else
                    {
                        ShowSlideUp("No internet connection");
                    }
                });

            if (ClearAllCommand == null)
                ClearAllCommand = new Command(() =>
                {
                    ResetSwipe();

                    if (vm.IsBusy)
                        return;
                    vm.IsBusy = true;

                    DeselectCurrentTeamItem();
                    CustomDataGrid.SetEditAction(teamsDataGrid, DataGridEditAction.ClearAll);

                    vm.IsBusy = false;
                });

            if (DeleteCommand == null)
                DeleteCommand = new Command(() =>
                {
                    ResetSwipe();

                    if (vm.IsBusy)
                        return;
                    vm.IsBusy = true;

                    // ConfirmAndExecute is not awaited, so it returns here at its first await and
                    // the busy flag is cleared before the popup shows. The deletion itself runs
                    // later from the popup's AcceptCommand.
                    ConfirmAndExecute(UserAction.Deleting);

                    vm.IsBusy = false;
                });

            if (SelectAllCommand == null)
                SelectAllCommand = new Command(() =>
                {
                    ResetSwipe();

                    if (vm.IsBusy)
                        return;
                    vm.IsBusy = true;

                    // SelectAll, like Toggle and ClearAll, is handed to CustomDataGrid as an edit
                    // action on the teams grid, with the current team deselected first.
                    DeselectCurrentTeamItem();
                    CustomDataGrid.SetEditAction(teamsDataGrid, DataGridEditAction.SelectAll);

                    vm.IsBusy = false;
                });

            if (SelectItemsCommand == null)
                SelectItemsCommand = new Command(() =>
                {
                    ResetSwipe();

                    if (vm.IsBusy)
                        return;
                    vm.IsBusy = true;

                    DeselectCurrentTeamItem();
                    CustomDataGrid.SetEditAction(teamsDataGrid, DataGridEditAction.Toggle);

                    vm.IsBusy = false;
                });

            if (UpgradeCommand == null)
                UpgradeCommand = new Command(async () =>
                {
                    if (vm.IsBusy)
                        return;

                    // HideBusy runs before the subscription page opens; IsBusy is cleared only
                    // after the task from OpenPage completes.
                    HideBusy();
                    vm.IsBusy = true;
                    await this.OpenPage(new UserSubscriptionSelectPage(true, true));
                    vm.IsBusy = false;
                });
        }

        protected void InitializeDataGrid()
        {
            tabView.EnableSwiping = true;

            CustomDataGrid.Initialize(teamsDataGrid, false);
            teamsDataGrid.MaxSwipeOffset = 100;
            // Swiping is off on the teams grid; MaxSwipeOffset only matters once swiping is turned
            // on.
            teamsDataGrid.AllowSwiping = false;

            // Both grids get the same row-height and swiping handlers. Each -= before += keeps a
            // second call from adding the handler twice.
            teamsDataGrid.QueryRowHeight -= OnGridQueryRowHeight;
            teamsDataGrid.QueryRowHeight += OnGridQueryRowHeight;
            teamsDataGrid.Swiping -= OnGridSwiping;
            teamsDataGrid.Swiping += OnGridSwiping;

            // Existing comparers and sort descriptions are cleared first, so the single TeamName
            // sort isn't added again. TeamNameComparer orders that column ascending.
            teamsDataGrid.SortComparers.Clear();
            teamsDataGrid.SortColumnDescriptions.Clear();

            teamsDataGrid.SortComparers.Add(new SortComparer { PropertyName = "TeamName", Comparer = new TeamNameComparer() });
            teamsDataGrid.SortColumnDescriptions.Add(new SortColumnDescription
            {
                ColumnName = "TeamName",
                SortDirection = ListSortDirection.Ascending
            });

            CustomDataGrid.Initialize(teamMembershipDataGrid, false);

            teamMembershipDataGrid.QueryRowHeight -= OnGridQueryRowHeight;
            teamMembershipDataGrid.QueryRowHeight += OnGridQueryRowHeight;
            teamMembershipDataGrid.Swiping -= OnGridSwiping;
            teamMembershipDataGrid.Swiping += OnGridSwiping;

            teamMembershipDataGrid.SortComparers.Clear();
            teamMembershipDataGrid.SortColumnDescriptions.Clear();

            teamMembershipDataGrid.SortComparers.Add(new SortComparer { PropertyName = "TeamName", Comparer = new TeamNameComparer() });
            teamMembershipDataGrid.SortColumnDescriptions.Add(new SortColumnDescription
            {
                ColumnName = "TeamName",
                SortDirection = ListSortDirection.Ascending
            });
        }

        protected void InitializeViewModel()
        {
            vm = ViewModelLocator.TeamListViewModel;
            if (refreshLayout)
            {
                // A refreshing appearance clears the marks on teams, team members and memberships
                // before anything else.
                Extensions.CollectionExtensions.DeselectAll(vm.TeamList, true);
                Extensions.CollectionExtensions.DeselectAll(vm.TeamMemberList, true);
                Extensions.CollectionExtensions.DeselectAll(vm.TeamMembershipList, true);
            }

            // While a team is being edited, the reload is skipped even when refreshLayout is set,
            // but the flag is still reset. The reload is queued on the main thread with a busy
            // message, and DoOnLoaded runs after RetrieveTeams completes.
            if (!vm.IsEditingTeam && refreshLayout)
            {
                refreshLayout = false;

                Device.BeginInvokeOnMainThread(async () =>
                {
                    ShowBusy("Loading teams...");
                    await vm.RetrieveTeams(false, true);
                    DoOnLoaded(false);
                });
            }
            else
            {
                refreshLayout = false;
                // Without a reload, the grids are rebound only when a single team was deleted
                // since the last load.
                DoOnLoaded(vm.IsDeletingTeamSingle);
            }
        }

        public void ResetSwipe()
        {
            teamsDataGrid.ResetSwipeOffset();
        }

        private void SubscribeEvents()
        {
            vm.DB.OnSyncAction -= OnSyncAction;
            vm.DB.OnSyncAction += OnSyncAction;

            tabView.SelectionChanged -= OnTabItemSelectionChanged;
            tabView.SelectionChanged += OnTabItemSelectionChanged;

            // The teams grid gets long press, tap, selection and swipe handlers; the membership
            // grid only gets taps.
            CustomDataGrid.SubscribeEvents(teamsDataGrid, OnItemLongPressed, OnItemTapped, OnItemSelectionChanged, OnItemSwipeStarted, OnItemSwipeEnded);
            CustomDataGrid.SubscribeEvents(teamMembershipDataGrid, null, OnItemTapped, null, null, null);
        }

        private void UnsubscribeEvents()
        {
            vm.DB.OnSyncAction -= OnSyncAction;

            tabView.SelectionChanged -= OnTabItemSelectionChanged;

            CustomDataGrid.UnsubscribeEvents(teamsDataGrid, OnItemLongPressed, OnItemTapped, OnItemSelectionChanged, OnItemSwipeStarted, OnItemSwipeEnded);
            CustomDataGrid.UnsubscribeEvents(teamMembershipDataGrid, null, OnItemTapped, null, null, null);
        }

        /// <summary>
        /// Called back from the invitation popup; the popup is hidden before the network check. A
        /// false result from AcceptTeamMembership is reported as needing more team licenses.
        /// </summary>
        protected async void OnAcceptTeamInvitation()
        {
            await CustomPopupPage.HidePopup();

            var isAvailable = Global.Network.IsInternetAvailable;
            if (isAvailable)
                isAvailable = await Global.Network.IsOnline();

            if (isAvailable)
            {
                ShowBusy("Please wait...");
                if (await vm.AcceptTeamMembership())
                    ShowSlideUp("Invitation accepted");
                else ShowSlideUp("Cannot join, more team licenses required");
            }
            else
            {
                ShowSlideUp("No internet connection");
            }
        }

        /// <summary>
        /// Same flow as accepting; declining has no failure message.
        /// </summary>
        protected async void OnDeclineTeamInvitation()
        {
            await CustomPopupPage.HidePopup();

            var isAvailable = Global.Network.IsInternetAvailable;
            if (isAvailable)
                isAvailable = await Global.Network.IsOnline();
            
            if (isAvailable)
            {
                ShowBusy("Please wait...");
                await vm.DeclineTeamMembership();
                ShowSlideUp("Invitation declined");
            }
            else
            {
                ShowSlideUp("No internet connection");
            }
        }

        /// <summary>
        /// A swiped team is marked selected first, so DeleteSelectedTeamItems removes it along with
        /// any grid selection. The message counts the result: 1 gives "1 Team deleted" and 3 gives
        /// "3 Teams deleted". BeginInit holds grid updates until the finally block, which also ends
        /// editing and shows the message; the message is empty if the deletion threw.
        /// </summary>
        protected async void OnConfirmTeamItemDelete()
        {
            await CustomPopupPage.HidePopup();

            var isAvailable = Global.Network.IsInternetAvailable;
            if (isAvailable)
                isAvailable = await Global.Network.IsOnline();

            if (isAvailable)
            {
                var userMessage = "";
                ShowBusy("Please wait...");

                ResetSwipe();
                
                teamsDataGrid.View.BeginInit(true);
                try
                {
                    if (vm.CurrentSwipeTeam != null)
                        vm.CurrentSwipeTeam.SetSelected(true);
                    var count = await vm.DeleteSelectedTeamItems();
                    userMessage += count.ToString() + " Team";
                    if (count > 1)
                        userMessage += "s";
                    userMessage += " deleted";
                }
                finally
                {
                    teamsDataGrid.View.EndInit();
                    teamsDataGrid.View.Refresh();
                    CustomDataGrid.StopEditing(teamsDataGrid);
                    ShowSlideUp(userMessage);
                }
            }
            else
            {
                ShowSlideUp("No internet connection");
            }
        }

        private void OnGridSwiping(object sender, SwipingEventArgs e)
        {
            // Set when any swipe starts and cleared in OnItemSwipeEnded. Taps and long presses are
            // ignored while it is set.
            vm.IsGridSwiping = true;
        }

        /// <summary>
        /// Only group caption rows are changed, to a fixed height of 40. Handled is set only when
        /// the height differs, so other rows keep the grid's default.
        /// </summary>
        private void OnGridQueryRowHeight(object sender, QueryRowHeightEventArgs e)
        {
            if (!teamsDataGrid.IsCaptionSummaryRow(e.RowIndex))
                return;
            if (e.Height != 40)
            {
                e.Height = 40;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Delete action of a swiped row. ConfirmAndExecute accepts CurrentSwipeTeam when no row is
        /// selected.
        /// </summary>
        private void OnItemSwipeRightAction(object sender, EventArgs e)
        {
            ConfirmAndExecute(UserAction.Deleting);
        }

        private void OnItemSwipeStarted(object sender, Syncfusion.SfDataGrid.XForms.SwipeStartedEventArgs e)
        {
            // A swipe is cancelled while the grid is in multi-select editing.
            e.Cancel = CustomDataGrid.IsEditing(teamsDataGrid) ? true : false;
        }

        private void OnItemSwipeEnded(object sender, Syncfusion.SfDataGrid.XForms.SwipeEndedEventArgs e)
        {
            vm.IsGridSwiping = false;

            if (!CustomDataGrid.IsEditing(teamsDataGrid))
            {
                // OnItemSelectionChanged is detached while the list marks are cleared and
                // reattached in finally, so the deselection isn't handled as a selection change.
                // The swiped row then becomes CurrentSwipeTeam, marked by IsSwipeSelected rather
                // than by the grid selection.
                CustomDataGrid.UnsubscribeEvents(teamsDataGrid, null, null, OnItemSelectionChanged, null, null);
                try
                {
                    vm.TeamList.DeselectAll(false);
                    if (e.RowData is TeamItem item)
                    {
                        item.IsSwipeSelected = true;
                        vm.CurrentSwipeTeam = item;
                    }
                }
                finally
                {
                    CustomDataGrid.SubscribeEvents(teamsDataGrid, null, null, OnItemSelectionChanged, null, null);
                }
            }
        }

        private void OnItemLongPressed(object sender, GridLongPressedEventArgs e)
        {
            // A long press toggles multi-select on the grid whose row type matches the pressed
            // row, but not during a swipe.
            if (e.RowData is TeamItem && !vm.IsGridSwiping)
            {
                CustomDataGrid.SetEditAction(teamsDataGrid, DataGridEditAction.Toggle);
            }

            if (e.RowData is TeamMemberItem && !vm.IsGridSwiping)
            {
                CustomDataGrid.SetEditAction(teamMembershipDataGrid, DataGridEditAction.Toggle);
            }
        }

        private void OnItemSelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            // Selecting any row ends the swipe selection, so a later delete acts on the grid
            // selection. The mark on each added or removed team follows the grid.
            if (e.AddedItems.Count > 0)
            {
                if (vm.CurrentSwipeTeam != null)
                {
                    vm.CurrentSwipeTeam.IsSwipeSelected = false;
                    vm.CurrentSwipeTeam = null;
                }
            }

            foreach (var item in e.AddedItems)
            {
                if (item is TeamItem)
                {
                    (item as TeamItem).SetSelected(true);
                }
            }
            foreach (var item in e.RemovedItems)
            {
                if (item is TeamItem)
                {
                    (item as TeamItem).SetSelected(false);
                }
            }
        }

        /// <summary>
        /// Ignored while busy. IsBusy is cleared in finally, including on the early return when
        /// swiping or editing.
        /// </summary>
        private async void OnItemTapped(object sender, GridTappedEventArgs e)
        {
            if (vm.IsBusy)
                return;

            try
            {
                vm.IsBusy = true;
                switch (tabView.SelectedIndex)
                {
                    case 0:
                        if (vm.IsGridSwiping || CustomDataGrid.IsEditing(teamsDataGrid))
                            return;
                        if (e.RowData is TeamItem item)
                        {
                            vm.CurrentTeamMembership = item;
                            vm.IsEditingTeam = true;
                            vm.CurrentTeamMembership.SetSelected(true);

                            // Which popup opens depends on the tapped membership's status: Invited
                            // offers accept and decline, Member only decline, and Declined only
                            // accept. Any other status opens nothing.
                            switch (item.UserMembershipStatus)
                            {
                                case (int)MemberStatus.Invited:
                                    ConfirmAndExecute(UserAction.AcceptingOrDecliningInvitation);
                                    break;
                                case (int)MemberStatus.Member:
                                    ConfirmAndExecute(UserAction.DecliningInvitation);
                                    break;
                                case (int)MemberStatus.Declined:
                                    ConfirmAndExecute(UserAction.AcceptingInvitation);
                                    break;
                            }
                        }
                        break;
                    case 1:
                        if (!vm.IsGridSwiping && !CustomDataGrid.IsEditing(teamsDataGrid))
                        {
                            if (e.RowData is TeamItem teamItem)
                            {
                                // IsEditingTeam is set before TeamItemPage opens on the tapped
                                // team; DoOnLoaded clears it when the page appears again.
                                vm.CurrentTeam = teamItem;
                                vm.IsEditingTeam = true;

                                await this.OpenPage(new TeamItemPage(true));
                            }
                        }
                        break;
                }
            }
            finally
            {
                vm.IsBusy = false;
            }
        }

        private void OnTabItemSelectionChanged(object sender, Syncfusion.XForms.TabView.SelectionChangedEventArgs e)
        {
            // Switching tabs rebuilds the toolbar for the new tab and drops the current selection
            // on both grids.
            ConfigureToolbarItems();
            DeselectCurrentTeamItem();
            DeselectCurrentTeamMembership();
        }

        private void OnSyncAction(object sender, SyncActionEventArgs e)
        {
            // Acts only for a logged-in user, on team messages whose action is SyncStoppedTeams.
            // Teams are reloaded on the main thread, the message list is told to reload team
            // contacts, and the grids are rebound. The locator builds the message list view model
            // when none exists, so the flag is always set.
            if (Global.CurrentUser != null && e.messageEventArgs != null)
            {
                if (e.messageEventArgs.IsTeamMessage)
                {
                    if (e?.action == SyncAction.SyncStoppedTeams)
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await vm.RetrieveTeams(true, false);
                            var viewModel = ViewModelLocator.MessageListViewModel;
                            if (viewModel != null)
                                viewModel.IsReloadTeamContacts = true;
                            DoOnLoaded(forceRefresh: true);
                        });
                    }
                }
            }
        }
        #endregion
    }
}
