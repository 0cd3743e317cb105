/*
 * Pulls one user's records from three remote sync tables (timesheet items, their images and their
 * tracks) into the local offline store, with one method per table and the same flow in each. Each
 * method returns early unless sync is allowed and the network is online, then pulls only rows
 * whose UserId matches. If the pull raises a push failure, its per-operation errors go to
 * HandleConflictResolutionOfLocalTablePushAttemptAsync, provided the device is still online. Any
 * other exception is caught and ignored, so callers never see a failed sync.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using TimesheetExpress.Models;

namespace TimesheetExpress.Database
{
    public sealed partial class Data
    {
        /// <summary>
        /// Completes normally whether rows were pulled, skipped or failed, so the caller cannot
        /// tell these outcomes apart.
        /// </summary>
        public async Task SyncWithEntireTimesheetItemTableAsync(string userId, bool isFullSync)
        {

            if (!Global.AllowSync)
                return;

            if (!(await Global.Network.IsOnline()))
                return;

            ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;

            try
            {
                // A null query id makes the pull fetch every matching row each time. The named id
                // lets the sync framework remember the last pull and fetch only newer changes, so
                // isFullSync true forces a full re-download.
                if (isFullSync)
                    await timesheetItemTable.PullAsync<TimesheetItem>(null, timesheetItemTable.CreateQuery().Where(x => x.UserId == userId));
                else
                    await timesheetItemTable.PullAsync<TimesheetItem>("timesheetItemTable", timesheetItemTable.CreateQuery().Where(x => x.UserId == userId));
            }
            catch (MobileServicePushFailedException pushex)
            {
                // The pull first pushes pending local operations, which is how push errors can
                // surface here. Without a PushResult there is nothing to resolve, and syncErrors
                // stays null.
                if (pushex.PushResult != null)
                {
                    syncErrors = pushex.PushResult.Errors;
                }
            }
            catch (Exception)
            {

            }

            // Conflict handling is skipped when the connection dropped during the pull or when
            // there are no push errors.
            if (!(await Global.Network.IsOnline()) || syncErrors == null)
                return;

            try
            {
                await HandleConflictResolutionOfLocalTablePushAttemptAsync(syncErrors);
            }
            catch (Exception)
            {

            }

            syncErrors = null;

            
        }

        /// <summary>
        /// Same flow as the timesheet item sync, run against the image table with its own
        /// incremental query id.
        /// </summary>
        public async Task SyncWithEntireTimesheetItemImageTableAsync(string userId, bool isFullSync)
        {

            if (!Global.AllowSync)
                return;

            if (!(await Global.Network.IsOnline()))
                return;

            ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;

            try
            {
                if (isFullSync)
                    await timesheetItemImageTable.PullAsync<TimesheetItemImage>(null, timesheetItemImageTable.CreateQuery().Where(x => x.UserId == userId));
                else
                    await timesheetItemImageTable.PullAsync<TimesheetItemImage>("timesheetItemImageTable", timesheetItemImageTable.CreateQuery().Where(x => x.UserId == userId));
            }
            catch (MobileServicePushFailedException pushex)
            {
                if (pushex.PushResult != null)
                {
                    syncErrors = pushex.PushResult.Errors;
                }
            }
            catch (Exception)
            {

            }

            if (!(await Global.Network.IsOnline()) || syncErrors == null)
                return;

            try
            {
                await HandleConflictResolutionOfLocalTablePushAttemptAsync(syncErrors);
            }
            catch (Exception)
            {

            }

            syncErrors = null;

            
        }

        /// <summary>
        /// Same flow for the track table, whose separate query id keeps its incremental position
        /// apart from the other two tables.
        /// </summary>
        public async Task SyncWithEntireTimesheetItemTrackTableAsync(string userId, bool isFullSync)
        {

            if (!Global.AllowSync)
                return;

            if (!(await Global.Network.IsOnline()))
                return;

            ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;

            try
            {
                if (isFullSync)
                    await timesheetItemTrackTable.PullAsync<TimesheetItemTrack>(null, timesheetItemTrackTable.CreateQuery().Where(x => x.UserId == userId));
                else
                    await timesheetItemTrackTable.PullAsync<TimesheetItemTrack>("timesheetItemTrackTable", timesheetItemTrackTable.CreateQuery().Where(x => x.UserId == userId));
            }
            catch (MobileServicePushFailedException pushex)
            {
                if (pushex.PushResult != null)
                {
                    syncErrors = pushex.PushResult.Errors;
                }
            }
            catch (Exception)
            {

            }

            if (!(await Global.Network.IsOnline()) || syncErrors == null)
                return;

            try
            {
                await HandleConflictResolutionOfLocalTablePushAttemptAsync(syncErrors);
            }
            catch (Exception)
            {

            }

            syncErrors = null;

            

        }
    }
}
