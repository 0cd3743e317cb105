// Activity timers (J09-J16): start one on a category with or without a route, stop, restart, delete and
// edit it, the map panel with my position, live route and team, and permissions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using Syncfusion.SfDataGrid.XForms;
using TimesheetExpress.Helpers;
using TimesheetExpress.Models;
using TimesheetExpress.Views;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Xamarin.Forms.Headless;
using Xunit;

namespace TimesheetExpress.Tests
{
    /// <summary>
    /// Said here is a separate list from the one in AccountTests. It is cleared only by StartFree,
    /// not in a constructor. The internal helpers can be used from other test classes.
    /// </summary>
    public class ActivityTests
    {
        /// <summary>Slide-up messages in the order they were shown (they close by themselves).</summary>
        internal static readonly List<string> Said = new List<string>();

        /// <summary>
        /// A static constructor, so the handler is attached once per class.
        /// </summary>
        static ActivityTests()
        {
            PopupNavigation.Instance.Pushing += (s, e) => Said.Add(e.Page.FindByName<Label>("labelMessage")?.Text?.Replace(Environment.NewLine, " "));
        }

        /// <summary>A drive through Sydney at about 40 km/h, one position a second; then the phone stands still.</summary>
        internal static string Track(int positions)
        {
            // Each line reads "latitude,longitude,address", moving 0.0001 degrees south and east
            // per position. i=0 gives "-33.8600,151.2000,1 George St Sydney", and i=2 gives
            // "-33.8602,151.2002,3 George St Sydney". Invariant formatting keeps a dot as the
            // decimal mark under any culture.
            var file = Path.Combine(Phone.NewFolder("gps"), "track.txt");
            File.WriteAllLines(file, Enumerable.Range(0, positions).Select(i =>
                FormattableString.Invariant($"{-33.86 - 0.0001 * i:0.0000},{151.2 + 0.0001 * i:0.0000},{i + 1} George St Sydney")));
            return file;
        }

        /// <summary>A new phone started free, on the activity page.</summary>
        internal static void StartFree(Backend backend, string gps = null)
        {
            // With gps null the phone gets no track, and the route test below relies on that to
            // see "No GPS available".
            Phone.Start(backend, gpsTrack: gps);
            Driver.Tap("GET STARTED");
            Phone.On<ActivityPage>();
            // Drops startup messages, so a test sees only the ones its own steps cause.
            Said.Clear();
        }

        /// <summary>
        /// The index counts group header rows but never matches them, so it lines up with
        /// Driver.Pick. It is -1 when no data row contains the text.
        /// </summary>
        internal static int Row(string grid, string text)
        {
            var g = Driver.Find<SfDataGrid>(grid);
            return Driver.Rows(g).FindIndex(r => !(r is Syncfusion.Data.Group) && Driver.RowText(g, r).Contains(text));
        }

        internal static string Rows(string grid)
        {
            var g = Driver.Find<SfDataGrid>(grid);
            // Joins every row's text, group headers included, one row per line.
            return string.Join("\n", Driver.Rows(g).Select(r => Driver.RowText(g, r)));
        }

        /// <summary>Start › (route switch) › the category's row.</summary>
        internal static void StartActivity(string category, bool route = false)
        {
            // Waits until Start is enabled before tapping it.
            Phone.Until(() => Driver.Find<Button>("startButton").IsEnabled);
            Driver.Tap("Start");
            Phone.On<CategorySelectPage>();
            if (route)
                Driver.Type("routeTrackSwitch", "true");
            Driver.Pick("dataGrid", Row("dataGrid", category));
            Phone.On<ActivityPage>();
        }

        /// <summary>Taps the activity's row and confirms (stop or restart).</summary>
        static void TapAndConfirm(string rowText, string question)
        {
            Driver.Pick("dataGrid", Row("dataGrid", rowText));
            Assert.Equal(question, Phone.Text("messageText"));
            Driver.Tap("OK");
        }

        /// <summary>
        /// Reads the current user's timesheet rows from the phone's database, blocking until the
        /// query completes.
        /// </summary>
        static List<TimesheetItem> Stored() =>
            Task.Run(() => Global.DB.RetrieveTimesheetActiveItems(Global.CurrentUserId, false)).Result.ToList();

        /// <summary>
        /// The cast throws if the matching row is a group header; a -1 index throws too.
        /// </summary>
        static TimesheetItem Activity(string rowText) =>
            (TimesheetItem)Driver.Rows(Driver.Find<SfDataGrid>("dataGrid"))[Row("dataGrid", rowText)];

