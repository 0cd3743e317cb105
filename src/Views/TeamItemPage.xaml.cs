
/*
 * Drives a Xamarin.Forms page for editing the team held in CurrentTeam on the shared
 * TeamListViewModel. The first tab has a data form for the team's name and image, and the second
 * has a grid of the team's members. The constructor prepares the grid, the form, the view model
 * and the commands, in that order. Each time the page appears, DoOnLoaded rebinds and sorts the
 * grid if needed, restores the selection of an edited member, builds the toolbar for the current
 * tab and subscribes to events; OnDisappearing unsubscribes them. Commands ignore taps while
 * vm.IsBusy is set. Deletions go through a confirmation popup whose AcceptCommand runs one of the
 * two confirm handlers, and sync events from vm.DB reload the teams on the main thread.
 */
namespace TimesheetExpress.Views {
    using System;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using Microsoft.AppCenter.Analytics;
    using Microsoft.AppCenter.Crashes;
    using Syncfusion.SfRotator.XForms;
    using System.ComponentModel.DataAnnotations;
    using Syncfusion.Data.Extensions;
    using Syncfusion.SfDataGrid.XForms;
    using Syncfusion.XForms.TabView;
    using Xamarin.Forms;
    using TimesheetExpress;
    using TimesheetExpress.Database;
    using TimesheetExpress.Extensions;
    using TimesheetExpress.Helpers;
    using TimesheetExpress.Models;
    using TimesheetExpress.ViewModels;
    using TimesheetExpress.ViewPopups;
    using Xamarin.Forms.Xaml;
    
    
    [Xamarin.Forms.Xaml.XamlCompilationAttribute(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class TeamItemPage : CustomToolbarContentPage {
        
        /// <summary>
        /// Decoded bytes of the team's base64 image, kept in a field so the FromStream lambda can
        /// open a new MemoryStream over them each time the image source asks for its stream.
        /// </summary>
        private byte[] byteArray;
        
        /// <summary>
        /// Taken from the constructor and read once by InitializeViewModel to decide whether to
        /// clear all selections and load the image, then reset to false.
        /// </summary>
        private bool refreshLayout;
        
        private global::Xamarin.Forms.ImageSource imageSource;
        
        /// <summary>
        /// Shared view model from ViewModelLocator; team, member and busy state are read and
        /// written there rather than on the page.
        /// </summary>
        private TimesheetExpress.ViewModels.TeamListViewModel vm;
        
        /// <summary>
        /// Maps data form property names to their label, hint and order; any generated form item
        /// whose name is not a key here is cancelled and not shown.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, TimesheetExpress.Extensions.ItemAttributes> itemLayouts;
        
        /// <summary>
        /// Order matters: InitializeComponent creates the named controls used by every later step,
        /// and InitializeDataForm builds itemLayouts and hooks the generation handler before
        /// InitializeViewModel hands the team to dataForm.Initialize.
        /// </summary>
        public TeamItemPage(bool refreshLayout = false) {
            this.refreshLayout = refreshLayout;
            this.InitializeComponent();
            this.InitializeDataGrid();
            this.InitializeDataForm();
            this.InitializeViewModel();
            this.InitializeCommands();
        }
        
        protected override void OnAppearing() {
            base.OnAppearing();
            // Runs on every appearance, including the return from TeamMemberInvitationPage,
            // without forcing the grid to rebind.
            this.DoOnLoaded(false);
        }
        
        protected override void OnDisappearing() {
            // Pairs with SubscribeEvents in DoOnLoaded so handlers do not run while the page is
            // hidden.
            this.UnsubscribeEvents();
            this.vm.CurrentTeamMember = null;
            // A team left without an image takes the current user's image when the page closes,
            // and RefreshUI pushes the change to its display.
            if ((string.IsNullOrEmpty(Global.CurrentUser.UserImage) == false)) {
                if ((this.vm.CurrentTeam != null) && string.IsNullOrEmpty(this.vm.CurrentTeam.TeamImage)) {
                    this.vm.CurrentTeam.TeamImage = Global.CurrentUser.UserImage;
                    this.vm.CurrentTeam.RefreshUI();
                }
            }
            base.OnDisappearing();
        }
        
        /// <summary>
        /// Toolbar contents depend on the tab: index 0 gets Save and Delete, index 1 gets Save,
        /// AddMember, SelectItems, SelectAll, ClearAll and Delete, and any other index gets an
        /// empty list.
        /// </summary>
        protected void ConfigureToolbarItems() {
            var toolbarTypes = new System.Collections.Generic.List<ToolbarType>();
            switch (this.tabView.SelectedIndex) {
                case 0:
                    toolbarTypes.Add(ToolbarType.mnuSave);
                    toolbarTypes.Add(ToolbarType.mnuDelete);
                    break;
                case 1:
                    toolbarTypes.Add(ToolbarType.mnuSave);
                    toolbarTypes.Add(ToolbarType.mnuAddMember);
                    toolbarTypes.Add(ToolbarType.mnuSelectItems);
                    toolbarTypes.Add(ToolbarType.mnuSelectAll);
                    toolbarTypes.Add(ToolbarType.mnuClearAll);
                    toolbarTypes.Add(ToolbarType.mnuDelete);
                    break;
            }
            // Each mnu field is null-checked below before its Order or Text is set; mnuClearImage
            // is in neither tab's list.
            var toolbarItems = CreateToolbar(toolbarTypes);
            // Ensure these items are left and right justified using their order
            if ((this.mnuAddMember != null)) {
                this.mnuAddMember.Order = ToolbarItemOrder.Primary;
            }
            if ((this.mnuClearImage != null)) {
                this.mnuClearImage.Order = ToolbarItemOrder.Secondary;
            }
            if ((this.mnuDelete != null)) {
                switch (this.tabView.SelectedIndex) {
                    case 0:
                        // On the team tab Delete removes the whole team, while on the members tab
                        // it removes the selected members.
                        this.mnuDelete.Text = "Delete Team";
                        break;
                    case 1:
                        this.mnuDelete.Text = "Delete";
                        break;
                }
                this.mnuDelete.Order = ToolbarItemOrder.Secondary;
            }
            if ((this.mnuSave != null)) {
                this.mnuSave.Order = ToolbarItemOrder.Primary;
            }
            // Update the toolbar depending on the current state
            RefreshToolbar(toolbarItems);
        }
        
        /// <summary>
        /// Only UserAction.Deleting leads to a popup. On tab 0 it always asks about the team. On
        /// tab 1 it asks only when rows are selected or a member has been swiped. A swipe with
        /// nothing selected gives a count of 0, which takes the singular wording; 3 selected rows
        /// give "delete 3 members?". AcceptCommand holds the handler to run if the user confirms,
        /// and the popup is built with this page. Being async void, the method returns to its
        /// caller at its first await.
        /// </summary>
        protected async void ConfirmAndExecute(UserAction userAction) {
            var showPopup = false;
            var headerText = "Confirm Action";
            var confirmationMessage = "Are you sure you wish proceed?";
            if ((userAction == UserAction.Deleting)) {
                switch (this.tabView.SelectedIndex) {
                    case 0:
                        // Delete team
                        headerText = "Confirm Deletion";
                        confirmationMessage = "Are you sure you wish to delete this team?";
                        this.AcceptCommand = new Command(this.OnConfirmDeleteTeam);
                        showPopup = true;
                        break;
                    case 1:
                        // SelectedItems counts grid selections only; a swiped member is tracked
                        // separately in vm.CurrentSwipeMember.
                        var selectedCount = this.teamMemberDataGrid.SelectedItems.Count;
                        if (((selectedCount > 0) 
                                    || (this.vm.CurrentSwipeMember != null))) {
                            if ((selectedCount <= 1)) {
                                confirmationMessage = "Are you sure you wish to delete this team member?";
                            }
                            else {
                                confirmationMessage = "Are you sure you wish to delete " 
                                            + (selectedCount.ToString() + " members?");
                            }
                            headerText = "Confirm Deletion";
                            this.AcceptCommand = new Command(this.OnConfirmDeleteTeamMember);
                            showPopup = true;
                        }
                        break;
                }
            }
            if (showPopup) {
                var popup = new ConfirmationPopup(this);
                // The method pauses for 50 ms before showing the popup, and its caller has already
                // resumed by this point.
                await Task.Delay(50);
                CustomPopupPage.Show(popup, headerText, confirmationMessage);
            }
        }
        
        /// <summary>
        /// Clears the selection flag, the view model reference and the grid's current item
        /// together; does nothing when no membership is current.
        /// </summary>
        public void DeselectCurrentTeamMember() {
            // Deselect the Current team member
            if ((this.vm.CurrentTeamMembership != null)) {
                this.vm.CurrentTeamMembership.SetSelected(false);
                this.vm.CurrentTeamMembership = null;
                this.teamMemberDataGrid.CurrentItem = null;
            }
        }
        
        /// <summary>
        /// Rebinds only when the grid has no source, as after a sync sets it to null, or when
        /// forced. Otherwise the grid keeps the CurrentTeam.Members source set in
        /// InitializeViewModel.
        /// </summary>
        private void DoOnLoaded(bool forceRefresh= false) {
            if (((this.teamMemberDataGrid.ItemsSource == null) 
                        || forceRefresh)) {
                this.teamMemberDataGrid.ItemsSource = this.vm.TeamMembershipList;
            }
            // Sort the datagrid
            this.SortGrid();
            // Refresh the layout
            if ((CustomDataGrid.IsEditing(this.teamMemberDataGrid) == false)) {
                if ((this.vm.CurrentTeamMember != null)) {
                    // Runs only for a member marked modified. The flags are cleared first so the
                    // next appearance does not repeat the refresh.
                    if ((this.vm.CurrentTeamMember.IsModified 
                                || this.vm.CurrentTeamMember.IsModifiedImage)) {
                        this.vm.CurrentTeamMember.IsModified = false;
                        this.vm.CurrentTeamMember.IsModifiedImage = false;
                        if ((this.teamMemberDataGrid.View != null)) {
                            try {
                                // BeginInit/EndInit wraps the view update as a batch, and Refresh
                                // then redraws the rows with the member's changed values.
                                this.teamMemberDataGrid.View.BeginInit(true);
                            }
                            finally {
                                this.teamMemberDataGrid.View.EndInit();
                                this.teamMemberDataGrid.View.Refresh();
                            }
                        }
                        this.teamMemberDataGrid.ExpandAllGroup();
                        // Makes the current member the only selected item, both in the model flags
                        // and in the grid's SelectedItems, so the two stay in agreement.
                        this.vm.CurrentTeam.Members.DeselectAll(false);
                        this.vm.CurrentTeamMember.SetSelected(true);
                        this.teamMemberDataGrid.SelectedItems.Clear();
                        this.teamMemberDataGrid.SelectedItems.Add(this.vm.CurrentTeamMember);
                        // Row indices of 0 or less are not scrolled to, and neither are group
                        // caption summary rows.
                        var rowIndex = this.teamMemberDataGrid.ResolveToRowIndex((this.teamMemberDataGrid.SelectedItems[0] as TeamMemberItem));
                        if ((rowIndex > 0)) {
                            if ((this.teamMemberDataGrid.IsCaptionSummaryRow(rowIndex) == false)) {
                                this.teamMemberDataGrid.ScrollToRowIndex(rowIndex, false, ScrollToPosition.Start);
                            }
                        }
                    }
                }
            }
            // The toolbar is built before events are subscribed; every subscription uses -= then
            // +=, so repeated appearances do not attach handlers twice.
            this.ConfigureToolbarItems();
            this.SubscribeEvents();
        }
        
        /// <summary>
        /// Each command is created only once, the first time it is null. Every command first resets
        /// any open swipe and then does nothing while vm.IsBusy is set, so repeated taps are
        /// dropped.
        /// </summary>
        protected void InitializeCommands() {
            if ((this.AddMemberCommand == null)) {
                this.AddMemberCommand = new Command(async () => {
                    // Reset any active swipes
                    this.ResetSwipe();
                    // Two-stage network check: the cheap IsInternetAvailable flag first, then the
                    // awaited IsOnline call only when the flag is true.
                    bool hasInternet = Global.Network.IsInternetAvailable;
                    if (hasInternet) {
                        hasInternet = await Global.Network.IsOnline();
                    }
                    if (hasInternet) {
                        // Start a background Job
                        if ((this.vm.IsBusy == false)) {
                            try {
                                this.vm.IsBusy = true;
                                this.DeselectCurrentTeamMember();
                                // IsBusy stays set until the invitation page's OpenPage task
                                // finishes, and the finally clears it even if that throws.
                                await this.OpenPage(new TeamMemberInvitationPage(true));
                            }
                            finally {
                                this.vm.IsBusy = false;
                            }
                        }
                    }
                    else {
                        ShowSlideUp("No internet connection");
                    }
                });
            }
            if ((this.ClearAllCommand == null)) {
                this.ClearAllCommand = new Command(() => {
                    // Reset any active swipes
                    this.ResetSwipe();
                    // Start a background Job
                    if ((this.vm.IsBusy == false)) {
                        this.vm.IsBusy = true;
                        this.DeselectCurrentTeamMember();
                        // SetEditAction runs synchronously, so IsBusy is set and cleared around a
                        // single call.
                        this.teamMemberDataGrid.SetEditAction(DataGridEditAction.ClearAll);
                        this.vm.IsBusy = false;
                    }
                });
            }
            if ((this.DeleteCommand == null)) {
                this.DeleteCommand = new Command(async () => {
                    // Reset any active swipes
                    this.ResetSwipe();
                    bool hasInternet = Global.Network.IsInternetAvailable;
                    if (hasInternet) {
                        hasInternet = await Global.Network.IsOnline();
                    }
                    if (hasInternet) {
                        // Start a background Job
                        if ((this.vm.IsBusy == false)) {
                            this.vm.IsBusy = true;
                            // ConfirmAndExecute is async void and returns at its first await, so
                            // IsBusy is cleared before the popup appears and long before the user
                            // answers.
                            this.ConfirmAndExecute(UserAction.Deleting);
                            this.vm.IsBusy = false;
                        }
                    }
                    else {
                        ShowSlideUp("No internet connection");
                    }
                });
            }
            if ((this.SaveCommand == null)) {
                // Saves the team and leaves the page. Events are unsubscribed first. The team is
                // marked modified and selected before SaveTeamItem gets it, and the current member
                // is cleared. After PopAsync, the message list view model is flagged to reload
                // team contacts. The finally hides the busy overlay and clears IsBusy even when
                // the save or navigation throws.
                this.SaveCommand = new Command(async () => {
                    // Reset any active swipes
                    this.ResetSwipe();
                    bool hasInternet = Global.Network.IsInternetAvailable;
                    if (hasInternet) {
                        hasInternet = await Global.Network.IsOnline();
                    }
                    if (hasInternet) {
                        // Start a background Job
                        if ((this.vm.IsBusy == false)) {
                            try {
                                this.vm.IsBusy = true;
                                this.ShowBusy("Please wait...");
                                this.UnsubscribeEvents();
                                this.vm.CurrentTeam.IsModified = true;
                                this.vm.CurrentTeam.SetSelected(true);
                                this.vm.CurrentTeamMember = null;
                                await this.vm.SaveTeamItem(this.vm.CurrentTeam, true);
                                await this.Navigation.PopAsync();
                                MessageListViewModel messageViewModel = ViewModelLocator.MessageListViewModel;
                                if ((messageViewModel != null)) {
                                    messageViewModel.IsReloadTeamContacts = true;
                                }
                            }
                            finally {
                                this.HideBusy();
                                this.vm.IsBusy = false;
                            }
                        }
                    }
                    else {
                        ShowSlideUp("No internet connection");
                    }
                });
            }
            if ((this.SelectAllCommand == null)) {
                this.SelectAllCommand = new Command(() => {
                    // Reset any active swipes
                    this.ResetSwipe();
                    // Start a background Job
                    if ((this.vm.IsBusy == false)) {
                        this.vm.IsBusy = true;
                        this.DeselectCurrentTeamMember();
                        this.teamMemberDataGrid.SetEditAction(DataGridEditAction.SelectAll);
                        this.vm.IsBusy = false;
                    }
                });
            }
            if ((this.SelectImageCommand == null)) {
                this.SelectImageCommand = new Command(async () => {
                    // Reset any active swipes
                    this.ResetSwipe();
                    if ((this.vm.IsBusy == false)) {
                        try {
                            this.vm.IsBusy = true;
                            // Get the permissions for pickimage (storage)
                            this.vm.HasPermissionStorage = await Utils.RequestUserPermissions(Plugin.Permissions.Abstractions.Permission.Storage);
                            if (this.vm.HasPermissionStorage) {
                                await this.PickImage();
                            }
                        }
                        finally {
                            this.vm.IsBusy = false;
                        }
                    }
                });
            }
            if ((this.SelectItemsCommand == null)) {
                this.SelectItemsCommand = new Command(() => {
                    // Reset any active swipes
                    this.ResetSwipe();
                    // Start a background Job
                    if ((this.vm.IsBusy == false)) {
                        this.vm.IsBusy = true;
                        this.DeselectCurrentTeamMember();
                        // Toggle switches the grid into or out of multi-select edit mode, the same
                        // action used by a long press.
                        this.teamMemberDataGrid.SetEditAction(DataGridEditAction.Toggle);
                        this.vm.IsBusy = false;
                    }
                });
            }
        }
        
        /// <summary>
        /// Only the TeamName property has an entry, so the form shows a single field labelled
        /// "Description" with order 1. Removing the handler before adding it prevents a double
        /// subscription.
        /// </summary>
        private void InitializeDataForm() {
            // Set custom layout options for this form
            this.itemLayouts = new Dictionary<string, ItemAttributes>() {
                {"TeamName", 
                new ItemAttributes() {
                    Label = "Description",
                    Hint = "Enter Description",
                    Order = 1}}};
            this.dataForm.SourceProvider = new SourceProviderExt();
            this.dataForm.AutoGeneratingDataFormItem -= this.OnAutoGeneratingDataFormItem;
            this.dataForm.AutoGeneratingDataFormItem += this.OnAutoGeneratingDataFormItem;
        }
        
        protected void InitializeDataGrid() {
            // Swiping between tabs is enabled, but row swiping on the member grid starts disabled
            // even though its swipe handlers are attached.
            this.tabView.EnableSwiping = true;
            // Initialise Datagrid Form component
            this.teamMemberDataGrid.Initialize();
            this.teamMemberDataGrid.AllowSwiping = false;
            // This is an empirical value, fits three icons
            this.teamMemberDataGrid.MaxSwipeOffset = 100;
            // Handlers are removed before they are added, so calling this more than once keeps a
            // single subscription.
            this.teamMemberDataGrid.QueryRowHeight -= this.OnGridQueryRowHeight;
            this.teamMemberDataGrid.QueryRowHeight += this.OnGridQueryRowHeight;
            this.teamMemberDataGrid.Swiping -= this.OnGridSwiping;
            this.teamMemberDataGrid.Swiping += this.OnGridSwiping;
        }
        
        /// <summary>
        /// Assumes vm.CurrentTeam is non-null: dataForm.Initialize and the Members check use it
        /// without a guard. A null Members collection is replaced by an empty one so the grid
        /// always has a source.
        /// </summary>
        private void InitializeViewModel() {
            this.vm = ViewModelLocator.TeamListViewModel;
            this.BindingContext = this.vm;
            // Deselect all entities on the first entry to this page
            if ((this.refreshLayout == true)) {
                // Clears selection flags on every team, member and membership list so no state
                // from an earlier visit carries over.
                this.vm.TeamList.DeselectAll();
                this.vm.TeamMemberList.DeselectAll();
                this.vm.TeamMembershipList.DeselectAll();
                if ((this.vm.CurrentTeam != null) 
                            && (this.vm.CurrentTeam.Members != null)) {
                    this.vm.CurrentTeam.Members.DeselectAll();
                }
                this.LoadImage();
            }
            this.refreshLayout = false;
            this.dataForm.Initialize(this.vm.CurrentTeam);
            if ((this.vm.CurrentTeam.Members == null)) {
                this.vm.CurrentTeam.Members = new ObservableCollection<TeamMemberItem>();
            }
            this.teamMemberDataGrid.ItemsSource = this.vm.CurrentTeam.Members;
            this.vm.IsEditingTeam = true;
        }
        
        /// <summary>
        /// Does nothing unless a user is logged in with an image and a team is current, so
        /// teamImage keeps its earlier source otherwise. A team image is decoded from base64 and
        /// shown at full opacity; an empty one shows the placeholder icon at 0.75 opacity.
        /// Convert.FromBase64String throws FormatException if TeamImage is not valid base64.
        /// </summary>
        private void LoadImage() {
            if (((Global.CurrentUser != null) 
                        && ((string.IsNullOrEmpty(Global.CurrentUser.UserImage) == false) 
                        && (this.vm.CurrentTeam != null)))) {
                string base64 = this.vm.CurrentTeam.TeamImage;
                if ((string.IsNullOrEmpty(base64) == false)) {
                    this.byteArray = Convert.FromBase64String(base64);
                    this.imageSource = ImageSource.FromStream(() => new System.IO.MemoryStream(this.byteArray));
                    this.teamImage.Opacity = 1;
                    this.teamImage.Source = this.imageSource;
                }
                else {
                    this.teamImage.Opacity = 0.75;
                    this.teamImage.Source = "icons8_male_user_96";
                }
            }
        }
        
        private async Task PickImage() {
            if (await Utils.RequestPickImagePermission()) {
                // Get the image
                var base64 = await ImageHelpers.PickImageSmall(); // returned in base64 format
                // A null or empty result leaves the team's image unchanged.
                if ((string.IsNullOrEmpty(base64) == false)) {
                    // LoadImage shows the new image only when the current user has an image of
                    // their own.
                    this.vm.CurrentTeam.TeamImage = base64;
                    this.LoadImage();
                }
            }
        }
        
        /// <summary>
        /// Closes any open swipe on a grid row; every command calls this before its own work.
        /// </summary>
        public void ResetSwipe() {
            this.teamMemberDataGrid.ResetSwipeOffset();
        }
        
        /// <summary>
        /// Clears and re-adds the sort, giving one ascending sort on MemberName that uses
        /// TeamMemberNameComparer.
        /// </summary>
        private void SortGrid() {
            this.teamMemberDataGrid.SortComparers.Clear();
            this.teamMemberDataGrid.SortColumnDescriptions.Clear();
            this.teamMemberDataGrid.SortComparers.Add(new Syncfusion.Data.SortComparer() {
                        PropertyName = "MemberName", 
                        Comparer = new Helpers.TeamMemberNameComparer()});
            this.teamMemberDataGrid.SortColumnDescriptions.Add(new SortColumnDescription() {
                        ColumnName = "MemberName", 
                        SortDirection = Syncfusion.Data.ListSortDirection.Ascending});
        }
        
        private void SubscribeEvents() {
            this.SubscribeDataFormEvents();
            this.SubscribeDataGridEvents();
            this.SubscribeTabViewEvents();
        }
        
        private void SubscribeDataFormEvents() {
            if ((this.vm.CurrentTeam != null)) {
                this.vm.CurrentTeam.PropertyChanged -= this.OnPropertyChanged;
                this.vm.CurrentTeam.PropertyChanged += this.OnPropertyChanged;
            }
        }
        
        private void SubscribeDataGridEvents() {
            // Removing before adding keeps one OnSyncAction subscription on the database, however
            // many times the page appears.
            this.vm.DB.OnSyncAction -= this.OnSyncAction;
            this.vm.DB.OnSyncAction += this.OnSyncAction;
            // The grid extension is given all five row handlers at once; UnsubscribeDataGridEvents
            // passes the same five to detach them.
            this.teamMemberDataGrid.SubscribeEvents(this.OnItemLongPressed, this.OnItemTapped, this.OnItemSelectionChanged, this.OnItemSwipeStarted, this.OnItemSwipeEnded);
        }
        
        private void SubscribeTabViewEvents() {
            this.tabView.SelectionChanged -= this.OnTabItemSelectionChanged;
            this.tabView.SelectionChanged += this.OnTabItemSelectionChanged;
        }
        
        private void UnsubscribeDataFormEvents() {
            if ((this.vm.CurrentTeam != null)) {
                this.vm.CurrentTeam.PropertyChanged -= this.OnPropertyChanged;
            }
        }
        
        private void UnsubscribeDataGridEvents() {
            this.vm.DB.OnSyncAction -= this.OnSyncAction;
            this.teamMemberDataGrid.UnsubscribeEvents(this.OnItemLongPressed, this.OnItemTapped, this.OnItemSelectionChanged, this.OnItemSwipeStarted, this.OnItemSwipeEnded);
        }
        
        private void UnsubscribeEvents() {
            this.UnsubscribeDataFormEvents();
            this.UnsubscribeDataGridEvents();
            this.UnsubscribeTabViewEvents();
        }
        
        private void UnsubscribeTabViewEvents() {
            this.tabView.SelectionChanged -= this.OnTabItemSelectionChanged;
        }
        
        /// <summary>
        /// Hides the image and popup, deletes the current team, then hides the form and clears the
        /// member selection. The slide-up message sits in the finally, so it appears even when
        /// deletion throws.
        /// </summary>
        protected async void OnConfirmDeleteTeam() {
            this.ShowBusy("Please wait...");
            try {
                this.teamImage.IsVisible = false;
                await CustomPopupPage.HidePopup();
                // Just delete the current Team
                await this.vm.DeleteTeamItemSingle(this.vm.CurrentTeam);
                this.dataForm.IsVisible = false;
                this.vm.TeamMembershipList.DeselectAll(false);
                this.vm.CurrentTeamMember = null;
                this.teamMemberDataGrid.StopEditing();
                MessageListViewModel messageViewModel = ViewModelLocator.MessageListViewModel;
                if ((messageViewModel != null)) {
                    messageViewModel.IsReloadTeamContacts = true;
                }
            }
            finally {
                ShowSlideUp("1 Item deleted", true);
            }
            
        }
        
        /// <summary>
        /// The popup is hidden before the busy overlay appears. A swiped member is marked selected
        /// so that it is deleted with any grid selection. If the selection includes the current
        /// user, nothing is deleted and an abort message is shown instead. The count message reads
        /// "1 Item deleted" for 1 and "3 Items deleted" for 3. When the grid has no View, nothing
        /// is deleted and no message appears.
        /// </summary>
        protected async void OnConfirmDeleteTeamMember() {
            string userMessage = "";
            bool deletingTeamLeader = false;
            await CustomPopupPage.HidePopup();
            this.ShowBusy("Please wait...");
            try {
                if ((this.teamMemberDataGrid.View != null)) {
                    // BeginInit batches the grid's updates while members are removed; the inner
                    // finally always ends the batch and refreshes the view.
                    this.teamMemberDataGrid.View.BeginInit(true);
                    try {
                        if ((this.vm.CurrentSwipeMember != null)) {
                            this.vm.CurrentSwipeMember.SetSelected(true);
                        }
                        deletingTeamLeader = this.vm.SelectedTeamMembersContainUser(Global.CurrentUserId);
                        if ((deletingTeamLeader == false)) {
                            var deletedCount = await this.vm.DeleteSelectedTeamMemberItems();
                            // Builds the message from the count: 1 gives "1 Item deleted", and 0
                            // or 2 and more take the plural "Items".
                            userMessage = userMessage + (deletedCount.ToString() + " Item");
                            if ((deletedCount != 1)) {
                                userMessage = userMessage + "s";
                            }
                            userMessage = userMessage + " deleted";
                        }
                    }
                    finally {
                        this.teamMemberDataGrid.View.EndInit();
                        this.teamMemberDataGrid.View.Refresh();
                        this.teamMemberDataGrid.StopEditing();
                        MessageListViewModel messageViewModel = ViewModelLocator.MessageListViewModel;
                        if ((messageViewModel != null)) {
                            messageViewModel.IsReloadTeamContacts = true;
                        }
                        if ((deletingTeamLeader == false)) {
                            ShowSlideUp(userMessage);
                        }
                        else {
                            ShowSlideUp("Cannot delete team leader, operation aborted");
                        }
                    }
                }
                this.vm.TeamMembershipList.DeselectAll(false);
                this.vm.CurrentTeamMember = null;
                this.teamMemberDataGrid.StopEditing();
            }
            finally {
                this.HideBusy();
            }
            
        }
        
        private void OnAutoGeneratingDataFormItem(object sender, Syncfusion.XForms.DataForm.AutoGeneratingDataFormItemEventArgs e) {
            // Form items without a DataFormItem are left as they are, neither cancelled nor
            // changed.
            if ((e.DataFormItem == null)) {
                return;
            }
            ItemAttributes item;
            // Items whose names are in itemLayouts get their attributes; any other generated item
            // is cancelled, so the form shows only the listed properties.
            var found = this.itemLayouts.TryGetValue(e.DataFormItem.Name, out item);
            if (found) {
                e.Cancel = false;
                e.DataFormItem.SetAttributes(item);
            }
            else {
                e.Cancel = true;
            }
        }
        
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e) {
            // Notification that the form has been edited
        }
        
        /// <summary>
        /// Each tab has its own toolbar set, and a member selected on one tab is cleared when the
        /// tab changes.
        /// </summary>
        private void OnTabItemSelectionChanged(object sender, Syncfusion.XForms.TabView.SelectionChangedEventArgs e) {
            // Reconfigure the toolbar items due to the page changing
            this.ConfigureToolbarItems();
            this.DeselectCurrentTeamMember();
        }

        /// <summary>
        /// Marks a swipe as in progress so OnItemLongPressed ignores long presses until
        /// OnItemSwipeEnded clears the flag.
        /// </summary>
        private void OnGridSwiping(object sender, Syncfusion.SfDataGrid.XForms.SwipingEventArgs e) {
            this.vm.IsGridSwiping = true;
        }
        
        /// <summary>
        /// Only group caption summary rows are changed: their height is forced to 40 and the event
        /// is marked handled only when a different height was offered. All other rows keep their
        /// default height.
        /// </summary>
        private void OnGridQueryRowHeight(object sender, QueryRowHeightEventArgs e) {
            if ((this.teamMemberDataGrid.IsCaptionSummaryRow(e.RowIndex) == false)) {
                return;
            }
            if ((e.Height != 40)) {
                e.Height = 40;
                e.Handled = true;
            }
        }
        
        private void OnItemSwipeRightAction(object sender, EventArgs e) {
            // This implements the delete entry
            this.ConfirmAndExecute(UserAction.Deleting);
        }

        private void OnItemSwipeStarted(object sender, Syncfusion.SfDataGrid.XForms.SwipeStartedEventArgs e) {
            // Cancels a swipe while the grid is in multi-select edit mode, so swiping and
            // multi-selection never overlap.
            e.Cancel = CustomDataGrid.IsEditing(this.teamMemberDataGrid);
        }
        
        /// <summary>
        /// Clears the swiping flag in all cases. Outside edit mode, the swiped row becomes the
        /// single target for deletion: the membership selections are cleared, and the row is
        /// flagged IsSwipeSelected and stored as CurrentSwipeMember. The selection handler is
        /// detached around this work and reattached in the finally.
        /// </summary>
        private void OnItemSwipeEnded(object sender, Syncfusion.SfDataGrid.XForms.SwipeEndedEventArgs e) {
            this.vm.IsGridSwiping = false;
            if ((CustomDataGrid.IsEditing(this.teamMemberDataGrid) == false)) {
                //--------------------------------------------------------------
                // Unsubscribe selection changed. This is because when the swipe ends it refreshes
                //  the entire list and deselects all items
                //--------------------------------------------------------------
                this.teamMemberDataGrid.UnsubscribeEvents(null, null, this.OnItemSelectionChanged, null, null);
                try {
                    //--------------------------------------------------------------
                    // Perform the same actions as a single item selection event
                    //--------------------------------------------------------------
                    this.vm.TeamMembershipList.DeselectAll(false);
                    var teamMember = e.RowData as TeamMemberItem;
                    if ((teamMember != null)) {
                        teamMember.IsSwipeSelected = true;
                        this.vm.CurrentSwipeMember = teamMember;
                    }
                }
                finally {
                    this.teamMemberDataGrid.SubscribeEvents(null, null, this.OnItemSelectionChanged, null, null);
                }
            }
        }

        /// <summary>
        /// Implement the Long Press for entitys in the grid and just ignore long press on a summary
        /// </summary>
        private void OnItemLongPressed(object sender, GridLongPressedEventArgs e) {
            // A long press toggles multi-select edit mode only on a member row and never during a
            // swipe; long presses on summary rows do nothing.
            if (((e.RowData is TeamMemberItem) 
                        && (this.vm.IsGridSwiping == false))) {
                this.teamMemberDataGrid.SetEditAction(DataGridEditAction.Toggle);
            }
        }
        
        /// <summary>
        /// Any new grid selection cancels a pending swipe selection. Each member's own selected
        /// flag follows the grid's added and removed items, and non-member items such as summary
        /// rows are skipped.
        /// </summary>
        private void OnItemSelectionChanged(object sender, GridSelectionChangedEventArgs e) {
            // Reset the single swipe selection if it has changed
            if (((e.AddedItems.Count > 0) 
                        && (this.vm.CurrentSwipeMember != null))) {
                this.vm.CurrentSwipeMember.IsSwipeSelected = false;
                this.vm.CurrentSwipeMember = null;
            }
            // Keep track of any multiple selections
            foreach (var addedItem in e.AddedItems) {
                var teamMember = addedItem as TeamMemberItem;
                if ((teamMember != null)) {
                    teamMember.SetSelected(true);
                }
            }
            foreach (var removedItem in e.RemovedItems) {
                var teamMember = removedItem as TeamMemberItem;
                if ((teamMember != null)) {
                    teamMember.SetSelected(false);
                }
            }
        }
        
        private void OnItemTapped(object sender, GridTappedEventArgs e) {
            // We have had to move the processing out of the selection event
            // Because that was causing concurrency problems
            // Handling of teammemberDataGrid is in the GridItemSelectionChanged Event handler
            if ((this.vm.IsBusy == false)) {
                try {
                    this.vm.IsBusy = true;
                    switch (this.tabView.SelectedIndex) {
                        case 0:
                            break;
                        case 1:
                            break;
                    }
                }
                finally {
                    this.vm.IsBusy = false;
                }
            }
        }
        
        /// <summary>
        /// Acts only on team messages while a user is logged in, and only for SyncStoppedTeams. The
        /// work is posted to the main thread because it rebinds the grid. The team Id is captured
        /// before RetrieveTeams reloads the lists.
        /// </summary>
        private void OnSyncAction(object sender, SyncActionEventArgs e) {
            if (((Global.CurrentUser != null) 
                        && ((e.messageEventArgs != null) 
                        && (e.messageEventArgs.IsTeamMessage == true)))) {
                switch (e.action) {
                    case SyncAction.SyncStoppedTeams:
                        if ((this.vm.CurrentTeam != null)) {
#pragma warning disable XF1001 // Incorrect thread access
                            Device.BeginInvokeOnMainThread(async () => {
                                var teamId = this.vm.CurrentTeam.Id;
                                await this.vm.RetrieveTeams(false, false);
                                // Check Members list is empty as this deletes the parent as well
                                if (((this.vm.CurrentTeam != null) 
                                            && (this.vm.CurrentTeam.Members == null))) {
                                    // An empty Members collection is put back on the old team
                                    // object so the grid can still bind if the team is kept.
                                    this.vm.CurrentTeam.Members = new ObservableCollection<TeamMemberItem>();
                                }
                                // Set the current item to the latest from the database (a team not yet saved stays)
                                this.vm.CurrentTeam = (teamId == null) ? this.vm.CurrentTeam : this.vm.TeamList.Where(x => (x.Id == teamId)).FirstOrDefault();
                                // Sort the database members with the leader first, then in alphabetical order
                                if (((this.vm.CurrentTeam != null) 
                                            && (this.vm.CurrentTeam.Members != null))) {
                                    // OrderByDescending on the bool puts leaders first, then names
                                    // ascending: Zoe as leader, then Adam and Ben, gives Zoe,
                                    // Adam, Ben. The result is a new collection assigned back to
                                    // Members.
                                    this.vm.CurrentTeam.Members = this.vm.CurrentTeam.Members.OrderByDescending(x => x.MemberIsLeader).ThenBy(x => x.MemberName).ToObservableCollection();
                                }
                                if (((this.vm.CurrentTeam != null) 
                                            && (this.vm.CurrentTeam.Members != null))) {
                                    this.teamMemberDataGrid.ItemsSource = this.vm.CurrentTeam.Members;
                                }
                                else {
                                    this.teamMemberDataGrid.ItemsSource = null;
                                }
                                // This will force the Timesheet Page to refresh next time it is opened
                                MessageListViewModel messageViewModel = ViewModelLocator.MessageListViewModel;
                                if ((messageViewModel != null)) {
                                    messageViewModel.IsReloadTeamContacts = true;
                                }
                            });
#pragma warning restore XF1001 // Incorrect thread access
                        }
                        break;
                }
            }
        }
    }
}
