/*
 * Loads, saves and deletes the current user's system setting record through DB, and sends pending
 * changes to the remote store after every write. Loading also caches the record in CurrentItem.
 * Saving keeps the in-memory user, the other view models, the on-device user copy and the UI in
 * step with the saved values before the push.
 */
using Plugin.Media.Abstractions;
using Rg.Plugins.Popup.Services;
using Syncfusion.DataSource.Extensions;
using System;
using System.Threading.Tasks;
using TimesheetExpress;
using TimesheetExpress.Extensions;
using TimesheetExpress.Models;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TimesheetExpress.ViewModels
{
    public class SystemSettingItemViewModel : ViewModelBase
    {
        #region Declaration
        public SystemSettingItem CurrentItem { get; set; }
        public bool IsEditingItem = false;
        public CommonTypes CommonTypes = new CommonTypes();
        #endregion

        #region Constructor
        public SystemSettingItemViewModel()
        {
        }
        #endregion

        #region Public methods
        public async Task DeleteSystemSettingItem(SystemSettingItem systemSettingItem)
        {
            await DB.DeleteSystemSettingItem(systemSettingItem);
            await DB.PushAllAsync(false);
        }

        public async Task<SystemSettingItem> RetrieveData()
        {
            this.CurrentItem = await DB.RetrieveSystemSettingItem(Global.CurrentUserId, false);
            return this.CurrentItem;
        }

        public async Task SaveSystemSettingItem(SystemSettingItem systemSettingItem)
        {
            await DB.SaveSystemSettingItem(systemSettingItem);

            // The user's week start follows the weekday that PeriodStartDate falls on, so a period
            // starting on a Wednesday sets the Wednesday value converted by FromMonday.
            Global.CurrentUser.UserStartDayOfWeek = systemSettingItem.PeriodStartDate.DayOfWeek.FromMonday();

            Global.SyncToViewModels(systemSettingItem);
            Global.SaveUserToDevice();
            systemSettingItem.RefreshUI();

            // The push runs last, after the local save and all in-memory updates are complete.
            await DB.PushAllAsync(false);
        }
        #endregion

    }

}
