/*
 * Edits the single system settings item in a data form limited to four fields: period start date,
 * the week start day derived from it, period length and distance unit. The view model comes from
 * `ViewModelLocator`. If it has no current item yet, data is retrieved on a background task and
 * the form is bound back on the main thread. A `PropertyChanged` handler keeps the derived fields
 * in step with user edits. Save persists the item, recalculates working days in the workday list
 * view model, and closes the page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Syncfusion.XForms.DataForm;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;
using TimesheetExpress.Models;
using TimesheetExpress.ViewModels;

namespace TimesheetExpress.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SystemSettingItemPage : CustomToolbarContentPage
    {
        #region Fields

        /// <summary>
        /// Re-entry guard for `OnPropertyChanged`. The handler sets other properties on the same
        /// item; while it is running, nested change notifications return without doing any work.
        /// </summary>
        private bool isValidating;

        private SystemSettingItemViewModel vm;

        /// <summary>
        /// Maps a data form property name to its label, hint and order. Any generated field whose
        /// name is not a key here is hidden.
        /// </summary>
        private Dictionary<string, ItemAttributes> itemLayouts;

        #endregion

        #region Constructors

        /// <summary>
        /// `InitializeDataForm` must run before `InitializeViewModel`. When the current item
        /// already exists, `DoOnLoaded` binds the form synchronously, and the generation handler
        /// needs `itemLayouts` to be ready.
        /// </summary>
        public SystemSettingItemPage()
        {
            InitializeComponent();
            InitializeDataForm();
            InitializeViewModel();
            InitializeCommands();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Recalculates the displayed week start day on each appearance. It does nothing if the
        /// item or the week day list is not loaded yet.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            CreateToolbar(new List<ToolbarType> { ToolbarType.mnuSave }, true);
            ShowStartDayOfWeek();
        }

        protected override void OnDisappearing()
        {
            UnsubscribeEvents();
            base.OnDisappearing();
        }

        /// <summary>
        /// Needs `vm.CurrentItem` to be non-null, because `SubscribeEvents` attaches to it
        /// directly. Both call paths run only after the item has been loaded.
        /// </summary>
        private void DoOnLoaded()
        {
            var version = 
                DependencyService.Get<Interfaces.IAppVersion>().GetVersion();
            // Show text
            copyrightLabel.Text = Utils.GetCopyrightText();
            versionLabel.Text = "Timesheet Express v" + version;
            // Force binding
            dataForm.Initialize(vm.CurrentItem);
            HideBusy();
            // Other events
            SubscribeEvents();
        }

        /// <summary>
        /// Marks the item modified and selected, saves it, recalculates the working days of the
        /// week and pops the page. If any step throws, the `finally` still hides the busy overlay
        /// and releases `IsBusy`, and the page stays open.
        /// </summary>
        protected void InitializeCommands()
        {
            if (SaveCommand == null)
            {
                SaveCommand =
                    new Command(async () =>
                    {
                        if (!vm.IsBusy)
                        {
                            vm.IsBusy = true;
                            ShowBusy("Please wait...");
                            try
                            {
                                // Save
                                dataForm.Validate();
                                vm.CurrentItem.IsModified = true;
                                vm.CurrentItem.SetSelected(true);
                                await vm.SaveSystemSettingItem(vm.CurrentItem);
                                // Update workday calc
                                await TimesheetExpress.ViewModels
                                    .ViewModelLocator
                                    .WorkdayListViewModel.UpdateWorkingDaysOfWeek().ConfigureAwait(true);
                                // Go back
                                await Navigation.PopAsync();
                            }
                            finally
                            {
                                HideBusy();
                                vm.IsBusy = false;
                            }
                        }
                    });
            }
        }

        private void InitializeDataForm()
        {
            // Initialize
            dataForm.ColumnCount = 9;
            // The `Order` values 1–4 fix the field sequence. Day Of Week is read-only because it
            // is computed from the start date.
            itemLayouts = new Dictionary<string, ItemAttributes>
            {
                // Item name, Label, Hint, Order
                { "PeriodStartDate", new ItemAttributes { Label="System Start Date",
                    Hint="Select System Start Date", Order=1}},
                { "PeriodStartDayOfWeekDescriptionUI", new ItemAttributes { Label="Day Of Week",
                    Hint="Select Week Start Day", Order=2, ReadOnly=true}},
                { "WeeksInPeriodIndexLookup", new ItemAttributes { Label="Period Length",
                    Hint="Select Weeks In Period", Order=3}},
                { "DistanceUnitIndexLookup", new ItemAttributes { Label="Distance Unit",
                    Hint="", Order=4}},
            };
            dataForm.SourceProvider = new SourceProviderExt();
            dataForm.AutoGeneratingDataFormItem -= OnAutoGeneratingDataFormItem;
            dataForm.AutoGeneratingDataFormItem += OnAutoGeneratingDataFormItem;
        }

        private void InitializeViewModel()
        {
            // Get viewmodel
            vm = TimesheetExpress.ViewModels
                .ViewModelLocator.SystemSettingItemListViewModel;
            // Show on form
            vm.IsEditingItem = true;
            // No item yet: `RetrieveData` runs off the UI thread and `DoOnLoaded` is marshalled
            // back to the main thread. When an item exists, binding happens immediately.
            if (vm.CurrentItem == null)
            {
                Task.Run(async () =>
                {
                    await vm.RetrieveData();
                    // Refresh
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DoOnLoaded();
                    });
                });
            } else
            {
                DoOnLoaded();
            }
        }

        /// <summary>
        /// The index from `FromMonday` is used directly as an index into `WeekDays`, so that list
        /// must be ordered the same way. `UpdateEditor` refreshes the read-only editor, since its
        /// value is set from code.
        /// </summary>
        private void ShowStartDayOfWeek()
        {
            if (vm != null)
            {
                if (vm.CurrentItem != null)
                {
                    if (vm.CommonTypes?.WeekDays?.Count > 0)
                    {
                        // Update current item for display
                        vm.CurrentItem.PeriodStartDayOfWeekIndex =
                            vm.CurrentItem.PeriodStartDate.DayOfWeek.FromMonday();
                        vm.CurrentItem.PeriodStartDayOfWeekDescriptionUI =
                            vm.CommonTypes?.WeekDays[vm.CurrentItem.PeriodStartDayOfWeekIndex]
                            .DayOfWeekDescription;
                        dataForm.UpdateEditor("PeriodStartDayOfWeekDescriptionUI");
                    }
                }
            }
        }

        private void SubscribeEvents()
        {
            // Removing the handler before adding it keeps a single subscription when the page
            // loads again.
            vm.CurrentItem.PropertyChanged -= OnPropertyChanged;
            vm.CurrentItem.PropertyChanged += OnPropertyChanged;
        }

        private void UnsubscribeEvents()
        {
            if (vm.CurrentItem != null)
            {
                vm.CurrentItem.PropertyChanged -= OnPropertyChanged;
            }
        }

        /// <summary>
        /// A known name gets its layout and stays visible; an unknown name is cancelled, which
        /// hides it. The two lookup fields are then configured by platform. UWP generates drop-down
        /// items that use `SelectedValuePath`; other platforms generate picker items that use
        /// `ValueMemberPath`.
        /// </summary>
        private void OnAutoGeneratingDataFormItem(object sender, AutoGeneratingDataFormItemEventArgs e)
        {
            if (e.DataFormItem != null)
            {
                ItemAttributes layout = new ItemAttributes();
                bool foundName;
                foundName = 
                    itemLayouts.TryGetValue(e.DataFormItem.Name, out layout);
                if (foundName)
                {
                    e.Cancel = false;
                    e.DataFormItem.SetAttributes(layout);
                } else
                {
                    // Hide this item
                    e.Cancel = true;
                }
                // Set special settings
                if (e.DataFormItem.Name == "WeeksInPeriodIndexLookup")
                {
                    if (Device.RuntimePlatform == Device.UWP)
                    {
                        (e.DataFormItem as DataFormDropDownItem).DisplayMemberPath = "WeekDescription";
                        (e.DataFormItem as DataFormDropDownItem).SelectedValuePath = "WeekIndex";
                    } else // iOS and Android
                    {
                        (e.DataFormItem as DataFormPickerItem).DisplayMemberPath = "WeekDescription";
                        (e.DataFormItem as DataFormPickerItem).ValueMemberPath = "WeekIndex";
                    }
                }
                if (e.DataFormItem.Name == "DistanceUnitIndexLookup")
                {
                    if (Device.RuntimePlatform == Device.UWP)
                    {
                        (e.DataFormItem as DataFormDropDownItem).DisplayMemberPath = "DistanceUnitDescription";
                        (e.DataFormItem as DataFormDropDownItem).SelectedValuePath = "DistanceUnitIndex";
                    }
                    else // iOS and Android
                    {
                        (e.DataFormItem as DataFormPickerItem).DisplayMemberPath = "DistanceUnitDescription";
                        (e.DataFormItem as DataFormPickerItem).ValueMemberPath = "DistanceUnitIndex";
                    }
                }
            }
        }

        /// <summary>
        /// Only two property names trigger work here. A change to `PeriodStartDate` refreshes the
        /// derived day of week. A change to `WeeksInPeriodLookup` copies
        /// `WeekList[WeeksInPeriodIndex].WeekIndex` into `WeeksInPeriodIndexLookup`; for example,
        /// an index of 1 stores `WeekList[1].WeekIndex`. Because `isValidating` is true meanwhile,
        /// the notifications these assignments raise are ignored.
        /// </summary>
        private void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!isValidating)
            {
                isValidating = true;
                if (e.PropertyName == "PeriodStartDate")
                {
                    if (vm.CurrentItem != null)
                    {
                        if (vm.CommonTypes.WeekDays != null)
                        {
                            // Update according to startdate
                            ShowStartDayOfWeek();
                        }
                    }
                }
                if (e.PropertyName == "WeeksInPeriodLookup")
                {
                    if (vm.CurrentItem != null)
                    {
                        if (vm.CommonTypes.WeekList != null)
                        {
                            // Update weeks in period index
                            vm.CurrentItem.WeeksInPeriodIndexLookup =
                                vm.CommonTypes.WeekList[vm.CurrentItem.WeeksInPeriodIndex].WeekIndex;
                        }
                    }
                }
                isValidating = false;
            }
            
        }

        #endregion
    }
}
