/*
 * Builds a new account from a sign-up form, or sends the user to the login page. The constructor
 * flags change the button text and how the success message is shown. A sign-up click validates the
 * form, checks the network, makes sure the email is not already used and then calls AddNewUser.
 * AddNewUser saves the user, stores it on the device, registers it for messages, pushes records
 * and schedules a reminder. The validation handler sets the user's HasErrors flag and scrolls to
 * the first field in error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using FFImageLoading.Forms;
using Syncfusion.XForms.DataForm;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;
using TimesheetExpress.Interfaces;
using TimesheetExpress.Models;
using TimesheetExpress.ViewModels;

namespace TimesheetExpress.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserRegistrationPage : CustomToolbarContentPage
    {
        /// <summary>
        /// Set when the page is opened at app launch; it changes the arguments ShowSlideUp gets
        /// after a successful sign-up.
        /// </summary>
        readonly bool isLaunching;
        /// <summary>
        /// Set when the page is opened while buying premium; it changes the sign-up button text to
        /// CONTINUE.
        /// </summary>
        readonly bool isPurchasing;
        bool isValidating;
        UserItemViewModel vm;

        /// <summary>
        /// Maps each property allowed on the sign-up form to its label, hint and order; properties
        /// not listed are not generated.
        /// </summary>
        Dictionary<string, ItemAttributes> itemLayouts;


        public UserRegistrationPage(bool _isPurchasing, bool _isLaunching)
        {
            isPurchasing = _isPurchasing;
            isLaunching = _isLaunching;

            InitializeComponent();

            InitializeViewModel();

            InitializeDataForm();

            // Events are attached here and again in OnAppearing. Each handler is removed before it
            // is added, so it is attached only once.
            SubscribeEvents();

            // if from buy-premium
            if (isPurchasing)
                signupButton.Text = "CONTINUE";
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();

            // subscribe events
            SubscribeEvents();
        }


        protected override void OnDisappearing()
        {
            //page is closing, so unsubscribe
            UnsubscribeEvents();

            base.OnDisappearing();
        }


        /// <summary>
        /// Returns true only when both the database save and the device save succeed. It shows
        /// "Account not created" only when the device save fails. It returns false with no message
        /// for a null user or a failed database save.
        /// </summary>
        async Task<bool> AddNewUser(UserItem user)
        {
            if (user != null)
            {
                // add the user to the database
                if (await vm.SaveUserItem(user, true, false, true, true))
                {
                    // try to save to device
                    if (Global.SaveUserToDevice(user))
                    {
                        // set the current user item
                        await vm.CheckUserPermissions();

                        // register user with the message hub
                        var manager = DependencyService.Get<IMessageManager>();
                        // Registering with the message hub is skipped when no IMessageManager is
                        // registered.
                        if (manager != null)
                            manager.RegisterUserWithHub(user);

                        // push all records
                        await vm.DB.PushAllAsync();

                        // track
                        Logger.TrackEvent($"{GetType().Name}.Action", "New User Registration Succeeded");

                        // schedule reminders
                        Global.ScheduleReminder(user.Id,
                            $"Welcome {user.UserName}, your time starts now!", "Timesheet Express", 1);

                        // set the current user item
                        NavigationHelper.SetMenuUser(user);

                        // when done all of the above, clear viewmodels so we can reload them with new data
                        ViewModelLocator.Clear();

                        // return good
                        if (isLaunching)
                            ShowSlideUp("Account created", false, true);
                        else
                            ShowSlideUp("Account created", true);

                        // Getting here means every step ran in order: permissions, hub
                        // registration, record push, tracking, reminder, menu update and view
                        // model reset.
                        return true;
                    }
                    ShowSlideUp("Account not created", false);
                }
            }

            return false;
        }


        /// <summary>
        /// Unlike the profile page, this form uses the dark-background setup, and the custom editor
        /// is set up before its source provider is assigned.
        /// </summary>
        void InitializeDataForm()
        {
            // set the datasource for the custom editor
            itemLayouts = new Dictionary<string, ItemAttributes>()
            {
                { "UserEmail", new ItemAttributes() { Label = "Email", Hint = "eg. name@email.com", Order = 1 }},
                { "NewPassword", new ItemAttributes() { Label = "Password", Hint = "At least 8 characters" , Order = 2}},
                { "ConfirmNewPassword", new ItemAttributes() { Label = "Confirm Password", Hint = "Retype password to confirm", Order = 3 }},
                { "UserFirstName", new ItemAttributes() { Label = "First Name", Hint = "eg. Edward or Mary", Order = 4 }},
                { "UserLastName", new ItemAttributes() { Label = "Last Name", Hint = "eg. Smith", Order = 5 }},
                { "UserName", new ItemAttributes() { Label = "Display Name", Hint = "eg. Teddy or Mary", Order = 6 }},
            };

            // initialize the custom editor
            CustomDataForm.InitializeForDarkBackground(dataForm, vm.CurrentUser);

            // set the datasource for the custom editor
            dataForm.SourceProvider = new SourceProviderExt();

            // use event to style them
            dataForm.AutoGeneratingDataFormItem -= OnAutoGeneratingDataFormItem;
            // Removing the handler before adding it keeps it from being attached twice.
            dataForm.AutoGeneratingDataFormItem += OnAutoGeneratingDataFormItem;

            // Register for the validation completed event.
            dataForm.ValidationCompleted -= OnDataFormValidationCompleted;
            dataForm.ValidationCompleted += OnDataFormValidationCompleted;
        }


        /// <summary>
        /// Reuses the global user as a clone only when it has no email and no password. Otherwise
        /// it keeps any existing vm.CurrentUser, or creates a new UserItem when there is none.
        /// Either way, the flags put the user into sign-up mode.
        /// </summary>
        void InitializeViewModel()
        {
            // setup the user
            vm = ViewModelLocator.UserItemViewModel;

            vm.IsBusy = false;

            if (Global.CurrentUser != null && string.IsNullOrEmpty(Global.CurrentUser.UserEmail) &&
                string.IsNullOrEmpty(Global.CurrentUser.UserPassword))
                vm.CurrentUser = Global.CurrentUser.Clone();
            else if (vm.CurrentUser == null)
                // set new user
                vm.CurrentUser = new UserItem();

            vm.CurrentUser.UserSubscriptionType = 2;

            vm.CurrentUser.IsAllowValidation = false;
            vm.CurrentUser.IsSigningUp = true;
            vm.CurrentUser.IsEditingProfile = false;
            vm.CurrentUser.IsResettingPassword = false;
        }


        /// <summary>
        /// Attaches one shared click handler to both buttons; OnButtonClicked tells them apart by
        /// the sender.
        /// </summary>
        void SubscribeEvents()
        {
            vm.CurrentUser.PropertyChanged -= OnPropertyChanged;
            vm.CurrentUser.PropertyChanged += OnPropertyChanged;

            loginButton.Clicked -= OnButtonClicked;
            loginButton.Clicked += OnButtonClicked;

            signupButton.Clicked -= OnButtonClicked;
            signupButton.Clicked += OnButtonClicked;
        }


        void UnsubscribeEvents()
        {
            vm.CurrentUser.PropertyChanged -= OnPropertyChanged;

            loginButton.Clicked -= OnButtonClicked;

            signupButton.Clicked -= OnButtonClicked;
        }


        /// <summary>
        /// Cancels generation for any property not in itemLayouts. The two trailing true flags
        /// given to SetAttributes differ from the false, false the profile page passes.
        /// </summary>
        void OnAutoGeneratingDataFormItem(object sender, AutoGeneratingDataFormItemEventArgs e)
        {
            if (e.DataFormItem != null)
            {
                if (itemLayouts.TryGetValue(e.DataFormItem.Name, out var layout))
                {
                    e.Cancel = false;

                    CustomDataForm.SetAttributes(e.DataFormItem, layout, true, true);
                }
                else
                    e.Cancel = true;
            }
        }


        /// <summary>
        /// IsBusy keeps a second click from starting another sign-up or login while one is running.
        /// </summary>
        async void OnButtonClicked(object sender, EventArgs e)
        {
            if (!vm.IsBusy)
            {
                vm.IsBusy = true;

                // SIGNUP
                if (sender == signupButton)
                {
                    // check valid
                    vm.CurrentUser.IsAllowValidation = true;
                    // Validation is allowed only while Validate runs; the result reaches HasErrors
                    // through OnDataFormValidationCompleted.
                    dataForm.Validate();
                    vm.CurrentUser.IsAllowValidation = false;

                    // check
                    if (!vm.CurrentUser.HasErrors)
                    {
                        if (Global.Network.IsInternetAvailable)
                        {
                            ShowBusy("Checking account, please wait...");

                            // get user
                            var existingUser = await vm.RetrieveUserForSignup(vm.CurrentUser.UserEmail);

                            // does email already exist
                            if (existingUser != null)
                                ShowSlideUp("User email already exists", false);
                            else
                            {
                                ShowBusy("Please wait...");

                                try
                                {
                                    // set actual pass
                                    vm.CurrentUser.UserPassword = vm.CurrentUser.NewPassword;

                                    await AddNewUser(vm.CurrentUser);
                                }
                                catch
                                {
                                    Logger.TrackEvent($"{GetType().Name}.Action", "New User Registration Failed");

                                    ShowSlideUp("Account not created", false);
                                }
                            }
                        }
                        else
                            ShowSlideUp("No internet connection", false);
                    }
                }
                else if (sender == loginButton) // LOGIN
                {
                    // The login button opens the login page, passing two flags to its constructor.
                    await ContentPageExtensions.OpenPage(this, new UserLoginPage(true, false));
                }

                vm.IsBusy = false;
            }
        }


        void OnDataFormValidationCompleted(object sender, ValidationCompletedEventArgs e)
        {
            // tell the VM if there was an error
            if (vm.CurrentUser != null)
            {
                vm.CurrentUser.HasErrors = e.Errors != null && e.Errors.Count > 0;

                // if errors, scroll to item, we need first one
                if (vm.CurrentUser.HasErrors)
                {
                    // Takes the property name of the first error and scrolls the form to it. For
                    // example, errors on UserEmail and UserName scroll to UserEmail.
                    var name = e.Errors.Select(x => x.PropertyInfo.Name).ToList().FirstOrDefault();
                    if (name != null)
                        dataForm.ScrollTo(name);
                }
            }
        }

        protected void OnPopupClosed(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The isValidating flag is set and cleared again at once, so nothing runs between the two
        /// assignments.
        /// </summary>
        void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!isValidating)
            {
                isValidating = true;

                isValidating = false;
            }
        }
    }
}
