// Test helpers: the backend replacement started in-process on 127.0.0.1, and a "phone" (a device folder) of
// the app started through the program's own start, as the README's commands do. Forms and the app keep
// process-wide state, so tests run one at a time and each start resets what the previous phone left.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using Plugin.InAppBilling;
using Rg.Plugins.Popup.Services;
using TimesheetExpress.Helpers;
using TimesheetExpress.Interfaces;
using TimesheetExpress.ViewModels;
using TimesheetExpress.Views;
using Xamarin.Forms;
using Xamarin.Forms.Headless;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimesheetExpress.Tests
{
    /// <summary>
    /// Tests run synchronously: once a phone is started the test thread is the app's UI thread, whose
    /// loop runs only while the test pumps it, so the backend starts and stops on pool threads.
    /// </summary>
    public sealed class Backend : IDisposable
    {
        readonly WebApplication app;

        public string Url { get; }
        public string DataDir { get; } = Phone.NewFolder("backend");

        public Backend()
        {
            app = Task.Run(() => global::Backend.BackendServer.StartAsync("http://127.0.0.1:0", DataDir)).Result;
            Url = global::Backend.BackendServer.Address(app);
        }

        public JArray Rows(string table) => JArray.Parse(Task.Run(() => new HttpClient().GetStringAsync(Url + "/tables/" + table)).Result);

        public void Dispose() => Task.Run(() => app.StopAsync()).Wait();
    }

    public static class Phone
    {
        public static string NewFolder(string name)
        {
            var path = Path.Combine(Path.GetTempPath(), "te-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Starts the app on the given device folder (a new one when null), as `dotnet run --project host`
        /// does, and waits for its first screen. A test that needs a subscriber passes a PaidBilling store.
        /// </summary>
        public static App Start(Backend backend, string deviceDir = null, string gpsTrack = null, string photo = null, IInAppBilling store = null)
        {
            if (HeadlessForms.Loop != null)
                Driver.Settle();   // the previous phone finishes what it was doing before this one starts
            Environment.SetEnvironmentVariable("TIMESHEET_BACKEND_URL", backend?.Url ?? "http://127.0.0.1:9");
            Environment.SetEnvironmentVariable("TIMESHEET_DEVICE_DIR", deviceDir ?? NewFolder("device"));
            Environment.SetEnvironmentVariable("TIMESHEET_GPS_TRACK", gpsTrack);
            Environment.SetEnvironmentVariable("TIMESHEET_PHOTO", photo);

            while (PopupNavigation.Instance.PopupStack.Count > 0)
                PopupNavigation.Instance.PopAsync(false).Wait();
            // a message left showing by the previous phone (its loop no longer runs) would block the next one's
            typeof(CustomToolbarContentPage).GetField("isShowing", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            Global.CurrentUser = null;
            Global.DB = null;
            Global.HasSubscription = false;
            Global.AllowSync = false;
            Global.AppRatingDeferred = false;
            ViewModelLocator.Clear();
            CrossInAppBilling.Current = store;   // null: the stand-in store, which answers unpaid
            Xamarin.Essentials.Launcher.Opened.Clear();
            Timings.DelaySlideUpClose = 300;
            if (HeadlessForms.Loop != null)
                DependencyService.Get<IAppServiceManager>().LM = null;   // a new phone gets its own GPS

            var app = Host.Program.Start();
            Until(() => !(((FlyoutPage)app.MainPage).Detail is AppLoadingPage));
            Driver.Settle();
            return app;
        }

        /// <summary>Runs the app until the condition holds (or fails the test after the timeout).</summary>
        public static void Until(Func<bool> condition, int timeoutMs = 15000)
        {
            Assert.True(HeadlessForms.Loop.RunUntil(condition, timeoutMs), "timed out waiting on:\n" + Screen());
        }

        /// <summary>Waits until the screen shows the given page type, with no busy indicator over it.</summary>
        public static T On<T>(int timeoutMs = 15000) where T : Page
        {
            Until(() => Driver.CurrentPage is T && !(Driver.TopPopup is ViewPopups.SlideupBusy), timeoutMs);
            Driver.Settle();
            Assert.Empty(HeadlessForms.Loop.Errors);   // an exception on the UI thread would crash the app
            return (T)Driver.CurrentPage;
        }

        public static string Text(string id) => Driver.Find<Element>(id) switch
        {
            Label l => l.Text,
            InputView i => i.Text,
            Button b => b.Text,
            var e => throw new InvalidOperationException(e.GetType().Name),
        };

        /// <summary>Everything the text screen prints now.</summary>
        public static string Screen() => TextScreen.Render();

        public static bool Notified(string text) => HeadlessForms.Notices.Any(x => x.Contains(text));
    }
}
