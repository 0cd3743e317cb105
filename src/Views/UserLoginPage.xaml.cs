using System;
using FFImageLoading.Forms;
using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;
using TimesheetExpress.Models;
using TimesheetExpress.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TimesheetExpress.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserLoginPage : CustomToolbarContentPage
    {
        UserItemViewModel vm;

        public UserLoginPage(bool hasBackButton = true, bool animateOnOpen = false)
        { 
            InitializeComponent();
            InitializeViewModel();

            NavigationPage.SetHasBackButton(this, hasBackButton);

            if (animateOnOpen)
                loginGrid.Opacity = 0;

            if (App.IsSmallDevice)
                buttonStack.Padding = new Thickness(16, 0, 16, 0);

            //If the user is an employee, get started and create a new business button will not show
            getStartedButton.IsVisible = !Global.DeviceSettings.IsAnyUserOnDevice();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            //Animated
            if (loginGrid.Opacity != 1)
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await loginGrid.FadeTo(1, 2000, Easing.CubicIn);
                });

            SubscribeEvents();
        }

        protected override void OnDisappearing()
        {
            UnsubscribeEvents();
            base.OnDisappearing();
        }

        void InitializeViewModel()
        {
            vm = ViewModelLocator.UserItemViewModel;
        }

        void SubscribeEvents()
        {
            loginButton.Clicked -= OnButtonClicked;
            loginButton.Clicked += OnButtonClicked;
            getStartedButton.Clicked -= OnButtonClicked;
            getStartedButton.Clicked += OnButtonClicked;
        }

        void UnsubscribeEvents()
        {
            loginButton.Clicked -= OnButtonClicked;
            getStartedButton.Clicked -= OnButtonClicked;
        }

        private async void OnButtonClicked(object sender, EventArgs e)
        {
            if (sender == loginButton)
            {
                UserItem user;

                if (!string.IsNullOrEmpty(userEmail.Text) && !string.IsNullOrEmpty(userPassword.Text))
                {
                    loginButton.IsEnabled = false;

                    ShowBusy("Logging in...");

                    if (Global.Network.IsInternetAvailable)
                    {
                        //Check in cloud, erase subscription details and update with the latest from InAppBilling
                        user = await vm.RetrieveUserForLogin(userEmail.Text, Crypto.HashSHA512(userPassword.Text));

                        if (user != null)
                        {
                            //If there is any local data, that user should be purged
                            ViewModelLocator.Clear();

                            //Check for user permissions according to licensed email and mac address
                            //And update subscription status
                            await vm.CheckUserPermissions();

                            //Register device for notification
                            DependencyService.Get<Interfaces.IMessageManager>()?.RegisterUserWithHub(user);

                            //Check newInstall true or false
                            //newInstall is true when app is freshly installed or new user on a device which has never had a user
                            var systemSettingItem = await vm.DB.SystemSettingManager.GetSystemSettingItemsAsync(user.Id);
                            bool newInstall = systemSettingItem == null || systemSettingItem.Count == 0;

                            //If the account is just been created, verify if payment has been made and update accordingly
                            if (newInstall)
                            {
                                ShowBusy("Checking account, this may take 20-30 secs...");
                                await InAppBilling.UpdateSubscriptionStatusAsync(user, true, true, true, false, true, true);
                            }

                            //If the user has an active subscription and the app is new on this device
                            //Retrieve settings and other records if any
                            if (Global.HasSubscription && newInstall)
                            {
                                ShowBusy("Syncing device with cloud, this may take a minute...");
                                await vm.DB.RetrieveSystemSettingItem(user.Id, true);
                                await vm.DB.SyncAllAsync(user.Id, true);
                            }

                            //Notification for timesheet users
                            if (newInstall)
                            {
                                Global.ScheduleReminder(user.Id, $"Welcome back {user.UserName}, this device is ready for use", "Timesheet Express");
                            }

                            if (user != null)
                            {
                                user.UserSubscriptionIsActive = Global.HasSubscription;
                                if (Global.SaveUserToDevice(user))
                                {
                                    //Add Owner to BusinessUsers and save locally
                                    await vm.DB.SaveUserItem(user);
                                    await vm.DB.PushAllAsync();

                                    //Update working days of the week after login
                                    await ViewModelLocator.WorkdayListViewModel.UpdateWorkingDaysOfWeek();

                                    if (!newInstall)
                                        InAppBilling.UpdateSubscriptionStatusBackground(user, false, true, true, true, true);

                                    //Reset flyout menu page to remove logout button
                                    LocalSettings.IsLoggedOut = false;

                                    //Get user profile pic for menu
                                    NavigationHelper.SetMenuUser(user);

                                    ShowSlideUp("Welcome " + user.UserName, false, true, 0);
                                }
                            }
                            else
                            {
                                ShowSlideUp("Log in failed" + Environment.NewLine + "check credentials");
                                loginButton.IsEnabled = true;
                            }
                        }
                        else
                        {
                            ShowSlideUp("Log in failed" + Environment.NewLine + "check credentials");
                            loginButton.IsEnabled = true;
                        }
                    }
                    else
                    {
                        ShowSlideUp("No internet connection");
                        loginButton.IsEnabled = true;
                    }
                }
                else
                {
                    ShowSlideUp("Enter email and password");
                    return;
                }
            } //Don't login user
            else if (sender == getStartedButton)
            {
                var deviceUser = await vm.RetrieveUserByDevice();

                if (deviceUser == null)//User on device is never setup, take user to AppLaunchPage to setup again
                   await this.OpenPage(new AppLaunchPage());
                else
                {
                    ShowBusy("Checking account, please wait...");
                    Global.CurrentUser = deviceUser;
                    if (Global.SaveUserToDevice(deviceUser))
                    {
                        await vm.CheckUserPermissions();

                        //Register device for notification
                        DependencyService.Get<Interfaces.IMessageManager>()?.RegisterUserWithHub(deviceUser);

                        //Push all changes on this respective device to cloud
                        await vm.DB.PushAllAsync();

                        //Reset Logout button and flyout user to original user on device if the user had previously logged out
                        LocalSettings.IsLoggedOut = false;

                        //Get profile image of user on device for flyout menu
                        NavigationHelper.SetMenuUser(deviceUser);

                        //Clear local data of other user and alert the original user what has happened
                        ViewModelLocator.Clear();
                        ShowSlideUp("Reverting to user on device", false, true, 0);
                    }
                }
            }
        }

        private async void OnTapGestureRecognizerTapped(object sender, EventArgs e)
        {
            //Prevent multiple click on label gesture recognizer
            if (vm.IsBusy == false)
            {
                try
                {
                    vm.IsBusy = true;
                    if (sender is Label label)
                    {
                        //Open UserResetPasswordRequestPage to handle request
                        if (label == lblForgotPassword)
                            await this.OpenPage(new UserResetPasswordRequestPage());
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
