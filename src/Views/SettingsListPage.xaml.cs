/*
 * Shows the settings menu as a grid of `SettingListItem` rows bound to `vm.SettingsList`, and
 * opens a child page for the row the user taps. On each appearance the view models are fetched
 * again from `ViewModelLocator`. The Teams badge is then updated, and a Log Out row is added when
 * needed. `DoOnLoaded` binds the grid and attaches the tap and selection handlers, which
 * `OnDisappearing` detaches again. After that the toolbar is built with either Sync or Upgrade.
 * Sync checks connectivity, refreshes permissions, push registration and subscription state, and
 * then runs the database sync. Log Out asks for confirmation first, then clears the session and
 * makes the login page the navigation root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;
using TimesheetExpress.Models;
using TimesheetExpress.ViewModels;

namespace TimesheetExpress.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsListPage : CustomToolbarContentPage
    {
        #region Fields

        /// <summary>
        /// Read once, in `InitializeViewModel`. When true, every settings row is deselected. It is
        /// then reset to false so later appearances leave the selection alone.
        /// </summary>
        private bool refreshLayout;

        /// <summary>
        /// Assigned from `ViewModelLocator` in `InitializeViewModel` on every appearance, not in
        /// the constructor. The commands read it only when they run, so they use the instance from
        /// the latest appearance.
        /// </summary>
        private SettingsViewModel vm;

        private UserItemViewModel vmu;

        #endregion

        #region Constructors

        /// <summary>
        /// The grid and commands are set up once here. View models are bound later, in
        /// `OnAppearing`, so nothing in this constructor touches `vm`.
        /// </summary>
        public SettingsListPage(bool refreshLayout = false)
        {
            InitializeComponent();
            InitializeDataGrid();
            InitializeCommands();
            //
            this.refreshLayout = refreshLayout;
        }

        #endregion

        #region Methods

        /// <summary>
        /// `InitializeViewModel` binds the grid and subscribes its events before the delay. The
        /// toolbar is built only after the 50 ms pause. Users with a subscription get a Sync item;
        /// all others get Upgrade.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            InitializeViewModel();
            // Delay alittle to allow swipe buttons to show in datagrid
            await Task.Delay(50);
            var menuItems = new List<ToolbarType>();
            // Add menu items
            if (Global.HasSubscription)
            {
                menuItems.Add(ToolbarType.mnuSync);
            } else
            {
                menuItems.Add(ToolbarType.mnuUpgrade);
            }
            CreateToolbar(menuItems, true);
        }

        /// <summary>
        /// Pairs with `SubscribeEvents` in `DoOnLoaded`, so handlers are not attached twice when
        /// the page appears again.
        /// </summary>
        protected override void OnDisappearing()
        {
            UnsubscribeEvents();
            base.OnDisappearing();
        }

        /// <summary>
        /// Clears the selection in both the view model and the grid. It does nothing when no item
        /// is current.
        /// </summary>
        public void DeselectCurrentItem()
        {
            if (vm.CurrentItem != null)
            {
                vm.CurrentItem.SetSelected(false);
                vm.CurrentItem = null;
                dataGrid.CurrentItem = null;
            }
        }

        /// <summary>
        /// `ItemsSource` is assigned only while it is still null. Later appearances keep the source
        /// that is already bound.
        /// </summary>
        private void DoOnLoaded()
        {
            HideBusy();
            // refresh info
            if (dataGrid.ItemsSource == null)
            {
                dataGrid.ItemsSource = vm.SettingsList;
            }
            //
            SubscribeEvents();
        }

        /// <summary>
        /// Each command is created only if it is still null. Both commands return at once while
        /// `vm.IsBusy` is true, so repeated taps during a run are ignored.
        /// </summary>
        protected void InitializeCommands()
        {
            if (SyncCommand == null)
            {
                SyncCommand =
                    new Command(async () =>
                    {
                        if (!vm.IsBusy)
                        {
                            vm.IsBusy = true;
                            // The cheap `IsInternetAvailable` flag is checked first. The awaited
                            // `IsOnline` probe runs only when that flag is true, and both must
                            // pass before syncing.
                            bool isConnected = 
                                Global.Network.IsInternetAvailable;
                            if (isConnected)
                            {
                                isConnected =
                                    await Global.Network.IsOnline();
                            }
                            if (isConnected)
                            {
                                // The steps run in a fixed order: clear the locator, check user
                                // permissions, register for push if a message manager is
                                // available, update the subscription status, retrieve system
                                // settings, sync all data, send the ready message, then push all
                                // data. An exception at any step skips the remaining steps and
                                // shows the failure slide-up.
                                try
                                {
                                    // Check permission
                                    ShowBusy("Checking permissions...");
                                    // Recreate viewmodels
                                    ViewModelLocator.Clear();
                                    // Check user permissions
                                    await vmu.CheckUserPermissions();
                                    // Show progress
                                    ShowBusy("Checking account, this may take 20-30 secs...");
                                    // Init push
                                    Interfaces.IMessageManager msgManager =
                                        DependencyService.Get<TimesheetExpress.Interfaces.IMessageManager>();
                                    if (msgManager != null)
                                    {
                                        msgManager.RegisterUserWithHub(Global.CurrentUser);
                                    }
                                    // Set subscription
                                    await Helpers.InAppBilling.UpdateSubscriptionStatusAsync(
                                        Global.CurrentUser, false, true, true, 
                                        true, true, true);
                                    // Sync
                                    ShowBusy("Syncing device with cloud, this may take a minute...");
                                    await vm.DB.RetrieveSystemSettingItem(
                                        Global.CurrentUserId, true);
                                    await vm.DB.SyncAllAsync(
                                        Global.CurrentUserId, true, true);
                                    await vm.DB.SendMessage(
                                        Global.CurrentUserId,
                                        "This device is synchronized and ready for use",
                                        "", "", "");
                                    await vm.DB.PushAllAsync(false);
                                    // Refresh info
                                    Helpers.NavigationHelper.SetMenuUser(Global.CurrentUser);
                                    vm.IsBusy = false;
                                    // Info
                                    ShowSlideUp("Device synchronized",
                                        false, true);
                                }
                                catch (Exception ex)
                                {
                                    ex.Message.Length.ToString();
                                    ShowSlideUp("Device not synchronized",
                                        false, false);
                                }
                                finally
                                {
                                    // Runs after both success and failure, so the busy overlay
                                    // never stays on screen.
                                    HideBusy();
                                }
                            } else
                            {
                                // Message
                                ShowSlideUp("No internet connection",
                                    false, false);
                            }
                            vm.IsBusy = false;
                        }
                    });
            }

            // `IsBusy` stays true while the subscription selection page opening is awaited. This
            // blocks Sync and row taps in the meantime.
            if (UpgradeCommand == null)
            {
                UpgradeCommand =
                    new Command(async () =>
                    {
                        if (!vm.IsBusy)
                        {
                            HideBusy();
                            vm.IsBusy = true;
                            await this.OpenPage(
                                new UserSubscriptionSelectPage(true, true));
                            vm.IsBusy = false;
                        }
                    });
            }
        }

        /// <summary>
        /// The 80-pixel default applies to ordinary rows. Removing the handler before adding it
        /// keeps at most one subscription of it.
        /// </summary>
        private void InitializeDataGrid()
        {
            dataGrid.Initialize(false, false);
            dataGrid.RowHeight = 80; // preset
            dataGrid.QueryRowHeight -= OnGridQueryRowHeight;
            dataGrid.QueryRowHeight += OnGridQueryRowHeight;
        }

        /// <summary>
        /// Always returns true. The Teams row's badge is copied from the current user's team badge
        /// count. A Log Out row is appended only when the user has both an email and a password and
        /// the list has no Log Out row yet, so repeated appearances add no duplicates.
        /// </summary>
        private bool InitializeViewModel()
        {
            vm = ViewModelLocator.SettingsViewModel;
            vmu = ViewModelLocator.UserItemViewModel;
            // Update count
            if (Global.CurrentUser != null)
            {
                var item = vm.SettingsList.Where(
                    x => x.SettingType == SettingType.Teams)?.FirstOrDefault();
                if (item != null)
                {
                    item.SettingBadgeCount =
                        Global.CurrentUser.UserBadgeCountTeams;
                    item.RefreshUIBadges();
                }
            }
            // Check for login
            if (Global.CurrentUser != null && 
                !(string.IsNullOrEmpty(Global.CurrentUser.UserEmail) ||
                string.IsNullOrEmpty(Global.CurrentUser.UserPassword)))
            {
                // Check for logging in
                var logoutItem =
                    (from item in vm.SettingsList
                     where item.SettingType == SettingType.Logout
                     select item)?
                    .FirstOrDefault();
                if (logoutItem == null)
                {
                    // Add Logout item
                    vm.SettingsList.Add(new SettingListItem
                    {
                        SettingType = SettingType.Logout,
                        SettingDescription = "Log Out"
                    });
                }
            }
            // The flag from the constructor takes effect on the first appearance only, because it
            // is cleared just after.
            if (refreshLayout)
            {
                // Refresh layout
                vm.SettingsList.DeselectAll(true);
            }
            // Refresh settings
            refreshLayout = false;
            // `OnItemTapped` sets this to true before opening a child page. Coming back to the
            // list resets it here.
            vm.IsEditingItem = false;
            DoOnLoaded();
            //
            return (true);
        }

        /// <summary>
        /// This is `async void`, and `OnItemTapped` does not await it. `OnItemTapped`'s `finally`
        /// can therefore clear `IsBusy` as soon as the first await here yields. A `SettingType`
        /// with no case below does nothing.
        /// </summary>
        private async void OpenSelectedSettingsPage()
        {
            switch (vm.CurrentItem.SettingType)
            {
                case SettingType.Categories:
                    {
                        await this.OpenPage(new CategoryListPage(true));
                        break;
                    }
                case SettingType.Logout:
                    {
                        // The side menu is closed and given 100 ms to settle. `AcceptCommand` is
                        // assigned before the confirmation popup is shown, and the popup is handed
                        // this page.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            // Close the side menu
                            FlyoutPage flyoutPage =
                                Application.Current.MainPage as FlyoutPage;
                            // `Application.Current.MainPage` must be a `FlyoutPage` here, because
                            // the result of the cast is used without a null check.
                            flyoutPage.IsPresented = false;
                            await Task.Delay(100);
                            // Set on accept script
                            AcceptCommand = new Command(OnConfirmLogout);
                            // Show popup
                            Extensions.CustomPopupPage.Show(
                                new ViewPopups.ConfirmationPopup(this), "Log Out",
                                "Are you sure you wish to log out?");
                        });
                        break;
                    }
                case SettingType.Permissions:
                    {
                        // `Permission.Unknown` is passed, so no single specific permission is
                        // named.
                        await Utils.RequestUserPermissions(
                            Plugin.Permissions.Abstractions.Permission.Unknown);
                        break;
                    }
                case SettingType.Profile:
                    {
                        await this.OpenPage(new UserProfilePage());
                        break;
                    }
                case SettingType.Subscription:
                    {
                        await this.OpenPage(new SubscriptionInfoPage());
                        break;
                    }
                case SettingType.System:
                    {
                        await this.OpenPage(new SystemSettingItemPage());
                        break;
                    }
                case SettingType.Teams:
                    {
                        await this.OpenPage(new TeamListPage(true));
                        break;
                    }
                case SettingType.WorkingHours:
                    {
                        await this.OpenPage(new WorkdayListPage(true));
                        break;
                    }
            }
        }

        /// <summary>
        /// Attaches only the tap and selection-changed handlers; the null arguments leave the other
        /// slots empty.
        /// </summary>
        private void SubscribeEvents()
        {
            dataGrid.SubscribeEvents(null, OnItemTapped, OnItemSelectionChanged, null, null);
        }

        private void UnsubscribeEvents()
        {
            dataGrid.UnsubscribeEvents(null, OnItemTapped, OnItemSelectionChanged, null, null);
        }

        /// <summary>
        /// The flyout page, the navigation page and the menu view model are captured before
        /// `ViewModelLocator.Clear()`, so the menu is rebuilt on the instance obtained first. The
        /// `catch` covers only exceptions thrown while queuing the lambda; exceptions inside the
        /// lambda are not caught by it.
        /// </summary>
        protected void OnConfirmLogout()
        {
            try
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Close popup
                    await Extensions.CustomPopupPage.HidePopup();
                    // Logout current user
                    FlyoutPage flyoutPage =
                        Application.Current.MainPage as FlyoutPage;
                    var navigationPage =
                        flyoutPage.Detail as NavigationPage;
                    FlyoutMenuViewModel menuVm =
                        ViewModelLocator.FlyoutMenuViewModel;
                    // Clear MVVM Locator
                    ViewModelLocator.Clear();
                    // Remove ref to current user
                    Global.CurrentUser = null;
                    // The current user is set to null before the menus are rebuilt, so `BuildMenu`
                    // runs with no user set.
                    Global.DeviceSettings.LogoutFromDevice();
                    // Refresh side menu
                    menuVm.BuildMenu();
                    var menuPage = flyoutPage.Flyout as FlyoutMenuPage;
                    if (menuPage != null)
                    {
                        menuPage.BuildMenu();
                    }
                    // Navigate to login page
                    navigationPage.Navigation.InsertPageBefore(new UserLoginPage(false, true),
                        navigationPage.Navigation.NavigationStack.First());
                    await Task.Delay(10);
                    await navigationPage.Navigation.PopToRootAsync();
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// The swipe-selected row is cleared only when a new row is added to the selection. Added
        /// rows are marked selected and removed rows unselected; items that are not
        /// `SettingListItem` are skipped.
        /// </summary>
        private void OnItemSelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            if (vm.CurrentSwipeItem != null)
            {
                if (e.AddedItems.Count > 0)
                {
                    vm.CurrentSwipeItem.IsSwipeSelected = false;
                    vm.CurrentSwipeItem = null;
                }
            }
            // Selected items
            foreach (var item in e.AddedItems)
            {
                var row = item as SettingListItem;
                if (row != null)
                {
                    row.SetSelected(true);
                }
            }
            // Deselected items
            foreach (var item in e.RemovedItems)
            {
                var row = item as SettingListItem;
                if (row != null)
                {
                    row.SetSelected(false);
                }
            }
        }

        /// <summary>
        /// A tap opens a page only when the view model is not busy, the grid is not swiping and the
        /// grid is not editing. The `finally` always releases `IsBusy`.
        /// </summary>
        private void OnItemTapped(object sender, GridTappedEventArgs e)
        {
            if (!vm.IsBusy)
            {
                try
                {
                    vm.IsBusy = true;
                    if (!vm.IsGridSwiping)
                    {
                        if (!dataGrid.IsEditing())
                        {
                            if (e.RowData is SettingListItem row)
                            {
                                // Set item to display
                                vm.CurrentItem = row; // set CurrentItem deselects others
                                // Marks that a child page is open; `InitializeViewModel` resets
                                // this when the list appears again.
                                vm.IsEditingItem = true;
                                OpenSelectedSettingsPage();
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
        /// Only caption summary rows are changed, to 40. Every other row keeps the 80 set in
        /// `InitializeDataGrid`. `Handled` is set only when the height actually changes.
        /// </summary>
        private void OnGridQueryRowHeight(object sender, QueryRowHeightEventArgs e)
        {
            if (!dataGrid.IsCaptionSummaryRow(e.RowIndex))
            {
                return;
            }
            if (e.Height != 40)
            {
                e.Height = 40;
                e.Handled = true;
            }
        }

        #endregion
    }
}
