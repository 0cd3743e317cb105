/*
 * Values kept on the device between runs (Plugin.Settings): the saved user and image, the logout
 * flag, live-tracking state, distance unit, a pending purchase acknowledgement, and how many
 * route tracks the free version has used.
 */
using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace TimesheetExpress.Helpers
{
    public static class LocalSettings
    {
        /// <summary>
        /// Each property reads and writes the device store on every access, keyed by its own name
        /// through nameof. Renaming a property therefore stops it finding the value saved under the
        /// old name.
        /// </summary>
        static ISettings AppSettings
        {
            get { return CrossSettings.Current; }
        }

        /// <summary>
        /// Starts at 0 on a device where nothing has been saved yet.
        /// </summary>
        public static int AppRouteTracksUsed
        {
            get { return AppSettings.GetValueOrDefault(nameof(AppRouteTracksUsed), 0); }
            set { AppSettings.AddOrUpdateValue(nameof(AppRouteTracksUsed), value); }
        }

        public static bool IsAcknowledgeRequired
        {
            get { return AppSettings.GetValueOrDefault(nameof(IsAcknowledgeRequired), false); }
            set { AppSettings.AddOrUpdateValue(nameof(IsAcknowledgeRequired), value); }
        }

        public static bool IsAppForeground
        {
            get { return AppSettings.GetValueOrDefault(nameof(IsAppForeground), false); }
            set { AppSettings.AddOrUpdateValue(nameof(IsAppForeground), value); }
        }

        public static bool IsLiveTracking
        {
            get { return AppSettings.GetValueOrDefault(nameof(IsLiveTracking), false); }
            set { AppSettings.AddOrUpdateValue(nameof(IsLiveTracking), value); }
        }

        public static bool IsLoggedOut
        {
            get { return AppSettings.GetValueOrDefault(nameof(IsLoggedOut), false); }
            set { AppSettings.AddOrUpdateValue(nameof(IsLoggedOut), value); }
        }

        public static string UserImage
        {
            get { return AppSettings.GetValueOrDefault(nameof(UserImage), string.Empty); }
            set { AppSettings.AddOrUpdateValue(nameof(UserImage), value); }
        }

        public static string UserImageUserId
        {
            get { return AppSettings.GetValueOrDefault(nameof(UserImageUserId), string.Empty); }
            set { AppSettings.AddOrUpdateValue(nameof(UserImageUserId), value); }
        }

        public static string UserItemJSON
        {
            get { return AppSettings.GetValueOrDefault(nameof(UserItemJSON), string.Empty); }
            set { AppSettings.AddOrUpdateValue(nameof(UserItemJSON), value); }
        }

        /// <summary>
        /// Defaults to true, so distances are in kilometres until the user picks miles.
        /// </summary>
        public static bool UsesKms
        {
            get { return AppSettings.GetValueOrDefault(nameof(UsesKms), true); }
            set { AppSettings.AddOrUpdateValue(nameof(UsesKms), value); }
        }

        /// <summary>
        /// Reads the stored count and writes it back one higher, so 2 becomes 3 in the store.
        /// </summary>
        public static void IncrementRouteTracksUsed()
        {
            AppRouteTracksUsed++;
        }

        /// <summary>
        /// Never goes below zero, so deleting more tracks than were counted frees no extra ones.
        /// </summary>
        public static void DecrementRouteTracksUsed()
        {
            if (AppRouteTracksUsed > 0)
                AppRouteTracksUsed--;
        }
    }
}
