/*
 * Pulls the team rows and team-member rows that concern a user into the offline store. A full sync
 * first purges the local table, but only while nothing is queued, because a purge would otherwise
 * fail or discard unsent changes. It then pulls with a null query id. An incremental sync uses a
 * query id built from the ids in the filter, so each distinct filter keeps its own sync point.
 * Push failures are handed to HandleConflictResolutionOfLocalTablePushAttemptAsync while online;
 * all other exceptions are swallowed at two levels.
 */
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TimesheetExpress.Models;

namespace TimesheetExpress.Database
{
	public sealed partial class Data
	{
		/// <summary>
		/// With a non-empty teamLeaderIds list the query takes rows owned by the user or by any
		/// listed leader; with a null or empty list only the user's own rows.
		/// </summary>
		public async Task SyncTeamItemTableAsync(string userId, List<string> teamLeaderIds, bool isFullSync)
		{
			try
			{
				if (await Global.Network.IsOnline())
				{
					System.Collections.ObjectModel.ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;
					try
					{
						if (teamLeaderIds != null && teamLeaderIds.Count > 0)
						{
							if (isFullSync)
							{
								if (this.CurrentClient.SyncContext.PendingOperations == 0)
								{
									// Skipped when operations are queued; the full pull below then
									// runs over the existing local rows instead of an emptied
									// table.
									await teamItemTable.PurgeAsync("purgeTeamItems", teamItemTable.CreateQuery().Where(x => x.UserId != "1"), CancellationToken.None);
								}
								await teamItemTable.PullAsync(null, teamItemTable.CreateQuery().Where(x => x.UserId == userId || teamLeaderIds.Contains(x.UserId)));
							}
							else
							{
								// The ids are joined without a separator: userId "u1" with leaders
								// ["a","b"] gives "teamItemTableu1ab". A different leader set thus
								// starts a new sync point and pulls its rows from the beginning.
								await teamItemTable.PullAsync("teamItemTable" + userId + String.Join("", teamLeaderIds), teamItemTable.CreateQuery().Where(x => x.UserId == userId || teamLeaderIds.Contains(x.UserId)));
							}
						}
						else if (isFullSync)
						{
							await teamItemTable.PullAsync(null, teamItemTable.CreateQuery().Where(x => x.UserId == userId));
						}
						else
						{
							await teamItemTable.PullAsync("teamItemTable" + userId, teamItemTable.CreateQuery().Where(x => x.UserId == userId));
						}
					}
					catch (MobileServicePushFailedException e)
					{
						if (e.PushResult != null)
						{
							syncErrors = e.PushResult.Errors;
						}
					}
					catch (Exception)
					{
					}

					if (await Global.Network.IsOnline())
					{
						if (syncErrors != null)
						{
							try
							{
								await HandleConflictResolutionOfLocalTablePushAttemptAsync(syncErrors);
							}
							catch (Exception)
							{
							}
							syncErrors = null;
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Takes member rows where the user is either the owner (UserId) or the member (MemberId).
		/// </summary>
		public async Task SyncTeamMemberItemTableAsync(string userId, bool isFullSync)
		{
			try
			{
				if (await Global.Network.IsOnline())
				{
					System.Collections.ObjectModel.ReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;
					try
					{
						if (isFullSync)
						{
							if (this.CurrentClient.SyncContext.PendingOperations == 0)
							{
								// This overload passes force as true, which lets the purge proceed
								// even with pending operations; the surrounding check already
								// requires that none are queued.
								await teamMemberItemTable.PurgeAsync("purgeTeamMemberItems", teamMemberItemTable.CreateQuery().Where(x => x.MemberId != "1"), true, CancellationToken.None);
							}
							await teamMemberItemTable.PullAsync(null, teamMemberItemTable.CreateQuery().Where(x => x.UserId == userId || x.MemberId == userId));
						}
						else
						{
							await teamMemberItemTable.PullAsync("teamMemberItemTable", teamMemberItemTable.CreateQuery().Where(x => x.UserId == userId || x.MemberId == userId));
						}
						await teamMemberItemTable.ToListAsync();
					}
					catch (MobileServicePushFailedException e)
					{
						if (e.PushResult != null)
						{
							syncErrors = e.PushResult.Errors;
						}
					}
					catch (Exception)
					{
					}

					if (await Global.Network.IsOnline())
					{
						if (syncErrors != null)
						{
							try
							{
								await HandleConflictResolutionOfLocalTablePushAttemptAsync(syncErrors);
							}
							catch (Exception)
							{
							}
							syncErrors = null;
						}
					}

				}
			}
			catch (Exception)
			{
			}
		}
	}
}
