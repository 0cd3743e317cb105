/*
 * Keeps team membership records in an Azure Mobile Services offline sync table, reading and
 * writing the local store and refreshing it from the server on demand. Each read method can first
 * call SyncAsync, but only when the caller passes syncItems and the network reports online; the
 * query then runs against whatever the local table holds. SyncAsync is serialized by a one-slot
 * semaphore: it may purge the local rows, pulls the user's own membership rows, then pulls every
 * row of the teams those rows name. Failures are written to debug output and swallowed, so readers
 * fall back to null, an empty collection or zero.
 */
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TimesheetExpress.Models;

namespace TimesheetExpress.Database
{
    /// <summary>
    /// Every row carries denormalized team and member details, so the two
    /// UpdateTeamMembershipsAsync overloads must be called when a team or user changes.
    /// </summary>
    public class TeamMemberItemManager
    {
        /// <summary>
        /// All reads and writes hit this local table; the server is reached only through PullAsync
        /// in SyncAsync, which first pushes queued local changes.
        /// </summary>
        private readonly IMobileServiceSyncTable<TeamMemberItem> teamMemberItemTable;

        /// <summary>
        /// Initial and maximum count of 1 lets one SyncAsync run at a time; concurrent callers wait
        /// for it to finish.
        /// </summary>
        private readonly SemaphoreSlim SyncSemaphore = new SemaphoreSlim(1, 1);

        public MobileServiceClient CurrentClient { get; }
        public bool IsOfflineEnabled => teamMemberItemTable is IMobileServiceSyncTable<TeamMemberItem>;

        /// <summary>
        /// SyncAsync reads the pending operation count from this client's SyncContext to decide
        /// whether it may purge.
        /// </summary>
        public TeamMemberItemManager(MobileServiceClient mobileClient, IMobileServiceSyncTable<TeamMemberItem> table)
        {
            this.CurrentClient = mobileClient;
            this.teamMemberItemTable = table;
        }

