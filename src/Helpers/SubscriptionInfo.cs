/*
 * Works out whether the user's paid subscription changed and which local notifications to show for
 * it. The constructor takes DeviceUser from Global.CurrentUser as the state at startup. Callers
 * then set Purchase, PurchaseConfirmed and the team flags, and the derived properties compare that
 * startup state with these findings. CalculateCurrentPeriod turns Purchase's billing period into
 * the start and end of the cycle that contains now. ScheduleReminders reads the derived properties
 * and hands one UserReminderItem per needed message to the platform's ILocalNotificationManager.
 * When a new purchase appears, it also clears the acknowledge-required device flag.
 */
using Plugin.InAppBilling;
using System;
using TimesheetExpress.Extensions;
using TimesheetExpress.Interfaces;
using TimesheetExpress.Models;
using Xamarin.Forms;

namespace TimesheetExpress.Helpers
{
    public class SubscriptionInfo
    {
        #region Fields

        /// <summary>
        /// Backing store for Purchase. Null means no store purchase was found, which makes every
        /// purchase check false.
        /// </summary>
        private InAppBillingPurchase purchase;

        #endregion

        #region Constructors

        public SubscriptionInfo()
        {
            // DeviceUser holds the clone taken here and is the only startup reference. With no
            // current user it stays null, so every AtStartup check and UserPeriodExpired read
            // false.
            if (Global.CurrentUser != null)
            {
                DeviceUser = Global.CurrentUser.Clone();
            }
        }

        #endregion

        #region Other Properties
        /// <summary>
        /// Filled only by CalculateCurrentPeriod and left at default until it runs.
        /// </summary>
        public DateTime CurrentPeriodStartDateTime;

        public DateTime CurrentPeriodExpiresDateTime;

        public UserItem DeviceUser;

        /// <summary>
        /// Set by callers, never by this class. A Purchased store purchase counts as active only
        /// once this is true.
        /// </summary>
        public bool PurchaseConfirmed;

        /// <summary>
        /// Like PurchaseConfirmed, these team flags come from the caller and feed the change and
        /// reminder checks.
        /// </summary>
        public bool UserHasActiveTeamSubscription;

        public bool UserHasAnyExpiredTeamSubscription;
        #endregion

        #region Functions with no side effects

        public bool DeviceHadStoreSubscriptionAtStartup
        {
            get
            {
                return DeviceUser != null && DeviceUser.UserSubscriptionIsActive;
            }
        }

        public bool DeviceHadStoreOrTeamSubscriptionAtStartup
        {
            get
            {
                // Counts either a store or a team subscription in the startup state. The
                // store-only variant above drives the expired reminder.
                return DeviceUser != null && (DeviceUser.UserSubscriptionIsActive || DeviceUser.UserSubscriptionTeamIsActive);
            }
        }
        #endregion

        #region Functions of Purchase

        public InAppBillingPurchase Purchase
        {
            get
            {
                return purchase;
            }
            set
            {
                purchase = value;
            }
        }

        public bool PurchaseAlreadyAcknowledged
        {
            get
            {
                return purchase?.IsAcknowledged ?? false;
            }
        }

        public bool PurchaseExists
        {
            get
            {
                // Only the Purchased state counts. Pending states and a null purchase both give
                // false, because a null State never equals Purchased.
                return purchase?.State == PurchaseState.Purchased;
            }
        }

        public bool PurchaseJustCompleted
        {
            get
            {
                // True only when a purchase is found on a device that had neither a store nor a
                // team subscription at startup. ScheduleReminders uses it for the upgrade message.
                return !DeviceHadStoreOrTeamSubscriptionAtStartup && PurchaseExists;
            }
        }

        public bool PurchaseRequiresAcknowledgement
        {
            get
            {
                // For example, Purchased with IsAcknowledged false gives true, and a null purchase
                // gives false.
                return PurchaseExists && !PurchaseAlreadyAcknowledged;
            }
        }

        public bool RequiresAcknowlegdementFailedReminder
        {
            get
            {
                // Purchased but not confirmed by the caller. On Android this triggers the
                // confirm-with-store reminder.
                return PurchaseExists && !PurchaseConfirmed;
            }
        }

        public bool RequiresPurchasePendingReminder
        {
            get
            {
                // Covers both pending states. A null purchase gives false.
                return purchase?.State == PurchaseState.PaymentPending || purchase?.State == PurchaseState.Pending;
            }
        }

