/*
 * Describes one row of the settings list: a SettingType, a description, and a badge count that is
 * padded for display and mapped to a section heading. SettingBadgeCount is a plain auto-property
 * that raises no change notification. After changing it, a caller must call RefreshUIBadges so
 * bound views read the new SettingBadgeCountUI text.
 */
namespace TimesheetExpress.Models

{
    public class SettingListItem : TimesheetExpressData
    {
        public int SettingBadgeCount
        {
            get;
            set;
        }
        /// <summary>
        /// Turns the count into badge text. A count of 0 gives an empty string, so no badge shows.
        /// A count below 10 is padded with one space on each side: 5 gives " 5 ", and a negative
        /// such as -3 also lands here as " -3 ". A count of 10 or more comes back as plain digits.
        /// </summary>
        public string SettingBadgeCountUI
        {
            get
            {
                if (SettingBadgeCount == 0) 
                {
                    return "";
                }

                if (SettingBadgeCount < 10)
                {
                    return " " + SettingBadgeCount.ToString() + " ";
                }

                return SettingBadgeCount.ToString();
            }
        }
        public SettingType SettingType
        {
            get;
            set;
        }

        public string SettingDescription
        {
            get;
            set;
        }

        /// <summary>
        /// Categories, Teams, TeamMembership and WorkingHours fall under "Activities". Every other
        /// listed type, and any unlisted value through default, falls under "General".
        /// </summary>
        public string SettingGroupDescription
        {
            get
            {
                switch (SettingType)
                {
                    case SettingType.AppInfo:
                        return "General";
                    case SettingType.Categories:
                        return "Activities";
                    case SettingType.Logout:
                        return "General";
                    case SettingType.Permissions:
                        return "General";
                    case SettingType.Profile:
                        return "General";
                    case SettingType.Reports:
                        return "General";
                    case SettingType.Subscription:
                        return "General";
                    case SettingType.System:
                        return "General";
                    case SettingType.Teams:
                        return "Activities";
                    case SettingType.TeamMembership:
                        return "Activities";
                    case SettingType.WorkingHours:
                        return "Activities";
                    default:
                        return "General";
                }
            }

        }

        public void RefreshUIBadges()
        {
            NotifyPropertyChanged("SettingBadgeCountUI");
        }
    }
}
