/*
 * Reads, writes and syncs message and conversation records through an offline sync table, and
 * every reader answers from that table's local store. When its syncItems flag is set and the
 * online check passes, each reader first pulls matching rows from the cloud. It then filters the
 * local table and, in most readers, converts each sent time to local time on the returned objects.
 * It returns a single item, an ObservableCollection or a count. Records with MessageIsConversation
 * set act as conversation headers, while the others are individual messages tied to a conversation
 * or a source message. Readers swallow exceptions and return null, empty or zero; the pull methods
 * let the server win push conflicts and let other failures reach the caller.
 */
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using System.Collections.ObjectModel;
using TimesheetExpress.Models;
using Microsoft.WindowsAzure.MobileServices.SQLiteStore;

namespace TimesheetExpress.Database
{
    /// <summary>
    /// Reads, writes and pulls all go through the table passed to the constructor. With a null
    /// table, the readers and SaveTaskAsync fall into their catch blocks and return their fallback
    /// values.
    /// </summary>
    public class MessageItemManager
    {
        /// <summary>
        /// Exposed for callers only; no method in this class uses it.
        /// </summary>
        public MobileServiceClient CurrentClient { get; }

        /// <summary>
        /// A sync table: its writes go to the local store and wait in a queue for the next push,
        /// and its reads never reach the network. Only the pull methods contact the service.
        /// </summary>
        readonly IMobileServiceSyncTable<MessageItem> messageItemTable;

        public MessageItemManager(MobileServiceClient mobileClient, IMobileServiceSyncTable<MessageItem> table)
        {
            CurrentClient = mobileClient;
            messageItemTable = table;
        }

        /// <summary>
        /// True whenever a table was supplied; it says nothing about network connectivity.
        /// </summary>
        public bool IsOfflineEnabled => messageItemTable != null;

        public async Task<MessageItem> GetMessageItemAsync(string userId, string messageId, bool syncItems = false)
        {
            try
            {
                // The pull runs before the local query so that the freshest rows are read. If the
                // pull throws anything other than a push conflict, the catch below skips the local
                // read entirely, and null comes back even when a cached copy exists.
                if (syncItems && await Global.Network.IsOnline())
                {
                    // SyncAsync pulls all of the user's rows, far more than the one message this
                    // method returns.
                    await SyncAsync(userId);
                }

                IEnumerable<MessageItem> items = null;

                // A null or empty id skips the query and leaves items null, so the method returns
                // null.
                if (!string.IsNullOrEmpty(messageId))
                {
                    items = await messageItemTable
                    .Where(messageItem => messageItem.Id == messageId)
                    .ToEnumerableAsync();

                    // ToList is only there to force the lazy Select to run, and its list is thrown
                    // away. The conversion takes effect because the lambda changes each item in
                    // place. For example, a stored 12:00 UTC read in a UTC+2 time zone becomes
                    // 14:00.
                    items.Select(x =>
                    {
                        x.MessageSentDateTimeUTC = x.MessageSentDateTimeUTC.ToLocalTime();
                        return x;
                    }).ToList();
                }

                // The first row with a matching Id is returned, and an id with no match gives
                // null.
                return items?.FirstOrDefault();
            }
            catch (MobileServiceInvalidOperationException msioe)
            {
                // Errors are only written to debug output, so callers get the null fallback and
                // cannot tell a failure from a missing row.
                Debug.WriteLine($"[ERROR] Local database error, we will sync when we are online.\n[ERROR] Message: {msioe.Message}");
            }
            catch (Exception e)
            {
                Debug.WriteLine($"Sync error: {e.Message}");
            }

            return null;
        }

		/// <summary>
		/// Finds one user's header for a conversation id. When a sync is requested, it pulls all of
		/// that user's rows, not just this conversation.
		/// </summary>
		public async Task<MessageItem> GetConversationItemAsync(string userId, string conversationId, bool syncItems = false)
		{
			try
			{
				if (syncItems && await Global.Network.IsOnline())
				{
					await SyncAsync(userId);
				}

				IEnumerable<MessageItem> items = null;

				if (!string.IsNullOrEmpty(conversationId))
				{
                    // The userId condition keeps another user's header for the same conversation
                    // id out of the result.
                    items = await messageItemTable
                    .Where(x => x.UserId == userId && x.MessageConversationId == conversationId && x.MessageIsConversation == true)
                    .ToEnumerableAsync();

					items.Select(x =>
					{
						x.MessageSentDateTimeUTC = x.MessageSentDateTimeUTC.ToLocalTime();
						return x;
					}).ToList();
				}

				return items?.FirstOrDefault();
			}
			catch (MobileServiceInvalidOperationException msioe)
			{
				Debug.WriteLine($"[ERROR] Local database error, we will sync when we are online.\n[ERROR] Message: {msioe.Message}");
			}
			catch (Exception e)
			{
				Debug.WriteLine($"Sync error: {e.Message}");
			}

			return null;
		}