        public bool RequiresSubscriptionExpiredReminder
        {
            get
            {
                // A store subscription at startup but nothing active now. For example, Purchased
                // with PurchaseConfirmed false and no active team still counts as expired.
                return DeviceHadStoreSubscriptionAtStartup && !UserHasAnyActiveSubscription;
            }
        }
        #endregion

        #region Functions with no side effects - Not needed on all platforms

        public bool RequiresTeamLeaderShouldActivateMessage
        {
            get
            {
                // True when no store purchase is found and some team subscription has lapsed.
                return !PurchaseExists && UserHasAnyExpiredTeamSubscription;
            }
        }

        public bool RequiresTeamsWillAutoActivateReminder
        {
            get
            {
                // A confirmed purchase while DeviceUser's stored expiry lies before now.
                return PurchaseConfirmed && UserPeriodExpired;
            }
        }
        #endregion

        #region Functions with no side-effect involving more than one subscription status
        public bool SubscriptionChanged
        {
            get
            {
                // At most one of the two can be true, since they need opposite startup states.
                return SubscriptionChangedToActive || SubscriptionChangedToInactive;
            }
        }

        public bool SubscriptionChangedToActive
        {
            // For example, no subscription at startup plus a team that is now active gives true
            // even without a store purchase.
            get
            {
                // no previous subscription at startup
                // and
                // a new store subscription has been found or team is now active
                return !DeviceHadStoreOrTeamSubscriptionAtStartup && (PurchaseExists || UserHasActiveTeamSubscription);
            }
        }

        public bool SubscriptionChangedToInactive
        {
            // For example, a team active at startup, no purchase found and the team now inactive
            // gives true. A found purchase, confirmed or not, keeps it false.
            get
            {
                // a store or active team subscription exists at startup
                // but
                // a new store subscription has not been found or team is not active

                return DeviceHadStoreOrTeamSubscriptionAtStartup && !PurchaseExists && !UserHasActiveTeamSubscription;
            }
        }

        public bool UserHasAnyActiveSubscription
        {
            get
            {
                // Unlike the change checks, a store purchase here must also be confirmed.
                return (PurchaseExists && PurchaseConfirmed) || UserHasActiveTeamSubscription;
            }
        }

        public bool UserPeriodExpired
        {
            get
            {
                // Compares with local time. No DeviceUser means not expired.
                return DeviceUser != null && DeviceUser.UserSubscriptionExpiresDateTime.CompareTo(DateTime.Now) < 0;
            }
        }
        #endregion

