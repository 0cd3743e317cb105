/*
 * Reads and writes one user's workday items through an Azure Mobile Apps offline sync table.
 * Reads, inserts, updates and deletes go to the local table. SyncAsync pulls the user's rows from
 * the server, and PushAsync sends pending local changes. Both settle conflicts the same way: a
 * failed update takes the server copy, and any other failed operation is dropped. The read, save
 * and delete methods swallow exceptions, so on failure callers get an empty list or a task that
 * completes normally.
 */
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Http;
using TimesheetExpress.Models;
using System.Collections.ObjectModel;
using System.Linq;

namespace TimesheetExpress.Database
{
    public class WorkdayItemManager
    {
        public MobileServiceClient CurrentClient { get; }

        /// <summary>
        /// Local sync table; changes written here wait in the operation queue until a push sends
        /// them to the server.
        /// </summary>
        readonly IMobileServiceSyncTable<WorkdayItem> workdayItemTable;

         public WorkdayItemManager( MobileServiceClient mobileClient, IMobileServiceSyncTable<WorkdayItem> table)
        {
            CurrentClient = mobileClient;
            workdayItemTable = table;
        }

        public async Task DeleteTaskAsync(WorkdayItem item)
        {
            try
            {
                // An item with no Id was never inserted, so there is nothing to delete and the
                // call does nothing.
                if (item.Id != null)
                {
                    await workdayItemTable.DeleteAsync(item);
                    return;
                }
            }
            catch (System.Exception)
            {
            }
        }

        public async Task<ObservableCollection<WorkdayItem>> GetWorkdayItemsAsync(string userId, bool syncItems = false)
        {
            var users = new ObservableCollection<WorkdayItem>();
            try
            {
                // The server is synced only when the caller asks for it and the device is online;
                // otherwise the items are read from the local copy as last synced.
                if (syncItems)
                    if (await Global.Network.IsOnline())
                        await SyncAsync(userId);

                var enumerable = await workdayItemTable.Where(x => x.UserId == userId).ToEnumerableAsync();
                users = new ObservableCollection<WorkdayItem>( new List<WorkdayItem>().Concat(enumerable).ToList());

                // Without a subscription, shift reminders are switched off on the returned items
                // only; nothing is written back to the table here.
                if (!Global.HasSubscription && users?.Count > 0)
                    foreach (var user in users)
                        user.ShiftReminderEnabled = false;
            }
            catch (MobileServiceInvalidOperationException)
            {
                users = new ObservableCollection<WorkdayItem>();
            }
            catch (System.Exception)
            {
                users = new ObservableCollection<WorkdayItem>();
            }
            return users;
        }

        public async Task SaveTaskAsync(WorkdayItem item)
        {
            try
            {
                // A null Id marks an item the table has not stored yet.
                if (item.Id == null)
                {
                    await workdayItemTable.InsertAsync(item); //1 - insert if missing
                }
                else
                {
                    await workdayItemTable.UpdateAsync(item); //2 - update if already exists
                }
            }
            catch (System.Exception)
            {
            }
        }

        public async Task SyncAsync(string userId)
        {
            if (Global.AllowSync)
            {
                try
                {
                    // The query id is workdayItemTable followed by the user id, for example user
                    // 42 gives workdayItemTable42. This keeps a separate incremental pull position
                    // for each user. A pull first pushes pending local changes, which is how a
                    // push failure can arise here. Other exception types are not caught and reach
                    // the caller.
                    await workdayItemTable.PullAsync("workdayItemTable" + userId, workdayItemTable.CreateQuery().Where(x => x.UserId == userId));
                }
                catch (MobileServicePushFailedException exc)
                {
                    if (exc.PushResult != null)
                    {
                        var syncErrors = exc.PushResult.Errors;
                        foreach (var error in syncErrors)
                        {
                            // A failed update with a server copy replaces the local item with that
                            // copy; every other failed operation is removed from the queue.
                            if (error.OperationKind == MobileServiceTableOperationKind.Update && error.Result != null)
                                await error.CancelAndUpdateItemAsync(error.Result);
                            else
                                await error.CancelAndDiscardItemAsync();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pushes the pending operations of every table in the client's sync context, not just the
        /// workday table.
        /// </summary>
        public async Task PushAsync()
        {
            ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;

            try
            {
                await CurrentClient.SyncContext.PushAsync();
            }
            catch (MobileServicePushFailedException exc)
            {
                if (exc.PushResult != null)
                {
                    syncErrors = exc.PushResult.Errors;
                }
            }

            if (syncErrors != null)
            {
                foreach (var error in syncErrors)
                {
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
