/*
 * Wraps an offline sync table of notification items so they can be inserted, updated and deleted
 * locally, and so one user's items can be pulled from the server. Writes go to the local table.
 * SyncAsync pulls the user's server items and resolves any push errors raised during that pull:
 * failed updates that carry a server copy keep that copy, and every other failed operation is
 * discarded. A one-slot semaphore keeps sync calls from overlapping. Exceptions are caught, so
 * callers see failures only through SaveTaskAsync's result.
 */
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using TimesheetExpress.Models;
using Xamarin.Forms;

namespace TimesheetExpress.Database
{
    public class NotificationItemManager
    {
        #region Constructor

        public NotificationItemManager(MobileServiceClient mobileClient, IMobileServiceSyncTable<NotificationItem> table)
        {
            CurrentClient = mobileClient;

            notificationItemTable = table;
        }

        #endregion

        #region Properties

        public MobileServiceClient CurrentClient { get; }

        #endregion

        #region Fields

        readonly IMobileServiceSyncTable<NotificationItem> 
               notificationItemTable;

        /// <summary>
        /// Lets one SyncAsync run at a time; a second caller waits until the first releases it in
        /// the finally block.
        /// </summary>
        readonly SemaphoreSlim SyncSemaphore = 
                              new SemaphoreSlim(1, 1);

        #endregion

        #region Methods

        public async Task DeleteTaskAsync(NotificationItem item)
        {
            try
            {
                // Items with no Id were never stored, so nothing is deleted for them.
                if (item.Id != null)
                    await notificationItemTable.DeleteAsync(item);
            }
            catch (Exception) { }
        }

        public async Task<bool> SaveTaskAsync(NotificationItem item)
        {
            try
            {
                // A null Id marks an item that was never stored, so it is inserted; any other item
                // is updated. Both paths return true, and any exception returns false.
                if (item.Id == null)
                {
                    await notificationItemTable.InsertAsync(item);

                    return true;
                }
                else
                {
                    await notificationItemTable.UpdateAsync(item);

                    return true;
                }
            }
            catch (Exception) { return false; }
        }

        public async Task SyncAsync(string userId)
        {
            await SyncSemaphore.WaitAsync();

            try
            {
                IEnumerable<MobileServiceTableOperationError> syncErrors = null;

                try
                {
                    // The user id doubles as the query id, so each user's pull is tracked
                    // separately. Pending local changes are pushed before the pull, which is how
                    // the push failure caught below can arise.
                    await notificationItemTable.PullAsync(
                          userId,
                          notificationItemTable.CreateQuery().
                          Where(x => x.UserId == userId));
                }
                catch (MobileServicePushFailedException exc)
                {
                    if (exc.PushResult != null)
                        syncErrors = exc.PushResult.Errors;
                }

                if (syncErrors != null)
                {
                    foreach (var error in syncErrors)
                    {
                        // A failed update that came back with a server copy drops the local change
                        // and keeps the server version; every other failed operation is discarded
                        // outright.
                        if (error.OperationKind == 
                            MobileServiceTableOperationKind.Update 
                            && error.Result != null)
                            await error.CancelAndUpdateItemAsync(error.Result);

                        else
                            await error.CancelAndDiscardItemAsync();
                    }
                }
            }
            catch (Exception) { }
                finally { SyncSemaphore.Release(); }
        }

        #endregion
    }
}
