/*
 * Wraps a Mobile Apps offline sync table of UserItem records with lookups by id, email, email plus
 * password or a list of ids, and with insert, update and delete against the local store. Each
 * lookup can first pull matching rows from the server, when asked to and when the device is
 * online, and then queries the local table. The four pull methods share one semaphore so that only
 * one pull runs at a time. Failures are swallowed: lookups return null, and saves and deletes
 * return false.
 */
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using TimesheetExpress.Models;

namespace TimesheetExpress.Database
{
	public class UserItemManager
	{
		/// <summary>
		/// Allows one holder at a time. Every Sync method awaits it before pulling, so overlapping
		/// calls queue instead of touching the local store together.
		/// </summary>
		readonly SemaphoreSlim SyncSemaphore = new SemaphoreSlim(1, 1);

		readonly IMobileServiceSyncTable<UserItem> userItemTable;

		public UserItemManager(MobileServiceClient mobileClient, IMobileServiceSyncTable<UserItem> table)
		{
			CurrentClient = mobileClient;
			userItemTable = table;
		}

		public MobileServiceClient CurrentClient { get; }

		/// <summary>
		/// True whenever the table reference is non-null, because the field is already typed as a
		/// sync table.
		/// </summary>
		public bool IsOfflineEnabled => userItemTable is IMobileServiceSyncTable<UserItem>;
		
		/// <summary>
		/// An item with a null Id returns false without touching the table. A delete that throws
		/// also yields false.
		/// </summary>
		public async Task<bool> DeleteTaskAsync(UserItem item)
		{
			try
			{
				if (item.Id != null)
				{
					try
					{
						await userItemTable.DeleteAsync(item);

						return true;
					}
					catch
					{
						return false;
					}
				}
			}
			catch (Exception)
			{
				;
			}

			return false;
		}

