/*
 * Lets the signed-in user edit their profile and password and set, replace or clear their photo.
 * The data forms on two tabs edit the same user object; a validation handler writes the form
 * result into that user's HasErrors flag, which the save command reads after each Validate call.
 * The save path checks that the form is valid and the network is up, checks whether a changed
 * email is already taken, hashes a new password, saves the user and stores it on the device. The
 * view model's IsBusy flag guards every command and the image tap, so only one of them runs at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using FFImageLoading.Forms;
using Syncfusion.XForms.DataForm;
using Syncfusion.XForms.TabView;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;
using TimesheetExpress.Models;
using TimesheetExpress.ViewModels;

namespace TimesheetExpress.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserProfilePage : CustomToolbarContentPage
    {
        /// <summary>
        /// Guards the delete-account tap so a second tap cannot open another delete page while one
        /// is open.
        /// </summary>
        bool isDeletingAccount;
        bool isValidating;
        /// <summary>
        /// Holds the decoded photo bytes; the image source's stream factory reads this field each
        /// time it opens a stream.
        /// </summary>
        byte[] byteArray;
        /// <summary>
        /// The email as it stood when the page appeared; save compares against it to decide whether
        /// the new email must be checked.
        /// </summary>
        string emailSource;
        ImageSource imageSource;
        /// <summary>
        /// Maps the property names allowed on the profile tab to their label, hint and order;
        /// properties not listed are not shown.
        /// </summary>
        Dictionary<string, ItemAttributes> itemLayoutsTab1;
        Dictionary<string, ItemAttributes> itemLayoutsTab2;
        UserItemViewModel vm;


        /// <summary>
        /// InitializeComponent must run first, because LoadImage (called from InitializeViewModel)
        /// sets userImage. The view model must be set before InitializeDataForm binds both forms to
        /// vm.CurrentUser.
        /// </summary>
        public UserProfilePage()
        {
            InitializeComponent();

            InitializeViewModel();

            InitializeDataForm();

            InitializeCommands();
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Puts the user into profile-editing mode and takes the email snapshot each time the
            // page appears. After a save, the snapshot is updated so the same email is not looked
            // up again.
            if (vm.CurrentUser != null)
            {
                vm.CurrentUser.IsEditingProfile = true;

                emailSource = vm.CurrentUser.UserEmail;
            }

            // create the toolbar 
            var newMenu = CreateToolbar(new List<ToolbarType>()
            {
                ToolbarType.mnuSave,
                ToolbarType.mnuTakePhoto,
                ToolbarType.mnuSelectImage,
                ToolbarType.mnuClearImage
            }, false);

            // Save, photo and select-image go on the bar itself and clear-image goes to the
            // secondary (overflow) menu. On small devices, photo and select-image also move to the
            // overflow menu to save space.
            mnuSave.Order = ToolbarItemOrder.Primary;
            mnuTakePhoto.Order = ToolbarItemOrder.Primary;
            mnuSelectImage.Order = ToolbarItemOrder.Primary;
            mnuClearImage.Order = ToolbarItemOrder.Secondary;

            if (App.IsSmallDevice)
            {
                mnuSelectImage.Order = ToolbarItemOrder.Secondary;
                mnuTakePhoto.Order = ToolbarItemOrder.Secondary;
            }

            // set the menu
            RefreshToolbar(newMenu);

            // subscribe events
            SubscribeEvents();
        }


        protected override void OnDisappearing()
        {
            // Reads vm.CurrentUser without a null check, unlike OnAppearing.
            vm.CurrentUser.IsEditingProfile = false;

            // unsubscribe events
            UnsubscribeEvents();

            base.OnDisappearing();
        }


        /// <summary>
        /// Resets the photo: it drops the stored image string and shows the bundled placeholder
        /// icon dimmed to 0.75 opacity, the same look LoadImage uses when no image is stored.
        /// </summary>
        void ClearImage()
        {
            if (vm.CurrentUser != null)
            {
                vm.CurrentUser.UserImage = null;
                userImage.Opacity = 0.75;
                userImage.Source = "icons8_male_user_96.png";
            }
        }


        protected void InitializeCommands()
        {
            // Each command is created only once, so calling this again keeps the existing
            // instances.
            if (ClearImageCommand == null)
            {
                ClearImageCommand = new Command(() =>
                {
                    if (!vm.IsBusy)
                    {
                        vm.IsBusy = true;

                        ClearImage();

                        ShowSlideUp("Image cleared", false);

                        vm.IsBusy = false;
                    }
                });
            }


            if (SelectImageCommand == null)
            {
                SelectImageCommand = new Command(async () =>
                {
                    if (!vm.IsBusy)
                    {
                        // The finally block clears IsBusy even when the permission request or the
                        // picker throws.
                        try
                        {
                            vm.IsBusy = true;

                            await PickImage();
                        }
                        finally
                        {
                            vm.IsBusy = false;
                        }
                    }
                });
            }


            if (TakePhotoCommand == null)
            {
                TakePhotoCommand = new Command(async () =>
                {
                    if (!vm.IsBusy)
                    {
                        try
                        {
                            vm.IsBusy = true;

                            await TakePhoto();
                        }
                        finally
                        {
                            vm.IsBusy = false;
                        }
                    }
                });
            }


            if (SaveCommand == null)
            {
                SaveCommand = new Command(() =>
                {
                    // The whole save runs on the main thread because it calls Validate on both
                    // forms, changes tabs and shows UI.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        if (!vm.IsBusy)
                        {
                            vm.IsBusy = true;

                            try
                            {
                                // check valid
                                vm.CurrentUser.IsAllowValidation = true;
                                profileDataForm.Validate();
                                vm.CurrentUser.IsAllowValidation = false;

                                if (!vm.CurrentUser.HasErrors)
                                {
                                    // The password tab is validated only when the profile tab
                                    // passed. RefreshUI is called and the 100 ms delay lets the
                                    // form settle before HasErrors is read again.
                                    vm.CurrentUser.IsAllowValidation = true;
                                    passwordDataForm.Validate();
                                    vm.CurrentUser.RefreshUI();
                                    vm.CurrentUser.IsAllowValidation = false;

                                    await Task.Delay(100);

                                    UserItem existingUser = null;

                                    // check
                                    if (!vm.CurrentUser.HasErrors)
                                    // go save
                                    {
                                        // HideBusy comes after this whole branch, so the busy
                                        // overlay is hidden whether the save succeeds, fails or
                                        // finds a taken email.
                                        if (Global.Network.IsInternetAvailable)
                                        {
                                            ShowBusy("Updating account...");

                                            // if email changed
                                            if (emailSource != vm.CurrentUser.UserEmail)
                                            {
                                                // get user
                                                existingUser = await vm.RetrieveUserForSignup(vm.CurrentUser.UserEmail);
                                            }

                                            // does email already exist
                                            if (existingUser != null)
                                                ShowSlideUp("Email address already used", false);
                                            else
                                            {
                                                // go hash pass
                                                if (!string.IsNullOrEmpty(vm.CurrentUser.NewPassword) && !string.IsNullOrEmpty(vm.CurrentUser.ConfirmNewPassword))
                                                {
                                                    // A new password is hashed with SHA-512 only when
                                                    // both the new and confirm fields are filled.
                                                    // Otherwise the stored password is left as it was.
                                                    vm.CurrentUser.UserPassword =
                                                        Crypto.HashSHA512(vm.CurrentUser.NewPassword);
                                                }
                                                // try to save
                                                if (await vm.SaveUserItem(vm.CurrentUser, false, true, true, true))
                                                {
                                                    // set current user item
                                                    Global.SaveUserToDevice(vm.CurrentUser);
                                                    // After a good save, the stored email becomes the
                                                    // new snapshot, the device copy is updated and the
                                                    // menu shows the new user details.
                                                    emailSource = vm.CurrentUser.UserEmail;
                                                    NavigationHelper.SetMenuUser(vm.CurrentUser);

                                                    // return good
                                                    ShowSlideUp("Profile updated", true);
                                                }
                                            }
                                        }
                                        else
                                            ShowSlideUp("No internet connection", false);

                                        HideBusy();
                                    }
                                    else // or goto failed tab
                                    {
                                        // The password tab failed validation, so the view moves
                                        // from the profile tab (index 0) to the password tab
                                        // (index 1) to show the errors.
                                        if (tabView.SelectedIndex == 0)
                                            tabView.SelectedIndex = 1;
                                    }
                                }
                                else // or goto failed tab
                                {
                                    // The profile tab failed validation, so the view moves back to
                                    // the profile tab to show the errors.
                                    if (tabView.SelectedIndex == 1)
                                        tabView.SelectedIndex = 0;
                                }
                            }
                            finally
                            {
                                vm.IsBusy = false;
                            }
                        }
                    });
                });
            }
        }


        /// <summary>
        /// Each form gets its own field map, source provider and auto-generate handler. Both forms
        /// share one validation handler because they edit the same user object.
        /// </summary>
        void InitializeDataForm()
        {
            // set the datasource for the profile custom editor
            itemLayoutsTab1 = new Dictionary<string, ItemAttributes>()
            {
                { "UserEmail", new ItemAttributes() { Label = "Email", Hint = "Enter email address", Order = 1 }},
                { "UserFirstName", new ItemAttributes() { Label = "First Name", Hint = "Enter first name", Order = 4 }},
                { "UserLastName", new ItemAttributes() { Label = "Last Name", Hint = "Enter last name", Order = 5 }},
                { "UserName", new ItemAttributes() { Label = "Display Name", Hint = "Enter user display name", Order = 5 }},
            };

            // set the datasource for the profile custom editor
            profileDataForm.SourceProvider = new SourceProviderExt();

            // initialize the custom editor
            CustomDataForm.Initialize(profileDataForm, vm.CurrentUser);

            // use event to style them
            profileDataForm.AutoGeneratingDataFormItem -= OnAutoGeneratingDataFormItemTab1;
            // Removing the handler before adding it keeps it from being attached twice if this
            // method runs again.
            profileDataForm.AutoGeneratingDataFormItem += OnAutoGeneratingDataFormItemTab1;

            // Register for the validation completed event.
            profileDataForm.ValidationCompleted -= OnDataFormValidationCompleted;
            profileDataForm.ValidationCompleted += OnDataFormValidationCompleted;

            // set the datasource for the pass custom editor
            itemLayoutsTab2 = new Dictionary<string, ItemAttributes>();

            // add if we have it
            if (Global.CurrentUser != null && !string.IsNullOrEmpty(Global.CurrentUser.UserPassword))
                itemLayoutsTab2.Add("CurrentPassword", new ItemAttributes() { Label = "Current Password", Hint = "Enter current password", Order = 2 });

            // add the rest
            itemLayoutsTab2.Add("NewPassword", new ItemAttributes() { Label = "New Password", Hint = "Enter new password", Order = 3 });
            itemLayoutsTab2.Add("ConfirmNewPassword", new ItemAttributes() { Label = "Confirm New Password", Hint = "Retype password to confirm", Order = 4 });

            // set the datasource for the pass custom editor
            passwordDataForm.SourceProvider = new SourceProviderExt();

            // initialize the custom editor
            CustomDataForm.Initialize(passwordDataForm, vm.CurrentUser);

            // use event to style them
            passwordDataForm.AutoGeneratingDataFormItem -= OnAutoGeneratingDataFormItemTab2;
            passwordDataForm.AutoGeneratingDataFormItem += OnAutoGeneratingDataFormItemTab2;

            // Register for the validation completed event.
            passwordDataForm.ValidationCompleted -= OnDataFormValidationCompleted;
            passwordDataForm.ValidationCompleted += OnDataFormValidationCompleted;
        }


        /// <summary>
        /// Binds the view model to the global user object itself, not to a copy, so edits made on
        /// this page change Global.CurrentUser directly.
        /// </summary>
        void InitializeViewModel()
        {
            // setup the user
            vm = ViewModelLocator.UserItemViewModel;

            // set current user
            vm.CurrentUser = Global.CurrentUser;

            vm.CurrentUser.IsAllowValidation = false;
            vm.CurrentUser.IsSigningUp = false;
            // Clears the password entry fields so that values from an earlier visit do not show
            // and are not saved by mistake.
            vm.CurrentUser.NewPassword = "";
            vm.CurrentUser.ConfirmNewPassword = "";
            vm.CurrentUser.CurrentPassword = "";

            vm.IsBusy = false;

            LoadImage();
        }



        /// <summary>
        /// Decodes the base64 UserImage string. The stream factory builds a new MemoryStream over
        /// the same bytes each time the image needs to load. With no stored image, it shows the
        /// dimmed placeholder.
        /// </summary>
        void LoadImage()
        {
            if (vm.CurrentUser != null && !string.IsNullOrEmpty(vm.CurrentUser.UserImage))
            {
                byteArray = Convert.FromBase64String(vm.CurrentUser.UserImage);
                imageSource = ImageSource.FromStream(() => new MemoryStream(byteArray));

                userImage.Opacity = 1;
                userImage.Source = imageSource;
            }
            else
            {
                userImage.Opacity = 0.75;
                userImage.Source = "icons8_male_user_96.png";
            }
        }


        /// <summary>
        /// Stops when permission is refused or the picker returns an empty string. Otherwise it
        /// stores the image string on the user and shows it.
        /// </summary>
        async Task PickImage()
        {
            if (await Utils.RequestPickImagePermission())
            {
                var image = await ImageHelpers.PickImageSmall();
                if (!string.IsNullOrEmpty(image))
                {
                    vm.CurrentUser.UserImage = image;
                    LoadImage();
                }
            }
        }


        void SubscribeEvents()
        {
            // Removing the handler before adding it keeps a single subscription when the page
            // appears again.
            vm.CurrentUser.PropertyChanged -= OnPropertyChanged;
            vm.CurrentUser.PropertyChanged += OnPropertyChanged;
        }


        async Task TakePhoto()
        {
            if (await Utils.RequestTakePhotoPermission())
            {
                var image = await ImageHelpers.TakePhoto();
                if (!string.IsNullOrEmpty(image))
                {
                    vm.CurrentUser.UserImage = image;
                    LoadImage();
                }
            }
        }


        void UnsubscribeEvents()
        {
            vm.CurrentUser.PropertyChanged -= OnPropertyChanged;
        }


        /// <summary>
        /// Cancels auto-generation for any property not in itemLayoutsTab1, so the profile tab
        /// shows only the listed fields.
        /// </summary>
        void OnAutoGeneratingDataFormItemTab1(object sender, AutoGeneratingDataFormItemEventArgs e)
        {
            if (e.DataFormItem != null)
            {
                // Uses the layout from the map to set each field's label, hint and order.
                if (itemLayoutsTab1.TryGetValue(e.DataFormItem.Name, out var layout))
                {
                    e.Cancel = false;

                    CustomDataForm.SetAttributes(e.DataFormItem, layout, false, false);
                }
                else
                    e.Cancel = true;
            }
        }


        /// <summary>
        /// Does the same for the password tab using itemLayoutsTab2. CurrentPassword is generated
        /// only when InitializeDataForm added it to the map.
        /// </summary>
        void OnAutoGeneratingDataFormItemTab2(object sender, AutoGeneratingDataFormItemEventArgs e)
        {
            if (e.DataFormItem != null)
            {
                if (itemLayoutsTab2.TryGetValue(e.DataFormItem.Name, out var layout))
                {
                    e.Cancel = false;

                    CustomDataForm.SetAttributes(e.DataFormItem, layout, false, false);
                }
                else
                    e.Cancel = true;
            }
        }


        /// <summary>
        /// Sets HasErrors to true only when the errors list is not null and has at least one entry.
        /// The save command reads this flag after each Validate call.
        /// </summary>
        void OnDataFormValidationCompleted(object sender, ValidationCompletedEventArgs e)
        {
            if (vm.CurrentUser != null)
                // tell the VM if there was an error
                vm.CurrentUser.HasErrors = e.Errors != null && e.Errors.Count > 0;
        }


        /// <summary>
        /// Opens the delete-account page for the current user. The flag is cleared in finally,
        /// after the open call has completed, even if it throws.
        /// </summary>
        async void OnGestureDeleteAccountTapped(object sender, EventArgs e)
        {
            if (!isDeletingAccount)
            {
                try
                {
                    isDeletingAccount = true;

                    if (vm.CurrentUser != null)
                        await ContentPageExtensions.OpenPage(this, new UserDeleteAccountPage(vm.CurrentUser, true));
                }
                finally
                {
                    isDeletingAccount = false;
                }
            }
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


        /// <summary>
        /// Only a tap on userImage opens the picker, and it shares the IsBusy guard with the
        /// toolbar commands.
        /// </summary>
        async void OnGestureImageTapped(object sender, EventArgs e)
        {
            if (!vm.IsBusy)
            {
                try
                {
                    vm.IsBusy = true;

                    if (sender == userImage)
                        await PickImage();
                }
                finally
                {
                    vm.IsBusy = false;
                }
            }
        }
    }
}
