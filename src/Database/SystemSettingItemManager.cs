/*
 * Wraps an offline sync table of system setting items: local insert, update and delete, a per-user
 * read that can sync first, and a pull from the server. Reads and writes use the local store.
 * GetSystemSettingItemsAsync calls SyncAsync only when the caller asks for it and the device is
 * online, then queries locally. SyncAsync does nothing unless Global.AllowSync is set, and it
 * resolves push errors found during the pull by keeping server copies of updates and discarding
 * the rest. Errors are caught throughout, and a failed read returns an empty collection.
 */
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using TimesheetExpress.Models;
using Xamarin.Forms;

namespace TimesheetExpress.Database
{
    public class SystemSettingItemManager
    {
        #region Constructor

        public SystemSettingItemManager(MobileServiceClient currentClient, IMobileServiceSyncTable<SystemSettingItem> table)
        {
            CurrentClient = currentClient;

            systemSettingItemTable = table;
        }

        #endregion

        #region Properties

        public MobileServiceClient CurrentClient { get; }

        public bool IsOfflineEnabled
                  { get { return systemSettingItemTable   
                                   is 
            IMobileServiceSyncTable<SystemSettingItem>; } }

        #endregion

        #region Fields

        readonly IMobileServiceSyncTable<SystemSettingItem> 
                 systemSettingItemTable;

        #endregion

        #region Methods

        public async Task DeleteTaskAsync(SystemSettingItem item)
        {
            try
            {
                // Items with no Id were never stored, so nothing is deleted for them.
                if (item.Id != null)
                    await systemSettingItemTable.DeleteAsync(item);
            }
            catch (Exception) { }
        }

        public async Task<ObservableCollection<SystemSettingItem>> 
               GetSystemSettingItemsAsync(string userId, bool syncItems = false)
        {
            try
            {
                // Syncs only when the caller asks and the network check reports online; otherwise
                // the read uses whatever the local store already holds.
                if (syncItems && await Global.Network.IsOnline())
                    await SyncAsync(userId);

                var items = await systemSettingItemTable.
                            Where(systemSettingItem => systemSettingItem.UserId == userId).
                            ToEnumerableAsync();

                // Copies the results into an ObservableCollection so callers get a bindable list;
                // an empty result gives an empty collection.
                return new ObservableCollection<SystemSettingItem>(
                       new List<SystemSettingItem>().Concat(items));
            }
            catch (MobileServiceInvalidOperationException) { }
            catch (Exception) { }

            // Reached only after an exception, so a failed read returns the same thing as a user
            // who has no settings.
            return new ObservableCollection<SystemSettingItem>();
        }

        public async Task SaveTaskAsync(SystemSettingItem item)
        {
            try
            {
                // A null Id means insert and anything else means update; exceptions are caught and
                // nothing is returned, so the caller cannot tell whether the write succeeded.
                if (item.Id == null)
                    await systemSettingItemTable.InsertAsync(item);

                else
                    await systemSettingItemTable.UpdateAsync(item);
            }
            catch (Exception) { }
        }

        public async Task SyncAsync(string userId)
        {
            try
            {
                // When Global.AllowSync is false the method returns without contacting the server.
                if (Global.AllowSync)
                {
                    IEnumerable<MobileServiceTableOperationError> syncErrors = null;

                    try
                    {
                        // The query id joins a fixed prefix to the user id, so user "42" gives
                        // "systemSettingItemTable42". Each user's pull is therefore tracked on its
                        // own. Pending local changes are pushed first, which is how the push
                        // failure below can arise.
                        await systemSettingItemTable.PullAsync("systemSettingItemTable" + userId,
                                systemSettingItemTable.CreateQuery().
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
                            // A failed update with a server copy keeps that copy and drops the
                            // local change; every other failed operation is discarded.
                            if (error.OperationKind == MobileServiceTableOperationKind.Update
                                && error.Result != null)
                                await error.CancelAndUpdateItemAsync(error.Result);

                            else
                                await error.CancelAndDiscardItemAsync();
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        #endregion
    }
}
