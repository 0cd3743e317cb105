// Timesheets and weekly hours (J17-J26, J42, J43): browsing grouped by period and day, adding, editing,
// deleting, filling the week from the weekly hours, submitting and approving, a member's timesheets, the
// filter, a timesheet's route, defining weekly hours and the shift reminders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using Syncfusion.Data;
using Syncfusion.SfDataGrid.XForms;
using TimesheetExpress.Helpers;
using TimesheetExpress.Models;
using TimesheetExpress.ViewModels;
using TimesheetExpress.Views;
using Xamarin.Forms;
using Xamarin.Forms.Headless;
using Xunit;

namespace TimesheetExpress.Tests
{
    /// <summary>
    /// Each test builds its own Backend in a using block and starts a new phone on it. The only
    /// state the tests share is the static Said log. StartFree and Register clear it before
    /// starting a phone, so message checks only see messages shown since that start.
    /// </summary>
    public class TimesheetTests
    {
        /// <summary>Slide-up messages and popups in the order they were shown (they close by themselves).</summary>
        static readonly List<string> Said = new List<string>();

        /// <summary>
        /// A static constructor runs once, before the class is first used, so the Pushing handler
        /// is attached a single time. Attaching it in each test would record every popup once per
        /// attachment.
        /// </summary>
        static TimesheetTests()
        {
            // Records the text of the page's labelMessage label, or the page's type name when
            // there is no such label or its text is null. Entries are appended as popups are
            // pushed, so Said keeps their order and can hold the same message more than once.
            PopupNavigation.Instance.Pushing += (s, e) => Said.Add(e.Page.FindByName<Label>("labelMessage")?.Text ?? e.Page.GetType().Name);
        }

        /// <summary>
        /// Waits until the message was shown and has closed: a slide-up still open when a test ends would keep
        /// the next phone's messages from showing.
        /// </summary>
        static void Saw(string text)
        {
            // The outcome of RunUntil is not checked, so if the 30000 limit runs out, the two
            // assertions below report which condition failed: the message never appeared, or a
            // popup is still open.
            HeadlessForms.Loop.RunUntil(() => Said.Contains(text) && Driver.TopPopup == null, 30000);
            Assert.Contains(text, Said);
            Assert.Null(Driver.TopPopup);
        }

        /// <summary>
        /// Re-evaluated on every access rather than stored. A later Phone.Start that gives the
        /// locator a new view model is therefore picked up.
        /// </summary>
        static TimesheetListViewModel Vm => ViewModelLocator.TimesheetListViewModel;

        /// <summary>Taps a toolbar item once the timesheets are not busy (the pages ignore their commands while busy), and waits until its work is done.</summary>
        static void Toolbar(string text)
        {
            // Waiting before the tap matters because a tap made while busy is ignored, and the
            // test would go on as if it had worked. Waiting after lets the caller assert on
            // finished work.
            Phone.Until(() => !Vm.IsBusy);
            Driver.TapToolbar(text);
            Phone.Until(() => !Vm.IsBusy);
        }

        /// <summary>
        /// Starts a phone with no account. Passing the same device folder to a later Phone.Start is
        /// how the filter and reminder tests check what survives a restart. gpsTrack and photo are
        /// handed on for the route and photo tests.
        /// </summary>
        static void StartFree(Backend backend, string device = null, string gpsTrack = null, string photo = null)
        {
            Said.Clear();
            Phone.Start(backend, device, gpsTrack, photo);
            // The first screen's GET STARTED button leads to the ActivityPage, which the next line
            // waits for with a limit of 30000.
            Driver.Tap("GET STARTED");
            Phone.On<ActivityPage>(30000);
        }

        /// <summary>Taps a flyout entry once the menu shows it (it is rebuilt when the subscription changes).</summary>
        static void Menu(string text)
        {
            // The menu is taken as the first SfDataGrid in the flyout's visual tree. The cast
            // expects MainPage to be a FlyoutPage by this point.
            var menu = Driver.Tree(((FlyoutPage)Application.Current.MainPage).Flyout).OfType<SfDataGrid>().First();
            Phone.Until(() => Driver.Rows(menu).Any(r => Driver.RowText(menu, r).Contains(text)));
            Driver.Menu(text);
        }

        static void OpenTimesheets()
        {
            Menu("Timesheets");
            Phone.On<TimesheetListPage>();
            // Both conditions are needed. The grid can have an ItemsSource while the view model is
            // still loading, and reading rows then would see a partial list.
            Phone.Until(() => Driver.Find<SfDataGrid>("dataGrid").ItemsSource != null && !Vm.IsBusy, 30000);
        }

