/*
 * Keeps the messaging screen's state (the conversation list, the open conversation, team contacts)
 * and turns user actions into saves, deletes, syncs and notifications through DB. Sending a
 * message is a chain: CreateRecipientMessage builds the per-recipient copy, SaveMessage stores
 * that recipient's conversation record and message, SaveSenderMessage does this for the sender and
 * copies the result into CurrentConversation, and SaveRecipientMessage repeats it for each other
 * recipient with the sender's conversation id. Incoming data runs through DoOnMessageReceived and
 * the UpdateModelFrom methods, which merge store records into the objects already on screen rather
 * than replacing them. Work that touches shown collections off the UI thread is sent back with
 * Device.BeginInvokeOnMainThread.
 */
using Syncfusion.Data.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TimesheetExpress.Helpers;
using TimesheetExpress.Interfaces;
using TimesheetExpress.Models;
using static TimesheetExpress.Models.CommonTypes;
using Xamarin.Forms;

namespace TimesheetExpress.ViewModels
{
	public class MessageListViewModel : ViewModelBase
	{
		public bool IsAddingConversation = false;
		public bool IsEditingConversation = false;
		public bool IsDataRetrieved = false;
		public bool IsEditingImage = false;
		/// <summary>
		/// Guard used by InitializeMessages so that a second call made while a sync is still
		/// running returns without syncing.
		/// </summary>
		public bool IsInitializing = false;
		public bool IsSending = false;
		public bool IsGridSwiping = false;
		/// <summary>
		/// When set, the next RetrieveConversations reloads team contacts even if syncItems is
		/// false, and then clears the flag.
		/// </summary>
		public bool IsReloadTeamContacts = false;
		public CommonTypes CommonTypes = new CommonTypes();
		public ObservableCollection<MessageItem> Conversations { get; set; }
		public MessageItem CurrentConversation { get; set; }
		public MessageItem CurrentMessage { get; set; }
		public MessageItem CurrentSwipeItem { get; set; }
		public ObservableCollection<TeamItem> TeamList { get; set; }
		public ObservableCollection<TeamMemberItem> TeamContactList { get; set; }

		/// <summary>
		/// Event that is raised when a message is received.
		/// </summary>
		public event EventHandler<MessageEventArgs> OnMessageReceived;

		/// <summary>
		/// Adds a new converstation item based on the incoming message details.
		/// </summary>
		public void AddNewConversationFromMessage(MessageItem message, MessageItem conversation, MessageEventArgs e)
		{
			// Runs in the background and returns at once; the image lookup happens off the UI
			// thread, and all changes to the list happen in the main-thread block.
			Task.Run(async () => {

				await this.RetrieveConversationImage(conversation);

				// The conversation is added to Conversations on the main thread so that the
				// ObservableCollection raises its change notifications there.
				Device.BeginInvokeOnMainThread(() => {
					conversation.CalculateRecipientInfo();
					conversation.Messages = new ObservableCollection<MessageItem>
					{
						message
					};
					Conversations.Add(conversation);
					conversation.RefreshUI();
					message.RefreshUI();

					// Raised only after the conversation and its first message are in the list, so
					// handlers can find them.
					OnMessageReceived?.Invoke(this, e);
				});
			});
		}

		/// <summary>
		/// Calculates and adds the response to the specified message
		/// </summary>
		public void AppendResponseToMessage(MessageItem message, string responseText)
		{
			// A null message or an empty responseText leaves the data unchanged. Responses pile up
			// one per line: existing "Yes" plus "Later" becomes "Yes\nLater"; the first response
			// gets no leading newline.
			if (message != null)
			{
				if (!string.IsNullOrEmpty(responseText))
				{
					if (!string.IsNullOrEmpty(message.MessageResponseData))
					{
						message.MessageResponseData += "\n";
					}

					message.MessageResponseData += responseText;
				}
			}
		}