        public async Task DeleteTaskAsync(TeamMemberItem item)
        {
            try
            {
                // A row without an Id was never inserted, so there is nothing to delete and the
                // call does nothing.
                if (item.Id != null)
                {
                    await teamMemberItemTable.DeleteAsync(item);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the caller cannot tell that the
                // delete failed.
                Debug.WriteLine(ex.Message);
                Debug.WriteLine("Unable to delete team member item");
            }
        }

        public async Task<List<string>> GetTeamIdsAsync(string userId, bool syncItems = false)
        {
            try
            {
                if (syncItems && await Global.Network.IsOnline())
                {
                    await SyncAsync(userId);
                }
                // Includes teams the user leads and teams where the user is an accepted member;
                // invited rows are excluded.
                var items = await teamMemberItemTable
                    .Where(x => (x.TeamLeaderId == userId) || ((x.MemberId == userId) && (x.MemberStatus == (int)MemberStatus.Member)))
                    .ToEnumerableAsync();
                // A led team has one row per member, all with the same TeamId, so Distinct returns
                // that team once.
                return items.Select(x => x.TeamId).Distinct().ToList();
            }
            catch (MobileServiceInvalidOperationException ex)
            {
                Debug.WriteLine(ex.Message);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            // Unlike the collection readers, this returns null on failure, so callers must check
            // for it.
            return null;
        }

        public async Task<TeamMemberItem> GetTeamMemberItemAsync(string memberId, bool syncItems = false)
        {
            try
            {
                if (syncItems && await Global.Network.IsOnline())
                {
                    await SyncAsync(memberId);
                }
                var items = await teamMemberItemTable.Where(x => x.MemberId == memberId).ToEnumerableAsync();
                // No ordering is applied, so when the member has rows on several teams, which row
                // comes first is up to the local store.
                return items != null && items.Count() > 0 ? items.First() : null;
            }
            catch (MobileServiceInvalidOperationException ex)
            {
                Debug.WriteLine(ex.Message);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Same as the overload above but limited to one team; sync is still keyed on the member
        /// id.
        /// </summary>
        public async Task<TeamMemberItem> GetTeamMemberItemAsync(string teamId, string memberId, bool syncItems = false)
        {
            try
            {
                if (syncItems && await Global.Network.IsOnline())
                {
                    await SyncAsync(memberId);
                }
                var items = await teamMemberItemTable
                    .Where(x => (x.TeamId == teamId) && (x.MemberId == memberId))
                    .ToEnumerableAsync();
                return items != null && items.Count() > 0 ? items.First() : null;
            }
            catch (MobileServiceInvalidOperationException ex)
            {
                Debug.WriteLine(ex.Message);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            return null;
        }

        public async Task<ObservableCollection<TeamMemberItem>> GetTeamMemberItemsAsync(string userId, bool leaderOnly, bool syncItems = false)
        {
            try
            {
                if (syncItems && await Global.Network.IsOnline())
                {
                    await SyncAsync(userId);
                }

                // Collects the leader id of every row in the local table, not just the user's;
                // after SyncAsync that table holds the user's rows and those of their teams.
                var teamLeaderIds = await teamMemberItemTable
                    .Select(x => x.TeamLeaderId)
                    .ToListAsync();

                IEnumerable<TeamMemberItem> items = null;

                teamLeaderIds = teamLeaderIds.Distinct().ToList();
                // Sorting by descending MemberIsLeader puts the leader's row first within each
                // team, followed by members in name order.
                if (leaderOnly)
                {
                    items = await teamMemberItemTable
                        .Where(x => x.TeamLeaderId == userId)
                        .OrderBy(x => x.TeamName)
                        .ThenByDescending(x => x.MemberIsLeader)
                        .ThenBy(x => x.MemberName)
                        .ToEnumerableAsync();
                }
                else
                {
                    // If the local table has no rows at all, this query is skipped and the method
                    // returns an empty collection.
                    if (teamLeaderIds.Count > 0)
                    {
                        items = await teamMemberItemTable
                            .Where(x => teamLeaderIds.Contains(x.TeamLeaderId) || (x.MemberId == userId))
                            .OrderBy(x => x.TeamName)
                            .ThenByDescending(x => x.MemberIsLeader)
                            .ThenBy(x => x.MemberName)
                            .ToEnumerableAsync();
                    }
                }

                // Keeps only teams in which the user has a row of their own: if leader L runs
                // teams A and B and the user is only in A, every row of B is dropped.
                List<string> memberTeamIds = items.Where(x => x.MemberId == userId).Select(x => x.TeamId).Distinct().ToList();
                items = items.Where(x => memberTeamIds.Contains(x.TeamId)).ToList();

                // The filter keeps the order from the store query, so team, leader-first and name
                // ordering survive.
                return new ObservableCollection<TeamMemberItem>(items.ToList());
            }
            catch (MobileServiceInvalidOperationException ex)
            {
                Debug.WriteLine(ex.Message);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            return new ObservableCollection<TeamMemberItem>();
        }

        /// <summary>
        /// A null or empty teamIds returns an empty collection without querying; otherwise all rows
        /// of the listed teams come back unsorted.
        /// </summary>
        public async Task<ObservableCollection<TeamMemberItem>> GetTeamMemberItemsAsync(string userId, List<string> teamIds, bool membersOnly, bool syncItems = false)
        {
            try
            {
                if (syncItems && await Global.Network.IsOnline())
                {
                    await SyncAsync(userId);
                }
                if ((teamIds != null) && (teamIds.Count > 0))
                {
                    IEnumerable<TeamMemberItem> items;
                    if (membersOnly)
                    {
                        items = await teamMemberItemTable
                            .Where(x => (teamIds.Contains(x.TeamId)))
                            .ToEnumerableAsync();
                    }
                    else {
                        items = await teamMemberItemTable
                            .Where(x => (teamIds.Contains(x.TeamId)))
                            .ToEnumerableAsync();
                    }
                    return new ObservableCollection<TeamMemberItem>(items);
                }
                return new ObservableCollection<TeamMemberItem>();
            }
            catch (MobileServiceInvalidOperationException ex)
            {
                Debug.WriteLine(ex.Message);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            return new ObservableCollection<TeamMemberItem>();
        }

        /// <summary>
        /// Returns the user's own rows in any status, sorted by team name with leader rows first,
        /// then by member name.
        /// </summary>
        public async Task<ObservableCollection<TeamMemberItem>> GetTeamMembershipItemsAsync(string userId, bool syncItems = false)
        {
            try
            {
                if (syncItems && await Global.Network.IsOnline())
                {
                    await SyncAsync(userId);
                }

                var teamMemberItems = await teamMemberItemTable
                    .Select(x => x.TeamLeaderId)
                    .ToListAsync();
                List<string> teamLeaderIds = teamMemberItems.Distinct().ToList();

                var items = await teamMemberItemTable
                    .Where(x => (x.MemberId == userId)).OrderBy(x => x.TeamName).ThenByDescending(x => x.MemberIsLeader)
                    .ThenBy(x => x.MemberName).ToEnumerableAsync();

                return new ObservableCollection<TeamMemberItem>(items);
            }
            catch (MobileServiceInvalidOperationException ex)
            {
                Debug.WriteLine(ex.Message);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            return new ObservableCollection<TeamMemberItem>();
        }

        public async Task<int> GetTeamInvitationCountAsync(string userId, bool syncItems = false)
        {
            try
            {
                if (syncItems && await Global.Network.IsOnline())
                {
                    await SyncAsync(userId);
                }
                List<TeamMemberItem> items = null;
                // A null or empty userId skips the query, leaving items null, so the count below
                // becomes 0.
                if (!string.IsNullOrEmpty(userId))
                {
                    items = await teamMemberItemTable
                        .Where(x => (x.MemberId == userId) && (x.MemberStatus == (int)MemberStatus.Invited))
                        .ToListAsync();
                }
                // Counts only rows whose status is Invited, for example 2 pending invitations on
                // two teams gives 2.
                return items?.Count() ?? 0;
            }
            catch (MobileServiceInvalidOperationException ex)
            {
                Debug.WriteLine(ex.Message);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            return 0;
        }

        public async Task<List<string>> GetTeamLeaderIdsAsync(string userId, bool syncItems = false)
        {
            try
            {
                if (syncItems && await Global.Network.IsOnline())
                {
                    await SyncAsync(userId);
                }

                // Leaders of teams where the user is an accepted member, excluding rows whose
                // UserId is the user themselves.
                var items = await teamMemberItemTable
                    .Where(x => (x.MemberId == userId) && (x.UserId != userId) && (x.MemberStatus == (int)MemberStatus.Member))
                    .Select(x => x.TeamLeaderId)
                    .ToListAsync();

                return new List<string>(items.Distinct().Select(x => x).ToList());
            }
            catch (MobileServiceInvalidOperationException ex)
            {
                Debug.WriteLine(ex.Message);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            // Returns null on failure rather than an empty list.
            return null;
        }

        public async Task SaveTaskAsync(TeamMemberItem item)
        {
            try
            {
                // A null Id marks a row not yet stored, so it is inserted; otherwise it is
                // updated, and either way the change is queued for the next push.
                if (item.Id == null)
                {
                    await teamMemberItemTable.InsertAsync(item);
                }
                else
                {
                    await teamMemberItemTable.UpdateAsync(item);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                Debug.WriteLine("Unable to save team member item");
            }
        }

        /// <summary>
        /// Copies the team's current name onto every row of that team, one UpdateAsync per row; an
        /// error midway leaves earlier rows updated and the rest unchanged.
        /// </summary>
        public async Task UpdateTeamMembershipsAsync(TeamItem teamItem)
        {
            try
            {
                var items = await teamMemberItemTable.Where(teamMemberItem => teamMemberItem.TeamId == teamItem.Id).ToEnumerableAsync();
                if (items != null && items.Count() > 0)
                {
                    foreach (var item in items)
                    {
                        item.TeamName = teamItem.TeamName;
                        await teamMemberItemTable.UpdateAsync(item);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                Debug.WriteLine("Unable to update team memberships");
            }
        }

        /// <summary>
        /// Copies the user's name, email and image id onto every row where they are the member, one
        /// update per row.
        /// </summary>
        public async Task UpdateTeamMembershipsAsync(UserItem userItem)
        {
            try
            {
                var items = await teamMemberItemTable.Where(teamMemberItem => teamMemberItem.MemberId == userItem.Id).ToEnumerableAsync();
                if (items != null && items.Count() > 0)
                {
                    foreach (var item in items)
                    {
                        item.MemberName = userItem.UserName;
                        item.MemberEmail = userItem.UserEmail;
                        item.MemberImageId = userItem.UserImageId;
                        await teamMemberItemTable.UpdateAsync(item);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                Debug.WriteLine("Unable to update team memberships");
            }
        }

        public async Task SyncAsync(string userId)
        {
            // Waiting happens before the try so that the finally releases only a slot this call
            // actually holds.
            await SyncSemaphore.WaitAsync();
            try
            {
                // When Global.AllowSync is false the method returns without touching the table.
                if (Global.AllowSync)
                {
                    ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;

                    try
                    {
                        // Purging only with no pending operations keeps the forced purge from
                        // discarding local changes that have not been pushed yet.
                        if (CurrentClient.SyncContext.PendingOperations == 0)
                        {
                            await teamMemberItemTable.PurgeAsync("purgeTeamMemberItems", teamMemberItemTable.CreateQuery().Where(x => x.MemberId != "1"), true, CancellationToken.None);
                        }
                        // A null query id makes this a full, non-incremental pull of the user's
                        // own rows each time; any pending local changes are pushed first.
                        await teamMemberItemTable.PullAsync(null, teamMemberItemTable.CreateQuery().Where(x => x.MemberId == userId));

                        // Reads the freshly pulled rows back from the local store to learn which
                        // teams and leaders the user belongs to.
                        var items = await teamMemberItemTable.Where(x => x.MemberId == userId).ToEnumerableAsync();
                        List<string> teamLeaderIds = items.Select(x => x.TeamLeaderId).Distinct().ToList();
                        List<string> teamIds = items.Select(x => x.TeamId).Distinct().ToList();

                        if ((teamLeaderIds != null) && (teamLeaderIds.Count > 0))
                        {
                            // Brings in teammates' rows: if the user is on team A led by L, every
                            // row of team A with leader L is pulled.
                            await teamMemberItemTable.PullAsync(null, teamMemberItemTable.CreateQuery().Where(x => teamLeaderIds.Contains(x.TeamLeaderId) && teamIds.Contains(x.TeamId)));
                        }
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
                        foreach (var error in syncErrors)
                        {
                            // An update rejected with a server copy available is cancelled and the
                            // local item is replaced by that copy; any other failed operation is
                            // cancelled and its local change dropped.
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
            }
            finally
            {
                // Released in finally so a failed sync cannot leave later callers waiting forever.
                SyncSemaphore.Release();
            }
        }
    }
}
