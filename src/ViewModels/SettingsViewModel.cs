/*
 * Builds the fixed menu of settings sections shown to the user as an observable collection, with
 * each entry pairing a SettingType with its display label. The class also exposes editing, swiping
 * and permission flags as plain public fields that start false and are neither read nor changed
 * anywhere in this class. CurrentItem and CurrentSwipeItem are settable slots for the selected and
 * swiped entries, and they stay null until something assigns them.
 */
using System.Collections.ObjectModel;
using TimesheetExpress;
using TimesheetExpress.Extensions;
using TimesheetExpress.Models;
using TimesheetExpress.ViewModels;
using TimesheetExpress.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TimesheetExpress.ViewModels
{
    public class SettingsViewModel : ViewModelBase
    {
        #region Declaration
        public SettingListItem CurrentItem { get; set; }
        public SettingListItem CurrentSwipeItem { get; set; }

        /// <summary>
        /// These flags are public fields, not properties, so Xamarin.Forms bindings cannot target
        /// them and they raise no change notifications.
        /// </summary>
        public bool IsEditingItem = false;
        public bool IsEditingImage = false;
        public bool IsGridSwiping = false;
        public bool HasPermissionCamera = false;
        public bool HasPermissionPhotos = false;
        public bool HasPermissionLocation = false;
        public bool HasPermissionLocationAlways = false;
        public bool HasPermissionStorage = false;
        public bool HasAllRequiredPermissions = false;
        /// <summary>
        /// Because this is an ObservableCollection, adding or removing entries notifies any bound
        /// list view, but replacing the whole collection through this setter does not.
        /// </summary>
        public ObservableCollection<SettingListItem> SettingsList { get; set; }
        #endregion

        #region Constructor
        public SettingsViewModel()
        {
            // The list always holds exactly six entries, and their order here is the order in
            // which they appear.
            this.SettingsList = new ObservableCollection<SettingListItem>()
                {
                    new SettingListItem()
                    {
                        SettingType = SettingType.Categories,
                        SettingDescription = "Categories"
                    },
                    new SettingListItem()
                    {
                        SettingType = SettingType.Teams,
                        SettingDescription = "Teams"
                    },
                    new SettingListItem()
                    {
                        SettingType = SettingType.Profile,
                        SettingDescription = "Profile"
                    },
                    new SettingListItem()
                    {
                        SettingType = SettingType.Permissions,
                        SettingDescription = "Permissions"
                    },
                    new SettingListItem()
                    {
                        SettingType = SettingType.System,
                        SettingDescription = "System"
                    },
                    new SettingListItem()
                    {
                        SettingType = SettingType.Subscription,
                        SettingDescription = "Subscription"
                    }
                };
        }
        #endregion

    }

}