		/// <summary>
		/// Calculates the recipient list from the specified conversation message.
		/// Defaults to the current conversation if not specified.
		/// </summary>
		public List<RecipientInfo> CalculateRecipientList(MessageItem conversationItem = null)
		{
			// With no argument this uses CurrentConversation; if that is also null the result is
			// null rather than an empty list.
			MessageItem conversation = (conversationItem != null ? conversationItem : this.CurrentConversation);
			if (conversation != null)
			{
				// The current user is filtered out here and inserted again at index 0 below, so it
				// appears exactly once and always first. Distinct uses RecipientInfo's own
				// equality, so it removes duplicates only as far as that type defines them.
				List<RecipientInfo> recipients = conversation.MessageRecipientUserInfoList.Where(x => x.RecipientId != Global.CurrentUserId).Distinct().ToList();
				recipients.Insert(0, new RecipientInfo
				{
					RecipientId = Global.CurrentUserId,
					RecipientImageId = Global.CurrentUser.UserImageId,
					RecipientEmail = Global.CurrentUser.UserEmail,
					RecipientName = Global.CurrentUser.UserName
				});

				return recipients;
			}
			return null;
		}

		/// <summary>
		/// Calculates the recipient infos from the specified conversation message.
		/// The infos are sorted alphabetically based on the 'RecipientName' with the current user info appearing first in the list.
		/// </summary>
		public List<RecipientInfo> CalculateRecipientInfos(string userId, MessageItem conversation)
		{
			// Gives the same ordering as SortRecipientInfos, applied to the conversation's
			// recipient list: the entry for userId first, then everyone else by RecipientName. It
			// returns null when the conversation or its list is null.
			if (conversation != null)
			{
				List<RecipientInfo> allRecipients = conversation.MessageRecipientUserInfoList;
				if (allRecipients != null)
				{
					List<RecipientInfo> remoteRecipients = allRecipients.Where(x => x.RecipientId != userId).OrderBy(x => x.RecipientName).ToList();
					RecipientInfo localRecipient = allRecipients.Where(x => x.RecipientId == userId).FirstOrDefault();
					if (localRecipient != null)
					{
						remoteRecipients.Insert(0, localRecipient);
					}

					return remoteRecipients;
				}
			}
			return null;
		}

		/// <summary>
		/// Creates the recipient message based on the source message
		/// </summary>
		public MessageItem CreateRecipientMessage(MessageSaveArgs messageSaveArgs)
		{
			if (messageSaveArgs != null)
			{
				// A missing RecipientInfo or an empty RecipientId yields null, and no message is
				// created.
				string recipientId = messageSaveArgs.RecipientInfo?.RecipientId;
				// The sender's own copy is marked outgoing and cannot send a push; every other
				// recipient's copy is incoming and can send a push.
				bool recipientIsCurrentUser = (!string.IsNullOrEmpty(recipientId) && recipientId == Global.CurrentUserId);
				// RecipientInfos must not be null here, because Count is read before any other
				// check.
				int recipientInfosLength = messageSaveArgs.RecipientInfos.Count;
				if (!string.IsNullOrEmpty(recipientId))
				{
					MessageItem message = new MessageItem
					{
						CanSendPush = !recipientIsCurrentUser,
						IsModified = true,
						MessageConversationId = messageSaveArgs.ConversationId,
						MessageConversationSummary = messageSaveArgs.MessageData,
						MessageData = messageSaveArgs.MessageData,
						MessageIsConversation = false,
						MessageIsIncoming = !recipientIsCurrentUser,
						MessageIsAnimated = true,
						MessageLastUpdated = messageSaveArgs.DateTimeNow,
						MessageSentByUserName = Global.CurrentUser.UserName,
						MessageSentDateTime = messageSaveArgs.DateTimeNow,
						MessageStatus = (int)MessageStatusType.SendPending,
						UserId = recipientId
					};

					// In a two-person conversation the sender's own copy shows the other person's
					// image, taken from LastRecipientInfo. For example, with recipients [me, B],
					// my copy gets B's image id, while B's copy (and any copy in a larger group)
					// gets the current user's image id.
					if (recipientInfosLength == 2 && recipientIsCurrentUser && messageSaveArgs.LastRecipientInfo != null)
					{
						message.MessageConversationImageId = messageSaveArgs.LastRecipientInfo.RecipientImageId;
					}
					else
					{
						message.MessageConversationImageId = Global.CurrentUser.UserImageId;
					}

					return message;
				}
			}
			return null;
		}

