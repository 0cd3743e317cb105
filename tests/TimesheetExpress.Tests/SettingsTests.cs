// Settings and subscription (J44-J48): system settings and the timesheet periods and weekly-hours weeks they set, my plan,
// buying or upgrading (the store stand-in answers unpaid; PaidBilling makes a subscriber), syncing
// this device from Settings, and the rating prompt after stopping an activity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Rg.Plugins.Popup.Services;
using Syncfusion.SfDataGrid.XForms;
using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;
using TimesheetExpress.Views;
using Xamarin.Forms;
using Xamarin.Forms.Headless;
using Xunit;

namespace TimesheetExpress.Tests
{
    public class SettingsTests
    {
        // Slide-up messages close quickly in tests: keep what they said.
        static readonly List<string> Said = new List<string>();

        /// <summary>
        /// Each popup pushed appends its labelMessage text, or null, to Said. The instance
        /// constructor empties the list before every test, because xUnit builds a new instance for
        /// each test.
        /// </summary>
        static SettingsTests()
        {
            PopupNavigation.Instance.Pushing += (s, e) => Said.Add(e.Page.FindByName<Label>("labelMessage")?.Text);
        }

        public SettingsTests() => Said.Clear();

        /// <summary>
        /// Starts the phone, optionally on a kept device folder, and enters without an account from
        /// the launch page.
        /// </summary>
        static void StartFree(Backend backend, string device = null)
        {
            Phone.Start(backend, device);
            Driver.Tap("GET STARTED");
            Phone.On<ActivityPage>();
        }

        /// <summary>
        /// Opens the settings list from the menu and taps the row whose whole text equals the given
        /// text; a partial match is not picked.
        /// </summary>
        static void OpenSetting(string text)
        {
            Driver.Menu("Settings");
            Phone.On<SettingsListPage>();
            var grid = Driver.Find<SfDataGrid>("dataGrid");
            Driver.Pick("dataGrid", Driver.Rows(grid).FindIndex(r => Driver.RowText(grid, r) == text));
        }

        /// <summary>
        /// Starts an activity in row 1 of the category list, then picks the last row of the
        /// activity list and confirms with OK, which the rating test treats as stopping it.
        /// </summary>
        static void StartAndStopActivity()
        {
            Driver.Tap("Start");
            Phone.On<CategorySelectPage>();
            Driver.Pick("dataGrid", 1);
            Phone.On<ActivityPage>();
            Driver.Pick("dataGrid", Driver.Rows(Driver.Find<SfDataGrid>("dataGrid")).Count - 1);
            Driver.Tap("OK");
        }

        [Fact]
        public void SystemSettings_AreSaved_AndSetTheTimesheetPeriods()
        {
            using var backend = new Backend();
            var device = Phone.NewFolder("device");
            StartFree(backend, device);
            StartAndStopActivity();
            // Stopping brings up the rating alert. Answering Later clears it before the settings
            // are opened.
            Phone.Until(() => HeadlessForms.Alerts.Any());
            Driver.Answer("Later");

            OpenSetting("System");
            Phone.On<SystemSettingItemPage>();
            Assert.Equal("Timesheet Express v1.0.0", Phone.Text("versionLabel"));
            Assert.StartsWith("Copyright ©", Phone.Text("copyrightLabel"));
            // A period start 45 days back. Its weekday is shown on the page and, after saving,
            // becomes the user's start day of the week counted from Monday.
            var start = DateTime.Today.AddDays(-45);
            Driver.Type("PeriodStartDate", start.ToString("yyyy-MM-dd"));
            Driver.Type("WeeksInPeriodIndexLookup", "2 Weeks");
            Driver.Type("DistanceUnitIndexLookup", "Kilometers");
            Assert.Contains(start.DayOfWeek.ToString(), Phone.Screen());
            Driver.TapToolbar("Save");
            Phone.On<SettingsListPage>();
            Assert.Equal(start.DayOfWeek.FromMonday(), Global.CurrentUser.UserStartDayOfWeek);

            // Restarting on the same folder reloads what was saved.
            Phone.Start(backend, device);
            OpenSetting("System");
            Phone.On<SystemSettingItemPage>();
            var screen = Phone.Screen();
            Assert.Contains("PeriodStartDate: " + start.ToString("yyyy-MM-dd"), screen);
            Assert.Contains("<2 Weeks>", screen);
            Assert.Contains("<Kilometers>", screen);

            Driver.Menu("Timesheets");
            Phone.On<TimesheetListPage>();
            var period = (Syncfusion.Data.Group)Driver.Rows(Driver.Find<SfDataGrid>("dataGrid")).First();
            // The first group key counts whole two-week periods since the start: 45 / 14 = 3 in
            // integer division, since day 45 falls in days 42 to 55.
            Assert.Equal(45 / 14, period.Key);

            // After seven weekly-hours entries are added, the add page preselects Week 2.
            TimesheetTests.AddWorkdays(7);
            Driver.TapToolbar("Add");
            Phone.On<WorkdayItemPage>();
            Assert.Contains("WeekIndexLookup: <Week 2>", Phone.Screen());
        }

