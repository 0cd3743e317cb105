/*
 * Loads and saves the app's records through the per-entity managers and attaches derived values
 * (timesheet period indexes, team member lists, membership status, images) on the way out or in.
 * Sync is decided per call, either from the caller's flag, from IsSyncRequired for the user, or
 * forced on. Team member approval counts and team images are filled in by fire-and-forget
 * background tasks. Those tasks change already returned objects and then raise property
 * notifications on the main thread so bound views redraw. Badge refresh reads unread and
 * invitation totals without syncing, stores them on the current user and pushes them to the flyout
 * menu.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Syncfusion.Data.Extensions;
using TimesheetExpress.Extensions;
using TimesheetExpress.Models;
using TimesheetExpress.Views;
using Xamarin.Forms;

namespace TimesheetExpress.Database
{
    public sealed partial class Data
    {
        #region DATABASE RETRIEVE
        public void RetrieveTeamMemberSummaries(string userId, ObservableCollection<TeamMemberItem> teamMembers)
        {
            // The task is not awaited, so the method returns at once and the counts appear later.
            // Callers must keep the same collection instances bound to the UI for the
            // notifications to show.
            _ = Task.Run(async() =>
            {
                var teamMemberIds = teamMembers.Select(x => x.MemberId).Distinct().ToList();

                var summaries = await TimesheetManager.GetTimesheetStatusSummariesAsync(userId, teamMemberIds, Global.Network.IsInternetAvailable);

                // ToList forces the deferred Select to run; without it the lambda never executes
                // and no count is reset.
                teamMembers.Select(x =>
                {
                    // Every member is zeroed first, so a member with no summary row shows zero
                    // instead of a count left from an earlier load.
                    x.TeamMemberStatusSummaryPendingCount = 0;
                    x.TeamMemberStatusSummarySubmittedCount = 0;
                    x.TeamMemberStatusSummaryApprovedCount = 0;
                    return x;
                }).ToList();

                // Each summary row carries one user and one status. Status 0 fills the pending
                // count, 1 the submitted count and 2 the approved count, and any other status is
                // ignored. For example, a row with UserId "u1", status 1 and count 3 sets the
                // submitted count to 3 on every item whose MemberId is "u1". If two rows share a
                // user and status, the later one wins.
                foreach(var summary in summaries)
                {
                    teamMembers.Where(x => x.MemberId == summary.UserId && summary.TimesheetApprovalStatus == (int)ApprovalStatus.Pending).Select(x =>
                    {
                        x.TeamMemberStatusSummaryPendingCount = summary.TimesheetApprovalStatusCount;
                        return x;
                    }).ToList();

                    teamMembers.Where(x => x.MemberId == summary.UserId && summary.TimesheetApprovalStatus == (int)ApprovalStatus.Submitted).Select(x =>
                    {
                        x.TeamMemberStatusSummarySubmittedCount = summary.TimesheetApprovalStatusCount;
                        return x;
                    }).ToList();

                    teamMembers.Where(x => x.MemberId == summary.UserId && summary.TimesheetApprovalStatus == (int)ApprovalStatus.Approved).Select(x =>
                    {
                        x.TeamMemberStatusSummaryApprovedCount = summary.TimesheetApprovalStatusCount;
                        return x;
                    }).ToList();

                }

                // Only the derived color and description properties are notified, one main-thread
                // post each. The foreach variable is fresh per iteration, so each lambda raises
                // events on its own item.
                foreach(var item in teamMembers)
                {
                    Device.BeginInvokeOnMainThread(() => { item.NotifyPropertyChanged(nameof(item.TeamMemberStatusSummaryPendingColor)); });
                    Device.BeginInvokeOnMainThread(() => { item.NotifyPropertyChanged(nameof(item.TeamMemberStatusSummaryPendingDescription)); });
                    Device.BeginInvokeOnMainThread(() => { item.NotifyPropertyChanged(nameof(item.TeamMemberStatusSummarySubmittedColor)); });
                    Device.BeginInvokeOnMainThread(() => { item.NotifyPropertyChanged(nameof(item.TeamMemberStatusSummarySubmittedDescription)); });
                    Device.BeginInvokeOnMainThread(() => { item.NotifyPropertyChanged(nameof(item.TeamMemberStatusSummaryApprovedColor)); });
                    Device.BeginInvokeOnMainThread(() => { item.NotifyPropertyChanged(nameof(item.TeamMemberStatusSummaryApprovedDescription)); });
                }
            });
        }

        /// <summary>
        /// Counts the distinct members of rows where the user is the UserId, leaving out the user's
        /// own id. If memberId is one of them it is also left out. For example, ids {a, b, c} with
        /// memberId "b" give 2, and with memberId "z" give 3.
        /// </summary>
        public async Task<int> RetrieveTeamMemberCount(string userId, string memberId, bool leaderOnly, bool syncItems = true)
        {
            var teamMemberCount = 0;

            var teamMemberIds = (await TeamMemberManager.GetTeamMemberItemsAsync(userId, leaderOnly, syncItems)).Where(x => x.UserId == userId && x.MemberId != userId).Select(x => x.MemberId).Distinct().ToList();
            if(teamMemberIds != null)
            {
                if(!string.IsNullOrEmpty(memberId) && teamMemberIds.Contains(memberId))
                {
                    teamMemberCount = teamMemberIds.Count() - 1;
                }
                else
                {
                    teamMemberCount = teamMemberIds.Count();
                }
            }

            return teamMemberCount;
        }

        /// <summary>
        /// Membership rows for the user are loaded first, their distinct TeamIds select the teams,
        /// and each team then gets the rows with its Id as Members. The list is returned before
        /// images arrive.
        /// </summary>
        public async Task<ObservableCollection<TeamItem>> RetrieveTeamItems(string userId, bool refreshImages, bool syncItems = true)
        {
            ObservableCollection<TeamItem> teams = null;
            ObservableCollection<UserItemImage> userImages = null;

            var teamMembers = await TeamMemberManager.GetTeamMemberItemsAsync(userId, false, syncItems);
            var teamIds = teamMembers.Select(x => x.TeamId).Distinct().ToList();

            teams = await TeamManager.GetTeamItemsAsync(userId, teamIds, syncItems);
            if (teams != null)
            {
                var teamLeaderIds = teams.Select(x => x.UserId).Distinct().ToList();

                foreach (var team in teams)
                {
                    var members = teamMembers.Where(x => x.TeamId == team.Id);

                    team.Members = new ObservableCollection<TeamMemberItem>(members);

                    // The user's own row in the team supplies the team's membership status,
                    // description and color. Teams without such a row keep their defaults.
                    var userMember = team.Members.Where(x => x.MemberId == userId).FirstOrDefault();
                    if(userMember != null)
                    {
                        team.UserMembershipStatus = userMember.MemberStatus;
                        team.UserMembershipStatusDescription = userMember.TeamMemberStatusDescription;
                        team.UserMembershipStatusDescriptionColor = userMember.TeamMemberStatusDescriptionColor;
                    }
                }

                // Runs in the background after teams is filled. It writes images onto the member
                // and team objects the caller already holds.
                _ = Task.Run(async() =>
                {
                    if(teamMembers != null)
                    {
                        var memberIds = teamMembers.Select(x => x.MemberId).Distinct().ToList();
                        // Team leaders are added because a team's image is its leader's user
                        // image, and a leader may have no membership row.
                        if(teamLeaderIds?.Count >0)
                        {
                            memberIds.AddRange(teamLeaderIds);
                        }

                        // Distinct removes ids that are both members and leaders, so each image is
                        // requested once.
                        memberIds = memberIds.Distinct().ToList();

                        userImages = await UserImageManager.GetUserItemImagesAsyncByUserIds(memberIds, refreshImages);

                        foreach(var member in teamMembers)
                        {
                            // A member's image is matched by the member's image id, while a team's
                            // image below is matched by the leader's UserId.
                            var image = userImages.Where(i => i.Id == member.MemberImageId).FirstOrDefault();
                            if(image != null)
                            {
                                member.TeamMemberImage = image.UserImage;
                                Device.BeginInvokeOnMainThread(() => { member.NotifyPropertyChanged(nameof(member.TeamMemberImage)); });
                            }
                        }

                        foreach(var team in teams)
                        {
                            var image = userImages.Where(x => x.UserId == team.UserId).FirstOrDefault();
                            // An empty or missing image leaves the team's current image in place.
                            if (image != null && !string.IsNullOrEmpty(image.UserImage))
                            {
                                team.TeamImage = image.UserImage;
                            }

                            // Notifications are raised even when no image was found, so the
                            // assigned and empty states are re-read either way.
                            Device.BeginInvokeOnMainThread(() => { team.NotifyPropertyChanged(nameof(team.TeamImage)); team.NotifyPropertyChanged(nameof(team.TeamImageAssigned)); team.NotifyPropertyChanged(nameof(team.TeamImageEmpty)); });
                        }
                    }
                });

            }

            return teams;
        }

        /// <summary>
        /// Whether the image is synced depends on IsSyncRequired for this user.
        /// </summary>
        public async Task<TimesheetItemImage> RetrieveTimesheetItemImage(string userId, string timesheetImageId)
        {
            return await TimesheetImageManager.GetTimesheetItemImageAsync(userId, timesheetImageId, IsSyncRequired(userId));
        }

        public async Task<TimesheetItemTrack> RetrieveTimesheetItemTrack(string userId, string timesheetTrackId)
        {
            return await TimesheetTrackManager.GetTimesheetItemTrackAsync(userId, timesheetTrackId, IsSyncRequired(userId));
        }

        /// <summary>
        /// Syncs only when the caller asks and IsSyncRequired agrees. Each item's period index is
        /// then recomputed from its start date, with ToList forcing the side effect.
        /// </summary>
        public async Task<ObservableCollection<TimesheetItem>> RetrieveTimesheetActiveItems(string userId, bool syncItems)
        {
            var timesheet = await TimesheetManager.GetTimesheetItemsActiveAsync(userId, syncItems && IsSyncRequired(userId));

            timesheet.Select(x =>
            {
                x.TimesheetPeriodIndex = x.TimesheetStartDate.CalculatePeriodIndex();
                return x;
            }).ToList();

            return timesheet;
        }

        public async Task<long> RetrieveTimesheetCountAsync(List<string> userIds) => await TimesheetManager.GetTimesheetCountAsync(userIds);

        /// <summary>
        /// Sync follows IsSyncRequired alone. The period index is filled in the same way as for
        /// active items.
        /// </summary>
        public async Task<ObservableCollection<TimesheetItem>> RetrieveTimesheetItems(string userId)
        {
            var timesheet = await TimesheetManager.GetTimesheetItemsAsync(userId, IsSyncRequired(userId));

            timesheet.Select(x =>
            {
                x.TimesheetPeriodIndex = x.TimesheetStartDate.CalculatePeriodIndex();
                return x;
            }).ToList();

            return timesheet;
        }

        /// <summary>
        /// Always syncs before exporting. Results are sorted by start time, and equal starts put
        /// the later stop first. For example, two 9:00 entries stopping at 11:00 and 10:00 come out
        /// 11:00 first.
        /// </summary>
        public async Task<List<TimesheetItem>> RetrieveTimesheetExportItems(string userId)
        {
            var timesheet = await TimesheetManager.GetTimesheetItemsAsync(userId, true);

            timesheet.Select(x =>
            {
                x.TimesheetPeriodIndex = x.TimesheetStartDate.CalculatePeriodIndex();
                return x;
            }).ToList();

            return timesheet.OrderBy(x => x.TimesheetStartDateTime).ThenByDescending(x => x.TimesheetStopDateTime).ToList();
        }

        public async Task<UserItem> RetrieveUserByEmail(string userEmail) => await UserManager.GetUserItemByEmailAsync(userEmail, true);

        public async Task<UserItem> RetrieveUserById(string userId, bool syncItems = false) => await UserManager.GetUserItemByIdAsync(userId, syncItems);

        public async Task<UserItem> RetrieveUserByDevice() => await UserManager.GetUserItemByDeviceAsync();

        /// <summary>
        /// The user is always looked up with sync on. The image is synced when the user needs it or
        /// forceImage is set.
        /// </summary>
        public async Task<UserItem> RetrieveUserForLogin(string userEmail, string userPassword, bool forceImage = false)
        {
            var user = await UserManager.GetUserItemByEmailPasswordAsync(userEmail, userPassword, true);
            if(user != null)
            {
                if(!string.IsNullOrEmpty(user.UserImageId))
                {
                    var userItemImage = await UserImageManager.GetUserItemImageAsync(user.UserImageId, this.IsSyncRequired(user.Id) || forceImage);
                    if(userItemImage != null)
                    {
                        user.UserImage = userItemImage.UserImage;
                    }
                }
                else
                {
                    // With no image id, both fields are set to null, so an empty id string never
                    // lingers on the user.
                    user.UserImage = null;
                    user.UserImageId = null;
                }
            }

            return user;
        }
        /// <summary>
        /// Like the login lookup, but the user's image is always synced.
        /// </summary>
        public async Task<UserItem> RetrieveUserForReset(string userEmail)
        {
            var user = await UserManager.GetUserItemByEmailAsync(userEmail, true);
            if (user != null)
            {
                if (!string.IsNullOrEmpty(user.UserImageId))
                {
                    var userItemImage = await UserImageManager.GetUserItemImageAsync(user.UserImageId, true);
                    if (userItemImage != null)
                    {
                        user.UserImage = userItemImage.UserImage;
                    }
                }
                else
                {
                    user.UserImage = null;
                    user.UserImageId = null;
                }
            }

            return user;
        }
        /// <summary>
        /// Returns null both for a missing image record and for one whose image is empty.
        /// </summary>
        public async Task<string> RetrieveUserImage(string userId, string imageId)
        {
            var userItemImage = await UserImageManager.GetUserItemImageAsync(imageId, IsSyncRequired(userId));
            if (userItemImage != null && !string.IsNullOrEmpty(userItemImage.UserImage))
            {
                return userItemImage.UserImage;
            }

            return null;
        }

        public async Task<ObservableCollection<UserItem>> RetrieveUsersByIds(List<string> userIds, bool syncItems = true) => await UserManager.GetUserItemsByIdsAsync(userIds, syncItems);

        /// <summary>
        /// The &amp;&amp; short-circuits, so IsOnline is awaited only when syncItems is true.
        /// Sorting by weekday index and then start time happens only when there are items, and a
        /// null result is returned as is.
        /// </summary>
        public async Task<ObservableCollection<WorkdayItem>> RetrieveWorkdayItems(string userId, bool syncItems = false)
        {
            var workDayItems = await WorkdayManager.GetWorkdayItemsAsync(userId, syncItems && await Global.Network.IsOnline());
            if (workDayItems?.Count > 0)
            {
                workDayItems = workDayItems.OrderBy(x => x.DayOfWeekIndex).ThenBy(x => x.StartTimeUTC).ToObservableCollection();
            }

            return workDayItems;
        }
        public async Task<ObservableCollection<CategoryItem>> RetrieveCategoryItems(string userId, bool syncItems = false) => await CategoryManager.GetCategoryItemsAsync(userId, syncItems);

        /// <summary>
        /// With isLoadImages each conversation shows the image of the person it is with.
        /// </summary>
        public async Task<ObservableCollection<MessageItem>> RetrieveConversations(string userId, bool isLoadImages, bool syncItems)
        {
            var conversations = await MessageManager.GetConversationItemsAsync(userId, syncItems);

            if (isLoadImages)
            {
                foreach (var conversation in conversations.Where(x => !string.IsNullOrEmpty(x.MessageConversationImageId)))
                {
                    conversation.MessageImage = await RetrieveUserImage(userId, conversation.MessageConversationImageId);
                }
            }

            return conversations;
        }

        public async Task<MessageItem> RetrieveConversation(string userId, string conversationId, bool syncItems) => await MessageManager.GetConversationItemAsync(userId, conversationId, syncItems);

        public async Task<MessageItem> RetrieveConversationByRecipient(string userId, string conversationId) => await MessageManager.GetConversationItemByRecipientAsync(userId, conversationId, true);

        public async Task<ObservableCollection<MessageItem>> RetrieveLinkedMessages(string messageId, bool syncItems) => await MessageManager.GetLinkedMessageItemsAsync(messageId, syncItems);

        public async Task<MessageItem> RetrieveMessageItem(string userId, string messageId, bool syncItems) => await MessageManager.GetMessageItemAsync(userId, messageId, syncItems);

        public async Task<ObservableCollection<MessageItem>> RetrieveMessages(string userId, string conversationId, bool syncItems) => await MessageManager.GetMessageItemsAsync(userId, conversationId, syncItems);

        public async Task<MessageItem> RetrieveSourceMessage(string messageSourceId, bool syncItems) => await MessageManager.GetSourceMessageItemAsync(messageSourceId, syncItems);

        /// <summary>
        /// A user without settings gets new default ones (periods starting on this week's Monday);
        /// they are stored when first saved.
        /// </summary>
        public async Task<SystemSettingItem> RetrieveSystemSettingItem(string userId, bool syncItems = false)
        {
            return (await SystemSettingManager.GetSystemSettingItemsAsync(userId, syncItems)).FirstOrDefault()
                ?? new SystemSettingItem { UserId = userId, PeriodStartDate = DateTime.Today.AddDays(-DateTime.Today.DayOfWeek.FromMonday()) };
        }

        /// <summary>
        /// Everyone in the teams the user belongs to, leaders included.
        /// </summary>
        public async Task<ObservableCollection<TeamMemberItem>> RetrieveTeamContacts(string userId, bool syncItems) => await TeamMemberManager.GetTeamMemberItemsAsync(userId, false, syncItems);

        public async Task<int> RetrieveTeamInvitationCount(string userId, bool syncItems) => await TeamMemberManager.GetTeamInvitationCountAsync(userId, syncItems);

        public async Task<TeamMemberItem> RetrieveTeamMemberItem(string teamId, string memberId, bool includeImage, bool syncItems)
        {
            var teamMember = await TeamMemberManager.GetTeamMemberItemAsync(teamId, memberId, syncItems);

            if (teamMember != null && includeImage && !string.IsNullOrEmpty(teamMember.MemberImageId))
            {
                teamMember.TeamMemberImage = await RetrieveUserImage(memberId, teamMember.MemberImageId);
            }

            return teamMember;
        }

        /// <summary>
        /// The user first, then the active members of the teams the user leads: whose timesheets
        /// the user may export.
        /// </summary>
        public async Task<ObservableCollection<TeamMemberItem>> RetrieveTeamMemberItemsForExport(string userId, bool syncItems) => await RetrieveLedTeamMembers(userId, true, syncItems);

        /// <summary>
        /// The user first, then the active members of the teams the user leads: whose timesheets
        /// the user may view.
        /// </summary>
        public async Task<ObservableCollection<TeamMemberItem>> RetrieveTeamMemberItemsForSelection(string userId, bool syncItems) => await RetrieveLedTeamMembers(userId, true, syncItems);

        /// <summary>
        /// The active members of the teams the user leads, without the user.
        /// </summary>
        public async Task<ObservableCollection<TeamMemberItem>> RetrieveTeamMemberItemsForShare(string userId, bool syncItems) => await RetrieveLedTeamMembers(userId, false, syncItems);

        public async Task<List<string>> RetrieveTeamMemberLeaderIds(string userId, bool syncItems = false) => await TeamMemberManager.GetTeamLeaderIdsAsync(userId, syncItems) ?? new List<string>();

        public async Task<int> RetrieveUnreadMessagesTotal(string userId, bool syncItems) => await MessageManager.GetUnreadMessageCountFromConversationsAsync(userId, syncItems);

        async Task<ObservableCollection<TeamMemberItem>> RetrieveLedTeamMembers(string userId, bool includeUser, bool syncItems)
        {
            var members = (await TeamMemberManager.GetTeamMemberItemsAsync(userId, true, syncItems))
                .Where(x => x.MemberId != userId && x.MemberStatus == (int)MemberStatus.Member)
                .ToObservableCollection();

            if (includeUser && Global.CurrentUser != null)
            {
                members.Insert(0, new TeamMemberItem
                {
                    MemberId = userId,
                    MemberName = Global.CurrentUser.UserName,
                    MemberEmail = Global.CurrentUser.UserEmail,
                    MemberImageId = Global.CurrentUser.UserImageId,
                    TeamMemberImage = Global.CurrentUser.UserImage
                });
            }

            return members;
        }
        #endregion

        #region DATABASE SAVERS
        /// <summary>
        /// Always returns true. A failure in the manager surfaces as an exception, not as false.
        /// </summary>
        public async Task<bool> SaveCategoryItem(CategoryItem categoryItem)
        {
            await CategoryManager.SaveTaskAsync(categoryItem);

            return true;
        }
        public async Task<bool> SaveMessageItem(MessageItem messageItem)
        {
            await MessageManager.SaveTaskAsync(messageItem);

            return true;
        }
        /// <summary>
        /// Unlike the other savers, this passes on the manager's own result.
        /// </summary>
        public async Task<bool> SaveNotificationItem(NotificationItem notificationItem) => await NotificationManager.SaveTaskAsync(notificationItem);

        public async Task<bool> SaveSystemSettingItem(SystemSettingItem systemSettingItem)
        {
            await SystemSettingManager.SaveTaskAsync(systemSettingItem);

            return true;
        }

        /// <summary>
        /// The team is saved before memberships are updated, and everything is pushed after both
        /// local changes are in place.
        /// </summary>
        public async Task<bool> SaveTeamItem(TeamItem teamItem)
        {
            await TeamManager.SaveTaskAsync(teamItem);
            await TeamMemberManager.UpdateTeamMembershipsAsync(teamItem);
            await PushAllAsync(true);

            return true;
        }

        public async Task<bool> SaveTeamMemberItem(TeamMemberItem teamMemberItem)
        {
            await TeamMemberManager.SaveTaskAsync(teamMemberItem);

            return true;
        }
        /// <summary>
        /// Image and track records are saved before the timesheet, so their new ids are on the
        /// timesheet when it is written.
        /// </summary>
        public async Task<bool> SaveTimesheetItem(TimesheetItem timesheetItem)
        {
            if(timesheetItem.IsModifiedImage)
            {
                // A modified, non-empty image creates a new image record each time, and its id
                // replaces the timesheet's image id.
                if(!string.IsNullOrEmpty(timesheetItem.TimesheetImage))
                {
                    var timesheetItemImage = new TimesheetItemImage()
                    {
                        TimesheetId = timesheetItem.Id,
                        TimesheetImage = timesheetItem.TimesheetImage,
                        TimesheetImageDateTime = DateTime.Now,
                        UserId = timesheetItem.UserId
                    };

                    await TimesheetImageManager.SaveTaskAsync(timesheetItemImage);

                    timesheetItem.TimesheetImageId = timesheetItemImage.Id;
                }
                else
                {
                    // A cleared image with an existing id deletes that record by id and detaches
                    // it.
                    if(!string.IsNullOrEmpty(timesheetItem.TimesheetImageId) && string.IsNullOrEmpty(timesheetItem.TimesheetImage))
                    {
                        await TimesheetImageManager.DeleteTaskAsync(new TimesheetItemImage() { Id = timesheetItem.TimesheetImageId });
                        timesheetItem.TimesheetImageId = null;
                    }
                }
            }

            if(timesheetItem.IsModifiedTrack)
            {
                // Track data follows the same pattern, but deletion is gated on TimesheetHasTrack
                // rather than on the id.
                if (!string.IsNullOrEmpty(timesheetItem.TimesheetTrackData))
                {
                    var timesheetItemTrack = new TimesheetItemTrack()
                    {
                        TimesheetId = timesheetItem.Id,
                        TimesheetTrack = timesheetItem.TimesheetTrackData,
                        TimesheetTrackDateTime = DateTime.Now,
                        UserId = timesheetItem.UserId
                    };

                    await TimesheetTrackManager.SaveTaskAsync(timesheetItemTrack);

                    timesheetItem.TimesheetTrackId = timesheetItemTrack.Id;
                }
                else
                {
                    if (timesheetItem.TimesheetHasTrack)
                    {
                        await TimesheetTrackManager.DeleteTaskAsync(new TimesheetItemTrack() { Id = timesheetItem.TimesheetTrackId });
                        timesheetItem.TimesheetTrackId = null;
                    }
                }
            }

            // The period index is recomputed just before saving, so the stored value always
            // matches the current start date.
            timesheetItem.TimesheetPeriodIndex = timesheetItem.TimesheetStartDate.CalculatePeriodIndex();
            return await TimesheetManager.SaveTaskAsync(timesheetItem);
        }
        /// <summary>
        /// A user with no Id is saved first, so the later steps read the Id that save leaves on the
        /// item.
        /// </summary>
        public async Task<bool> SaveUserItem(UserItem userItem, bool saveImage = false)
        {
            if(string.IsNullOrEmpty(userItem.Id))
            {
                // add user to database
                await UserManager.SaveTaskAsync(userItem);
            }

            // UserId mirrors Id on every save, for new and existing users alike.
            userItem.UserId = userItem.Id;

            if (saveImage)
            {
                if (!string.IsNullOrEmpty(userItem.UserImage))
                {
                    // save user image
                    var userItemImage = new UserItemImage()
                    {
                        UserId = userItem.Id,
                        UserImage = userItem.UserImage,
                    };

                    // An existing image id is carried over, so the image is saved under the id the
                    // user already points to.
                    if (!string.IsNullOrEmpty(userItem.UserImageId))
                    {
                        userItemImage.Id = userItem.UserImageId;
                    }

                    await UserImageManager.SaveTaskAsync(userItemImage);
                    userItem.UserImageId = userItemImage.Id;
                }
                else
                {
                    // Saving with an empty image only clears the id; the old image record is not
                    // deleted here.
                    userItem.UserImageId = null;
                }
            }

            // Memberships are updated after the user is saved, using the saved user item.
            await UserManager.SaveTaskAsync(userItem);
            await TeamMemberManager.UpdateTeamMembershipsAsync(userItem);

            return true;
        }
        public async Task<bool> SaveUserItemImage(UserItemImage userItemImage)
        {
            await UserImageManager.SaveTaskAsync(userItemImage);

            return true;
        }
        public async Task<bool> SaveWorkdayItem(WorkdayItem workdayItem)
        {
            await WorkdayManager.SaveTaskAsync(workdayItem);

            return true;
        }

        #endregion

        #region DATABASE DELETERS
        public async Task DeleteConversationItem(MessageItem conversation) => await MessageManager.DeleteTaskAsync(conversation);

        public async Task DeleteMessageItem(MessageItem message) => await MessageManager.DeleteTaskAsync(message);

        public async Task DeleteSystemSettingItem(SystemSettingItem systemSettingItem) => await SystemSettingManager.DeleteTaskAsync(systemSettingItem);

        /// <summary>
        /// The team's membership rows go with it, so its members no longer count as licences.
        /// </summary>
        public async Task DeleteTeamItem(TeamItem team)
        {
            foreach (var member in await TeamMemberManager.GetTeamMemberItemsAsync(team.UserId, new List<string> { team.Id }, false))
            {
                await TeamMemberManager.DeleteTaskAsync(member);
            }
            await TeamManager.DeleteTaskAsync(team);
        }

        public async Task DeleteTeamMemberItem(TeamMemberItem teamMember) => await TeamMemberManager.DeleteTaskAsync(teamMember);

        /// <summary>
        /// The timesheet's image and track rows go with it.
        /// </summary>
        public async Task DeleteTimesheetItem(TimesheetItem timesheetItem)
        {
            await TimesheetImageManager.DeleteTimesheetItemImageAsync(timesheetItem.Id);
            await TimesheetTrackManager.DeleteTimesheetItemTrackAsync(timesheetItem.Id);
            await TimesheetManager.DeleteTaskAsync(timesheetItem);
        }
        #endregion

        #region MESSAGE EXTENDED

        /// <summary>
        /// Both totals are read without sync, so the badges reflect local data.
        /// </summary>
        public async Task<bool> RefreshBadgeUI()
        {
            int unreadMessagesTotal = await RetrieveUnreadMessagesTotal(Global.CurrentUserId, false);
            int teamInviteTotal = await RetrieveTeamInvitationCount(Global.CurrentUserId, false);

            if (Global.CurrentUser != null)
            {
                Global.CurrentUser.UserBadgeCountMessages = unreadMessagesTotal;
                Global.CurrentUser.UserBadgeCountTeams = teamInviteTotal;

                // The counts are persisted to the device only when a current user is set.
                Global.SaveUserToDevice();
            }

            if (Xamarin.Forms.Application.Current != null && Xamarin.Forms.Application.Current.MainPage != null)
            {
                // The casts require the main page to be a FlyoutPage whose Flyout is a
                // FlyoutMenuPage; any other page throws InvalidCastException.
                var menu = (FlyoutMenuPage)((FlyoutPage)(Xamarin.Forms.Application.Current.MainPage)).Flyout;

                menu.SetBadgeCountMessages(unreadMessagesTotal);
                menu.SetBadgeCountTeams(teamInviteTotal);
            }

            return true;
        }

        /// <summary>
        /// Wraps the text in a push-enabled notification addressed to userId. The optional ids and
        /// title default to empty strings.
        /// </summary>
        public async Task<bool> SendMessage(string userId, string messageText, string messageTitle = "", string messageId = "", string messageConversationId = "")
        {
            var notificationItem = new NotificationItem()
            {
                CanSendPush = true,
                NotificationConversationId = messageConversationId,
                NotificationMessageTitle = messageTitle,
                NotificationMessageId = messageId,
                NotificationText = messageText,
                NotificationSentByUserName = "Timesheet Express",
                UserId = userId
            };

            // The save's result is discarded, and the method always returns true once the save
            // completes without throwing.
            await SaveNotificationItem(notificationItem);

            return true;
        }
        #endregion
    }
}
