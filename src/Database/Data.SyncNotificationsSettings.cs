/*
 * Pulls a user's notification rows and system-setting rows into the offline store, each only when
 * Global.AllowSync is set and the device is online. A full sync passes a null query id, which
 * downloads every matching row without recording a sync point. Otherwise a constant query id makes
 * the pull incremental from the last stored point. When the push that a pull runs first fails, the
 * per-operation errors go to HandleConflictResolutionOfLocalTablePushAttemptAsync, but only if the
 * device is still online. Every other exception, and any failure of that handler, is swallowed.
 */
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TimesheetExpress.Models;

namespace TimesheetExpress.Database
{
    public sealed partial class Data
    {
        /// <summary>
        /// Does nothing when sync is disallowed or the device is offline; no exception leaves this
        /// method from the pull or the conflict handling.
        /// </summary>
        public async Task SyncNotificationsAsync(string userId, bool isFullSync = false)
        {
            if (Global.AllowSync)
            {
                var isOnline = await Global.Network.IsOnline();
                if (isOnline)
                {
                    ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;
                    
                    try
                    {
                        if (isFullSync)
                        {                            
                            await notificationItemTable.PullAsync(null, notificationItemTable.CreateQuery().Where(x => x.UserId == userId));
                        }
                        else
                        {
                            // The id has no placeholders and does not include userId, so this
                            // incremental pull keeps one stored sync point whatever user is
                            // passed.
                            await notificationItemTable.PullAsync($"notificationItemTable", notificationItemTable.CreateQuery().Where(x => x.UserId == userId));
                        }
                    }
                    catch (MobileServicePushFailedException exc)
                    {
                        // PullAsync pushes pending operations before pulling, so a failed push
                        // surfaces here; PushResult can be null, in which case there are no errors
                        // to resolve.
                        if (exc.PushResult != null)
                        {
                            syncErrors = exc.PushResult.Errors;
                        }
                    }
                    catch (System.Exception)
                    {
                        await Global.Network.IsOnline();
                    }

                   
                    // Connectivity is checked again because the pull may have failed from a
                    // dropped connection, and conflict handling talks to the server.
                    var isOnlineSecond = await Global.Network.IsOnline();
                    if (isOnlineSecond)
                    { 
                        //sync error is not null
                        if (syncErrors != null)
                        {
                            try
                            {
                                await HandleConflictResolutionOfLocalTablePushAttemptAsync(syncErrors);

                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    syncErrors = null;
                }
            }
        }  
        
        /// <summary>
        /// Follows the same steps as SyncNotificationsAsync for the system-setting table; here the
        /// catch for other exceptions does nothing at all.
        /// </summary>
        public async Task SyncSystemSettingsAsync(string userId, bool isFullSync = false)
        {
            if (Global.AllowSync)
            {
                var isOnline = await Global.Network.IsOnline();
                if (isOnline)
                {
                    ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;
                    
                    try
                    {
                        if (isFullSync)
                        {                            
                            await systemSettingItemTable.PullAsync(null, systemSettingItemTable.CreateQuery().Where(x => x.UserId == userId));
                        }
                        else
                        {
                            await systemSettingItemTable.PullAsync($"systemSettingItemTable", systemSettingItemTable.CreateQuery().Where(x => x.UserId == userId));
                        }
                    }
                    catch (MobileServicePushFailedException exc)
                    {
                        if (exc.PushResult != null)
                        {
                            syncErrors = exc.PushResult.Errors;
                        }
                    }
                    catch (System.Exception)
                    {
                    }

                    var isOnlineSecond = await Global.Network.IsOnline();
                    if (isOnlineSecond)
                    { 
                        //sync error is not null
                        if (syncErrors != null)
                        {
                            try
                            {
                                await HandleConflictResolutionOfLocalTablePushAttemptAsync(syncErrors);

                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    syncErrors = null;
                }
            }
        }
    }
}
