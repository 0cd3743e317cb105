/*
 * Wraps an Azure Mobile Apps offline sync table of timesheet item images with delete, lookup, save
 * and pull operations that work on the local store. Reads query the local table, optionally after
 * pulling matching rows from the server when the caller asks for sync, Global.Network reports
 * online and Global.AllowSync is set. Pulls are scoped to one user id and, where given, to
 * specific image ids. When a pull raises a push failure, updates that carry a server copy take
 * that copy and every other failed operation is discarded. The delete, lookup and save methods
 * swallow exceptions and report failure as null, false or an empty collection.
 */
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using TimesheetExpress.Models;

namespace TimesheetExpress.Database
{
    public class TimesheetItemImageManager
    {
        /// <summary>
        /// Every method goes through this table, and IsOfflineEnabled is derived from whether it
        /// was supplied.
        /// </summary>
        private readonly IMobileServiceSyncTable<TimesheetItemImage> timesheetItemImageTable;

        public TimesheetItemImageManager(MobileServiceClient mobileClient, IMobileServiceSyncTable<TimesheetItemImage> table)
        {
            CurrentClient = mobileClient;
            timesheetItemImageTable = table;
        }

        public MobileServiceClient CurrentClient { get; }
        /// <summary>
        /// True when a sync table was passed in; no method here checks it before using the table.
        /// </summary>
        public bool IsOfflineEnabled => timesheetItemImageTable != null;

        /// <summary>
        /// Removes the item from the local table only when it has an Id, so an item that was never
        /// saved is skipped; any failure, including a null item, is ignored.
        /// </summary>
        public async Task DeleteTaskAsync(TimesheetItemImage item)
        {
            try
            {
                if (item.Id != null)
                {
                    await timesheetItemImageTable.DeleteAsync(item);
                }
            }
            catch (Exception)
            {

            }
        }