        #region Functions with side effects
        /// <summary>
        /// Finds the billing cycle that contains now. The first expiry is one period after
        /// purchaseDateTime, periods are then added until the expiry is not before now, and the
        /// start is one period back. For example, a three-month plan bought on the 15th of month 1
        /// with now in month 8 steps to the 15th of months 4, 7 and 10. The start is then the 15th
        /// of month 7.
        /// </summary>
        public void CalculateCurrentPeriod(DateTime purchaseDateTime)
        {
            DateTime now, lastExpiryDateTime, dt;

            switch (InAppBilling.GetPeriod(Purchase))
            {
                // An unrecognised period is treated as one month.
                default:
                    dt = purchaseDateTime.AddMonths(1);
                    break;
                case SubscriptionPeriod.OneMonth:
                    dt = purchaseDateTime.AddMonths(1);
                    break;
                case SubscriptionPeriod.ThreeMonths:
                    dt = purchaseDateTime.AddMonths(3);
                    break;
                case SubscriptionPeriod.SixMonths:
                    dt = purchaseDateTime.AddMonths(6);
                    break;
                case SubscriptionPeriod.TwelveMonths:
                    dt = purchaseDateTime.AddYears(1);
                    break;

            }

            now = DateTime.Now;
            // If the first expiry already lies in the future, the loop is skipped and the start
            // lands one period before it.
            lastExpiryDateTime = dt;

            // calculate next billing cycle
            while (lastExpiryDateTime < now)
            {
                // The period is looked up again on every step, always for the same Purchase.
                switch (InAppBilling.GetPeriod(Purchase))
                {
                    default:
                        dt = lastExpiryDateTime.AddMonths(1);
                        break;
                    case SubscriptionPeriod.OneMonth:
                        dt = lastExpiryDateTime.AddMonths(1);
                        break;
                    case SubscriptionPeriod.ThreeMonths:
                        dt = lastExpiryDateTime.AddMonths(3);
                        break;
                    case SubscriptionPeriod.SixMonths:
                        dt = lastExpiryDateTime.AddMonths(6);
                        break;
                    case SubscriptionPeriod.TwelveMonths:
                        dt = lastExpiryDateTime.AddYears(1);
                        break;
                }
                lastExpiryDateTime = dt;
            }


            switch (InAppBilling.GetPeriod(Purchase))
            {
                default:
                    // AddMonths clamps to a month's last day, so a purchase on the 31st plus one
                    // month may give the 28th or 30th. Stepping back from there keeps the shorter
                    // day.
                    dt = lastExpiryDateTime.AddMonths(-1);
                    break;
                case SubscriptionPeriod.OneMonth:
                    dt = lastExpiryDateTime.AddMonths(-1);
                    break;
                case SubscriptionPeriod.ThreeMonths:
                    dt = lastExpiryDateTime.AddMonths(-3);
                    break;
                case SubscriptionPeriod.SixMonths:
                    dt = lastExpiryDateTime.AddMonths(-6);
                    break;
                case SubscriptionPeriod.TwelveMonths:
                    dt = lastExpiryDateTime.AddYears(-1);
                    break;

            }

            CurrentPeriodStartDateTime = dt;
            CurrentPeriodExpiresDateTime = lastExpiryDateTime;

        }
        /// <summary>
        /// Each check is independent, so one call can raise several notifications. The
        /// acknowledgement and pending reminders are raised only when Device.RuntimePlatform is
        /// Android.
        /// </summary>
        public void ScheduleReminders(MessageEventArgs messageArgs = null)
        {
            if (Device.RuntimePlatform == "Android")
            {
                if (RequiresAcknowlegdementFailedReminder)
                {
                    ScheduleAcknowledgementFailedReminder();
                }

                if (RequiresPurchasePendingReminder)
                {
                    SchedulePurchasePendingReminder();
                }
            }

            if (RequiresTeamsWillAutoActivateReminder)
            {
                ScheduleTeamsWillAutoActivateReminder();
            }

            if (RequiresTeamLeaderShouldActivateMessage)
            {
                // The team-leader message is skipped when the caller's message args report that
                // teams already auto-activated. With no args it is shown.
                if (messageArgs == null || !messageArgs.IsTeamLeaderHasAutoActivatedMessage)
                {
                    ScheduleTeamLeaderShouldActivateReminder();
                }
            }

            if (RequiresSubscriptionExpiredReminder)
            {
                ScheduleSubscriptionExpiredReminder();
            }

            if (PurchaseJustCompleted)
            {
                ScheduleUpgradeCompleteNotification();
                // A new purchase also clears the acknowledge-required device flag when
                // DeviceSettings exists.
                if (Global.DeviceSettings != null)
                {
                    Global.DeviceSettings.SetAcknowledgeRequired(false);
                }
            }
        }

        /// <summary>
        /// Every Schedule method follows this pattern. It fetches the shared
        /// ILocalNotificationManager from DependencyService and does nothing if no platform
        /// registered one. Otherwise it schedules a show-now item stamped now, with a notify time a
        /// few seconds later (six here), tagged with Global.CurrentUserId.
        /// </summary>
        public static void ScheduleAcknowledgementFailedReminder()
        {
            ILocalNotificationManager manager = DependencyService.Get<ILocalNotificationManager>(DependencyFetchTarget.GlobalInstance); ;
            if (manager != null)
            {
                UserReminderItem item = new UserReminderItem();
                DateTime rTimeNow = DateTime.Now;
                DateTime rTimeNotify = rTimeNow.AddSeconds(6);
                item.ReminderDateTime = rTimeNow;
                item.ReminderNotifyDateTime = rTimeNotify;
                item.ReminderShowNow = true;
                item.ReminderType = UserReminderType.Unknown;
                item.ReminderTitle = "Confirm payment with store";
                item.ReminderBody = "Please confirm purchase directly with store";
                item.UserId = Global.CurrentUserId;
                manager.ScheduleReminder(item);
            }
        }

