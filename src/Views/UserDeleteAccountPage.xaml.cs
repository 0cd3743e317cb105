/*
 * Lets a user delete their own account after a confirmation step. The constructor turns the entry
 * into a plain-text field that wants the word DELETE when the user has no stored password;
 * otherwise it takes the current password. The delete button handler is attached in OnAppearing
 * and removed in OnDisappearing. On click it runs DeleteRequestIsValid, deletes the user through
 * the view model, pushes pending changes, purges local records, clears session state and rebuilds
 * the flyout menu, then navigates back to a fresh AppLaunchPage.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;
using TimesheetExpress.Models;
using TimesheetExpress.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TimesheetExpress.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserDeleteAccountPage : CustomToolbarContentPage
    {
        UserItemViewModel vm;
        readonly UserItem user;

        public UserDeleteAccountPage(UserItem _user, bool hasBackButton = true)
        {
            InitializeComponent();
            InitializeViewModel();
            InitializeCommands();
            user = _user;
            NavigationPage.SetHasBackButton(this, hasBackButton);

            // A null or empty UserPassword means the user has no password, so confirmation
            // switches to typing DELETE; DeleteRequestIsValid branches on the same condition.
            if (user != null && string.IsNullOrEmpty(user.UserPassword))
            {
                userConfirmOrPasswordLayout.EnablePasswordVisibilityToggle = false;
                userConfirmOrPasswordLayout.HelperText = "Type the word DELETE below to proceed";
                userConfirmOrPasswordLayout.Hint = "Confirm";
                userConfirmOrPassword.Placeholder = "Type DELETE to confirm";
                userConfirmOrPassword.IsPassword = false;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            SubscribeEvents();
        }

        protected override void OnDisappearing()
        {
            UnsubscribeEvents();
            base.OnDisappearing();
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, each showing its own 3-second
        /// message: a valid user Id, network reachability, then either the password or the word
        /// DELETE, and finally no active subscription.
        /// </summary>
        async Task<bool> DeleteRequestIsValid(UserItem user, string userConfirmOrPasswordText)
        {
            if (user == null || string.IsNullOrEmpty(user.Id))
            {
                ShowSlideUp("User record is invalid", false, false, 3000);
                return false;
            }

            if (!Global.Network.IsInternetAvailable || !await Global.Network.IsOnline())
            {
                ShowSlideUp("No internet connection", false, false, 3000);
                return false;
            }

            if (!string.IsNullOrEmpty(user.UserPassword) && string.IsNullOrEmpty(userConfirmOrPasswordText))
            {
                ShowSlideUp("Enter current password", false, false, 3000);
                return false;
            }

            // The typed text is hashed with SHA-512 and must match the stored UserPassword
            // exactly, so UserPassword is expected to hold that hash.
            if (!string.IsNullOrEmpty(user.UserPassword) && Crypto.HashSHA512(userConfirmOrPasswordText).CompareTo(user.UserPassword) != 0)
            {
                ShowSlideUp("Enter correct password", false, false, 3000);
                return false;
            }

            // The comparison is case-sensitive, so "delete" or "DELETE " with a trailing space is
            // rejected.
            if (string.IsNullOrEmpty(user.UserPassword) && userConfirmOrPasswordText != "DELETE")
            {
                ShowSlideUp("Type DELETE to proceed", false, false, 3000);
                return false;
            }

            if (Global.HasSubscription)
            {
                ShowSlideUp("Subscription must be fully expired", false, false, 3000);
                return false;
            }

            return true;
        }

        void InitializeCommands()
        {
        }

        void InitializeViewModel()
        {
            vm = ViewModelLocator.UserItemViewModel;
        }

        void SubscribeEvents()
        {
            // Removing the handler before adding it keeps it attached once, even when OnAppearing
            // runs several times.
            deleteAccountButton.Clicked -= OnButtonClicked;
            deleteAccountButton.Clicked += OnButtonClicked;
        }

        void UnsubscribeEvents()
        {
            deleteAccountButton.Clicked -= OnButtonClicked;
        }

        private async void OnButtonClicked(object sender, EventArgs e)
        {
            // Disabling the button stops a second click from starting another deletion while the
            // awaits below are pending.
            deleteAccountButton.IsEnabled = false;

            await Task.Delay(50);
            await CustomPopupPage.HidePopup();
            if (await DeleteRequestIsValid(user, userConfirmOrPassword.Text))
            {
                ShowBusy("Please wait...");

                // Changes are pushed before the purge so pending local edits reach the cloud
                // before records for user.Id are removed from the device.
                if (await vm.DeleteUserItem(user))
                {
                    //Push Changes to cloud before account is deleted
                    await vm.DB.PushAllAsync(true);
                    //Delete all user items from device
                    await vm.DB.PurgeAllAsync(user.Id);

                    // This relies on MainPage being a FlyoutPage whose Detail is a NavigationPage.
                    FlyoutPage flyoutPage = Application.Current.MainPage as FlyoutPage;
                    NavigationPage navigationPage = flyoutPage.Detail as NavigationPage;
                    // The flyout view model is fetched before ViewModelLocator.Clear, so BuildMenu
                    // below runs on the instance held before the clear.
                    FlyoutMenuViewModel flyoutMenuViewModel = ViewModelLocator.FlyoutMenuViewModel;

                    ViewModelLocator.Clear();
                    Global.CurrentUser = null;
                    Global.DeviceSettings.LogoutFromDevice();
                    flyoutMenuViewModel.BuildMenu();
                    LocalSettings.IsLoggedOut = false;
                    LocalSettings.UserItemJSON = "";

                    if (flyoutPage.Flyout is FlyoutMenuPage flyoutMenuPage)
                    {
                        flyoutMenuPage.BuildMenu();
                    }

                    ShowSlideUp("Account deleted", false, false, 3000);

                    //Remove UserLogin Page if the account has deleted
                    navigationPage.Navigation.InsertPageBefore(new AppLaunchPage(), navigationPage.Navigation.NavigationStack.First());
                    // The 3500 ms wait outlasts the 3000 ms "Account deleted" message before the
                    // stack pops to the newly inserted AppLaunchPage root.
                    await Task.Delay(3500);
                    await navigationPage.Navigation.PopToRootAsync();
                }
                else
                {
                    ShowSlideUp("Account deletion unsuccessful", false, true, 3000);
                }
            }

            // This line is reached on every path, including failed validation where ShowBusy was
            // never called.
            HideBusy();
            deleteAccountButton.IsEnabled = true;
        }
    }
}