		/// <summary>
		/// Runs the same local query as GetConversationItemAsync, but narrows the pull to the
		/// single matching conversation header, so less is downloaded.
		/// </summary>
		public async Task<MessageItem> GetConversationItemByRecipientAsync(string userId, string conversationId, bool syncItems = false)
		{
			try
			{
				if (syncItems && await Global.Network.IsOnline())
				{
                    await SyncAsyncByConversationRecipient(userId, conversationId);
				}

				IEnumerable<MessageItem> items = null;

				if (!string.IsNullOrEmpty(conversationId))
				{
					items = await messageItemTable
                    .Where(x => x.UserId == userId && x.MessageConversationId == conversationId && x.MessageIsConversation == true)
					.ToEnumerableAsync();

					items.Select(x =>
					{
						x.MessageSentDateTimeUTC = x.MessageSentDateTimeUTC.ToLocalTime();
						return x;
					}).ToList();
				}

				return items?.FirstOrDefault();
			}
			catch (MobileServiceInvalidOperationException msioe)
			{
				Debug.WriteLine($"[ERROR] Local database error, we will sync when we are online.\n[ERROR] Message: {msioe.Message}");
			}
			catch (Exception e)
			{
				Debug.WriteLine($"Sync error: {e.Message}");
			}

			return null;
		}

		/// <summary>
		/// Lists the user's conversation headers, most recently updated first.
		/// </summary>
		public async Task<ObservableCollection<MessageItem>> GetConversationItemsAsync(string userId, bool syncItems = false)
        {
            try
            {
                if (syncItems && await Global.Network.IsOnline())
                {
                    await SyncAsync(userId);
                }

                IEnumerable<MessageItem> items = null;

                // An empty userId leaves items null. OrderByDescending below then throws
                // ArgumentNullException, and the general catch returns an empty collection.
                if (!string.IsNullOrEmpty(userId))
                {
                    items = await messageItemTable
                        .Where(x => x.UserId == userId && x.MessageIsConversation == true)
                        .ToEnumerableAsync();
                }

                // Here the converted list replaces items, so the collection is built from a
                // materialized list rather than a lazy query.
                items = items
                    .OrderByDescending(x => x.MessageLastUpdatedUTC)
                    .Select(x =>
                    {
                        x.MessageSentDateTimeUTC = x.MessageSentDateTimeUTC.ToLocalTime();
                        return x;
                    })
                    .ToList();

                return new ObservableCollection<MessageItem>(items);
            }
            catch (MobileServiceInvalidOperationException msioe)
            {
                Debug.WriteLine($"[ERROR] Local database error, we will sync when we are online.\n[ERROR] Message: {msioe.Message}");
            }
            catch (Exception e)
            {
                Debug.WriteLine($"Sync error: {e.Message}");
            }

            return new ObservableCollection<MessageItem>();
        }

        /// <summary>
        /// Sums unread badge counts across the user's non-deleted conversation headers. For headers
        /// holding 2, 0 and 5, the result is 7.
        /// </summary>
        public async Task<int> GetUnreadMessageCountFromConversationsAsync(string userId, bool syncItems = false)
        {
            try
            {
                if (syncItems && await Global.Network.IsOnline())
                {
                    // Pulls only conversation headers, which are the only rows this count reads.
                    await SyncAsyncConversations(userId);
                }

                IEnumerable<MessageItem> messageItems = null;

                if (!string.IsNullOrEmpty(userId))
                {
                    messageItems = await messageItemTable
                        .Where(x => x.UserId == userId && x.MessageIsConversation == true && x.Deleted == false)
                        .ToListAsync();
                }

                if (messageItems != null)
                {
                    // Enumerable.Sum over int checks for overflow, so a total past int.MaxValue
                    // throws, and the general catch turns it into 0.
                    return messageItems.Select(x => x.MessageBadgeCountUnread).Sum();
                }
            }
            catch (MobileServiceInvalidOperationException msioe)
            {
                Debug.WriteLine($"[ERROR] Local database error, we will sync when we are online.\n[ERROR] Message: {msioe.Message}");
            }
            catch (Exception e)
            {
                Debug.WriteLine($"Sync error: {e.Message}");
            }

            // Also reached when userId is empty, because messageItems then stays null.
            return 0;
        }

