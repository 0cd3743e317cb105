/*
 * Runs the launch screen: the background fades in, a rotator auto-plays, and two buttons either
 * create a free account on the spot or open the login page. Button handlers and rotator auto-play
 * are switched on in OnAppearing and off in OnDisappearing. The handlers are detached before being
 * attached, so repeated appearances never stack them. A free sign-up runs as one chain: save the
 * user, store it on the device, check permissions, register with the message hub, push the local
 * database, schedule a welcome reminder, then set the menu user and clear the view model locator.
 */
using FFImageLoading.Transformations;
using System;
using System.Threading.Tasks;
using Syncfusion.SfRotator.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using TimesheetExpress.Extensions;
using TimesheetExpress.ViewModels;
using TimesheetExpress.Models;
using TimesheetExpress.Interfaces;
using TimesheetExpress.Helpers;

namespace TimesheetExpress.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppLaunchPage : CustomToolbarContentPage
    {
        public AppLaunchPage()
        {
            InitializeComponent();
            // Starting at 0 gives OnAppearing something to fade in; once opacity reaches 1 the
            // fade is not repeated on later appearances.
            backgroundGrid.Opacity = 0;
            NavigationPage.SetHasBackButton(this, true);
            NavigationPage.SetHasNavigationBar(this, false);
            if (App.IsSmallDevice)
            {
                // A negative bottom margin pulls the button stack 16 units lower on small devices.
                buttonStack.Margin = new Thickness(0, 0, 0, -16);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            SubscribeEvents();

            if (backgroundGrid.Opacity != 1)
            {
                // The two-second cubic-in fade is awaited inside a main-thread callback, so
                // OnAppearing returns without waiting for it.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await backgroundGrid.FadeTo(1, 2000, Easing.CubicIn);
                });
            }
        }

        protected override void OnDisappearing()
        {
            UnsubscribeEvents();
            base.OnDisappearing();
        }

        private async Task AddFreeUser()
        {
            // Without internet the method returns silently, with no message and no busy indicator.
            if (Global.Network.IsInternetAvailable)
            {
                UserItemViewModel vm = ViewModelLocator.UserItemViewModel;
                // The IsBusy flag on the shared UserItemViewModel stops a second tap from starting
                // a parallel registration; the finally block releases it on every path, including
                // exceptions.
                if (!vm.IsBusy)
                {
                    try
                    {
                        vm.IsBusy = true;

                        ShowBusy("Please wait while we setup your device...");

                        UserItem user = new UserItem()
                        {
                            UserSubscriptionType = 1
                        };

                        if (await vm.SaveUserItem(user, false, false, true, true))
                        {
                            // Permissions, hub registration, data push and the reminder only run
                            // once the user is stored on the device; otherwise a failure slide-up
                            // is shown.
                            if (Global.SaveUserToDevice(user))
                            {
                                await vm.CheckUserPermissions();

                                IMessageManager hubManager = DependencyService.Get<IMessageManager>();
                                // DependencyService.Get returns null when no implementation is
                                // registered, and in that case hub registration is skipped.
                                if (hubManager != null)
                                {
                                    hubManager.RegisterUserWithHub(user);
                                }

                                await vm.DB.PushAllAsync(true);

                                Logger.TrackEvent($"{this.GetType().Name}.Action", "Free User Registration Succeeded");

                                // Schedule Welcome Local Push Notification
                                Global.ScheduleReminder(user.Id, "Welcome to Timesheet Express, your time starts now!", "Timesheet Express", 1);

                                NavigationHelper.SetMenuUser(user);
                                ViewModelLocator.Clear();
                                vm.IsBusy = false;
                                ShowSlideUp("You're good to go!", false, true);
                            }
                            else
                            {
                                ShowSlideUp("Account not created", false, false);
                            }
                        }
                        else
                        {
                            ShowSlideUp("No internet connection", false, false);
                        }
                    }
                    finally
                    {
                        vm.IsBusy = false;
                    }
                }
            }
        }

        private void SubscribeEvents()
        {
            // Removing before adding keeps exactly one handler attached, even if OnAppearing runs
            // twice without OnDisappearing in between.
            loginButton.Clicked -= OnButtonClicked;
            loginButton.Clicked += OnButtonClicked;

            signupButton.Clicked -= OnButtonClicked;
            signupButton.Clicked += OnButtonClicked;

            // Slides advance every 5000 ms; auto-play is turned off again on disappearing and on
            // any button click.
            rotator.NavigationDelay = 5000;
            rotator.EnableAutoPlay = true;
        }

        private void UnsubscribeEvents()
        {
            loginButton.Clicked -= OnButtonClicked;
            signupButton.Clicked -= OnButtonClicked;
            rotator.EnableAutoPlay = false;
        }

        /// <summary>
        /// Both buttons share this handler, and the sender decides between free sign-up and the
        /// login page.
        /// </summary>
        private async void OnButtonClicked(object sender, EventArgs e)
        {
            rotator.EnableAutoPlay = false;
            if (sender.Equals(signupButton))
            {
                // The rotator stays hidden during sign-up and is not shown again here.
                rotator.IsVisible = false;
                
                await AddFreeUser();
            }
            else if (sender.Equals(loginButton))
            {
                await this.OpenPage(new UserLoginPage(true, false));
            }
        }

        protected void OnPopupClosed(object sender, EventArgs e)
        {

        }

        private async void OnTapGestureRecognizerTapped(object sender, EventArgs e)
        {
            // The as-cast yields null for senders that are not labels, and those are ignored.
            Label label = sender as Label;

            if (label != null)
            {
                if (label == lblRegister)
                {
                    this.HideBusy();
                    await this.OpenPage(new UserRegistrationPage(false, true));
                }
            }            
        }
    }
}
