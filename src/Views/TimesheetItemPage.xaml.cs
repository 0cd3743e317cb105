/*
 * Lets the user edit a single timesheet or activity through a Syncfusion data form, with an
 * optional photo attached. Both constructors run the same steps in a fixed order.
 * InitializeViewModel first sets vm and item, because InitializeDataForm binds the form to them
 * and InitializeCommands uses them. OnAppearing builds the toolbar, shows the image and attaches
 * OnPropertyChanged to the item, and OnDisappearing detaches it. Edits to the category or to the
 * dates recompute totals or copy category defaults. Save runs validation through the form, stores
 * the item through the view model, starts a background push and pops the page. Every command
 * checks the shared vm.IsBusy flag before doing anything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Syncfusion.XForms.DataForm;
using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;
using TimesheetExpress.Interfaces;
using TimesheetExpress.Models;
using TimesheetExpress.ViewModels;
using TimesheetExpress.ViewPopups;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TimesheetExpress.Views
{
    /// <summary>
    /// Edits one timesheet: from the timesheet list (ViewModelLocator.TimesheetListViewModel.CurrentTimesheet,
    /// adding or editing) or an activity from the activity page (its view model, item and location manager).
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TimesheetItemPage : CustomToolbarContentPage
    {
        #region Private Variables

        /// <summary>
        /// Shared list view model; its IsBusy flag serializes save, delete, photo and route
        /// actions.
        /// </summary>
        private TimesheetListViewModel vm;
        private TimesheetItem item;
        private ILocationManager lm;
        private bool isActivity;
        /// <summary>
        /// True only for a new, unsaved timesheet from the list; it hides Delete, sets Stopped
        /// status on save and records LastTimesheet.
        /// </summary>
        private bool isAdding;
        /// <summary>
        /// Re-entrancy guard for OnPropertyChanged while it writes back to the item.
        /// </summary>
        private bool isValidating;
        /// <summary>
        /// Ensures a stored image is fetched at most once per page instance, even if LoadImage runs
        /// again.
        /// </summary>
        private bool isImageLoaded;

        /// <summary>
        /// Maps generated form property names to label, hint, order and read-only settings; any
        /// property not listed here is left off the form.
        /// </summary>
        private Dictionary<string, ItemAttributes> itemLayouts;

        #endregion

        #region Constructor, Lifecycle and Commands

        // *****************************************************************
        // Timesheet list: add or edit vm.CurrentTimesheet
        // *****************************************************************
        public TimesheetItemPage()
        {
            InitializeComponent();
            // The list path passes no location manager, which is fine because lm is only used when
            // deleting an activity.
            InitializeViewModel(ViewModelLocator.TimesheetListViewModel, ViewModelLocator.TimesheetListViewModel.CurrentTimesheet, null, false);
            InitializeDataForm();
            InitializeCommands();
        }

        // *****************************************************************
        // Activity page: edit an activity (vm.IsEditingActivity)
        // *****************************************************************
        public TimesheetItemPage(TimesheetListViewModel vm, TimesheetItem item, ILocationManager lm)
        {
            InitializeComponent();
            InitializeViewModel(vm, item, lm, true);
            InitializeDataForm();
            InitializeCommands();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            HideBusy();

            var tools = new List<ToolbarType>() { ToolbarType.mnuSave, ToolbarType.mnuTakePhoto, ToolbarType.mnuSelectImage, ToolbarType.mnuClearImage };
            // Delete is offered only for an item being edited, never while adding.
            if (!isAdding) { tools.Add(ToolbarType.mnuDelete); }

            var list = CreateToolbar(tools, false);

            mnuSave.Order = ToolbarItemOrder.Primary;
            mnuTakePhoto.Order = ToolbarItemOrder.Primary;
            mnuSelectImage.Order = App.IsSmallDevice ? ToolbarItemOrder.Secondary : ToolbarItemOrder.Primary;
            mnuClearImage.Order = ToolbarItemOrder.Secondary;
            // Guarded because Delete is left out of the toolbar list when adding.
            if (mnuDelete != null) { mnuDelete.Order = ToolbarItemOrder.Secondary; }

            RefreshToolbar(list);

            // The route button is shown only for live-tracked items.
            routeButton.IsVisible = item.TimesheetIsLiveTrack;
            LoadImage();
            // Subscribing here, paired with the unsubscribe in OnDisappearing, keeps the handler
            // detached while another page is on top.
            SubscribeEvents();
        }

        protected override void OnDisappearing()
        {
            UnsubscribeEvents();
            base.OnDisappearing();
        }

        protected void InitializeCommands()
        {
            // Each command is created only once, so calling this again keeps the existing
            // instances.
            if (SaveCommand == null)
            {
                SaveCommand = new Command(async () =>
                {
                    // Dropping taps while busy prevents a double tap from saving twice.
                    if (vm.IsBusy)
                    {
                        return;
                    }

                    try
                    {
                        vm.IsBusy = true;

                        // Validation is switched on only around this explicit Validate call;
                        // OnDataFormValidationCompleted sets HasErrors during it.
                        item.IsAllowValidation = true;
                        dataForm.Validate();
                        item.IsAllowValidation = false;

                        if (item.HasErrors)
                        {
                            ShowSlideUp("Start must be before stop");
                            // Returning from inside try still runs the finally block, so IsBusy is
                            // reset.
                            return;
                        }

                        item.IsModified = true;

                        if (isActivity)
                        {
                            await vm.SaveActiveTimesheet(item);
                        }
                        else
                        {
                            if (isAdding)
                            {
                                // A timesheet added from the list is stored as already stopped.
                                item.TimesheetStatus = (int)ActiveStatus.Stopped;
                            }

                            await vm.SaveTimesheet(item);

                            if (isAdding)
                            {
                                vm.LastTimesheet = item;
                            }
                        }

                        // The push is not awaited, so the page pops without waiting for it.
                        vm.DB.PushAllBackground(false);
                        await Navigation.PopAsync();
                    }
                    finally
                    {
                        vm.IsBusy = false;
                    }
                });
            }

            if (DeleteCommand == null)
            {
                DeleteCommand = new Command(() =>
                {
                    // Only an item with an Id, meaning one already stored, can be deleted.
                    if (!vm.IsBusy && !string.IsNullOrEmpty(item.Id))
                    {
                        ConfirmAndExecute(UserAction.Deleting);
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

                            // If permission is denied nothing changes; SetImage also ignores a
                            // null or empty result, such as a cancelled capture.
                            if (await Utils.RequestTakePhotoPermission())
                            {
                                SetImage(await ImageHelpers.TakePhoto());
                            }
                        }
                        finally
                        {
                            vm.IsBusy = false;
                        }
                    }
                });
            }

            if (SelectImageCommand == null)
            {
                SelectImageCommand = new Command(async () =>
                {
                    if (!vm.IsBusy)
                    {
                        try
                        {
                            vm.IsBusy = true;

                            if (await Utils.RequestPickImagePermission())
                            {
                                // Same flow as taking a photo, using the picker instead of the
                                // camera.
                                SetImage(await ImageHelpers.PickImageSmall());
                            }
                        }
                        finally
                        {
                            vm.IsBusy = false;
                        }
                    }
                });
            }

            if (ClearImageCommand == null)
            {
                ClearImageCommand = new Command(() =>
                {
                    if (!vm.IsBusy && !string.IsNullOrEmpty(item.TimesheetImage))
                    {
                        item.TimesheetImage = null;
                        // Setting IsModifiedImage matters here. If the stored image was never
                        // fetched, LoadImage may start a fetch now, and this flag stops its result
                        // from restoring the cleared image.
                        item.IsModifiedImage = true;
                        LoadImage();
                        ShowSlideUp("Image cleared");
                    }
                });
            }
        }

        #endregion

        #region Public Methods

        protected async void ConfirmAndExecute(UserAction userAction)
        {
            if (userAction == UserAction.Deleting)
            {
                // AcceptCommand is pointed at OnConfirmDelete before the confirmation popup is
                // shown.
                AcceptCommand = new Command(OnConfirmDelete);

                await Task.Delay(50);
                CustomPopupPage.Show(new ConfirmationPopup(this), "Confirm Deletion",
                    isActivity ? "Are you sure you wish to delete this activity?" : "Are you sure you wish to delete this timesheet?");
            }
        }

        #endregion

        #region Private Methods

        private void InitializeViewModel(TimesheetListViewModel viewModel, TimesheetItem timesheetItem, ILocationManager locationManager, bool activity)
        {
            vm = viewModel;
            item = timesheetItem;
            lm = locationManager;
            isActivity = activity;
            // Example: an item with Id "abc" opened while vm.IsAddingTimesheet is true still
            // counts as editing, because it has an Id.
            isAdding = !activity && vm.IsAddingTimesheet && string.IsNullOrEmpty(item.Id);

            // Clears validation state left on the item from an earlier edit, so the form does not
            // open showing errors.
            item.IsAllowValidation = false;
            item.HasErrors = false;

            // a new timesheet takes its category's defaults
            if (isAdding)
            {
                ApplyCategory();
            }

            // Totals are computed before the form binds, so the read-only Hours field starts
            // correct.
            item.CalculateTotals();
        }

        private void InitializeDataForm()
        {
            itemLayouts = new Dictionary<string, ItemAttributes>() {
                { "CategoryIdLookup", new ItemAttributes(){Label = "Category", Hint = "Select Category", Order = 1} },
                { "TimesheetStartDate", new ItemAttributes(){Label = "Start Date", Hint = "Enter Start Date", Order = 2} },
                { "TimesheetStartTimeUI", new ItemAttributes(){Label = "Start Time", Hint = "Enter Start Time", Order = 3} },
                { "TimesheetStopDate", new ItemAttributes(){Label = "Stop Date", Hint = "Enter Stop Date", Order = 4} },
                { "TimesheetStopTimeUI", new ItemAttributes(){Label = "Stop Time", Hint = "Enter Stop Time", Order = 5} },
                { "TimesheetWorkedHoursMinsDescription", new ItemAttributes(){Label = "Hours", Hint = "", Order = 6, ReadOnly = true} },
                { "TimesheetRateUI", new ItemAttributes(){Label = "Rate", Hint = "Enter Rate", Order = 7} },
                { "TimesheetIsBillableUI", new ItemAttributes(){Label = "Billable", Hint = "", Order = 8} },
                { "TimesheetIsExpenseUI", new ItemAttributes(){Label = "Expense", Hint = "", Order = 9} },
                { "TimesheetIsJobUI", new ItemAttributes(){Label = "Job", Hint = "", Order = 10} },
                { "TimesheetIncludesTaxUI", new ItemAttributes(){Label = "Includes Tax", Hint = "", Order = 11} },
                { "TimesheetApprovalStatusLookup", new ItemAttributes(){Label = "Status", Hint = "", Order = 12, ReadOnly = true} },
                { "TimesheetNotesGeneralMulti", new ItemAttributes(){Label = "Notes", Hint = "Enter Notes", Order = 13} },
                { "TimesheetNotesIncidentMulti", new ItemAttributes(){Label = "Incident", Hint = "Enter Incident Notes", Order = 14} },
            };

            // The page's category list is used first, falling back to the category view model's
            // list.
            dataForm.SourceProvider = new SourceProviderExt(vm.CategoryList ?? ViewModelLocator.CategoryListViewModel.CategoryList);

            CustomDataForm.Initialize(dataForm, item);

            // Removing the handler before adding it keeps a single subscription if this method
            // runs more than once.
            dataForm.AutoGeneratingDataFormItem -= OnAutoGeneratingDataFormItem;
            dataForm.AutoGeneratingDataFormItem += OnAutoGeneratingDataFormItem;

            dataForm.ValidationCompleted -= OnDataFormValidationCompleted;
            dataForm.ValidationCompleted += OnDataFormValidationCompleted;
        }

        private void SubscribeEvents()
        {
            item.PropertyChanged -= OnPropertyChanged;
            item.PropertyChanged += OnPropertyChanged;
        }

        private void UnsubscribeEvents()
        {
            item.PropertyChanged -= OnPropertyChanged;
        }

        /// <summary>
        /// Copies the selected category's description and defaults onto the timesheet.
        /// </summary>
        private bool ApplyCategory()
        {
            // If both category lists are null, or no category matches CategoryId, the method
            // returns false and the item is left unchanged.
            var category = (vm.CategoryList ?? ViewModelLocator.CategoryListViewModel.CategoryList)?.FirstOrDefault(x => x.Id == item.CategoryId);
            if (category == null)
            {
                return false;
            }

            item.CategoryDescriptionUI = category.CategoryDescription;
            item.TimesheetDescription = category.CategoryDescription;
            item.TimesheetIsBillableUI = category.CategoryIsBillable;
            item.TimesheetIsExpenseUI = category.CategoryIsExpense;
            item.TimesheetIsJobUI = category.CategoryIsJob;
            item.TimesheetIncludesTaxUI = category.CategoryIncludesTax;
            item.TimesheetRateUI = category.CategoryRate;
            return true;
        }

        private void LoadImage()
        {
            if (!string.IsNullOrEmpty(item.TimesheetImage))
            {
                // The decoded bytes are captured, so each time the image control requests a stream
                // it gets a fresh MemoryStream over the same data.
                byte[] byteArray = Convert.FromBase64String(item.TimesheetImage);
                timesheetImage.Source = ImageSource.FromStream(() => new MemoryStream(byteArray));
                timesheetImage.IsVisible = true;
            }
            else if (!isImageLoaded && !string.IsNullOrEmpty(item.TimesheetImageId))
            {
                // stored image: fetch once, then show
                isImageLoaded = true;
                // The stored image is fetched off the UI thread; the flag is set before the task
                // starts, so repeated LoadImage calls do not fetch again.
                Task.Run(async () =>
                {
                    var image = await vm.RetrieveTimesheetImage(item.UserId, item.TimesheetImageId);
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Runs on the main thread and skips the result if nothing came back or the
                        // user has since taken, picked or cleared an image.
                        if (!string.IsNullOrEmpty(image) && !item.IsModifiedImage)
                        {
                            item.TimesheetImage = image;
                            // TimesheetImage is now set, so this call takes the first branch and
                            // shows the fetched image.
                            LoadImage();
                        }
                    });
                });
            }
            else
            {
                // No image and nothing left to fetch, so the view is emptied and hidden.
                timesheetImage.Source = null;
                timesheetImage.IsVisible = false;
            }
        }

        private void SetImage(string image)
        {
            // Null or empty input is ignored, so the current image stays.
            if (!string.IsNullOrEmpty(image))
            {
                item.TimesheetImage = image;
                item.IsModifiedImage = true;
                LoadImage();
            }
        }

        private void OnAutoGeneratingDataFormItem(object sender, AutoGeneratingDataFormItemEventArgs e)
        {
            if (e.DataFormItem == null)
            {
                return;
            }

            if (!itemLayouts.TryGetValue(e.DataFormItem.Name, out var itemAttributes))
            {
                // Cancelling hides every generated property that has no entry in itemLayouts.
                e.Cancel = true;
                return;
            }

            e.Cancel = false;
            CustomDataForm.SetAttributes(e.DataFormItem, itemAttributes);

            if (e.DataFormItem is DataFormTimeItem itemTime)
            {
                // Time editors use the 24-hour format, for example 17:05.
                itemTime.Format = "HH:mm";
            }

            if (e.DataFormItem.Name == "CategoryIdLookup")
            {
                // The category lookup shows the description and stores the Id.
                SetLookup(e.DataFormItem, "CategoryDescription", "Id");
            }
            else if (e.DataFormItem.Name == "TimesheetApprovalStatusLookup")
            {
                SetLookup(e.DataFormItem, "ApprovalStatusDescription", "ApprovalStatusIndex");
            }
        }

        private static void SetLookup(DataFormItem dataFormItem, string displayMemberPath, string valueMemberPath)
        {
            // Drop-down and picker editors name their value path property differently, so each
            // type is set on its own; any other editor type is left as is.
            if (dataFormItem is DataFormDropDownItem dropDown)
            {
                dropDown.DisplayMemberPath = displayMemberPath;
                dropDown.SelectedValuePath = valueMemberPath;
            }
            else if (dataFormItem is DataFormPickerItem picker)
            {
                picker.DisplayMemberPath = displayMemberPath;
                picker.ValueMemberPath = valueMemberPath;
            }
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Ignores changes while the handler is already running or while the view model is
            // busy.
            if (isValidating || vm.IsBusy)
            {
                return;
            }

            // Detaching the handler and setting the flag stops the writes below, from
            // ApplyCategory and CalculateTotals, from running this handler again; the finally
            // block restores both even if an update throws.
            UnsubscribeEvents();
            isValidating = true;

            try
            {
                // Any edit clears the previous error state; the next Save validates again.
                item.HasErrors = false;

                // Editors are refreshed only when a matching category was found and its defaults
                // were copied, so the form shows the new rate and flags.
                if (e.PropertyName == "CategoryIdLookup" && ApplyCategory())
                {
                    dataForm.UpdateEditor("TimesheetRateUI");
                    dataForm.UpdateEditor("TimesheetIsBillableUI");
                    dataForm.UpdateEditor("TimesheetIsExpenseUI");
                    dataForm.UpdateEditor("TimesheetIsJobUI");
                    dataForm.UpdateEditor("TimesheetIncludesTaxUI");
                }

                // A change to any of the four start or stop fields recomputes the worked hours and
                // refreshes the read-only Hours editor.
                if (e.PropertyName == "TimesheetStartDate" || e.PropertyName == "TimesheetStartTimeUI" ||
                    e.PropertyName == "TimesheetStopDate" || e.PropertyName == "TimesheetStopTimeUI")
                {
                    item.CalculateTotals();
                    dataForm.UpdateEditor("TimesheetWorkedHoursMinsDescription");
                }
            }
            finally
            {
                isValidating = false;
                SubscribeEvents();
            }
        }

        private void OnDataFormValidationCompleted(object sender, ValidationCompletedEventArgs e)
        {
            // HasErrors becomes true when at least one error is reported, and false when Errors is
            // null or empty.
            item.HasErrors = (e.Errors != null && e.Errors.Count > 0);
        }

        protected async void OnConfirmDelete()
        {
            // The popup is closed before the busy indicator is shown.
            await CustomPopupPage.HidePopup();
            ShowBusy("Please wait...");

            if (isActivity)
            {
                // only a running live track stops tracking
                bool isTracking = item.TimesheetIsLiveTrack && item.TimesheetStatus == (int)ActiveStatus.Started;
                // Example: a live-tracked activity with status Started gets lm so tracking stops;
                // a stopped or untracked one gets null.
                await vm.DeleteActiveTimesheet(item, isTracking ? lm : null);
            }
            else
            {
                await vm.DeleteTimesheet(item);
                // Clears the list's current timesheet so the deleted item is no longer selected.
                vm.CurrentTimesheet = null;
            }

            // The form is hidden after deletion so the deleted item can no longer be edited.
            timesheetGrid.IsVisible = false;
            ShowSlideUp("1 Item deleted", true, false, 0);
        }

        private async void OnRouteButtonClicked(object sender, EventArgs e)
        {
            if (!vm.IsBusy)
            {
                try
                {
                    // IsBusy stays set until OpenPage completes, so other commands on this page
                    // are ignored meanwhile.
                    vm.IsBusy = true;
                    await this.OpenPage(new TimesheetItemTrackPage(vm, item));
                }
                finally
                {
                    vm.IsBusy = false;
                }
            }
        }

        #endregion
    }
}