        /// <summary>
        /// Lists the individual messages (not headers) in a conversation, in whatever order the
        /// store returns them.
        /// </summary>
        public async Task<ObservableCollection<MessageItem>> GetMessageItemsAsync(string userId, string conversationId, bool syncItems = false)
        {
            try
            {
                if (syncItems && await Global.Network.IsOnline())
                {
                    await SyncAsync(userId);
                }

                IEnumerable<MessageItem> items = null;

                // With no userId, the else branch drops the user condition and returns that
                // conversation's messages for every user in the local store.
                if (!string.IsNullOrEmpty(userId))
                {
                    items = await messageItemTable
                        .Where(x => x.UserId == userId && x.MessageConversationId == conversationId && x.MessageIsConversation == false)
                        .ToEnumerableAsync();
                }
                else
                {
                    items = await messageItemTable
                        .Where(x => x.MessageConversationId == conversationId && x.MessageIsConversation == false)
                        .ToEnumerableAsync();
                }

                items.Select(x =>
                {
                    x.MessageSentDateTimeUTC = x.MessageSentDateTimeUTC.ToLocalTime();
                    return x;
                }).ToList();

                return new ObservableCollection<MessageItem>(items);
            }
            catch (MobileServiceInvalidOperationException msioe)
            {
                Debug.WriteLine($"[ERROR] Local database error, we will sync when we are online.\n[ERROR] Message: {msioe.Message}");
            }
            catch (Exception e)
            {
                Debug.WriteLine($"Sync error: {e.Message}");
            }

            return new ObservableCollection<MessageItem>();
        }

        /// <summary>
        /// Lists messages whose MessageSourceId points at the given message. Unlike the other
        /// readers, it leaves sent times as stored, and it runs the query even for an empty id.
        /// </summary>
        public async Task<ObservableCollection<MessageItem>> GetLinkedMessageItemsAsync(string messageId, bool syncItems = false)
        {
            try
            {
                if (syncItems && await Global.Network.IsOnline())
                {
                    await SyncAsyncMessageBySourceId(messageId);
                }

                var items = await messageItemTable
                        .Where(x => x.MessageSourceId == messageId && x.MessageIsConversation == false)
                        .ToEnumerableAsync();

                return new ObservableCollection<MessageItem>(items);
            }
            catch (MobileServiceInvalidOperationException msioe)
            {
                Debug.WriteLine($"[ERROR] Local database error, we will sync when we are online.\n[ERROR] Message: {msioe.Message}");
            }
            catch (Exception e)
            {
                Debug.WriteLine($"Sync error: {e.Message}");
            }

            return new ObservableCollection<MessageItem>();
        }

        /// <summary>
        /// Loads the message that a linked message came from by matching its Id. The optional pull
        /// is limited to that one id.
        /// </summary>
        public async Task<MessageItem> GetSourceMessageItemAsync(string messageSourceId, bool syncItems = false)
        {
            try
            {
                if (syncItems && await Global.Network.IsOnline())
                {
                    await SyncAsyncMessageById(messageSourceId);
                }

                IEnumerable<MessageItem> items = null;

                if (!string.IsNullOrEmpty(messageSourceId))
                {
                    items = await messageItemTable
                        .Where(x => x.Id == messageSourceId)
                        .ToEnumerableAsync();

                    items.Select(x =>
                    {
                        x.MessageSentDateTimeUTC = x.MessageSentDateTimeUTC.ToLocalTime();
                        return x;
                    }).ToList();
                }

                return items?.FirstOrDefault();
            }
            catch (MobileServiceInvalidOperationException msioe)
            {
                Debug.WriteLine($"[ERROR] Local database error, we will sync when we are online.\n[ERROR] Message: {msioe.Message}");
            }
            catch (Exception e)
            {
                Debug.WriteLine($"Sync error: {e.Message}");
            }

            return null;
        }




