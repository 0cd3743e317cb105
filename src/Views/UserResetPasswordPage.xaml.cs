/*
 * Drives the final step of a password reset: it shows a data form that collects only the new
 * password and its confirmation for the user passed in, and saves it when the save button is
 * pressed. The constructor wires the shared user view model into the form and limits which fields
 * are generated. The button handler validates and saves the password, then prepares the device:
 * subscription check, permissions, message hub registration, an optional cloud sync, and a fresh
 * login with the new password. The click handler is attached only while the page is visible.
 */
namespace TimesheetExpress.Views
{
    using System;
    using System.Collections.Generic;
    using TimesheetExpress.Extensions;
    using TimesheetExpress.Helpers;
    using TimesheetExpress.Interfaces;
    using TimesheetExpress.ViewModels;
    using TimesheetExpress.Models;
    using Syncfusion.XForms.DataForm;
    using Syncfusion.XForms.TextInputLayout;
    using Syncfusion.XForms.Buttons;
    using Syncfusion.XForms.Buttons.Base;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserResetPasswordPage : CustomToolbarContentPage
    {
        // *****************************************************************
        // Declarations
        // *****************************************************************
        private UserItemViewModel vm;

        /// <summary>
        /// Keyed by data form property name; it sets each field's label, hint and order, and also
        /// acts as the list of fields allowed onto the form.
        /// </summary>
        private Dictionary<string, ItemAttributes> itemLayouts;

        // *****************************************************************
        // Constructors
        // *****************************************************************
        public UserResetPasswordPage(UserItem userItem, bool hasBackButton = true)
        {
            this.InitializeComponent();
            // The view model must be set before the data form is built, because the form is
            // initialised against vm.CurrentUser.
            this.InitializeViewModel(userItem);
            this.InitializeDataForm();

            this.saveButton.FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Button));
            // Callers pass false when the user must not navigate back out of the reset flow.
            NavigationPage.SetHasBackButton(this, hasBackButton);
        }

        // *****************************************************************
        // Overrides
        // *****************************************************************
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Subscribing here and unsubscribing in OnDisappearing keeps the handler attached only
            // while the page is on screen.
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
        private void InitializeDataForm()
        {
            // Only these two properties appear on the form, in Order 2 then 3; every other
            // generated item is cancelled in OnAutoGeneratingDataFormItem.
            this.itemLayouts = new Dictionary<string, ItemAttributes>()
            {
                {
                    "NewPassword", new ItemAttributes()
                    {
                        Label = "New Password",
                        Hint = "Enter new password",
                        Order = 2
                    }
                },
                {
                    "ConfirmNewPassword", new ItemAttributes()
                    {
                        Label = "Confirm New Password",
                        Hint = "Retype password to confirm",
                        Order = 3
                    }
                }
            };

            this.dataForm.SourceProvider = new SourceProviderExt();
            CustomDataForm.Initialize(this.dataForm, this.vm.CurrentUser);
            // Removing before adding keeps a single handler attached even if this runs more than
            // once.
            this.dataForm.AutoGeneratingDataFormItem -= this.OnAutoGeneratingDataFormItem;
            this.dataForm.AutoGeneratingDataFormItem += this.OnAutoGeneratingDataFormItem;
        }

        private void InitializeViewModel(UserItem userItem)
        {
            // The view model is a shared locator instance, so CurrentUser set here is the same
            // object the rest of the app sees through that view model.
            this.vm = ViewModelLocator.UserItemViewModel;

            // With a null userItem, CurrentUser keeps whatever the shared view model already
            // holds. Validation starts switched off so the empty password fields are not flagged
            // before the user presses save.
            if (userItem != null)
            {
                this.vm.CurrentUser = userItem;
                this.vm.CurrentUser.IsAllowValidation = false;
            }
        }

        // *****************************************************************
        // Methods
        // *****************************************************************
        private void SubscribeEvents()
        {
            // Removing first prevents a second subscription when OnAppearing fires again, for
            // example after returning from another page.
            this.saveButton.Clicked -= this.OnButtonClicked;
            this.saveButton.Clicked += this.OnButtonClicked;
        }

        private void UnsubscribeEvents()
        {
            this.saveButton.Clicked -= this.OnButtonClicked;
        }

        // *****************************************************************
        // Method handlers
        // *****************************************************************
        private void OnAutoGeneratingDataFormItem(object sender, AutoGeneratingDataFormItemEventArgs e)
        {
            if (e.DataFormItem != null)
            {
                // Example: an item named "NewPassword" is found, so it is kept and styled; an item
                // named "UserEmail" is not in the dictionary, so it is cancelled and never shown.
                if (this.itemLayouts.TryGetValue(e.DataFormItem.Name, out ItemAttributes layout))
                {
                    e.Cancel = false;
                    CustomDataForm.SetAttributes(e.DataFormItem, layout, false, false);
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }

        private async void OnButtonClicked(object sender, EventArgs e)
        {
            var isSuccessful = false;

            // Only presses of the save button count, and only when a user is loaded.
            if (sender == this.saveButton && this.vm.CurrentUser != null)
            {
                if (Global.Network.IsInternetAvailable)
                {
                    // Validation is switched on just for this Validate call and switched off
                    // straight after, so HasErrors reflects only this explicit check.
                    this.vm.CurrentUser.IsAllowValidation = true;
                    this.vm.CurrentUser.IsResettingPassword = true;
                    this.dataForm.Validate();
                    this.vm.CurrentUser.IsAllowValidation = false;

                    if (!this.vm.CurrentUser.HasErrors)
                    {
                        // user refers to the same object as vm.CurrentUser, so these assignments
                        // change the view model's user directly. Both reset tokens are cleared
                        // before saving.
                        var user = this.vm.CurrentUser;
                        user.UserPassword = this.vm.CurrentUser.NewPassword;
                        user.UserPasswordResetToken = null;
                        user.UserPasswordTempResetToken = null;

                        LocalSettings.IsLoggedOut = false;
                        this.ShowBusy("Please wait...");

                        // The rest of the sequence runs only when the save succeeds; otherwise
                        // isSuccessful stays false and the failure message is shown.
                        if (await this.vm.SaveUserItem(user, true, false, true, true))
                        {
                            ViewModelLocator.Clear();
                            this.vm.CurrentUser.IsResettingPassword = false;

                            var settings = await this.vm.DB.SystemSettingManager.GetSystemSettingItemsAsync(user.Id);
                            // A device counts as a new install when no system settings exist for
                            // this user. Example: a null or zero-count list gives newInstall =
                            // true, which triggers the subscription check, a possible sync and the
                            // welcome reminder.
                            bool newInstall = settings == null || settings.Count == 0; 
                            if (newInstall)
                            {
                                this.ShowBusy("Checking account, this may take 20-30 secs...");
                                await InAppBilling.UpdateSubscriptionStatusAsync(user, false, true, true, false, true, true);
                            }

                            // Global.HasSubscription is read after the subscription check above,
                            // so on a new install it reflects the updated status.
                            var syncRequired = Global.HasSubscription && newInstall;
                            if (syncRequired)
                            {
                                this.ShowBusy("Syncing device with cloud, this may take a minute...");
                            }

                            await this.vm.CheckUserPermissions();

                            var messenger = DependencyService.Get<IMessageManager>(DependencyFetchTarget.GlobalInstance);
                            if (messenger != null)
                            {
                                messenger.RegisterUserWithHub(user);
                            }

                            // Settings are retrieved before the full sync for this user id.
                            if(syncRequired)
                            {
                                await this.vm.DB.RetrieveSystemSettingItem(user.Id, true);
                                await this.vm.DB.SyncAllAsync(user.Id, true);
                            }

                            if (newInstall)
                            {
                                Global.ScheduleReminder(user.Id, $"Welcome back {user.UserName}, this device is ready for use", "Timesheet Express");
                            }

                            // The user is fetched again by email and the newly saved password. The
                            // device-side save, push, workday update and menu update run only if
                            // this login returns a user and it is stored on the device.
                            user = await this.vm.RetrieveUserForLogin(user.UserEmail, user.UserPassword, false);
                            if (user != null && Global.SaveUserToDevice(user))
                            {
                                await this.vm.DB.SaveUserItem(user, false);
                                await this.vm.DB.PushAllAsync(true);
                                await ViewModelLocator.WorkdayListViewModel.UpdateWorkingDaysOfWeek();

                                InAppBilling.UpdateSubscriptionStatusBackground(user, false, true, true, true, true);
                                NavigationHelper.SetMenuUser(user);

                                this.ShowSlideUp(String.Format("Welcome {0}", user.UserName), false, true);
                            }

                            // The reset counts as successful once the save succeeded, even if the
                            // login step above returned no user.
                            isSuccessful = true;
                        }

                        if (!isSuccessful) 
                        {
                            this.ShowSlideUp("Password reset unsuccessful", false, false);
                        }
                    }

                    // Cleared on every path that passed the network check, including a failed
                    // validation or a failed save.
                    this.vm.CurrentUser.IsResettingPassword = false;
                }
                else
                {
                    await CustomPopupPage.HidePopup();
                    // The popup is hidden first so the message is not covered.
                    this.ShowSlideUp("No internet connection", false, false, 3000);
                }
            }
        }
    }
}
