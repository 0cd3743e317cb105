/*
 * Reads, counts, saves and deletes timesheet items in a local offline sync table, and can first
 * pull the given user's rows from the server through SyncAsync. The read methods catch every
 * exception and return an empty collection, so a failed sync or query looks the same as having no
 * data. SyncAsync settles failed pushed changes before returning.
 */
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TimesheetExpress.Models;

namespace TimesheetExpress.Database
{
    public class TimesheetItemManager
    {
		private readonly IMobileServiceSyncTable<TimesheetItem> timesheetItemTable;

		public TimesheetItemManager(MobileServiceClient mobileClient, IMobileServiceSyncTable<TimesheetItem> table)
		{
			this.CurrentClient = mobileClient;
			this.timesheetItemTable = table;
		}

		public MobileServiceClient CurrentClient { get; }
		/// <summary>
		/// True whenever a table was passed to the constructor; the store itself is not checked.
		/// </summary>
		public bool IsOfflineEnabled => this.timesheetItemTable != null;

		public async Task DeleteTaskAsync(TimesheetItem item)
		{
            try
            {
				// An item with no Id was never inserted, so there is nothing to delete; any
				// failure is swallowed and the caller cannot detect it.
				if (item.Id != null)
				{
					await timesheetItemTable.DeleteAsync(item);
				}
			}
            catch (Exception)
            {
			}
		}

		public async Task<long> GetTimesheetCountAsync(List<string> userIds)
		{
			// Take(0) with IncludeTotalCount fetches no rows but still reports how many match; the
			// cast is needed to reach TotalCount.
			var timesheetItems = await this.timesheetItemTable.Take(0).Where(x => userIds.Contains(x.UserId))
				.IncludeTotalCount().ToListAsync();

			return ((IQueryResultEnumerable<TimesheetItem>)timesheetItems).TotalCount;
		}

		public async Task<ObservableCollection<TimesheetItem>> GetTimesheetItemsAsync(string userId, bool syncItems = false)
		{
			try
			{
				// Syncs only when asked and online; a sync exception falls to the catches below
				// and yields an empty collection.
				if (syncItems && await Global.Network.IsOnline())
				{
					await SyncAsync(userId);
				}

				List<TimesheetItem> items;

				// The current user sees every item not Started, while other users' items also hide
				// those whose approval is Pending; both queries are capped at 1000 rows.
				if (userId == Global.CurrentUserId)
				{
					items = (await timesheetItemTable.Take(1000)
						.Where(x => x.UserId == userId && x.TimesheetStatus != (int)ActiveStatus.Started)
						.ToEnumerableAsync()).ToList();
				}
				else
				{
					items = (await timesheetItemTable.Take(1000)
						.Where(x => x.UserId == userId && x.TimesheetStatus != (int)ActiveStatus.Started && x.TimesheetApprovalStatus != (int)ApprovalStatus.Pending)
						.ToEnumerableAsync()).ToList();
				}

				return new ObservableCollection<TimesheetItem>(items);
			}
			catch (MobileServiceInvalidOperationException)
			{

			}
			catch (Exception)
			{
			}

            return new ObservableCollection<TimesheetItem>();
		}

		public async Task<ObservableCollection<TimesheetItem>> GetTimesheetItemsActiveAsync(string userId, bool syncItems = false)
		{
			try
			{
				if (syncItems && await Global.Network.IsOnline())
				{
					await SyncAsync(userId);
				}

				// The store is filtered on the UTC start with two days' margin each side, then
				// TimesheetStartDate is narrowed in memory; for today the 10th, the query spans
				// the 8th to 12th and the kept range is the 9th to the 10th.
				var dateTimeFrom = new DateTimeOffset(DateTime.Today.AddDays(-2));
				var dateTimeTo = new DateTimeOffset(DateTime.Today.AddDays(2));

				List<TimesheetItem> items = (await timesheetItemTable.Take(1000)
					       .Where(x => x.UserId == userId && x.TimesheetStartDateTimeUTC >= dateTimeFrom && x.TimesheetStartDateTimeUTC <= dateTimeTo)
					       .ToEnumerableAsync()).ToList().Where(x => x.TimesheetStartDate >= DateTime.Today.AddDays(-1) && x.TimesheetStartDate <= DateTime.Today).ToList();

				return new ObservableCollection<TimesheetItem>(items);
			}
			catch (MobileServiceInvalidOperationException)
			{

			}
			catch (Exception)
			{
			}

			return new ObservableCollection<TimesheetItem>();
		}

		public async Task<List<TimesheetApprovalSummary>> GetTimesheetStatusSummariesAsync(string userId, List<string> userIds, bool syncItems = false)
		{
			try
			{
				if (syncItems && await Global.Network.IsOnline())
				{
					await SyncAsync(userId);
				}

				// A null or empty list returns no summaries, not even for userId itself.
				if (userIds != null && userIds.Count > 0)
				{
					// Projection runs in the store, grouping in memory; a user with three Approved
					// and one Pending item yields two summaries counting 3 and 1.
					return (await timesheetItemTable
						.Where(x => x.UserId == userId || userIds.Contains(x.UserId))
						.Select(x => new TimesheetApprovalSummaryItem()
						{
							UserId = x.UserId,
							TimesheetId = x.Id,
							TimesheetApprovalStatus = x.TimesheetApprovalStatus
						}).ToListAsync()).GroupBy(x => new
						{
							x.UserId,
							x.TimesheetApprovalStatus
						}).Select(x => new TimesheetApprovalSummary()
						{
							UserId = x.Key.UserId,
							TimesheetApprovalStatus = x.Key.TimesheetApprovalStatus,
							TimesheetApprovalStatusCount = x.Count()
						}).ToList();
				}
			}
			catch (MobileServiceInvalidOperationException)
			{

			}
			catch (Exception)
			{
			}

			return new List<TimesheetApprovalSummary>();
		}

		public async Task<bool> SaveTaskAsync(TimesheetItem item)
		{
			try
			{
				// A null Id marks a new item to insert; otherwise it is updated, and any exception
				// returns false.
				if (item.Id == null)
					await timesheetItemTable.InsertAsync(item);
				else
					await timesheetItemTable.UpdateAsync(item);

				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public async Task SyncAsync(string userId)
		{
			// When Global.AllowSync is off, this method does nothing.
			if (Global.AllowSync)
			{
				IReadOnlyCollection<MobileServiceTableOperationError> syncErrors = null;

				try
				{
					// A null query id makes every pull a full pull; pending local changes are
					// pushed first, which is why push failures are caught here.
					await timesheetItemTable.PullAsync(null,
						timesheetItemTable.CreateQuery().Where(x => x.UserId == userId));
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
						// Only a failed update with a server copy reverts to that copy; every
						// other failed operation drops the local change.
						if (error.OperationKind == MobileServiceTableOperationKind.Update && error.Result != null)
						{
							//Update failed, reverting to server's copy.
							await error.CancelAndUpdateItemAsync(error.Result);
						}
						else
						{
							// Discard local change.
							await error.CancelAndDiscardItemAsync();
						}
					}
                }
			}
		}
	}
}
