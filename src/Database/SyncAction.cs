/*
 * Numbered states reported while pushing and syncing data. Each sync area has a start value and a
 * stop value, and further stop values cover offline and already-updated cases.
 */
namespace TimesheetExpress.Database
{
    public enum SyncAction
    {
        /// <summary>
        /// Zero is the enum's default value and marks no action.
        /// </summary>
        Default = 0,
        PushStarted = 1,
        PushStopped = 2,
        PushStoppedOffline = 3,
        PushStoppedAlreadyUpdated = 4,
        SyncStartedAll = 5,
        SyncStartedCategories = 6,
        SyncStartedMessages = 7,
        SyncStartedTeams = 8,
        SyncStartedTimesheets = 9,
        SyncStartedWorkingWeek = 10,
        SyncStoppedAll = 11,
        SyncStoppedCategories = 12,
        SyncStoppedMessages = 13,
        SyncStoppedTeams = 14,
        SyncStoppedTimesheets = 15,
        SyncStoppedWorkingWeek = 16,
        SyncStoppedOffline = 17,
        SyncStoppedAlreadyUpdated = 18,
    }
}