		/// <summary>
		/// Marks all required conversations to be deleted from list, then removes and updates the appropriate conversation & message data
		/// </summary>
		public async Task<int> DeleteSelectedConversations()
		{
			int count = 0;

			// Two passes. The first flags each selected or swipe-selected conversation as Deleted
			// and deletes it in DB; the second removes every Deleted item from the collection.
			// Walking backwards keeps the indices of unvisited items valid while items are
			// removed.
			for (int i = this.Conversations.Count - 1; i >= 0; i--)
			{
				if (this.Conversations[i].IsSelected || this.Conversations[i].IsSwipeSelected)
				{
					this.Conversations[i].Deleted = true;
					this.Conversations[i].IsSwipeSelected = false;
					await DB.DeleteConversationItem(this.Conversations[i]);
				}
			}

			for (int i = this.Conversations.Count - 1; i >= 0; i--)
			{
				if (this.Conversations[i].Deleted)
				{
					this.Conversations.Remove(this.Conversations[i]);
					// The count covers every item flagged Deleted, including any flagged before
					// this call, not just those selected now.
					count += 1;
				}
			}

			// Not awaited, so the method returns its count without waiting for the server sync.
			DB.SyncMessagesBackground(Global.CurrentUserId, true, false, true, null);

			return count;
		}
		
		/// <summary>
		/// Marks all required messages to be deleted from list, then removes and updates the appropriate conversation & message data
		/// </summary>
		public async Task<int> DeleteSelectedMessage()
		{
			int count = 0;

			if (this.CurrentConversation != null)
			{
				// Same two-pass, backwards delete as DeleteSelectedConversations, applied to the
				// open conversation's messages. With no CurrentConversation it returns 0.
				for (int i = this.CurrentConversation.Messages.Count - 1; i >= 0; i--)
				{
					if (this.CurrentConversation.Messages[i].IsSelected || this.CurrentConversation.Messages[i].IsSwipeSelected)
					{
						this.CurrentConversation.Messages[i].Deleted = true;
						this.CurrentConversation.Messages[i].IsSwipeSelected = false;
						await DB.DeleteMessageItem(this.CurrentConversation.Messages[i]);
					}
				}

				for (int i = this.CurrentConversation.Messages.Count - 1; i >= 0; i--)
				{
					if (this.CurrentConversation.Messages[i].Deleted)
					{
						this.CurrentConversation.Messages.Remove(this.CurrentConversation.Messages[i]);
						count += 1;
					}
				}

				// Not awaited, so local removal finishes before the background push does.
				DB.PushAllBackground(false);
			}

			return count;
		}

		/// <summary>
		/// Workflow that occurs when a new message is received
		/// </summary>
		public void DoOnMessageReceived(MessageEventArgs e)
		{
			// Fire-and-forget. The caller never sees the outcome, and any exception inside is
			// swallowed by the empty catch.
			Task.Run(async () => {
				
				if (e != null)
				{
					try
					{
						// Only one branch runs, checked in this order: chat messages trigger a
						// message sync and a badge refresh, team messages a subscription status
						// refresh, and shared categories a category sync plus a reload of the
						// category list if that view model exists.
						if (e.IsChatMessage)
						{
							await DB.SyncMessagesAsync(Global.CurrentUserId, false, false, false, e);
							await DB.RefreshBadgeUI();
						}
						else if (e.IsTeamMessage)
						{
							await InAppBilling.UpdateSubscriptionStatusAsync(Global.CurrentUser, false, true, false, false, false, false, e);
						}
						else if (e.IsShareCategoryMessage)
						{
							await DB.SyncCategoriesAsync(Global.CurrentUserId, false, false, e);

							CategoryListViewModel categoryListViewModel = ViewModelLocator.CategoryListViewModel;
							if (categoryListViewModel != null)
							{
								await categoryListViewModel.RetrieveData();
							}
						}
					}
					catch { }
				}
			});
		}

		/// <summary>
		/// Performs the initial message sync with the server
		/// </summary>
		public async Task InitializeMessages(string userId, bool isSilent, bool isFullSync)
		{
			if (!this.IsInitializing)
			{
				if (!string.IsNullOrEmpty(userId))
				{
					this.IsInitializing = true;
					// AllowSync is forced on for this sync and put back to its earlier value in
					// finally, so the global setting is restored even when the sync throws. The
					// exception itself is discarded.
					bool syncWasAllowed = Global.AllowSync;
					Global.AllowSync = true;

					try
					{
						await DB.SyncMessagesAsync(userId, isSilent, isFullSync, true, null);
					}
					catch (Exception)
					{
					}
					finally
					{
						this.IsInitializing = false;
						Global.AllowSync = syncWasAllowed;
					}
				}
			}
		}

