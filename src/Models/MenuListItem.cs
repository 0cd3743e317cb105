/*
 * Menu entry that turns a badge count into display text. MenuBadgeCount is an auto-property and
 * raises no change notification, so callers must call RefreshBadge after changing it.
 */
namespace TimesheetExpress.Models
{
    public class MenuListItem : TimesheetExpressData
    {
        #region Constructors
        #endregion
        #region Properties
        public int MenuBadgeCount { get; set; }
        public string MenuBadgeCountUI
        {
            get
            {
                // An unsubscribed Messages entry shows the upgrade prompt whatever its count.
                if (MenuType == MenuType.Messages && !Global.HasSubscription)
                {
                    return "UPGRADE";
                }
				if (MenuBadgeCount == 0)
				{
					return "";
				}
                // Single digits get one space on each side, so 7 becomes " 7 ".
                if (MenuBadgeCount < 10)
                {
                    return " " + MenuBadgeCount.ToString() + " ";
                }
                return MenuBadgeCount.ToString();
            }
        }
        public MenuType MenuType { get; set; }
        public string MenuDescription { get; set; }

		#endregion

		public void RefreshBadge() {
            NotifyPropertyChanged("MenuBadgeCountUI");
		}

	}
}
