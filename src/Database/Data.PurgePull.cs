/*
 * Keeps the device's offline copies of the user's synced tables in step with the server.
 * PurgeDataAsync deletes a user's local rows table by table, and PullDataAsync downloads them
 * either incrementally or as a full sync. Both wait on purgePullSemaphore and release it in
 * finally on every exit path. Both push queued local changes first and stop if the device is
 * offline or anything is still queued. Both swallow every exception, so a caller cannot tell a
 * finished run from an aborted one.
 */
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;
using TimesheetExpress.Models;

namespace TimesheetExpress.Database
{
    public sealed partial class Data
    {
        /// <summary>
        /// Purges thirteen tables one after another; if any purge throws, the catch skips the
        /// remaining tables, so some tables can end up purged and others untouched.
        /// </summary>
        public async Task PurgeDataAsync(string userId)
        {
            // The wait sits outside the try so that finally only releases a slot this call
            // actually took.
            await purgePullSemaphore.WaitAsync();

            try
            {
                // Checked before the push so that an offline device does no work at all.
                if (await Global.Network.IsOnline() == false)
                    return;

                // After the push attempt the network and the outbox are checked again: PurgeAsync
                // without force fails on a table that still has pending operations, so any
                // leftover queued change ends the run before it is lost.
                await PushAllAsync(true);
                if (await Global.Network.IsOnline() == false || CurrentClient.SyncContext.PendingOperations != 0)
                    return;


                // Each purge deletes the local rows whose UserId equals userId. Because it names
                // the query id "Incremental" + userId (for userId "42", "Incremental42"), it also
                // clears that id's stored sync point. The next incremental pull in PullDataAsync
                // therefore fetches the user's rows from the start.
                await CategoryManager.categoryItemTable
                    .PurgeAsync("Incremental" + userId, categoryItemTable.CreateQuery().Where(x => x.UserId == userId), System.Threading.CancellationToken.None);

                await messageItemTable
                    .PurgeAsync("Incremental" + userId, messageItemTable.CreateQuery().Where(x => x.UserId == userId), System.Threading.CancellationToken.None);

                await notificationItemTable
                    .PurgeAsync("Incremental" + userId, notificationItemTable.CreateQuery().Where(x => x.UserId == userId), System.Threading.CancellationToken.None);

                await systemSettingItemTable
                    .PurgeAsync("Incremental" + userId, systemSettingItemTable.CreateQuery().Where(x => x.UserId == userId), System.Threading.CancellationToken.None);


                await teamItemTable
                    .PurgeAsync("Incremental" + userId, teamItemTable.CreateQuery().Where(x => x.UserId == userId), System.Threading.CancellationToken.None);

                await teamItemImageTable
                    .PurgeAsync("Incremental" + userId, teamItemImageTable.CreateQuery().Where(x => x.UserId == userId), System.Threading.CancellationToken.None);

                await teamMemberItemTable
                    .PurgeAsync("Incremental" + userId, teamMemberItemTable.CreateQuery().Where(x => x.UserId == userId), System.Threading.CancellationToken.None);


                await timesheetItemTable
                    .PurgeAsync("Incremental" + userId, timesheetItemTable.CreateQuery().Where(x => x.UserId == userId), System.Threading.CancellationToken.None);

                await timesheetItemImageTable
                    .PurgeAsync("Incremental" + userId, timesheetItemImageTable.CreateQuery().Where(x => x.UserId == userId), System.Threading.CancellationToken.None);

                await timesheetItemTrackTable
                    .PurgeAsync("Incremental" + userId, timesheetItemTrackTable.CreateQuery().Where(x => x.UserId == userId), System.Threading.CancellationToken.None);


                await userItemTable
                    .PurgeAsync("Incremental" + userId, userItemTable.CreateQuery().Where(x => x.UserId == userId), System.Threading.CancellationToken.None);

                await userItemImageTable
                    .PurgeAsync("Incremental" + userId, userItemImageTable.CreateQuery().Where(x => x.UserId == userId), System.Threading.CancellationToken.None);


                await workdayItemTable
                    .PurgeAsync("Incremental" + userId, workdayItemTable.CreateQuery().Where(x => x.UserId == userId), System.Threading.CancellationToken.None);

            }
            catch (Exception)
            {

            }
            finally
            {
                purgePullSemaphore.Release();
            }
        }