		/// <summary>
		/// Loads the conversation's image only when it has an image id and no image yet. It returns
		/// null when the image is already present, when there is no id, or when the lookup finds
		/// nothing; in those cases MessageImage is left as it was.
		/// </summary>
		public async Task<string> RetrieveConversationImage(MessageItem conversation, bool syncItems = true)
		{
			string image = null;

			if (conversation != null)
			{
				if (!string.IsNullOrEmpty(conversation.MessageConversationImageId))
				{
					if (string.IsNullOrEmpty(conversation.MessageImage))
					{
						image = await DB.RetrieveUserImage(Global.CurrentUserId, conversation.MessageConversationImageId);
					}
				}

				if (image != null)
				{
					conversation.MessageImage = image;
				}
			}

			return image;
		}

		/// <summary>
		/// Retrieves the conversation items for the specified user
		/// </summary>
		public async Task<ObservableCollection<MessageItem>> RetrieveConversations(string userId, bool isLoadImages, bool syncItems)
		{
			// Contacts are loaded first. A pending IsReloadTeamContacts request forces a reload
			// even when syncItems is false.
			this.TeamContactList = await DB.RetrieveTeamContacts(userId, (syncItems || this.IsReloadTeamContacts));

			this.Conversations = await DB.RetrieveConversations(userId, isLoadImages, syncItems);
			this.IsReloadTeamContacts = false;
			// The sort puts the most recently updated conversation first and assigns a new
			// collection to Conversations instead of reordering the old one.
			Conversations = Conversations.OrderByDescending(x => x.MessageLastUpdated).ToObservableCollection();

			return Conversations;
		}

