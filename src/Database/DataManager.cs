/*
 * Keeps a local SQLite copy of the app's tables in step with the mobile backend through the Azure
 * Mobile Apps offline sync API. CreateAsync builds an instance and awaits InitializeTablesAsync,
 * which registers every table, opens the sync context and gives each sync table to its item
 * manager; nothing else works before that. Pull methods refresh local tables for a user, either by
 * purging and re-pulling everything or by incremental pulls keyed by per-user query ids, while
 * PushAllAsync sends queued local edits and resolves conflicts. Progress reaches listeners through
 * OnSyncAction, raised on the main thread after a short delay, and two semaphores stop pushes, and
 * the guarded sync entry points, from overlapping.
 */
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.SQLiteStore;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;
using TimesheetExpress.Interfaces;
using TimesheetExpress.Models;
using Xamarin.Forms;

namespace TimesheetExpress.Database
{
    public sealed partial class Data
    {
        /// <summary>
        /// File name of the local SQLite database given to MobileServiceSQLiteStore; all thirteen
        /// tables defined in InitializeTablesAsync live in this one file.
        /// </summary>
        private const string offlineDbPath = "localstore.db";

        // Use IMobileServiceSyncTable instead of IMobileServiceTable
        IMobileServiceSyncTable<CategoryItem>           categoryItemTable;
        IMobileServiceSyncTable<MessageItem>            messageItemTable;
        IMobileServiceSyncTable<NotificationItem>       notificationItemTable;
        IMobileServiceSyncTable<SystemSettingItem>      systemSettingItemTable;
        IMobileServiceSyncTable<TeamItem>               teamItemTable;
        IMobileServiceSyncTable<TeamItemImage>          teamItemImageTable;
        IMobileServiceSyncTable<TeamMemberItem>         teamMemberItemTable;
        IMobileServiceSyncTable<TimesheetItem>          timesheetItemTable;
        IMobileServiceSyncTable<TimesheetItemImage>     timesheetItemImageTable;
        IMobileServiceSyncTable<TimesheetItemTrack>     timesheetItemTrackTable;
        IMobileServiceSyncTable<UserItem>               userItemTable;
        IMobileServiceSyncTable<UserItemImage>          userItemImageTable;
        IMobileServiceSyncTable<WorkdayItem>            workdayItemTable;

        /// <summary>
        /// These managers and the sync table fields above stay null until InitializeTablesAsync
        /// runs; each manager is built with the shared CurrentClient and its matching sync table.
        /// </summary>
        public CategoryItemManager CategoryManager;
        public MessageItemManager MessageManager;
        public NotificationItemManager NotificationManager;
        public SystemSettingItemManager SystemSettingManager;
        public TeamItemManager TeamManager;
        public TeamMemberItemManager TeamMemberManager;
        public TimesheetItemManager TimesheetManager;
        public TimesheetItemImageManager TimesheetImageManager;
        public TimesheetItemTrackManager TimesheetTrackManager;
        public UserItemManager UserManager;
        public UserItemImageManager UserImageManager;
        public WorkdayItemManager WorkdayManager;

        /// <summary>
        /// Client whose SyncContext holds the queue of pending local operations that PushAllAsync
        /// drains; InitializeTablesAsync replaces it each time it runs.
        /// </summary>
        public MobileServiceClient CurrentClient;

        /// <summary>
        /// Admits one PushAllAsync at a time, so two callers, such as PushAllBackground started
        /// twice, cannot push the same pending queue at once; the second waits until the first
        /// releases in its finally block.
        /// </summary>
        readonly SemaphoreSlim pushSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Admits one of SyncCategoriesAsync, SyncMessagesAsync, SyncTeamsAsync or
        /// SyncTimesheetsAsync at a time. SemaphoreSlim is not reentrant, so none of these may call
        /// another of them while holding it; SyncMessagesTeams works because it runs them one after
        /// the other. PullAll, PurgeAllAsync and SyncAllAsync do not take it.
        /// </summary>
        readonly SemaphoreSlim purgePullSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Sets nothing, so an instance made here has no client, tables or managers until
        /// InitializeTablesAsync is awaited; CreateAsync does both steps.
        /// </summary>
        public Data()
        {
        }

        /// <summary>
        /// Doubles each single quote so a value can sit inside a quoted OData string literal: ab'c
        /// becomes ab''c and the filter reads userid eq 'ab''c'. A null value stays null, which
        /// string.Format and interpolation render as an empty string, giving userid eq ''.
        /// </summary>
        static string EscapeQueryValue(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Merges several JSON arrays of RecipientInfo into one list with no repeated RecipientId,
        /// keeping the first occurrence and the order in which recipients are met. For example
        /// arrays holding RecipientIds 1, 2 and 2, 3 give 1, 2, 3. Each recipient is checked
        /// against the whole result list, so the work grows with the square of the recipient count.
        /// </summary>
        public List<RecipientInfo> CalculateUniqueRecipients(List<string> combinedRecipientInfos)
        {
            var uniqueRecipientInfos = new List<RecipientInfo>();

            // Deserialize each JSON string to get a list of RecipientInfo objects
            foreach (var recipientInfoJson in combinedRecipientInfos)
            {
                // Each string must be a JSON array; a string holding JSON null gives a null list
                // and the foreach below then throws, which this method does not catch.
                var recipientInfoList = JsonConvert.DeserializeObject<List<RecipientInfo>>(recipientInfoJson);

                // Add each RecipientInfo object to the list if it doesn't already exist
                foreach (var recipient in recipientInfoList)
                {
                    // Adds the recipient only when the search for an earlier entry with the same
                    // RecipientId finds none, so later duplicates from any input string are
                    // dropped.
                    if (!uniqueRecipientInfos.Where(x => x.RecipientId == recipient.RecipientId).FirstOrDefault().IsNotNull())
                    {
                        uniqueRecipientInfos.Add(recipient);
                    }
                }
            }

            return uniqueRecipientInfos;
        }

        /// <summary>
        /// Async factory: runs InitializeTablesAsync on a new instance and returns that instance
        /// once the store, sync tables and managers are ready.
        /// </summary>
        public static Task<Data> CreateAsync()
        {
            var data = new Data();
            return data.InitializeAsync();
        }

        /// <summary>
        /// Queues a PushStarted event and returns at once; the result is always true. The
        /// background task waits 100 ms, then raises OnSyncAction on the main thread so UI
        /// listeners can touch controls. Every DoOn method below follows this pattern and differs
        /// only in the action reported and the delay.
        /// </summary>
        public bool DoOnPushStart()
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(100);

                // BeginInvokeOnMainThread queues the raise and returns, so the background task
                // ends without waiting for the handlers.
                Device.BeginInvokeOnMainThread(() =>
                {
                    OnSyncAction?.Invoke(this, new SyncActionEventArgs() { action = SyncAction.PushStarted });
                });
            });