        /// <summary>
        /// Returns each row's text in display order. For the timesheet grid this includes group
        /// caption rows, which end with a count such as "(2)", as well as timesheet rows of the
        /// form category | start - stop | duration.
        /// </summary>
        static List<string> Rows(string grid = "dataGrid")
        {
            var g = Driver.Find<SfDataGrid>(grid);
            return Driver.Rows(g).Select(r => Driver.RowText(g, r)).ToList();
        }

        /// <summary>
        /// List.FindIndex returns the first matching index, or -1 when no row contains the text.
        /// Callers pass the result straight to Driver.Pick.
        /// </summary>
        static int Row(string text) => Rows().FindIndex(r => r.Contains(text));

        /// <summary>Adds a timesheet through the Add button as proposed (the stop of the last one plus an hour).</summary>
        static void AddTimesheet()
        {
            Toolbar("Add");
            Phone.On<TimesheetItemPage>();
            // Saves without typing anything, so the timesheet gets the proposed times. The first
            // proposal is 08:30 - 17:30 (09:00). Each later one starts at the last stop and lasts
            // an hour, so three calls give 08:30 - 17:30, 17:30 - 18:30 and 18:30 - 19:30, the
            // rows the Delete test picks.
            Toolbar("Save");
            Phone.On<TimesheetListPage>();
        }

        /// <summary>Adds the proposed workdays (the next free day, 08:30-17:30 with a break 12:30-13:00).</summary>
        internal static void AddWorkdays(int count)
        {
            Menu("Weekly Hours");
            Phone.On<WorkdayListPage>();
            // Each pass opens a new item page and saves its proposal, so count passes store count
            // workdays. The Browse and Add Week tests use 2 and get timesheets on two days.
            for (int i = 0; i < count; i++)
            {
                Toolbar("Add");
                Phone.On<WorkdayItemPage>();
                Toolbar("Save");
                Phone.On<WorkdayListPage>();
            }
        }

        /// <summary>A new phone whose user registers with e-mail; with a store that sells, she then buys the annual 4-user licence.</summary>
        static string Register(Backend backend, string name, PaidBilling store = null)
        {
            Said.Clear();
            // TeamTests.Register returns the device value that a test later passes back to
            // Phone.Start to switch to this user's phone.
            var device = TeamTests.Register(backend, name, store);
            if (store != null)
            {
                // A purchase is made only when a store is given. Saw then blocks until the
                // confirmation slide-up has closed, so it cannot hide the next step.
                TeamTests.Subscribe();
                Saw("Upgrade completed");
            }
            return device;
        }

        /// <summary>Settings › Teams on tab 0 (my memberships) or 1 (the teams I lead).</summary>
        static void OpenTeams(int tab)
        {
            Menu("Settings");
            Phone.On<SettingsListPage>();
            // The Teams entry is found by its text on the settings grid, then picked. The tab
            // index chooses which list the team page shows.
            Driver.Pick("dataGrid", Row("Teams"));
            Phone.On<TeamListPage>();
            Driver.Pick("tabView", tab);
        }

        static T Await<T>(Task<T> task)
        {
            // The headless loop keeps running while the task is pending. Result is read only after
            // IsCompleted, so it does not block. A faulted task throws its AggregateException
            // there.
            Phone.Until(() => task.IsCompleted);
            return task.Result;
        }

        /// <summary>
        /// Reads the current user's timesheets from the local database rather than the grid, so
        /// assertions see what was saved whatever the filter shows.
        /// </summary>
        static List<TimesheetItem> Stored() => Await(Global.DB.RetrieveTimesheetItems(Global.CurrentUserId)).ToList();

