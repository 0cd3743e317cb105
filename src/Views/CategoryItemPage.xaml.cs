using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;
using Syncfusion.XForms.DataForm;
using System.Collections.Generic;
using TimesheetExpress.Models;
using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;
using TimesheetExpress.ViewModels;
using TimesheetExpress.ViewPopups;
using System.ComponentModel;

namespace TimesheetExpress.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CategoryItemPage : CustomToolbarContentPage
    {
        /// <summary>
        /// Shared view model whose CurrentItem is the category being edited; IsBusy guards re-entry
        /// across the commands and the property-change hook.
        /// </summary>
        CategoryListViewModel vm;
        /// <summary>
        /// Maps a data form property name to its label, hint and display order, and also serves as
        /// the allow-list in OnAutoGeneratingDataFormItem.
        /// </summary>
        Dictionary<String, ItemAttributes> itemLayouts;

        public CategoryItemPage()
        {
            InitializeComponent();
            // Must run before InitializeDataForm and InitializeCommands, which both dereference
            // vm.
            InitializeViewModel();
            InitializeDataForm();
            InitializeCommands();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            ConfigureToolbarItems();
            SubscribeEvents();
            SubscribeDataFormEvents();
        }

        protected override void OnDisappearing()
        {
            UnsubscribeDataFormEvents();
            UnsubscribeEvents();

            base.OnDisappearing();
        }

        protected void ConfigureToolbarItems()
        {
            // Save is always offered, Upgrade only without a subscription, and Delete only when
            // the current item already has a non-empty Id.
            List<ToolbarType> toolbarItems = new List<ToolbarType>
            {
                ToolbarType.mnuSave
            };

            if (!Global.HasSubscription)
            {
                toolbarItems.Add(ToolbarType.mnuUpgrade);
            }

            if (vm.CurrentItem != null && !string.IsNullOrEmpty(vm.CurrentItem.Id))
            {
                toolbarItems.Add(ToolbarType.mnuDelete);
            }

            var toolbarItemsCreated = CreateToolbar(toolbarItems);

            // Without a subscription, Delete goes in the secondary order; with one, it sits beside
            // Save as a primary item.
            if (mnuDelete != null)
            {
                if (!Global.HasSubscription)
                {
                    mnuDelete.Order = ToolbarItemOrder.Secondary;
                }
                else
                {
                    mnuDelete.Order = ToolbarItemOrder.Primary;
                }
            }

            RefreshToolbar(toolbarItemsCreated);
            // Save is disabled when there is no current item or the category is read-only.
            mnuSave.IsEnabled = ((vm.CurrentItem != null) && (!vm.CurrentItem.CategoryIsReadOnly));
        }

        protected async void ConfirmAndExecute (UserAction userAction)
        {
            string headerText = "Confirm Action";
            string confirmationMessage = "Are you sure you wish proceed?";

            bool executeAction = false;

            // Only Deleting sets executeAction; any other UserAction returns without showing a
            // popup.
            if (userAction == UserAction.Deleting)
            {
                headerText = "Confirm Deletion";
                confirmationMessage = "Are you sure you wish to delete this category?";

                // AcceptCommand is pointed at OnConfirmDelete before the popup, which receives
                // this page, is shown.
                AcceptCommand = new Command(OnConfirmDelete);
                executeAction = true;
            }

            if (executeAction)
            {
                ConfirmationPopup confirmationPopup = new ConfirmationPopup(this);

                await Task.Delay(50);

                CustomPopupPage.Show(confirmationPopup, headerText, confirmationMessage);
            }
        }

        private void InitializeDataForm()
        {
            // Order 1 to 9 fixes the editor sequence, and only these nine properties appear on the
            // form.
            itemLayouts = new Dictionary<string, ItemAttributes>
            {
                {"CategoryDescriptionUI", new ItemAttributes { Label = "Description", Hint="Enter Description", Order=1} },
                {"CategoryRateUI", new ItemAttributes { Label = "Rate/Amount", Hint="Enter Rate/Amount", Order=2} },
                {"CategoryIsBillableUI", new ItemAttributes { Label = "Billable", Hint="" , Order=3} },
                {"CategoryIsExpenseUI", new ItemAttributes { Label = "Expense", Hint="" , Order=4} },
                {"CategoryIsLiveTrackUI", new ItemAttributes { Label = "Track Route", Hint="", Order=5} },
                {"CategoryIncludesTaxUI", new ItemAttributes { Label = "Inc. Sales Tax", Hint="", Order = 6} },
                {"CategoryIsJobUI", new ItemAttributes { Label = "Job", Hint="" , Order=7} },
                {"CategoryIsAutoStopUI", new ItemAttributes { Label = "Stop On New Activity", Hint="" , Order=8} },
                {"CategoryNotesMulti", new ItemAttributes { Label = "Notes", Hint="Enter Notes" , Order=9} }
            };

            dataForm.SourceProvider = new SourceProviderExt(vm.CategoryList);
            CustomDataForm.Initialize(dataForm, vm.CurrentItem);
            dataForm.ColumnCount = 2;

            // Detaching first keeps a single handler attached to the event.
            dataForm.AutoGeneratingDataFormItem -= OnAutoGeneratingDataFormItem;
            dataForm.AutoGeneratingDataFormItem += OnAutoGeneratingDataFormItem;
        }

        protected void InitializeCommands()
        {
            if (DeleteCommand == null)
            {
                DeleteCommand = new Command(() =>
                {
                    // The command only opens the confirmation. IsBusy is cleared at once because
                    // ConfirmAndExecute is not awaited, so the deletion itself happens later in
                    // OnConfirmDelete.
                    if (!vm.IsBusy)
                    {
                        vm.IsBusy = true;

                        if (vm.CurrentItem != null && !string.IsNullOrEmpty(vm.CurrentItem.Id))
                        {
                            ConfirmAndExecute(UserAction.Deleting);
                        }

                        vm.IsBusy = false;
                    }
                });
            }

            if (SaveCommand == null)
            {
                SaveCommand = new Command(async () =>
                {
                    // IsEditingItem is set true in InitializeViewModel, so on this page Save still
                    // runs while the busy flag is set.
                    if (!vm.IsBusy || (vm.IsBusy && vm.IsEditingItem))
                    {
                        vm.IsBusy = true;

                        // An invalid form releases the busy flag and keeps the page open.
                        if (!dataForm.Validate())
                        {
                            vm.IsBusy = false;
                            return;
                        }
                        vm.CurrentItem.IsModified = true;
                        // The item is flagged modified and selected before it is saved, and the
                        // page is popped only after the save completes.
                        vm.CurrentItem.SetSelected(true);
                        await vm.SaveCategory(vm.CurrentItem, false);
                        await Navigation.PopAsync();

                        vm.IsBusy = false;
                    }
                });
            }

            if (UpgradeCommand == null)
            {
                UpgradeCommand = new Command (async () =>
                {
                    if (!vm.IsBusy)
                    {
                        vm.IsBusy = true;

                        await this.OpenPage(new UserSubscriptionSelectPage(true, true));

                        vm.IsBusy = false;
                    }
                });
            }
        }

        private void InitializeViewModel()
        {
            vm = ViewModelLocator.CategoryListViewModel;
            vm.IsEditingItem = true;
        }

        private void SubscribeDataFormEvents()
        {
            if (vm.CurrentItem != null)
            {
                // The hook is attached only if an item exists at appearance time, and the
                // main-thread callback defers it.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Task.Delay(100); //For SelectedItem to be set

                    // Detaching first prevents a second subscription when the page reappears.
                    vm.CurrentItem.PropertyChanged -= OnPropertyChanged;
                    vm.CurrentItem.PropertyChanged += OnPropertyChanged;
                });
            }
        }

        private void SubscribeEvents()
        {

        }

        private void UnsubscribeDataFormEvents()
        {
            if (vm.CurrentItem != null)
            {
                vm.CurrentItem.PropertyChanged -= OnPropertyChanged;
            }
        }

        private void UnsubscribeEvents()
        {

        }

        void OnAutoGeneratingDataFormItem(object sender, AutoGeneratingDataFormItemEventArgs e)
        {
            if (e.DataFormItem != null)
            {
                ItemAttributes itemLayout = new ItemAttributes();
                // TryGetValue replaces the placeholder attributes; names missing from the
                // dictionary are cancelled so no editor is generated for them.
                if (itemLayouts.TryGetValue(e.DataFormItem.Name, out itemLayout))
                {
                    // DataFormItem object will allow to customizing editors and editor's layout.
                    e.Cancel = false;

                    CustomDataForm.SetAttributes(e.DataFormItem, itemLayout, false, false);

                    // A read-only category makes every generated editor read-only.
                    e.DataFormItem.IsReadOnly = ((vm.CurrentItem != null) && (vm.CurrentItem.CategoryIsReadOnly));
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }

        protected async void OnConfirmDelete()
        {
            // The popup is closed before the delete is awaited; afterwards the form is hidden and
            // a one-item slide-up is shown.
            await CustomPopupPage.HidePopup();

            await vm.DeleteCategory(vm.CurrentItem, true, false);
            dataForm.IsVisible = false;

            base.ShowSlideUp("1 Item deleted", true, false);
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes made while a command holds IsBusy are ignored. If the reset below raises
            // PropertyChanged again, that nested call also finds IsBusy set and does nothing.
            if (!vm.IsBusy)
            {
                vm.IsBusy = true;

                try
                {
                    if ((vm.CurrentItem != null) && e.PropertyName.Equals("CategoryIsLiveTrackUI"))
                    {
                        // Example: a free user with AppRouteTracksUsed at 5 switches on Track
                        // Route, so the value is forced back to false, the editor is refreshed and
                        // a message is shown. At 4 uses, or with a subscription, the change
                        // stands.
                        if ((!Global.HasSubscription) && (LocalSettings.AppRouteTracksUsed >= 5))
                        {
                            vm.CurrentItem.CategoryIsLiveTrackUI = false;
                            dataForm.UpdateEditor("CategoryIsLiveTrackUI");
                            ShowSlideUp("Max. 5 routes available" + Environment.NewLine + "in free version", false, false);
                        }
                    }
                    return;
                }
                catch
                {
                    // Any exception is swallowed, and the finally block still clears IsBusy.
                    return;
                }
                finally
                {
                    vm.IsBusy = false;
                }
            }
        }
    }
}
