/*
 * Wraps an offline Azure Mobile Services sync table of TimesheetItemTrack records with save,
 * delete, lookup and pull operations. Reads and writes go to the local table. The lookup methods
 * can first pull the user's server rows when the caller asks and the device is online. Both sync
 * methods return at once when Global.AllowSync is false, and they settle failed pending operations
 * by keeping the server copy or dropping the local change. Errors are swallowed: lookups return
 * null, SaveTaskAsync returns false and the deletes quietly do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TimesheetExpress.Models;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using System.Collections.ObjectModel;

namespace TimesheetExpress.Database
{
    public class TimesheetItemTrackManager
    {
        private readonly IMobileServiceSyncTable<TimesheetItemTrack> timesheetItemTrackTable;
        public TimesheetItemTrackManager(MobileServiceClient mobileClient, IMobileServiceSyncTable<TimesheetItemTrack> table)
        {
            CurrentClient = mobileClient;
            timesheetItemTrackTable = table;
        }
        public MobileServiceClient CurrentClient { get; }

        /// <summary>
        /// The field's declared type is already the sync-table interface, so this is true for any
        /// non-null table given to the constructor and false only for null.
        /// </summary>
        public bool IsOfflineEnabled => timesheetItemTrackTable is IMobileServiceSyncTable<TimesheetItemTrack>;

        public async Task DeleteTaskAsync(TimesheetItemTrack item)
        {

            try
            {
                // A record with no Id was never inserted, so there is nothing to delete and the
                // call is skipped.
                if (item.Id != null)
                    await timesheetItemTrackTable.DeleteAsync(item);
            }
            catch (Exception exc)
            {

            }
        }

        /// <summary>
        /// Removes a record by its TimesheetId, not by its own Id; an empty or null id does
        /// nothing.
        /// </summary>
        public async Task DeleteTimesheetItemTrackAsync(string timesheetId)
        {
            try
            {
                if (!string.IsNullOrEmpty(timesheetId))
                {
                    var items = await timesheetItemTrackTable.Where(timesheetItemTrack => timesheetItemTrack.TimesheetId == timesheetId).ToEnumerableAsync();
                    if (items != null && items.Count() > 0)
                    {
                        // Only the first match is deleted; any further records with the same
                        // TimesheetId stay in the table.
                        var existItem = items.First();
                        await timesheetItemTrackTable.DeleteAsync(existItem);
                    }
                }
            }
            catch (Exception exc)
            {

            }
        }
        public async Task<TimesheetItemTrack> GetTimesheetItemTrackAsync(string userId, string timesheetTrackId, bool syncItems = false)
        {
            try
            {
                // The pull happens only when the caller asks for it and the network reports
                // online; offline, the local copy is read as it stands.
                if (syncItems && await Global.Network.IsOnline())
                {
                    await SyncAsyncForTrack(userId, timesheetTrackId);
                }

                IEnumerable<TimesheetItemTrack> items = null;
                if (!string.IsNullOrEmpty(timesheetTrackId))
                {
                    // Matches on the record's own Id; an empty or null id leaves items null, so
                    // the method returns null.
                    items = await timesheetItemTrackTable.Where(timesheetItemTrack => timesheetItemTrack.Id == timesheetTrackId).ToEnumerableAsync();
                }

                return items != null && items.Count() > 0 ? items.First() : null;
            }
            catch (MobileServiceInvalidOperationException msioe)
            {

            }
            catch (Exception e)
            {

            }
            // Reached after any exception, so callers cannot tell a failed read from a missing
            // record.
            return null;
        }
        public async Task<ObservableCollection<TimesheetItemTrack>> GetTimesheetItemTracksAsync(string userId, bool syncItems = false)
        {
            try
            {
                if (syncItems && await Global.Network.IsOnline())
                {
                    await SyncAsync(userId);
                }

                // Returns every local row, not only this user's; userId only limits what the
                // optional pull brings down.
                IEnumerable<TimesheetItemTrack> items = await timesheetItemTrackTable.ToEnumerableAsync();

                return new ObservableCollection<TimesheetItemTrack>(items);
            }
            catch (MobileServiceInvalidOperationException msioe)
            {

            }
            catch (Exception e)
            {

            }

            return null;
        }

        public async Task<ObservableCollection<TimesheetItemTrack>> GetTimesheetItemTracksAsync(string userId, List<string> timesheetTrackIds, bool syncItems = false)
        {
            try
            {
                if (syncItems && await Global.Network.IsOnline())
                {
                    await SyncAsync(userId);
                }

                // Filters by record Id; ids with no local match are simply left out, and an empty
                // list gives an empty collection.
                IEnumerable<TimesheetItemTrack> items = await timesheetItemTrackTable.Where(timesheetItemTrack => timesheetTrackIds.Contains(timesheetItemTrack.Id)).ToEnumerableAsync();

                return new ObservableCollection<TimesheetItemTrack>(items);
            }
            catch (MobileServiceInvalidOperationException msioe)
            {

            }
            catch (Exception e)
            {

            }

            return null;
        }

        public async Task<bool> SaveTaskAsync(TimesheetItemTrack item)
        {
            try
            {
                // A null Id marks a record that has not been stored yet, so it is inserted;
                // anything else is treated as an existing record and updated.
                if (item.Id == null)
                {
                    await timesheetItemTrackTable.InsertAsync(item);
                    return true;
                }
                await timesheetItemTrackTable.UpdateAsync(item);
                return true;
            }
            catch (Exception exc)
            {
                // Any failure, including a missing record on update, is reported only as false.
                return false;
            }
        }

        public async Task SyncAsync(string userId)
        {
            if (!Global.AllowSync)
            {
                return;
            }

            IEnumerable<MobileServiceTableOperationError> syncErrors = null;
            try
            {
                // A null query id turns off incremental sync, so each call pulls all of this
                // user's rows again. Pulling also pushes pending local changes first, which is why
                // a push failure can arrive here.
                await timesheetItemTrackTable.PullAsync(null, timesheetItemTrackTable.CreateQuery().Where(x => x.UserId == userId));
            }
            catch (MobileServicePushFailedException exc)
            {
                if (exc.PushResult != null)
                {
                    syncErrors = exc.PushResult.Errors;
                }
            }

            if (syncErrors != null && syncErrors.Count() > 0)
            {
                foreach (var error in syncErrors)
                {
                    // For a failed update with a server copy available, the local record is
                    // replaced by error.Result. Every other failed operation is dropped, losing
                    // that local change.
                    if (error.OperationKind == MobileServiceTableOperationKind.Update && error.Result != null)
                    {
                        await error.CancelAndUpdateItemAsync(error.Result);
                    }
                    else
                    {
                        await error.CancelAndDiscardItemAsync();
                    }
                }
            }
        }
        /// <summary>
        /// Works like SyncAsync, but pulls only the one record matching both user and Id; an empty
        /// id skips the pull, so no errors are handled.
        /// </summary>
        public async Task SyncAsyncForTrack(string userId, string timesheetTrackId)
        {
            if (!Global.AllowSync)
            {
                return;
            }

            IEnumerable<MobileServiceTableOperationError> syncErrors = null;
            try
            {
                if (!string.IsNullOrEmpty(timesheetTrackId))
                {
                    // Adding the Id to the user filter keeps the pull to one row rather than the
                    // user's whole set.
                    await timesheetItemTrackTable.PullAsync(null, timesheetItemTrackTable.CreateQuery().Where(x => x.UserId == userId && x.Id == timesheetTrackId));
                }
            }
            catch (MobileServicePushFailedException exc)
            {
                if (exc.PushResult != null)
                {
                    syncErrors = exc.PushResult.Errors;
                }
            }

            if (syncErrors != null && syncErrors.Count() > 0)
            {
                foreach (var error in syncErrors)
                {
                    // Failed operations are settled by the same rule as in SyncAsync: server copy
                    // for updates, discard otherwise.
                    if (error.OperationKind == MobileServiceTableOperationKind.Update && error.Result != null)
                    {
                        await error.CancelAndUpdateItemAsync(error.Result);
                    }
                    else
                    {
                        await error.CancelAndDiscardItemAsync();
                    }
                }
            }
        }
    }
}
