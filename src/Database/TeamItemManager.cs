/*
 * Keeps TeamItem rows in an Azure Mobile Apps offline sync table: saves, deletes and reads go to
 * the local store, and the sync methods push queued changes, purge local rows, then pull the
 * user's and listed teams' rows from the server. GetTeamItemsAsync can run SyncAsyncByTeamIds
 * first when asked and online, then queries the local table. Both sync methods need
 * Global.AllowSync and resolve push failures the same way: a failed update that has a server copy
 * takes that copy, and every other failed operation is dropped. Only SyncAsyncByTeamIds is
 * serialized by the semaphore.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Settings;

using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;

using TimesheetExpress.Models;

namespace TimesheetExpress.Database
{
    public class TeamItemManager
    {
        private readonly IMobileServiceSyncTable<TeamItem> teamItemTable;
        /// <summary>
        /// Has one slot, so overlapping SyncAsyncByTeamIds calls run one after another, and the
        /// finally block releases it even when the sync throws.
        /// </summary>
        private readonly SemaphoreSlim SyncSemaphore = new SemaphoreSlim(1, 1);

        public TeamItemManager(MobileServiceClient mobileClient, IMobileServiceSyncTable<TeamItem> table)
        {
            this.CurrentClient = mobileClient;
            this.teamItemTable = table;
        }
        public MobileServiceClient CurrentClient { get; }

        public bool IsOfflineEnabled
        {
            // The field already has this type, so the check is true whenever a table was passed to
            // the constructor and false only when it is null.
            get { return teamItemTable is IMobileServiceSyncTable<TeamItem>; }
        }

        /// <summary>
        /// An item with a null Id is skipped, matching SaveTaskAsync, which inserts such items; any
        /// failure from the delete is swallowed, so callers get no signal.
        /// </summary>
        public async Task DeleteTaskAsync(TeamItem item)
        {
            try
            {
                if (item.Id != null)
                {
                    await teamItemTable.DeleteAsync(item);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Results come from the local store, so they reflect the last successful sync; with
        /// syncItems set it syncs only when Global.Network reports online, and any failure yields
        /// an empty collection instead of an exception.
        /// </summary>
        public async Task<ObservableCollection<TeamItem>> GetTeamItemsAsync(string userId, System.Collections.Generic.List<string> teamIds, bool syncItems = false)
        {
            try
            {
                if (syncItems)
                {
                    if (await Global.Network.IsOnline())
                    {
                        await SyncAsyncByTeamIds(userId, teamIds);
                    }
                }

                IEnumerable<TeamItem> items;
                // With teamIds ["a","b"], rows whose UserId matches or whose Id is "a" or "b" are
                // returned; a null or empty list falls back to the UserId filter alone, which
                // avoids calling Contains on null.
                if (teamIds != null && teamIds.Count > 0)
                {
                    items = await teamItemTable.Where(x => x.UserId == userId || teamIds.Contains(x.Id)).ToEnumerableAsync();
                }
                else
                {
                    items = await teamItemTable.Where(x => x.UserId == userId).ToEnumerableAsync();
                }

                return new ObservableCollection<TeamItem>(items);
            }
            catch (MobileServiceInvalidOperationException)
            {
            }
            catch (Exception)
            {
            }

            return new ObservableCollection<TeamItem>();
        }

        /// <summary>
        /// A null Id marks a new row to insert, and any other Id means an update; true means the
        /// local table accepted it, and any exception returns false.
        /// </summary>
        public async Task<bool> SaveTaskAsync(TeamItem item)
        {
            try
            {
                if (item.Id == null)
                {
                    await teamItemTable.InsertAsync(item);
                }
                else
                {
                    await teamItemTable.UpdateAsync(item);
                }

                return true;
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike SyncAsyncByTeamIds, this makes no explicit push and does not take the semaphore;
        /// only push failures are caught, so other errors reach the caller.
        /// </summary>
        public async Task SyncAsync(string userId)
        {
            ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;

            if (Global.AllowSync)
            {
                try
                {
                    // Local rows are purged only when nothing is queued, so unsent edits are not
                    // lost; the pull then refills them.
                    if (this.CurrentClient.SyncContext.PendingOperations == 0)
                    {
                        await this.teamItemTable.PurgeAsync("teamItemTable", teamItemTable.CreateQuery().Where(x => x.UserId == userId), CancellationToken.None);
                    }                            

                    await teamItemTable.PullAsync(
                        //The first parameter is a query name that is used internally by the client SDK to implement incremental sync.
                        //Use a different query name for each unique query in your program
                        "teamItemTable",
                        teamItemTable.CreateQuery().Where(x => x.UserId == userId));
                }
                catch (MobileServicePushFailedException exc)
                {
                    if (exc.PushResult != null)
                    {
                        syncErrors = exc.PushResult.Errors;
                    }
                }

                // For each failed operation, an update for which the server returned its copy is
                // replaced by that copy; any other failure is cancelled and its local change
                // dropped.
                if (syncErrors != null)
                {
                    foreach (var error in syncErrors)
                    {
                        if (error.OperationKind == MobileServiceTableOperationKind.Update && error.Result != null)
                        {
                            //Update failed, reverting to server’s copy
                            await error.CancelAndUpdateItemAsync(error.Result);
                        }
                        else
                        {
                            // Discard local change
                            await error.CancelAndDiscardItemAsync();
                        }
                    }
                }
            }
        }


        public async Task SyncAsyncByTeamIds(string userId, List<string> teamIds)
        {
            await SyncSemaphore.WaitAsync();
            try
            {
                if (Global.AllowSync)
                {
                    ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;

                    try
                    {
                        // Pushes every pending operation on the sync context, not only this
                        // table's; a push failure is kept in syncErrors and handled after the
                        // pull.
                        await CurrentClient.SyncContext.PushAsync();
                    }
                    catch (MobileServicePushFailedException exc)
                    {
                        if (exc.PushResult != null)
                        {
                            syncErrors = exc.PushResult.Errors;
                        }
                    }

                    try
                    {
                        // Purging is skipped while operations remain queued, for example after a
                        // failed push, so they are not discarded before conflict handling.
                        if (this.CurrentClient.SyncContext.PendingOperations == 0)
                        {
                            if (teamIds != null && teamIds.Count > 0)
                            {
                                await this.teamItemTable.PurgeAsync("purgeTeamItems", teamItemTable.CreateQuery().Where(x => x.UserId == userId || teamIds.Contains(x.Id)), true, CancellationToken.None);
                            }
                            else
                            {
                                await this.teamItemTable.PurgeAsync("purgeTeamItems", teamItemTable.CreateQuery().Where(x => x.UserId == userId), true, CancellationToken.None);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        // The filter matches the purge above; errors are swallowed so the conflict
                        // handling below still runs.
                        await teamItemTable.PullAsync(
                            null,
                            teamIds != null && teamIds.Count > 0 ?
                            teamItemTable.CreateQuery().Where(x => x.UserId == userId || teamIds.Contains(x.Id))
                            :
                            teamItemTable.CreateQuery().Where(x => x.UserId == userId),
                            true,
                            CancellationToken.None);
                    }
                    catch (Exception)
                    {
                    }

                    // Conflicts are resolved after the pull, with the same rule as SyncAsync.
                    if (syncErrors != null)
                    {
                        foreach (var error in syncErrors)
                        {
                            if (error.OperationKind == MobileServiceTableOperationKind.Update && error.Result != null)
                            {
                                //Update failed, reverting to server’s copy
                                await error.CancelAndUpdateItemAsync(error.Result);
                            }
                            else
                            {
                                // Discard local change
                                await error.CancelAndDiscardItemAsync();
                            }
                        }
                    }
                }
            }
            finally
            {
                SyncSemaphore.Release();
            }
        }
    }
}
