/*
 * Sets up the app at launch and chooses its first screen. The constructor prepares licensing,
 * calendars and icons, then installs a flyout shell whose detail is a loading page. OnStart later
 * signs in from the device, opens the database, refreshes subscription state and replaces that
 * detail with the activity, login or launch screen. It also subscribes to incoming messages, and
 * OnResume refreshes subscriptions when an acknowledgement is pending.
 */
namespace TimesheetExpress.Views
{
    using System;
    using System.Globalization;
    using TimesheetExpress.Database;
    using TimesheetExpress.Helpers;
    using TimesheetExpress.Interfaces;
    using TimesheetExpress.Models;
    using TimesheetExpress.ViewModels;
    using Xamarin.Forms;
    using Syncfusion.Licensing;
    using Plugin.Iconize;
    using Plugin.Iconize.Fonts;
    using Xamarin.Essentials;

    public partial class App : Application
    {
        /// <summary>
        /// Set on each incoming message, so it always holds the locator's current message list view
        /// model.
        /// </summary>
        MessageListViewModel vm;

        /// <summary>
        /// Both stay 0 until assigned, so IsPortrait is false and IsSmallDevice true by default.
        /// </summary>
        public static double ScreenHeight;
        public static double ScreenWidth;

        /// <summary>
        /// A square screen (equal height and width) counts as landscape.
        /// </summary>
        public static bool IsPortrait { get { return ScreenHeight > ScreenWidth; } }
        /// <summary>
        /// A width of 320 gives true; 360 or more gives false.
        /// </summary>
        public static bool IsSmallDevice { get { return (ScreenWidth < 360) ? true : false; } }
        /// <summary>
        /// Raised only on iOS from OnResume, with a null sender.
        /// </summary>
        public EventHandler OnResumeHandler;

        public App()
        {
            SyncfusionLicenseProvider.RegisterLicense("YOUR-SYNCFUSION-LICENSE-KEY");

            InitializeComponent();

            AddGlobalCalendars();

            Iconize.With(new TimesheetExpressIconsModule());

            var loadingpage = new AppLoadingPage();
            var flyoutPage = new FlyoutMenuPage();

            // Only iOS gets a hamburger icon and "Menu" title; platforms other than iOS and
            // Android keep the flyout's defaults.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    flyoutPage.Title = "Menu";
                    flyoutPage.IconImageSource = "hamburger.png";
                    break;
                case Device.Android:
                    flyoutPage.Title = "Timesheet Express";
                    break;
                default:
                    break;
            }

            // The menu starts hidden, and the loading page stays as detail until OnStart swaps in
            // the real first screen.
            MainPage = new FlyoutPage
            {
                Flyout = flyoutPage,
                FlyoutLayoutBehavior = FlyoutLayoutBehavior.Popover,
                Detail = loadingpage,
                IsPresented = false,
            };
        }

        private static void AddGlobalCalendars()
        {
            new GregorianCalendar();
            new ChineseLunisolarCalendar();
            new HebrewCalendar();
            new HijriCalendar();
            new JapaneseCalendar();
            new JapaneseLunisolarCalendar();
            new KoreanCalendar();
            new KoreanLunisolarCalendar();
            new PersianCalendar();
            new TaiwanCalendar();
            new TaiwanLunisolarCalendar();
            new ThaiBuddhistCalendar();
            new UmAlQuraCalendar();
        }

        protected override void OnResume()
        {
            base.OnResume();

            // A background refresh runs on resume only when device settings exist and report a
            // required acknowledgement.
            if (Global.DeviceSettings != null && Global.DeviceSettings.GetAcknowledgeRequired())
            {
                InAppBilling.UpdateSubscriptionStatusBackground(Global.CurrentUser, false, true, true, true, true);
            }

            if (Device.RuntimePlatform == Device.iOS)
            {
                OnResumeHandler?.Invoke(null, new EventArgs());
            }
        }

        protected override void OnStart()
        {
            // Runs on the main thread because it builds pages and assigns them to the main page.
            Device.BeginInvokeOnMainThread(async () =>
            {
                // The logger is set up first because both branches below track events.
                Logger.Initialize();

                Global.LoginFromDevice();

                Global.DB = await Data.CreateAsync();

                // True only with a current user whose own or team subscription is active; no user
                // gives false.
                Global.HasSubscription = Global.CurrentUser != null && (Global.CurrentUser.UserSubscriptionIsActive || Global.CurrentUser.UserSubscriptionTeamIsActive);
                InAppBilling.UpdateSubscriptionStatusBackground(Global.CurrentUser, true, true, true, true, false);

                Page page;
                var messageManager = DependencyService.Get<IMessageManager>();
                NavigationHelper.SetMenuUser(Global.CurrentUser);

                // handle when your app starts
                if (Global.DeviceSettings != null && Global.CurrentUser != null)
                {
                    // A returning user with both device settings and a user goes straight to the
                    // activity page.
                    page = new IconNavigationPage(new ActivityPage()) {
                        BarBackgroundColor = Colors.PrimaryDark,
                        BarTextColor = Color.White
                    };

                    Logger.TrackEvent(GetType().Name + ".Action", "Started Returning User");
                }
                else
                {
                    // A user who logged out gets the login page; otherwise the app launch page is
                    // shown.
                    if (LocalSettings.IsLoggedOut)
                        page = new IconNavigationPage(new UserLoginPage(false, true));
                    else
                        page = new IconNavigationPage(new AppLaunchPage());

                    // Both branches above create an IconNavigationPage, so this cast never yields
                    // null.
                    var navigationPage = page as IconNavigationPage;
                    navigationPage.BarBackgroundColor = Colors.PrimaryDark;
                    navigationPage.BarTextColor = Color.White;

                    Logger.TrackEvent(GetType().Name + ".Action", "Started User Not On Device");
                }

                (Application.Current.MainPage as FlyoutPage).Detail = page;

                if (messageManager != null)
                {
                    // Removing before adding keeps one handler attached even if OnStart runs more
                    // than once.
                    messageManager.OnMessageReceived -= OnMessageReceived;
                    messageManager.OnMessageReceived += OnMessageReceived;
                }
            });
        }

        void OnMessageReceived(object sender, MessageEventArgs e)
        {
            vm = ViewModelLocator.MessageListViewModel;

            vm.DoOnMessageReceived(e);
        }

        protected override void OnSleep()
        {
            base.OnSleep();
        }
    }
}
