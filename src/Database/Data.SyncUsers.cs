/*
 * Pulls user rows and user image rows into the offline store, choosing between a full pull with a
 * null query id and an incremental pull under a named query id. The user rows are matched on Id
 * rather than UserId, so they are the user records themselves. Each method follows the same steps:
 * pull inside a try, keep any push errors from MobileServicePushFailedException, then hand them to
 * HandleConflictResolutionOfLocalTablePushAttemptAsync if still online. Every other exception is
 * swallowed.
 */
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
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
        /// Unlike SyncUserImageAsync, this does not consult Global.AllowSync and runs whenever the
        /// device is online.
        /// </summary>
        public async Task SyncUsersAsync(string userId, bool isFullSync)
        {
            if (await Global.Network.IsOnline())
            {
                ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;

                try
                {
                    if (isFullSync)
                    {
                        await userItemTable.PullAsync(null, userItemTable.CreateQuery().Where(x => x.Id == userId));
                    }
                    else
                    {
                        // The constant id "userItemTable" is a different sync point from the
                        // "userItemTable" + userId id the other overload uses for the same filter,
                        // so the two overloads track progress separately.
                        await userItemTable.PullAsync(@"userItemTable", userItemTable.CreateQuery().Where(x => x.Id == userId));
                    }
                }
                catch (MobileServicePushFailedException exc)
                {
                    if (exc.PushResult != null)
                    {
                        syncErrors = exc.PushResult.Errors;
                    }
                }
                catch (Exception)
                {
                }

                // Conflict handling needs the server, so it runs only when the device is still
                // online and the pull reported push errors.
                if (await Global.Network.IsOnline() && (syncErrors != null))
                {
                    try
                    {
                        await HandleConflictResolutionOfLocalTablePushAttemptAsync(syncErrors);
                    }
                    catch (Exception)
                    {
                    }
                }

                syncErrors = null;
            }
        }

        /// <summary>
        /// Pulls the user's own record plus the records whose Id is in userIds; a null or empty
        /// list falls back to the user's record alone.
        /// </summary>
        public async Task SyncUsersAsync(string userId, List<string> userIds, bool isFullSync)
        {
            if (await Global.Network.IsOnline())
            {
                ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;

                try
                {
                    if ((userIds != null) && (userIds.Count > 0))
                    {
                        if (isFullSync)
                        {
                            await userItemTable.PullAsync(null, userItemTable.CreateQuery().Where(x => (x.Id == userId || userIds.Contains(x.Id))));
                        }
                        else
                        {
                            // For userId "u1" and userIds ["a","b"] the id is "userItemTableu1ab",
                            // so each distinct set of ids keeps its own sync point.
                            await userItemTable.PullAsync(@"userItemTable" + userId + String.Join("", userIds), userItemTable.CreateQuery().Where(x => (x.Id == userId || userIds.Contains(x.Id))));
                        }
                    }
                    else
                    {
                        if (isFullSync)
                        {
                            await userItemTable.PullAsync(null, userItemTable.CreateQuery().Where(x => x.Id == userId));
                        }
                        else
                        {
                            await userItemTable.PullAsync(@"userItemTable" + userId, userItemTable.CreateQuery().Where(x => x.Id == userId));
                        }
                    }
                }
                catch (MobileServicePushFailedException exc)
                {
                    if (exc.PushResult != null)
                    {
                        syncErrors = exc.PushResult.Errors;
                    }
                }
                catch (Exception)
                {
                }

                if (await Global.Network.IsOnline() && (syncErrors != null))
                {
                    try
                    {
                        await HandleConflictResolutionOfLocalTablePushAttemptAsync(syncErrors);
                    }
                    catch (Exception)
                    {
                    }
                }

                syncErrors = null;
            }
        }

        public async Task SyncUserImageAsync(string userId, bool isFullSync)
        {
            // The && short-circuits, so the network is not queried at all when sync is disallowed.
            if (Global.AllowSync && (await Global.Network.IsOnline()))
            {
                ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;

                try
                {
                    if (isFullSync)
                    {
                        await userItemImageTable.PullAsync(null, userItemImageTable.CreateQuery().Where(x => x.UserId == userId));
                    }
                    else
                    {
                        // A constant id, so this incremental pull keeps one sync point whatever
                        // userId is passed.
                        await userItemImageTable.PullAsync(@"userItemImageTable", userItemImageTable.CreateQuery().Where(x => x.UserId == userId));
                    }
                }
                catch (MobileServicePushFailedException exc)
                {
                    if (exc.PushResult != null)
                    {
                        syncErrors = exc.PushResult.Errors;
                    }
                }
                catch (Exception)
                {
                }

                if (await Global.Network.IsOnline() && (syncErrors != null))
                {
                    try
                    {
                        await HandleConflictResolutionOfLocalTablePushAttemptAsync(syncErrors);
                    }
                    catch (Exception)
                    {
                    }
                }

                syncErrors = null;
            }
        }
    }
}
