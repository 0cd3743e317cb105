/*
 * Keeps app-wide state in one static class: the signed-in user, default category ids, lazily
 * created device settings and network helpers, the database and service handles, and sync flags.
 * Most methods delegate: login, user saving and hub registration go to DeviceSettings, and
 * reminders go to the platform's local notification service found through DependencyService. The
 * SyncToViewModels overloads hand one shared collection or settings object to several view models
 * so they all show the same instance. IsSyncing relays to the GlobalNotifier in the app resources
 * so that bound views react.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using TimesheetExpress.Models;
using TimesheetExpress.Database;
using Microsoft.WindowsAzure.MobileServices;
using Xamarin.Forms;
using TimesheetExpress.Helpers;
using System.Collections.ObjectModel;
using System.Timers;
using TimesheetExpress.Interfaces;
using Plugin.Media.Abstractions;

namespace TimesheetExpress
{
    public static class Global
    {
        public static UserItem CurrentUser { get; set; }

        /// <summary>
        /// This is null whenever no user is set, because the null-conditional read skips Id.
        /// </summary>
        public static string CurrentUserId
        {
            get
            {
                return CurrentUser?.Id;
            }
        }

        /// <summary>
        /// These are static and not readonly, so the default ids and labels can be reassigned at
        /// run time.
        /// </summary>
        public static string Default_Category_Id = "1";
        public static string Default_Category_Description = "Worked Hours";

        public static string Default_Break_Category_Id = "2";
        public static string Default_Break_Category_Description = "Break";

        static DeviceSettings deviceSettings;
        /// <summary>
        /// Created on the first read and reused afterwards, so every caller shares one instance.
        /// </summary>
        public static DeviceSettings DeviceSettings
        {
            get
            {
                return (deviceSettings == null) ? deviceSettings = new DeviceSettings() : deviceSettings;
            }
        }

        /// <summary>
        /// Goes through the GlobalNotifier stored under the GlobalNotifier resource key, so its
        /// PropertyChanged reaches bound views. Any failure is swallowed: no current Application, a
        /// missing key, or an object of another type (the as cast then gives null). In those cases
        /// the getter returns false and the setter does nothing.
        /// </summary>
        public static bool IsSyncing
        {
            get
            {
                try
                {
                    var notifier = Application.Current.Resources["GlobalNotifier"] as GlobalNotifier;
                    return notifier.IsSyncing;
                }
                catch { }
                return false;
            }
            set
            {
                try
                {
                    var notifier = Application.Current.Resources["GlobalNotifier"] as GlobalNotifier;
                    notifier.IsSyncing = value;
                }
                catch { }
            }
        }

        public static Data DB;
        public static IAppServiceManager AppServiceManager;
        public static bool AllowSync = false;
        public static bool IsFirstLogin;
        public static bool AppRatingDeferred = false;
        public static bool ForceRefreshOfflineData;
        public static bool HasSubscription = false;
        /// <summary>
        /// Not initialised here, so it stays null until some code assigns it.
        /// </summary>
        public static Dictionary<string, long> SyncList;
        public static string Title = "Timesheet Express";


        static NetworkManager network;
        public static NetworkManager Network
        {
            get
            {
                return (network == null) ? network = new NetworkManager() : network;
            }
        }

        public static bool LoginFromDevice()
        {
            return DeviceSettings.LoginFromDevice();
        }

        /// <summary>
        /// Returns false straight away when offline, without contacting the hub; otherwise it
        /// returns whatever DeviceSettings reports.
        /// </summary>
        public static async Task<bool>RegisterUserWithNotificationHub(UserItem userItem)
        {
            if (!Network.IsInternetAvailable) return false; //ignore if device is offline

            return await DeviceSettings.RegisterUserWithNotificationHub(userItem);
        }

        /// <summary>
        /// Schedules a one-off reminder relative to now. With the default of 1 second, a call made
        /// at time T sets both the reminder time and the notify time to T plus one second; a
        /// negative value gives a time already past.
        /// </summary>
        public static void ScheduleReminder(string userId, string reminderBody, string reminderTitle = "Timesheet Express",  int seconds = 1)
        {
            // When no platform implementation is registered, Get returns null and the reminder is
            // dropped without any error.
            var manager = DependencyService.Get<ILocalNotificationManager>();

            if (manager != null)
            {
                var scheduleTime = DateTime.Now.AddSeconds(seconds);
                // Both times are the same instant and the type is Unknown, so this reminder is not
                // tied to any typed reminder.
                var reminder = new UserReminderItem
                {
                    ReminderDateTime = scheduleTime,
                    ReminderNotifyDateTime = scheduleTime,
                    ReminderType = UserReminderType.Unknown,
                    ReminderTitle = reminderTitle,
                    ReminderBody = reminderBody,
                    UserId = userId
                };
                manager.ScheduleReminder(reminder);
            }
        }

        // will save the current user to the device settings
        public static bool SaveUserToDevice()
        {
            // Returns false without saving when no user is signed in.
            return (CurrentUser == null || DeviceSettings == null) ?
                false : DeviceSettings.SaveUserToDevice(CurrentUser);
        }

        public static bool SaveUserToDevice(UserItem userItem)
        {
            return (DeviceSettings == null) ? false : DeviceSettings.SaveUserToDevice(userItem);
        }

        /// <summary>
        /// Hands the same collection instance to every listed view model, so a change made through
        /// one list shows in all of them. The reference check skips view models that already hold
        /// this instance, which avoids a needless property set. A null source is ignored and the
        /// old lists stay in place.
        /// </summary>
        public static void SyncToViewModels(ObservableCollection<CategoryItem> source)
        {
            if (source != null)
            {
                if (ViewModels.ViewModelLocator.CategoryListViewModel.CategoryList != source)
                {
                    ViewModels.ViewModelLocator.CategoryListViewModel.CategoryList = source;
                }

                if (ViewModels.ViewModelLocator.TimesheetListExportViewModel.CategoryList != source)
                {
                    ViewModels.ViewModelLocator.TimesheetListExportViewModel.CategoryList = source;
                }

                if (ViewModels.ViewModelLocator.TimesheetListActiveViewModel.CategoryList != source)
                {
                    ViewModels.ViewModelLocator.TimesheetListActiveViewModel.CategoryList = source;
                }

                if (ViewModels.ViewModelLocator.TimesheetListViewModel.CategoryList != source)
                {
                    ViewModels.ViewModelLocator.TimesheetListViewModel.CategoryList = source;
                }
            }
        }
        /// <summary>
        /// Workdays go to the three timesheet view models and the workday list view model, but not
        /// to the category list view model.
        /// </summary>
        public static void SyncToViewModels(ObservableCollection<WorkdayItem> source)
        {
            if (source != null)
            {
                if (ViewModels.ViewModelLocator.TimesheetListActiveViewModel.WorkdayList != source)
                {
                    ViewModels.ViewModelLocator.TimesheetListActiveViewModel.WorkdayList = source;
                }

                if (ViewModels.ViewModelLocator.TimesheetListViewModel.WorkdayList != source)
                {
                    ViewModels.ViewModelLocator.TimesheetListViewModel.WorkdayList = source;
                }

                if (ViewModels.ViewModelLocator.TimesheetListExportViewModel.WorkdayList != source)
                {
                    ViewModels.ViewModelLocator.TimesheetListExportViewModel.WorkdayList = source;
                }

                if (ViewModels.ViewModelLocator.WorkdayListViewModel.WorkdayList != source)
                {
                    ViewModels.ViewModelLocator.WorkdayListViewModel.WorkdayList = source;
                }
            }
        }

        /// <summary>
        /// Uses the same pattern for the shared settings object; the category list view model is
        /// not given it.
        /// </summary>
        public static void SyncToViewModels(SystemSettingItem source)
        {
            if (source != null)
            {
                if (ViewModels.ViewModelLocator.TimesheetListActiveViewModel.SystemSettings != source)
                {
                    ViewModels.ViewModelLocator.TimesheetListActiveViewModel.SystemSettings = source;
                }

                if (ViewModels.ViewModelLocator.TimesheetListViewModel.SystemSettings != source)
                {
                    ViewModels.ViewModelLocator.TimesheetListViewModel.SystemSettings = source;
                }

                if (ViewModels.ViewModelLocator.TimesheetListExportViewModel.SystemSettings != source)
                {
                    ViewModels.ViewModelLocator.TimesheetListExportViewModel.SystemSettings = source;
                }

                if (ViewModels.ViewModelLocator.WorkdayListViewModel.SystemSettings != source)
                {
                    ViewModels.ViewModelLocator.WorkdayListViewModel.SystemSettings = source;
                }
            }
        }
    }
}