        [Fact]
        public void MyPlan_ShowsTheFreeText_ThePurchasedPlan_AndTheTeamTextFromTheUsersRecord()
        {
            using var backend = new Backend();
            var device = Phone.NewFolder("device");
            StartFree(backend, device);
            OpenSetting("Subscription");
            Phone.On<SubscriptionInfoPage>();
            Assert.Equal(Constants.INFO_FREE_PRODUCT_TEXT, Phone.Text("productLabel"));
            Assert.Equal(Constants.INFO_FREE_STATUS_TEXT, Phone.Text("statusLabel"));

            // With a store that reports the annual 4-user licence, this start turns the
            // subscription on.
            Phone.Start(backend, device, store: new PaidBilling(PaidBilling.Yearly4Users));
            Phone.Until(() => Global.HasSubscription);
            OpenSetting("Subscription");
            Phone.On<SubscriptionInfoPage>();
            Assert.Equal("ANNUAL : 4 USERS", Phone.Text("productLabel"));
            Assert.Equal(Constants.INFO_PAID_STATUS_TEXT, Phone.Text("statusLabel"));

            // Clears the personal subscription and sets the team flag on the stored user, then
            // starts without a backend, so the page can read only that stored record.
            Global.CurrentUser.UserSubscriptionIsActive = false;
            Global.CurrentUser.UserSubscriptionTeamIsActive = true;
            Global.SaveUserToDevice();
            Phone.Start(null, device);
            OpenSetting("Subscription");
            Phone.On<SubscriptionInfoPage>();
            Assert.Equal(Constants.INFO_TEAM_PRODUCT_TEXT, Phone.Text("productLabel"));
            Assert.Equal(Constants.INFO_TEAM_STATUS_TEXT, Phone.Text("statusLabel"));

            // Back online with the default store, the backend's record replaces the edited one:
            // there is no subscription and no team flag.
            Phone.Start(backend, device);
            Phone.Until(() => !Global.HasSubscription);
            Assert.False(Global.CurrentUser.UserSubscriptionTeamIsActive);
            OpenSetting("Subscription");
            Phone.On<SubscriptionInfoPage>();
            Assert.Equal(Constants.INFO_FREE_PRODUCT_TEXT, Phone.Text("productLabel"));
        }

        [Fact]
        public void Upgrade_ListsThePlans_SendsAnAnonymousUserToRegister_AndTheUnpaidStoreUnlocksNothing()
        {
            using var backend = new Backend();
            var device = Phone.NewFolder("device");
            StartFree(backend, device);
            Driver.TapToolbar("Upgrade");
            Phone.On<UserSubscriptionSelectPage>();
            // The price label is filled only once the store's products have loaded.
            Phone.Until(() => Phone.Text("priceLabel") != null);
            Assert.Equal("Monthly single user license", Phone.Text("descriptionLabel"));
            // Yearly segment with 11 typed into the count; the description then names a 10-user
            // team licence.
            Driver.Pick("segmentControl", 1);
            Driver.Type("numericUpDown", "11");
            Assert.Equal("Annual 10 user team license", Phone.Text("descriptionLabel"));
            Assert.Equal("BUY YEARLY", Phone.Text("subscribeButton"));

            // The device user has no account, so buying first goes through registration. Its
            // CONTINUE returns to the plan page as a registered user.
            Driver.Tap("subscribeButton");
            Phone.On<UserRegistrationPage>();
            Driver.Type("UserEmail", "ann@mail.example");
            Driver.Type("NewPassword", "Secret#123");
            Driver.Type("ConfirmNewPassword", "Secret#123");
            Driver.Type("UserFirstName", "Ann");
            Driver.Type("UserLastName", "Lee");
            Driver.Type("UserName", "Ann");
            Driver.Tap("CONTINUE");
            Phone.On<UserSubscriptionSelectPage>();
            Assert.False(Global.CurrentUser.IsFreeUser);

            // The default store leaves the purchase unpaid: the message says unsuccessful, and no
            // subscription, sync or billing bypass is switched on.
            Driver.Tap("subscribeButton");
            Phone.Until(() => Said.Contains("Upgrade unsuccessful"));
            Assert.False(Global.HasSubscription);
            Assert.False(Global.AllowSync);
            Assert.False(Global.CurrentUser.UserSubscriptionIsActive);
            Assert.False(InAppBilling.ByPassBilling);

            // A store that pays completes the upgrade within 30 seconds. It turns on subscription
            // and sync, sets the active flag on the backend's user row, and adds Sync to the
            // settings toolbar.
            Phone.Start(backend, device, store: new PaidBilling());
            Driver.TapToolbar("Upgrade");
            Phone.On<UserSubscriptionSelectPage>();
            Phone.Until(() => Phone.Text("priceLabel") != null);
            Driver.Tap("subscribeButton");
            Phone.Until(() => Said.Contains("Upgrade completed"), 30000);
            Assert.True(Global.HasSubscription);
            Assert.True(Global.AllowSync);
            Assert.True(Phone.Notified("Upgrade completed"));
            Phone.Until(() => backend.Rows("UserItem").Any(u => (string)u["id"] == Global.CurrentUserId && (bool)u["UserSubscriptionIsActive"]));
            Driver.Menu("Settings");
            Phone.On<SettingsListPage>();
            Phone.Until(() => Phone.Screen().Contains("toolbar: Sync"));
        }