        /// <summary>
        /// isFullSync picks which set of query ids the pulls use; showSyncing matters only on the
        /// incremental branch.
        /// </summary>
        public async Task PullDataAsync(string userId, bool showSyncing = false, bool isFullSync = false)
        {
            await purgePullSemaphore.WaitAsync();

            try
            {
                if (await Global.Network.IsOnline() == false)
                    return;

                // The same guard as in PurgeDataAsync. PullAsync would otherwise push a table's
                // pending operations itself before pulling, so a still-filled outbox makes the
                // method return instead.
                await PushAllAsync(true);
                if (await Global.Network.IsOnline() == false || CurrentClient.SyncContext.PendingOperations != 0)
                    return;

                // The full branch pulls under query ids beginning with "full", which keep sync
                // points of their own and do not move the "Incremental" ones. Ids without the
                // userId suffix keep one sync point whatever userId is passed.
                if (isFullSync)
                {
                    await categoryItemTable.PullAsync("fullCategoryItems", categoryItemTable.CreateQuery().Where(x => x.UserId == userId));
                    await messageItemTable.PullAsync("fullMessageItems" + userId, messageItemTable.CreateQuery().Where(x => x.UserId == userId));
                    await notificationItemTable.PullAsync("fullNotificationItems" + userId, notificationItemTable.CreateQuery().Where(x => x.UserId == userId));
                    await systemSettingItemTable.PullAsync("fullSystemSettingItems", systemSettingItemTable.CreateQuery().Where(x => x.UserId == userId));

                    await teamItemTable.PullAsync("fullTeamItems", teamItemTable.CreateQuery().Where(x => x.UserId == userId));
                    await teamItemImageTable.PullAsync("fullTeamItemImages" + userId, teamItemImageTable.CreateQuery().Where(x => x.UserId == userId));
                    await teamMemberItemTable.PullAsync("fullTeamMemberItems", teamMemberItemTable.CreateQuery().Where(x => x.UserId == userId));

                    await timesheetItemTable.PullAsync("fullTimesheetItems", timesheetItemTable.CreateQuery().Where(x => x.UserId == userId));
                    await timesheetItemImageTable.PullAsync("fullTimesheetItemImages" + userId, timesheetItemImageTable.CreateQuery().Where(x => x.UserId == userId));
                    await timesheetItemTrackTable.PullAsync("fullTimesheetTrackItems" + userId, timesheetItemTrackTable.CreateQuery().Where(x => x.UserId == userId));

                    await userItemTable.PullAsync("fullUserItems", userItemTable.CreateQuery().Where(x => x.UserId == userId));
                    await userItemImageTable.PullAsync("fullUserItemImages" + userId, userItemImageTable.CreateQuery().Where(x => x.UserId == userId));

                    await workdayItemTable.PullAsync("fullWorkdayItems" + userId, workdayItemTable.CreateQuery().Where(x => x.UserId == userId));
                }
                else
                {
                    // Every table reuses the id "Incremental" + userId. The sync library stores
                    // sync points per table and query id, so these do not mix. With showSyncing
                    // each pull carries a show_syncing parameter set to "true"; otherwise no
                    // options are passed.
                    await categoryItemTable
                        .PullAsync(
                            "Incremental" + userId,
                            categoryItemTable.CreateQuery().Where(x => x.UserId == userId),
                            showSyncing ?
                                new PullOptions { Parameters = new JObject(("show_syncing", "true")) } : null);

                    await messageItemTable.PullAsync(
                        "Incremental" + userId,
                        messageItemTable.CreateQuery().Where(x => x.UserId == userId),
                        showSyncing ?
                            new PullOptions { Parameters = new JObject(("show_syncing", "true")) } : null);

                    await notificationItemTable.PullAsync(
                        "Incremental" + userId,
                        notificationItemTable.CreateQuery().Where(x => x.UserId == userId),
                        showSyncing ?
                            new PullOptions { Parameters = new JObject(("show_syncing", "true")) } : null);

                    await systemSettingItemTable.PullAsync(
                        "Incremental" + userId,
                        systemSettingItemTable.CreateQuery().Where(x => x.UserId == userId),
                        showSyncing ?
                            new PullOptions { Parameters = new JObject(("show_syncing", "true")) } : null);


                    await teamItemTable.PullAsync(
                        "Incremental" + userId,
                        teamItemTable.CreateQuery().Where(x => x.UserId == userId),
                        showSyncing ?
                            new PullOptions { Parameters = new JObject(("show_syncing", "true")) } : null);

                    await teamItemImageTable.PullAsync(
                        "Incremental" + userId,
                        teamItemImageTable.CreateQuery().Where(x => x.UserId == userId),
                        showSyncing ?
                            new PullOptions { Parameters = new JObject(("show_syncing", "true")) } : null);

                    await teamMemberItemTable.PullAsync(
                        "Incremental" + userId,
                        teamMemberItemTable.CreateQuery().Where(x => x.UserId == userId),
                        showSyncing ?
                            new PullOptions { Parameters = new JObject(("show_syncing", "true")) } : null);


                    await timesheetItemTable.PullAsync(
                        "Incremental" + userId,
                        timesheetItemTable.CreateQuery().Where(x => x.UserId == userId),
                        showSyncing ?
                            new PullOptions { Parameters = new JObject(("show_syncing", "true")) } : null);

                    await timesheetItemImageTable.PullAsync(
                        "Incremental" + userId,
                        timesheetItemImageTable.CreateQuery().Where(x => x.UserId == userId),
                        showSyncing ?
                            new PullOptions { Parameters = new JObject(("show_syncing", "true")) } : null);

                    await timesheetItemTrackTable.PullAsync(
                        "Incremental" + userId,
                        timesheetItemTrackTable.CreateQuery().Where(x => x.UserId == userId),
                        showSyncing ?
                            new PullOptions { Parameters = new JObject(("show_syncing", "true")) } : null);


                    await userItemTable.PullAsync(
                        "Incremental" + userId,
                        userItemTable.CreateQuery().Where(x => x.UserId == userId),
                        showSyncing ?
                            new PullOptions { Parameters = new JObject(("show_syncing", "true")) } : null);

                    await userItemImageTable.PullAsync(
                        "Incremental" + userId,
                        userItemImageTable.CreateQuery().Where(x => x.UserId == userId),
                        showSyncing ?
                            new PullOptions { Parameters = new JObject(("show_syncing", "true")) } : null);


                    await workdayItemTable.PullAsync(
                        "Incremental" + userId,
                        workdayItemTable.CreateQuery().Where(x => x.UserId == userId),
                        showSyncing ?
                            new PullOptions { Parameters = new JObject(("show_syncing", "true")) } : null);
                }

                // Reached only when no early return happened and every pull finished without
                // throwing; a failed pull leaves the flag as it was.
                Global.ForceRefreshOfflineData = false;
            }
            catch (Exception)
            {

            }
            finally
            {
                // Runs on the early returns too, so the next purge or pull waiting on the
                // semaphore can proceed.
                purgePullSemaphore.Release();
            }
        }
    }
}