        [Fact]
        public void Browse_GroupsByPeriodAndDay_ExpandedOrDaily()
        {
            using var backend = new Backend();
            StartFree(backend);
            AddWorkdays(2);
            OpenTimesheets();
            Assert.Equal("Free User", Phone.Text("lblMemberName"));
            // Fills the current week from the two workdays. Each workday gives a worked-hours
            // timesheet and a break, so four timesheets on two days.
            Toolbar("Add Week");

            var days = Vm.TimesheetList.Select(x => x.TimesheetStartDate.Date).Distinct().OrderBy(x => x).ToList();
            Assert.Equal(2, days.Count);
            var rows = Rows();
            // 7 rows = 1 period caption + 2 day captions + 4 timesheets.
            Assert.Equal(7, rows.Count);
            Assert.EndsWith("(4)", rows[0]);
            // Pairing each row with its index finds the day captions at 1 and 4. The period
            // caption is at 0, the first day's two items at 2 and 3, and the second day's at 5 and
            // 6.
            Assert.Equal(new[] { 1, 4 }, rows.Select((r, i) => (r, i)).Where(x => x.r.EndsWith("(2)")).Select(x => x.i));
            Assert.Equal(2, rows.Count(r => r.StartsWith("Worked Hours | 08:30 - 17:30")));

            Toolbar("Apply Filter");
            Phone.On<TimesheetFilterPage>();
            // The segment index is FilterGrouping.Daily cast to int, so the enum's order must
            // match the control's segments.
            Driver.Pick("groupModeControl", (int)FilterGrouping.Daily);
            Driver.Tap("applyButton");
            Phone.On<TimesheetListPage>();
            Assert.Equal(5, Rows().Count);
        }

        [Fact]
        public void Add_RefusesAStopBeforeTheStart_ThenSaves_AndTheNextStartsWhereTheLastStopped()
        {
            using var backend = new Backend();
            StartFree(backend);
            OpenTimesheets();
            Toolbar("Add");
            Phone.On<TimesheetItemPage>();
            // The proposed start is 08:30, so a stop at 07:00 comes before it and the save is
            // refused.
            Driver.Type("TimesheetStopTimeUI", "07:00");
            Toolbar("Save");
            Saw("Start must be before stop");
            // The refused save did not navigate back, so the page still holds the typed values for
            // the retry.
            Assert.IsType<TimesheetItemPage>(Driver.CurrentPage);

            Driver.Type("TimesheetStopTimeUI", "16:00");
            Driver.Type("TimesheetNotesGeneralMulti", "Site visit");
            Toolbar("Save");
            Phone.On<TimesheetListPage>();
            // 07:30 is the duration from 08:30 to 16:00.
            Phone.Until(() => Rows().Contains("Worked Hours | 08:30 - 16:00 | 07:30"));

            AddTimesheet();
            // The next proposal starts at the last stop, 16:00, and runs one hour.
            Assert.Contains("Worked Hours | 16:00 - 17:00 | 01:00", Rows());
            // Ordering by start puts the first timesheet, the one with the notes, at index 0.
            var stored = Stored().OrderBy(x => x.TimesheetStartDateTime).ToList();
            Assert.Equal(2, stored.Count);
            Assert.Equal("Site visit", stored[0].TimesheetNotesGeneral);
            // TimesheetStatus is stored as an int and compared with the cast ActiveStatus value.
            Assert.All(stored, x => Assert.Equal((int)ActiveStatus.Stopped, x.TimesheetStatus));
        }

