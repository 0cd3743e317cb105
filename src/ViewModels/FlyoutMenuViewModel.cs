/*
 * Builds the flyout navigation menu according to whether a user is signed in. BuildMenu clears and
 * refills the bound collection in display order, carrying the Messages and Settings badge counts
 * over from the old entries so a rebuild does not reset them.
 */
using System.Linq;
using TimesheetExpress.Models;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace TimesheetExpress.ViewModels
{
	public class FlyoutMenuViewModel : ViewModelBase
	{
		public MenuListItem CurrentItem { get; set; }
		public UserItem CurrentUser { get; set; }
		public ObservableCollection<MenuListItem> MenuList { get; set; }
		public FlyoutMenuViewModel()
		{
			// Captured once here, while BuildMenu reads Global.CurrentUser afresh on each call.
			CurrentUser = Global.CurrentUser;
			MenuList = new ObservableCollection<MenuListItem>();
		}
		public void BuildMenu()
		{
			int messageCount = 0;
			int settingCount = 0;
			// Badge counts must be read before Clear discards the old items; on the first build
			// neither item exists, so both counts stay 0.
			MenuListItem messageItem = MenuList.FirstOrDefault(x => x.MenuType == MenuType.Messages);
			MenuListItem settingItem = MenuList.FirstOrDefault(x => x.MenuType == MenuType.Settings);
			if (messageItem != null)
			{
				messageCount = messageItem.MenuBadgeCount;
			}
			if (settingItem != null)
			{
				settingCount = settingItem.MenuBadgeCount;
			}
			MenuList.Clear();
			if (Global.CurrentUser != null)
			{
				MenuList.Add(new MenuListItem { MenuDescription = "Activities", MenuType = MenuType.Activities });
				MenuList.Add(new MenuListItem { MenuDescription = "Timesheets", MenuType = MenuType.Timesheets });
				MenuList.Add(new MenuListItem { MenuDescription = "Messages", MenuType = MenuType.Messages, MenuBadgeCount = messageCount });
				MenuList.Add(new MenuListItem { MenuDescription = "Reports", MenuType = MenuType.Reports });
				MenuList.Add(new MenuListItem { MenuDescription = "Export", MenuType = MenuType.Exports });
				MenuList.Add(new MenuListItem { MenuDescription = "Weekly Hours", MenuType = MenuType.Reminders });
				MenuList.Add(new MenuListItem { MenuDescription = "Settings", MenuType = MenuType.Settings, MenuBadgeCount = settingCount });
				// Register appears only when the user has neither an email nor a password stored.
				if (string.IsNullOrEmpty(Global.CurrentUser.UserEmail) && string.IsNullOrEmpty(Global.CurrentUser.UserPassword))
				{   // Allow user to register for Login access
					MenuList.Add(new MenuListItem { MenuDescription = "Register", MenuType = MenuType.Register });
				}
				MenuList.Add(new MenuListItem { MenuDescription = "Rate Us", MenuType = MenuType.Rating });
			}
			else
			{
				// Without a signed-in user, the menu holds only Help.
				MenuList.Add(new MenuListItem { MenuDescription = "Help", MenuType = MenuType.Help });
			}
		}
	}
}
