// Reports and Excel export (J38-J41): the daily and summary charts with their totals and the report
// filter, exporting the selected members' timesheets to an .xlsx in the device folder, mailing it,
// and the export filter. The timesheets are added on the Timesheets page.
using System;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Rg.Plugins.Popup.Services;
using Syncfusion.SfChart.XForms;
using TimesheetExpress.Views;
using Xamarin.Forms;
using Xamarin.Forms.Headless;
using Xunit;

namespace TimesheetExpress.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// File name every export is expected to produce; ExportAndRead looks for exactly one file
        /// of this name, and the mail test checks it is attached in the outbox instead of left in
        /// the device folder.
        /// </summary>
        const string Export = "Timesheet Express Hours.xlsx";

        // The slide-up messages shown (they close by themselves before the screen can be read).
        static readonly System.Collections.Generic.List<string> Said = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Runs once for this class and adds a handler to the shared popup navigator: each popup
        /// pushed appends its labelMessage text, or null when it has none. Said is never cleared
        /// here, so the tests read only its last entry.
        /// </summary>
        static ReportTests()
        {
            PopupNavigation.Instance.Pushing += (s, e) => Said.Add(e.Page.FindByName<Label>("labelMessage")?.Text);
        }

        /// <summary>
        /// Signs up from the launch page's register link with a fixed password, using the given
        /// name as first name and user name; it ends on the activities page that sign-up leads to.
        /// </summary>
        static void Register(string email, string name)
        {
            Driver.Tap("lblRegister");
            Phone.On<UserRegistrationPage>();
            Driver.Type("UserEmail", email);
            Driver.Type("NewPassword", "Secret123!");
            Driver.Type("ConfirmNewPassword", "Secret123!");
            Driver.Type("UserFirstName", name);
            Driver.Type("UserLastName", "Lee");
            Driver.Type("UserName", name);
            Driver.Tap("SIGN UP");
            Phone.On<ActivityPage>();
        }

        /// <summary>
        /// Goes through the menu each time, so it can be called from any page, and adds one entry
        /// whose start and stop dates are the same day, daysAgo days before today. For example,
        /// daysAgo 10 dates both fields ten days back. It returns once the save lands on the list
        /// page.
        /// </summary>
        static void AddTimesheet(string category, string start, string stop, int daysAgo = 0, string rate = null, string notes = null)
        {
            Driver.Menu("Timesheets");
            Phone.On<TimesheetListPage>();
            Driver.TapToolbar("Add");
            Phone.On<TimesheetItemPage>();
            Driver.Type("CategoryIdLookup", category);
            Driver.Type("TimesheetStartDate", DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd"));
            Driver.Type("TimesheetStopDate", DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd"));
            Driver.Type("TimesheetStartTimeUI", start);
            Driver.Type("TimesheetStopTimeUI", stop);
            // The tap toggles the billable switch, so it is made only together with a rate;
            // entries without a rate keep the page's default.
            if (rate != null)
            {
                Driver.Type("TimesheetRateUI", rate);
                Driver.Tap("TimesheetIsBillableUI");
            }
            if (notes != null)
                Driver.Type("TimesheetNotesGeneralMulti", notes);
            Driver.TapToolbar("Save");
            Phone.On<TimesheetListPage>();
        }

        /// <summary>Opens the Export page (unless on it), taps Export Excel or Mail and reads the file made.</summary>
        static IXLWorksheet ExportAndRead(string toolbar, string folder)
        {
            // Reopening the page is skipped when it is already shown, so a selection changed in
            // the grid, as before the team test's second export, stays in effect.
            if (!(Driver.CurrentPage is ExportPage))
            {
                Driver.Menu("Export");
                Phone.On<ExportPage>();
            }
            Phone.Until(() => Driver.Rows(Driver.Find<Syncfusion.SfDataGrid.XForms.SfDataGrid>("dataGrid")).Count > 0);
            // Notices that mention the folder are counted before the tap. The export counts as
            // finished when one more such notice appears and no popup is left on top, so a notice
            // from an earlier export cannot end the wait.
            var done = HeadlessForms.Notices.Count(x => x.Contains(folder));
            Driver.TapToolbar(toolbar);
            Phone.Until(() => HeadlessForms.Notices.Count(x => x.Contains(folder)) > done && Driver.TopPopup == null);
            // Searches subfolders too, because a mailed export sits in a folder under outbox;
            // Single fails the test when there is no such file or more than one.
            var path = Directory.GetFiles(folder, Export, SearchOption.AllDirectories).Single();
            return new XLWorkbook(path).Worksheet(1);
        }

        /// <summary>
        /// Formatted text of the first 25 cells of a one-based row: index 0 is column A, index 24
        /// is column 25, and Skip(11) starts at column 12.
        /// </summary>
        static string[] Row(IXLWorksheet sheet, int row) =>
            Enumerable.Range(1, 25).Select(c => sheet.Cell(row, c).GetFormattedString()).ToArray();

        /// <summary>
        /// One entry per series: the trimmed label, a colon and the point values joined by commas.
        /// An unlabelled series, like the pie's single one, gives a bare colon, e.g. ":0.5,10.5".
        /// </summary>
        static string Points(string chart) => string.Join(" ", Driver.Find<SfChart>(chart).Series
            .Select(s => s.Label?.Trim() + ":" + string.Join(",", s.DataPoints.Select(p => p.Value))));

        [Fact]
        public void Report_ShowsHoursByDayAndCategory_AndTheFilterChangesWhatIsCounted_FreeUsersKeep14Days()
        {
            using var backend = new Backend();
            Phone.Start(backend);
            Driver.Tap("GET STARTED");
            Phone.On<ActivityPage>();
            AddTimesheet("Worked Hours", "08:30", "17:30", rate: "20");
            AddTimesheet("Break", "12:00", "12:30");
            AddTimesheet("Worked Hours", "09:00", "11:00", daysAgo: 10, rate: "20");

            Driver.Menu("Reports");
            Phone.On<ReportPage>();
            // Traced: today's 9 worked hours less the 0.5 break give 8.5; adding the break 0.5 and
            // the 2 hours ten days ago gives 11.00. Billable is 8.5 + 2 = 10.5, which is 95.45 %
            // of 11 and comes to 210.00 at rate 20.
            Assert.Equal("Total Hours: 11.00", Phone.Text("stackedTotalHoursLabel"));
            Assert.Equal("Billable Hours: 10.50 (95.45 %)", Phone.Text("stackedBillableHoursLabel"));
            Assert.EndsWith("210.00", Phone.Text("stackedAmountLabel"));
            // One series per category with one point per day, oldest first: worked hours are 2 ten
            // days ago and 8.5 today.
            Assert.Equal("Break:0.5 Worked Hours:2,8.5", Points("stackedChart"));
            Driver.Pick("tabView", 1);
            Assert.Equal("Total Hours: 11.00", Phone.Text("pieTotalHoursLabel"));
            Assert.Equal(new object[] { "Break", "Worked Hours" }, Driver.Find<SfChart>("pieChart").Series.Single().DataPoints.Select(p => p.Key));
            Assert.Equal(":0.5,10.5", Points("pieChart"));

            // A free user's filter opens on 7 days; without breaks only today's worked hours count.
            Driver.TapToolbar("Apply Filter");
            Phone.On<ReportFilterPage>();
            // With every box checked the all box is checked; clearing one category makes it
            // indeterminate, read as null. That category is checked again, and then only breaks
            // are cleared.
            Assert.True(Driver.Find<Syncfusion.XForms.Buttons.SfCheckBox>("includeAll").IsChecked);
            Driver.Tap("includeOther");
            Assert.Null(Driver.Find<Syncfusion.XForms.Buttons.SfCheckBox>("includeAll").IsChecked);
            Driver.Tap("includeOther");
            Driver.Tap("includeBreaks");
            Driver.TapToolbar("Save");
            Phone.On<ReportPage>();
            // Within seven days only today's worked entry counts. It still counts 8.5, so the
            // break is taken off the worked time even when breaks are not shown.
            Assert.Equal("Total Hours: 8.50", Phone.Text("pieTotalHoursLabel"));
            Assert.Equal(":8.5", Points("pieChart"));

            // 14 days is allowed, 30 days asks for an upgrade and keeps 14.
            Driver.TapToolbar("Apply Filter");
            Phone.On<ReportFilterPage>();
            Assert.False(Driver.Find<Syncfusion.XForms.Buttons.SfCheckBox>("includeBreaks").IsChecked);
            // The first pick is accepted. The second is refused with an upgrade message, and the
            // control stays on index 5.
            Driver.Pick("segmentControl", 5);
            Driver.Pick("segmentControl", 2);
            Assert.StartsWith("Upgrade to unlock", Said.Last());
            Assert.Equal(5, Driver.Find<Syncfusion.XForms.Buttons.SfSegmentedControl>("segmentControl").SelectedIndex);
            Driver.TapToolbar("Save");
            Phone.On<ReportPage>();
            Driver.Pick("tabView", 0);
            // Fourteen days reach the entry from ten days ago: 2 + 8.5 = 10.50, still without the
            // break.
            Assert.Equal("Total Hours: 10.50", Phone.Text("stackedTotalHoursLabel"));
            Assert.Equal("Worked Hours:2,8.5", Points("stackedChart"));

            // Only the break is left: no billable figures stay on either chart.
            Driver.TapToolbar("Apply Filter");
            Phone.On<ReportFilterPage>();
            // Worked hours and billable are cleared and breaks are checked again, so only the
            // half-hour break remains.
            Driver.Tap("includeWorkedHours");
            Driver.Tap("includeBillable");
            Driver.Tap("includeBreaks");
            Driver.TapToolbar("Save");
            Phone.On<ReportPage>();
            Assert.Equal("Total Hours: 0.50", Phone.Text("stackedTotalHoursLabel"));
            Assert.DoesNotContain("Billable", Phone.Screen());
            Driver.Pick("tabView", 1);
            Assert.DoesNotContain("Billable", Phone.Screen());
        }

        [Fact]
        public void Export_WritesTheSelectedTeamMembersTimesheetsToAnXlsxInTheDeviceFolder()
        {
            using var backend = new Backend();
            // Two registered phones on one backend: a free invitee, and a subscribed leader whose
            // team has invited the invitee. Both device folders are returned.
            var (max, lea) = TeamTests.Invited(backend);
            TeamTests.Start(backend, max);
            // On the invitee's phone: accept, then add a break and submit it so the leader can see
            // it.
            Phone.Until(() => TeamTests.Menu().Contains("Settings | 1"));   // the invitation has come
            TeamTests.OpenTeams(0);
            TeamTests.Answer("acceptButton");
            AddTimesheet("Break", "12:00", "12:30");
            var list = Driver.Find<Syncfusion.SfDataGrid.XForms.SfDataGrid>("dataGrid");
            Driver.TapToolbar("Select Items");
            Driver.Pick("dataGrid", Driver.Rows(list).FindIndex(r => Driver.RowText(list, r).Contains("12:00 - 12:30")));
            Driver.TapToolbar("Submit");
            Driver.Tap("acceptButton");   // a leader sees a member's submitted timesheets only
            // The leader's phone is started only once the backend holds the submitted entry.
            Phone.Until(() => backend.Rows("TimesheetItem").Any(r => (int)r["TimesheetApprovalStatus"] == (int)Models.ApprovalStatus.Submitted));
            TeamTests.StartLeader(backend, lea);
            AddTimesheet("Worked Hours", "08:30", "17:30", rate: "20", notes: "Site visit");

            // The leader's own pending entry comes first, then the member's submitted break.
            var sheet = ExportAndRead("Export Excel", lea);
            Assert.True(File.Exists(Path.Combine(lea, Export)));
            Assert.Equal(new[] { "User", "Status", "Type" }, Row(sheet, 1).Take(3));
            Assert.Equal("Distance", Row(sheet, 1)[24]);
            var worked = Row(sheet, 2);
            Assert.Equal(new[] { "lea", "PENDING", "Worked Hours" }, worked.Take(3));
            // Columns 12 to 16 are the 9-hour span as 09:00 and 9.00, then 540.00, the notes and
            // the user's e-mail. Columns 23 and 24 are the rate and 9 × 20 = 180.00.
            Assert.Equal(new[] { "09:00", "9.00", "540.00", "Site visit", "lea@example.com" }, worked.Skip(11).Take(5));
            Assert.Equal(new[] { "20.00", "180.00" }, worked.Skip(22).Take(2));
            // Column 7 holds a real date-time, today at 08:30, not only text.
            Assert.Equal(DateTime.Today.AddHours(8.5), sheet.Cell(2, 7).GetDateTime());
            Assert.Equal(new[] { "max", "SUBMITTED", "Break" }, Row(sheet, 3).Take(3));
            Assert.Equal(new[] { "00:30", "0.50" }, Row(sheet, 3).Skip(11).Take(2));
            // Row 4 is empty because only the two selected users' entries are written.
            Assert.True(sheet.Row(4).IsEmpty());

            // A tap takes max out of the selection.
            var grid = Driver.Find<Syncfusion.SfDataGrid.XForms.SfDataGrid>("dataGrid");
            // Tapping the member's row in the export grid deselects it. The next export stays on
            // the page and writes only the leader's entry.
            Driver.Pick("dataGrid", Driver.Rows(grid).FindIndex(r => Driver.RowText(grid, r).Contains("max")));
            sheet = ExportAndRead("Export Excel", lea);
            Assert.Equal("lea", Row(sheet, 2)[0]);
            Assert.True(sheet.Row(3).IsEmpty());
        }

        [Fact]
        public void Mail_PutsTheExportInTheOutbox_AddressedToTheUser()
        {
            using var backend = new Backend();
            var device = Phone.NewFolder("device");
            Phone.Start(backend, device);
            Register("ann@example.com", "Ann");
            AddTimesheet("Worked Hours", "08:00", "12:00");

            // The Mail tool puts the workbook, together with a mail.txt addressed to the signed-in
            // user, into a new folder under outbox and not into the device folder itself.
            var sheet = ExportAndRead("Mail", device);
            var mail = Directory.GetDirectories(Path.Combine(device, "outbox")).Single();
            Assert.Contains("To: ann@example.com", File.ReadAllText(Path.Combine(mail, "mail.txt")));
            Assert.True(File.Exists(Path.Combine(mail, Export)));
            Assert.False(File.Exists(Path.Combine(device, Export)));
            Assert.Equal(new[] { "Ann", "PENDING", "Worked Hours" }, Row(sheet, 2).Take(3));
            // Column 12 shows the four-hour span as 04:00.
            Assert.Equal("04:00", Row(sheet, 2)[11]);
        }

        [Fact]
        public void ExportFilter_IsSaved_AndApplied_FreeUsersKeep14Days()
        {
            using var backend = new Backend();
            var device = Phone.NewFolder("device");
            Phone.Start(backend, device);
            Register("ann@example.com", "Ann");
            AddTimesheet("Worked Hours", "08:30", "17:30");
            AddTimesheet("Break", "12:00", "12:30");
            AddTimesheet("Worked Hours", "09:00", "11:00", daysAgo: 20);

            Driver.Menu("Export");
            Phone.On<ExportPage>();
            Driver.TapToolbar("Apply Filter");
            Phone.On<ExportFilterPage>();
            // Breaks are cleared, and the period pick that follows is refused with an upgrade
            // message.
            Driver.Tap("includeBreaks");
            Driver.Pick("segmentControl", 2);
            Assert.StartsWith("Upgrade to unlock", Said.Last());
            Driver.TapToolbar("Save");
            Phone.On<ExportPage>();

            // Only today's worked entry is written, at its full 9 hours as 09:00: the break is
            // filtered out and the entry from twenty days ago lies outside the period kept.
            var sheet = ExportAndRead("Export Excel", device);
            Assert.Equal("Worked Hours", Row(sheet, 2)[2]);
            Assert.Equal("09:00", Row(sheet, 2)[11]);
            Assert.True(sheet.Row(3).IsEmpty());

            // Restarting on the same folder shows the filter was stored: breaks still off, worked
            // hours on, and the period index the refused pick left in place.
            Phone.Start(backend, device);
            Driver.Menu("Export");
            Phone.On<ExportPage>();
            Driver.TapToolbar("Apply Filter");
            Phone.On<ExportFilterPage>();
            Assert.False(Driver.Find<Syncfusion.XForms.Buttons.SfCheckBox>("includeBreaks").IsChecked);
            Assert.True(Driver.Find<Syncfusion.XForms.Buttons.SfCheckBox>("includeWorkedHours").IsChecked);
            Assert.Equal(6, Driver.Find<Syncfusion.XForms.Buttons.SfSegmentedControl>("segmentControl").SelectedIndex);
        }
    }
}
