/*
 * Drives the first step of a password reset. When the reset button is pressed with an email
 * entered, the user is looked up; if found, an 8 digit code is generated, stored on the user with
 * the issue time, saved, and a verification popup opens. If no user is found, the same neutral
 * "Request submitted" message is shown. AcceptCommand runs OnVerificationCodeEntered, which opens
 * UserResetPasswordPage only when the user's two reset tokens match and the code is no more than 5
 * minutes old.
 */
namespace TimesheetExpress.Views
{
    using System;
    using System.Security.Cryptography;
    using System.Threading.Tasks;
    using TimesheetExpress.Extensions;
    using TimesheetExpress.Interfaces;
    using TimesheetExpress.ViewModels;
    using TimesheetExpress.Models;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    using TimesheetExpress.ViewPopups;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserResetPasswordRequestPage : CustomToolbarContentPage
    {
        // *****************************************************************
        // Declarations
        // *****************************************************************
        private UserItemViewModel vm;

        /// <summary>
        /// Set by the reset button handler and read later by OnVerificationCodeEntered, so both
        /// steps work on the same looked-up user.
        /// </summary>
        private UserItem user;

        // *****************************************************************
        // Constructors
        // *****************************************************************
        public UserResetPasswordRequestPage(bool hasBackButton = true)
        {
            this.InitializeComponent();
            this.InitializeViewModel();
            // AcceptCommand links the verification step back to this page.
            this.InitializeCommands();
            NavigationPage.SetHasBackButton(this, hasBackButton);
        }

        // *****************************************************************
        // Overrides
        // *****************************************************************
        protected override void OnAppearing()
        {
            base.OnAppearing();
            this.SubscribeEvents();
        }

        protected override void OnDisappearing()
        {
            this.UnsubscribeEvents();
            base.OnDisappearing();
        }

        // *****************************************************************
        // Methods: Initialization
        // *****************************************************************
        private void InitializeCommands()
        {
            this.AcceptCommand = new Command(this.OnVerificationCodeEntered);
        }

        private void InitializeViewModel()
        {
            this.vm = ViewModelLocator.UserItemViewModel;
        }

        // *****************************************************************
        // Methods
        // *****************************************************************
        private void SubscribeEvents()
        {
            this.resetButton.Clicked -= this.OnButtonClicked;
            this.resetButton.Clicked += this.OnButtonClicked;
        }

        private void UnsubscribeEvents()
        {
            this.resetButton.Clicked -= this.OnButtonClicked;
        }

        private static int CreateResetCode()
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                var bytes = new byte[4];
                rng.GetBytes(bytes);
                var value = BitConverter.ToUInt32(bytes, 0);
                // value % 89999999 ranges from 0 to 89999998, so the result runs from 10000000 to
                // 99999998 and always has 8 digits. Example: value 100 gives 10000100.
                return (int)(10000000 + (value % 89999999));
            }
        }

        // *****************************************************************
        // Method handlers
        // *****************************************************************
        private async void OnButtonClicked(object sender, EventArgs e)
        {

            if(Global.Network.IsInternetAvailable)
            {
                // Cleared so a previous lookup cannot carry over into this request.
                this.user = null;

                // The button is disabled during the request to block repeated taps, and re-enabled
                // once the request finishes.
                this.resetButton.IsEnabled = false;
                await Task.Delay(50);
                
                await CustomPopupPage.HidePopup();
                if (!String.IsNullOrEmpty(this.userEmail.Text))
                {
                    this.ShowBusy("Please wait...");

                    // check if User exists
                    this.user = await this.vm.RetrieveUserForReset(this.userEmail.Text);
                    // An empty Id is treated the same as no user.
                    if (this.user != null && !String.IsNullOrEmpty(this.user.Id))
                    {
                        // create Verification Code
                        var resetCode = CreateResetCode();
                        this.user.UserPasswordResetToken = resetCode.ToString();
                        // Stores the time the code was issued, in UTC; OnVerificationCodeEntered
                        // measures the code's age from this value.
                        this.user.UserPasswordResetTokenExpires = DateTime.Now.ToUniversalTime();
                        await this.vm.SaveUserItem(this.user, false, false, true, false);
                        await this.HideBusyAsync();

                        // confirm Verification Code popup
                        var popup = new VerificationCodePopup(this, this.user);
                        if (Device.RuntimePlatform == Device.iOS)
                        {
                            // On iOS only, the popup is shifted up 100 units.
                            popup.TranslationY -= 100;
                        }

                        CustomPopupPage.Show(popup, "Verification Code", "An email containing an 8 digit verification code has been sent to the specified address.");
                    }
                    else
                    {
                        await CustomPopupPage.HidePopup();
                        // Shown when no user is found, the same wording as a successful request.
                        this.ShowSlideUp("Request submitted", false, false, 3000);
                    }
                }

                // Also runs when the email box is empty, in which case nothing else happens.
                this.HideBusy();

                this.resetButton.IsEnabled = true;
            }
            else
            {
                await CustomPopupPage.HidePopup();
                this.ShowSlideUp("No internet connection", false, false, 3000);
            }

        }

        protected async void OnVerificationCodeEntered()
        {
            await CustomPopupPage.HidePopup();

            if(Global.Network.IsInternetAvailable)
            {
                this.ShowBusy("Please wait...");
                this.resetButton.IsEnabled = true;

                // Both tokens must be non-empty and exactly equal (ordinal comparison); a null
                // user or either empty token fails the check.
                if (this.user != null && !string.IsNullOrEmpty(this.user.UserPasswordTempResetToken) &&
                    !string.IsNullOrEmpty(this.user.UserPasswordResetToken) &&
                    string.Equals(this.user.UserPasswordTempResetToken, this.user.UserPasswordResetToken))
                {           
                    var timeDiff = DateTime.Now.ToUniversalTime() - this.user.UserPasswordResetTokenExpires;
                    // Example: a code issued at 10:00 UTC and checked at 10:04:30 is 4.5 minutes
                    // old and passes; checked at 10:06 it is rejected.
                    if (timeDiff.TotalMinutes <= 5)
                    {
                        // The user is reloaded by email before it is handed to the reset page.
                        this.user = await this.vm.RetrieveUserForReset(this.user.UserEmail);
                        this.HideBusy();

                        // navigate to Reset Page
                        await this.OpenPage(new UserResetPasswordPage(this.user));
                    }
                    else
                    {
                        // Confirmation Expired. 
                        this.ShowSlideUp("Verification code invalid", false, false, 3000);
                    }
                }
                else
                {
                    // Confirmation Mismatch. 
                    this.ShowSlideUp("Verification code invalid", false, false, 3000);
                }
            }
            else
            {
                await CustomPopupPage.HidePopup();
                this.ShowSlideUp("No internet connection", false, false, 3000);
            }

        }
    }
}
