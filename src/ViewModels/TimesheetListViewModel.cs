/*
 * Holds the state behind the timesheet screens and runs the operations on them: loading, saving,
 * deleting, approving and submitting timesheets, and starting or stopping live activities. Data
 * comes in through the DB helper and sync tables into TimesheetListSource, TimesheetList,
 * ActivityList, CategoryList and WorkdayList. After each change, the item is saved through DB,
 * totals are recalculated, and a list on another view model reached through ViewModelLocator is
 * set to null so that screen reloads. Most changes end with DB.PushAllBackground. The bulk status
 * methods also message team members and their leaders.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;
using TimesheetExpress.Interfaces;
using TimesheetExpress.Models;
using Xamarin.Forms;

namespace TimesheetExpress.ViewModels
{
    /// <summary>
    /// Many methods assume the lists they use are already loaded. RetrieveTimesheets,
    /// RetrieveActiveTimesheets or RefreshTimesheetSyncData must run before the list operations, or
    /// the dereferences of TimesheetList, ActivityList or CategoryList throw.
    /// </summary>
    public class TimesheetListViewModel : ViewModelBase
    {
        /// <summary>
        /// This is the user view model taken from the locator when the object is built;
        /// StartActiveTimesheet and StopActiveTimesheet use it to save the user's last-activity
        /// fields.
        /// </summary>
        readonly UserItemViewModel vmu = ViewModelLocator.UserItemViewModel;

        /// <summary>
        /// These flags and the ones below are plain public fields, so assigning them raises no
        /// property-changed notification by itself.
        /// </summary>
        public bool HasPermission;
        public bool HasPermissionLocation;
        public bool HasPermissionLocationWhenInUse;
        public bool HasPermissionStorage;
        public bool HasPositionChanged;
        public bool IsActiveMode;
        public bool IsAllowLineSegments;
        public bool IsCheckingPermissions;
        public bool IsDisappearing;
        public bool IsPositionChanging;

        public bool IsAddingActivity;
        public bool IsAddingTimesheet;
        public bool IsDataGridSwiping;
        public bool IsEditingActivity;
        public bool IsEditingTimesheet;
        public bool IsEditingTimesheetImage;
        public bool IsFiltering;
        public bool IsFilterCustomized;
        public bool IsLocationServicesAvailable;
        public bool IsMapLoaded;
        public bool IsMapInitializing;
        public bool IsMapTeamPinsLoaded;
        public bool IsPermissionChecked;
        public bool IsSelectingCategory;
        public bool IsTimerStarted;

        /// <summary>
        /// CurrentCategory is the input to StartActiveTimesheet: the new activity copies its
        /// settings, and nothing is started while it is null.
        /// </summary>
        public CategoryItem CurrentCategory { get; set; }
        public TeamMemberItem CurrentTeamMember { get; set; }
        public TrackSegment CurrentSegment { get; set; }
        public TrackSegment PreviousSegment { get; set; }
        public TimesheetItem LastTimesheet { get; set; }
        public TimesheetItem CurrentActivity { get; set; }
        public TimesheetItem CurrentTimesheet { get; set; }
        public TimesheetItem CurrentSwipeItem { get; set; }
        public SystemSettingItem SystemSettings { get; set; }
        public ObservableCollection<CategoryItem> CategoryList { get; set; }
        public ObservableCollection<TimesheetItem> ActivityList { get; set; }
        public ObservableCollection<TimesheetItem> TimesheetList { get; set; }
        /// <summary>
        /// TimesheetListSource is kept alongside TimesheetList. Additions go to both lists, and
        /// deletions remove matching Ids from both.
        /// </summary>
        public ObservableCollection<TimesheetItem> TimesheetListSource { get; set; }
        public ObservableCollection<WorkdayItem> WorkdayList { get; set; }
        /// <summary>
        /// Holds the day-of-week tables that CreateWorkingWeek reads through CommonTypes.WeekDays.
        /// </summary>
        public CommonTypes CommonTypes = new CommonTypes();
        /// <summary>
        /// Methods elsewhere in this class set ActivityList or TimesheetList to null to invalidate
        /// them, so these properties report that a reload is needed.
        /// </summary>
        public bool RequiresActivityRetrieve => ActivityList == null;
        /// <summary>
        /// A new activity is due only when the activity list is loaded, a category is chosen, and
        /// the add flag is set; all three must hold.
        /// </summary>
        public bool RequiresNewActivity => ActivityList != null && CurrentCategory != null && IsAddingActivity;
        public bool RequiresTimesheetRetrieve => TimesheetList == null;

        /// <summary>
        /// Marks every selected or swipe-selected row as Approved, saves each row, and returns how
        /// many were changed. It then notifies the owners of the selected rows and those owners'
        /// leaders.
        /// </summary>
        public async Task<int> ApproveSelectedTimesheets()
        {
            int timesheetCount = 0;
            // Recipients are taken only from rows with IsSelected, and Distinct keeps one entry
            // per member even when that member has several rows.
            List<string> memberIds = TimesheetList.Where(x => x.IsSelected).
                Select(x => x.UserId).Distinct().ToList();

            SystemSettingItem systemSettings = SystemSettings;
            DayOfWeek firstdow = systemSettings.PeriodStartDate.DayOfWeek;
            int period_startdow = firstdow.FromMonday();

            // The loop walks backwards over the list. It changes rows in place and never removes
            // them.
            for (int i = TimesheetList.Count - 1; i >= 0; i--)
            {
                if (TimesheetList[i].IsSelected || TimesheetList[i].IsSwipeSelected)
                {
                    TimesheetList[i].TimesheetApprovalStatus = (int)ApprovalStatus.Approved;
                    TimesheetList[i].IsSwipeSelected = false;
                    // Each row is saved one after another, and the count goes up only after its
                    // save completes.
                    await DB.SaveTimesheetItem(TimesheetList[i]);
                    timesheetCount = timesheetCount + 1;
                }
            }

            // Notifications are raised for every row, changed or not, so each bound status cell
            // refreshes its text and colour.
            for (int i = TimesheetList.Count - 1; i >= 0; i--)
            {
                TimesheetList[i].NotifyPropertyChanged("TimesheetApprovalStatus");
                TimesheetList[i].NotifyPropertyChanged("TimesheetApprovalStatusDescription");
                TimesheetList[i].NotifyPropertyChanged("TimesheetApprovalStatusColor");
            }

            // Approval changes status shown in the active list, so that list is cleared and
            // reloaded on its next use.
            ViewModelLocator.TimesheetListActiveViewModel.ActivityList = null;

            // Every recipient gets the same total count, not a count of their own rows. For
            // example, approving 3 rows of member A and 2 of member B sends "5 timesheets" to
            // both.
            foreach (var memberId in memberIds)
            {
                var leaderIds = await DB.RetrieveTeamMemberLeaderIds(memberId);
                foreach (var leaderId in leaderIds)
                {
                    // The current user is skipped as a recipient, both as a leader here and as a
                    // member below.
                    if (leaderId != Global.CurrentUserId)
                        await DB.SendMessage(
                            leaderId,
                            Global.CurrentUser.UserName + " has approved " + timesheetCount.ToString() + " timesheets",
                            "",
                            "",
                            "");
                }

                if (memberId != Global.CurrentUserId)
                    await DB.SendMessage(
                        memberId, 
                        Global.CurrentUser.UserName + " has approved " + timesheetCount.ToString() + " timesheets",
                        "",
                        "",
                        "");
            }

            // The push runs without being awaited, so the method returns before the push ends.
            DB.PushAllBackground(false);

            return timesheetCount;
        }

        /// <summary>
        /// Asks for storage permission first and then location permission, storing each result. It
        /// returns true whatever the user grants.
        /// </summary>
        public async Task<bool> CheckUserPermissions()
        {
            this.HasPermissionStorage = await Utils.RequestUserPermissions(Plugin.Permissions.Abstractions.Permission.Storage);
            this.HasPermissionLocation = await Utils.RequestUserPermissions(Plugin.Permissions.Abstractions.Permission.Location);

            return true;
        }

        /// <summary>
        /// Fills the current week with default "worked hours" entries and break entries built from
        /// the user's workday pattern, skipping days that already have a default-category
        /// timesheet. TimesheetList, WorkdayList, SystemSettings and CurrentTeamMember must be set
        /// before it is called.
        /// </summary>
        public async Task<bool> CreateWorkingWeek()
        {
            SystemSettingItem systemSettings = SystemSettings;
            DateTime startDate = systemSettings.PeriodStartDate;

            DateTime currentWeekStartDate = systemSettings.CurrentWeekStartDate;
            // The number of distinct week indexes in the pattern tells GetCurrentWorkingWeek how
            // many weeks rotate. For example, indexes 0,0,1,1 give 2.
            int numberOfWorkingWeeks = WorkdayList.Select(x => x.WeekIndex).Distinct().Count();
            List<WorkdayItem> workingWeek = 
                WorkdayList.GetCurrentWorkingWeek(startDate, currentWeekStartDate, numberOfWorkingWeeks);

            // This reorders the week days to the user's first-day setting, so a workday's
            // DayOfWeekIndex is a position in the user's week and not a standard weekday number.
            CommonTypes.DayOfWeekItem[] weekDays = CommonTypes.WeekDays.ToUserDaysOfWeek().Take(7).ToArray();

            // With no pattern, or no matching week, nothing is created, but totals are still
            // recalculated below.
            if (workingWeek != null && workingWeek.Count > 0 && numberOfWorkingWeeks > 0)
            {
                foreach (var workday in workingWeek)
                {
                    // The lookup maps the user-week position to the standard Monday-based index; a
                    // negative result means the position has no real day, and that workday is
                    // skipped.
                    int userDayOfWeekIndex = weekDays[workday.DayOfWeekIndex].StandardDayOfWeekIndex;

                    if (userDayOfWeekIndex >= 0)
                    {
                        // The match is by weekday only, not by full date, and only against the
                        // default work category. Any default entry already on that weekday blocks
                        // both new entries for it.
                        TimesheetItem workdayTimesheet = TimesheetList.Where(x => x.TimesheetStartDate.DayOfWeek.FromMonday() == userDayOfWeekIndex && x.CategoryId == Global.Default_Category_Id).FirstOrDefault();

                        if (workdayTimesheet == null)
                        {
                            // Start and stop are the workday's date plus its time-of-day offsets.
                            // The description number comes from the list size; with 4 rows, the
                            // new entry ends in "5".
                            TimesheetItem ts = new TimesheetItem
                            {
                                UserId = CurrentTeamMember.MemberId,
                                CategoryId = Global.Default_Category_Id,
                                CategoryDescription = Global.Default_Category_Description,
                                TimesheetDescription = Global.Default_Category_Description + (TimesheetList.Count + 1).ToString(),
                                TimesheetStartDateTime = workday.StartDate + workday.StartTime,
                                TimesheetStopDateTime = workday.StartDate + workday.StopTime,
                                TimesheetStatus = (int)ActiveStatus.Stopped,
                            };

                            // SaveTimesheet appends this new item (Id still null) to TimesheetList
                            // when both lists are loaded, so the break entry's number below comes
                            // out one higher.
                            await SaveTimesheet(ts);

                            // A break entry is added only when its start and stop times differ;
                            // equal times mean the day has no break.
                            if (workday.BreakStartTime.CompareTo(workday.BreakStopTime) != 0)
                            {
                                ts = new TimesheetItem
                                {
                                    UserId = CurrentTeamMember.MemberId,
                                    CategoryId = Global.Default_Break_Category_Id,
                                    CategoryDescription = Global.Default_Break_Category_Description,
                                    TimesheetDescription = Global.Default_Category_Description + (TimesheetList.Count + 1).ToString(),
                                    TimesheetStartDateTime = workday.StartDate + workday.BreakStartTime,
                                    TimesheetStopDateTime = workday.StartDate + workday.BreakStopTime,
                                    TimesheetStatus = (int)ActiveStatus.Stopped,
                                };

                                await SaveTimesheet(ts);
                            }
                        }
                    }
                }

                // Only runs when entries may have been created.
                DB.PushAllBackground(false);
            }

            TimesheetList.CalculateLevelsAndTotals();

            return true;
        }

        /// <summary>
        /// Removes a running activity: it stops live tracking first, deletes the item, gives back
        /// its route-track slot, and takes it out of the active list. A null item does nothing and
        /// still returns true.
        /// </summary>
        public async Task<bool> DeleteActiveTimesheet(TimesheetItem timesheetItem,
                                                ILocationManager lm)
        {
            if (timesheetItem != null)
            {
                // Tracking is stopped before the delete, so no more points are recorded for a
                // removed item.
                if (lm != null)
                {
                    lm.StopLiveTracking();
                }

                await DB.DeleteTimesheetItem(timesheetItem);

                // This pairs with IncrementRouteTracksUsed in StartActiveTimesheet, keeping the
                // count of route tracks in use balanced.
                if (timesheetItem.TimesheetIsLiveTrack)
                {
                    LocalSettings.DecrementRouteTracksUsed();
                }

                if (ActivityList != null)
                {
                    ActivityList.Remove(timesheetItem);
                }

                // Clears the history list held by the locator's list view model, so it reloads
                // without the deleted item.
                ViewModelLocator.TimesheetListViewModel.TimesheetList = null;


                DB.PushAllBackground(false);
            }

            return true;
        }

        /// <summary>
        /// Deletes every selected or swipe-selected row and returns the number of distinct Ids
        /// removed.
        /// </summary>
        public async Task<int> DeleteSelectedTimesheets()
        {
            List<string> memberIds = TimesheetList.Where(x => x.IsSelected).
                Select(x => x.UserId).Distinct().ToList();

            // Note: use 'for' statement to delete items...
            for (int i = TimesheetList.Count - 1; i >= 0; i--)
            {
                if (TimesheetList[i].IsSelected || TimesheetList[i].IsSwipeSelected)
                {
                    // Rows are only flagged here. The collections are changed after the loop, so
                    // indexes stay valid while DB calls are awaited.
                    TimesheetList[i].Deleted = true;
                    TimesheetList[i].IsSwipeSelected = false;

                    // The row is still read after the delete to decide whether a route-track slot
                    // is given back.
                    await DB.DeleteTimesheetItem(TimesheetList[i]);

                    if (TimesheetList[i].TimesheetIsLiveTrack)
                    {
                        LocalSettings.DecrementRouteTracksUsed();
                    }
                }
            }

            // Ids are used instead of object references, because TimesheetListSource may hold
            // other instances with the same Id.
            List<string> deletedIds = TimesheetList.Where(x => x.Deleted).
                Select(x => x.Id).Distinct().ToList();

            // RemoveAll is a project extension on the observable collections; both views drop the
            // rows so neither shows deleted items.
            TimesheetList.RemoveAll(x => deletedIds.Contains(x.Id));
            TimesheetListSource.RemoveAll(x => deletedIds.Contains(x.Id));

            // The count is distinct deleted Ids, so rows that share an Id count once.
            int timesheetCount = deletedIds.Count;

            // Totals are recalculated after removal so that group levels and sums leave out the
            // deleted rows.
            TimesheetList.CalculateLevelsAndTotals();

            ViewModelLocator.TimesheetListActiveViewModel.ActivityList = null;
            DB.PushAllBackground(false);

            return timesheetCount;
        }

        /// <summary>
        /// Deletes one timesheet, removes it from both lists, and invalidates the list that is not
        /// being edited. TimesheetList and TimesheetListSource must be loaded.
        /// </summary>
        public async Task<bool> DeleteTimesheet(TimesheetItem timesheetItem)
        {
            await DB.DeleteTimesheetItem(timesheetItem);

            if (timesheetItem.TimesheetIsLiveTrack)
            {
                LocalSettings.DecrementRouteTracksUsed();
            }

            // The flag is set after the DB delete. The next query picks up this row and any other
            // row still marked Deleted.
            timesheetItem.Deleted = true;

            List<string> deletedIds = TimesheetList.Where(x => x.Deleted).
                Select(x => x.Id).Distinct().ToList();

            TimesheetList.RemoveAll(x => deletedIds.Contains(x.Id));
            TimesheetListSource.RemoveAll(x => deletedIds.Contains(x.Id));

            TimesheetList.CalculateLevelsAndTotals();

            // While an activity is being edited, the history list is invalidated; otherwise the
            // active list is, matching SaveTimesheet.
            if (IsEditingActivity)
            {
                ViewModelLocator.TimesheetListViewModel.TimesheetList = null;
            }
            else
            {
                ViewModelLocator.TimesheetListActiveViewModel.ActivityList = null;
            }

            DB.PushAllBackground(false);

            return true;
        }

        /// <summary>
        /// Returns the highlight colour whenever the settings limit the visible days (any value but
        /// -1) or turn off some filters. With no settings loaded it returns white.
        /// </summary>
        public Xamarin.Forms.Color GetFilterColor()
        {
            // Determine color of activity filter.
            if ((SystemSettings != null && SystemSettings.FilterVisibleDays != -1) ||
                (SystemSettings != null && SystemSettings.AllFiltersEnabled == false)) 
            {
                return Colors.SecondaryLight;
            }
            else
            {
                return Color.White;
            }
        }

        public async Task<bool> RefreshTimesheetSyncData(string userId)
        {
            // Two built-in categories are always placed first, ahead of the user's own categories,
            // so they are available even when the user has none.
            List<CategoryItem> defaultCategories =
                new List<CategoryItem>() {
                    new CategoryItem { 
                        Id = Global.Default_Category_Id,
                        CategoryDescription = "Worked Hours",
                        CategoryIsAutoStop = false,
                        CategoryIsBillable = false,
                        CategoryIncludesTax = false,
                        CategoryRate = 0.00M
                    },
                    new CategoryItem {
                        Id = Global.Default_Break_Category_Id,
                        CategoryDescription = "Break",
                        CategoryIsAutoStop = true,
                        CategoryIsBillable = false,
                        CategoryIncludesTax = false,
                        CategoryRate = 0.00M
                    }
                };

            // Reads straight from the local sync tables of the mobile client, filtered by user,
            // instead of going through the DB retrieve helpers.
            IEnumerable<CategoryItem> categories =
                await DB.CategoryManager.CurrentClient.GetSyncTable<CategoryItem>().Where(x => x.UserId == userId).ToEnumerableAsync();

            // This replaces CategoryList with a new collection; defaults come first, then the
            // stored categories in the order they came back.
            CategoryList = 
                new ObservableCollection<CategoryItem>(defaultCategories.Concat(categories).ToList());

            IEnumerable<TimesheetItem> timesheets = 
                await DB.TimesheetManager.CurrentClient.GetSyncTable<TimesheetItem>().Where(x => x.UserId == userId).ToEnumerableAsync();

            // TimesheetListSource is created only if missing, then cleared and refilled, so an
            // existing instance and its bindings are kept.
            if (TimesheetListSource == null)
            {
                TimesheetListSource = new ObservableCollection<TimesheetItem>();
            }

            TimesheetListSource.Clear();

            foreach (TimesheetItem item in timesheets)
            {
                TimesheetListSource.Add(item);
            }

            IEnumerable<WorkdayItem> workdays = 
                await DB.WorkdayManager.CurrentClient.GetSyncTable<WorkdayItem>().Where(x => x.UserId == userId).ToEnumerableAsync();

            // WorkdayList, in contrast, is replaced by a new collection.
            WorkdayList = new ObservableCollection<WorkdayItem>(workdays);

            return true;
        }

        /// <summary>
        /// Starts a new activity copied from the current one once it has stopped, keeping its
        /// category and live-track setting. It returns false when there is no location manager or
        /// current activity, the activity is still running, or its category is no longer in
        /// CategoryList.
        /// </summary>
        public async Task<bool> RestartTimesheetActivity(ILocationManager lm)
        {
            DateTime startDate = DateTime.Now;

            if (lm != null &&
                CurrentActivity != null &&
                CurrentActivity.ActiveTimesheetStopped)
            {
                CategoryItem category = CategoryList.Where(x => x.Id == CurrentActivity.CategoryId).FirstOrDefault();

                if (category != null)
                {
                    // StartActiveTimesheet reads CurrentCategory, so it must be set before that
                    // call.
                    CurrentCategory = category;

                    // The restart flag makes StartActiveTimesheet use the old activity's
                    // live-track setting instead of the category's. If the start fails,
                    // CurrentActivity becomes null.
                    CurrentActivity =
                        await StartActiveTimesheet(Global.CurrentUser, lm, true, CurrentActivity.TimesheetIsLiveTrack);

                    ViewModelLocator.TimesheetListViewModel.TimesheetList = null;
                    DB.PushAllBackground(false);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Loads settings, categories, workdays and active timesheets for the current user, from
        /// the cloud when asked. It returns false if any step throws; in that case the values
        /// loaded before the failure stay in place.
        /// </summary>
        public async Task<bool> RetrieveActiveTimesheets(bool getFromCloud = false)
        {
            var userId = Global.CurrentUserId;
            bool success = false;

            try
            {
                SystemSettings = await DB.RetrieveSystemSettingItem(userId, getFromCloud);
                CategoryList = await DB.RetrieveCategoryItems(userId, getFromCloud);
                WorkdayList = await DB.RetrieveWorkdayItems(userId, getFromCloud);

                ObservableCollection<TimesheetItem> activityList = await DB.RetrieveTimesheetActiveItems(userId, getFromCloud);

                // ActivityList is reused and refilled in place, keeping bindings to the same
                // collection.
                if (ActivityList == null)
                {
                    ActivityList = new ObservableCollection<TimesheetItem>();
                }

                ActivityList.Clear();

                foreach (TimesheetItem item in activityList)
                {
                    ActivityList.Add(item);
                }

                // Levels and totals are worked out once, after all items are added.
                ActivityList.CalculateLevelsAndTotals();

                success = true;
            }
            catch (Exception)
            {
            }

            // The empty catch above swallows every error, so callers see only this flag.
            return success;
        }

        /// <summary>
        /// Loads categories, timesheets and workdays for the given user, who may be someone other
        /// than the signed-in user. It always returns true.
        /// </summary>
        public async Task<bool> RetrieveTimesheets(string userId)
        {
            // This is true only when a user is signed in and the requested user differs. It is
            // passed as the second argument, the same slot RetrieveActiveTimesheets fills with
            // getFromCloud.
            var isOtherUser = Global.CurrentUser != null && (Global.CurrentUserId != userId);

            // Settings are loaded once and always for the signed-in user, even when another user's
            // timesheets are shown.
            if (SystemSettings == null)
            {
                SystemSettings = await DB.RetrieveSystemSettingItem(Global.CurrentUserId);
            }

            CategoryList = await DB.RetrieveCategoryItems(userId, isOtherUser);
            TimesheetListSource = await DB.RetrieveTimesheetItems(userId);
            WorkdayList = await DB.RetrieveWorkdayItems(userId, isOtherUser);

            return true;
        }

        /// <summary>
        /// This only passes the call through to the DB export query.
        /// </summary>
        public async Task<List<TimesheetItem>> RetrieveTimesheetExportData(string userId)
        {
            return await DB.RetrieveTimesheetExportItems(userId);
        }

        /// <summary>
        /// Returns the stored image text for a timesheet, or null when no image record is found.
        /// </summary>
        public async Task<string> RetrieveTimesheetImage(string userId, string timesheetImageId)
        {
            TimesheetItemImage image = await DB.RetrieveTimesheetItemImage(userId, timesheetImageId);

            if (image != null)
            {
                return image.TimesheetImage;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the stored track text for a timesheet, or null when no track record is found.
        /// </summary>
        public async Task<string> RetrieveTimesheetTrackData(string userId, string timesheetTrackId)
        {
            TimesheetItemTrack track = await DB.RetrieveTimesheetItemTrack(userId, timesheetTrackId);

            if (track != null)
            {
                return track.TimesheetTrack;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Recalculates the item's totals and the active list's totals before saving, so the stored
        /// values match what is shown. It then invalidates the history list.
        /// </summary>
        public async Task<bool> SaveActiveTimesheet(TimesheetItem timesheetItem)
        {
            timesheetItem.CalculateTotals();

            if (ActivityList != null)
            {
                ActivityList.CalculateLevelsAndTotals();
            }

            await DB.SaveTimesheetItem(timesheetItem);

            ViewModelLocator.TimesheetListViewModel.TimesheetList = null;

            return true;
        }

        /// <summary>
        /// Saves the settings, then passes the same object to Global.SyncToViewModels.
        /// </summary>
        public async Task<bool> SaveSystemSettings(SystemSettingItem systemSettings)
        {
            await DB.SaveSystemSettingItem(systemSettings);

            Global.SyncToViewModels(systemSettings);

            return true;
        }

        /// <summary>
        /// Saves a timesheet from the history list. A new item (null Id) is added to both lists
        /// first, so it appears in the list before the DB call finishes.
        /// </summary>
        public async Task<bool> SaveTimesheet(TimesheetItem timesheetItem)
        {
            // If either list is not loaded, a new item is saved but added to neither list.
            if (TimesheetListSource != null && TimesheetList != null && timesheetItem.Id == null)
            {
                TimesheetList.Add(timesheetItem);
                TimesheetListSource.Add(timesheetItem);
            }

            timesheetItem.CalculateTotals();

            // List totals are recalculated after the item's own totals, because the list totals
            // build on each item's values.
            if (TimesheetList != null)
            {
                TimesheetList.CalculateLevelsAndTotals();
            }

            await DB.SaveTimesheetItem(timesheetItem);

            if (IsEditingActivity)
            {
                ViewModelLocator.TimesheetListViewModel.TimesheetList = null;
            }
            else
            {
                ViewModelLocator.TimesheetListActiveViewModel.ActivityList = null;
            }

            return true;
        }

        /// <summary>
        /// Creates and saves a started activity from CurrentCategory, records it as the user's last
        /// activity, and stops other running auto-stop activities. It returns null when there is no
        /// location manager or no category, or when any step throws.
        /// </summary>
        public async Task<TimesheetItem> StartActiveTimesheet(
            UserItem user,
            ILocationManager lm,
            bool isRestarting,
            bool isRestartLiveTrack)
        {
            // The result stays null unless a timesheet is built. The catch also resets it to null,
            // even when the save has already happened.
            TimesheetItem timesheet = null;
            string userId = Global.CurrentUserId;

            try
            {
                if (lm != null)
                {
                    CategoryItem category = CurrentCategory;

                    if (category != null)
                    {
                        DateTime startDate = DateTime.Now;

                        // Start and stop are both set to the same moment with zero worked ticks,
                        // so the new activity starts with zero duration.
                        timesheet = new TimesheetItem
                        {
                            UserId = userId,
                            CategoryId = category.Id,
                            CategoryDescriptionUI = category.CategoryDescription,
                            TimesheetDescription = category.CategoryDescription,
                            TimesheetIncludesTaxUI = category.CategoryIncludesTax,
                            TimesheetIsAutoStop = category.CategoryIsAutoStop,
                            TimesheetIsBillableUI = category.CategoryIsBillable,
                            TimesheetIsExpenseUI = category.CategoryIsExpense,
                            TimesheetIsJobUI = category.CategoryIsJob,
                            TimesheetIsLiveTrack = category.CategoryIsLiveTrack,
                            TimesheetNotesGeneral = category.CategoryNotes,
                            TimesheetRateUI = category.CategoryRate,
                            TimesheetStartDateTime = startDate,
                            TimesheetStartDateTimeClocked = startDate,
                            TimesheetStopDateTime = startDate,
                            TimesheetStopDateTimeClocked = startDate,
                            TimesheetStatus = (int)ActiveStatus.Started,
                            TimesheetWorkedTicks = 0,
                        };

                        // When location services are off, a fixed text is stored as the start
                        // address. When they are on but the address is empty, the field is left
                        // unset.
                        if (lm.IsLocationServiceAvailable == false)
                        {
                            timesheet.TimesheetStartAddress = "Location Service Disabled";
                        }
                        else if (!string.IsNullOrEmpty(lm.CurrentAddress))
                        {
                            timesheet.TimesheetStartAddress = lm.CurrentAddress;
                        }

                        // Coordinates are set only when a position is known; otherwise they keep
                        // their default values.
                        if (lm.CurrentPosition != null)
                        {
                            timesheet.TimesheetStartLatitude = lm.CurrentPosition.Latitude;
                            timesheet.TimesheetStartLongitude = lm.CurrentPosition.Longitude;
                        }

                        // On restart, the caller's live-track flag replaces the category's flag.
                        if (isRestarting == true)
                        {
                            timesheet.TimesheetIsLiveTrack = isRestartLiveTrack;
                        }

                        // Each live-tracked activity takes up one route-track slot.
                        // DeleteActiveTimesheet and DeleteTimesheet give the slot back.
                        if (timesheet.TimesheetIsLiveTrack == true)
                        {
                            LocalSettings.IncrementRouteTracksUsed();
                        }

                        // All expenses are considered to have been completed upon the expense being created...
                        if (timesheet.TimesheetIsExpense == true &&
                            timesheet.TimesheetIsLiveTrack == false)
                        {
                            timesheet.TimesheetStatus = (int)ActiveStatus.Stopped;
                            timesheet.TimesheetStopAddress = lm.CurrentAddress;
                            timesheet.TimesheetStopDateTime = startDate;
                        }

                        // Saving before the user update and the auto-stop loop means the new item
                        // already has its saved state when the other activities are compared
                        // against it.
                        await SaveActiveTimesheet(timesheet);

                        // The user's last-activity fields copy the new activity's description,
                        // times and status.
                        if (user != null)
                        {
                            user.LastActivityDescription = timesheet.TimesheetDescription;
                            user.LastActivityStartDateTimeUTC = timesheet.TimesheetStartDateTime;
                            user.LastActivityStopDateTimeUTC = timesheet.TimesheetStopDateTime;
                            user.LastActivityStatus = timesheet.TimesheetStatus;

                            await vmu.SaveUserItem(user);
                        }

                        // Expenses never stop other activities. ActivityList must be loaded here,
                        // or the loop throws.
                        if (timesheet.TimesheetIsExpense == false)
                        {
                            foreach (TimesheetItem item in ActivityList)
                            {
                                if (item.Id != timesheet.Id)
                                {
                                    // Only activities that are both auto-stop and still running
                                    // are stopped; the new item is skipped by Id.
                                    if (item.TimesheetIsAutoStop == true && item.ActiveTimesheetStarted == true)
                                    {
                                        // False keeps StopActiveTimesheet from changing the user's
                                        // last-activity fields, so they keep showing the newly
                                        // started activity.
                                        await StopActiveTimesheet(Global.CurrentUser, lm, item, false);
                                    }
                                }
                            }
                        }

                        DB.PushAllBackground(false);
                    }
                }
            }
            catch (Exception)
            {
                timesheet = null;
            }

            return timesheet;
        }

        /// <summary>
        /// Stops a running activity: it saves the recorded route if any, stamps the stop address,
        /// position and time, and marks it Stopped. It returns true even when nothing is stopped
        /// because the item is null, not running, or there is no location manager.
        /// </summary>
        public async Task<bool> StopActiveTimesheet(
            UserItem user,
            ILocationManager lm,
            TimesheetItem timesheet,
            bool canUpdateActivityStatus)
        {
            if (lm != null && timesheet != null && timesheet.ActiveTimesheetStarted)
            {
                // A route is finished only when the manager is tracking and the activity itself is
                // live-tracked.
                if (lm.IsLiveTracking && timesheet.TimesheetIsLiveTrack)
                {
                    // The saving flag stays set from here until the save and user update below
                    // finish.
                    timesheet.TimesheetIsSaving = true;

                    lm.StopLiveTracking();

                    // The filtered points become the in-memory track. An empty or null result
                    // leaves the track fields unchanged.
                    var locations = await lm.FilterTrack();

                    if (locations != null && locations.Count() > 0)
                    {
                        // The stored form is the point list serialized to JSON, encoded as UTF-8,
                        // then Base64. Reading it back means reversing these steps in order.
                        string jsonLocations = Newtonsoft.Json.JsonConvert.SerializeObject(locations);

                        timesheet.TimesheetTrack = locations;

                        byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(jsonLocations.ToString());

                        timesheet.TimesheetTrackData = Convert.ToBase64String(dataBytes);
                        // Track figures are worked out from the points just assigned.
                        timesheet.CalculateTrackInfo();
                        timesheet.IsModifiedTrack = true;
                    }
                }

                // The stop address is copied even when empty, unlike the start address.
                timesheet.TimesheetStopAddress = lm.CurrentAddress;

                if (lm.CurrentPosition != null)
                {
                    timesheet.TimesheetStopLatitude = lm.CurrentPosition.Latitude;
                    timesheet.TimesheetStopLongitude = lm.CurrentPosition.Longitude;
                }

                // The stop time is the moment this method runs, not the time of the last tracked
                // point.
                timesheet.TimesheetStopDateTime = DateTime.Now;
                timesheet.TimesheetStatus = (int)ActiveStatus.Stopped;

                // SaveActiveTimesheet also invalidates the history list, so stopped activities
                // show up there on reload.
                await SaveActiveTimesheet(timesheet);

                // The user's fields are updated only when a user is given and the caller allows
                // it; auto-stops from StartActiveTimesheet pass false.
                if (user != null & canUpdateActivityStatus)
                {
                    user.LastActivityDescription = timesheet.TimesheetDescription;
                    user.LastActivityStartDateTimeUTC = timesheet.TimesheetStartDateTime;
                    user.LastActivityStopDateTimeUTC = timesheet.TimesheetStopDateTime;
                    user.LastActivityStatus = timesheet.TimesheetStatus;

                    await vmu.SaveUserItem(user);
                }

                timesheet.TimesheetIsSaving = false;
            }

            return true;
        }

        /// <summary>
        /// Marks the selected or swipe-selected rows as Submitted, saves them, notifies the members
        /// and their leaders, and returns the number changed. The steps match
        /// ApproveSelectedTimesheets.
        /// </summary>
        public async Task<int> SubmitSelectedTimesheets()
        {
            int timesheetCount = 0;
            List<string> memberIds = TimesheetList.Where(x => x.IsSelected).
                Select(x => x.UserId).Distinct().ToList();

            for (int i = TimesheetList.Count - 1; i >= 0; i--)
            {
                if (TimesheetList[i].IsSelected || TimesheetList[i].IsSwipeSelected)
                {
                    TimesheetList[i].TimesheetApprovalStatus = (int)ApprovalStatus.Submitted;
                    TimesheetList[i].IsSwipeSelected = false;
                    await DB.SaveTimesheetItem(TimesheetList[i]);
                    timesheetCount = timesheetCount + 1;
                }
            }

            for (int i = TimesheetList.Count - 1; i >= 0; i--)
            {
                TimesheetList[i].NotifyPropertyChanged("TimesheetApprovalStatus");
                TimesheetList[i].NotifyPropertyChanged("TimesheetApprovalStatusDescription");
                TimesheetList[i].NotifyPropertyChanged("TimesheetApprovalStatusColor");
            }

            ViewModelLocator.TimesheetListActiveViewModel.ActivityList = null;

            foreach (var memberId in memberIds)
            {
                var leaderIds = await DB.RetrieveTeamMemberLeaderIds(memberId);
                foreach (var leaderId in leaderIds)
                {
                    if (leaderId != Global.CurrentUserId)
                        await DB.SendMessage(
                            leaderId,
                            Global.CurrentUser.UserName + " has submitted " + timesheetCount.ToString() + " timesheets",
                            "",
                            "",
                            "");
                }

                if (memberId != Global.CurrentUserId)
                    await DB.SendMessage(
                        memberId, 
                        Global.CurrentUser.UserName + " has submitted " + timesheetCount.ToString() + " timesheets",
                        "",
                        "",
                        "");
            }

            // This is the only bulk status method that passes true to PushAllBackground; the
            // others pass false.
            DB.PushAllBackground(true);

            return timesheetCount;
        }

        /// <summary>
        /// Moves the selected or swipe-selected rows back to Pending and notifies as the other bulk
        /// methods do. It returns the number changed.
        /// </summary>
        public async Task<int> UnapproveSelectedTimesheets()
        {
            int timesheetCount = 0;
            List<string> memberIds = TimesheetList.Where(x => x.IsSelected).
                Select(x => x.UserId).Distinct().ToList();

            for (int i = TimesheetList.Count - 1; i >= 0; i--)
            {
                if (TimesheetList[i].IsSelected || TimesheetList[i].IsSwipeSelected)
                {
                    TimesheetList[i].TimesheetApprovalStatus = (int)ApprovalStatus.Pending;
                    TimesheetList[i].IsSwipeSelected = false;
                    await DB.SaveTimesheetItem(TimesheetList[i]);
                    timesheetCount = timesheetCount + 1;
                }
            }

            // Besides the status properties, the approval action colour and description are also
            // raised here, since going back to Pending changes them too.
            for (int i = TimesheetList.Count - 1; i >= 0; i--)
            {
                TimesheetList[i].NotifyPropertyChanged("TimesheetApprovalActionColor");
                TimesheetList[i].NotifyPropertyChanged("TimesheetApprovalActionDescription");
                TimesheetList[i].NotifyPropertyChanged("TimesheetApprovalStatus");
                TimesheetList[i].NotifyPropertyChanged("TimesheetApprovalStatusDescription");
                TimesheetList[i].NotifyPropertyChanged("TimesheetApprovalStatusColor");
            }

            ViewModelLocator.TimesheetListActiveViewModel.ActivityList = null;

            foreach (var memberId in memberIds)
            {
                var leaderIds = await DB.RetrieveTeamMemberLeaderIds(memberId);
                foreach (var leaderId in leaderIds)
                {
                    if (leaderId != Global.CurrentUserId)
                        await DB.SendMessage(
                            leaderId,
                            Global.CurrentUser.UserName + " has unapproved " + timesheetCount.ToString() + " timesheets",
                            "",
                            "",
                            "");
                }

                if (memberId != Global.CurrentUserId)
                    await DB.SendMessage(
                        memberId, 
                        Global.CurrentUser.UserName + " has unapproved " + timesheetCount.ToString() + " timesheets",
                        "",
                        "",
                        "");
            }

            DB.PushAllBackground(false);

            return timesheetCount;
        }

        /// <summary>
        /// Also moves the selected rows back to Pending. It differs from
        /// UnapproveSelectedTimesheets only in the message wording, so both methods give rows the
        /// same status.
        /// </summary>
        public async Task<int> UnsubmitSelectedTimesheets()
        {
            int timesheetCount = 0;
            List<string> memberIds = TimesheetList.Where(x => x.IsSelected).
                Select(x => x.UserId).Distinct().ToList();

            for (int i = TimesheetList.Count - 1; i >= 0; i--)
            {
                if (TimesheetList[i].IsSelected || TimesheetList[i].IsSwipeSelected)
                {
                    TimesheetList[i].TimesheetApprovalStatus = (int)ApprovalStatus.Pending;
                    TimesheetList[i].IsSwipeSelected = false;
                    await DB.SaveTimesheetItem(TimesheetList[i]);
                    timesheetCount = timesheetCount + 1;
                }
            }

            for (int i = TimesheetList.Count - 1; i >= 0; i--)
            {
                TimesheetList[i].NotifyPropertyChanged("TimesheetApprovalActionColor");
                TimesheetList[i].NotifyPropertyChanged("TimesheetApprovalActionDescription");
                TimesheetList[i].NotifyPropertyChanged("TimesheetApprovalStatus");
                TimesheetList[i].NotifyPropertyChanged("TimesheetApprovalStatusDescription");
                TimesheetList[i].NotifyPropertyChanged("TimesheetApprovalStatusColor");
            }

            ViewModelLocator.TimesheetListActiveViewModel.ActivityList = null;

            foreach (var memberId in memberIds)
            {
                var leaderIds = await DB.RetrieveTeamMemberLeaderIds(memberId);
                foreach (var leaderId in leaderIds)
                {
                    if (leaderId != Global.CurrentUserId)
                        await DB.SendMessage(
                            leaderId,
                            Global.CurrentUser.UserName + " has unsubmitted " + timesheetCount.ToString() + " timesheets",
                            "",
                            "",
                            "");
                }

                if (memberId != Global.CurrentUserId)
                    await DB.SendMessage(
                        memberId, 
                        Global.CurrentUser.UserName + " has unsubmitted " + timesheetCount.ToString() + " timesheets",
                        "",
                        "",
                        "");
            }

            DB.PushAllBackground(false);

            return timesheetCount;
        }
    }
}
