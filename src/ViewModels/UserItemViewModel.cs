/*
 * The user account view model: the user being registered, edited or reset, the lookups used by
 * login, sign-up, password reset and "get started", saving and deleting the account, and the
 * permission checks done after a login.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using TimesheetExpress.Helpers;
using TimesheetExpress.Models;

namespace TimesheetExpress.ViewModels
{
    public class UserItemViewModel : ViewModelBase
    {
        #region Declaration
        public bool HasPermissionLocation;
        public bool HasPermissionStorage;

        public UserItem CurrentUser { get; set; }
        #endregion

        #region Public methods
        public async Task<bool> CheckUserPermissions()
        {
            HasPermissionStorage = await Utils.RequestUserPermissions(Plugin.Permissions.Abstractions.Permission.Storage);
            HasPermissionLocation = await Utils.RequestUserPermissions(Plugin.Permissions.Abstractions.Permission.Location);

            return true;
        }

        /// <summary>
        /// Deletes the user's stored record as the cloud has it now: the copy kept on the device may
        /// carry an older version, which the cloud refuses to delete.
        /// </summary>
        public async Task<bool> DeleteUserItem(UserItem user)
        {
            return await DB.UserManager.DeleteTaskAsync(await DB.RetrieveUserById(user.Id, true) ?? user);
        }

        public async Task<UserItem> RetrieveUserByDevice()
        {
            return await DB.RetrieveUserByDevice();
        }

        public async Task<UserItem> RetrieveUserForLogin(string userEmail, string userPassword, bool forceImage = false)
        {
            return await DB.RetrieveUserForLogin(userEmail, userPassword, forceImage);
        }

        public async Task<UserItem> RetrieveUserForReset(string userEmail)
        {
            return await DB.RetrieveUserForReset(userEmail);
        }

        /// <summary>
        /// The user already registered with this e-mail, or null when the e-mail is free.
        /// </summary>
        public async Task<UserItem> RetrieveUserForSignup(string userEmail)
        {
            return await DB.RetrieveUserByEmail(userEmail);
        }

        public async Task<ObservableCollection<UserItem>> RetrieveUsersByIds(List<string> userIds)
        {
            return await DB.RetrieveUsersByIds(userIds);
        }

        /// <summary>
        /// A new password is typed in UserPassword and stored as its SHA-512 hash, which is what
        /// login compares. With bypassDelayCount the change is pushed to the cloud at once, even
        /// before sync is allowed (sign-up, password reset); otherwise it goes with the next
        /// background push.
        /// </summary>
        public async Task<bool> SaveUserItem(UserItem user, bool isNewPassword = false, bool saveImage = false, bool bypassDelayCount = false, bool showMessage = false)
        {
            if (isNewPassword && !string.IsNullOrEmpty(user.UserPassword))
            {
                user.UserPassword = Crypto.HashSHA512(user.UserPassword);
            }

            var saved = await DB.SaveUserItem(user, saveImage);

            if (bypassDelayCount)
                await DB.PushAllAsync(true);
            else
                DB.PushAllBackground(showMessage);

            return saved;
        }
        #endregion
    }
}
