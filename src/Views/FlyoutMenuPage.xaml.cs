/*
 * Drives the app's side menu. It shows the signed-in user's name, last login time and picture
 * above a data grid of menu entries, and sends a tapped entry to a page on the flyout's detail
 * navigation stack. Each time the page appears it fetches the view model from the locator again,
 * binds the grid, refreshes badge counts and attaches grid handlers; it detaches them when it
 * disappears. BuildMenu decodes the user image on a worker thread, then updates the labels and
 * rebuilds the view model's menu on the main thread. Logout clears shared state, rebuilds the menu
 * and leaves a login page as the only page on the stack.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using FFImageLoading.Forms;
using TimesheetExpress.Extensions;
using TimesheetExpress.Helpers;
using TimesheetExpress.Models;
using TimesheetExpress.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.SfDataGrid.XForms;

namespace TimesheetExpress.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class FlyoutMenuPage : ContentPage
	{
		#region Private Variables

		/// <summary>
		/// Set here and set again in InitializeViewModel on every appearance, so it follows
		/// whatever instance the locator currently holds.
		/// </summary>
		FlyoutMenuViewModel vm;

		#endregion

		#region Public Properties

		public ICommand AcceptCommand { get; set; }

		#endregion

		#region Class Constructors

		public FlyoutMenuPage ()
        {
            InitializeComponent();
            // Only shapes the grid; its ItemsSource is assigned later, in DoOnLoaded.
            InitializeDataGrid();

			vm = ViewModelLocator.FlyoutMenuViewModel;
			BindingContext = vm;
		}

		#endregion

		#region Events

		protected override void OnAppearing()
		{
			base.OnAppearing();
			// Runs before BuildMenu so vm, the grid source and the handlers are ready first.
			// Because OnDisappearing removes the handlers, subscribing again on each appearance
			// keeps a single set attached.
			InitializeViewModel();

            BuildMenu();
		}
		protected override void OnDisappearing ()
		{
			UnsubscribeEvents();
			base.OnDisappearing ();
		}
		void SubscribeEvents()
		{
			// null fills the first handler slot, so only the tap and selection-change handlers are
			// wired.
			dataGrid.SubscribeEvents(null, OnItemTapped, OnItemSelectionChanged);
		}
		void UnsubscribeEvents()
		{
			dataGrid.UnsubscribeEvents(null, OnItemTapped, OnItemSelectionChanged);
		}
		protected void OnConfirmLogout()
		{
			try
			{
				// Posted to the main thread because hiding the popup and changing navigation touch
				// UI objects.
				Device.BeginInvokeOnMainThread (async () => 
				{
					await CustomPopupPage.HidePopup();

					var masterPage = Application.Current.MainPage as FlyoutPage;
					var navigationPage = masterPage.Detail as NavigationPage;

					// The locator, current user and device login are cleared before BuildMenu, so
					// the rebuilt header shows "No User" and the menu is built for the logged-out
					// state.
					ViewModelLocator.Clear ();

					Global.CurrentUser = null;
					Global.DeviceSettings.LogoutFromDevice ();

					BuildMenu ();

					// The login page is inserted beneath the current root, and PopToRootAsync then
					// removes everything above it, leaving the login page alone on the stack; a 10
					// ms delay separates the insert from the pop.
					var firstPage = navigationPage.Navigation.NavigationStack.First ();
					navigationPage.Navigation.InsertPageBefore (new UserLoginPage (false, true), firstPage);
					await Task.Delay (10);
					await navigationPage.Navigation.PopToRootAsync ();
				});
			}
			catch
			{

			}
		}

		private void OnItemSelectionChanged(object sender, GridSelectionChangedEventArgs e)
		{
            // Mirrors the grid's selection into each MenuListItem's own selected state; rows of
            // any other type are ignored.
            foreach (var i in e.AddedItems)
				if (i is MenuListItem addRowItem)
					addRowItem.SetSelected (true);

            foreach (var i in e.RemovedItems)
				if (i is MenuListItem remRowItem)
					remRowItem.SetSelected (false);
		}
		void OnItemTapped(object sender, GridTappedEventArgs e)
		{
			// IsBusy blocks re-entrant taps, and the finally block resets it even on the early
			// return taken while the grid is editing.
			if (!vm.IsBusy)
			{
				try
				{
					vm.IsBusy = true;

					if (dataGrid.IsEditing()) return;
					if (e.RowData is MenuListItem menuItem)
					{
						vm.CurrentItem = menuItem;
						OpenSelectedPage ();
					}
				}
				finally
				{
					vm.IsBusy = false;
				}
			}
		}

		#endregion

		#region Public Methods

		public void ApplySubscriptionStatus()
		{
			BuildMenu ();
		}
		public void BuildMenu()
		{
			// Only the image decoding runs on the worker thread; label, image and menu updates are
			// posted back because they touch controls.
			Task.Run (() =>
			{
				var cachedImage = RetrieveUserImage ();
				Device.BeginInvokeOnMainThread (() =>
				{
					if (Global.CurrentUser != null)
					{
						labelUserName.Text = Global.CurrentUser.UserNameUI;
						lastLoginLabel.Text = $"Last logged in {Global.CurrentUser.LastLoginDateTime.ToLocalTime().ToHumanDateTimeShort ()}";
					}
					else
					{
						labelUserName.Text = "No User";
						lastLoginLabel.Text = $"Last logged in {DateTime.Now.ToLocalTime().ToHumanDateTimeShort ()}";
					}

					ShowUserImage (cachedImage);

					vm.BuildMenu ();
				});	
			});
		}
		public void DeselectCurrentItem()
		{
			if (vm.CurrentItem != null) 
			{
				vm.CurrentItem.SetSelected (false);
				vm.CurrentItem = null;
				dataGrid.CurrentItem = null;
			}
		}

		/// <summary>
		/// ItemsSource is assigned only while it is still null, so later appearances keep the first
		/// MenuList bound. -1 tells each badge setter to read its count from the current user.
		/// </summary>
		private void DoOnLoaded()
		{
			if (dataGrid.ItemsSource == null)
				dataGrid.ItemsSource = vm.MenuList;

			SetBadgeCountMessages (-1);
			SetBadgeCountTeams (-1);

			SubscribeEvents ();
		}

		private void InitializeDataGrid()
		{
            dataGrid.Initialize(true, false);
			dataGrid.AllowSwiping = false;
			dataGrid.GridStyle = new CustomGridMenuStyle ();
			dataGrid.RowHeight = 53;
			dataGrid.ShowRowHeader = false;
			dataGrid.HeaderRowHeight = 0;
		}
		private void InitializeViewModel()
		{
			vm = ViewModelLocator.FlyoutMenuViewModel;

			if (Global.CurrentUser != null)
			{
				// Gives the Settings entry the user's team count at once; SetBadgeCountTeams,
				// called from DoOnLoaded, writes it again after its delay.
				var settingsMenu = vm.MenuList.Where (x => x.MenuType == MenuType.Settings).FirstOrDefault ();
				if (settingsMenu != null)
				{
					settingsMenu.MenuBadgeCount = Global.CurrentUser.UserBadgeCountTeams;
					settingsMenu.RefreshBadge ();
				}
			}

			DoOnLoaded();
		}
		/// <summary>
		/// Closes the flyout first. Each case opens its page only when the detail is not already
		/// showing that page type, so tapping the active entry just closes the menu. Returns true
		/// whenever an item is current, even if no page opened.
		/// </summary>
		bool OpenSelectedPage()
		{
			if (vm.CurrentItem != null)
			{
				var masterPage = Application.Current.MainPage as FlyoutPage;
				var navigationPage = masterPage.Detail as NavigationPage;

				masterPage.IsPresented = false;

				switch(vm.CurrentItem.MenuType)
				{
				case MenuType.Activities:
					{
						if (navigationPage.CurrentPage.GetType () != typeof (ActivityPage))
							navigationPage.OpenPage (new ActivityPage ());
					}
					break;
				case MenuType.Timesheets:
					{
						if (navigationPage.CurrentPage.GetType () != typeof (TimesheetListPage)) 
							navigationPage.OpenPage (new TimesheetListPage (true));
					}
					break;
				case MenuType.Reports:
					{
						if (navigationPage.CurrentPage.GetType () != typeof (ReportPage)) 
							navigationPage.OpenPage (new ReportPage (true));
					}
					break;
				case MenuType.Messages:
					{
						// Without a subscription, the messages entry opens the subscription
						// selection page in place of the conversation page.
						if (Global.HasSubscription)
						{
							if (navigationPage.CurrentPage.GetType () != typeof (MessageConversationPage)) 
							{
								// The shared message list view model's conversations are cleared
								// before the conversation page is created.
								ViewModelLocator.MessageListViewModel.Conversations = null;
								navigationPage.OpenPage (new MessageConversationPage(true));
							}
						}
						else
						{
							if (navigationPage.CurrentPage.GetType () != typeof (UserSubscriptionSelectPage)) 
								navigationPage.OpenPage (new UserSubscriptionSelectPage (true, true));
						}
					}
					break;
				case MenuType.Exports:
					{
						if (navigationPage.CurrentPage.GetType () != typeof (ExportPage))
							navigationPage.OpenPage (new ExportPage (true));
					}
					break;
				case MenuType.Reminders:
					{
						if (navigationPage.CurrentPage.GetType () != typeof (WorkdayListPage))
							navigationPage.OpenPage (new WorkdayListPage (isMenu: true));
					}
					break;
				case MenuType.Login:
					{
						if (navigationPage.CurrentPage.GetType () != typeof (UserLoginPage))
							navigationPage.OpenPage (new UserLoginPage (true, false));
					}
					break;
				case MenuType.Rating:
					{
                        // Rating and Help open no page in the detail stack; Help hands a web
                        // address to the system launcher and ignores the result of TryOpenAsync.
                        InAppRating.CheckRequestUserRating(showAlways: true);
					}
					break;
				case MenuType.Register:
					{
						if (navigationPage.CurrentPage.GetType () != typeof (UserRegistrationPage))
							navigationPage.OpenPage (new UserRegistrationPage (false, false));
					}
					break;
				case MenuType.Settings:
					{
						if (navigationPage.CurrentPage.GetType () != typeof (SettingsListPage))
							navigationPage.OpenPage (new SettingsListPage (false));
					}
					break;
				case MenuType.Help:
					{
						Device.BeginInvokeOnMainThread(async () => 
						{
							await Launcher.TryOpenAsync(new Uri("https://www.product-help.example/getting-started"));
						});
					}
					break;
				}

				return true;
			}

			return false;
		}

		/// <summary>
		/// The base64 text is decoded into one byte array, and the stream factory wraps a new
		/// MemoryStream around that same array on each call, so the source can be read more than
		/// once. With no user or no image, the bundled icon is used.
		/// </summary>
		private ImageSource RetrieveUserImage()
		{
			if (Global.CurrentUser != null && !string.IsNullOrEmpty(Global.CurrentUser.UserImage))
			{
				var byteArray = Convert.FromBase64String (Global.CurrentUser.UserImage);
				return ImageSource.FromStream (() => new System.IO.MemoryStream (byteArray));
			}
			else
			{
				return ImageSource.FromFile ("icons8_male_user_96.png");
			}
		}

		public void SetBadgeCountMessages(int unreadCount = -1)
		{
			Device.BeginInvokeOnMainThread (async () =>
			{
				await Task.Delay (100);

				// -1 means "take the user's count", clamped at 0: a stored count of -3 gives 0,
				// while 7 gives 7. Any other explicit value, including other negatives, is used
				// unchanged. With no user, -1 is written as is.
				if (Global.CurrentUser != null && unreadCount == -1)
					unreadCount = Math.Max (Global.CurrentUser.UserBadgeCountMessages, 0);

				if (vm.MenuList != null)
				{
					var messagesMenu = vm.MenuList.Where (x => x.MenuType == MenuType.Messages).FirstOrDefault ();
					if (messagesMenu != null)
					{
						messagesMenu.MenuBadgeCount = unreadCount;
						messagesMenu.RefreshBadge ();
					}
				}
			});
		}
		public void SetBadgeCountTeams(int unreadCount = -1)
		{
			Device.BeginInvokeOnMainThread (async () => 
			{
				await Task.Delay (100);

				if (Global.CurrentUser != null && unreadCount == -1)
					unreadCount = Math.Max (Global.CurrentUser.UserBadgeCountTeams, 0);

				// The same count goes to the menu's Settings entry and to the Teams row of the
				// settings view model, so both badges agree.
				var settingsMenu = vm.MenuList.Where (x => x.MenuType == MenuType.Settings).FirstOrDefault ();   
				if (settingsMenu != null)
				{
					settingsMenu.MenuBadgeCount = unreadCount;
					settingsMenu.RefreshBadge ();
				}

				var teamSetting = ViewModelLocator.SettingsViewModel.SettingsList.Where (x => x.SettingType == SettingType.Teams).FirstOrDefault ();   
				if (teamSetting != null)
				{
					teamSetting.SettingBadgeCount = unreadCount;
					teamSetting.RefreshUIBadges ();
				}
			});
		}
		private void ShowUserImage(ImageSource cachedImage)
		{
			if (cachedImage != null)
			{
				// The user's own photo is shown at full opacity and the fallback icon at 0.75. A
				// null source leaves the current image in place.
				if (Global.CurrentUser != null && !string.IsNullOrEmpty(Global.CurrentUser.UserImage))
					userImage.Opacity = 1.00;
				else
					userImage.Opacity = 0.75;

				userImage.Source = cachedImage;
			}
		}
        #endregion
    }
}
