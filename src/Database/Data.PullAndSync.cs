/*
 * Runs one sync pass for a user against the Azure Mobile Services offline store. When sync is
 * allowed and the device is online, it awaits PushAllAsync, purges each local table's rows for
 * that user if no operations remain pending, and then calls PullAll. It waits on
 * purgePullSemaphore before any network work and releases it in the finally block. When
 * showSyncing is true, Global.IsSyncing is set and cleared on the main thread around the pass.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Xamarin.Forms;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Microsoft.WindowsAzure.MobileServices.SQLiteStore;
using TimesheetExpress.Models;
using Plugin.Connectivity;
using System.Net.Http;
using TimesheetExpress.Database;

namespace TimesheetExpress.Database
{
    public sealed partial class Data
    {
		public async Task PullAndSyncAsync(string userId, bool isFullSync = false, bool showSyncing = true)
		{
			// When sync is disabled the method returns before raising the flag or taking the
			// semaphore, so nothing needs undoing.
			if (!Global.AllowSync)
			{
				return;
			}

			// Sync and push changes to service
			if (showSyncing)
			{
				Device.BeginInvokeOnMainThread(() => { Global.IsSyncing = true; });
			}

			// The flag is raised before this wait, so a caller blocked behind another pass still
			// shows as syncing.
			await purgePullSemaphore.WaitAsync();

			try
			{
				if (await Global.Network.IsOnline())
				{
					await PushAllAsync(false);

					// The second check keeps the purge and pull from starting if the device went
					// offline during the push.
					if (await Global.Network.IsOnline())
					{
						// PurgeAsync rejects tables that still have pending operations unless
						// forced, so purging is skipped while any remain queued; the pull still
						// runs either way.
						if (CurrentClient.SyncContext.PendingOperations == 0)
						{
							// Purge
							await categoryItemTable.PurgeAsync("deltaCategoryItems" + userId, categoryItemTable.CreateQuery().Where(x => x.UserId == userId));
							await messageItemTable.PurgeAsync("deltaMessageItems" + userId, messageItemTable.CreateQuery().Where(x => x.UserId == userId));
							await notificationItemTable.PurgeAsync("deltaNotificationItems" + userId, notificationItemTable.CreateQuery().Where(x => x.UserId == userId));
							await systemSettingItemTable.PurgeAsync("deltaSystemSettingItems" + userId, systemSettingItemTable.CreateQuery().Where(x => x.UserId == userId));
							await teamItemTable.PurgeAsync("deltaTeamItems" + userId, teamItemTable.CreateQuery().Where(x => x.UserId == userId));
							await teamItemImageTable.PurgeAsync("purgeTeamItemImages", teamItemImageTable.CreateQuery().Where(x => x.UserId == userId));
							await teamMemberItemTable.PurgeAsync("deltaTeamMemberItems" + userId, teamMemberItemTable.CreateQuery().Where(x => x.UserId == userId));
							await timesheetItemTable.PurgeAsync("deltaTimesheetItems" + userId, timesheetItemTable.CreateQuery().Where(x => x.UserId == userId));
							await timesheetItemImageTable.PurgeAsync("deltaTimesheetItemImages" + userId, timesheetItemImageTable.CreateQuery().Where(x => x.UserId == userId));
							await timesheetItemTrackTable.PurgeAsync("deltaTimesheetItemTracks" + userId, timesheetItemTrackTable.CreateQuery().Where(x => x.UserId == userId));
							await userItemTable.PurgeAsync("deltaUserItems" + userId, userItemTable.CreateQuery().Where(x => x.UserId == userId));
							await userItemImageTable.PurgeAsync("deltaUserItemImages" + userId, userItemImageTable.CreateQuery().Where(x => x.UserId == userId));
							await workdayItemTable.PurgeAsync("deltaWorkdayItems" + userId, workdayItemTable.CreateQuery().Where(x => x.UserId == userId));
						}

						// Pull
						await PullAll(userId, isFullSync);
					}
				}
			}
			catch (Exception ex)
			{
			}
			finally
			{
				purgePullSemaphore.Release();

				if (showSyncing)
				{
					// This runs even when the pass was skipped offline or threw, so the flag never
					// stays set.
					Device.BeginInvokeOnMainThread(() => { Global.IsSyncing = false; });
				}
			}
		}
    }
}
