/*
 * Holds the state behind the team screens: the teams the current user leads, the teams they belong
 * to and their members. It also carries out the membership, delete, save and export actions
 * through DB. RetrieveTeams loads every team for the user under SyncSemaphore and splits them into
 * TeamList and TeamMembershipList, and most other actions work on CurrentTeam or
 * CurrentTeamMembership, which callers set first. ExportSelectedMembers needs vmt and its
 * SystemSettings, which RetrieveTeamMembersForExport and RetrieveTeamMembersForShare set up; it
 * gathers each selected member's filtered timesheets on a background task and hands them to
 * ExportToExcel to build the workbook. Progress goes back to the UI through
 * ProgressMessageEventHandler on the main thread, and exportCancelSource lets CancelExport stop a
 * running export.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.IO;
using Xamarin.Forms;

using TimesheetExpress.Models;
using TimesheetExpress.Interfaces;
using TimesheetExpress.Helpers;
using TimesheetExpress.Extensions;

using Syncfusion.Data.Extensions;
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.XlsIO;

using Microsoft.AppCenter.Analytics;
using Plugin.InAppBilling;
using Plugin.Media;
using Plugin.Permissions;


namespace TimesheetExpress.ViewModels {
    /// <summary>
    /// DB, SyncSemaphore and IsBusy are not declared in this class, so they come from
    /// ViewModelBase; the current user is read from the static Global throughout.
    /// </summary>
    public class TeamListViewModel : ViewModelBase {

        #region Fields

        /// <summary>
        /// Token source of the latest export. It is null until the first export, is replaced by
        /// ExportSelectedMembers at each start after the old one is disposed, and is cancelled by
        /// CancelExport.
        /// </summary>
        private CancellationTokenSource exportCancelSource;

        /// <summary>
        /// Public state flags. Among the methods here only IsDeletingTeamSingle, IsExporting and
        /// IsInitializing are written, and only IsInitializing is read, as the re-entry guard in
        /// InitializeTeams.
        /// </summary>
        public bool HasPermissionImage;
        public bool HasPermissionStorage;
        public bool IsAddingTeam;
        public bool IsDataRetrieved;
        public bool IsDeletingTeamSingle;
        public bool IsEditingImage;
        public bool IsEditingTeam;
        public bool IsEditingTeamMember;
        public bool IsExporting;
        public bool IsFiltering;
        public bool IsGridSwiping;
        public bool IsImageRetrieved;
        public bool IsInitializing;
        public bool IsForceSelectAll;
        public bool IsSelectingMember;

        /// <summary>
        /// Supplies RetrieveTimesheetExportData and SystemSettings for export.
        /// ExportSelectedMembers and ExportToExcel dereference it, so it must be non-null before
        /// they run; the two RetrieveTeamMembersFor methods assign it from ViewModelLocator.
        /// </summary>
        public ExportViewModel vmt;

        #endregion

        #region Bindable Properties

        public TeamMemberItem CurrentSwipeMember { get; set; }

        public TeamItem CurrentSwipeTeam { get; set; }

        /// <summary>
        /// Team the member operations act on. SaveTeamMemberItem copies its Id and name into each
        /// saved member, the delete methods remove from its Members, and SaveTeamItem marks it
        /// selected.
        /// </summary>
        public TeamItem CurrentTeam { get; set; }

        /// <summary>
        /// A team the current user belongs to; AcceptTeamMembership and DeclineTeamMembership
        /// change the user's row in its Members and copy the result onto its display fields.
        /// </summary>
        public TeamItem CurrentTeamMembership { get; set; }

        public TeamMemberItem CurrentTeamMember { get; set; }

        /// <summary>
        /// A new list is assigned at each export start and filled by the background task, so
        /// readers see it grow while members are being gathered.
        /// </summary>
        public List<TimesheetItem> ExportTimesheets { get; set; }

        /// <summary>
        /// Teams whose UserId is the current user, set by RetrieveTeams; CreateNewTeamName numbers
        /// new teams from its count.
        /// </summary>
        public ObservableCollection<TeamItem> TeamList { get; set; }

        /// <summary>
        /// Members used by export. ExportSelectedMembers picks the selected ones, and ExportToExcel
        /// looks up each timesheet's member here by MemberId to get the name and email for its row.
        /// </summary>
        public ObservableCollection<TeamMemberItem> TeamMemberList { get; set; }

        /// <summary>
        /// Teams owned by other users, split off by RetrieveTeams from the same fetch as TeamList.
        /// </summary>
        public ObservableCollection<TeamItem> TeamMembershipList { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Starts with IsForceSelectAll on and IsImageRetrieved off; the collections stay null
        /// until RetrieveTeams or a caller assigns them.
        /// </summary>
        public TeamListViewModel() {
            IsImageRetrieved = false;
            IsForceSelectAll = true;
        }

        #endregion

        #region Methods

        #region User Actions

        /// <summary>
        /// Marks the current user's row in CurrentTeamMembership as a full member, saves it, sends
        /// the leader a message and pushes, then copies the new status onto the team for display.
        /// Returns false with no changes when the team, its Members or the user is missing, or when
        /// the user's row has no TeamLeaderId.
        /// </summary>
        public async Task<bool> AcceptTeamMembership() {
            if (CurrentTeamMembership != null
                && CurrentTeamMembership.Members != null
                && Global.CurrentUser != null) {
                TeamMemberItem teamMember = CurrentTeamMembership.Members.Where(x => x.MemberId == Global.CurrentUserId).FirstOrDefault();
                if (teamMember != null && !string.IsNullOrEmpty(teamMember.TeamLeaderId)) {
                    teamMember.MemberStatus = (int)MemberStatus.Member;
                    teamMember.CanSendPush = true;
                    await DB.SaveTeamMemberItem(teamMember);
                    await DB.SendMessage(teamMember.TeamLeaderId, teamMember.MemberName + " has joined \"" + teamMember.TeamName + "\"");
                    await DB.PushAllAsync(true);
                    // The team keeps its own copy of the user's status fields, so they are copied
                    // from the member row before totals and bindings are refreshed.
                    CurrentTeamMembership.UserMembershipStatus = teamMember.MemberStatus;
                    CurrentTeamMembership.UserMembershipStatusDescription = teamMember.TeamMemberStatusDescription;
                    CurrentTeamMembership.UserMembershipStatusDescriptionColor = teamMember.TeamMemberStatusDescriptionColor;
                    CurrentTeamMembership.CalculateTotals();
                    CurrentTeamMembership.RefreshUI();
                    // The subscription refresh is not awaited, so the method returns true without
                    // waiting for it.
                    InAppBilling.UpdateSubscriptionStatusBackground(Global.CurrentUser, false, true, false, true, false, null);
                    return true;
                }
            }
            return false;
        }

        public void CancelExport() {
            if (this.exportCancelSource != null && !this.exportCancelSource.IsCancellationRequested) {
                this.exportCancelSource.Cancel();
            }
        }

        /// <summary>
        /// Builds "Team " plus the first non-empty of UserName, UserFirstName and UserLastName,
        /// then a number one above the TeamList count. For example, with UserName Crew and two
        /// teams listed the result is Team Crew 3, while an empty or null TeamList adds no number.
        /// A null team returns "Team " alone; otherwise Global.CurrentUser must not be null.
        /// </summary>
        public string CreateNewTeamName(TeamItem team) {
            string name = "Team ";
            if (team != null) {
                if (!string.IsNullOrEmpty(Global.CurrentUser.UserName)) {
                    name += Global.CurrentUser.UserName;
                }
                else if (!string.IsNullOrEmpty(Global.CurrentUser.UserFirstName)) {
                    name += Global.CurrentUser.UserFirstName;
                }
                else if (!string.IsNullOrEmpty(Global.CurrentUser.UserLastName)) {
                    name += Global.CurrentUser.UserLastName;
                }
                if (this.TeamList != null && this.TeamList.Count > 0) {
                    name += " " + (this.TeamList.Count() + 1).ToString();
                }
            }
            return name;
        }

        /// <summary>
        /// Same steps as AcceptTeamMembership, but the status becomes Declined and the leader is
        /// told the member has left.
        /// </summary>
        public async Task<bool> DeclineTeamMembership() {
            if (Global.CurrentUser != null && CurrentTeamMembership != null) {
                TeamMemberItem teamMember = CurrentTeamMembership.Members.Where(x => x.MemberId == Global.CurrentUserId).FirstOrDefault();
                if (teamMember != null && !string.IsNullOrEmpty(teamMember.TeamLeaderId)) {
                    teamMember.CanSendPush = true;
                    teamMember.MemberStatus = (int)MemberStatus.Declined;
                    await DB.SaveTeamMemberItem(teamMember);
                    await DB.SendMessage(teamMember.TeamLeaderId, teamMember.MemberName + " has left \"" + teamMember.TeamName + "\"");
                    await DB.PushAllAsync(true);
                    CurrentTeamMembership.UserMembershipStatus = teamMember.MemberStatus;
                    CurrentTeamMembership.UserMembershipStatusDescription = teamMember.TeamMemberStatusDescription;
                    CurrentTeamMembership.UserMembershipStatusDescriptionColor = teamMember.TeamMemberStatusDescriptionColor;
                    CurrentTeamMembership.CalculateTotals();
                    CurrentTeamMembership.RefreshUI();
                    InAppBilling.UpdateSubscriptionStatusBackground(Global.CurrentUser, false, true, false, true, false, null);
                    return true;
                }
            }
            return false; 
        }

        /// <summary>
        /// Deletes every selected team from storage and from TeamList, then pushes once and returns
        /// how many were removed. TeamList must not be null.
        /// </summary>
        public async Task<int> DeleteSelectedTeamItems() {

            int deleteCount = 0;


            // Walks backwards so that removing item i does not shift the indices still to be
            // visited; a forward loop would skip the item after each removal.
            for (int i = this.TeamList.Count - 1; i >= 0; i--) {
                if (TeamList[i].IsSelected) {
                    await DB.DeleteTeamItem(team: TeamList[i]);
                    TeamList.Remove(TeamList[i]);
                    deleteCount++;
                }
            }

            // A single push after all deletes; it runs even when nothing was selected.
            await DB.PushAllAsync(true);
            
            return deleteCount;

        }

        /// <summary>
        /// Deletes each selected member of CurrentTeam and sends each a removal message, then
        /// pushes once and recalculates the team's totals. Returns the number removed, or 0 with no
        /// changes when there is no current user.
        /// </summary>
        public async Task<int> DeleteSelectedTeamMemberItems() {

            int deleteCount = 0;

            if (Global.CurrentUser != null) {

                List<string> currentTeamMemberIds = this.CurrentTeam.Members.Where(x => x.IsSelected).Select(x => x.MemberId).Distinct().Reverse().ToList();

                // Backwards for the same reason as in DeleteSelectedTeamItems:
                // DeleteTeamMemberItem removes the member from this same Members list.
                for (int i = this.CurrentTeam.Members.Count - 1; i >= 0; i--) {
                    if (this.CurrentTeam.Members[i].IsSelected) {

                        // Name and id are read before the delete, because afterwards index i no
                        // longer points at this member.
                        string teamName = this.CurrentTeam.Members[i].TeamName;
                        string teamMemberId = this.CurrentTeam.Members[i].MemberId;
                        await DeleteTeamMemberItem(this.CurrentTeam.Members[i]);
                        await DB.SendMessage(teamMemberId, "You have been removed from \"" + teamName + "\"");

                        deleteCount++;

                    }
                }

                await DB.PushAllAsync(true);
                this.CurrentTeam.CalculateTotals();
                this.CurrentTeam.RefreshUI();

            }

            return deleteCount;

        }

        /// <summary>
        /// Sets IsDeletingTeamSingle for callers, then deletes the team, pushes, and finally drops
        /// the team from TeamList.
        /// </summary>
        public async Task DeleteTeamItemSingle(TeamItem team) {
            IsDeletingTeamSingle = true;
            await DB.DeleteTeamItem(team);
            await DB.PushAllAsync(true);
            TeamList.Remove(team);
        }

        /// <summary>
        /// Removes the member from storage and from CurrentTeam.Members without pushing; callers
        /// push afterwards, as DeleteSelectedTeamMemberItems does. Does nothing when there is no
        /// current user.
        /// </summary>
        public async Task DeleteTeamMemberItem(TeamMemberItem teamMember) {
            if (Global.CurrentUser != null) {
                await DB.DeleteTeamMemberItem(teamMember: teamMember);
                this.CurrentTeam.Members.Remove(teamMember);
            }
        }

        /// <summary>
        /// Receives export progress events; they are raised only through DoOnProgressMessage.
        /// </summary>
        public EventHandler<ProgressMessageArgs> ProgressMessageEventHandler;

        /// <summary>
        /// The export sends progress from a Task.Run worker, so each event is posted to the main
        /// thread before the handler runs; if no handler is attached at that moment the event is
        /// dropped.
        /// </summary>
        public void DoOnProgressMessage(ProgressMessageArgs eventArgs) {
            Device.BeginInvokeOnMainThread(() => {
                ProgressMessageEventHandler?.Invoke(this, eventArgs);
            });
        }

        /// <summary>
        /// Runs on a thread-pool task that nobody awaits. Only team messages trigger an incremental
        /// team sync and a badge refresh, any exception from them is swallowed, and a null argument
        /// does nothing.
        /// </summary>
        public void DoOnMessageReceived(MessageEventArgs e) {
            if (e != null) {
                Task.Run(async () => {
                    try {
                        if (e.IsTeamMessage) {
                            await DB.SyncTeamsAsync(userId: Global.CurrentUserId, isSilent: false, isFullSync: false, messageArgs: e);
                            await DB.RefreshBadgeUI();
                        }
                    }
                    catch {
                    }
                });
            }
        }

        /// <summary>
        /// Starts exporting the selected members' timesheets on a background task and returns
        /// without waiting. Any earlier export is cancelled and its token source disposed before a
        /// new one is made. The task collects each member's filtered timesheets, reporting progress
        /// per member, then passes the whole list to ExportToExcel.
        /// </summary>
        public int ExportSelectedMembers(bool isMailOnly = false) {

            this.CancelExport();

            int currentRecord = 0;

            // Rows are matched by MemberId, so any row sharing an id with a selected row is
            // included too, even if that row itself is not selected.
            List<string> memberIds = TeamMemberList.Where(x => x.IsSelected).Select(x => x.MemberId).Distinct().ToList();
            List<TeamMemberItem> selectedMembers = TeamMemberList.Where(x => memberIds.Contains(x.MemberId)).ToList();

            // The same new list is stored in ExportTimesheets and captured by the task, so the
            // task fills the property's list.
            var exportTimesheets = this.ExportTimesheets = new List<TimesheetItem>();

            this.IsExporting = true;

            if (exportCancelSource != null) {
                exportCancelSource.Dispose();
            }

            // The task captures this local rather than the field, so when a later export replaces
            // the field, this run still checks its own source.
            var cancelSource = this.exportCancelSource = new CancellationTokenSource();

            Task.Run(async () => {

                try {

                    // Sends the start signal, the busy text, then 0% with the member count as the
                    // total number of parts.
                    this.DoOnProgressMessage(new ProgressMessageArgs() { IsStarting = true });
                    this.DoOnProgressMessage(new ProgressMessageArgs() { IsBusyMessage = true, BusyMessage = "Preparing..." });
                    this.DoOnProgressMessage(new ProgressMessageArgs() { IsProgressMessage = true, ProgressMessage = "0%", CurrentPart = 0, TotalParts = selectedMembers.Count });

                    foreach (TeamMemberItem member in selectedMembers) {

                        List<TimesheetItem> ts = await this.vmt.RetrieveTimesheetExportData(userId: member.MemberId);
                        // Every timesheet is first hidden and then run through FilterTimesheet
                        // with the export settings; only those left with IsVisible true are kept.
                        ts.ToList().ForEach(x => x.IsVisible = false);
                        ts.ToList().ForEach(x => x.FilterTimesheet(this.vmt.SystemSettings));
                        ts = ts.Where(x => x.IsVisible == true).ToList();
                        exportTimesheets.AddRange(ts);
                        
                        currentRecord++;

                        // Checked after the member's data is added, so the member in progress is
                        // still included; the loop then stops, but the workbook step below still
                        // runs.
                        if (cancelSource.IsCancellationRequested) {
                            break;
                        }

                        // Percentage of members done, in decimal. With 3 members it is 100 × 1 / 3
                        // = 33.33 after the first, shown as 33%, and 100% after the third.
                        decimal progress = (new decimal(100) * currentRecord) / selectedMembers.Count;
                        this.DoOnProgressMessage(new ProgressMessageArgs() { IsProgressMessage = true, ProgressMessage = progress.ToString("0") + "%", CurrentPart = currentRecord, TotalParts = selectedMembers.Count });

                    }

                    // Short pause before the progress display is reset for the workbook stage.
                    await Task.Delay(500);

                    this.DoOnProgressMessage(new ProgressMessageArgs() { IsResetting = true });

                    this.DoOnProgressMessage(new ProgressMessageArgs() { IsBusyMessage = true, BusyMessage = "Exporting..." });

                    // Receives the shared list and the same token source, so cancelling also stops
                    // the workbook loop.
                    await this.ExportToExcel(timesheets: exportTimesheets, totalRecords: exportTimesheets.Count, isMailOnly: isMailOnly, cancelSource: cancelSource);

                    this.DoOnProgressMessage(new ProgressMessageArgs() { IsCompleting = true });

                    this.IsBusy = false;

                }
                catch (Exception ex) {
                    // On failure the progress display is closed and IsBusy cleared before the
                    // exception is rethrown inside the task.
                    this.DoOnProgressMessage(new ProgressMessageArgs() { IsCompleting = true });
                    this.IsBusy = false;
                    throw ex;
                }

            }, cancelSource.Token);

            return currentRecord;

        }

        /// <summary>
        /// Writes the timesheets to a one-sheet workbook with a styled header row and one row per
        /// timesheet whose member is found, then queues a save-and-view on the main thread. Returns
        /// false when cancelled part way. Otherwise it returns result, which starts as true and is
        /// reassigned only inside the queued main-thread call.
        /// </summary>
        public async Task<bool> ExportToExcel(List<TimesheetItem> timesheets, int totalRecords, bool isMailOnly = false, CancellationTokenSource cancelSource = null) {

            bool result = true;

            int currentRecord = 0;
            // Row 1 is the header and data starts at row 2. Cell indices are 1-based, so column +
            // 24 is the 25th column.
            int row = 1;
            int column = 1;

            // With totalRecords 0 this is 0 / 0, which is NaN in double arithmetic, so the first
            // message below is skipped; any other count gives 0%.
            double percentComplete = (double)currentRecord / (double)totalRecords * 100;

            string dateFormatString = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
            // The AM/PM designator is stripped from the short time pattern, so a pattern such as
            // h:mm tt becomes h:mm followed by a space; the date-time format joins the short date
            // pattern to that time pattern.
            string dateTimeFormatString = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Replace("tt", "");
            string timeFormatString = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Replace("tt", "");

            if (!double.IsNaN(percentComplete)) {
                this.DoOnProgressMessage(new ProgressMessageArgs() { IsProgressMessage = true, ProgressMessage = percentComplete.ToString("0") + "%", CurrentPart = currentRecord, TotalParts = totalRecords });
            }

            // Images are loaded only when the filter settings include them. The load must finish
            // before rows are written, because each row reads TimesheetImage.
            if (this.vmt.SystemSettings.FilterIncludesImages) {
                await this.RetrieveTimesheetImages(timesheets: timesheets);
            }

            // The engine is disposed at the end of this block, including on the early returns
            // inside the loop.
            using (ExcelEngine excelEngine = new ExcelEngine()) {

                excelEngine.Excel.DefaultVersion = ExcelVersion.Excel2016;
                IWorkbook workbook = excelEngine.Excel.Workbooks.Create(1);

                IWorksheet worksheet = workbook.Worksheets[0];

                worksheet.IsGridLinesVisible = false;

                worksheet.Range[row, column].Text = "User";
                worksheet.Range[row, column + 1].Text = "Status";
                worksheet.Range[row, column + 2].Text = "Type";
                worksheet.Range[row, column + 3].Text = "Start Date Desc";
                worksheet.Range[row, column + 4].Text = "Start Date";
                worksheet.Range[row, column + 5].Text = "Start Time";
                worksheet.Range[row, column + 6].Text = "Start Date/Time";
                worksheet.Range[row, column + 7].Text = "Stop Date Desc";
                worksheet.Range[row, column + 8].Text = "Stop Date";
                worksheet.Range[row, column + 9].Text = "Stop Time";
                worksheet.Range[row, column + 10].Text = "Stop Date/Time";
                worksheet.Range[row, column + 11].Text = "Hours/Mins";
                worksheet.Range[row, column + 12].Text = "Hours/Mins Decimal";
                worksheet.Range[row, column + 13].Text = "Total Mins";
                worksheet.Range[row, column + 14].Text = "Notes";
                worksheet.Range[row, column + 15].Text = "User Id";
                worksheet.Range[row, column + 16].Text = "Image";
                worksheet.Range[row, column + 17].Text = "Start GPS";
                worksheet.Range[row, column + 18].Text = "Start Address";
                worksheet.Range[row, column + 19].Text = "Stop GPS";
                worksheet.Range[row, column + 20].Text = "Stop Address";
                worksheet.Range[row, column + 21].Text = "Inc. Sales Tax";
                worksheet.Range[row, column + 22].Text = "Rate";
                worksheet.Range[row, column + 23].Text = "Value";
                worksheet.Range[row, column + 24].Text = "Distance";

                // Styles all 25 header cells at once: white 14-point text on a sea-green fill,
                // centred.
                worksheet.Range[row, column, row, column + 24].CellStyle.Font.Bold = false;
                worksheet.Range[row, column, row, column + 24].CellStyle.Font.Size = 14;
                worksheet.Range[row, column, row, column + 24].CellStyle.Font.Color = ExcelKnownColors.White;
                worksheet.Range[row, column, row, column + 24].CellStyle.Color = Syncfusion.Drawing.Color.LightSeaGreen;
                worksheet.Range[row, column, row, column + 24].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                row++;

                foreach (TimesheetItem timesheet in timesheets) {

                    // Checked before each timesheet; returning here leaves the workbook unsaved.
                    if (cancelSource != null && cancelSource.IsCancellationRequested) {
                        return false;
                    }

                    // A timesheet with no matching member writes nothing and advances neither row
                    // nor currentRecord, so progress can stop short of 100%.
                    TeamMemberItem user = this.TeamMemberList.Where(x => x.MemberId == timesheet.UserId).FirstOrDefault();

                    if (user != null) {

                        worksheet.Range[row, column].Text = user.MemberName;
                        worksheet.Range[row, column + 1].Text = timesheet.TimesheetApprovalStatusDescription;
                        worksheet.Range[row, column + 2].Text = timesheet.CategoryDescription;
                        // Start and stop each appear four ways: a readable text description, then
                        // date, time and full date-time as real date values with culture-based
                        // number formats.
                        worksheet.Range[row, column + 3].Text = timesheet.TimesheetStartDate.ToHumanDateMedium();
                        worksheet.Range[row, column + 4].DateTime = timesheet.TimesheetStartDate;
                        worksheet.Range[row, column + 4].NumberFormat = dateFormatString;
                        worksheet.Range[row, column + 5].DateTime = timesheet.TimesheetStartDateTime;
                        worksheet.Range[row, column + 5].NumberFormat = timeFormatString;
                        worksheet.Range[row, column + 6].DateTime = timesheet.TimesheetStartDateTime;
                        worksheet.Range[row, column + 6].NumberFormat = dateTimeFormatString;
                        worksheet.Range[row, column + 7].Text = timesheet.TimesheetStopDate.ToHumanDateMedium();
                        worksheet.Range[row, column + 8].DateTime = timesheet.TimesheetStopDate;
                        worksheet.Range[row, column + 8].NumberFormat = dateFormatString;
                        worksheet.Range[row, column + 9].DateTime = timesheet.TimesheetStopDateTime;
                        worksheet.Range[row, column + 9].NumberFormat = timeFormatString;
                        worksheet.Range[row, column + 10].DateTime = timesheet.TimesheetStopDateTime;
                        worksheet.Range[row, column + 10].NumberFormat = dateTimeFormatString;
                        worksheet.Range[row, column + 11].Text = timesheet.TimesheetWorkedHoursMinsDescription;
                        // Worked time is written as decimal hours and as minutes; 90 minutes gives
                        // 1.50 and 90.00.
                        worksheet.Range[row, column + 12].Number = timesheet.TimesheetWorkedHoursMins.TotalMinutes / 60;
                        worksheet.Range[row, column + 12].CellStyle.NumberFormat = "0.00";
                        worksheet.Range[row, column + 13].Number = timesheet.TimesheetWorkedHoursMins.TotalMinutes;
                        worksheet.Range[row, column + 13].CellStyle.NumberFormat = "0.00";
                        worksheet.Range[row, column + 14].Text = timesheet.TimesheetNotesGeneral;
                        worksheet.Range[row, column + 15].Text = user.MemberEmail;

                        // The GPS and image columns between these are filled further down, and
                        // only when that data exists.
                        worksheet.Range[row, column + 18].Text = timesheet.TimesheetStartAddress;
                        worksheet.Range[row, column + 20].Text = timesheet.TimesheetStopAddress;

                        // Failures inside this try are ignored. An error here leaves the remaining
                        // cells of this block empty but does not stop the row.
                        try {
                            worksheet.Range[row, column + 21].Boolean = timesheet.TimesheetIncludesTax;
                            worksheet.Range[row, column + 22].Number = (double)timesheet.TimesheetRate;
                            worksheet.Range[row, column + 22].CellStyle.NumberFormat = "0.00";
                            // Value is rate times decimal hours; a rate of 20 over 90 minutes
                            // gives 20 × 1.5 = 30.00.
                            worksheet.Range[row, column + 23].Number = (double)timesheet.TimesheetRate * (timesheet.TimesheetWorkedHoursMins.TotalMinutes / 60);
                            worksheet.Range[row, column + 23].CellStyle.NumberFormat = "0.00";
                            // Distance is written only when positive; zero or less leaves the cell
                            // blank.
                            if (timesheet.TimesheetTrackDistance > 0) {
                                worksheet.Range[row, column + 24].Number = timesheet.TimesheetTrackDistance;
                                worksheet.Range[row, column + 24].CellStyle.NumberFormat = "0.00";
                            }
                        }
                        catch { }

                        // The start position is written only when both latitude and longitude are
                        // non-zero; if either is exactly 0 the point is treated as absent. The
                        // cell shows latitude,longitude and carries a URL hyperlink to a map
                        // search for the same pair.
                        if (timesheet.TimesheetStartLatitude != 0 && timesheet.TimesheetStartLongitude != 0) {
                            worksheet.Range[row, column + 17].Text = timesheet.TimesheetStartLatitude.ToString() + "," + timesheet.TimesheetStartLongitude.ToString();
                            IHyperLink hyperlink = worksheet.HyperLinks.Add(worksheet.Range[row, column + 17]);
                            hyperlink.Type = ExcelHyperLinkType.Url;
                            hyperlink.Address = "https://www.google.com/maps/search/?api=1&query=" + timesheet.TimesheetStartLatitude.ToString() + "," + timesheet.TimesheetStartLongitude.ToString();
                            hyperlink.ScreenTip = "Click to Open Map";
                        }

                        // Same handling as the start position, for the stop coordinates.
                        if (timesheet.TimesheetStopLatitude != 0 && timesheet.TimesheetStopLongitude != 0) {
                            worksheet.Range[row, column + 19].Text = timesheet.TimesheetStopLatitude.ToString() + "," + timesheet.TimesheetStopLongitude.ToString();
                            IHyperLink hyperlink = worksheet.HyperLinks.Add(worksheet.Range[row, column + 19]);
                            hyperlink.Type = ExcelHyperLinkType.Url;
                            hyperlink.Address = "https://www.google.com/maps/search/?api=1&query=" + timesheet.TimesheetStopLatitude.ToString() + "," + timesheet.TimesheetStopLongitude.ToString();
                            hyperlink.ScreenTip = "Click to Open Map";
                        }

                        // The base64 image is decoded and embedded as an OLE object, shown as a 15
                        // by 15 icon anchored in the Image column.
                        if (!string.IsNullOrEmpty(timesheet.TimesheetImage)) {
                            byte[] imageData = Convert.FromBase64String(timesheet.TimesheetImage);
                            var imageStream = new MemoryStream(imageData);
                            Syncfusion.Drawing.Image image = new Syncfusion.Drawing.Image(imageStream);
                            IOleObject oleObject = worksheet.OleObjects.Add(imageStream, image, "png");
                            oleObject.Size = new Syncfusion.Drawing.Size(15, 15);
                            oleObject.DisplayAsIcon = true;
                            oleObject.Location = worksheet.Range[row, column + 16];
                        }

                        // Alignment is applied on every row: top alignment over everything written
                        // so far, the time and hours columns centred horizontally, and the image
                        // cell centred vertically.
                        worksheet.Range[1, 1, row, column + 20].CellStyle.VerticalAlignment = ExcelVAlign.VAlignTop;
                        worksheet.Range[row, column + 5, row, column + 5].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                        worksheet.Range[row, column + 9, row, column + 9].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                        worksheet.Range[row, column + 11, row, column + 11].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                        worksheet.Range[row, column + 12, row, column + 12].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                        worksheet.Range[row, column + 16].CellStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;

                        currentRecord++;
                        row++;

                        percentComplete = (double)currentRecord / (double)totalRecords * 100;
                        if (!double.IsNaN(percentComplete)) {
                            this.DoOnProgressMessage(new ProgressMessageArgs() { IsProgressMessage = true, ProgressMessage = percentComplete.ToString("0") + "%", CurrentPart = currentRecord, TotalParts = totalRecords });
                        }
                    }

                    // A second cancellation check after the row. Here the workbook is closed
                    // before returning, and any error from closing is ignored.
                    if (cancelSource != null && cancelSource.IsCancellationRequested) {
                        if (workbook != null) {
                            try {
                                workbook.Close();
                            }
                            catch { }
                        }
                        return false;
                    }

                }

                // Columns and rows are sized over the header plus one row per input timesheet.
                worksheet.Range[1, 1, timesheets.Count() + 1, 24].AutofitColumns();
                worksheet.Range[1, 1, timesheets.Count() + 1, 24].AutofitRows();

                // Saved to memory and rewound to position 0 so the file service reads from the
                // start. The stream is left open because the queued main-thread call may use it
                // after this block ends.
                MemoryStream stream = new MemoryStream();
                workbook.SaveAs(stream);
                stream.Position = 0;
                workbook.Close();

                // The save-and-view goes through the IFileSave implementation from
                // DependencyService, with the current user's email and the file name; isMailOnly
                // is passed through unchanged.
                Device.BeginInvokeOnMainThread(async () => {
                    result = await DependencyService.Get<IFileSave>().SaveAndView(Global.CurrentUser.UserEmail, "Timesheet Express Hours.xlsx", "", stream, isMailOnly);
                });
            }

            return result;
        }

        /// <summary>
        /// Returns the highlight colour when the settings show a filter in effect, meaning
        /// FilterVisibleDays differs from -1 or not all filters are enabled. Returns white when vmt
        /// or its settings are missing.
        /// </summary>
        public Color GetFilterColor() {
            if (this.vmt != null && this.vmt.SystemSettings != null
                && (this.vmt.SystemSettings.FilterVisibleDays != -1 || !this.vmt.SystemSettings.AllFiltersEnabled)
                ) {
                return TimesheetExpress.Helpers.Colors.SecondaryLight;
            }
            return Color.White;
        }

        /// <summary>
        /// Returns true when userId has no row that is a Member and not a leader in the chosen
        /// list. That list is the members of every team in TeamMembershipList when requested and
        /// present, otherwise TeamMemberList. A leader, a user with any other status or an unlisted
        /// user therefore counts as solo. An empty userId returns false, and if both lists are null
        /// any non-empty id returns true.
        /// </summary>
        public bool GetSoloStatus(string userId, bool useTeamMembershipList = false) {
            List<TeamMemberItem> teamMemberList = new List<TeamMemberItem>();
            if (useTeamMembershipList && TeamMembershipList != null) {
                foreach (TeamItem team in TeamMembershipList) {
                    teamMemberList.AddRange(team.Members);
                }
            } else if (TeamMemberList != null) {
                teamMemberList = TeamMemberList.ToList();
            }
            if (teamMemberList != null && !string.IsNullOrEmpty(userId) && teamMemberList.Where(x => x.MemberId == userId && x.MemberStatus == (int)MemberStatus.Member && !x.MemberIsLeader).FirstOrDefault() == null) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Syncs teams for userId, reloads both team lists with images when the app is starting,
        /// then refreshes badges. A call made while another is running is skipped through
        /// IsInitializing; errors are swallowed and the flag is reset in finally, so a failure
        /// never leaves it set.
        /// </summary>
        public async Task InitializeTeams(string userId, bool isAppStarting, bool isSilent, bool isFullSync, MessageEventArgs messageArgs = null) {
            if (!this.IsInitializing && !string.IsNullOrEmpty(userId)) {
                try {
                    IsInitializing = true;
                    await DB.SyncTeamsAsync(userId: userId, isSilent: isSilent, isFullSync: isFullSync, messageArgs: messageArgs);
                    if (isAppStarting) {
                        await RetrieveTeams(refreshImages: true, syncItems: true);
                    }
                    await DB.RefreshBadgeUI();
                }
                catch (Exception) {
                }
                finally {
                    IsInitializing = false;
                }
            }
        }

        /// <summary>
        /// Fetches images one distinct user at a time for the timesheets that carry an image id,
        /// and copies each image onto the first timesheet with that id. Always returns true.
        /// </summary>
        public async Task<bool> RetrieveTimesheetImages(List<TimesheetItem> timesheets) {
            List<string> userIds = timesheets.Where(x => !string.IsNullOrEmpty(x.UserId)).Select(x => x.UserId).Distinct().ToList();
            foreach (string userId in userIds) {
                List<string> ids = timesheets.Where(x => x.UserId == userId && !string.IsNullOrEmpty(x.TimesheetImageId)).Select(x => x.TimesheetImageId).Distinct().ToList();
                IEnumerable<TimesheetItemImage> images = await DB.TimesheetImageManager.GetTimesheetItemImagesAsync(userId, ids, true);
                foreach (TimesheetItemImage image in images) {
                    TimesheetItem timesheet = timesheets.Where(x => !string.IsNullOrEmpty(x.TimesheetImageId) && x.TimesheetImageId == image.Id).FirstOrDefault();
                    if (timesheet != null) {
                        timesheet.TimesheetImage = image.TimesheetImage;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Checks the team leaders of userId at dateTime. Active means some leader's subscription
        /// is active and dateTime lies between its start and expiry, both ends inclusive. The
        /// expired flag is set only when none is active, and then only if some leader is inactive
        /// or past expiry, or some active leader's calculated start comes after dateTime. An empty
        /// userId, DateTime.MinValue or a missing UserItemViewModel gives a default
        /// SubscriptionInfo.
        /// </summary>
        public async Task<SubscriptionInfo> RetrieveUserSubscriptionInfo(string userId, DateTime dateTime) {
            if (!string.IsNullOrEmpty(userId) && dateTime != DateTime.MinValue) {
                UserItemViewModel vmu = ViewModelLocator.UserItemViewModel;
                if (vmu != null) {
                    List<string> teamLeaderIds = await DB.RetrieveTeamMemberLeaderIds(userId, false);
                    ObservableCollection<UserItem> users = await vmu.DB.RetrieveUsersByIds(teamLeaderIds, syncItems: true);
                    UserItem userHasActiveTeamSubscription = users.Where(x => x.UserSubscriptionIsActive && dateTime.CompareTo(x.UserSubscriptionStartDateTime) >= 0 && dateTime.CompareTo(x.UserSubscriptionExpiresDateTime) <= 0).FirstOrDefault();
                    UserItem userHasExpiredTeamSubscription = users.Where(x => !x.UserSubscriptionIsActive || dateTime.CompareTo(x.UserSubscriptionExpiresDateTime) > 0).FirstOrDefault();
                    List<DateTime> teamHasScheduledSubscription = users.Where(x => x.UserSubscriptionIsActive).Select(x => x.CalculateSubscriptionStartDateTime()).Where(x => dateTime.CompareTo(x) < 0).ToList();
                    SubscriptionInfo subscriptionInfo = new SubscriptionInfo() {
                        UserHasActiveTeamSubscription = userHasActiveTeamSubscription != null,
                        UserHasAnyExpiredTeamSubscription = userHasActiveTeamSubscription == null && (userHasExpiredTeamSubscription != null || teamHasScheduledSubscription?.Count > 0)
                    };
                    return subscriptionInfo;
                }
            }
            return new SubscriptionInfo();
        }

        /// <summary>
        /// Fetches all teams for the current user under SyncSemaphore and recalculates totals for
        /// each. Global.AllowSync is forced on for the fetch and restored to its previous value in
        /// finally, after the semaphore is released, so an exception still restores both.
        /// </summary>
        public async Task<ObservableCollection<TeamItem>> RetrieveTeams(bool refreshImages = true, bool syncItems = true) {

            bool syncWasAllowed = Global.AllowSync;

            await this.SyncSemaphore.WaitAsync();

            try {

                Global.AllowSync = true;

                TeamList = await DB.RetrieveTeamItems(userId: Global.CurrentUserId, refreshImages: refreshImages, syncItems: syncItems);

                // The membership list is taken before TeamList is narrowed, because both come from
                // the same fetched collection: teams with another UserId go here, and the current
                // user's own teams stay in TeamList.
                TeamMembershipList = new ObservableCollection<TeamItem>(TeamList.Where(x => x.UserId != Global.CurrentUserId));
                TeamList = TeamList.Where(x => x.UserId == Global.CurrentUserId).ToObservableCollection();

                if (TeamList != null) {
                    foreach (TeamItem team in TeamList) {
                        team.CalculateTotals();
                    }
                }
                if (TeamMembershipList != null) {
                    foreach (TeamItem team in TeamMembershipList) {
                        team.CalculateTotals();
                    }
                }

            }
            finally {
                this.SyncSemaphore.Release();
                Global.AllowSync = syncWasAllowed;
            }

            return TeamList;
        }

        public async Task<int> RetrieveTeamMemberCount(string teamLeaderId, string memberId = null, bool leaderOnly = false, bool syncItems = true) {
            return await DB.RetrieveTeamMemberCount(teamLeaderId, memberId: memberId, leaderOnly: leaderOnly, syncItems: syncItems);
        }

        /// <summary>
        /// Sets vmt from the locator and loads its settings, without sync, if they are missing, so
        /// a later export has them; then returns the team members available for sharing.
        /// </summary>
        public async Task<ObservableCollection<TeamMemberItem>> RetrieveTeamMembersForShare() {

            this.vmt = ViewModelLocator.TimesheetListExportViewModel;

            if (this.vmt.SystemSettings == null) {
                this.vmt.SystemSettings = await this.vmt.DB.RetrieveSystemSettingItem(userId: Global.CurrentUserId, syncItems: false);
            }

            return await DB.RetrieveTeamMemberItemsForShare(userId: Global.CurrentUserId, syncItems: true);
        }

        /// <summary>
        /// Same setup as RetrieveTeamMembersForShare, but returns the member list for export.
        /// </summary>
        public async Task<ObservableCollection<TeamMemberItem>> RetrieveTeamMembersForExport() {

            this.vmt = ViewModelLocator.TimesheetListExportViewModel;

            if (this.vmt.SystemSettings == null) {
                this.vmt.SystemSettings = await this.vmt.DB.RetrieveSystemSettingItem(userId: Global.CurrentUserId, syncItems: false);
            }

            return await DB.RetrieveTeamMemberItemsForExport(userId: Global.CurrentUserId, syncItems: true);
        }

        public async Task<ObservableCollection<TeamMemberItem>> RetrieveTeamMembersForSelection() {
            return await DB.RetrieveTeamMemberItemsForSelection(userId: Global.CurrentUserId, syncItems: true);
        }

        /// <summary>
        /// Passes TeamMemberList to DB for summaries and does not await the call.
        /// </summary>
        public void RetrieveTeamMemberSummaries() {
            DB.RetrieveTeamMemberSummaries(userId: Global.CurrentUserId, teamMembers: TeamMemberList);
        }

        /// <summary>
        /// CurrentTeamMember is replaced only when a member is found; a null result leaves it as it
        /// was.
        /// </summary>
        public async Task<TeamMemberItem> RetrieveTeamMemberByTeam(string teamId, string memberId, bool syncItems = true) {
            TeamMemberItem teamMemberItem = await DB.RetrieveTeamMemberItem(teamId: teamId, memberId: memberId, includeImage: true, syncItems: syncItems);
            if (teamMemberItem != null) {
                CurrentTeamMember = teamMemberItem;
            }
            return teamMemberItem;
        }

        public async Task<ObservableCollection<TeamMemberItem>> RetrieveTeamMembers(string userId, bool syncItems = false) {
            return await DB.RetrieveTeamContacts(userId: userId, syncItems: syncItems);
        }

        public async Task<UserItem> RetrieveUserByEmail(string userEmail) {
            return await DB.RetrieveUserByEmail(userEmail: userEmail);
        }

        /// <summary>
        /// The image is fetched in a separate call and set only when non-empty, so the user's
        /// existing UserImage value is kept otherwise.
        /// </summary>
        public async Task<UserItem> RetrieveUserByEmailWithImage(string userEmail) {
            UserItem user = await DB.RetrieveUserByEmail(userEmail: userEmail);
            if (user != null) {
                string imageData = await DB.RetrieveUserImage(userId: user.Id, imageId: user.UserImageId);
                if (!string.IsNullOrEmpty(imageData)) {
                    user.UserImage = imageData;
                }
            }
            return user;
        }

        /// <summary>
        /// Saves a team, filling in a default name if it has none. A team without an Id counts as
        /// new: it is appended to TeamList before the save and gets a leader row for the current
        /// user, saved after the team. CurrentTeam must be non-null, because the leader row and the
        /// final selection both use it, and SaveTeamMemberItem copies TeamId and TeamName from
        /// CurrentTeam again at save time.
        /// </summary>
        public async Task<bool> SaveTeamItem(TeamItem team, bool syncItems = false) {

            TeamMemberItem teamLeader = null;

            if (string.IsNullOrEmpty(team.TeamName)) {
                team.TeamName = CreateNewTeamName(team: team);
            }

            if (this.TeamList != null && string.IsNullOrEmpty(team.Id)) {
                this.TeamList.Add(team);
            }

            if (string.IsNullOrEmpty(team.Id)) {
                teamLeader = new TeamMemberItem() {
                    CanSendPush = false,
                    MemberImageId = Global.CurrentUser.UserImageId,
                    TeamMemberImage = Global.CurrentUser.UserImage,
                    MemberEmail = Global.CurrentUser.UserEmail,
                    MemberId = Global.CurrentUserId,
                    MemberIsLeader = true,
                    MemberName = Global.CurrentUser.UserName,
                    MemberStatus = (int)MemberStatus.Member,
                    TeamId = this.CurrentTeam.Id,
                    TeamLeaderId = Global.CurrentUserId,
                    TeamName = this.CurrentTeam.TeamName,
                    UserId = Global.CurrentUserId
                };
            }

            team.TeamSubscriptionStartDateTime = Global.CurrentUser.UserSubscriptionStartDateTime;
            team.TeamSubscriptionExpiresDateTime = Global.CurrentUser.UserSubscriptionExpiresDateTime;
            // Active when now is at or before the user's expiry; the start date is not checked.
            team.TeamSubscriptionIsActive = DateTime.Now.CompareTo(Global.CurrentUser.UserSubscriptionExpiresDateTime) <= 0;

            await DB.SaveTeamItem(team);

            team.CalculateTotals();
            team.RefreshUI();

            // Marks CurrentTeam as selected, not the team argument.
            CurrentTeam.SetSelected(isSelected: true);

            if (teamLeader != null) {
                await SaveTeamMemberItem(member: teamLeader);
            }

            // Pushes only when asked, and with false as the argument, whereas the delete methods
            // push with true.
            if (syncItems) {
                await DB.PushAllAsync(false);
            }

            return true;
        }

        /// <summary>
        /// Saves the given member, or CurrentTeamMember when none is given, into CurrentTeam. The
        /// team id and name are copied from CurrentTeam and UserId is set to the current user.
        /// Returns false without saving when CurrentTeam or the member is null.
        /// </summary>
        public async Task<bool> SaveTeamMemberItem(TeamMemberItem member = null, bool syncItems = false) {

            TeamMemberItem saveMember;

            if (CurrentTeam != null) {

                if (member != null) {
                    saveMember = member;
                } else {
                    saveMember = CurrentTeamMember;
                }

                if (saveMember != null) {

                    saveMember.TeamId = this.CurrentTeam.Id;
                    saveMember.TeamName = this.CurrentTeam.TeamName;
                    saveMember.UserId = Global.CurrentUserId;

                    // A null Id marks a member not yet stored, so only such a member is added to
                    // CurrentTeam.Members, and it is added before the save.
                    if (this.CurrentTeam != null && this.CurrentTeam.Members != null && saveMember.Id == null) {
                        this.CurrentTeam.Members.Add(saveMember);
                    }

                    await DB.SaveTeamMemberItem(teamMemberItem: saveMember);

                    saveMember.RefreshUI();

                    CurrentTeam.CalculateTotals();
                    CurrentTeam.RefreshUI();

                    if (syncItems) {
                        await DB.PushAllAsync(false);
                    }

                    return true;

                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// True only when a selected member of CurrentTeam has this userId; false when there is no
        /// current team or member list.
        /// </summary>
        public bool SelectedTeamMembersContainUser(string userId) {
            if (this.CurrentTeam != null && this.CurrentTeam.Members != null) {
                foreach (TeamMemberItem tm in this.CurrentTeam.Members) {
                    if (tm.IsSelected && tm.MemberId == userId) {
                        return true;
                    }
                }
            }
            return false;
        }

        #endregion

        #endregion
    }
}