        [Fact]
        public void SyncFromSettings_PullsTheCloudsRows_AndTellsTheDevice()
        {
            using var backend = new Backend();
            var device = Phone.NewFolder("device");
            StartFree(backend, device);
            Phone.Start(backend, device, store: new PaidBilling(PaidBilling.Yearly4Users));
            Phone.Until(() => Global.HasSubscription);
            Driver.Wait(TimeSpan.FromSeconds(2));
            var row = new JObject { ["id"] = Guid.NewGuid().ToString(), ["UserId"] = Global.CurrentUserId, ["CategoryDescription"] = "Site visits" };
            // Posts a category directly to the backend table over HTTP, not through the phone;
            // Task.Run with Wait blocks the test until the post is done.
            Task.Run(() => new HttpClient().PostAsync(backend.Url + "/tables/CategoryItem", new StringContent(row.ToString(), Encoding.UTF8, "application/json"))).Wait();

            OpenSetting("Categories");
            Phone.On<CategoryListPage>();
            // The posted category does not appear on the device until a sync.
            Assert.DoesNotContain("Site visits", Phone.Screen());
            Driver.Menu("Settings");
            Phone.On<SettingsListPage>();
            Driver.TapToolbar("Sync");
            // Sync ends with its message and no popup left. The backend then holds a notification
            // saying this device is synchronized.
            Phone.Until(() => Said.Contains("Device synchronized") && Driver.TopPopup == null, 30000);
            Driver.Settle();
            Assert.Contains(backend.Rows("NotificationItem"), n => ((string)n["NotificationText"] ?? "").StartsWith("This device is synchronized"));
            OpenSetting("Categories");
            Phone.On<CategoryListPage>();
            Phone.Until(() => Phone.Screen().Contains("Site visits"));

            // a second sync purges the device's rows again and must bring them all back
            Said.Clear();
            Driver.Menu("Settings");
            Phone.On<SettingsListPage>();
            Driver.TapToolbar("Sync");
            Phone.Until(() => Said.Contains("Device synchronized") && Driver.TopPopup == null, 30000);
            Driver.Settle();
            OpenSetting("Categories");
            Phone.On<CategoryListPage>();
            // Waiting for a default category first shows the list has been refilled before the
            // posted one is checked.
            Phone.Until(() => Phone.Screen().Contains("Worked Hours"));
            Assert.Contains("Site visits", Phone.Screen());

            // With the backend gone, sync answers with the no-connection message.
            backend.Dispose();
            Driver.Menu("Settings");
            Phone.On<SettingsListPage>();
            Driver.TapToolbar("Sync");
            Phone.Until(() => Said.Contains("No internet connection"));
        }

        [Fact]
        public void RatingPrompt_AfterStoppingAnActivity_StaysAwayOnceDeferred()
        {
            using var backend = new Backend();
            StartFree(backend);
            StartAndStopActivity();
            Phone.Until(() => HeadlessForms.Alerts.Any());
            Assert.Equal("Rate Timesheet Express", HeadlessForms.Alerts.Single().Title);
            Driver.Answer("Later");
            // Answering Later stores the deferral, so a second stop shows no alert and opens no
            // store link.
            Assert.True(Global.AppRatingDeferred);

            StartAndStopActivity();
            Driver.Wait(TimeSpan.FromSeconds(1));
            Assert.Empty(HeadlessForms.Alerts);
            Assert.Empty(Xamarin.Essentials.Launcher.Opened);
        }
    }
}