        [Fact]
        public void RouteActivity_TracksOnTheMap_AndStopsWithItsFilteredTrack()
        {
            using var backend = new Backend();
            // 300 positions is more than the test can use up, so the phone keeps moving
            // throughout.
            StartFree(backend, Track(300));
            StartActivity("Worked Hours", route: true);

            // Three seconds of positions arrive before the map is checked.
            Driver.Wait(TimeSpan.FromSeconds(3));
            var map = Driver.Find<Map>("map");
            var pin = map.Pins.Single();
            Assert.Equal(Global.CurrentUser.UserNameUI, pin.Label);
            // The pin must agree with the user's stored latitude to 4 decimal places.
            Assert.Equal(Global.CurrentUser.GPSLatitude, pin.Position.Latitude, 4);
            Assert.EndsWith("George St Sydney", Phone.Text("addressLabel"));
            Assert.True(map.Polylines.Count >= 2);
            // After about three steps the drive is a few tens of metres, since each step is about
            // 14 m. That is well under 0.05 miles, so the label shows 0.0.
            Assert.StartsWith("Miles: 0.0", Phone.Text("liveTrackLabel"));
            // Starting a route activity uses one of the free routes.
            Assert.Equal(1, LocalSettings.AppRouteTracksUsed);

            Driver.Tap("Activities");
            TimesheetItem running = null;
            int refreshed = 0;
            Phone.Until(() =>   // the counter ticks each second, on the grid's rows of the moment
            {
                // The grid can replace its row objects. A new row restarts the count with its own
                // handler, and two ticks on one row prove the counter runs.
                if (Activity("Started") is var row && row != running)
                {
                    (running, refreshed) = (row, 0);
                    row.PropertyChanged += (s, e) => refreshed += s == running && e.PropertyName == "ActiveTimesheetWorkedHoursMinsDescription" ? 1 : 0;
                }
                return refreshed >= 2;
            });
            Assert.EndsWith("George St Sydney", running.TimesheetStartAddress);
            // Latitude falls with each position, so a value below -33.86 shows the start was taken
            // after the first fix.
            Assert.True(running.TimesheetStartLatitude < -33.86);

            // After confirming the stop, "Later" answers the question that follows.
            TapAndConfirm("Started", "Stop this activity?");
            Driver.Answer("Later");
            var stopped = Stored().Single();
            Assert.Equal(1, stopped.TimesheetStatus);
            Assert.EndsWith("George St Sydney", stopped.TimesheetStopAddress);
            // A few seconds of steps about 14 m long puts the distance between these bounds.
            Assert.True(stopped.TimesheetTrackDistance > 0.01 && stopped.TimesheetTrackDistance < 0.2);
            // The track is stored in its own record as base64 of UTF-8 JSON holding the filtered
            // locations.
            var track = Task.Run(() => Global.DB.RetrieveTimesheetItemTrack(Global.CurrentUserId, stopped.TimesheetTrackId)).Result;
            var points = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Binateq.GpsTrackFilter.Location>>(
                System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(track.TimesheetTrack)));
            Assert.True(points.Count >= 3);
            Assert.Equal(stopped.Id, track.TimesheetId);
            var (lats, lons) = (new[] { stopped.TimesheetTrackNorthWestLatitude, stopped.TimesheetTrackSouthEastLatitude },
                new[] { stopped.TimesheetTrackNorthWestLongitude, stopped.TimesheetTrackSouthEastLongitude });
            // Min and Max let the box check hold whichever corner holds the larger value.
            Assert.All(points, p => Assert.True(p.Latitude >= lats.Min() && p.Latitude <= lats.Max() && p.Longitude >= lons.Min() && p.Longitude <= lons.Max()));
        }

