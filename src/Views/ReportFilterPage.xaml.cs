/*
 * Lets the user edit report filter settings on a copy of the view model's system settings: twelve
 * category checkboxes with a tri-state "include all" master checkbox, plus a segment control that
 * picks the visible-days period. Every edit goes to a clone that is bound as the page's
 * BindingContext. The apply button hands the clone back to the view model and closes the page, and
 * the save command does the same but also persists it. Event handlers are attached in OnAppearing
 * and detached in OnDisappearing, and the subscribe methods remove a handler before adding it so
 * repeated calls never attach it twice.
 */
using System;
using System.Collections.Generic;
using TimesheetExpress.Models;
using TimesheetExpress.Extensions;
using TimesheetExpress.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.XForms.Buttons;

namespace TimesheetExpress.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReportFilterPage : CustomToolbarContentPage
    {
        /// <summary>
        /// Shared view model from ViewModelLocator; its SystemSettings is replaced by the clone
        /// only on save or apply.
        /// </summary>
        private TimesheetListViewModel vm;
        /// <summary>
        /// Working copy of the settings that the controls edit, so leaving the page without save or
        /// apply leaves the view model's settings untouched.
        /// </summary>
        private SystemSettingItem SystemSettingsClone { get; set; }
        /// <summary>
        /// Last segment index accepted for a user without a subscription, used to revert a
        /// disallowed pick; starts at 6, one of the allowed indices.
        /// </summary>
        private int lastSegmentIndex = 6;
        /// <summary>
        /// Supplies FilterPeriodList, the items of the segment control.
        /// </summary>
        private readonly CommonTypes commonTypes = new CommonTypes();

        /// <summary>
        /// InitializeComponent must run first because the later steps read the named controls; the
        /// master state is derived after the clone is bound.
        /// </summary>
        public ReportFilterPage()
        {
            InitializeComponent();

            InitializeViewModel();
            InitializeCommands();

            SetIncludeAllState();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            //setting SetIncludeAllState again here so it doesnt have to be called several times to get gui updated
            SetIncludeAllState();

            // Save is always offered; upgrade is added only when there is no subscription.
            var toolbarTypes = new List<ToolbarType>{ ToolbarType.mnuSave };
            if (!Global.HasSubscription)
            {
                toolbarTypes.Add(ToolbarType.mnuUpgrade);
            }
            CreateToolbar(toolbarTypes, true);

            // Handlers are active only while the page is visible, matching the unsubscribe in
            // OnDisappearing.
            this.SubscribeEvents();
        }

        protected override void OnDisappearing()
        {
            this.UnsubscribeEvents();

            base.OnDisappearing();
        }

        /// <summary>
        /// The null checks make sure each command is created once even if this is called again.
        /// </summary>
        protected void InitializeCommands()
        {
            if (this.SaveCommand == null)
            {
                this.SaveCommand = new Command(async () =>
                {
                    // The IsBusy guard ignores repeated taps while a save or navigation is still
                    // running.
                    if (!this.vm.IsBusy)
                    {
                        this.vm.IsBusy = true;

                        // The clone object itself becomes the view model's settings; it is flagged
                        // as modified and then persisted before the page is popped.
                        this.vm.SystemSettings = SystemSettingsClone;
                        this.vm.SystemSettings.IsModified = true;

                        await this.vm.SaveSystemSettings(this.vm.SystemSettings);
                        await Navigation.PopAsync();

                        this.vm.IsBusy = false;
                    }
                });
            }

            if (this.UpgradeCommand == null)
            {
                this.UpgradeCommand = new Command(async () =>
                {
                    if (!this.vm.IsBusy)
                    {
                        this.vm.IsBusy = true;

                        // Opens the subscription selection page while the view model is marked
                        // busy.
                        await this.OpenPage(new UserSubscriptionSelectPage(true, true));

                        this.vm.IsBusy = false;
                    }
                });
            }
        }

        private void InitializeViewModel()
        {
            this.vm = ViewModelLocator.TimesheetListViewModel;

            // The view model's settings are cloned so edits here stay local until they are
            // applied.
            this.SystemSettingsClone = this.vm.SystemSettings.Clone<SystemSettingItem>();
            BindingContext = SystemSettingsClone;

            segmentControl.ItemsSource = commonTypes.FilterPeriodList;
            // Setting the visible count to the list size shows every period segment at once.
            segmentControl.VisibleSegmentsCount = commonTypes.FilterPeriodList.Count;

            // Coerces a stored period that a user without a subscription may not use, without
            // showing a message.
            SetVisibleDays();
        }

        /// <summary>
        /// Derives the master checkbox from the twelve category checkboxes: all on gives true, all
        /// off gives false, and a mix (for example three on) gives null, the indeterminate state.
        /// When the master itself was pressed, only an indeterminate result is forced to false.
        /// </summary>
        private void SetIncludeAllState(bool includeAllPressed = false)
        {
            var allOn = includeApproved.IsChecked.Value && includeBillable.IsChecked.Value && includeBreaks.IsChecked.Value
                && includeExpenses.IsChecked.Value && includeImages.IsChecked.Value && includeJobs.IsChecked.Value && includeLiveTrack.IsChecked.Value
                && includeNotes.IsChecked.Value && includeOther.IsChecked.Value && includePending.IsChecked.Value && includeSubmitted.IsChecked.Value
                && includeWorkedHours.IsChecked.Value;

            var allOff = !includeApproved.IsChecked.Value && !includeBillable.IsChecked.Value && !includeBreaks.IsChecked.Value
                && !includeExpenses.IsChecked.Value && !includeImages.IsChecked.Value && !includeJobs.IsChecked.Value && !includeLiveTrack.IsChecked.Value
                && !includeNotes.IsChecked.Value && !includeOther.IsChecked.Value && !includePending.IsChecked.Value && !includeSubmitted.IsChecked.Value
                && !includeWorkedHours.IsChecked.Value;

            if (!includeAllPressed)
            {
                if (allOn)
                {
                    includeAll.IsChecked = true;
                }
                else if (allOff)
                {
                    includeAll.IsChecked = false;
                }
                else
                {
                    includeAll.IsChecked = null;
                }
            }
            else
            {
                if (!includeAll.IsChecked.HasValue)
                {
                    includeAll.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Without a subscription only period indices 5, 6 and 7 are allowed. Any other index on
        /// the clone is reset to lastSegmentIndex, and a slide-up prompt is shown if the user made
        /// the pick. For example, with 6 stored and a pick of 2, the index goes back to 6 and the
        /// prompt appears. With a subscription, any index is kept and segments show text only.
        /// </summary>
        private void SetVisibleDays(bool userPressed = false)
        {
            if (!Global.HasSubscription)
            {
                segmentControl.DisplayMode = SegmentDisplayMode.ImageWithText;

                if (SystemSettingsClone.FilterVisibleDaysIndex != 7 && SystemSettingsClone.FilterVisibleDaysIndex != 6 && SystemSettingsClone.FilterVisibleDaysIndex != 5)
                {
                    SystemSettingsClone.FilterVisibleDaysIndex = this.lastSegmentIndex;

                    if(userPressed)
                    {
                        ShowSlideUp("Upgrade to unlock" + System.Environment.NewLine + "more days", false, false, 0);
                    }
                }

                // Remembers the now-allowed index for the next revert.
                this.lastSegmentIndex = SystemSettingsClone.FilterVisibleDaysIndex;
            }
            else
            {
                segmentControl.DisplayMode = SegmentDisplayMode.Text;
            }

        }

        #region Unsubscribe and Subscribe events

        /// <summary>
        /// Removing before adding keeps exactly one handler per checkbox, which matters because
        /// this runs on every appearance and after every checkbox change.
        /// </summary>
        private void SubscribeCheckboxEvents()
        {
            includeAll.StateChanged -= this.OnStateChanged;
            includeAll.StateChanged += this.OnStateChanged;
            includeApproved.StateChanged -= this.OnStateChanged;
            includeApproved.StateChanged += this.OnStateChanged;
            includeBillable.StateChanged -= this.OnStateChanged;
            includeBillable.StateChanged += this.OnStateChanged;
            includeBreaks.StateChanged -= this.OnStateChanged;
            includeBreaks.StateChanged += this.OnStateChanged;
            includeExpenses.StateChanged -= this.OnStateChanged;
            includeExpenses.StateChanged += this.OnStateChanged;
            includeImages.StateChanged -= this.OnStateChanged;
            includeImages.StateChanged += this.OnStateChanged;
            includeJobs.StateChanged -= this.OnStateChanged;
            includeJobs.StateChanged += this.OnStateChanged;
            includeLiveTrack.StateChanged -= this.OnStateChanged;
            includeLiveTrack.StateChanged += this.OnStateChanged;
            includeNotes.StateChanged -= this.OnStateChanged;
            includeNotes.StateChanged += this.OnStateChanged;
            includeOther.StateChanged -= this.OnStateChanged;
            includeOther.StateChanged += this.OnStateChanged;
            includePending.StateChanged -= this.OnStateChanged;
            includePending.StateChanged += this.OnStateChanged;
            includeSubmitted.StateChanged -= this.OnStateChanged;
            includeSubmitted.StateChanged += this.OnStateChanged;
            includeWorkedHours.StateChanged -= this.OnStateChanged;
            includeWorkedHours.StateChanged += this.OnStateChanged;
        }

        /// <summary>
        /// Attaches the checkbox, segment and apply button handlers together.
        /// </summary>
        private void SubscribeEvents()
        {
            this.SubscribeCheckboxEvents();
            this.SubscribeSegmentEvents();
            applyButton.Clicked -= OnButtonClicked;
            applyButton.Clicked += OnButtonClicked;
        }

        private void SubscribeSegmentEvents()
        {
            segmentControl.SelectionChanged -= OnSelectionChanged;
            segmentControl.SelectionChanged += OnSelectionChanged;
        }

        /// <summary>
        /// Detaches the handler from all thirteen checkboxes, including the master.
        /// </summary>
        private void UnsubscribeCheckboxEvents()
        {
            includeAll.StateChanged -= this.OnStateChanged;
            includeApproved.StateChanged -= this.OnStateChanged;
            includeBillable.StateChanged -= this.OnStateChanged;
            includeBreaks.StateChanged -= this.OnStateChanged;
            includeExpenses.StateChanged -= this.OnStateChanged;
            includeImages.StateChanged -= this.OnStateChanged;
            includeJobs.StateChanged -= this.OnStateChanged;
            includeLiveTrack.StateChanged -= this.OnStateChanged;
            includeNotes.StateChanged -= this.OnStateChanged;
            includeOther.StateChanged -= this.OnStateChanged;
            includePending.StateChanged -= this.OnStateChanged;
            includeSubmitted.StateChanged -= this.OnStateChanged;
            includeWorkedHours.StateChanged -= this.OnStateChanged;
        }

        /// <summary>
        /// Mirror of SubscribeEvents, called when the page disappears.
        /// </summary>
        private void UnsubscribeEvents()
        {
            this.UnsubscribeCheckboxEvents();
            this.UnsubscribeSegmentEvents();
            applyButton.Clicked -= OnButtonClicked;
        }

        /// <summary>
        /// Detaches the period selection handler.
        /// </summary>
        private void UnsubscribeSegmentEvents()
        {
            segmentControl.SelectionChanged -= OnSelectionChanged;
        }

        #endregion

        #region Event methods

        /// <summary>
        /// Applies the clone to the view model and marks it modified like the save command, but
        /// without calling SaveSystemSettings or using the busy guard.
        /// </summary>
        private async void OnButtonClicked(object sender, EventArgs e)
        {
            if (sender == applyButton)
            {
                this.vm.SystemSettings = SystemSettingsClone;
                this.vm.SystemSettings.IsModified = true;
                await Navigation.PopAsync();
            }
        }

        /// <summary>
        /// Every selection change is checked as user-initiated, so a disallowed pick shows the
        /// upgrade prompt.
        /// </summary>
        private void OnSelectionChanged(object sender, Syncfusion.XForms.Buttons.SelectionChangedEventArgs e)
        {
            SetVisibleDays(true);
        }

        /// <summary>
        /// Checkbox handlers are detached first so the programmatic IsChecked assignments below do
        /// not re-enter this method; they are reattached at the end.
        /// </summary>
        private void OnStateChanged(object sender, StateChangedEventArgs e)
        {
            UnsubscribeCheckboxEvents();

            if (sender == includeAll)
            {
                // A checked master sets all twelve categories on, and an unchecked master sets
                // them all off; a null master changes no category.
                if (e.IsChecked.HasValue && e.IsChecked.Value)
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
                else if (e.IsChecked.HasValue && !e.IsChecked.Value)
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

            // Recomputes the master after any change, for example unchecking Notes while all were
            // on turns the master indeterminate.
            SetIncludeAllState(sender == includeAll);

            SubscribeCheckboxEvents();
        }

        #endregion Event methods
    }
}
