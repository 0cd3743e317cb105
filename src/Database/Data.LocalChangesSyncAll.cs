/*
 * The partial Data class tells listeners about sync actions through the OnSyncAction event, and
 * runs a sequence of table syncs for one user. The two HandleLocalChanges overloads differ only in
 * whether message arguments go on the event. While an alert dialog is shown, they wait and then
 * raise the event on the main thread. SyncAllData syncs team memberships first, because the
 * distinct team leader ids read from that table feed the team, user and user image syncs that
 * follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json;
using Syncfusion.Data.Extensions;
using TimesheetExpress.Helpers;
using TimesheetExpress.Interfaces;
using TimesheetExpress.Models;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TimesheetExpress.Database
{
	public sealed partial class Data
	{
        /// <summary>
        /// isSilent suppresses the event completely; the alert branch only changes when and on
        /// which thread it fires. Being async void, the method can't be awaited, so the event may
        /// fire after the caller has moved on.
        /// </summary>
        private async void HandleLocalChanges(bool isSilent = false, SyncAction syncAction = SyncAction.Default, MessageEventArgs messageArgs = null)
        {
            if (Helpers.DialogsNotifications.IsAlertBeingShown)
            {
                // The 100 ms wait happens once and the flag is not checked again, so the event is
                // raised whether or not the alert has closed by then.
                await Task.Delay(100);
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (!isSilent)
                    {
                        OnSyncAction?.Invoke(this,
                                             new SyncActionEventArgs
                                             {
                                                 action          = syncAction,
                                                 messageEventArgs = messageArgs
                                             });
                    }
                });
                // Returning here keeps the event from also being raised by the code below.
                return;
            }
            if (!isSilent)
            {
                OnSyncAction?.Invoke(this,
                                     new SyncActionEventArgs
                                     {
                                         action          = syncAction,
                                         messageEventArgs = messageArgs
                                     });
            }
        }
        /// <summary>
        /// Works like the overload above, but messageEventArgs is left at its default.
        /// </summary>
        private async void HandleLocalChanges(bool isSilent = false, SyncAction syncAction = SyncAction.Default)
        {
            if (Helpers.DialogsNotifications.IsAlertBeingShown)
            {
                await Task.Delay(100);
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (!isSilent)
                    {
                        OnSyncAction?.Invoke(this,
                                             new SyncActionEventArgs
                                             {
                                                 action = syncAction
                                             });
                    }
                });
                return;
            }
            if (!isSilent)
            {
                OnSyncAction?.Invoke(this,
                                     new SyncActionEventArgs
                                     {
                                         action = syncAction
                                     });
            }
        }

        public async Task SyncAllData(string userId, bool isFullSync)
		{
			// When offline, nothing is synced and no error is raised.
			if (!await Global.Network.IsOnline())
			{
				return;
			}

			// If any step throws, the remaining steps are skipped and the exception is swallowed,
			// so callers can't tell a partial sync from a full one.
			try
			{
				await SyncTeamMemberItemTable(userId, isFullSync);
				// This query runs after the membership sync so the leader ids reflect the rows
				// that sync produced.
				var memberships = await teamMemberItemTable.Where(x => x.MemberId == userId).ToEnumerableAsync();
				var teamLeaderIds = new List<string>();
				// If the query yields null, the later syncs receive an empty list rather than
				// null.
				if (memberships != null)
				{
					// For example, leaders A, A and B become the list A, B.
					teamLeaderIds = memberships.Select(x => x.TeamLeaderId).Distinct().ToList();
				}
				await SyncCategoryItemTable(userId, isFullSync);
				await SyncTeamItemTable(userId, isFullSync, teamLeaderIds);
				await SyncUserItemTable(userId, isFullSync, teamLeaderIds);
				await SyncUserItemImageTable(userId, isFullSync, teamLeaderIds);

				teamLeaderIds = null;
			}
			catch (Exception)
			{
			}
		}
	}
}