        public static void ScheduleUpgradeCompleteNotification()
        {

            // Unlike the other schedulers, this one also needs a current user.
            if (Global.CurrentUser != null)
            {
                ILocalNotificationManager manager = DependencyService.Get<ILocalNotificationManager>(DependencyFetchTarget.GlobalInstance); ;
                if (manager != null)
                {
                    UserReminderItem item = new UserReminderItem();
                    DateTime rTimeNow = DateTime.Now;
                    DateTime rTimeNotify = rTimeNow.AddSeconds(2);
                    item.ReminderDateTime = rTimeNow;
                    item.ReminderNotifyDateTime = rTimeNotify;
                    item.ReminderShowNow = true;
                    item.ReminderType = UserReminderType.Unknown;
                    item.ReminderTitle = "Upgrade completed";
                    item.ReminderBody = "Congratulations! Your premium upgrade is ready";
                    item.UserId = Global.CurrentUserId;
                    manager.ScheduleReminder(item);
                }
            }
        }

        public static void SchedulePurchasePendingReminder()
        {
            ILocalNotificationManager manager = DependencyService.Get<ILocalNotificationManager>(DependencyFetchTarget.GlobalInstance); ;
            if (manager != null)
            {
                UserReminderItem item = new UserReminderItem();
                DateTime rTimeNow = DateTime.Now;
                // Uses six seconds, like the acknowledgement reminder. The remaining messages use
                // two.
                DateTime rTimeNotify = rTimeNow.AddSeconds(6);
                item.ReminderDateTime = rTimeNow;
                item.ReminderNotifyDateTime = rTimeNotify;
                item.ReminderShowNow = true;
                item.ReminderType = UserReminderType.Unknown;
                item.ReminderTitle = "Confirm payment with store";
                item.ReminderBody = "Premium features locked until payment confirmed";
                item.UserId = Global.CurrentUserId;
                manager.ScheduleReminder(item);
            }
        }

        public static void ScheduleSubscriptionExpiredReminder()
        {
            ILocalNotificationManager manager = DependencyService.Get<ILocalNotificationManager>(DependencyFetchTarget.GlobalInstance); ;
            if (manager != null)
            {
                UserReminderItem item = new UserReminderItem();
                DateTime rTimeNow = DateTime.Now;
                DateTime rTimeNotify = rTimeNow.AddSeconds(2);
                item.ReminderDateTime = rTimeNow;
                item.ReminderNotifyDateTime = rTimeNotify;
                item.ReminderShowNow = true;
                item.ReminderType = UserReminderType.Unknown;
                item.ReminderTitle = "Subscription expired";
                item.ReminderBody = "Team members will revert to free version";
                item.UserId = Global.CurrentUserId;
                manager.ScheduleReminder(item);
            }
        }

        public static void ScheduleTeamLeaderShouldActivateReminder()
        {
            ILocalNotificationManager manager = DependencyService.Get<ILocalNotificationManager>(DependencyFetchTarget.GlobalInstance); ;
            if (manager != null)
            {
                UserReminderItem item = new UserReminderItem();
                DateTime rTimeNow = DateTime.Now;
                DateTime rTimeNotify = rTimeNow.AddSeconds(2);
                item.ReminderDateTime = rTimeNow;
                item.ReminderNotifyDateTime = rTimeNotify;
                item.ReminderShowNow = true;
                item.ReminderType = UserReminderType.Unknown;
                item.ReminderTitle = "Team leader activation required";
                item.ReminderBody = "One or more teams require team leader activation";
                item.UserId = Global.CurrentUserId;
                manager.ScheduleReminder(item);
            }
        }

        public static void ScheduleTeamsWillAutoActivateReminder()
        {
            ILocalNotificationManager manager = DependencyService.Get<ILocalNotificationManager>(DependencyFetchTarget.GlobalInstance); ;
            if (manager != null)
            {
                UserReminderItem item = new UserReminderItem();
                DateTime rTimeNow = DateTime.Now;
                DateTime rTimeNotify = rTimeNow.AddSeconds(2);
                item.ReminderDateTime = rTimeNow;
                item.ReminderNotifyDateTime = rTimeNotify;
                item.ReminderShowNow = true;
                item.ReminderType = UserReminderType.Unknown;
                item.ReminderTitle = "Team activation";
                item.ReminderBody = "All teams have been activated for the current period";
                item.UserId = Global.CurrentUserId;
                // Any result of ScheduleReminder is ignored, so ScheduleReminders cannot tell
                // whether a message was scheduled.
                manager.ScheduleReminder(item);
            }
        }
        #endregion
    }
}
