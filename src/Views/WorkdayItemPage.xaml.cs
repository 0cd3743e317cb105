/*
 * Edits the single workday held as the shared view model's CurrentItem through a Syncfusion data
 * form, then saves or deletes it. The constructor sets up the view model, then the form, then the
 * commands, and the form setup reads vm.CurrentItem, so that order must hold. Only fields named in
 * itemLayouts appear on the form. Item property changes recompute totals, sync the lookups and
 * gate reminders on subscription. They also set the isChanged and isEnableStateChanged flags,
 * which the save command reads to decide whether to reset reminders and whether to stay on the
 * page or go back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TimesheetExpress.Extensions;
using TimesheetExpress.Models;
using static TimesheetExpress.Models.CommonTypes;
using TimesheetExpress.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Device = Xamarin.Forms.Device;

namespace TimesheetExpress.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WorkdayItemPage : CustomToolbarContentPage
    {
        #region Private Variables

        /// <summary>
        /// Comes from ViewModelLocator, so CurrentItem must already be set before this page is
        /// built.
        /// </summary>
        private WorkdayListViewModel vm;
        /// <summary>
        /// Guards OnPropertyChanged against handling the item writes it makes itself.
        /// </summary>
        private bool isValidating = false;
        /// <summary>
        /// Set on any handled edit and cleared nowhere here, so it stays true for the page's
        /// lifetime once the user edits. Save resets reminders only when it is true.
        /// </summary>
        private bool isChanged = false;
        /// <summary>
        /// Set when a subscriber toggles the reminder. After saving, the page then stays open and
        /// shows a toast instead of going back.
        /// </summary>
        private bool isEnableStateChanged = false;

        /// <summary>
        /// Keyed by item property name; any generated form item without an entry here is cancelled,
        /// so a new field needs a key added.
        /// </summary>
        private Dictionary<string, ItemAttributes> itemLayouts;
        private List<DayOfWeekItem> userDaysOfWeek;

        #endregion

        #region Constructor, Lifecycle and Commands

        /// <summary>
        /// InitializeViewModel must run first, because InitializeDataForm binds to vm.CurrentItem
        /// and the commands use vm.
        /// </summary>
        public WorkdayItemPage()
        {
            InitializeComponent();
            InitializeViewModel();
            InitializeDataForm();
            InitializeCommands();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            HideBusy();

            //Setup Toolbar (& Optional Upgrade for trial)
            var tools = new List<ToolbarType>() { ToolbarType.mnuSave };
            // Save always appears, Upgrade only without a subscription, and Delete last.
            if (!Global.HasSubscription) { tools.Add(ToolbarType.mnuUpgrade); }
            tools.Add(ToolbarType.mnuDelete);

            var list = CreateToolbar(tools, false);

            mnuSave.Order = ToolbarItemOrder.Primary;

            if (!Global.HasSubscription)
            {
                mnuUpgrade.Order = ToolbarItemOrder.Primary;
                // With Upgrade shown, Delete drops to the secondary menu so only Save and Upgrade
                // sit in the primary bar.
                mnuDelete.Order = ToolbarItemOrder.Secondary;
            }
            else
            {
                mnuDelete.Order = ToolbarItemOrder.Primary;
            }

            RefreshToolbar(list);
            // Paired with the unsubscribe in OnDisappearing, so item changes made while another
            // page covers this one are not handled here.
            SubscribeEvents();
        }

        protected override void OnDisappearing()
        {
            UnsubscribeEvents();
            base.OnDisappearing();
        }

        /// <summary>
        /// Each command is built only while still null, so a repeat call keeps the existing
        /// instances.
        /// </summary>
        protected void InitializeCommands()
        {
            if (SaveCommand == null)
            {
                SaveCommand = new Command(async () =>
                {
                    // The busy flag blocks double taps, and it also makes OnPropertyChanged ignore
                    // the item writes made during save.
                    if (!vm.IsBusy)
                    {
                        try
                        {
                            vm.IsBusy = true;

                            // Validation is switched on only around Validate. ValidationCompleted
                            // then sets HasErrors, which the next check reads.
                            if (vm.CurrentItem != null) { vm.CurrentItem.IsAllowValidation = true; }
                            dataForm.Validate();
                            if (vm.CurrentItem != null) { vm.CurrentItem.IsAllowValidation = false; }

                            if (!vm.CurrentItem.HasErrors)
                            {
                                vm.CurrentItem.IsModified = true;
                                vm.CurrentItem.SetSelected(true);

                                // Saves with the item flagged modified and selected before
                                // reminders are considered.
                                await vm.SaveWorkday(vm.CurrentItem, true);

                                //Set workday reminder
                                var resp = isChanged;
                                // Reminders are recomputed only if the user edited something. For
                                // example, if only the start time changed, SetReminders runs and,
                                // with isEnableStateChanged false, the page goes back.
                                if (resp) { resp = await vm.SetReminders(); }
                                if (resp)//Display Notifications...
                                {
                                    // A reminder toggle keeps the page open with a set or cleared
                                    // toast; any other outcome returns to the previous page.
                                    if (isEnableStateChanged)
                                    {
                                        if (vm.CurrentItem.ShiftReminderEnabled)
                                        { ShowSlideUp("Reminder set", true, false, 0); }
                                        else
                                        { ShowSlideUp("Reminder cleared", true, false, 0); }
                                    }
                                    else
                                    { await this.Navigation.PopAsync(); }
                                }
                                else
                                {
                                    await this.Navigation.PopAsync();
                                }
                            }
                        }
                        finally
                        {
                            vm.IsBusy = false;
                        }
                    }
                });
            }

            if (DeleteCommand == null)
            {
                // Acts only on an item with a non-empty Id. ConfirmAndExecute is not awaited, so
                // IsBusy is released as soon as the popup is started.
                DeleteCommand = new Command(() =>
                {
                    if (!vm.IsBusy)
                    {
                        try
                        {
                            vm.IsBusy = true;

                            if (vm.CurrentItem != null && !String.IsNullOrEmpty(vm.CurrentItem.Id))
                            {
                                ConfirmAndExecute(UserAction.Deleting);
                            }
                        }
                        finally
                        {
                            vm.IsBusy = false;
                        }
                    }
                });
            }

            if (UpgradeCommand == null)
            {
                UpgradeCommand = new Command(async () =>
                {
                    if (!vm.IsBusy)
                    {
                        try
                        {
                            vm.IsBusy = true;

                            // Opens the subscription page; the busy flag covers only the
                            // navigation call.
                            await this.OpenPage(new UserSubscriptionSelectPage(true, true));
                        }
                        finally
                        {
                            vm.IsBusy = false;
                        }
                    }
                });
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Only Deleting produces a popup. Any other action leaves hasConfirmation false and does
        /// nothing. AcceptCommand is assigned to OnConfirmDelete before the popup is built from
        /// this page.
        /// </summary>
        protected async void ConfirmAndExecute(UserAction userAction)
        {
            bool hasConfirmation = false;
            string headerText = "Confirm Action";
            string confirmationMessage = "Are you sure you wish proceed?";

            if (userAction == UserAction.Deleting)
            {
                headerText = "Confirm Deletion";
                confirmationMessage = "Are you sure you wish to delete this work day?";
                AcceptCommand = new Command(OnConfirmDelete);
                hasConfirmation = true;
            }

            // Confirmation Popup Here...
            if (hasConfirmation == true)
            {
                ViewPopups.ConfirmationPopup confirmationPopup = new ViewPopups.ConfirmationPopup(this);

                await System.Threading.Tasks.Task.Delay(50); //Requires delay to avoid display issues NotifBar (clears) v/s  MoveOutofView + ShowTimedPopADU
                CustomPopupPage.Show(confirmationPopup, headerText, confirmationMessage);
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Order sets each field's position in the two-column layout. HoursMinsDescription is
        /// read-only because CalculateTotals fills it.
        /// </summary>
        private void InitializeDataForm()
        {
            itemLayouts = new Dictionary<string, ItemAttributes>() {
                { "WeekIndexLookup", new ItemAttributes(){Label = "Week", Hint = "Select Week", Order = 1} },
                { "DayOfWeekIndexLookup", new ItemAttributes(){Label = "Day", Hint = "Select Day of Week", Order = 2} },
                { "HoursMinsDescription", new ItemAttributes(){Label = "Hours", Hint = "", Order = 3, ReadOnly = true} },
                { "StartTimeUI", new ItemAttributes(){Label = "Start Time", Hint = "Enter Start Time", Order = 4} },
                { "StopTimeUI", new ItemAttributes(){Label = "Stop Time", Hint = "Enter Stop Time", Order = 5} },
                { "BreakStartTimeUI", new ItemAttributes(){Label = "Break Start", Hint = "Enter Start Time", Order = 6} },
                { "BreakStopTimeUI", new ItemAttributes(){Label = "Break Stop", Hint = "Enter Stop Time", Order = 7} },
                { "ShiftReminderEnabledUI", new ItemAttributes(){Label = "Reminder", Hint = "", Order = 8} },
            };

            //Setup Source Provider
            dataForm.SourceProvider = new SourceProviderExt();

            //Initialize DataForm
            CustomDataForm.Initialize(this.dataForm, vm.CurrentItem);

            //Lets Code The DataForm
            dataForm.ColumnCount = 2;

            // Removing before adding keeps a repeated initialisation from attaching the handler
            // twice.
            dataForm.AutoGeneratingDataFormItem -= OnAutoGeneratingDataFormItem;
            dataForm.AutoGeneratingDataFormItem += OnAutoGeneratingDataFormItem;

            dataForm.ValidationCompleted -= OnDataFormValidationCompleted;
            dataForm.ValidationCompleted += OnDataFormValidationCompleted;
        }

        private void InitializeViewModel()
        {
            vm = ViewModels.ViewModelLocator.WorkdayListViewModel;

            //Set Hours & Mins
            if (vm.CurrentItem != null)
            {
                // Totals are computed up front so the hours field is filled on first display.
                // Validation stays off until save turns it on.
                vm.CurrentItem.CalculateTotals();
                vm.CurrentItem.IsAllowValidation = false;
            }

            //Filter DaysOfWeek 
            userDaysOfWeek = vm.CommonTypes.WeekDays.ToUserDaysOfWeek();

            // Marks on the shared view model that an item is being edited.
            vm.IsEditingItem = true;
        }

        private void SubscribeEvents()
        {
            //Item Change Events
            vm.CurrentItem.PropertyChanged -= OnPropertyChanged;
            // The handler is removed before it is added, so repeated appearances attach it only
            // once. CurrentItem is dereferenced without a null check.
            vm.CurrentItem.PropertyChanged += OnPropertyChanged;
        }

        private void UnsubscribeEvents()
        {
            vm.CurrentItem.PropertyChanged -= OnPropertyChanged;
        }

        /// <summary>
        /// Runs once per generated field. It cancels fields not in itemLayouts, applies the stored
        /// attributes, and gives the four time pickers a 24-hour format.
        /// </summary>
        private void OnAutoGeneratingDataFormItem(object sender, Syncfusion.XForms.DataForm.AutoGeneratingDataFormItemEventArgs e)
        {
            if (e.DataFormItem != null)
            {
                ItemAttributes itemAttributes = new ItemAttributes();
                // TryGetValue replaces the instance created above with the stored one.
                if (itemLayouts.TryGetValue(e.DataFormItem.Name, out itemAttributes) == true)
                {
                    e.Cancel = false;
                    CustomDataForm.SetAttributes(e.DataFormItem, itemAttributes);
                }
                else
                {
                    e.Cancel = true;
                    return;
                }

                //TimePicker (4 clocks)
                if (e.DataFormItem.Name == "StartTimeUI" || e.DataFormItem.Name == "StopTimeUI" || e.DataFormItem.Name == "BreakStartTimeUI" || 
                    e.DataFormItem.Name == "BreakStopTimeUI")
                {
                    var itemTime = e.DataFormItem as Syncfusion.XForms.DataForm.DataFormTimeItem;
                    if (itemTime != null)
                    {
                        itemTime.Format = "HH:mm";
                    }
                }
                
                //Picker
                if (e.DataFormItem.Name == "DayOfWeekIndexLookup")
                {
                    // On UWP the lookups are cast as drop-down items using SelectedValuePath;
                    // elsewhere they are cast as picker items using ValueMemberPath. Each cast
                    // relies on the form generating that item type on that platform.
                    if (Device.RuntimePlatform == Device.UWP)
                    {
                        (e.DataFormItem as Syncfusion.XForms.DataForm.DataFormDropDownItem).DisplayMemberPath = "DayOfWeekDescription";
                        (e.DataFormItem as Syncfusion.XForms.DataForm.DataFormDropDownItem).SelectedValuePath = "DayOfWeekIndex";
                    }
                    else
                    {
                        (e.DataFormItem as Syncfusion.XForms.DataForm.DataFormPickerItem).DisplayMemberPath = "DayOfWeekDescription";
                        (e.DataFormItem as Syncfusion.XForms.DataForm.DataFormPickerItem).ValueMemberPath = "DayOfWeekIndex";
                    }
                }
                if (e.DataFormItem.Name == "WeekIndexLookup")
                {
                    if (Device.RuntimePlatform == Device.UWP)
                    {
                        (e.DataFormItem as Syncfusion.XForms.DataForm.DataFormDropDownItem).DisplayMemberPath = "WeekDescription";
                        (e.DataFormItem as Syncfusion.XForms.DataForm.DataFormDropDownItem).SelectedValuePath = "WeekIndex";
                    }
                    else
                    {
                        (e.DataFormItem as Syncfusion.XForms.DataForm.DataFormPickerItem).DisplayMemberPath = "WeekDescription";
                        (e.DataFormItem as Syncfusion.XForms.DataForm.DataFormPickerItem).ValueMemberPath = "WeekIndex";
                    }
                }
            }
        }

        /// <summary>
        /// Closes the confirmation popup, deletes the item, and recomputes reminders for the
        /// remaining workdays. It then hides the form and flags the deletion instead of navigating
        /// away.
        /// </summary>
        protected async void OnConfirmDelete()
        {
            ShowBusy("Please wait...");
            await CustomPopupPage.HidePopup();

            await vm.DeleteWorkday(vm.CurrentItem);
            await vm.SetReminders();

            this.dataForm.IsVisible = false;
            vm.IsDeletingItem = true;
            ShowSlideUp("1 Item deleted", true, false, 0);
        }

        /// <summary>
        /// Edits made while the view model is busy are ignored. Otherwise the handler unsubscribes
        /// and sets isValidating for its whole run, so its own writes to the item do not re-enter
        /// it.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!isValidating && !vm.IsBusy)
            {
                UnsubscribeEvents();
                isValidating = true;
                isChanged = true;

                if (vm.CurrentItem != null)
                {
                    // Errors are cleared on every edit; the next Validate during save sets them
                    // again.
                    vm.CurrentItem.HasErrors = false;

                    // Update Hours & Mins
                    if (e.PropertyName == "StartTimeUI" || e.PropertyName == "StopTimeUI" || e.PropertyName == "BreakStartTimeUI" || e.PropertyName == "BreakStopTimeUI")
                    {
                        // Every time editor is refreshed along with the hours text so that all of
                        // them show the item's values after CalculateTotals. Save is then enabled
                        // from HasErrors.
                        vm.CurrentItem.CalculateTotals();

                        dataForm.UpdateEditor("HoursMinsDescription");
                        dataForm.UpdateEditor("StartTimeUI");
                        dataForm.UpdateEditor("StopTimeUI");
                        dataForm.UpdateEditor("BreakStartTimeUI");
                        dataForm.UpdateEditor("BreakStopTimeUI");

                        mnuSave.IsEnabled = !vm.CurrentItem.HasErrors;
                    }

                    // Update Day Description
                    if (e.PropertyName == "DayOfWeekIndexLookup" && vm.CurrentItem != null && userDaysOfWeek != null)
                    {
                        // Copies the matching description from the user's days; if the index is
                        // not among them, the description is left unchanged.
                        var selected = userDaysOfWeek.Where(x => x.DayOfWeekIndex == vm.CurrentItem.DayOfWeekIndex).FirstOrDefault();
                        if (selected != null) { vm.CurrentItem.DayOfWeekDescription = selected.DayOfWeekDescription; }
                    }
                    if (e.PropertyName == "WeekIndexLookup" && vm.CurrentItem != null && vm.CommonTypes.WeekList != null)
                    {
                        // WeekIndex is used as a position in WeekList and replaced by that entry's
                        // WeekIndex, so it must lie within the list's bounds.
                        vm.CurrentItem.WeekIndex = vm.CommonTypes.WeekList[vm.CurrentItem.WeekIndex].WeekIndex;
                    }

                    //Reminders
                    if (e.PropertyName.Equals("ShiftReminderEnabledUI"))
                    {
                        // Without a subscription the toggle is reverted and its editor refreshed.
                        // This runs while unsubscribed, so the revert does not trigger the handler
                        // again.
                        if (!Global.HasSubscription)
                        {
                            vm.CurrentItem.ShiftReminderEnabled = false;
                            dataForm.UpdateEditor("ShiftReminderEnabledUI");
                            ShowSlideUp("Upgrade to unlock" + Environment.NewLine + "reminders", false, false, 0);
                        }
                        else
                        {
                            isEnableStateChanged = true;
                        }
                    }
                }

                isValidating = false;
                SubscribeEvents();
            }
        }

        private void OnDataFormValidationCompleted(object sender, Syncfusion.XForms.DataForm.ValidationCompletedEventArgs e)
        {
            if (vm.CurrentItem != null)
            {
                // A null or empty error collection leaves HasErrors false, which lets save
                // proceed.
                vm.CurrentItem.HasErrors = (e.Errors != null && e.Errors.Count > 0);
            }
        }

        #endregion
    }
}
