// The program's start, the first screen, starting free without an account (J01), the flyout menu and
// online help (J49).
using System.Linq;
using TimesheetExpress.Helpers;
using TimesheetExpress.Models;
using TimesheetExpress.Views;
using Xamarin.Forms.Headless;
using Xunit;

namespace TimesheetExpress.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartFree_CreatesTheDeviceUser_AndLandsOnActivities_ThenStartsThereAgain()
        {
            using var backend = new Backend();
            var device = Phone.NewFolder("device");
            Phone.Start(backend, device);
            // A fresh device folder opens on the launch page.
            Assert.IsType<AppLaunchPage>(Driver.CurrentPage);

            Driver.Tap("GET STARTED");
            Phone.On<ActivityPage>();
            // Starting without an account creates a device-type user, who gets a welcome
            // notification and is stored on the backend.
            Assert.Equal((int)UserSubscriptionType.Device, Global.CurrentUser.UserSubscriptionType);
            Phone.Until(() => Phone.Notified("Welcome to Timesheet Express"));

            Assert.Contains(backend.Rows("UserItem"), u => (string)u["id"] == Global.CurrentUserId);

            // A second start on the same folder goes straight to activities with the stored user;
            // the logged-out flag sends the next start to the login page instead.
            Phone.Start(backend, device);
            Assert.IsType<ActivityPage>(Driver.CurrentPage);
            Assert.NotNull(Global.CurrentUser);

            LocalSettings.IsLoggedOut = true;
            Phone.Start(backend, device);
            Assert.IsType<UserLoginPage>(Driver.CurrentPage);
        }

        [Fact]
        public void FlyoutMenu_ListsItsEntries_AndOpensEachPage()
        {
            using var backend = new Backend();
            Phone.Start(backend);
            Driver.Tap("GET STARTED");
            Phone.On<ActivityPage>();

            Driver.Menu("Timesheets");
            Phone.On<TimesheetListPage>();
            // For this free user, Messages opens the plan selection page.
            Driver.Menu("Messages");
            Phone.On<UserSubscriptionSelectPage>();
            Driver.Menu("Reports");
            Phone.On<ReportPage>();
            Driver.Menu("Export");
            Phone.On<ExportPage>();
            Driver.Menu("Weekly Hours");
            Phone.On<WorkdayListPage>();
            Driver.Menu("Settings");
            Phone.On<SettingsListPage>();
            Driver.Menu("Register");
            Phone.On<UserRegistrationPage>();
            Driver.Menu("Activities");
            Phone.On<ActivityPage>();

            // Rate Us shows the rating alert, and Rate Now opens a store link.
            Driver.Menu("Rate Us");
            Assert.Equal("Rate Timesheet Express", HeadlessForms.Alerts.Single().Title);
            Driver.Answer("Rate Now");
            Assert.StartsWith("market://details", Xamarin.Essentials.Launcher.Opened.Single());
        }

        [Fact]
        public void Help_OpensTheOnlineHelp_FromTheMenuWithoutUser_AndFromActivities()
        {
            // With no backend and no user yet, help opens from the menu; the activities toolbar
            // opens a different help address.
            Phone.Start(null);
            Driver.Menu("Help");
            Assert.Equal("https://www.product-help.example/getting-started", Xamarin.Essentials.Launcher.Opened.Single());

            Driver.Tap("GET STARTED");
            Phone.On<ActivityPage>();
            Driver.TapToolbar("Help");
            Assert.Equal("https://www.worktime-help.example/getting-started", Xamarin.Essentials.Launcher.Opened.Last());
        }
    }
}
