/*
 * Lets the user edit export filter settings on a working copy of the export view model's system
 * settings, so nothing reaches the view model until Save or Apply. The constructor clones the
 * settings and binds the page to the clone. OnAppearing rebuilds the toolbar and attaches event
 * handlers, and OnDisappearing detaches them. A tri-state "include all" checkbox is kept in step
 * with twelve include checkboxes. Without a subscription, the period selector accepts only indexes
 * 5, 6 and 7. Save writes the clone back and persists it, Apply writes it back without calling
 * SaveSystemSettings, and both then pop the page.
 */
using Newtonsoft.Json;
using System;
using TimesheetExpress.ViewModels;
using TimesheetExpress.Models;
using Rg.Plugins.Popup.Extensions;
using Syncfusion.XForms.Buttons;
using System.Collections.Generic;
using TimesheetExpress.Extensions;
using Xamarin.Essentials;
using Command = Xamarin.Forms.Command;
using SelectionChangedEventArgs = Syncfusion.XForms.Buttons.SelectionChangedEventArgs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Runtime.CompilerServices;
using Environment = System.Environment;

namespace TimesheetExpress.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExportFilterPage : CustomToolbarContentPage
    {
        /// <summary>
        /// Shared view model from ViewModelLocator; its SystemSettings is replaced by the clone on
        /// Save or Apply.
        /// </summary>
        private ExportViewModel vm;
        /// <summary>
        /// Working copy bound to the page; the clone object itself, not a further copy, is handed
        /// to the view model.
        /// </summary>
        private SystemSettingItem SystemSettingsClone { get; set; }
        /// <summary>
        /// Last period index allowed for non-subscribers; starting at 6 means a disallowed stored
        /// index on first load falls back to 6.
        /// </summary>
        private int lastSegmentIndex = 6;
        private readonly CommonTypes commonTypes = new CommonTypes();

        public ExportFilterPage()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it uses the named controls, and before
            // SetIncludeAllState so the binding context is already the clone.
            InitializeViewModel();
            InitializeCommands();

            SetIncludeAllState();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Recomputed on every appearance, since the checkboxes may have changed while the page
            // was hidden.
            SetIncludeAllState();
            var toolbarItems = new List<ToolbarType>() { ToolbarType.mnuSave };

            if (!Global.HasSubscription)
                toolbarItems.Add(ToolbarType.mnuUpgrade);

            CreateToolbar(toolbarItems, true);
            // Handlers are attached only while the page is visible, so the programmatic includeAll
            // change in the constructor fires no handler.
            SubscribeEvents();
        }

        protected override void OnDisappearing()
        {
            UnsubscribeEvents();

            base.OnDisappearing();
        }

        #region Commands

        protected void InitializeCommands()
        {
            // Commands are created once; the null checks keep existing instances if this runs
            // again.
            if (SaveCommand == null)
                SaveCommand = new Command(async () =>
                {
                    // IsBusy ignores repeated taps while a save or navigation is still in
                    // progress.
                    if (vm.IsBusy == false)
                    {
                        vm.IsBusy = true;
                        // The clone replaces the view model's settings, is marked modified and
                        // persisted, and only then is the page popped.
                        vm.SystemSettings = SystemSettingsClone;
                        vm.SystemSettings.IsModified = true;
                        await vm.SaveSystemSettings(vm.SystemSettings);

                        await Navigation.PopAsync();

                        vm.IsBusy = false;
                    }
                });

            if (UpgradeCommand == null)
                UpgradeCommand = new Command(async () =>
                {
                    if (vm.IsBusy == false)
                    {
                        vm.IsBusy = true;
                        await ContentPageExtensions.OpenPage(this, new UserSubscriptionSelectPage(true, true));
                        vm.IsBusy = false;
                    }
                });
        }

        #endregion

        private void InitializeViewModel()
        {
            vm = ViewModelLocator.TimesheetListExportViewModel;

            // Edits go to the clone, so leaving with the back button leaves the view model's
            // settings unchanged.
            SystemSettingsClone = vm.SystemSettings.Clone();

            BindingContext = SystemSettingsClone;

            segmentControl.ItemsSource = commonTypes.FilterPeriodList;
            // Makes every filter period segment visible at once.
            segmentControl.VisibleSegmentsCount = commonTypes.FilterPeriodList.Count;

            // Called with userPressed false, so a disallowed stored index is reset silently,
            // without the upgrade slide-up.
            SetVisibleDays();
        }

        /// <summary>
        /// Derives includeAll from the twelve child boxes: all checked gives true, none checked
        /// gives false, any mix gives null (indeterminate). When includeAll itself was pressed, its
        /// value is kept, except that null becomes false, so a tap that cycles it into
        /// indeterminate lands on unchecked.
        /// </summary>
        private void SetIncludeAllState(bool includeAllPressed = false)
        {
            // Compared with == true and == false, so a child in the null state counts toward
            // neither match and yields an indeterminate includeAll.
            var hasMatch = includeApproved.IsChecked == true &&
                          includeBillable.IsChecked == true &&
                          includeBreaks.IsChecked == true &&
                          includeExpenses.IsChecked == true &&
                          includeImages.IsChecked == true &&
                          includeJobs.IsChecked == true &&
                          includeLiveTrack.IsChecked == true &&
                          includeNotes.IsChecked == true &&
                          includeOther.IsChecked == true &&
                          includePending.IsChecked == true &&
                          includeSubmitted.IsChecked == true &&
                          includeWorkedHours.IsChecked == true;

            var hasInverseMatch = includeApproved.IsChecked == false &&
                          includeBillable.IsChecked == false &&
                          includeBreaks.IsChecked == false &&
                          includeExpenses.IsChecked == false &&
                          includeImages.IsChecked == false &&
                          includeJobs.IsChecked == false &&
                          includeLiveTrack.IsChecked == false &&
                          includeNotes.IsChecked == false &&
                          includeOther.IsChecked == false &&
                          includePending.IsChecked == false &&
                          includeSubmitted.IsChecked == false &&
                          includeWorkedHours.IsChecked == false;

            if (!includeAllPressed)
            {
                if (hasMatch)
                    includeAll.IsChecked = true;
                else if (hasInverseMatch)
                    includeAll.IsChecked = false;
                else
                    includeAll.IsChecked = null;
            }
            else if (includeAll.IsChecked == null)
                includeAll.IsChecked = false;
        }

        /// <summary>
        /// For non-subscribers, an index other than 5, 6 or 7 is set back to lastSegmentIndex. For
        /// example, picking 2 after 6 resets the clone's index to 6 and, when the user pressed,
        /// shows the upgrade slide-up. Picking 7 is kept and remembered.
        /// </summary>
        private void SetVisibleDays(bool userPressed = false)
        {
            if (!Global.HasSubscription)
            {
                segmentControl.DisplayMode = SegmentDisplayMode.ImageWithText;
                if (SystemSettingsClone.FilterVisibleDaysIndex != 7 &&
                    SystemSettingsClone.FilterVisibleDaysIndex != 6 &&
                    SystemSettingsClone.FilterVisibleDaysIndex != 5)
                {
                    SystemSettingsClone.FilterVisibleDaysIndex = lastSegmentIndex;

                    if (userPressed == true)
                        ShowSlideUp("Upgrade to unlock" + Environment.NewLine + "more days", false, false, 0);
                }

                // Stores the accepted index as the fallback for the next disallowed pick.
                lastSegmentIndex = SystemSettingsClone.FilterVisibleDaysIndex;
            }
            else
            {
                // Subscribers see image-only segments, while non-subscribers see image with text.
                segmentControl.DisplayMode = SegmentDisplayMode.Image;
            }
        }

        private void SubscribeCheckboxEvents()
        {
            // Each pair removes before adding, so the repeated calls from OnAppearing and
            // OnStateChanged never attach a handler twice.
            includeAll.StateChanged -= OnStateChanged;
            includeAll.StateChanged += OnStateChanged;

            includeApproved.StateChanged -= OnStateChanged;
            includeApproved.StateChanged += OnStateChanged;

            includeBillable.StateChanged -= OnStateChanged;
            includeBillable.StateChanged += OnStateChanged;

            includeBreaks.StateChanged -= OnStateChanged;
            includeBreaks.StateChanged += OnStateChanged;

            includeExpenses.StateChanged -= OnStateChanged;
            includeExpenses.StateChanged += OnStateChanged;

            includeImages.StateChanged -= OnStateChanged;
            includeImages.StateChanged += OnStateChanged;

            includeJobs.StateChanged -= OnStateChanged;
            includeJobs.StateChanged += OnStateChanged;

            includeLiveTrack.StateChanged -= OnStateChanged;
            includeLiveTrack.StateChanged += OnStateChanged;

            includeNotes.StateChanged -= OnStateChanged;
            includeNotes.StateChanged += OnStateChanged;

            includeOther.StateChanged -= OnStateChanged;
            includeOther.StateChanged += OnStateChanged;

            includePending.StateChanged -= OnStateChanged;
            includePending.StateChanged += OnStateChanged;

            includeSubmitted.StateChanged -= OnStateChanged;
            includeSubmitted.StateChanged += OnStateChanged;

            includeWorkedHours.StateChanged -= OnStateChanged;
            includeWorkedHours.StateChanged += OnStateChanged;
        }

        private void SubscribeEvents()
        {
            SubscribeCheckboxEvents();
            SubscribeSegmentEvents();

            // Same remove-then-add pattern, so each appearance leaves exactly one Clicked handler.
            applyButton.Clicked -= OnButtonClicked;
            applyButton.Clicked += OnButtonClicked;
        }

        private void SubscribeSegmentEvents()
        {
            segmentControl.SelectionChanged -= OnSelectionChanged;
            segmentControl.SelectionChanged += OnSelectionChanged;
        }

        /// <summary>
        /// Mirrors SubscribeCheckboxEvents for all thirteen checkboxes, including includeAll.
        /// </summary>
        private void UnsubscribeCheckboxEvents()
        {
            includeAll.StateChanged -= OnStateChanged;
            includeApproved.StateChanged -= OnStateChanged;
            includeBillable.StateChanged -= OnStateChanged;
            includeBreaks.StateChanged -= OnStateChanged;
            includeExpenses.StateChanged -= OnStateChanged;
            includeImages.StateChanged -= OnStateChanged;
            includeJobs.StateChanged -= OnStateChanged;
            includeLiveTrack.StateChanged -= OnStateChanged;
            includeNotes.StateChanged -= OnStateChanged;
            includeOther.StateChanged -= OnStateChanged;
            includePending.StateChanged -= OnStateChanged;
            includeSubmitted.StateChanged -= OnStateChanged;
            includeWorkedHours.StateChanged -= OnStateChanged;
        }

        private void UnsubscribeEvents()
        {
            UnsubscribeCheckboxEvents();
            UnsubscribeSegmentEvents();

            applyButton.Clicked -= OnButtonClicked;
        }

        private void UnsubscribeSegmentEvents()
        {
            segmentControl.SelectionChanged -= OnSelectionChanged;
        }

        /// <summary>
        /// Same write-back as SaveCommand, but it does not call SaveSystemSettings and has no
        /// IsBusy guard.
        /// </summary>
        private async void OnButtonClicked(object sender, EventArgs e)
        {
            if (sender == applyButton)
            {
                vm.SystemSettings = SystemSettingsClone;
                vm.SystemSettings.IsModified = true;

                await Navigation.PopAsync();
            }
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Passes true so a rejected pick shows the upgrade prompt.
            SetVisibleDays(true);
        }

        private void OnStateChanged(object sender, StateChangedEventArgs e)
        {
            // Handlers are detached first so the IsChecked assignments below do not re-enter this
            // method. They are reattached at the end.
            UnsubscribeCheckboxEvents();

            if (sender == includeAll)
            {
                // An indeterminate (null) includeAll leaves the children as they are.
                if (e.IsChecked == true)
                {
                    includeAll.IsChecked = true;
                    includeApproved.IsChecked = true;
                    includeBillable.IsChecked = true;
                    includeBreaks.IsChecked = true;
                    includeExpenses.IsChecked = true;
                    includeImages.IsChecked = true;
                    includeJobs.IsChecked = true;
                    includeLiveTrack.IsChecked = true;
                    includeNotes.IsChecked = true;
                    includeOther.IsChecked = true;
                    includePending.IsChecked = true;
                    includeSubmitted.IsChecked = true;
                    includeWorkedHours.IsChecked = true;
                }
                else if (e.IsChecked == false)
                {
                    includeAll.IsChecked = false;
                    includeApproved.IsChecked = false;
                    includeBillable.IsChecked = false;
                    includeBreaks.IsChecked = false;
                    includeExpenses.IsChecked = false;
                    includeImages.IsChecked = false;
                    includeJobs.IsChecked = false;
                    includeLiveTrack.IsChecked = false;
                    includeNotes.IsChecked = false;
                    includeOther.IsChecked = false;
                    includePending.IsChecked = false;
                    includeSubmitted.IsChecked = false;
                    includeWorkedHours.IsChecked = false;
                }
            }

            // After a child box changes, includeAll is recomputed from all twelve. After
            // includeAll itself changes, only its null state is corrected.
            SetIncludeAllState(sender == includeAll);

            SubscribeCheckboxEvents();
        }
    }
}