		/// <summary>
		/// Checks whether any conversation has matching recipients to those in the current conversation.
		/// If so, the new conversation is loaded and the current conversation Id is returned, otherwise NULL.
		/// </summary>
		public async Task<string> RetrieveExistingConversationWithMatchingRecipients()
		{
			// Recipient sets are compared as sorted, distinct id lists, so order does not matter:
			// [me, B, C] matches an existing [me, C, B]. Both lists include the current user,
			// because CalculateRecipientList always inserts it.
			var newRecipients = CalculateRecipientList().OrderBy(x => x.RecipientId).Select(i => i.RecipientId).Distinct().ToList();
			foreach (var conversation in Conversations)
			{
				var existingRecipients = CalculateRecipientList(conversation).OrderBy(x => x.RecipientId).Select(i => i.RecipientId).Distinct().ToList();
				// The open conversation itself is skipped by comparing conversation ids, so it
				// never matches itself.
				if (CurrentConversation.MessageConversationId != conversation.MessageConversationId && newRecipients.SequenceEqual(existingRecipients))
				{
					// On the first match, CurrentConversation switches to the existing
					// conversation, its messages are loaded, and IsAddingConversation is cleared,
					// so the caller continues in that conversation instead of creating a new one.
					CurrentConversation = Conversations.Where(x => x.Id == conversation.Id).FirstOrDefault();
					if (CurrentConversation != null)
					{
						CurrentConversation.Messages = await RetrieveMessages(Global.CurrentUserId, CurrentConversation.MessageConversationId, false);
						IsAddingConversation = false;

						if (CurrentConversation.Messages == null)
						{
							CurrentConversation.Messages = new ObservableCollection<MessageItem>();
						}

						return CurrentConversation.MessageConversationId;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Retrieves the specific message item for the user
		/// </summary>
		public async Task<MessageItem> RetrieveMessage(string userId, string messageId)
		{
			return await DB.RetrieveMessageItem(userId, messageId, true);
		}

		/// <summary>
		/// Retrieves the message items for the specified conversation and user
		/// </summary>
		public async Task<ObservableCollection<MessageItem>> RetrieveMessages(string userId, string conversationId, bool syncRequired = false)
		{
			return await DB.RetrieveMessages(userId, conversationId, syncRequired);
		}

		/// <summary>
		/// Retrieves the specific user image using the userId and userImageId.
		/// </summary>
		public async Task<string> RetrieveUserImage(string userId, string userImageId)
		{
			return await DB.RetrieveUserImage(userId, userImageId);
		}

		/// <summary>
		/// Saves the specific message to both the local and remote databases
		/// </summary>
		public async Task<bool> SaveMessageItem(MessageItem messageItem)
		{
			// The result is always true; it only signals that the awaited save and the UI refresh
			// have both run.
			await DB.SaveMessageItem(messageItem);
			messageItem.RefreshUI();

			return true;
		}

		/// <summary>
		/// Saves the specific message details to both the local and remote databases.
		/// </summary>
		public async Task<MessageItem> SaveMessage(MessageSaveArgs messageDetails)
		{
			MessageItem recipientConversation = null;
			string recipientId = messageDetails.RecipientInfo?.RecipientId;
			bool recipientIsCurrentUser = (!string.IsNullOrEmpty(recipientId) && recipientId == Global.CurrentUserId);
			DateTime dateTimeNow = DateTime.Now;

			// All three inputs are needed; if any is missing nothing is saved and null is
			// returned.
			if (messageDetails.RecipientInfos != null && !string.IsNullOrEmpty(recipientId) && messageDetails.RecipientMessage != null)
			{
				// A new conversation gets a fresh record. Otherwise the recipient's existing
				// conversation record is looked up, by owner for the sender and by recipient for
				// everyone else. A new record is made only if that lookup fails, and with no
				// ConversationId none is made, so the method returns null.
				if (messageDetails.IsAddingConversation)
				{
					recipientConversation = new MessageItem();
				}
				else
				{
					if (!string.IsNullOrEmpty(messageDetails.ConversationId))
					{
						if (recipientIsCurrentUser)
						{
							recipientConversation = await DB.RetrieveConversation(recipientId, messageDetails.ConversationId, false);
						}
						else
						{
							recipientConversation = await DB.RetrieveConversationByRecipient(recipientId, messageDetails.ConversationId);
						}

						if (recipientConversation == null)
						{
							recipientConversation = new MessageItem
							{
								UserId = recipientId,
								MessageConversationId = messageDetails.ConversationId
							};
						}
					}
				}

				if (recipientConversation != null)
				{
					//Update specific recipient conversation properties
					recipientConversation.CanSendPush = false;
					recipientConversation.IsModified = true;
					recipientConversation.MessageConversationImageId = messageDetails.RecipientMessage.MessageConversationImageId;
					recipientConversation.MessageData = messageDetails.RecipientMessage.MessageData;
					recipientConversation.MessageIsConversation = true;
					recipientConversation.MessageIsIncoming = !recipientIsCurrentUser;
					recipientConversation.MessageLastUpdated = messageDetails.RecipientMessage.MessageLastUpdated;
					recipientConversation.MessageSentByUserName = messageDetails.RecipientMessage.MessageSentByUserName;
					recipientConversation.MessageSentDateTime = messageDetails.RecipientMessage.MessageSentDateTime;
					recipientConversation.MessageStatus = (int)MessageStatusType.SendPending;
					recipientConversation.UserId = recipientId;

					// The sender's copy gets a "You: " prefix and is stamped read now. Another
					// recipient's copy stores DateTimeOffset.MinValue as its read time and its
					// unread badge count goes up by one.
					if (recipientIsCurrentUser)
					{
						recipientConversation.MessageConversationSummary = "You: " + messageDetails.RecipientMessage.MessageData;
						recipientConversation.MessageReadDateTimeUTC = dateTimeNow;
					}
					else
					{
						recipientConversation.MessageConversationSummary = messageDetails.RecipientMessage.MessageData;
						recipientConversation.MessageReadDateTimeUTC = DateTimeOffset.MinValue;
						recipientConversation.MessageBadgeCountUnread += 1;
					}

					// The stored recipient JSON is ordered from the point of view of the copy's
					// owner: that recipient first, then the others by name.
					messageDetails.RecipientInfos = this.SortRecipientInfos(recipientId, messageDetails.RecipientInfos);
					string recipientInfosJSON = Newtonsoft.Json.JsonConvert.SerializeObject(messageDetails.RecipientInfos);
					recipientConversation.MessageRecipientUserInfos = recipientInfosJSON;

					if (!string.IsNullOrEmpty(messageDetails.ConversationId))
					{
						recipientConversation.MessageConversationId = messageDetails.ConversationId;
					}

					await DB.SaveMessageItem(recipientConversation);

					//Update the conversationId if adding a new conversation
					if (messageDetails.IsAddingConversation && string.IsNullOrEmpty(messageDetails.ConversationId))
					{
						recipientConversation.MessageConversationId = recipientConversation.Id;
						messageDetails.ConversationId = recipientConversation.Id;
						await DB.SaveMessageItem(recipientConversation);
					}

					//Update specific recipient message properties
					messageDetails.RecipientMessage.MessageRecipientUserInfos = recipientInfosJSON;
					messageDetails.RecipientMessage.MessageConversationId = messageDetails.ConversationId;
					// Only copies for other recipients are linked back to the sender's message
					// through MessageSourceId. UpdateSourceMessageResponse and the linked-message
					// lookup depend on this link.
					if (!recipientIsCurrentUser && !string.IsNullOrEmpty(messageDetails.MessageSourceId))
					{
						messageDetails.RecipientMessage.MessageSourceId = messageDetails.MessageSourceId;
					}
					await DB.SaveMessageItem(messageDetails.RecipientMessage);

					return recipientConversation;
				}
			}

			return null;
		}

		/// <summary>
		/// The main method that updates the local data and updates the remote server if connectivity is present, with the source message details.
		/// </summary>
		public async Task<string> SaveSenderMessage(MessageSaveArgs messageSaveArgs)
		{
			if (messageSaveArgs != null)
			{
				MessageItem conversation = await this.SaveMessage(messageSaveArgs);

				if (conversation != null)
				{
					// This writes the possibly new conversation id back into the caller's args, so
					// the later SaveRecipientMessage calls file their copies under the same
					// conversation.
					messageSaveArgs.ConversationId = conversation.MessageConversationId;
					
					// CurrentConversation must not be null here. It takes on the saved record's
					// properties in place, so objects already bound to it stay the same.
					CurrentConversation.CopyProperties(conversation);
					CurrentConversation.CalculateRecipientInfo();

					//Update the image for the conversation based on the RecipientMessage as updated in 'SaveMessage'
					this.UpdateConversationImage(CurrentConversation, messageSaveArgs.RecipientMessage);

					CurrentConversation.RefreshUI();
				}

				// RecipientMessage must be set, because its Id is returned even when SaveMessage
				// produced no conversation.
				return messageSaveArgs.RecipientMessage.Id;
			}

			return null;
		}

		/// <summary>
		/// Saves the recipient message associated with a specific source message.
		/// </summary>
		public async Task<bool> SaveRecipientMessage(MessageSaveArgs senderDetails, RecipientInfo recipient, RecipientInfo lastRecipient, List<RecipientInfo> allRecipients, string messageData, DateTime dateTimeNow)
		{
			// The save runs on the view model from ViewModelLocator, not necessarily on this
			// instance.
			MessageListViewModel messageListViewModel = ViewModelLocator.MessageListViewModel;

			MessageSaveArgs messageSaveArgs = new MessageSaveArgs
			{
				ConversationId = senderDetails.ConversationId,
				DateTimeNow = dateTimeNow,
				LastRecipientInfo = lastRecipient,
				MessageData = messageData,
				MessageSourceId = senderDetails.RecipientMessage.Id,
				RecipientInfo = recipient,
				RecipientMessage = null,
				RecipientInfos = allRecipients
			};

			messageSaveArgs.RecipientMessage = messageListViewModel.CreateRecipientMessage(messageSaveArgs);

			if (messageSaveArgs.RecipientMessage != null)
			{
				await messageListViewModel.SaveMessage(messageSaveArgs);
			}

			// Always true, whether or not a recipient message could be created.
			return true;
		}

		/// <summary>
		/// Sorts the recipient infos based on the specified userId.
		/// The output list will always be sorted alphabetically except for the current user which will appear first in the list.
		/// </summary>
		public List<RecipientInfo> SortRecipientInfos(string userId, List<RecipientInfo> sourceRecipients)
		{
			if (sourceRecipients != null)
			{
				// The entry for userId goes first, then the rest by RecipientName. For example,
				// with userId u1 = "Zed" and others "Bob" and "Amy", the result is [Zed, Amy,
				// Bob]. Only the first entry with userId is kept; a null input returns null.
				List<RecipientInfo> remoteRecipients = sourceRecipients.Where(x => x.RecipientId != userId).OrderBy(x => x.RecipientName).ToList();
				RecipientInfo localRecipient = sourceRecipients.Where(x => x.RecipientId == userId).FirstOrDefault();

				if (localRecipient != null)
				{
					remoteRecipients.Insert(0, localRecipient);
				}

				return remoteRecipients;
			}

			return null;
		}

		/// <summary>
		/// Sorts and converts the final 'Recipient' list into a 'RecipientInfo' list.
		/// The output list will always be sorted alphabetically except for the current user which will appear first in the list.
		/// </summary>
		public List<RecipientInfo> TokensToRecipientInfos(string userId, List<object> sourceRecipients)
		{
			// Items that are not RecipientInfo are skipped before sorting with the same rule as
			// SortRecipientInfos. A null list returns null, while an empty list returns an empty
			// list.
			List<RecipientInfo> recipients = new List<RecipientInfo>();

			if (sourceRecipients != null)
			{
				foreach (var obj in sourceRecipients)
				{
					var recipientInfo = obj as RecipientInfo;
					if (recipientInfo != null)
					{
						recipients.Add(recipientInfo);
					}
				}

				List<RecipientInfo> remoteRecipients = recipients.Where(x => x.RecipientId != userId).OrderBy(x => x.RecipientName).ToList();
				RecipientInfo localRecipient = recipients.Where(x => x.RecipientId == userId).FirstOrDefault();

				if (localRecipient != null)
				{
					remoteRecipients.Insert(0, localRecipient);
				}

				return remoteRecipients;
			}

			return null;
		}

		/// <summary>
		/// Updates the image for the conversation based on a received recipient message image id.
		/// If an image already exists, it is set, otherwise it is retrieved.
		/// </summary>
		public void UpdateConversationImage(MessageItem conversation, MessageItem recipientMessage)
		{
			if (conversation != null)
			{
				if (recipientMessage != null)
				{
					if (!string.IsNullOrEmpty(recipientMessage.MessageConversationImageId))
					{
						// Any loaded conversation with the same image id can supply its image,
						// which avoids a fetch. Otherwise the image is fetched in the background
						// and set on the main thread, and an empty result leaves the image
						// unchanged.
						MessageItem existingConversation = Conversations.Where(x => x.MessageConversationImageId == recipientMessage.MessageConversationImageId).FirstOrDefault();
						if (existingConversation != null && !string.IsNullOrEmpty(existingConversation.MessageImage))
						{
							conversation.MessageImage = existingConversation.MessageImage;
						}
						else
						{
							Task.Run(async () => {
								string image = await RetrieveUserImage(Global.CurrentUserId, recipientMessage.MessageConversationImageId);
								if (!string.IsNullOrEmpty(image))
								{
									Device.BeginInvokeOnMainThread(() => {
										conversation.MessageImage = image;
										// The refresh is done on CurrentConversation, which may
										// differ from the conversation whose image was just set.
										CurrentConversation.RefreshUI();
									});
								}
							});
						}
					}
				}
			}
		}

		/// <summary>
		/// Updates the existing 'Conversations' list with current data from the local data store
		/// </summary>
		public async Task<bool> UpdateModelFromConversations(string userId)
		{
			var conversations = await DB.RetrieveConversations(userId, false, false);
			
			if (this.Conversations == null)
			{
				this.Conversations = new ObservableCollection<MessageItem>();
			}

			// Merges by Id. Known conversations are updated in place, unknown ones are added after
			// their recipient info and image are ready, and conversations no longer in the store
			// stay in the list.
			foreach (var newConversation in conversations)
			{
				bool requiresAdd = false;
				var conversation = this.Conversations.Where(x => x.Id == newConversation.Id).FirstOrDefault();
				if (conversation != null)
				{
					conversation.CopyProperties(newConversation);
				}
				else
				{
					requiresAdd = true;
					conversation = newConversation;
				}

				conversation.CalculateRecipientInfo();
				await RetrieveConversationImage(conversation, false);

				if (requiresAdd)
				{
					this.Conversations.Add(conversation);
				}

				conversation.RefreshUI();
			}

			return true;
		}

		/// <summary>
		/// Updates the current 'CurrentMessage' with current data from the local data store
		/// </summary>
		public async Task<MessageItem> UpdateModelFromMessage(string userId, string conversationId, string messageId)
		{
			if (this.CurrentConversation != null)
			{
				// Returns null if there is no open conversation or the conversation is not found
				// in the store.
				if (this.CurrentConversation.Messages == null)
				{
					this.CurrentConversation.Messages = new ObservableCollection<MessageItem>();
				}

				var conversation = await DB.RetrieveConversation(userId, conversationId, false);
				if (conversation != null)
				{
					this.CurrentConversation.CopyProperties(conversation);
					this.CurrentConversation.CalculateRecipientInfo();
					this.CurrentConversation.MessageImage = await this.RetrieveConversationImage(conversation, false);

					var newMessage = await DB.RetrieveMessageItem(userId, messageId, false);
					// A message already shown is updated in place and marked Updated; otherwise
					// the stored message is appended and marked Received. Both are flagged as
					// animated.
					MessageItem message = this.CurrentConversation.Messages.Where(x => x.Id == messageId).FirstOrDefault();
					if (message != null)
					{
						message.CopyProperties(newMessage);
						message.MessageIsAnimated = true;
						message.MessageAction = MessageActionType.Updated;
					}
					else
					{
						message = newMessage;
						message.MessageIsAnimated = true;
						message.MessageAction = MessageActionType.Received;
						this.CurrentConversation.Messages.Add(message);
					}

					//Update the message and conversation entries as read
					DateTime dateTimeNow = DateTime.Now;
					message.MessageReadDateTimeUTC = dateTimeNow;
					await this.SaveMessageItem(message);

					this.CurrentConversation.MessageBadgeCountUnread = 0;
					this.CurrentConversation.MessageReadDateTimeUTC = dateTimeNow;
					this.CurrentConversation.RefreshUI();
					await this.SaveMessageItem(this.CurrentConversation);

					DB.PushAllBackground(false);

					return message;
				}
			}

			return null;
		}

		/// <summary>
		/// Updates any linked recipient message request's MessageRequestType field
		/// </summary>
		public async Task<bool> UpdateRecipientMessageRequests(MessageItem message, MessageRequestItem messageRequest)
		{
			if (message != null)
			{
				// Each linked copy gets the new request type and is saved before its owner is
				// notified. The wording of the notice depends on that type, and any other type
				// sends nothing.
				var linkedMessages = await DB.RetrieveLinkedMessages(message.Id, true);
				foreach (var recipientMessage in linkedMessages)
				{
					recipientMessage.MessageRequestType = messageRequest.MessageRequestIndex;
					await SaveMessageItem(recipientMessage);

					switch (recipientMessage.MessageRequestType)
					{
						case (int)MessageRequestType.None:
							{
								await DB.SendMessage(recipientMessage.UserId, Global.CurrentUser.UserName + " removed the request: " + recipientMessage.MessageData, "", recipientMessage.Id, recipientMessage.MessageConversationId);
								break;
							}
						case (int)MessageRequestType.Confirm:
							{
								await DB.SendMessage(recipientMessage.UserId, Global.CurrentUser.UserName + " requested a confirmation: " + recipientMessage.MessageData, "", recipientMessage.Id, recipientMessage.MessageConversationId);
								break;
							}
						case (int)MessageRequestType.Task:
						{
								await DB.SendMessage(recipientMessage.UserId, Global.CurrentUser.UserName + " requested a task: " + recipientMessage.MessageData, "", recipientMessage.Id, recipientMessage.MessageConversationId);
								break;
						}
						
						case (int)MessageRequestType.Saved:
						{
								await DB.SendMessage(recipientMessage.UserId, Global.CurrentUser.UserName + " archived the request: " + recipientMessage.MessageData, "", recipientMessage.Id, recipientMessage.MessageConversationId);
								break;
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Updates any source message request with the recipients response by calculating a response text and storing in the data model.
		/// </summary>
		public async Task<bool> UpdateSourceMessageResponse(MessageItem message, MessageResponseItem messageResponse, string responseText)
		{
			if (message != null)
			{
				// The original message is found through this message's MessageSourceId. If none is
				// found nothing is saved or sent, but true is still returned.
				var sourceMessage = await DB.RetrieveSourceMessage(message.MessageSourceId, true);

				if (sourceMessage != null)
				{
					this.AppendResponseToMessage(sourceMessage, responseText);
					await SaveMessageItem(sourceMessage);

					// The source message's owner is told the response description in quotes,
					// followed by the text of the responding message.
					await DB.SendMessage(sourceMessage.UserId, Global.CurrentUser.UserName + " says \"" + messageResponse.MessageResponseDescription + "\": " + message.MessageData, "", sourceMessage.Id, sourceMessage.MessageConversationId);
				}
			}

			return true;
		}
	}
}