		/// <summary>
		/// Takes no filter and attempts no sync. It returns whichever row the local table
		/// enumerates first, or null when the table is empty or the read throws.
		/// </summary>
		public async Task<UserItem> GetUserItemByDeviceAsync()
		{
			try
			{
				IEnumerable<UserItem> userItems = null;

				userItems = await userItemTable.ToEnumerableAsync();

				if (userItems != null && userItems.Count() > 0)
				{
					return userItems.First();
				}
				else
				{
					return null;
				}
			}
			catch (MobileServiceInvalidOperationException)
			{
				return null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		public async Task<UserItem> GetUserItemByIdAsync(string userId, bool syncItems = false)
		{
			try
			{
				// The pull runs before the local query so that a freshly pulled row can be
				// returned by the same call. When offline, the call falls back to the cached rows.
				if (syncItems == true && await Global.Network.IsOnline())
				{
					await SyncAsync(userId);
				}

				IEnumerable<UserItem> userItems = null;

				// A null or empty id leaves userItems null, so the method returns null without
				// querying.
				if (!String.IsNullOrEmpty(userId))
				{
					userItems = await userItemTable.Where(x => x.Id == userId).ToEnumerableAsync();
				}

				if (userItems != null && userItems.Count() > 0)
				{
					return userItems.First();
				}
				else
				{
					return null;
				}
			}
			catch (MobileServiceInvalidOperationException)
			{
				return null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		public async Task<UserItem> GetUserItemByEmailAsync(string userEmail, bool syncItems = false)
		{
			try
			{
				if (syncItems == true && await Global.Network.IsOnline())
				{
					await SyncAsyncByEmail(userEmail);
				}

				IEnumerable<UserItem> userItems = null;

				if (!String.IsNullOrEmpty(userEmail))
				{
					userItems = await userItemTable.Where(x => x.UserEmail.ToLower() == userEmail.ToLower()).ToEnumerableAsync();
				}

				if (userItems != null && userItems.Count() > 0)
				{
					return userItems.First();
				}
				else
				{
					return null;
				}
			}
			catch (MobileServiceInvalidOperationException)
			{
				return null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		public async Task<UserItem> GetUserItemByEmailPasswordAsync(string userEmail, string userPassword, bool syncItems = false)
		{
			try
			{
				IEnumerable<UserItem> userItems = null;

				// An empty email or password skips both the sync and the query, and the method
				// returns null.
				if (!String.IsNullOrEmpty(userEmail) && !String.IsNullOrEmpty(userPassword))
				{
					if (syncItems == true && await Global.Network.IsOnline())
					{
						// This pull filters only by email. The password comparison happens
						// afterwards, against the local rows.
						await SyncAsyncByEmailPassword(userEmail, userPassword);
					}

					userItems = await userItemTable.Where(x => x.UserEmail.ToLower() == userEmail.ToLower() && x.UserPassword == userPassword).ToEnumerableAsync();

					if (userItems != null && userItems.Count() > 0)
					{
						return userItems.First();
					}
				}

				return null;
			}
			catch (MobileServiceInvalidOperationException)
			{
				return null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		public async Task<ObservableCollection<UserItem>> GetUserItemsByIdsAsync(List<String> userIds, bool syncItems = false)
		{
			try
			{
				// Empty or null input gives an empty collection. A null return means the query or
				// sync threw.
				if (userIds == null || userIds.Count() == 0)
				{
					return new ObservableCollection<UserItem>();
				}

				if (syncItems == true && await Global.Network.IsOnline())
				{
					await SyncAsyncByUserIds(userIds);
				}

				// Take(1000) caps the result at 1000 rows, even when more ids are passed.
				return new ObservableCollection<UserItem>(await userItemTable.Take(1000).Where(x => userIds.Contains(x.Id)).ToEnumerableAsync());
			}
			catch (MobileServiceInvalidOperationException)
			{
				return null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		public async Task<bool> SaveTaskAsync(UserItem item)
		{
			try
			{
				// A null Id marks a record that is not yet stored, so it is inserted. Any other
				// item is updated in place.
				if (item.Id == null)
				{
					await userItemTable.InsertAsync(item);

					return true;
				}
				else
				{
					await userItemTable.UpdateAsync(item);

					return true;
				}
			}
			catch (Exception)
			{
				return false;
			}
		}
		
		public async Task SyncAsync(String userId)
		{
			await SyncSemaphore.WaitAsync();

			try
			{
				try
				{
					// Passing null as the query id means each call fetches every row matching the
					// filter, with no incremental tracking.
					await userItemTable.PullAsync(null, userItemTable.CreateQuery().Where(x => x.Id == userId));
				}
				catch (MobileServicePushFailedException mspfe)
				{
					var errors = mspfe.PushResult?.Errors;

					if (errors != null)
					{
						foreach (var error in errors)
						{
							// A failed update that carries a server result replaces the local row
							// with the server copy. Any other failed operation is cancelled and
							// its local item discarded.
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
			catch (Exception)
			{
				;
			}
			finally
			{
				// Releasing in finally means a thrown pull cannot leave the semaphore held, which
				// would block every later sync.
				SyncSemaphore.Release();
			}
		}

		public async Task SyncAsyncByEmail(String userEmail)
		{
			await SyncSemaphore.WaitAsync();

			try
			{
				try
				{
					// The purge of this email's cached rows runs only while nothing is queued for
					// push. Its force flag is true, so running it with queued changes could drop
					// unsent edits.
					if (CurrentClient.SyncContext.PendingOperations == 0)
					{
						await userItemTable.PurgeAsync("purgeUserItems", userItemTable.CreateQuery().Where(x => x.UserEmail.ToLower() == userEmail.ToLower()), true, System.Threading.CancellationToken.None);
					}

					// The pull runs whether or not the purge ran, so the cache is refilled from
					// the server either way.
					await userItemTable.PullAsync(null, userItemTable.CreateQuery().Where(x => x.UserEmail.ToLower() == userEmail.ToLower()));
				}
				catch (MobileServicePushFailedException mspfe)
				{
					var errors = mspfe.PushResult?.Errors;

					if (errors != null)
					{
						foreach (var error in errors)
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
			catch (Exception)
			{
				;
			}
			finally
			{
				SyncSemaphore.Release();
			}
		}

		public async Task SyncAsyncByEmailPassword(String userEmail, String userPassword)
		{
			await SyncSemaphore.WaitAsync();

			try
			{
				try
				{
					await userItemTable.PullAsync(null, userItemTable.CreateQuery().Where(x => x.UserEmail.ToLower() == userEmail.ToLower()));
				}
				catch (MobileServicePushFailedException mspfe)
				{
					var errors = mspfe.PushResult?.Errors;

					if (errors != null)
					{
						foreach (var error in errors)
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
			catch (Exception)
			{
				;
			}
			finally
			{
				SyncSemaphore.Release();
			}
		}

		public async Task SyncAsyncByUserIds(List<String> userIds)
		{
			await SyncSemaphore.WaitAsync();

			try
			{
				try
				{
					// The same 1000-row cap as the local lookup applies, so a larger id list pulls
					// at most 1000 rows.
					await userItemTable.PullAsync(null, userItemTable.CreateQuery().Take(1000).Where(x => userIds.Contains(x.Id)));
				}
				catch (MobileServicePushFailedException mspfe)
				{
					var errors = mspfe.PushResult?.Errors;

					if (errors != null)
					{
						foreach (var error in errors)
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
			catch (Exception)
			{
				;
			}
			finally
			{
				SyncSemaphore.Release();
			}
		}
	}
}
