/*
 * Shows a subscription picker where the user chooses a billing period and a number of licences,
 * finds the matching in-app store product, shows its price and then carries out the purchase. On
 * first appearance the page fetches the product list once through InAppBilling and fills the
 * labels for the starting selection. Only after that does it attach the control event handlers;
 * later appearances just reattach them, and disappearing detaches them. Changes to the period
 * segment or the licence count re-run LoadSelectedProduct, which sets the selectedProduct field
 * used by the buy handler. The buy handler checks the store, the network, team size and account
 * type, then requests, acknowledges and records the purchase, and on an acknowledged purchase
 * refreshes permissions and syncs with the cloud before reporting the outcome.
 */
using FFImageLoading.Forms;
using Plugin.InAppBilling;
using Syncfusion.SfNumericUpDown.XForms;
using Syncfusion.XForms.Buttons;
using System;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;
using TimesheetExpress.Interfaces;
using TimesheetExpress.Models;
using TimesheetExpress.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TimesheetExpress.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class UserSubscriptionSelectPage : CustomToolbarContentPage {
        #region Fields

        /// <summary>
        /// Supplies the period options bound to the segment control, and the number of those
        /// options sets how many segments are visible.
        /// </summary>
        private readonly Models.CommonTypes commonTypes = new Models.CommonTypes();
        /// <summary>
        /// Store-availability service resolved through DependencyService; when it is null the
        /// purchase handler treats the store as unavailable and stops.
        /// </summary>
        private IStoreInfo si;
        /// <summary>
        /// Assigned only during a purchase attempt, where it counts the current user's team
        /// members.
        /// </summary>
        private TeamListViewModel vmt;
        private UserItemViewModel vm;

        /// <summary>
        /// Cached store products; while this is null or empty, LoadSelectedProduct does nothing.
        /// </summary>
        private List<InAppBillingProduct> products;
        /// <summary>
        /// Product matching the chosen period and licence count. If it is still null when the buy
        /// button is pressed, no purchase is requested and the user sees "Upgrade unsuccessful".
        /// </summary>
        InAppBillingProduct selectedProduct;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// hasBackButton controls the navigation bar back button; animateOnOpen hides the grid so
        /// that OnAppearing fades it in.
        /// </summary>
        public UserSubscriptionSelectPage(bool hasBackButton, bool animateOnOpen) {
            InitializeComponent();

            // Must follow InitializeComponent, because it configures segmentControl, which the
            // XAML creates.
            InitializeViewModel();

            NavigationPage.SetHasBackButton(this, hasBackButton);

            // Long 40000 ms delay before the first slide change; OnRotatorSelectionChanged
            // shortens it to 5000 ms once a slide changes.
            rotator.NavigationDelay = 40000;
            if (animateOnOpen)
                subscriptionGrid.Opacity = 0;

            // On small devices the reminder feature section is hidden and the rotator keeps its
            // default height; on other devices the rotator is given a height of 240.
            if (App.IsSmallDevice) {
                reminderFeatureLayout.IsVisible = false;
            } else {
                rotator.HeightRequest = 240;
            }

        }

        #endregion Constructors

        #region Page

        protected override void OnAppearing() {
            base.OnAppearing();
            // Any opacity other than 1, such as the 0 set by animateOnOpen, starts a two-second
            // fade-in on the main thread.
            if (subscriptionGrid.Opacity != 1)
                Device.BeginInvokeOnMainThread(async () => { await subscriptionGrid.FadeTo(1, 2000, Easing.CubicIn); });
            // InitializeViewModel resets IsLoaded to false, so each page instance loads products
            // on its first appearance. LoadProducts attaches the handlers itself when it finishes,
            // which is why only later appearances call SubscribeEvents directly.
            if (!vm.IsLoaded) {
                vm.IsLoaded = true;

                LoadProducts();
                SetCopyright();
            } else {
                SubscribeEvents();
            }
        }

        /// <summary>
        /// Detaching here pairs with reattaching in OnAppearing, so the control handlers do not
        /// fire while the page is hidden.
        /// </summary>
        protected override void OnDisappearing() {
            UnsubscribeEvents();
            base.OnDisappearing();
        }
        #endregion Page

        #region Initialization

        private void InitializeViewModel() {
            // vm is a shared instance from the locator, so its busy and loaded flags are reset
            // here before this page uses them.
            vm = ViewModelLocator.UserItemViewModel;
            vm.IsBusy = false;
            vm.IsLoaded = false;

            segmentControl.ItemsSource = commonTypes.SubscriptionPeriodList;
            segmentControl.VisibleSegmentsCount = commonTypes.SubscriptionPeriodList.Count;

            si = DependencyService.Get<IStoreInfo>();

        }

        private void LoadProducts() {
            // Runs on the main thread, and the IsBusy check stops a second load from starting
            // while one is in progress.
            Device.BeginInvokeOnMainThread(async () => {
                if (!vm.IsBusy) {
                    vm.IsBusy = true;
                    try {
                        // The store is only queried when nothing is cached; the following check
                        // retries once if that query returned null or an empty list.
                        if (products == null)
                            products = await InAppBilling.GetProducts();

                        if (products == null || products.Count == 0)
                            products = await InAppBilling.GetProducts();

                        // Passing true keeps the licence count at 1, so the first price shown is
                        // for a single-user licence.
                        LoadSelectedProduct(true);
                    } catch {
                        return;
                    } finally {
                        vm.IsBusy = false;
                        SubscribeEvents();
                        numericUpDown.IsEnabled = true;
                    }
                }
            });
        }

        /// <summary>
        /// Filters the cached products by the period keyword in their descriptions, then picks one
        /// by its position, using the licence count.
        /// </summary>
        private void LoadSelectedProduct(bool isInitiliazing = false) {
            if (products?.Count > 0) {
                string billType = "";
                string desc = "";
                string subDesc = "";
                int licenseCount = 1;
                List<InAppBillingProduct> subscriptionProductList = null;

                // Outside initialisation the counter value is converted to an int; if the
                // conversion fails, the count stays at 1.
                if (!isInitiliazing) {
                    try {
                        licenseCount = Convert.ToInt32(numericUpDown.Value);
                    } catch { }
                }

                // Index 0 keeps products whose upper-cased description contains "MONTH", and index
                // 1 keeps those containing "ANNUAL". For example, index 1 with a count of 3 gives
                // "Annual 3 user team license".
                switch (segmentControl.SelectedIndex) {
                    case 0:
                        subscriptionProductList = products.Where(x => x.Description.ToUpper().Contains("MONTH")).ToList();
                        desc = "month";
                        billType = "Billed monthly";
                        subscribeButton.Text = "BUY MONTHLY";

                        if (licenseCount == 1) {
                            subDesc = "Monthly single user license";
                        } else {
                            subDesc = "Monthly " + licenseCount.ToString() + " user team license";
                        }
                        break;

                    case 1:
                        subscriptionProductList = products.Where(x => x.Description.ToUpper().Contains("ANNUAL")).ToList();
                        desc = "year";
                        billType = "Billed annually";
                        subscribeButton.Text = "BUY YEARLY";

                        if (licenseCount == 1) {
                            subDesc = "Annual single user license";
                        } else {
                            subDesc = "Annual " + licenseCount.ToString() + " user team license";
                        }
                        break;
                }

                // Position in the filtered list stands for the licence count, so a count of 3
                // picks element 2. A count below 1 or above the list size leaves selectedProduct
                // and the labels unchanged.
                if (licenseCount > 0 && licenseCount <= subscriptionProductList.Count) {
                    selectedProduct = subscriptionProductList[licenseCount - 1];
                    if (selectedProduct != null) {
                        descriptionLabel.Text = subDesc;
                        // Displayed as the store's localised price followed by " / month" or " /
                        // year".
                        priceLabel.Text = selectedProduct.LocalizedPrice + " / " + desc;
                        billingLabel.Text = billType;
                    }
                }
            }
        }

        private void SetCopyright() {
            copyrightLabel.Text = "Your subscription will automatically renew unless cancelled before the end of the subscription period. Cancel anytime and you will not be charged as at the next billing cycle." + Environment.NewLine + Environment.NewLine + Utils.GetCopyrightTextShort();
        }

        #endregion Initialization

        #region Subscriptions

        private void SubscribeEvents() {
            // The numeric, segment and button handlers are each removed before being added, so
            // repeated calls from LoadProducts and OnAppearing leave one subscription of each.
            numericUpDown.ValueChanged -= OnNumericUpDownValueChanged;
            numericUpDown.ValueChanged += OnNumericUpDownValueChanged;

            segmentControl.SelectionChanged -= OnSegmentSelectionChanged;
            segmentControl.SelectionChanged += OnSegmentSelectionChanged;

            subscribeButton.Clicked -= OnButtonClicked;
            subscribeButton.Clicked += OnButtonClicked;

            rotator.SelectedIndexChanged += OnRotatorSelectionChanged;
            // Auto-play starts here and is stopped by UnsubscribeEvents and by the purchase flow.
            rotator.EnableAutoPlay = true;

        }

        private void UnsubscribeEvents() {
            numericUpDown.ValueChanged -= OnNumericUpDownValueChanged;

            segmentControl.SelectionChanged -= OnSegmentSelectionChanged;

            subscribeButton.Clicked -= OnButtonClicked;

            rotator.EnableAutoPlay = false;

        }

        private async void OnButtonClicked(object sender, EventArgs e) {
            // These locals are declared outside the try block so that the outer catch can report
            // the store, purchase and acknowledgement state in its log message.
            string storeName = "";
            bool isAcknowledged = false;
            bool isStoreAvailable = false;
            InAppBillingPurchase currentPurchase = null;
            InAppBillingPurchase newPurchase = null;

            try {
                await ShowBusyAsync("Please wait...");

                Logger.TrackEvent(GetType().Name + ".Action", "Upgrade Button Pressed");

                // storeName is used only in messages and logs; on other platforms it stays empty.
                switch (Device.RuntimePlatform) {
                    case Device.iOS:
                        storeName = "App Store";
                        break;
                    case Device.Android:
                        storeName = "Google Play";
                        break;
                }

                // A failing store check is logged and leaves isStoreAvailable false, which ends
                // the attempt with a "not installed" message.
                try {
                    if (si != null) {
                        isStoreAvailable = si.IsPlayServicesOrAppStoreAvailable();
                    }
                } catch {
                    Logger.TrackEvent(GetType().Name + ".Action", "Upgrade Button Pressed: Failed Checking " + storeName);
                }

                if (!isStoreAvailable) {
                    Logger.TrackEvent(GetType().Name + ".Action", "Upgrade Button Pressed: " + storeName + " Not Installed");
                    ShowSlideUp(storeName + " not installed");
                    subscribeButton.IsEnabled = true;
                    return;
                }

                // Without internet, no store call is made and the user is told there is no
                // connection.
                if (Global.Network.IsInternetAvailable) {
                    subscribeButton.IsEnabled = false;
                    // The finally block re-enables the button on every exit from this block,
                    // including the early returns for team size and free users.
                    try {
                        if (selectedProduct != null) {
                            try {
                                // A failure to read the active purchase is logged and then treated
                                // as if there were no active purchase.
                                currentPurchase = await InAppBilling.GetActivePurchase();
                            } catch (Exception exc) {
                                if (!string.IsNullOrEmpty(exc.Message)) {
                                    Logger.TrackEvent(GetType().Name + ".Action", "Upgrade Button Pressed: Exception Retrieving Purchases (" + exc.Message + ")");
                                }
                            }

                            // A new purchase is requested only when there is no active purchase,
                            // or when its state is something other than Purchased, PaymentPending
                            // or Unknown.
                            if (currentPurchase == null ||
                                (currentPurchase != null &&
                                 currentPurchase.State != PurchaseState.Purchased &&
                                 currentPurchase.State != PurchaseState.PaymentPending &&
                                 currentPurchase.State != PurchaseState.Unknown)) {

                                try {
                                    rotator.EnableAutoPlay = false;

                                    vmt = ViewModelLocator.TeamListViewModel;
                                    var teamCount = await vmt.RetrieveTeamMemberCount(Global.CurrentUserId);
                                    // The licence must cover the owner plus the team. For example,
                                    // a 3-user licence allows at most 2 members, so a team of 3
                                    // blocks the purchase.
                                    if ((teamCount > (InAppBilling.GetProductLicenseCount(selectedProduct) - 1))) {
                                        ShowSlideUp("Remove team members to buy this license");
                                        subscribeButton.IsEnabled = true;
                                        return;
                                    }

                                    // Free users are sent to registration instead of buying; the
                                    // busy overlay is hidden first because the return skips the
                                    // later UI steps.
                                    if (Global.CurrentUser.IsFreeUser) {
                                        await HideBusyAsync();
                                        await this.OpenPage(new UserRegistrationPage(true, false));
                                        return;
                                    }

                                    newPurchase = await InAppBilling.PurchaseItem(selectedProduct.ProductId);
                                    if (Device.RuntimePlatform == Device.iOS)
                                        await ShowBusyAsync("Please wait...");
                                } catch (Exception exc) {
                                    if (!string.IsNullOrEmpty(exc.Message)) {
                                        Logger.TrackEvent(GetType().Name + ".Action", "Upgrade Button Pressed: Exception Requesting Purchases (" + exc.Message + ")");
                                    }
                                }

                                await ShowBusyAsync("Please wait...");
                                await Task.Delay(250);

                                if (newPurchase != null) {
                                    try {
                                        // Only a Purchased state is acknowledged. A failed
                                        // acknowledgement is logged and leaves isAcknowledged
                                        // false.
                                        if (newPurchase.State == PurchaseState.Purchased) {
                                            isAcknowledged = await InAppBilling.AcknowledgePurchase(newPurchase.PurchaseToken);
                                        }
                                    } catch (Exception exc) {
                                        if (!string.IsNullOrEmpty(exc.Message)) {
                                            Logger.TrackEvent(GetType().Name + ".Action", "Upgrade Button Pressed: Exception Acknowledge Purchases (" + exc.Message + ")");
                                        }
                                    }

                                    // The purchase data is recorded on the user whatever its
                                    // state. The user is saved through the view model only when
                                    // saving to the device succeeds.
                                    var iapInfo = Global.CurrentUser.SetPurchaseData(selectedProduct, newPurchase, isAcknowledged);

                                    if (Global.DeviceSettings.SaveUserToDevice(Global.CurrentUser)) {
                                        await vm.SaveUserItem(Global.CurrentUser, false, false, bypassDelayCount: true, showMessage: true);
                                    }

                                    Logger.TrackEvent(GetType().Name + ".Action", "Upgrade Details: " + iapInfo);

                                    // Full activation needs both a Purchased state and an
                                    // acknowledgement; a purchase without acknowledgement only
                                    // schedules a reminder.
                                    if (newPurchase.State == PurchaseState.Purchased) {
                                        if (isAcknowledged) {
                                            try {
                                                // The global subscription flags are set before the
                                                // permission check, store status update and sync
                                                // that follow.
                                                ViewModelLocator.Clear();
                                                Global.HasSubscription = true;
                                                Global.AllowSync = true;
                                                Global.CurrentUser.UserSubscriptionIsActive = true;
                                                rotator.Opacity = 0;

                                                // Steps run in order: permissions, message hub
                                                // registration, subscription status update, user
                                                // save, system settings retrieval, push of local
                                                // changes, then full sync. An exception is logged
                                                // and skips the remaining steps, including the
                                                // completion notification.
                                                await ShowBusyAsync("Checking permissions...");
                                                await vm.CheckUserPermissions();

                                                await ShowBusyAsync("Checking account, this may take 20-30 secs...");
                                                var msg = DependencyService.Get<IMessageManager>();
                                                if (msg != null)
                                                    msg.RegisterUserWithHub(Global.CurrentUser);

                                                await InAppBilling.UpdateSubscriptionStatusAsync(Global.CurrentUser, false, true, true, true, true, true);

                                                await vm.DB.SaveUserItem(Global.CurrentUser, false);
                                                await vm.DB.RetrieveSystemSettingItem(Global.CurrentUserId, true);
                                                await vm.DB.PushAllAsync(false);

                                                await ShowBusyAsync("Syncing device with cloud, this may take a minute...");
                                                await vm.DB.SyncAllAsync(Global.CurrentUserId, true, false);
                                                await HideBusyAsync();

                                                await Task.Delay(300);

                                                SubscriptionInfo.ScheduleUpgradeCompleteNotification();
                                            } catch (Exception exc) {
                                                if (!string.IsNullOrEmpty(exc.Message)) {
                                                    Logger.TrackEvent(GetType().Name + ".Action", "Upgrade Button Pressed: Exception Syncing (" + exc.Message + ")");
                                                }
                                            }
                                        } else {
                                            SubscriptionInfo.ScheduleAcknowledgementFailedReminder();
                                        }
                                    }
                                }
                            }
                        }
                    } finally {
                        subscribeButton.IsEnabled = true;
                    }

                    // Reached after the purchase block unless it returned early; the user is saved
                    // again and the menu and background message and team sync are refreshed.
                    try {
                        if (Global.SaveUserToDevice()) {
                            NavigationHelper.SetMenuUser(Global.CurrentUser);
                            vm.DB.SyncMessagesTeamsBackground(Global.CurrentUserId, false, true);
                            HideBusy();
                        }
                    } catch (Exception exc) {
                        if (!string.IsNullOrEmpty(exc.Message)) {
                            Logger.TrackEvent(GetType().Name + ".Action", "Upgrade Button Pressed: Exception Saving User (" + exc.Message + ")");
                        }
                    }

                    if (newPurchase != null) {
                        // Purchased with acknowledgement shows "Upgrade completed" and without it
                        // asks for a restart. Unknown and PaymentPending ask the user to confirm
                        // with the store. Other states show no message here but are still logged.
                        switch (newPurchase.State) {
                            case PurchaseState.Purchased:
                                if (isAcknowledged) {
                                    ShowSlideUp("Upgrade completed", closeDelay: 0);
                                } else {
                                    ShowSlideUp("Purchase finalisation required" + Environment.NewLine + "Try restarting app", closeDelay: 0);
                                }
                                break;

                            case PurchaseState.Unknown:
                                ShowSlideUp("Please confirm purchase directly with store", closeDelay: 0);
                                break;

                            case PurchaseState.PaymentPending:
                                ShowSlideUp("Please confirm purchase directly with store", closeDelay: 0);
                                break;
                        }

                        try {
                            // Logs the state name with the purchase's own acknowledgement flag,
                            // for example "Upgrade Purchased: Acknowledged".
                            var purchaseState = Enum.GetName(typeof(PurchaseState), newPurchase.State);
                            if (newPurchase.IsAcknowledged) {
                                purchaseState = purchaseState + ": Acknowledged";
                            } else {
                                purchaseState = purchaseState + ": Not Acknowledged";
                            }
                            Logger.TrackEvent(GetType().Name + ".Action", "Upgrade " + purchaseState);
                        } catch {
                            Logger.TrackEvent(GetType().Name + ".Action", "Upgrade Log Exception");
                        }
                    } else {
                        Logger.TrackEvent(GetType().Name + ".Action", "Upgrade unsuccessful");
                        ShowSlideUp("Upgrade unsuccessful");
                    }
                } else {
                    ShowSlideUp("No internet connection");
                }
            } catch (Exception exc) {
                // Builds a log line such as "Upgrade Button Pressed: Exception (<message>,
                // purchase = null, isacknowledged = no, isstoreavailable = yes)".
                string msg = "Upgrade Button Pressed: Exception (";

                if (!string.IsNullOrEmpty(exc.Message)) {
                    msg = msg + exc.Message;
                } else {
                    msg = msg + "no message";
                }

                msg = msg + ", purchase = ";
                if (newPurchase == null) {
                    msg = msg + "null";
                } else {
                    msg = msg + "assigned";
                }

                msg = msg + ", isacknowledged = ";
                if (isAcknowledged) {
                    msg = msg + "yes";
                } else {
                    msg = msg + "no";
                }

                msg = msg + ", isstoreavailable = ";
                if (isStoreAvailable) {
                    msg = msg + "yes)";
                } else {
                    msg = msg + "no)";
                }

                Logger.TrackEvent(GetType().Name + ".Action", msg);
                ShowSlideUp("Error processing purchase" + Environment.NewLine + "Please try again");
                subscribeButton.IsEnabled = true;
            }
        }

        private void OnNumericUpDownValueChanged(object sender, ValueEventArgs e) {
            // Any counter change reselects the product and refreshes the price labels.
            LoadSelectedProduct();
        }

        private void OnRotatorSelectionChanged(object sender, Syncfusion.SfRotator.XForms.SelectedIndexChangedEventArgs e) {
            // Switches the rotator from the long initial delay to 5000 ms once any slide change
            // happens.
            rotator.NavigationDelay = 5000;
        }

        private void OnSegmentSelectionChanged(object sender, Syncfusion.XForms.Buttons.SelectionChangedEventArgs e) {
            LoadSelectedProduct();
        }

        async void OnTapGestureRecognizerTapped(object sender, EventArgs e) {
            // Taps are ignored while vm.IsBusy is set. Otherwise the privacy policy or terms page
            // opens, depending on which label was tapped.
            if (!vm.IsBusy) {
                try {
                    vm.IsBusy = true;

                    if (sender is Label lbl) {
                        if (lbl == privacyLabel) {
                            await Launcher.TryOpenAsync(new Uri("https://www.product-site.example/privacy-policy"));
                        }

                        if (lbl == termsLabel) {
                            await Launcher.TryOpenAsync(new Uri("https://www.product-site.example/termsofservice"));
                        }
                    }
                } finally {
                    vm.IsBusy = false;
                }
            }
        }

        #endregion Subscriptions
    }
}