            return true;
        }

        /// <summary>
        /// Reports that a push has ended, with the same 100 ms deferred main-thread raise as
        /// DoOnPushStart; since both delays are equal, the two events are ordered only by when
        /// their tasks were queued.
        /// </summary>
        public bool DoOnPushStop()
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(100);

                Device.BeginInvokeOnMainThread(() =>
                {
                    OnSyncAction?.Invoke(this, new SyncActionEventArgs() { action = SyncAction.PushStopped });
                });
            });

            return true;
        }

        /// <summary>
        /// Raises PushStoppedAlreadyUpdated with the same 100 ms deferred main-thread pattern and
        /// always returns true.
        /// </summary>
        public bool DoOnPushStopAlreadyUpdated()
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(100);

                Device.BeginInvokeOnMainThread(() =>
                {
                    OnSyncAction?.Invoke(this, new SyncActionEventArgs() { action = SyncAction.PushStoppedAlreadyUpdated });
                });
            });

            return true;
        }

        /// <summary>
        /// Raises PushStoppedOffline the same deferred way; PushAllBackground calls it when no
        /// internet is available, so listeners learn that no push was attempted.
        /// </summary>
        public bool DoOnPushStopOffline()
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(100);

                Device.BeginInvokeOnMainThread(() =>
                {
                    OnSyncAction?.Invoke(this, new SyncActionEventArgs() { action = SyncAction.PushStoppedOffline });
                });
            });

            return true;
        }

        /// <summary>
        /// Raises the given start action after a 100 ms delay on the main thread, passing
        /// messageArgs through to listeners unchanged. The sync methods call it before their pull
        /// and pair it with DoOnSyncStop or DoOnSyncStopOffline afterwards.
        /// </summary>
        public bool DoOnSyncStart(SyncAction syncAction, bool isSilent, MessageEventArgs messageArgs = null)
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(100);

                Device.BeginInvokeOnMainThread(() =>
                {
                    OnSyncAction?.Invoke(this, new SyncActionEventArgs() { action = syncAction, messageEventArgs = messageArgs });
                });
            });

            return true;
        }

        /// <summary>
        /// Raises the given stop action after 500 ms instead of 100 ms, so a stop queued right
        /// after a start, as when a pull returns at once, normally reaches listeners after the
        /// start event.
        /// </summary>
        public bool DoOnSyncStop(SyncAction syncAction, bool isSilent, MessageEventArgs messageArgs = null)
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(500);

                Device.BeginInvokeOnMainThread(() =>
                {
                    OnSyncAction?.Invoke(this, new SyncActionEventArgs() { action = syncAction, messageEventArgs = messageArgs });
                });
            });

            return true;
        }

        /// <summary>
        /// Raises the given stop action after 100 ms without messageArgs; the sync methods pick it
        /// over DoOnSyncStop when IsInternetAvailable is false at the end of the sync.
        /// </summary>
        public bool DoOnSyncStopOffline(SyncAction syncAction, bool isSilent)
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(100);

                Device.BeginInvokeOnMainThread(() =>
                {
                    OnSyncAction?.Invoke(this, new SyncActionEventArgs() { action = syncAction });
                });
            });

            return true;
        }

        /// <summary>
        /// For each operation rejected during a push, decides whether to keep the local change or
        /// the server copy. Updates rejected with a server item are retried or replaced by that
        /// item; every other rejected operation is cancelled and its local item discarded. Each
        /// action is taken only when Global.Network.IsOnline reports true; otherwise the error is
        /// left and the operation stays queued for the next attempt in PushAllAsync.
        /// </summary>
        async Task HandleConflictResolutionOfLocalTablePushAttemptAsync(ReadOnlyCollection<MobileServiceTableOperationError> syncErrors)
        {
            if (syncErrors != null)
            {
                foreach (var error in syncErrors)
                {
                    // Item is the local row the operation tried to send; Result is the row the
                    // server returned with the error, null when the server sent none.
                    JObject localItem = error.Item;
                    JObject serverItem = error.Result;

                    // Local table version doesn't match what's in Azure
                    if (error.OperationKind == MobileServiceTableOperationKind.Update && error.Result != null)
                    {
                        // Version is the row's concurrency column; either JSON object may lack it.
                        JToken localVersion = localItem?[MobileServiceSystemColumns.Version];
                        JToken serverVersion = serverItem?[MobileServiceSystemColumns.Version];

                        // Without a local version the update cannot be matched to the server's
                        // row, so the pending update is cancelled and the local row is overwritten
                        // with the server item; the local edit is lost.
                        if (localVersion == null)
                        {
                            // No version column in the local item, so abandon the offline edit
                            var online = await Global.Network.IsOnline();
                            if (online)
                            {
                                await error.CancelAndUpdateItemAsync(serverItem);
                            }
                        }
                        else if (serverVersion == null)
                        {
                            // No version column in the server item, so abandon the offline edit
                            var online = await Global.Network.IsOnline();
                            if (online)
                            {
                                await error.CancelAndUpdateItemAsync(serverItem);
                            }
                        }
                        else
                        {
                            // Both the server and local updates have a version, try to use the server version
                            localItem[MobileServiceSystemColumns.Version] = serverItem[MobileServiceSystemColumns.Version];

                            var online = await Global.Network.IsOnline();
                            if (online)
                            {
                                // Retry using the new local version info
                                await error.UpdateOperationAsync(JObject.FromObject(localItem));
                            }
                        }
                    }
                    else
                    {
                        // Abandon ALL other operations that conflict
                        var online = await Global.Network.IsOnline();
                        if (online)
                        {
                            await error.CancelAndDiscardItemAsync();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when at least one handler is subscribed to OnSyncAction.
        /// </summary>
        public bool HasSyncEventListeners => OnSyncAction != null;

        /// <summary>
        /// Raised on the main thread by the DoOn methods after their delay;
        /// SyncActionEventArgs.action tells which push or sync step started or stopped.
        /// </summary>
        public event EventHandler<SyncActionEventArgs> OnSyncAction;

        /// <summary>
        /// Builds a new client and local store, registers every model type as a table, then
        /// initializes the sync context. DefineTable calls must come before
        /// SyncContext.InitializeAsync, which creates or updates the SQLite tables, and
        /// GetSyncTable is only used after it. Running this again replaces the client, tables and
        /// managers, so references to the old managers keep the old client.
        /// </summary>
        public async Task InitializeTablesAsync()
        {
            // Constants.ApplicationURL is the backend base address; a plain HttpClientHandler is
            // passed as the HTTP pipeline.
            CurrentClient = new MobileServiceClient(Constants.ApplicationURL, new HttpClientHandler());

            var store = new MobileServiceSQLiteStore(offlineDbPath);

            store.DefineTable<CategoryItem>();
            store.DefineTable<MessageItem>();
            store.DefineTable<NotificationItem>();
            store.DefineTable<SystemSettingItem>();
            store.DefineTable<TeamItem>();
            store.DefineTable<TeamItemImage>();
            store.DefineTable<TeamMemberItem>();
            store.DefineTable<TimesheetItem>();
            store.DefineTable<TimesheetItemImage>();
            store.DefineTable<TimesheetItemTrack>();
            store.DefineTable<UserItem>();
            store.DefineTable<UserItemImage>();
            store.DefineTable<WorkdayItem>();

            // Attaches the SQLite store to CurrentClient; from here on sync tables and the pending
            // operation queue are available.
            await CurrentClient.SyncContext.InitializeAsync(store);

            categoryItemTable = CurrentClient.GetSyncTable<CategoryItem>();
            messageItemTable = CurrentClient.GetSyncTable<MessageItem>();
            notificationItemTable = CurrentClient.GetSyncTable<NotificationItem>();
            systemSettingItemTable = CurrentClient.GetSyncTable<SystemSettingItem>();
            teamItemImageTable = CurrentClient.GetSyncTable<TeamItemImage>();
            teamItemTable = CurrentClient.GetSyncTable<TeamItem>();
            teamMemberItemTable = CurrentClient.GetSyncTable<TeamMemberItem>();
            timesheetItemImageTable = CurrentClient.GetSyncTable<TimesheetItemImage>();
            timesheetItemTable = CurrentClient.GetSyncTable<TimesheetItem>();
            timesheetItemTrackTable = CurrentClient.GetSyncTable<TimesheetItemTrack>();
            userItemImageTable = CurrentClient.GetSyncTable<UserItemImage>();
            userItemTable = CurrentClient.GetSyncTable<UserItem>();
            workdayItemTable = CurrentClient.GetSyncTable<WorkdayItem>();

            // Every manager gets the same client and therefore the same sync context, so one
            // PushAllAsync sends queued changes made through any manager.
            CategoryManager = new CategoryItemManager(CurrentClient, categoryItemTable);
            MessageManager = new MessageItemManager(CurrentClient, messageItemTable);
            NotificationManager = new NotificationItemManager(CurrentClient, notificationItemTable);
            SystemSettingManager = new SystemSettingItemManager(CurrentClient, systemSettingItemTable);
            TeamManager = new TeamItemManager(CurrentClient, teamItemTable);
            TeamMemberManager = new TeamMemberItemManager(CurrentClient, teamMemberItemTable);
            TimesheetManager = new TimesheetItemManager(CurrentClient, timesheetItemTable);
            TimesheetImageManager = new TimesheetItemImageManager(CurrentClient, timesheetItemImageTable);
            TimesheetTrackManager = new TimesheetItemTrackManager(CurrentClient, timesheetItemTrackTable);
            UserManager = new UserItemManager(CurrentClient, userItemTable);
            UserImageManager = new UserItemImageManager(CurrentClient, userItemImageTable);
            WorkdayManager = new WorkdayItemManager(CurrentClient, workdayItemTable);
        }

        /// <summary>
        /// Runs table setup and returns this instance, so CreateAsync can hand back a ready object
        /// in one awaited call.
        /// </summary>
        async Task<Data> InitializeAsync()
        {
            await InitializeTablesAsync();
            return this;
        }

        /// <summary>
        /// True when no user is signed in or the signed-in user differs from userId: current user a
        /// with userId b gives true, matching ids give false.
        /// </summary>
        public bool IsSyncRequired(string userId)
        {
            return Global.CurrentUser == null || Global.CurrentUserId != userId;
        }

        /// <summary>
        /// Pulls, one after another, the twelve tables that have managers, for userId, when sync is
        /// allowed and the device is online. Each Sync*Table method catches its own exceptions, so
        /// a failure in one table does not stop the later ones. The team pull gets null leaders,
        /// which limits it to userId's own teams.
        /// </summary>
        public async Task PullAll(string userId, bool isFullSync)
        {
            if (Global.AllowSync)
            {
                bool isConnected = await Global.Network.IsOnline();

                if (isConnected)
                {
                    try
                    {
                        await SyncCategoryItemTable(userId, isFullSync);
                        await SyncMessageItemTable(userId, isFullSync);
                        await SyncNotificationItemTable(userId, isFullSync);
                        await SyncSystemSettingItemTable(userId, isFullSync);
                        await SyncTeamItemTable(userId, isFullSync, null);
                        await SyncTeamMemberItemTable(userId, isFullSync);
                        await SyncTimesheetItemTable(userId, isFullSync);
                        await SyncTimesheetItemImageTable(userId, isFullSync);
                        await SyncTimesheetItemTrackTable(userId, isFullSync);
                        await SyncUserItemTable(userId, isFullSync);
                        await SyncUserItemImageTable(userId, isFullSync);
                        await SyncWorkdayItemTable(userId, isFullSync);
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Pulls only userId's own teams; unlike the other Pull methods it does not check AllowSync
        /// or IsOnline itself, though SyncTeamItemTable still returns early without internet.
        /// </summary>
        public async Task PullTeams(string userId, bool isFullSync)
        {
            await SyncTeamItemTable(userId, isFullSync, null);
        }

        /// <summary>
        /// Pulls categories, timesheets with their images and tracks, and workdays, in that order,
        /// under the same AllowSync and online checks as PullAll.
        /// </summary>
        public async Task PullTimesheets(string userId, bool isFullSync)
        {
            if (Global.AllowSync)
            {
                bool isConnected = await Global.Network.IsOnline();

                if (isConnected)
                {
                    try
                    {
                        await SyncCategoryItemTable(userId, isFullSync);
                        await SyncTimesheetItemTable(userId, isFullSync);
                        await SyncTimesheetItemImageTable(userId, isFullSync);
                        await SyncTimesheetItemTrackTable(userId, isFullSync);
                        await SyncWorkdayItemTable(userId, isFullSync);
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Pulls only messages, under the same AllowSync and online checks as PullAll.
        /// </summary>
        public async Task PullMessages(string userId, bool isFullSync)
        {
            if (Global.AllowSync)
            {
                bool isConnected = await Global.Network.IsOnline();

                if (isConnected)
                {
                    try
                    {
                        await SyncMessageItemTable(userId, isFullSync);
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Starts PushAllAsync on a background task and returns true before the push finishes.
        /// Returns false without pushing when AllowSync is false, raising no event, or when no
        /// internet is available, raising PushStoppedOffline. With showSyncing, Global.IsSyncing is
        /// set and cleared on the main thread around the push.
        /// </summary>
        public bool PushAllBackground(bool showSyncing = false)
        {
            if (Global.AllowSync)
            {
                if (Global.Network.IsInternetAvailable)
                {
                    _ = Task.Run(async () =>
                    {
                        if (showSyncing)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                Global.IsSyncing = true;
                            });
                        }

                        // The start and stop events bracket the awaited push, so PushStopped is
                        // queued only after PushAllAsync returns, even when it gave up after
                        // failed attempts.
                        DoOnPushStart();
                        await PushAllAsync();
                        DoOnPushStop();

                        if (showSyncing)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                Global.IsSyncing = false;
                            });
                        }
                    });

                    return true;
                }
                else
                {
                    DoOnPushStopOffline();
                }
            }

            return false;
        }

        /// <summary>
        /// Push all records to the server.
        /// </summary>
        /// <param name="forcePush">Forcing all tables to push.</param>
        /// <returns></returns>
        public async Task PushAllAsync(bool forcePush = false)
        {
            // forcePush lets a push run even while Global.AllowSync is false.
            if (Global.AllowSync || forcePush)
            {
                // Waits for any running push to end; the release in finally keeps the semaphore
                // usable after any failure.
                await pushSemaphore.WaitAsync();

                try
                {
                    bool isConnected = await Global.Network.IsOnline();
                    if (isConnected)
                    {
                        int currentAttempts = 0;
                        // Keeps pushing while operations remain queued, for at most five failed
                        // attempts; each failure either resolves conflicts before the next try or,
                        // when the device has gone offline, ends the loop. For example a first
                        // PushAsync rejected for a version conflict has its update retargeted, the
                        // second PushAsync empties the queue and the loop stops with
                        // currentAttempts at 1.
                        while (CurrentClient.SyncContext.PendingOperations > 0 && currentAttempts < 5)
                        {
                            ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;

                            try
                            {
                                // A push() call will raise a MobileServicePushFailedException when non-transient errors occur 
                                // or if all retry attempts fail.
                                await CurrentClient.SyncContext.PushAsync();
                            }
                            catch (MobileServicePushFailedException exc)
                            {
                                // A failure while offline is not a conflict, so the loop stops and
                                // the queued operations wait for a later push.
                                isConnected = await Global.Network.IsOnline();
                                if (!isConnected)
                                {
                                    break;
                                }

                                // PushResult.Errors lists each rejected operation; the conflict
                                // handler cancels, replaces or discards them before the next
                                // attempt.
                                if (exc.PushResult != null)
                                {
                                    syncErrors = exc.PushResult.Errors;
                                }
                                if (syncErrors != null)
                                {
                                    await HandleConflictResolutionOfLocalTablePushAttemptAsync(syncErrors);
                                }
                                currentAttempts++;
                            }
                            catch (Exception ex)
                            {
                                // Any other exception also counts as an attempt; the loop goes on
                                // while attempts and pending operations remain.
                                isConnected = await Global.Network.IsOnline();
                                currentAttempts++;
                            }
                        }

                        if (isConnected)
                        {
                            var pending = CurrentClient.SyncContext.PendingOperations;
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    // Released in finally so an exception, including one from IsOnline, cannot
                    // leave later pushes waiting.
                    pushSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// Deletes this user's rows from all thirteen local tables, then pulls again with a full
        /// sync. Each purge filters on a userid column and passes force false, which makes the
        /// library refuse to purge a table that still has pending local operations; that exception
        /// skips the remaining purges and the pull, and is caught below.
        /// </summary>
        public async Task PurgeAllAsync(string userId)
        {
            if (Global.AllowSync)
            {
                try
                {
                    await categoryItemTable.PurgeAsync(null, $"userid eq '{EscapeQueryValue(userId)}'", false, System.Threading.CancellationToken.None);
                    await messageItemTable.PurgeAsync(null, $"userid eq '{EscapeQueryValue(userId)}'", false, System.Threading.CancellationToken.None);
                    await notificationItemTable.PurgeAsync(null, $"userid eq '{EscapeQueryValue(userId)}'", false, System.Threading.CancellationToken.None);
                    await systemSettingItemTable.PurgeAsync(null, $"userid eq '{EscapeQueryValue(userId)}'", false, System.Threading.CancellationToken.None);
                    await teamItemImageTable.PurgeAsync(null, $"userid eq '{EscapeQueryValue(userId)}'", false, System.Threading.CancellationToken.None);
                    await teamItemTable.PurgeAsync(null, $"userid eq '{EscapeQueryValue(userId)}'", false, System.Threading.CancellationToken.None);
                    await teamMemberItemTable.PurgeAsync(null, $"userid eq '{EscapeQueryValue(userId)}'", false, System.Threading.CancellationToken.None);
                    await timesheetItemImageTable.PurgeAsync(null, $"userid eq '{EscapeQueryValue(userId)}'", false, System.Threading.CancellationToken.None);
                    await timesheetItemTable.PurgeAsync(null, $"userid eq '{EscapeQueryValue(userId)}'", false, System.Threading.CancellationToken.None);
                    await timesheetItemTrackTable.PurgeAsync(null, $"userid eq '{EscapeQueryValue(userId)}'", false, System.Threading.CancellationToken.None);
                    await userItemImageTable.PurgeAsync(null, $"userid eq '{EscapeQueryValue(userId)}'", false, System.Threading.CancellationToken.None);
                    await userItemTable.PurgeAsync(null, $"userid eq '{EscapeQueryValue(userId)}'", false, System.Threading.CancellationToken.None);
                    await workdayItemTable.PurgeAsync(null, $"userid eq '{EscapeQueryValue(userId)}'", false, System.Threading.CancellationToken.None);

                    // A full PullAll purges each pulled table again in full and re-downloads it
                    // under its shared query id.
                    await PullAll(userId, isFullSync: true);
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Runs a full pull of every table with start and stop events around it. Without internet
        /// only SyncStoppedAll is raised, through the offline path. With internet both events are
        /// raised even when AllowSync is false, and nothing is pulled between them. Unlike the
        /// per-area sync methods it does not take purgePullSemaphore.
        /// </summary>
        public async Task SyncAllAsync(string userId, bool isFullSync, bool showSyncing = false)
        {
            // Asks the display to stay on while the sync runs.
            DisplayConfig.RequestScreenKeepOn(true);

            if (Global.Network.IsInternetAvailable)
	        {
                await Global.Network.IsOnline();

                DoOnSyncStart(SyncAction.SyncStartedAll, false);

	            if (showSyncing)
	            {
	                Device.BeginInvokeOnMainThread(()=>
                        {
                            Global.IsSyncing = true;
                        });
	            }
	
	            // PullAll repeats the AllowSync and online checks, so these outer checks only
	            // decide whether it is called.
	            if (Global.AllowSync)
	            {
	                try
	                {
	                    bool isConnected = await Global.Network.IsOnline();
	
	                    if (isConnected)
	                    {
	                        await PullAll(userId, isFullSync);
	                    }
	                }
	                catch (Exception ex)
	                {
	                }
	            }

                // Queued after the pull completes, or at once when the pull was skipped;
                // DoOnSyncStop's 500 ms delay keeps it behind the start event.
                DoOnSyncStop(SyncAction.SyncStoppedAll, false);

                if (showSyncing)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Global.IsSyncing = false;
                    });
                }

            }
            else
            {
                DoOnSyncStopOffline(SyncAction.SyncStoppedAll, false);
            }
        }

        /// <summary>
        /// Pulls categories under purgePullSemaphore; start is raised once the semaphore is held
        /// and stop in finally, so listeners get a stop for each start even when the pull throws.
        /// </summary>
        public async Task SyncCategoriesAsync(string userId, bool isSilent, bool isFullSync, MessageEventArgs messageArgs = null)
        {
            await purgePullSemaphore.WaitAsync();

            DoOnSyncStart(SyncAction.SyncStartedCategories, isSilent, messageArgs);

            try
            {
                bool isConnected = await Global.Network.IsOnline();

                if (isConnected)
                {
                    await SyncCategoryItemTable(userId, isFullSync);
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                // The semaphore is released before the stop event is queued, so a listener
                // reacting to the stop can start another guarded sync without waiting on this one.
                // Whether the normal or offline stop is sent depends on IsInternetAvailable now,
                // not at the start.
                purgePullSemaphore.Release();
                if (Global.Network.IsInternetAvailable)
                {
                    DoOnSyncStop(SyncAction.SyncStoppedCategories, isSilent, messageArgs);
                }
                else
                {
                    DoOnSyncStopOffline(SyncAction.SyncStoppedCategories, isSilent);
                }
            }
        }

        /// <summary>
        /// Pulls messages under purgePullSemaphore, optionally refreshing the badge before the pull
        /// and again in finally, so the count reflects whatever was pulled, even after a failure.
        /// </summary>
        public async Task SyncMessagesAsync(string userId, bool isSilent, bool isFullSync, bool isUpdateBadgeCount, MessageEventArgs messageArgs = null)
        {
            DisplayConfig.RequestScreenKeepOn(true);

            // Waits here while another guarded sync runs; the start event is raised only once this
            // call holds the semaphore.
            await purgePullSemaphore.WaitAsync();

            DoOnSyncStart(SyncAction.SyncStartedMessages, isSilent, messageArgs);

            try
            {
                if (isUpdateBadgeCount)
                {
                    await RefreshBadgeUI();
                }

                if (await Global.Network.IsOnline())
                {
                    await SyncMessageItemTable(userId, isFullSync);
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                if (isUpdateBadgeCount)
                {
                    await RefreshBadgeUI();
                }
            
                purgePullSemaphore.Release();
                if (Global.Network.IsInternetAvailable)
                {
                    DoOnSyncStop(SyncAction.SyncStoppedMessages, isSilent, messageArgs);
                }
                else
                {
                    DoOnSyncStopOffline(SyncAction.SyncStoppedMessages, isSilent);
                }
            }
        }

        /// <summary>
        /// Runs SyncMessagesAsync on a background task and refreshes the badge again afterwards;
        /// returns true at once whatever the outcome, and does nothing when userId is null or
        /// empty.
        /// </summary>
        public bool SyncMessagesBackground(string userId, bool isSilent, bool isFullSync, bool isUpdateBadgeCount, MessageEventArgs messageEvent = null)
        {
            _ = Task.Run(async () =>
            {
                if (!string.IsNullOrEmpty(userId))
                {
                    try
                    {
						await SyncMessagesAsync(userId, isSilent, isFullSync, isUpdateBadgeCount, messageEvent);
                        await RefreshBadgeUI();
                    }
                    catch (Exception ex)
                    {
                    }
                }
            });

            return true;
        }

        /// <summary>
        /// Refreshes the badge, syncs messages with their own badge refreshes, then teams, then
        /// refreshes the badge again. The two syncs take purgePullSemaphore in turn, so they must
        /// stay awaited one after the other. Returns false only when an exception escapes one of
        /// these calls, and true when userId is empty and nothing runs.
        /// </summary>
        public async Task<bool> SyncMessagesTeams(string userId, bool isSilent, bool isFullSync)
        {
            if (!string.IsNullOrEmpty(userId))
            {
                try
                {
                    await RefreshBadgeUI();
                    await SyncMessagesAsync(userId, isSilent, isFullSync, true);
                    await SyncTeamsAsync(userId, isSilent, isFullSync, null);
                    await RefreshBadgeUI();
                }
                catch (Exception ex)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Starts SyncMessagesTeams on a background task and discards its result; nothing happens
        /// when userId is null or empty.
        /// </summary>
        public void SyncMessagesTeamsBackground(string userId, bool isSilent, bool isFullSync)
        {
            if (!string.IsNullOrEmpty(userId))
            {
                _ = Task.Run(async () =>
                {
                    return await SyncMessagesTeams(userId, isSilent, isFullSync);
                });
            }
        }

        /// <summary>
        /// Pulls userId's own teams under purgePullSemaphore with start and stop events, in the
        /// same release-then-notify order as SyncCategoriesAsync.
        /// </summary>
        public async Task SyncTeamsAsync(string userId, bool isSilent, bool isFullSync, MessageEventArgs messageArgs = null)
        {
            await purgePullSemaphore.WaitAsync();

            DoOnSyncStart(SyncAction.SyncStartedTeams, isSilent, messageArgs);

            try
            {
                bool isConnected = await Global.Network.IsOnline();

                if (isConnected)
                {
                    await PullTeams(userId, isFullSync);
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                purgePullSemaphore.Release();
                if (Global.Network.IsInternetAvailable)
                {
                    DoOnSyncStop(SyncAction.SyncStoppedTeams, isSilent, messageArgs);
                }
                else
                {
                    DoOnSyncStopOffline(SyncAction.SyncStoppedTeams, isSilent);
                }
            }
        }

        /// <summary>
        /// Pulls the timesheet tables through PullTimesheets under purgePullSemaphore; does nothing
        /// at all, not even events, when AllowSync is false.
        /// </summary>
        public async Task SyncTimesheetsAsync(string userId, bool isSilent, bool isFullSync, bool showSyncing)
        {
            if (Global.AllowSync)
            {
                // IsSyncing is set before waiting on the semaphore, so the indicator is already on
                // while another guarded sync finishes.
                if (showSyncing)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Global.IsSyncing = true;
                    });
                }

                await purgePullSemaphore.WaitAsync();

                DoOnSyncStart(SyncAction.SyncStartedTimesheets, isSilent);

                try
                {
                    bool isConnected = await Global.Network.IsOnline();

                    if (isConnected)
                    {
                        await PullTimesheets(userId, isFullSync);
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    purgePullSemaphore.Release();
                    if (Global.Network.IsInternetAvailable)
                    {
                        DoOnSyncStop(SyncAction.SyncStoppedTimesheets, isSilent);
                    }
                    else
                    {
                        DoOnSyncStopOffline(SyncAction.SyncStoppedTimesheets, isSilent);
                    }

                    if (showSyncing)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Global.IsSyncing = false;
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Brings the local category table up to date. A full sync purges the whole local table
        /// under the shared query id CategoryItems and pulls with an unfiltered query. Otherwise an
        /// incremental pull filtered on userid uses a query id that ends with userId, so the
        /// library keeps a separate incremental position for each user. Exceptions are caught here,
        /// so callers cannot tell a failed pull from a successful one.
        /// </summary>
        public async Task SyncCategoryItemTable(string userId, bool isFullSync)
        {
            if (!Global.Network.IsInternetAvailable)
            {
                return;
            }

            try
            {
                // The formatted filter is used only by the incremental branch; the full branch
                // passes an unfiltered query.
                var query = string.Format("userid eq '{0}'", EscapeQueryValue(userId));

                if (isFullSync)
                {
                    // The purge is not forced, so it throws while the table has pending local
                    // operations; the catch below then also skips the full pull.
                    await categoryItemTable.PurgeAsync("CategoryItems", categoryItemTable.CreateQuery());
                    await categoryItemTable.PullAsync("CategoryItems", categoryItemTable.CreateQuery());
                }
                else
                {
                    await categoryItemTable.PullAsync("deltaCategoryItems" + userId, query);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same full purge-and-pull or per-user incremental pull as SyncCategoryItemTable, for
        /// messages; user u1 gets the incremental query id deltaMessageItemsu1.
        /// </summary>
        public async Task SyncMessageItemTable(string userId, bool isFullSync)
        {
            if (!Global.Network.IsInternetAvailable)
            {
                return;
            }

            try
            {
                var query = string.Format("userid eq '{0}'", EscapeQueryValue(userId));

                if (isFullSync)
                {
                    await messageItemTable.PurgeAsync("MessageItems", messageItemTable.CreateQuery());
                    await messageItemTable.PullAsync("MessageItems", messageItemTable.CreateQuery());
                }
                else
                {
                    await messageItemTable.PullAsync("deltaMessageItems" + userId, query);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same pattern for notifications, with full query id NotificationItems and incremental id
        /// deltaNotificationItems followed by userId.
        /// </summary>
        public async Task SyncNotificationItemTable(string userId, bool isFullSync)
        {
            if (!Global.Network.IsInternetAvailable)
            {
                return;
            }

            try
            {
                var query = string.Format("userid eq '{0}'", EscapeQueryValue(userId));

                if (isFullSync)
                {
                    await notificationItemTable.PurgeAsync("NotificationItems", notificationItemTable.CreateQuery());
                    await notificationItemTable.PullAsync("NotificationItems", notificationItemTable.CreateQuery());
                }
                else
                {
                    await notificationItemTable.PullAsync("deltaNotificationItems" + userId, query);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same pattern for system settings, with full query id SystemSettingItems and incremental
        /// id deltaSystemSettingItems followed by userId.
        /// </summary>
        public async Task SyncSystemSettingItemTable(string userId, bool isFullSync)
        {
            if (!Global.Network.IsInternetAvailable)
            {
                return;
            }

            try
            {
                var query = string.Format("userid eq '{0}'", EscapeQueryValue(userId));

                if (isFullSync)
                {
                    await systemSettingItemTable.PurgeAsync("SystemSettingItems", systemSettingItemTable.CreateQuery());
                    await systemSettingItemTable.PullAsync("SystemSettingItems", systemSettingItemTable.CreateQuery());
                }
                else
                {
                    await systemSettingItemTable.PullAsync("deltaSystemSettingItems" + userId, query);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Pulls teams owned by userId or, when teamLeaderIds is given, by each listed leader.
        /// Leaders a and b give the filter userid eq 'a' or userid eq 'b' and the incremental query
        /// id deltaTeamItemsab. An empty leader list falls back to userId in the filter but leaves
        /// the query id as just deltaTeamItems. A full sync ignores the leaders and pulls the whole
        /// table.
        /// </summary>
        public async Task SyncTeamItemTable(string userId, bool isFullSync, List<string> teamLeaderIds)
        {
            if (!Global.Network.IsInternetAvailable)
            {
                return;
            }

			var teamLeaders = new List<string>();

			if (teamLeaderIds == null)
			{
				teamLeaders.Add(userId);
			}
			else
			{
				teamLeaders = teamLeaderIds;
			}

			// Filter value used only when the leader list is empty; the join below overwrites it
			// otherwise.
			var delimitedIds = $"'{EscapeQueryValue(userId)}'";

			if (teamLeaders.Count > 0)
			{
				// Joining quoted, escaped ids with " or userid eq " builds an OData or-chain once
				// the query below prefixes it with userid eq.
				delimitedIds = String.Join(" or userid eq ", teamLeaders.ConvertAll(p => $"'{EscapeQueryValue(p)}'"));
			}

            try
            {
                var query = string.Format("userid eq {0}", delimitedIds);

                if (isFullSync)
                {
                    await teamItemTable.PurgeAsync("TeamItems", teamItemTable.CreateQuery());
                    await teamItemTable.PullAsync("TeamItems", teamItemTable.CreateQuery());
                }
                else
                {
                    await teamItemTable.PullAsync("deltaTeamItems" + String.Join("", teamLeaders), query);
                }
            }
            catch (Exception ex)
            {
            }
        }


        /// <summary>
        /// Same pattern for team members, with full query id TeamMemberItems and incremental id
        /// deltaTeamMemberItems followed by userId.
        /// </summary>
        public async Task SyncTeamMemberItemTable(string userId, bool isFullSync)
        {
            if (!Global.Network.IsInternetAvailable)
            {
                return;
            }

            try
            {
                var query = string.Format("userid eq '{0}'", EscapeQueryValue(userId));

                if (isFullSync)
                {
                    await teamMemberItemTable.PurgeAsync("TeamMemberItems", teamMemberItemTable.CreateQuery());
                    await teamMemberItemTable.PullAsync("TeamMemberItems", teamMemberItemTable.CreateQuery());
                }
                else
                {
                    await teamMemberItemTable.PullAsync("deltaTeamMemberItems" + userId, query);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same pattern for timesheets, with full query id TimesheetItems and incremental id
        /// deltaTimesheetItems followed by userId.
        /// </summary>
        public async Task SyncTimesheetItemTable(string userId, bool isFullSync)
        {
            if (!Global.Network.IsInternetAvailable)
            {
                return;
            }

            try
            {
                var query = string.Format("userid eq '{0}'", EscapeQueryValue(userId));

                if (isFullSync)
                {
                    await timesheetItemTable.PurgeAsync("TimesheetItems", timesheetItemTable.CreateQuery());
                    await timesheetItemTable.PullAsync("TimesheetItems", timesheetItemTable.CreateQuery());
                }
                else
                {
                    await timesheetItemTable.PullAsync("deltaTimesheetItems" + userId, query);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same pattern for timesheet images, with full query id TimesheetItemImages and
        /// incremental id deltaTimesheetItemImages followed by userId.
        /// </summary>
        public async Task SyncTimesheetItemImageTable(string userId, bool isFullSync)
        {
            if (!Global.Network.IsInternetAvailable)
            {
                return;
            }

            try
            {
                var query = string.Format("userid eq '{0}'", EscapeQueryValue(userId));

                if (isFullSync)
                {
                    await timesheetItemImageTable.PurgeAsync("TimesheetItemImages", timesheetItemImageTable.CreateQuery());
                    await timesheetItemImageTable.PullAsync("TimesheetItemImages", timesheetItemImageTable.CreateQuery());
                }
                else
                {
                    await timesheetItemImageTable.PullAsync("deltaTimesheetItemImages" + userId, query);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same pattern for timesheet tracks, with full query id TimesheetItemTracks and
        /// incremental id deltaTimesheetItemTracks followed by userId.
        /// </summary>
        public async Task SyncTimesheetItemTrackTable(string userId, bool isFullSync)
        {
            if (!Global.Network.IsInternetAvailable)
            {
                return;
            }

            try
            {
                var query = string.Format("userid eq '{0}'", EscapeQueryValue(userId));

                if (isFullSync)
                {
                    await timesheetItemTrackTable.PurgeAsync("TimesheetItemTracks", timesheetItemTrackTable.CreateQuery());
                    await timesheetItemTrackTable.PullAsync("TimesheetItemTracks", timesheetItemTrackTable.CreateQuery());
                }
                else
                {
                    await timesheetItemTrackTable.PullAsync("deltaTimesheetItemTracks" + userId, query);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same pattern for users, filtered to userId alone; the overload below pulls several users
        /// under a different query id.
        /// </summary>
        public async Task SyncUserItemTable(string userId, bool isFullSync)
        {
            if (!Global.Network.IsInternetAvailable)
            {
                return;
            }

            try
            {
                var query = string.Format("userid eq '{0}'", EscapeQueryValue(userId));

                if (isFullSync)
                {
                    await userItemTable.PurgeAsync("UserItems", userItemTable.CreateQuery());
                    await userItemTable.PullAsync("UserItems", userItemTable.CreateQuery());
                }
                else
                {
                    await userItemTable.PullAsync("deltaUserItems" + userId, query);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Incremental pull of user rows for userId plus every id in userIds: u1 with u2 and u3
        /// gives userid eq 'u1' or userid eq 'u2' or userid eq 'u3' under query id
        /// deltaUserItemsu1u2u3. A different id list yields a different query id and therefore its
        /// own incremental position, separate from the single-user overload.
        /// </summary>
        public async Task SyncUserItemTable(string userId, bool isFullSync, List<string> userIds)
        {
            if (!Global.Network.IsInternetAvailable)
            {
                return;
            }

            try
            {
                var delimitedIds = String.Join(" or userid eq ", userIds.ConvertAll(p => $"'{EscapeQueryValue(p)}'"));

                var query = string.Format("userid eq '{0}' or userid eq {1}", EscapeQueryValue(userId), delimitedIds);

                await userItemTable.PullAsync("deltaUserItems" + userId + String.Join("", userIds), query);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Pulls user images for userIds, or for userId alone when the list is null. The
        /// incremental filter is a LINQ Contains that the library turns into the server filter, so
        /// no escaping is applied here; the query id joins the ids, so u1 and u2 give
        /// deltaUserItemImagesu1u2.
        /// </summary>
        public async Task SyncUserItemImageTable(string userId, bool isFullSync, List<string> userIds = null)
        {
            if (!Global.Network.IsInternetAvailable)
            {
                return;
            }

            try
            {
                var ids = userIds ?? new List<string> { userId };

                if (isFullSync)
                {
                    await userItemImageTable.PurgeAsync("UserItemImages", userItemImageTable.CreateQuery());
                    await userItemImageTable.PullAsync("UserItemImages", userItemImageTable.CreateQuery());
                }
                else
                {
                    await userItemImageTable.PullAsync("deltaUserItemImages" + String.Join("", ids), userItemImageTable.CreateQuery().Where(x => ids.Contains(x.UserId)));
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Pulls workdays; the incremental filter is a LINQ expression on UserId that the library
        /// translates, so EscapeQueryValue is not needed, and the query id is deltaWorkdayItems
        /// followed by userId.
        /// </summary>
        public async Task SyncWorkdayItemTable(string userId, bool isFullSync)
        {
            if (!Global.Network.IsInternetAvailable)
            {
                return;
            }

            try
            {
                if (isFullSync)
                {
                    await workdayItemTable.PurgeAsync("WorkdayItems", workdayItemTable.CreateQuery());
                    await workdayItemTable.PullAsync("WorkdayItems", workdayItemTable.CreateQuery());
                }
                else
                {
                    await workdayItemTable.PullAsync("deltaWorkdayItems" + userId, workdayItemTable.CreateQuery().Where(x => x.UserId == userId));
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