        /// <summary>
        /// Chooses insert or update by whether Id is null, treating an item with no Id as new.
        /// Either way the change goes to the local store and waits in the sync queue for a push.
        /// Any exception, including one from a null item, returns false.
        /// </summary>
        public async Task<bool> SaveTaskAsync(MessageItem item)
        {
            try
            {
                if (item.Id == null)
                {
                    await messageItemTable.InsertAsync(item);
                    return true;
                }
                else
                {
                    await messageItemTable.UpdateAsync(item);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Items without an Id are skipped. Any failure is swallowed, and the caller gets no result
        /// or signal.
        /// </summary>
        public async Task DeleteTaskAsync(MessageItem item)
        {
            try
            {
                if (item.Id != null)
                {
                    await messageItemTable.DeleteAsync(item);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Pulls every row for the user. Passing null as the query id turns off incremental sync,
        /// so each call downloads all matching rows rather than only those changed since the last
        /// pull. A pull first pushes pending local changes, which is why a push failure can surface
        /// here.
        /// </summary>
        public async Task SyncAsync(string userId) // pulls data from cloud
        {
            try
            {
                await messageItemTable.PullAsync(null, messageItemTable.CreateQuery().Where(x => x.UserId == userId));
            }
            catch (MobileServicePushFailedException ex)
            {
                // Only push failures are handled here; network and other errors leave this method
                // and reach the caller.
                if (ex.PushResult != null)
                {
                    var syncErrors = ex.PushResult.Errors;

                    if (syncErrors != null)
                    {
                        // Simple error/conflict handling.
                        foreach (var error in syncErrors)
                        {
                            // The server wins. A failed update that comes with a server copy is
                            // cancelled, and the local row is overwritten with that copy. Any
                            // other failed operation, such as an insert or a delete, is cancelled
                            // and its local change discarded.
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

		/// <summary>
		/// Pulls only one user's header for one conversation; conflicts are handled the same way as
		/// in SyncAsync.
		/// </summary>
		public async Task SyncAsyncByConversationRecipient(string userId, string conversationId) // pulls data from cloud
		{
			try
			{
				await messageItemTable.PullAsync(null, messageItemTable.CreateQuery().Where(x => x.UserId == userId && x.MessageIsConversation == true && x.MessageConversationId == conversationId));
			}
			catch (MobileServicePushFailedException ex)
			{
				if (ex.PushResult != null)
				{
					var syncErrors = ex.PushResult.Errors;

					if (syncErrors != null)
					{
						// Simple error/conflict handling.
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

		/// <summary>
		/// Pulls the single row whose Id matches, with the same conflict handling as SyncAsync.
		/// </summary>
		public async Task SyncAsyncMessageById(string messageId) // pulls data from cloud
        {
            try
            {
                await messageItemTable.PullAsync(null, messageItemTable.CreateQuery().Where(x => x.Id == messageId));
            }
            catch (MobileServicePushFailedException ex)
            {
                if (ex.PushResult != null)
                {
                    var syncErrors = ex.PushResult.Errors;

                    if (syncErrors != null)
                    {
                        // Simple error/conflict handling.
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

        /// <summary>
        /// Pulls every row that names the given message as its source, headers included, even
        /// though GetLinkedMessageItemsAsync reads only non-header rows.
        /// </summary>
        public async Task SyncAsyncMessageBySourceId(string messageId) // pulls data from cloud
        {
            try
            {
                await messageItemTable.PullAsync(null, messageItemTable.CreateQuery().Where(x => x.MessageSourceId == messageId));
            }
            catch (MobileServicePushFailedException ex)
            {
                if (ex.PushResult != null)
                {
                    var syncErrors = ex.PushResult.Errors;

                    if (syncErrors != null)
                    {
                        // Simple error/conflict handling.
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

        /// <summary>
        /// Pulls only the user's conversation headers and leaves the individual messages untouched.
        /// </summary>
        public async Task SyncAsyncConversations(string userId) // pulls data from cloud
        {
            try
            {
                await messageItemTable.PullAsync(null, messageItemTable.CreateQuery().Where(x => x.UserId == userId && x.MessageIsConversation == true));
            }
            catch (MobileServicePushFailedException ex)
            {
                if (ex.PushResult != null)
                {
                    var syncErrors = ex.PushResult.Errors;

                    if (syncErrors != null)
                    {
                        // Simple error/conflict handling.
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
    }
}
