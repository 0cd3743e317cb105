using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Microsoft.WindowsAzure.MobileServices.SQLiteStore;
using Microsoft.AppCenter.Crashes;
using TimesheetExpress.Models;
using TimesheetExpress.Interfaces;

namespace TimesheetExpress.Database
{
    public sealed partial class Data
    {
        public async Task PullMessagesSync(string userId, MessageEventArgs messageArgs, bool isUpdateBadgeCount, bool isFullSync, bool isSilent)
        {
            if (Global.AllowSync && !string.IsNullOrEmpty(userId))
            {
                await purgePullSemaphore.WaitAsync();

                DoOnSyncStart(SyncAction.SyncStartedMessages, isSilent, messageArgs);

                try
                {
                    if (await Global.Network.IsOnline())
                    {
                        await this.PullMessages(userId, isFullSync);

                        if (!isUpdateBadgeCount || messageArgs == null || string.IsNullOrEmpty(messageArgs.conversationId))
                        {
                            return;
                        }

                        DateTime messageReadDateTimeUTC = DateTime.UtcNow;

                        string conversationId = messageArgs.conversationId;

                        List<MessageItem> queryResult = await messageItemTable.Where(x => x.UserId == userId &&
                                (x.Id == conversationId || x.MessageConversationId == conversationId)).ToListAsync();

                        List<MessageItem> unreadMessages = queryResult.Where(x => x.MessageReadDateTimeUTC.Year < 1901).ToList();

                        if (unreadMessages?.Count() > 0)
                        {
                            MessageItem messageItemConversation = queryResult.Where(x => x.MessageIsConversation).FirstOrDefault();

                            if (messageItemConversation != null)
                            {
                                messageItemConversation.MessageBadgeCountUnread = 0;

                                await SaveMessageItem(messageItemConversation);

                                foreach (var messageItem in unreadMessages)
                                {
                                    messageItem.MessageReadDateTimeUTC = messageReadDateTimeUTC;

                                    await SaveMessageItem(messageItem);
                                }

                                await this.PullMessages(userId, isFullSync);
                            }
                        }

                        unreadMessages = null;
                    }
                }
                catch (Exception)
                {
#if DEBUG
                    throw;
#endif
                }
                finally
                {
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
        }

        public async Task PullItemsHead(string userId, bool isFullSync, bool isFirstUpdate)
        {
            if (Global.AllowSync)
            {
                if (await Global.Network.IsOnline())
                {
                    ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;

                    try
                    {
                        if (isFullSync)
                        {
                            await categoryItemTable.PullAsync(null, categoryItemTable.CreateQuery().Where(x => x.UserId == userId));
                        }
                        else
                        {
                            await categoryItemTable.PullAsync("categoryItemTable", categoryItemTable.CreateQuery().Where(x => x.UserId == userId));
                        }
                    }
                    catch (MobileServicePushFailedException ex)
                    {
                        if (ex.PushResult != null)
                        {
                            syncErrors = ex.PushResult.Errors;
                        }
                    }
                    catch (Exception)
                    {
#if DEBUG
                        throw;
#endif
                    }

                    if (await Global.Network.IsOnline() && syncErrors != null)
                    {
                        try
                        {
                            await HandleConflictResolutionOfLocalTablePushAttemptAsync(syncErrors);
                        }
                        catch (Exception)
                        {
#if DEBUG
                            throw;
#endif
                        }
                    }
                }
            }
        }

        public async Task PullItemsDetail(string userId, bool isFullSync)
        {
            if (Global.AllowSync)
            {
                if (await Global.Network.IsOnline())
                {
                    ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;

                    int pullFailed = 0;

                    try
                    {
                        if (isFullSync)
                        {
                            await messageItemTable.PullAsync(null, messageItemTable.CreateQuery().Where(x => x.UserId == userId));
                        }
                        else
                        {
                            await messageItemTable.PullAsync("messageItemTable", messageItemTable.CreateQuery().Where(x => x.UserId == userId));
                        }
                    }
                    catch (MobileServicePushFailedException ex)
                    {
                        if (ex.PushResult != null)
                        {
                            syncErrors = ex.PushResult.Errors;
                        }
                    }
                    catch (Exception)
                    {
                        pullFailed = 1;
#if DEBUG
                        throw;
#endif
                    }

                    if (pullFailed == 1)
                    {
                        await Global.Network.IsOnline();
                    }

                    if (await Global.Network.IsOnline() && syncErrors != null)
                    {
                        try
                        {
                            await HandleConflictResolutionOfLocalTablePushAttemptAsync(syncErrors);
                        }
                        catch (Exception)
                        {
#if DEBUG
                            throw;
#endif
                        }
                    }
                }
            }
        }
    }
}
