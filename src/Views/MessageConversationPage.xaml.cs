/*
 * Shows the current user's message conversations in a Syncfusion data grid, newest first, with
 * toolbar commands to add, select, clear and delete, and pull-to-refresh syncing. The constructor
 * sets up the grid and commands. Each appearance fetches the shared view model and, if no
 * conversations are loaded, loads them in the background before calling DoOnLoaded on the main
 * thread. DoOnLoaded binds the grid, re-highlights a modified current conversation, builds the
 * toolbar and subscribes handlers, which OnDisappearing removes. Handlers share state through view
 * model flags: IsBusy blocks re-entry, IsGridSwiping suppresses taps, and CurrentConversation and
 * CurrentSwipeItem track the active rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Syncfusion.Data;
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.SfPullToRefresh.XForms;

using TimesheetExpress.Database;
using TimesheetExpress.ViewPopups;
using TimesheetExpress.ViewModels;
using TimesheetExpress.Extensions;
using TimesheetExpress.Models;

namespace TimesheetExpress.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]

	public partial class MessageConversationPage : CustomToolbarContentPage
	{
		/// <summary>
		/// Shared view model, assigned in InitializeViewModel on every appearance; handlers that
		/// read it depend on the page having appeared first.
		/// </summary>
		MessageListViewModel vm;

		public MessageConversationPage(bool refreshLayout = false)
		{
			InitializeComponent();
			InitializeDataGrid();
			InitializeCommands();

			// Read on the next appearance, where a true value deselects all conversations once and
			// is then reset to false.
			RefreshLayout = refreshLayout;
		}

		#region OVERRIDE functions

		protected override void OnAppearing()
		{
			base.OnAppearing();

			InitializeViewModel();
		}


		protected override void OnDisappearing()
		{
			// Unsubscribing here keeps sync events and grid gestures from reaching the page while
			// hidden; DoOnLoaded subscribes them again on the next appearance.
			UnsubscribeEvents();

			base.OnDisappearing();
		}

		#endregion

		#region FUNCTIONS


		private void ConfigureToolbarItems()
		{
			List<ToolbarType> typeList = new List<ToolbarType>()
			{
				ToolbarType.mnuAdd,
				ToolbarType.mnuSelectItems,
				ToolbarType.mnuSelectAll,
				ToolbarType.mnuClearAll,
				ToolbarType.mnuDelete,
			};

			List<ToolbarItem> items = CreateToolbar(typeList, false);

			// Four items move to the secondary order; mnuAdd keeps the order CreateToolbar gave
			// it.
			mnuClearAll.Order = ToolbarItemOrder.Secondary;
			mnuDelete.Order = ToolbarItemOrder.Secondary;
			mnuSelectAll.Order = ToolbarItemOrder.Secondary;
			mnuSelectItems.Order = ToolbarItemOrder.Secondary;

			RefreshToolbar(items);
		}


		protected async void ConfirmAndExecute(UserAction userAction)
		{
			bool executeAction = false;
			string confirmationMessage = "Please select an item";
			string headerText = "Confirm Action";


			// Swipe-selected rows count too, so a single swiped row can be deleted without
			// entering selection mode; two checked rows give "delete 2 conversations?".
			int selectedConversationCount = vm.Conversations
															.Where(i => i.IsSelected || i.IsSwipeSelected)
															.Count();


			// With nothing selected, or any action other than Deleting, executeAction stays false
			// and no popup is shown.
			if (selectedConversationCount > 0)
			{
				if (userAction == UserAction.Deleting)
				{
					if (selectedConversationCount == 1)
					{
						confirmationMessage = "Are you sure you wish to delete this conversation?";
					}
					else
					{
						confirmationMessage = "Are you sure you wish to delete " + selectedConversationCount.ToString() + " conversations?";
					}

					headerText = "Confirm Deletion";
					executeAction = true;

					// Set before the popup is shown so that accepting it runs
					// OnConfirmConversationDelete.
					AcceptCommand = new Command(OnConfirmConversationDelete);
				}
			}

			if (executeAction)
			{
				ConfirmationPopup popup = new ConfirmationPopup(this);

				await Task.Delay(50);

				popup.Show(headerText, confirmationMessage);
			}
		}


		public void DeselectCurrentConversation()
		{
			// DESELECT EXISTING CONVERSATION

			if (vm.CurrentConversation != null)
			{
				// The model flag, the view model reference and the grid's CurrentItem are cleared
				// together to stay in step; nothing happens when there is no current conversation.
				vm.CurrentConversation.SetSelected(false);
				vm.CurrentConversation = null;
				dataGrid.CurrentItem = null;
			}
		}


		private void DoOnLoaded(bool forceRefresh = false)
		{
			HideBusy();

			// HACK TO CLEAR CACHE

			if (dataGrid.ItemsSource == null || forceRefresh)
			{
				// Both callers pass no argument, so the grid is normally bound only on first load.
				dataGrid.ItemsSource = vm.Conversations;
			}

			if (!dataGrid.IsEditing() && vm.CurrentConversation != null)
			{
				// The flags are cleared before the refresh, so the re-highlight runs once per
				// change and not on every appearance.
				if (vm.CurrentConversation.IsModified ||
						vm.CurrentConversation.IsModifiedImage)
				{
					vm.CurrentConversation.IsModified = false;
					vm.CurrentConversation.IsModifiedImage = false;

					try
					{
						((ISupportInitialize)dataGrid.View).BeginInit(true);
					}
					finally
					{
						((ISupportInitialize)dataGrid.View).EndInit();
						// EndInit and Refresh sit in finally, so they run even if BeginInit
						// throws.
						dataGrid.View.Refresh();
					}

					// After the refresh, the selection in both the model and the grid is reduced
					// to the current conversation alone.
					dataGrid.ExpandAllGroup();
					vm.Conversations.DeselectAll(false);
					vm.CurrentConversation.SetSelected(true);
					dataGrid.SelectedItems.Clear();
					dataGrid.SelectedItems.Add(vm.CurrentConversation);
					int rowIndex = dataGrid.ResolveToRowIndex(dataGrid.SelectedItems[0] as MessageItem);
					// Row 0 and group caption rows are skipped, so the grid scrolls only to a real
					// conversation row.
					if (rowIndex > 0 && !dataGrid.IsCaptionSummaryRow(rowIndex))
					{
						dataGrid.ScrollToRowIndex(rowIndex, false, ScrollToPosition.Start);
					}
				}
			}

			// Posted to the main-thread queue and not awaited, so the model update runs after
			// DoOnLoaded returns.
			Device.BeginInvokeOnMainThread(async () =>
			{
				await vm.UpdateModelFromConversations(Global.CurrentUserId);
			});


			vm.IsEditingConversation = false;

			// These run last, after vm is set and the grid is bound, because the handlers rely on
			// both.
			ConfigureToolbarItems();
			SubscribeEvents();
		}


		protected void InitializeCommands()
		{
			// Each command is created only when null, so calling this again keeps the existing
			// commands.
			if (AddCommand == null)
			{
				AddCommand = new Command(async () =>
				{
					ResetSwipe();

					// The IsBusy guard ignores repeated taps while the chat page opens, and
					// finally clears it even if OpenPage throws.
					if (!vm.IsBusy)
					{
						try
						{
							vm.IsBusy = true;

							DeselectCurrentConversation();
							dataGrid.StopEditing();

							// REQUEST CREATE NEW CONVERSATION

							vm.CurrentConversation = new MessageItem()
							{
								UserId = Global.CurrentUserId
							};

							// A tapped existing row sets IsEditingConversation instead; this flag
							// marks the new item as an addition.
							vm.IsAddingConversation = true;

							await this.OpenPage(new MessageChatPage());
						}
						finally
						{
							vm.IsBusy = false;
						}
					}
				});
			}


			if (ClearAllCommand == null)
			{
				ClearAllCommand = new Command(() =>
				{
					ResetSwipe();

					if (!vm.IsBusy)
					{
						vm.IsBusy = true;

						DeselectCurrentConversation();
						dataGrid.SetEditAction(DataGridEditAction.ClearAll);

						vm.IsBusy = false;
					}
				});
			}


			if (DeleteCommand == null)
			{
				DeleteCommand = new Command(() =>
				{
					ResetSwipe();

					if (!vm.IsBusy)
					{
						vm.IsBusy = true;
						// ConfirmAndExecute is async void and returns at its first await, so
						// IsBusy is cleared before the popup appears.
						ConfirmAndExecute(UserAction.Deleting);
						vm.IsBusy = false;
					}
				});
			}


			if (SelectAllCommand == null)
			{
				SelectAllCommand = new Command(() =>
				{
					ResetSwipe();

					if (!vm.IsBusy)
					{
						vm.IsBusy = true;

						DeselectCurrentConversation();
						dataGrid.SetEditAction(DataGridEditAction.SelectAll);

						vm.IsBusy = false;
					}
				});
			}


			if (SelectItemsCommand == null)
			{
				SelectItemsCommand = new Command(() =>
				{
					ResetSwipe();

					if (!vm.IsBusy)
					{
						vm.IsBusy = true;

						DeselectCurrentConversation();
						dataGrid.SetEditAction(DataGridEditAction.Toggle);

						vm.IsBusy = false;
					}
				});
			}
		}


		protected void InitializeDataGrid()
		{
			// Swiping is turned off here. AllowDataShaping lets the grid reapply sorting and
			// grouping when item values change.
			dataGrid.Initialize(false, false);

			dataGrid.AllowSwiping = false;
			dataGrid.LiveDataUpdateMode = LiveDataUpdateMode.AllowDataShaping;

			// Removing before adding keeps exactly one handler attached if this runs more than
			// once.
			dataGrid.QueryRowHeight -= OnGridQueryRowHeight;
			dataGrid.QueryRowHeight += OnGridQueryRowHeight;
			dataGrid.Swiping -= OnGridSwiping;
			dataGrid.Swiping += OnGridSwiping;


			// INITIALIZE GROUPING
			dataGrid.SortComparers.Clear();
			dataGrid.SortColumnDescriptions.Clear();

			// The custom comparer, combined with the descending sort below, places the most
			// recently updated conversations first.
			dataGrid.SortComparers.Add(new SortComparer
			{
				PropertyName = "MessageLastUpdated",
				Comparer = new Helpers.ConversationLastUpdatedComparer()
			});

			dataGrid.SortColumnDescriptions.Add(new SortColumnDescription
			{
				ColumnName = "MessageLastUpdated",
				SortDirection = ListSortDirection.Descending
			});


			pulltorefresh.Refreshing -= OnPullToRefresh;
			pulltorefresh.Refreshing += OnPullToRefresh;
		}


		protected void InitializeViewModel()
		{
			vm = ViewModelLocator.MessageListViewModel;

			if (RefreshLayout)	vm.Conversations.DeselectAll(true);

			RefreshLayout = false;

			// INITIALIZE DATA

			if (vm.Conversations == null)
			{
				ShowBusy("Loading conversations...");

				Task.Run(async () =>
				{
					await vm.RetrieveConversations(Global.CurrentUserId, true, false);

					Device.BeginInvokeOnMainThread(() =>
					{
						DoOnLoaded();
					});
				});
			}
			else
			{
				DoOnLoaded();
			}
		}


		public void ResetSwipe()
		{
			dataGrid.ResetSwipeOffset();
		}


		private void SubscribeEvents()
		{
			// Removing before adding stops handlers from stacking when DoOnLoaded runs repeatedly.
			vm.DB.OnSyncAction -= OnSyncAction;
			vm.DB.OnSyncAction += OnSyncAction;

			dataGrid.SubscribeEvents(OnItemLongPressed, OnItemTapped, OnItemSelectionChanged, OnItemSwipeStarted, OnItemSwipeEnded);
		}


		private void UnsubscribeEvents()
		{
			vm.DB.OnSyncAction -= OnSyncAction;

			dataGrid.UnsubscribeEvents(OnItemLongPressed, OnItemTapped, OnItemSelectionChanged, OnItemSwipeStarted, OnItemSwipeEnded);
		}


		#endregion

		#region EVENTS

		protected async void OnConfirmConversationDelete()
		{
			string userMessage = "";

			await CustomPopupPage.HidePopup();

			ResetSwipe();


			((ISupportInitialize)dataGrid.View).BeginInit(true);
			try
			{
				if (vm.CurrentSwipeItem != null)
				{
					// Marking the swiped row as selected makes DeleteSelectedConversations include
					// it with any checked rows.
					vm.CurrentSwipeItem.SetSelected(true);
				}

				int conversationsDeleted = await vm.DeleteSelectedConversations();
				// One deletion gives "1 Conversation deleted" and three give "3 Conversations
				// deleted"; if deletion throws, the slide-up shows the empty message.
				userMessage = userMessage + conversationsDeleted.ToString() + " Conversation";
				if (conversationsDeleted > 1)
				{
					userMessage = userMessage + "s";
				}
				userMessage = userMessage + " deleted";
			}
			finally
			{
				((ISupportInitialize)dataGrid.View).EndInit();
				dataGrid.View.Refresh();
				dataGrid.SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode.None;
				dataGrid.StopEditing();

				ShowSlideUp(userMessage);
			}
		}


		private void OnGridSwiping(object sender, SwipingEventArgs e)
		{
			// Cleared in OnItemSwipeEnded; while set, taps and long presses on rows are ignored.
			vm.IsGridSwiping = true;
		}


		private void OnGridQueryRowHeight(object sender, QueryRowHeightEventArgs e)
		{
			// Only group caption rows are resized, to 40; other rows keep the grid's own height.
			if (!dataGrid.IsCaptionSummaryRow(e.RowIndex))
			{
				return;
			}

			if (e.Height != 40)
			{
				e.Height = 40;
				e.Handled = true;
			}
		}


		void OnItemLongPressed(object sender, GridLongPressedEventArgs e)
		{
			// STOP LONG PRESS IF TOUCHED AFTER SWIPING
			if (e.RowData is MessageItem && !vm.IsGridSwiping)
			{
				dataGrid.SetEditAction(DataGridEditAction.Toggle);
			}
		}


		private void OnItemSwipeLeftAction(object sender, EventArgs e)
		{
		}


		/// <summary>
		/// A right swipe asks to delete, and the count in ConfirmAndExecute includes the swiped
		/// row.
		/// </summary>
		private void OnItemSwipeRightAction(object sender, EventArgs e)
		{
			ConfirmAndExecute(UserAction.Deleting);
		}


		private void OnItemSwipeStarted(object sender, SwipeStartedEventArgs e)
		{
			// Swiping is refused while the grid is in edit mode.
			e.Cancel = dataGrid.IsEditing();
		}


		private void OnItemSwipeEnded(object sender, SwipeEndedEventArgs e)
		{
			// STOP FROM IMMEDIATELY SWIPING AFTER OPENING CONVERSATION

			vm.IsGridSwiping = false;

			if (!dataGrid.IsEditing())
			{
				// Detached so the deselection below does not run OnItemSelectionChanged, which
				// would clear the swipe item; finally reattaches it.
				dataGrid.UnsubscribeEvents(null, null, OnItemSelectionChanged, null, null);

				try
				{
					vm.Conversations.DeselectAll(false);

					if (e.RowData is MessageItem item)
					{
						item.IsSwipeSelected = true;
						vm.CurrentSwipeItem = item;
					}
				}
				finally
				{
					dataGrid.SubscribeEvents(null, null, OnItemSelectionChanged, null, null);
				}
			}
		}


		private void OnItemSelectionChanged(object sender, GridSelectionChangedEventArgs e)
		{
			// Any new selection drops the swipe marker, so a stale swiped row is not deleted along
			// with the checked rows.
			if (e.AddedItems.Count > 0 && vm.CurrentSwipeItem != null)
			{
				vm.CurrentSwipeItem.IsSwipeSelected = false;
				vm.CurrentSwipeItem = null;
			}


			// Copies the grid's selection into the model flags that ConfirmAndExecute counts.
			foreach (var item in e.AddedItems)
			{
				if (item is MessageItem i)
				{
					i.SetSelected(true);
				}
			}

			foreach (var item in e.RemovedItems)
			{
				if (item is MessageItem i)
				{
					i.SetSelected(false);
				}
			}
		}


		private async void OnItemTapped(object sender, GridTappedEventArgs e)
		{
			if (!vm.IsBusy)
			{
				try
				{
					vm.IsBusy = true;

					// Taps are ignored during a swipe or in edit mode; otherwise the tapped row
					// becomes the current conversation, opened for editing.
					if (!vm.IsGridSwiping && !dataGrid.IsEditing())
					{
						if (e.RowData is MessageItem item)
						{
							vm.CurrentConversation = item;

							vm.IsAddingConversation = false;
							vm.IsEditingConversation = true;

							await this.OpenPage(new MessageChatPage());
						}
					}
				}
				finally
				{
					vm.IsBusy = false;
				}
			}
		}


		private void OnPullToRefresh(object sender, EventArgs args)
		{
			if (!vm.IsBusy)
			{
				try
				{
					vm.IsBusy = true;

					pulltorefresh.StartRefreshing();

					// INITIALIZE DATA

					if (Global.AllowSync)
					{
						// The sync is not awaited, so IsBusy clears right away; OnSyncAction ends
						// the refresh indicator when the sync reports that it stopped.
						Task.Run(async () =>
						{
							await vm.DB.SyncMessagesTeams(Global.CurrentUserId, false, true);
						});
					}
					else
					{
						pulltorefresh.EndRefreshing();
					}
				}
				finally
				{
					vm.IsBusy = false;
				}
			}
		}


		private async void OnSyncAction(object sender, SyncActionEventArgs e)
		{
			if (Global.CurrentUser != null)
			{
				// A null argument matches no case. The offline and already-updated stops end the
				// indicator after one second, while a messages stop first updates the model on the
				// main thread.
				switch (e?.action)
				{
					case SyncAction.SyncStoppedOffline:
						await Task.Delay(1000);
						pulltorefresh.EndRefreshing();
						break;

					case SyncAction.SyncStoppedAlreadyUpdated:
						await Task.Delay(1000);
						pulltorefresh.EndRefreshing();
						break;

					case SyncAction.SyncStoppedMessages:
						Device.BeginInvokeOnMainThread(async () =>
						{
							await vm.UpdateModelFromConversations(Global.CurrentUserId);
							pulltorefresh.EndRefreshing();
						});
						break;
				}
			}
		}


		private void OnTabItemSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// A tab change rebuilds the toolbar and drops the current conversation.
			ConfigureToolbarItems();

			DeselectCurrentConversation();
		}

		#endregion
	}
}