        [Fact]
        public void RouteTracking_NeedsGps_AndStopsAtFiveRoutesForAFreeUser()
        {
            using var backend = new Backend();
            StartFree(backend);
            StartActivity("Worked Hours", route: true);
            // Without GPS the route activity is not started, and nothing is stored.
            Phone.Until(() => Said.Contains("No GPS available"));
            Assert.Equal("No activities today", Phone.Text("activityStatusLabel"));
            Assert.Empty(Stored());

            // A one-position track, enough for route starts to succeed.
            StartFree(backend, Track(1));
            // Each start stops the running activity and uses up one more free route.
            for (int i = 0; i < 5; i++)
                StartActivity("Worked Hours", route: true);
            Assert.Equal(5, LocalSettings.AppRouteTracksUsed);
            Driver.Tap("Start");
            Phone.On<CategorySelectPage>();
            Driver.Type("routeTrackSwitch", "true");
            // At five routes the switch refuses to turn on and explains why.
            Assert.False(Driver.Find<Switch>("routeTrackSwitch").IsToggled);
            Phone.Until(() => Said.Contains("Max. 5 routes available in free version"));
            Driver.Back();
            Phone.On<ActivityPage>();
            Driver.Tap("Activities");
            Driver.Swipe("dataGrid", Row("dataGrid", "Started"));
            Driver.Tap("Delete");
            Driver.Tap("OK");
            // Deleting a route activity gives its route back, so the counter drops to 4.
            Assert.Equal(4, LocalSettings.AppRouteTracksUsed);
            Assert.Equal(4, Stored().Count);
            Driver.Tap("Start");
            Phone.On<CategorySelectPage>();
            Driver.Type("routeTrackSwitch", "true");
            // Under the limit the switch turns on again.
            Assert.True(Driver.Find<Switch>("routeTrackSwitch").IsToggled);
        }

        [Fact]
        public void Activities_AutoStop_Restart_Delete_AndEdit()
        {
            using var backend = new Backend();
            StartFree(backend);
            // Starting a second activity stops the first.
            StartActivity("Break");
            StartActivity("Worked Hours");
            Assert.True(Activity("Break").ActiveTimesheetStopped);
            Assert.True(Activity("Worked Hours").ActiveTimesheetStarted);
            // Without GPS the start address is this fixed text.
            Assert.Equal("Location Service Disabled", Activity("Break").TimesheetStartAddress);

            TapAndConfirm("Break", "Restart this activity?");
            Driver.Answer("Later");
            // A restart adds a new row instead of reopening the old one, giving 3 rows.
            Assert.Equal(3, Stored().Count);
            Assert.Equal(2, Stored().Count(x => x.TimesheetStatus == 0));

            Driver.Swipe("dataGrid", Row("dataGrid", "Break"));
            var deleted = Activity("Break");
            Driver.Tap("Delete");
            Assert.Equal("Are you sure you wish to delete this activity?", Phone.Text("messageText"));
            Driver.Tap("OK");
            Assert.DoesNotContain(Stored(), x => x.Id == deleted.Id);
            // Only TimesheetItem rows are counted, so group headers don't affect the number.
            Assert.Equal(2, Driver.Rows(Driver.Find<SfDataGrid>("dataGrid")).Count(r => r is TimesheetItem));

            Driver.Swipe("dataGrid", Row("dataGrid", "Worked Hours"));
            Driver.Tap("Edit");
            Phone.On<TimesheetItemPage>();
            Driver.Type("TimesheetNotesGeneralMulti", "Met the client");
            Driver.Type("TimesheetRateUI", "20");
            Driver.TapToolbar("Save");
            Phone.On<ActivityPage>();
            // The edited row is found by its category id "1".
            var edited = Stored().Single(x => x.CategoryId == "1");
            Assert.Equal("Met the client", edited.TimesheetNotesGeneral);
            // The typed "20" is stored as the decimal 20.
            Assert.Equal(20m, edited.TimesheetRate);
        }

        [Fact]
        public void MapPanel_AfterGrantingPermissions_ShowsMe_ButTheTeamMapNeedsAnUpgrade()
        {
            using var backend = new Backend();
            StartFree(backend, Track(1));
            Driver.Menu("Settings");
            // Picking the Permissions row grants them and stays on the settings page.
            Driver.Pick("dataGrid", Row("dataGrid", "Permissions"));
            Phone.On<SettingsListPage>();
            Driver.Menu("Activities");
            Phone.On<ActivityPage>();

            Driver.Tap("Map");
            Driver.Wait(TimeSpan.FromSeconds(2));
            // The pin sits at the track's first position, formatted to 4 decimals as in Track.
            Assert.Contains("map: pin " + Global.CurrentUser.UserNameUI + " at -33.8600,151.2000", Phone.Screen());
            Assert.Equal("1 George St Sydney", Phone.Text("addressLabel"));
            // Once permissions are granted, their label no longer appears on screen.
            Assert.DoesNotContain("permissionsLabel", Phone.Screen());
            Driver.Tap("Find team");
            Phone.Until(() => Said.Contains("Upgrade to view team map"));
            // A free user still sees only their own pin.
            Assert.Single(Driver.Find<Map>("map").Pins);
        }
    }
}