        public async Task DeleteTimesheetItemImageAsync(string timesheetId)
        {
            try
            {
                if (!string.IsNullOrEmpty(timesheetId))
                {
                    // Only the first row for the timesheet is deleted, so if two images share a
                    // timesheet id one of them stays; a null or empty id deletes nothing.
                    IEnumerable<TimesheetItemImage> items = await timesheetItemImageTable.Where(timesheetItemImage => timesheetItemImage.TimesheetId == timesheetId).ToEnumerableAsync();
                    if (items != null && items.Count() > 0)
                    {
                        var timesheetItemImage = items.First();
                        await timesheetItemImageTable.DeleteAsync(timesheetItemImage); //delete local one
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns the single local row whose Id matches, or null when the id is empty, nothing
        /// matches or any exception is thrown.
        /// </summary>
        public async Task<TimesheetItemImage> GetTimesheetItemImageAsync(string userId, string timesheetImageId, bool syncItems = false)
        {
            try
            {
                // With syncItems false the network check is never awaited, so an offline read
                // costs no network call.
                if (syncItems && await Global.Network.IsOnline())
                {
                    await SyncAsyncForImage(userId, timesheetImageId);
                }

                IEnumerable<TimesheetItemImage> items = null;
                if (!string.IsNullOrEmpty(timesheetImageId))
                {
                    items = await timesheetItemImageTable.Where(timesheetItemImage => timesheetItemImage.Id == timesheetImageId).ToEnumerableAsync();
                }

                if (items != null && items.Count() > 0)
                {
                    return items.First();
                }

                return null;
            }
            catch (MobileServiceInvalidOperationException msioe)
            {
                Debug.WriteLine(@"ERROR {0}", msioe.Message);
                return null;
            }
            catch (Exception e)
            {
                Debug.WriteLine(@"ERROR {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns every row in the local table; userId only scopes the optional pull, not the
        /// result, so rows of other users already stored are included.
        /// </summary>
        public async Task<ObservableCollection<TimesheetItemImage>> GetTimesheetItemImagesAsync(string userId, bool syncItems = false)
        {
            try
            {
                if (syncItems && await Global.Network.IsOnline())
                {
                    await SyncAsync(userId);
                }

                var items = await timesheetItemImageTable.ToEnumerableAsync();

                return new ObservableCollection<TimesheetItemImage>(items);
            }
            catch (MobileServiceInvalidOperationException msioe)
            {
                Debug.WriteLine(@"ERROR {0}", msioe.Message);
            }
            catch (Exception e)
            {
                Debug.WriteLine(@"ERROR {0}", e.Message);
            }

            // Errors produce an empty collection rather than null, so callers can bind the result
            // directly.
            return new ObservableCollection<TimesheetItemImage>();
        }

        public async Task<ObservableCollection<TimesheetItemImage>> GetTimesheetItemImagesAsync(string userId, List<string> timesheetImageIds, bool syncItems = false)
        {
            try
            {
                if (syncItems && await Global.Network.IsOnline())
                {
                    await SyncAsync(userId, timesheetImageIds);
                }

                // With a null or empty id list SyncAsync pulls all of the user's rows, but this
                // local query still filters by the list.
                var items = await timesheetItemImageTable.Where(x => timesheetImageIds.Contains(x.Id)).ToEnumerableAsync();

                return new ObservableCollection<TimesheetItemImage>(items);
            }
            catch (MobileServiceInvalidOperationException msioe)
            {
                Debug.WriteLine(@"ERROR {0}", msioe.Message);
            }
            catch (Exception e)
            {
                Debug.WriteLine(@"ERROR {0}", e.Message);
            }

            return new ObservableCollection<TimesheetItemImage>();
        }

        /// <summary>
        /// A null Id means the item is new and is inserted, letting the store assign the Id;
        /// otherwise it is updated. Returns false on any failure instead of throwing.
        /// </summary>
        public async Task<bool> SaveTaskAsync(TimesheetItemImage item)
        {
            try
            {
                if (item.Id == null)
                {
                    await timesheetItemImageTable.InsertAsync(item);
                    return true;
                }
                else
                {
                    await timesheetItemImageTable.UpdateAsync(item);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Pulls the user's rows, or only the listed ids when the list has entries; does nothing
        /// while Global.AllowSync is false.
        /// </summary>
        public async Task SyncAsync(string userId, List<string> timesheetImageIds = null)
        {
            if (Global.AllowSync)
            {
                ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;
                try
                {
                    if (timesheetImageIds?.Count > 0)
                    {
                        // A null query id in PullAsync means no incremental sync state is kept, so
                        // each call fetches every matching row.
                        await timesheetItemImageTable.PullAsync(null, timesheetItemImageTable.CreateQuery().Where(x => x.UserId == userId && timesheetImageIds.Contains(x.Id)));
                    }
                    else
                    {
                        await timesheetItemImageTable.PullAsync(null, timesheetItemImageTable.CreateQuery().Where(x => x.UserId == userId));
                    }
                }
                catch (MobileServicePushFailedException ex)
                {
                    if (ex.PushResult != null)
                    {
                        syncErrors = ex.PushResult.Errors;
                    }
                }

                // For example, an update rejected by the server with its current row in Result
                // replaces the local row with that copy, while a failed insert or delete, or an
                // update without Result, is cancelled and its local change dropped.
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
                syncErrors = null;
            }
        }

        /// <summary>
        /// Same pull and conflict handling as SyncAsync but for one image id; an empty id skips the
        /// pull entirely.
        /// </summary>
        public async Task SyncAsyncForImage(string userId, string timesheetImageId)
        {
            if (Global.AllowSync)
            {
                ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;

                try
                {
                    if (!string.IsNullOrEmpty(timesheetImageId))
                    {
                        // Filtering on both UserId and Id keeps another user's row with the same
                        // id from being pulled.
                        await timesheetItemImageTable.PullAsync(null,
                                timesheetItemImageTable.CreateQuery().Where(x => x.UserId == userId && x.Id == timesheetImageId));
                    }
                }
                catch (MobileServicePushFailedException ex)
                {
                    if (ex.PushResult != null)
                    {
                        syncErrors = ex.PushResult.Errors;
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
                syncErrors = null;
            }
        }
    }
}
