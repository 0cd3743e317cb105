/*
 * Wraps a local offline sync table of UserItemImage records so callers can fetch one image by id,
 * several by id, or all images owned by a set of users. When asked, and when the device reports
 * being online, it first pulls the matching rows from the server. Each read then queries the local
 * table, so it returns whatever is stored locally even if the pull failed. The three sync methods
 * share one semaphore, so pulls never overlap. Failures are caught and turned into null, an empty
 * collection or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices;
using System.Threading;
using TimesheetExpress.Models;
using Microsoft.WindowsAzure.MobileServices.Sync;

namespace TimesheetExpress.Database
{

    public class UserItemImageManager
    {

        public MobileServiceClient CurrentClient { get; }
        /// <summary>
        /// Local store behind every read, write and pull; it is supplied by the caller rather than
        /// created here.
        /// </summary>
        readonly IMobileServiceSyncTable<UserItemImage> userItemImageTable;

        /// <summary>
        /// True whenever a table was passed to the constructor; it says nothing about network
        /// state.
        /// </summary>
        public bool IsOfflineEnabled => (userItemImageTable != null);

        public UserItemImageManager(MobileServiceClient mobileClient, IMobileServiceSyncTable<UserItemImage> table)
        {
            CurrentClient = mobileClient;
            userItemImageTable = table;

        }

        /// <summary>
        /// Count of one: each sync method waits here before pulling, so a second concurrent sync
        /// queues until the first releases in its finally block.
        /// </summary>
        readonly SemaphoreSlim SyncSemaphore = new SemaphoreSlim(1, 1);

        public async Task<UserItemImage> GetUserItemImageAsync(string imageId, bool syncItems = false)
        {
            try
            {
                // Pulling is opt-in and skipped offline, in which case the cached local copy is
                // returned as is.
                if (syncItems && await Global.Network.IsOnline())
                {
                    await this.SyncAsync(imageId);
                }
                IEnumerable<UserItemImage> items = null;
                // A null or empty id skips the query and leaves items null, so the method returns
                // null.
                if (!string.IsNullOrEmpty(imageId))
                {
                    items = await userItemImageTable.Where(x => x.Id == imageId).ToEnumerableAsync();
                }
                // Returns the first local match, or null when none exists.
                return (items is null || items.Count() <= 0 ? null : items.First());
            }
            catch (MobileServiceInvalidOperationException msioe)
            {
            }
            catch (Exception e)
            {
            }
            // Reached only after a caught exception, so callers cannot tell a failure from a
            // missing image.
            return null;
        }

        public async Task<ObservableCollection<UserItemImage>> GetUserItemImagesAsyncByImageIds(List<string> imageIds, bool syncItems = false)
        {
            try
            {
                if (syncItems && await Global.Network.IsOnline())
                    await this.SyncAsyncQuickByImageIds(imageIds);
                // The Contains filter runs against the local table; an empty id list gives an
                // empty collection.
                return new ObservableCollection<UserItemImage>(await userItemImageTable.Where(x => imageIds.Contains(x.Id)).ToEnumerableAsync());
            }
            catch (MobileServiceInvalidOperationException e)
            {
            }
            catch (Exception e)
            {
            }
            // Any exception yields an empty collection, the same result as no matches.
            return new ObservableCollection<UserItemImage>();
        }

        public async Task<ObservableCollection<UserItemImage>> GetUserItemImagesAsyncByUserIds(List<string> userIds, bool syncItems = false)
        {
            try
            {
                if (syncItems && await Global.Network.IsOnline())
                    await this.SyncAsyncQuickByUserIds(userIds);
                // Matches on owner rather than image id, so one user id can return several images.
                return new ObservableCollection<UserItemImage>(await userItemImageTable.Where(x => userIds.Contains(x.UserId)).ToEnumerableAsync());
            }
            catch (MobileServiceInvalidOperationException e)
            {
            }
            catch (Exception e)
            {
            }
            return new ObservableCollection<UserItemImage>();
        }

        public async Task DeleteTaskAsync(UserItemImage item)
        {
            try
            {
                // An item without an Id has no local row to remove, so nothing is sent to the
                // table.
                if (item.Id != null)
                {
                    await userItemImageTable.DeleteAsync(item);
                }

            }
            catch (Exception e)
            {
            }
        }

        public async Task<bool> SaveTaskAsync(UserItemImage item)
        {
            try
            {
                // A null Id marks a new record to insert; otherwise the existing row is updated.
                // Any exception returns false instead of propagating.
                if (item.Id == null)
                {
                    await userItemImageTable.InsertAsync(item);
                    return true;
                }
                else
                {
                    await userItemImageTable.UpdateAsync(item);
                    return true;
                }
            }
            catch (Exception e)
            {
                return false;
            }
        }

        public async Task SyncAsync(string imageId)
        {
            await SyncSemaphore.WaitAsync();
            try
            {
                ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;
                try
                {
                    // A pull can first push pending local changes for the table, which is why a
                    // push failure is caught here instead of ending the sync.
                    await userItemImageTable.PullAsync(null, userItemImageTable.CreateQuery().Where(x => x.Id == imageId));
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
                    foreach (MobileServiceTableOperationError error in syncErrors)
                    {
                        // A failed update that came back with the server's version is cancelled
                        // and the local row is replaced with that version. Every other failed
                        // operation is cancelled and its local item discarded.
                        if ((error.OperationKind == MobileServiceTableOperationKind.Update) && (error.Result != null))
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
            catch (Exception e)
            {
            }
            finally
            {
                // Releasing in finally keeps an exception from leaving the semaphore held, which
                // would block every later sync.
                SyncSemaphore.Release();
            }
        }
        public async Task SyncAsyncQuickByImageIds(List<string> imageIds)
        {
            await SyncSemaphore.WaitAsync();
            try
            {
                ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;
                try
                {
                    // Same resolution as SyncAsync, but for a set of ids. The bare catch swallows
                    // every other exception, so only push failures reach the error handling.
                    await userItemImageTable.PullAsync(null, userItemImageTable.CreateQuery().Where(x => imageIds.Contains(x.Id)));
                }
                catch (MobileServicePushFailedException exc)
                {
                    if (exc.PushResult != null)
                    {
                        syncErrors = exc.PushResult.Errors;
                    }
                }
                catch { }
                if (syncErrors != null)
                {
                    foreach (MobileServiceTableOperationError error in syncErrors)
                    {
                        if ((error.OperationKind == MobileServiceTableOperationKind.Update) && (error.Result != null))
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
            finally
            {
                // Released even if resolving an error throws, since this method has no outer
                // catch.
                SyncSemaphore.Release();
            }
        }

        public async Task SyncAsyncQuickByUserIds(List<string> userIds)
        {
            await SyncSemaphore.WaitAsync();
            try
            {
                ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;
                try
                {
                    // Pulls every image owned by any listed user; the bare catch swallows all
                    // exceptions, including push failures.
                    await userItemImageTable.PullAsync(null, userItemImageTable.CreateQuery().Where(x => userIds.Contains(x.UserId)));
                }
                catch { }
                if (syncErrors != null)
                {
                    foreach (MobileServiceTableOperationError error in syncErrors)
                    {
                        if ((error.OperationKind == MobileServiceTableOperationKind.Update) && (error.Result != null))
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
            finally
            {
                SyncSemaphore.Release();
            }
        }
    }
}