        [Fact]
        public void Edit_ChangesCategoryNotesAndPhoto_AndClearsThePhoto()
        {
            using var backend = new Backend();
            var photo = Path.Combine(Phone.NewFolder("photo"), "photo.png");
            // Writes the decoded bytes to the file whose path StartFree passes to Phone.Start as
            // the photo. Take Photo below then shows an image.
            File.WriteAllBytes(photo, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
            StartFree(backend, photo: photo);
            OpenTimesheets();
            AddTimesheet();

            Driver.Pick("dataGrid", Row("Worked Hours"));
            Phone.On<TimesheetItemPage>();
            Driver.Type("CategoryIdLookup", "Break");
            Driver.Type("TimesheetNotesGeneralMulti", "Lunch");
            Toolbar("Take Photo");
            // Reads the screen dump's timesheetImage line and takes the text after ": ". Single
            // fails if the dump has no such line or several.
            Assert.Equal("(image)", Phone.Screen().Split('\n').Single(l => l.Contains("timesheetImage:")).Split(": ")[1].Trim());
            Toolbar("Save");
            Phone.On<TimesheetListPage>();
            // Changing the category to Break keeps the times. 09:00 is 08:30 to 17:30.
            Phone.Until(() => Rows().Contains("Break | 08:30 - 17:30 | 09:00"));

            var ts = Stored().Single();
            // The category is stored as the string "2", and the description takes the category's
            // name, Break.
            Assert.Equal(("2", "Break", "Lunch"), (ts.CategoryId, ts.TimesheetDescription, ts.TimesheetNotesGeneral));
            // The image is stored apart from the timesheet and looked up by user id and image id.
            Assert.NotNull(Await(Global.DB.RetrieveTimesheetItemImage(ts.UserId, ts.TimesheetImageId)));

            Driver.Pick("dataGrid", Row("Break"));
            Phone.On<TimesheetItemPage>();
            Toolbar("Clear Image");
            Saw("Image cleared");
            Toolbar("Save");
            Phone.On<TimesheetListPage>();
            // With the same ids as before, Clear Image followed by Save leaves no stored image.
            Assert.Null(Await(Global.DB.RetrieveTimesheetItemImage(ts.UserId, ts.TimesheetImageId)));
        }

        [Fact]
        public void Delete_OneBySwipe_AndAllSelected_ClearedSelectionIsNothingToDelete()
        {
            using var backend = new Backend();
            StartFree(backend);
            OpenTimesheets();
            AddTimesheet();
            AddTimesheet();
            AddTimesheet();
            Toolbar("Select Items");
            Driver.Pick("dataGrid", Row("08:30 - 17:30"));
            Driver.Pick("dataGrid", Row("18:30 - 19:30"));
            // Clear All empties the selection of the two rows just picked, so Delete below refuses
            // with a message instead of asking.
            Toolbar("Clear All");
            Toolbar("Delete");
            Saw("No items selected");

            Toolbar("Select Items");
            // A swipe on the middle timesheet opens its delete action. The confirmation and
            // message below use the singular form.
            Driver.Swipe("dataGrid", Row("17:30 - 18:30"));
            Driver.Tap("swipeDelete");
            Assert.Equal("Are you sure you wish to delete this item?", Phone.Text("messageText"));
            Driver.Tap("acceptButton");
            Saw("1 Timesheet deleted");
            // 3 added, 1 deleted, 2 left.
            Assert.Equal(2, Stored().Count);

            Toolbar("Select All");
            Toolbar("Delete");
            // The confirmation names the number of selected items; the result message below uses
            // the plural.
            Assert.Equal("Are you sure you wish to delete 2 items?", Phone.Text("messageText"));
            Driver.Tap("acceptButton");
            Saw("2 Timesheets deleted");
            Assert.Empty(Stored());
            // Once every timesheet is gone, no caption rows remain either.
            Assert.Empty(Rows());
        }

        [Fact]
        public void AddWeek_AsksForWeeklyHoursFirst_ThenAddsWorkedHoursAndBreaksOnce()
        {
            using var backend = new Backend();
            StartFree(backend);
            OpenTimesheets();
            Toolbar("Add Week");
            // Without workdays, Add Week stores nothing and only shows this message.
            Saw("Please define weekly hours first");
            Assert.Empty(Stored());

            AddWorkdays(2);
            OpenTimesheets();
            Toolbar("Add Week");
            // The second Add Week adds nothing, since the count stays at 4: the week is filled
            // only once.
            Toolbar("Add Week");
            var stored = Stored();
            Assert.Equal(4, stored.Count);
            // Category "1" holds worked hours 08:30-17:30 and category "2" holds breaks
            // 12:30-13:00, one of each per workday.
            Assert.Equal(2, stored.Count(x => x.CategoryId == "1" && x.TimesheetStartDateTime.TimeOfDay == new TimeSpan(8, 30, 0) && x.TimesheetStopDateTime.TimeOfDay == new TimeSpan(17, 30, 0)));
            Assert.Equal(2, stored.Count(x => x.CategoryId == "2" && x.TimesheetStartDateTime.TimeOfDay == new TimeSpan(12, 30, 0) && x.TimesheetStopDateTime.TimeOfDay == new TimeSpan(13, 0, 0)));
            var start = Vm.SystemSettings.CurrentWeekStartDate.Date;
            // Every date lies in the seven-day range from the week start in the view model's
            // system settings, both ends included.
            Assert.All(stored, x => Assert.InRange(x.TimesheetStartDate.Date, start, start.AddDays(6)));
        }

        [Fact]
        public void SubmitAndUnsubmit_MyTimesheets_NothingSelectedIsRefused()
        {
            using var backend = new Backend();
            StartFree(backend);
            OpenTimesheets();
            AddTimesheet();
            AddTimesheet();
            // On one's own timesheets, no Approve item is offered.
            Assert.DoesNotContain(Driver.CurrentPage.ToolbarItems, t => t.Text == "Approve");
            Toolbar("Clear All");
            Toolbar("Submit");
            // Submit with an empty selection is refused with a message and no confirmation.
            Saw("No items selected");

            Toolbar("Select Items");
            Driver.Pick("dataGrid", Row("08:30 - 17:30"));
            Driver.Pick("dataGrid", Row("17:30 - 18:30"));
            Toolbar("Submit");
            Assert.Equal("Are you sure you wish to submit 2 items?", Phone.Text("messageText"));
            Driver.Tap("acceptButton");
            Saw("2 Timesheets submitted");
            // TimesheetApprovalStatus is stored as an int, so the enum is cast for the comparison.
            Assert.All(Stored(), x => Assert.Equal((int)ApprovalStatus.Submitted, x.TimesheetApprovalStatus));

            Toolbar("Select Items");
            Driver.Pick("dataGrid", Row("17:30 - 18:30"));
            Toolbar("Unsubmit");
            Driver.Tap("acceptButton");
            Saw("1 Timesheet unsubmitted");
            // In start order, the 08:30 timesheet stays Submitted and the 17:30 one goes back to
            // Pending.
            Assert.Equal(new[] { ApprovalStatus.Submitted, ApprovalStatus.Pending },
                Stored().OrderBy(x => x.TimesheetStartDateTime).Select(x => (ApprovalStatus)x.TimesheetApprovalStatus));
        }
        [Fact]
        public void Filter_FreeUsersKeepShortRanges_AppliedInMemory_SavedAcrossStarts()
        {
            using var backend = new Backend();
            var device = Phone.NewFolder("device");
            StartFree(backend, device);
            OpenTimesheets();
            AddTimesheet();
            Toolbar("Add");
            Phone.On<TimesheetItemPage>();
            // Ten days back, in the yyyy-MM-dd form the date fields take.
            var earlier = DateTime.Today.AddDays(-10).ToString("yyyy-MM-dd");
            Driver.Type("TimesheetStartDate", earlier);
            Driver.Type("TimesheetStopDate", earlier);
            Driver.Type("CategoryIdLookup", "Break");
            Toolbar("Save");
            Phone.On<TimesheetListPage>();
            // Counting rows with " - " counts timesheets only, because caption rows have no time
            // range.
            Assert.Equal(2, Rows().Count(r => r.Contains(" - ")));

            Toolbar("Apply Filter");
            Phone.On<TimesheetFilterPage>();
            Assert.Contains("<7 Days>", Phone.Screen());
            // For a free user, segment 2 is refused with an upgrade message and the range stays at
            // 7 days.
            Driver.Pick("segmentControl", 2);
            Saw("Upgrade to unlock" + Environment.NewLine + "more days");
            Assert.Contains("<7 Days>", Phone.Screen());
            // Segment 5 is accepted. The check after the restart shows it saved a 14-day range.
            Driver.Pick("segmentControl", 5);
            Driver.Tap("applyButton");
            Phone.On<TimesheetListPage>();
            Assert.Equal(2, Rows().Count(r => r.Contains(" - ")));

            Toolbar("Apply Filter");
            Phone.On<TimesheetFilterPage>();
            Driver.Tap("includeBreaks");
            // Turning breaks off leaves the All box partly set, shown as [-].
            Assert.Contains("includeAll: [-] All", Phone.Screen());
            Toolbar("Save");
            Phone.On<TimesheetListPage>();
            Assert.Equal(new[] { "Worked Hours | 08:30 - 17:30 | 09:00" }, Rows().Where(r => r.Contains(" - ")));

            // Restarts on the same backend and device folder, without clearing Said. The saved
            // filter should come back with the 14-day range and breaks still off.
            Phone.Start(backend, device);
            OpenTimesheets();
            Assert.Single(Rows(), r => r.Contains(" - "));
            Toolbar("Apply Filter");
            Phone.On<TimesheetFilterPage>();
            Assert.Contains("<14 Days>", Phone.Screen());
            Assert.Contains("includeBreaks: [ ] Breaks", Phone.Screen());
        }

        [Fact]
        public void Route_ShowsStartAndStopPinsAndTheTrack_AndSwitchesTheMapType()
        {
            using var backend = new Backend();
            var track = Path.Combine(Phone.NewFolder("gps"), "track.txt");
            // 300 points as invariant-culture "lat,lon" lines. Each step adds 0.00002 to latitude
            // and 0.00001 to longitude, so the track heads north-east; point 299 is at
            // 51.505980,-0.117010.
            File.WriteAllLines(track, Enumerable.Range(0, 300).Select(i => FormattableString.Invariant($"{51.5 + i * 0.00002:0.000000},{-0.12 + i * 0.00001:0.000000}")));
            StartFree(backend, gpsTrack: track);
            OpenTimesheets();
            AddTimesheet();
            Driver.Pick("dataGrid", Row("08:30"));
            Phone.On<TimesheetItemPage>();
            // A timesheet added by hand has no track, so its page shows no route button.
            Assert.DoesNotContain("routeButton", Phone.Screen());

            Menu("Activities");
            Phone.On<ActivityPage>();
            Driver.Tap("startButton");
            Phone.On<CategorySelectPage>();
            // The track switch is set before the category is picked. Picking it returns to the
            // ActivityPage.
            Driver.Type("routeTrackSwitch", "true");
            Driver.Pick("dataGrid", 1);
            Phone.On<ActivityPage>();
            Driver.Wait(TimeSpan.FromSeconds(8));
            Driver.Tap("activityPageButton");
            // Up to five tries, each waiting with a limit of 3000 for a popup after picking the
            // Started row. The loop stops as soon as one appears.
            for (int i = 0; i < 5 && Driver.TopPopup == null; i++)
            {
                Driver.Pick("dataGrid", Row("Started"));   // the page may still be busy: tap again
                HeadlessForms.Loop.RunUntil(() => Driver.TopPopup != null, 3000);
            }
            Driver.Tap("acceptButton");
            Driver.Wait(TimeSpan.FromSeconds(2));
            // Exactly one stored timesheet has a track: the one from the activity, not the one
            // added by hand.
            Assert.Single(Stored(), x => x.TimesheetHasTrack);

            OpenTimesheets();
            // FindLastIndex with the 08:30 start excluded picks the activity's row.
            Driver.Pick("dataGrid", Rows().FindLastIndex(r => r.Contains(" - ") && !r.Contains("08:30 - ")));   // the tracked one, not the added one
            Phone.On<TimesheetItemPage>();
            Driver.Tap("routeButton");
            var page = Phone.On<TimesheetItemTrackPage>();
            var map = page.FindByName<Xamarin.Forms.GoogleMaps.Map>("map");
            // Waits until the map has drawn its one polyline before the pins and positions are
            // read.
            Phone.Until(() => map.Polylines.Count == 1);
            Assert.Equal(2, map.Pins.Count);
            // The track runs north, so the second pin lies north of the first.
            Assert.True(map.Pins[1].Position.Latitude > map.Pins[0].Position.Latitude);
            Assert.True(map.Polylines[0].Positions.Count > 2);
            Assert.StartsWith("Miles: 0.0", Phone.Text("trackInfoLabel"));
            Driver.Tap("mapIcon");
            // Tapping the map icon switches the map to Hybrid.
            Assert.Equal(Xamarin.Forms.GoogleMaps.MapType.Hybrid, map.MapType);
        }

        [Fact]
        public void WeeklyHours_AddEditDelete_RefusingAStopBeforeTheStart()
        {
            using var backend = new Backend();
            StartFree(backend);
            Menu("Weekly Hours");
            Phone.On<WorkdayListPage>();
            Toolbar("Add");
            Phone.On<WorkdayItemPage>();
            Driver.Type("StopTimeUI", "08:00");
            Toolbar("Save");
            // The stop at 08:00 is before the proposed 08:30 start, so the page stays open and the
            // database stays empty.
            Assert.IsType<WorkdayItemPage>(Driver.CurrentPage);
            Assert.Empty(Await(Global.DB.RetrieveWorkdayItems(Global.CurrentUserId)));

            Driver.Type("StopTimeUI", "17:00");
            Toolbar("Save");
            Phone.On<WorkdayListPage>();
            Toolbar("Add");
            Phone.On<WorkdayItemPage>();
            Toolbar("Save");
            Phone.On<WorkdayListPage>();
            var rows = Rows();
            Assert.Equal(2, rows.Count);
            // Hours are stop minus start less the break. 17:00 - 08:30 = 8:30, less the 30-minute
            // break gives 08:00. The proposed 08:30 - 17:30 gives 9:00 - 0:30 = 08:30.
            Assert.EndsWith("08:30 - 17:00 | 08:00", rows[0]);
            Assert.EndsWith("08:30 - 17:30 | 08:30", rows[1]);

            Driver.Pick("dataGrid", 1);
            Phone.On<WorkdayItemPage>();
            Driver.Type("StartTimeUI", "09:00");
            Toolbar("Save");
            Phone.On<WorkdayListPage>();
            // 17:30 - 09:00 = 8:30, less the 30-minute break gives 08:00.
            Assert.EndsWith("09:00 - 17:30 | 08:00", Rows()[1]);

            Driver.Pick("dataGrid", 0);
            Phone.On<WorkdayItemPage>();
            Toolbar("Delete");
            Driver.Tap("acceptButton");
            Phone.On<WorkdayListPage>();
            Saw("1 Item deleted");
            Assert.Single(Rows());
            var stored = Await(Global.DB.RetrieveWorkdayItems(Global.CurrentUserId)).Single();
            // The workday left is the edited one, with its 09:00 start.
            Assert.Equal(new TimeSpan(9, 0, 0), stored.StartTime);

            Driver.Pick("dataGrid", 0);   // no break: both break times at midnight
            Phone.On<WorkdayItemPage>();
            Driver.Type("BreakStartTimeUI", "00:00");
            Driver.Type("BreakStopTimeUI", "00:00");
            Toolbar("Save");
            Phone.On<WorkdayListPage>();
            // With no break, the full 08:30 between 09:00 and 17:30 counts.
            Assert.EndsWith("09:00 - 17:30 | 08:30", Rows()[0]);
        }

        [Fact]
        public void ShiftReminders_RefusedForAFreeUser_ScheduledAndClearedForASubscriber()
        {
            using var backend = new Backend();
            var device = Phone.NewFolder("device");
            StartFree(backend, device);
            AddWorkdays(1);
            // A free user tapping Reminder on the list gets the upgrade message.
            Toolbar("Reminder");
            Saw("Upgrade to unlock" + Environment.NewLine + "reminders");
            Driver.Pick("dataGrid", 0);
            Phone.On<WorkdayItemPage>();
            Driver.Type("ShiftReminderEnabledUI", "true");
            // Turning the switch on shows the same refusal again. The wait is for a second copy in
            // Said, because the first is already there.
            Phone.Until(() => Said.Count(x => x == "Upgrade to unlock" + Environment.NewLine + "reminders") == 2 && Driver.TopPopup == null);
            // The refused switch leaves the workday's reminder flag off in the view model.
            Assert.False(ViewModelLocator.WorkdayListViewModel.CurrentItem.ShiftReminderEnabled);

            Said.Clear();
            Phone.Start(backend, device, store: new PaidBilling(PaidBilling.Yearly4Users));
            Phone.Until(() => Global.HasSubscription, 30000);
            // The cast expects the registered notification manager to be the host's, whose
            // Scheduled list the assertions read.
            var reminders = (Host.LocalNotificationManager)DependencyService.Get<Interfaces.ILocalNotificationManager>();
            Menu("Weekly Hours");
            Phone.On<WorkdayListPage>();
            Driver.Pick("dataGrid", 0);
            Phone.On<WorkdayItemPage>();
            Driver.Type("ShiftReminderEnabledUI", "true");
            Toolbar("Save");
            Saw("Reminder set");
            Assert.Equal(8, reminders.Scheduled.Count);
            // Every scheduled reminder falls between now and seven days from now.
            Assert.All(reminders.Scheduled, r => Assert.InRange(r.ReminderNotifyDateTime, DateTime.Now, DateTime.Now.AddDays(7)));
            Assert.Contains(reminders.Scheduled, r => r.ReminderType == UserReminderType.ShiftStart && r.ReminderTitle.StartsWith("Shift Reminder"));
            // The reminders read back from the device match the 8 scheduled.
            Assert.Equal(8, reminders.LoadRemindersFromDevice().Count);

            Phone.On<WorkdayListPage>();
            // With a subscription, Reminder on the list now succeeds.
            Toolbar("Reminder");
            Saw("Reminders set");
            Driver.Pick("dataGrid", 0);
            Phone.On<WorkdayItemPage>();
            Driver.Type("ShiftReminderEnabledUI", "false");
            Toolbar("Save");
            Saw("Reminder cleared");
            // Turning the switch off and saving removes all scheduled reminders.
            Assert.Empty(reminders.Scheduled);
        }

        [Fact]
        public void Leader_ViewsAMembersTimesheets_ApprovesUnapprovesAndRefreshes_AFreeUserMayNotSearchMembers()
        {
            using var backend = new Backend();
            var max = Register(backend, "max");
            OpenTimesheets();
            Toolbar("Search Members");
            // Searching members is refused for a free user.
            Saw("Upgrade to unlock" + Environment.NewLine + "teams");

            // This second user registers with a store that sells, buys a licence, then creates the
            // team and invites the first user.
            var lea = Register(backend, "lea", new PaidBilling());
            OpenTeams(1);
            Toolbar("Add Team");
            Phone.On<TeamItemPage>();
            Driver.Type("TeamName", "Crew");
            Toolbar("Save");
            Phone.On<TeamListPage>();
            Driver.Pick("teamsDataGrid", 0);
            Phone.On<TeamItemPage>();
            Driver.Pick("tabView", 1);
            Toolbar("Add Member");
            Phone.On<TeamMemberInvitationPage>();
            Driver.Type("userEmail", "max@example.com");
            Driver.Tap("sendInvitationButton");
            Saw("Member invitation sent");

            Said.Clear();
            // Passing the first user's device value back to Phone.Start switches to that user's
            // phone.
            Phone.Start(backend, max);
            OpenTeams(0);
            Driver.Pick("teamMembershipDataGrid", 0);
            Driver.Tap("acceptButton");
            Saw("Invitation accepted");
            OpenTimesheets();
            AddTimesheet();
            AddTimesheet();
            Toolbar("Select Items");
            Driver.Pick("dataGrid", Row("08:30 - 17:30"));
            Driver.Pick("dataGrid", Row("17:30 - 18:30"));
            Toolbar("Submit");
            Driver.Tap("acceptButton");
            // Polls the backend's rows rather than the phone until both submissions have arrived
            // there.
            Phone.Until(() => backend.Rows("TimesheetItem").Count(r => (int)r["TimesheetApprovalStatus"] == (int)ApprovalStatus.Submitted) == 2, 30000);
            // Kept to find the approval notification addressed to this user later.
            var maxId = Global.CurrentUserId;

            Said.Clear();
            Phone.Start(backend, lea, store: new PaidBilling(PaidBilling.Yearly4Users));
            Phone.Until(() => Global.HasSubscription, 30000);
            OpenTimesheets();
            // On the leader's own list, Submit is offered.
            Assert.Contains(Driver.CurrentPage.ToolbarItems, t => t.Text == "Submit");
            Toolbar("Search Members");
            Phone.On<TeamMemberSelectPage>();
            Driver.Pick("dataGrid", Row("max"));
            Phone.On<TimesheetListPage>();
            Phone.Until(() => Rows().Count(r => r.Contains(" - ")) == 2);
            Assert.Equal("max", Phone.Text("lblMemberName"));
            // On a member's list, Submit is not offered.
            Assert.DoesNotContain(Driver.CurrentPage.ToolbarItems, t => t.Text == "Submit");

            Toolbar("Select All");
            Toolbar("Approve");
            Driver.Tap("acceptButton");
            Saw("2 Timesheets approved");
            Phone.Until(() => backend.Rows("TimesheetItem").All(r => (int)r["TimesheetApprovalStatus"] == (int)ApprovalStatus.Approved), 30000);
            // Approving also stores a notification row for the member's user id.
            Phone.Until(() => backend.Rows("NotificationItem").Any(r => (string)r["UserId"] == maxId && ((string)r["NotificationText"]).Contains("has approved 2 timesheets")));

            Toolbar("Select Items");
            Driver.Pick("dataGrid", Row("17:30 - 18:30"));
            Toolbar("Unapprove");
            Driver.Tap("acceptButton");
            Saw("1 Timesheet unapproved");
            // One of the two timesheets goes back to Pending on the backend.
            Phone.Until(() => backend.Rows("TimesheetItem").Count(r => (int)r["TimesheetApprovalStatus"] == (int)ApprovalStatus.Pending) == 1, 30000);

            // a timesheet max saved meanwhile on another phone arrives with the refresh
            var copy = (Newtonsoft.Json.Linq.JObject)backend.Rows("TimesheetItem").First().DeepClone();
            // Cloning the first backend row and giving it a new id yields a third timesheet for
            // the same member, posted directly to the TimesheetItem table.
            copy["id"] = Guid.NewGuid().ToString();
            MessageTests.Write(System.Net.Http.HttpMethod.Post, backend.Url + "/tables/TimesheetItem", copy);
            // A pull to refresh reloads the member's timesheets. The next lines wait for it to
            // finish and for the third row to appear, with the member still shown.
            Driver.Tap("pulltorefresh");
            Phone.Until(() => !Driver.Find<Syncfusion.SfPullToRefresh.XForms.SfPullToRefresh>("pulltorefresh").IsRefreshing);
            Phone.Until(() => Rows().Count(r => r.Contains(" - ")) == 3);
            Assert.Equal("max", Phone.Text("lblMemberName"));
        }
    }
}
