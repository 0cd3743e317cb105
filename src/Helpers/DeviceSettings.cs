/*
 * Keeps the signed-in user and the live-tracking flags in LocalSettings so they survive app
 * restarts, and tags the device's push installation with the user id. SaveUserToDevice writes the
 * user as JSON, plus an image stored separately and keyed by user id. LoginFromDevice later reads
 * both back into Global.CurrentUser. LogoutFromDevice only raises a flag, so the saved user stays
 * stored, but LoginFromDevice ignores it while that flag is set.
 */
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TimesheetExpress.Database;
using TimesheetExpress.Extensions;
using TimesheetExpress.Models;

namespace TimesheetExpress.Helpers
{
    public class DeviceSettings
    {
        #region Properties

        public List<string> InstallationIds { get; private set; }
        /// <summary>
        /// Reads Global.DB on every access and caches nothing.
        /// </summary>
        public Data DB { get { return Global.DB; } }
        #endregion

        #region Methods

        public bool DeleteUserFromDevice()
        {
            // Clears only the saved JSON, which turns IsAnyUserOnDevice false. The separately
            // stored UserImage and its user id stay.
            LocalSettings.UserItemJSON = null;
            return true;
        }

        public bool GetAcknowledgeRequired()
        {
            return LocalSettings.IsAcknowledgeRequired;
        }

        public bool GetIsLiveTracking()
        {
            return LocalSettings.IsLiveTracking;
        }

        public bool GetUsesKms()
        {
            return LocalSettings.UsesKms;
        }

        public bool IsAnyUserOnDevice()
        {
            return !String.IsNullOrEmpty(LocalSettings.UserItemJSON);
        }

        public LiveTrackStatusArgs LoadTrackingStatus()
        {
            return new LiveTrackStatusArgs { isLiveTracking = LocalSettings.IsLiveTracking, isAppInForeground = LocalSettings.IsAppForeground, usesKms = LocalSettings.UsesKms };
        }

        public bool LoginFromDevice()
        {

            UserItem userItem = null;
            try
            {
                // First login means either an explicit logout or no saved user. It is set before
                // parsing, so corrupt saved JSON still counts as a returning login.
                Global.IsFirstLogin = LocalSettings.IsLoggedOut || String.IsNullOrEmpty(LocalSettings.UserItemJSON);

                if (!LocalSettings.IsLoggedOut && !String.IsNullOrEmpty(LocalSettings.UserItemJSON))
                {
                    userItem = JsonConvert.DeserializeObject<UserItem>(LocalSettings.UserItemJSON);
                    // The image is reattached only when it was saved for this same user id, so a
                    // picture left by a previous user never lands on a new one.
                    if (userItem != null && 
                        !String.IsNullOrEmpty(LocalSettings.UserImage) && 
                        !String.IsNullOrEmpty(LocalSettings.UserImageUserId) &&
                        userItem.Id == LocalSettings.UserImageUserId)
                    {
                        userItem.UserImage = LocalSettings.UserImage;   // save UserImage separately!
                    }
                }
            }
            catch
            {
                // Bad JSON or a failed read leaves no current user instead of throwing. The method
                // returns true either way, so callers must check Global.CurrentUser.
                userItem = null;                
            }

            if (userItem != null)
            {
                Global.CurrentUser = userItem;
            }
            else
            {
                Global.CurrentUser = null;
            }

            return true;
        }

        public void LogoutFromDevice()
        {
            LocalSettings.IsLoggedOut = true;
        }

        public async Task<bool> RegisterUserWithNotificationHub(UserItem userItem)
        {
            try
            {
                // Set the tags for this device based on the user id
                var userTagList = new JArray
                {
                    "uid:" + userItem.Id
                };

                // Execute the call
                MobileServiceClient client = Global.DB.CurrentClient;
                // Posts the tag list to the updatetags API for this client's installation. For
                // example, user id 42 sends ["uid:42"].
                await client.InvokeApiAsync("updatetags/" + client.InstallationId, userTagList);

                return true;
            }
            catch (Exception)
            {
            }
            // Any failure, including a null userItem, is swallowed and reported only as false.
            return false;

        }


        public bool SaveUserToDevice(UserItem userItem)
        {
            if (userItem != null)
            {
                LocalSettings.UserItemJSON = JsonConvert.SerializeObject(userItem);
                // An empty image leaves any earlier image and its owner id untouched.
                if (!string.IsNullOrEmpty(userItem.UserImage))
                {
                    LocalSettings.UserImage = userItem.UserImage;
                    LocalSettings.UserImageUserId = userItem.Id;
                }
                Global.CurrentUser = userItem;
                return true;
            }

            return false;
        }

        public bool SaveTrackingStatus(LiveTrackStatusArgs liveTrackStatusArgs)
        {
            LocalSettings.IsAppForeground = liveTrackStatusArgs.isAppInForeground;
            LocalSettings.IsLiveTracking = liveTrackStatusArgs.isLiveTracking;
            LocalSettings.UsesKms = liveTrackStatusArgs.usesKms;
            return true;
        }

        public bool SetAcknowledgeRequired(bool acknowledgeRequired)
        {
            LocalSettings.IsAcknowledgeRequired = acknowledgeRequired;
            return true;
        }

        public bool SetUsesKms(bool usesKms)
        {
            LocalSettings.UsesKms = usesKms;
            return true;
        }
        #endregion
    }
}
