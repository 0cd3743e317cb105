/*
 * CategoryItemManager reads, inserts, updates and deletes category items through an offline sync
 * table, and pulls server changes either per user or by a list of source ids. The read methods can
 * pull first when syncItems is set and the network reports online, so the local query that follows
 * sees fresh rows. Per-user reads put two built-in categories, ids "1" and "2", ahead of the
 * stored rows, and SaveTaskAsync refuses to update those ids. Most failures are caught and
 * dropped, and the reads then return an empty collection. Only the pull by ids is serialized by a
 * one-slot semaphore.
 */
using System;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using System.Linq.Expressions;
using TimesheetExpress.Models;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TimesheetExpress.Database
{
    public class CategoryItemManager
    {
        public readonly IMobileServiceSyncTable<CategoryItem> categoryItemTable;
        /// <summary>
        /// One slot, so only one SyncAsyncByCategoryIds pull runs at a time and later callers wait
        /// their turn.
        /// </summary>
        private readonly SemaphoreSlim SyncSemaphore = new SemaphoreSlim(1, 1);

        public CategoryItemManager(MobileServiceClient mobileClient, IMobileServiceSyncTable<CategoryItem> table)
        {
            CurrentClient = mobileClient;
            categoryItemTable = table;
        }

        public MobileServiceClient CurrentClient { get; }

        /// <summary>
        /// The field's declared type is already the sync interface, so this is true whenever a
        /// table was passed in and false only when it was null.
        /// </summary>
        public bool IsOfflineEnabled => categoryItemTable is IMobileServiceSyncTable<CategoryItem>;

        public async Task DeleteTaskAsync(CategoryItem item)
        {
            try
            {
                // An item with a null Id was never inserted, so there is no row to delete.
                if (item.Id != null)
                    await categoryItemTable.DeleteAsync(item);
            }

            catch (Exception)
            {
            }
        }

        public async Task<ObservableCollection<CategoryItem>> GetCategoryItemsAsync(string userId, bool syncItems = false)
        {
            try
            {
                // A SyncAsync exception other than a push failure lands in the catch blocks below,
                // and the method returns an empty collection.
                if (syncItems && await Global.Network.IsOnline())
                    await SyncAsync(userId);

                // These built-in categories are never stored; their ids "1" and "2" match the
                // guard in SaveTaskAsync.
                var defaultCategories = new List<CategoryItem>
                {
                    new CategoryItem
                    {
                      Id = "1",
                      CategoryDescription = "Worked Hours",
                      CategoryIsAutoStop = false,
                      CategoryIsBillable = false,
                      CategoryIncludesTax = false,
                      CategoryRate = 0,
                    },
                    new CategoryItem
                    {
                      Id = "2",
                      CategoryDescription = "Break",
                      CategoryIsAutoStop = true,
                      CategoryIsBillable = false,
                      CategoryIncludesTax = false,
                      CategoryRate = 0,
                    }
                };

                IEnumerable<CategoryItem> items = await categoryItemTable
                    .Where(x => x.UserId == userId)
                    .ToEnumerableAsync();

                // The defaults always come first; for example, 3 stored rows for the user give a
                // collection of 5 items.
                return new ObservableCollection<CategoryItem>(defaultCategories.Concat(items).ToList());
            }

            catch (Microsoft.WindowsAzure.MobileServices.MobileServiceInvalidOperationException)
            {
            }
            catch (Exception)
            {
            }

            return new ObservableCollection<CategoryItem>();
        }

        public async Task<ObservableCollection<CategoryItem>> GetCategoryItemsByIdsAsync(List<string> categoryIds, bool syncItems = false)
        {
            try
            {
                // A null or empty id list returns at once, with no pull and no query.
                if (categoryIds is null || categoryIds.Count() == 0)
                    return new ObservableCollection<CategoryItem>();

                if (syncItems && await Global.Network.IsOnline())
                    await SyncAsyncByCategoryIds(categoryIds);

                // Take(1000) comes before the filter and caps the rows returned, and rows flagged
                // Deleted are left out.
                IEnumerable<CategoryItem> items = await categoryItemTable
                    .Take(1000)
                    .Where(x => categoryIds.Contains(x.CategorySourceId) && x.Deleted == false)
                    .ToEnumerableAsync();

                return new ObservableCollection<CategoryItem>(items);
            }

            catch (Microsoft.WindowsAzure.MobileServices.MobileServiceInvalidOperationException)
            {
            }
            catch (Exception)
            {
            }

            return new ObservableCollection<CategoryItem>();
        }

        public async Task SaveTaskAsync(CategoryItem item)
        {
            try
            {
                // A null Id marks a new item, which is inserted; any other Id is treated as an
                // existing row.
                if (item.Id == null)
                    await categoryItemTable.InsertAsync(item);

                else
                {
                    // The built-in categories are not stored rows, so updates to them are skipped
                    // silently.
                    if (item.Id == "1" || item.Id == "2")
                        return;

                    await categoryItemTable.UpdateAsync(item);
                }
            }

            catch (Exception)
            {
            }
        }

        public async Task SyncAsync(string userId)
        {
            if (Global.AllowSync is false)
                return;

            IEnumerable<MobileServiceTableOperationError> syncErrors = null;

            try
            {
                // The per-user query id lets the sync context track each user's pulls separately
                // and fetch only newer changes.
                await categoryItemTable.PullAsync("categoryItemTable" + userId, categoryItemTable.CreateQuery().Where(x => x.UserId == userId));
            }

            catch (MobileServicePushFailedException exc)
            {
                // A pull first pushes pending local changes, so a failed push surfaces here with
                // its per-operation errors.
                if (exc.PushResult != null)
                    syncErrors = exc.PushResult.Errors;
            }

            //Resolve errors if any
            if (syncErrors != null)
            {
                // For a failed update with a server copy, the local change is dropped in favour of
                // that copy; any other failed operation is discarded outright.
                foreach (var error in syncErrors)
                {
                    //Update failed, revert to server's copy
                    if (error.OperationKind == MobileServiceTableOperationKind.Update && error.Result != null)
                        await error.CancelAndUpdateItemAsync(error.Result);

                    else
                        await error.CancelAndDiscardItemAsync();
                }
            }
        }

        public async Task SyncAsyncByCategoryIds(List<string> categoryIds)
        {
            await SyncSemaphore.WaitAsync();

            try
            {
                IEnumerable<MobileServiceTableOperationError> syncErrors = null;

                try
                {
                    // A null query id turns off incremental tracking, so every call queries the
                    // full matching set, capped at 1000 rows.
                    await categoryItemTable.PullAsync(null, categoryItemTable.CreateQuery().Take(1000).Where(x => categoryIds.Contains(x.CategorySourceId)));
                }

                catch (MobileServicePushFailedException exc)
                {
                    if (exc.PushResult != null)
                        syncErrors = exc.PushResult.Errors;
                }

                //Resolve errors if any
                if (syncErrors != null)
                {
                    foreach (var error in syncErrors)
                    {
                        //Update failed, revert to server's copy
                        if (error.OperationKind == MobileServiceTableOperationKind.Update && error.Result != null)
                            await error.CancelAndUpdateItemAsync(error.Result);

                        else
                            await error.CancelAndDiscardItemAsync();
                    }
                }
            }

            catch (Exception)
            {
                ;
            }

            finally
            {
                // Release sits in finally so that a failed pull cannot leave the semaphore held
                // and block every later call.
                SyncSemaphore.Release();
            }
        }
    }
}
