/*
 * Holds the app's fixed values in one static class. These are the backend address, the
 * notification hub connection and its registration templates, Android action and channel names,
 * service status messages, store product ids for monthly and yearly plans, and the text shown for
 * free, paid and team plans. Nothing here is computed except the paid and team feature texts,
 * which are joined when the type is initialised. Values declared const are copied into every
 * caller at compile time, so changing one needs a rebuild of those callers. The static fields and
 * properties can be reassigned while the app runs.
 */
using System;

namespace TimesheetExpress
{
    public static class Constants
    {
        /// <summary>
        /// A static field, not const, so code can replace it at run time, and readers see whatever
        /// value it holds when they read it.
        /// </summary>
        public static string ApplicationURL = @"https://app-backend.example";

        /// <summary>
        /// Const, so this text is compiled into every caller; changing it means rebuilding
        /// everything that uses it.
        /// </summary>
        public const string ListenConnectionString = "Endpoint=sb://notification-hub.example/;SharedAccessKeyName=DefaultListenSharedAccessSignature;SharedAccessKey=<shared-access-key>";

        public static string NotificationHubName { get; set; } = @"TimesheetExpressNHProduction";
        /// <summary>
        /// These template bodies use the $(name) syntax of Azure Notification Hubs: at send time
        /// the hub fills messageTitle, messageData, conversationId and messageId from the message's
        /// properties, so a renamed placeholder must be renamed on the sending side too. The Apple
        /// form puts title and body inside an alert with a zero badge, while the FCM form on the
        /// next line sends every value as a data payload.
        /// </summary>
        public static string NotificationTemplateAPNS { get; set; } = @"{""aps"":{""alert"":{""title"":""$(messageTitle)"",""sound"":""default"",""body"":""$(messageData)""},""badge"":0},""data"":{""conversationId"":""$(conversationId)"",""messageId"":""$(messageId)""}}";
        public static string NotificationTemplateFCM { get; set; } = @"{""data"":{""conversationId"":""$(conversationId)"",""messageTitle"":""$(messageTitle)"",""messageData"":""$(messageData)"",""messageId"":""$(messageId)""}}";
        public static string NotificationBroadcast { get; set; } = @"timesheetexpressbroadcast";
        public static string NotificationChannelName { get; set; } = @"TimesheetExpressNotificationChannel";
        public static string NOTIFICATION_CHANNEL_ID = @"TimesheetExpressChannel_01";

        /// <summary>
        /// The action strings are const, so a sender and a receiver compiled from this project
        /// always see identical text.
        /// </summary>
        public const string ACTION_START_SERVICE = "com.xamarin.timesheetexpress.action.ACTION_START_SERVICE";
        public const string ACTION_START_SERVICE_FROM_RESUME = "com.xamarin.timesheetexpress.action.ACTION_START_SERVICE_FROM_RESUME";
        public const string ACTION_START_LIVETRACK = "com.xamarin.timesheetexpress.action.ACTION_START_LIVETRACK";
        public const string ACTION_STOP_LIVETRACK = "com.xamarin.timesheetexpress.action.ACTION_STOP_LIVETRACK";
        public const string ACTION_MAIN_ACTIVITY = "com.xamarin.timesheetexpress.action.MAIN_ACTIVITY";

        public const int SERVICE_FOREGROUND_ID = 10000;

        public const string MESSAGE_START_SERVICE = "Timesheet Express messages activated.";
        public const string MESSAGE_START_LIVETRACK = "Timesheet Express is tracking your location.";
        public const string MESSAGE_STOP_LIVETRACK = "Timesheet Express background service is active.";

        /// <summary>
        /// The one-user monthly id does not follow the numbered pattern of the others, so these ids
        /// cannot be rebuilt by formatting a user count into one template string.
        /// </summary>
        public const string MONTHLY_1_USER_PRODUCT_ID = "timesheetexpress_monthly_base_upgrade_subscription_01";
        public const string MONTHLY_2_USER_PRODUCT_ID = "timesheetexpress_monthly_2_user_subscription";
        public const string MONTHLY_3_USER_PRODUCT_ID = "timesheetexpress_monthly_3_user_subscription";
        public const string MONTHLY_4_USER_PRODUCT_ID = "timesheetexpress_monthly_4_user_subscription";
        public const string MONTHLY_5_USER_PRODUCT_ID = "timesheetexpress_monthly_5_user_subscription";
        public const string MONTHLY_6_USER_PRODUCT_ID = "timesheetexpress_monthly_6_user_subscription";
        public const string MONTHLY_7_USER_PRODUCT_ID = "timesheetexpress_monthly_7_user_subscription";
        public const string MONTHLY_8_USER_PRODUCT_ID = "timesheetexpress_monthly_8_user_subscription";
        public const string MONTHLY_9_USER_PRODUCT_ID = "timesheetexpress_monthly_9_user_subscription";
        public const string MONTHLY_10_USER_PRODUCT_ID = "timesheetexpress_monthly_10_user_subscription";

        /// <summary>
        /// The yearly ids do follow a single pattern from 1 to 10 users, unlike the monthly list
        /// above.
        /// </summary>
        public const string ANNUAL_1_USER_PRODUCT_ID = "timesheetexpress_yearly_1_user_subscription";
        public const string ANNUAL_2_USER_PRODUCT_ID = "timesheetexpress_yearly_2_user_subscription";
        public const string ANNUAL_3_USER_PRODUCT_ID = "timesheetexpress_yearly_3_user_subscription";
        public const string ANNUAL_4_USER_PRODUCT_ID = "timesheetexpress_yearly_4_user_subscription";
        public const string ANNUAL_5_USER_PRODUCT_ID = "timesheetexpress_yearly_5_user_subscription";
        public const string ANNUAL_6_USER_PRODUCT_ID = "timesheetexpress_yearly_6_user_subscription";
        public const string ANNUAL_7_USER_PRODUCT_ID = "timesheetexpress_yearly_7_user_subscription";
        public const string ANNUAL_8_USER_PRODUCT_ID = "timesheetexpress_yearly_8_user_subscription";
        public const string ANNUAL_9_USER_PRODUCT_ID = "timesheetexpress_yearly_9_user_subscription";
        public const string ANNUAL_10_USER_PRODUCT_ID = "timesheetexpress_yearly_10_user_subscription";

        /// <summary>
        /// The display texts are static fields rather than const, so they can be replaced at run
        /// time.
        /// </summary>
        public static string INFO_FREE_PRODUCT_TEXT = "FREE";
        public static string INFO_FREE_COMMENT_TEXT = "STANDARD FEATURES";
        public static string INFO_FREE_FEATURE_TEXT = "Includes activity timer, timesheet editor, billable hours, job hours, GPS, route tracking, images, unlimited categories, limited exports, limited reports and more.";
        public static string INFO_FREE_STATUS_TEXT = "FREE VERSION ACTIVE";

        public static string INFO_PAID_PRODUCT_TEXT = "SUBSCRIPTION";
        public static string INFO_PAID_COMMENT_TEXT = "PREMIUM FEATURES";
        /// <summary>
        /// Environment.NewLine is not a compile-time constant, which is why this text cannot be
        /// const; the blank line between the feature list and the cancellation note uses the
        /// running platform's line ending.
        /// </summary>
        public static string INFO_PAID_FEATURE_TEXT = "Includes activity timer, timesheet editor, billable hours, job hours, GPS, route tracking, images, unlimited categories, unlimited exports, unlimited reports, teams, messaging and more." + Environment.NewLine + Environment.NewLine + "Cancelled subscriptions may show as active until the next billing period.";
        public static string INFO_PAID_STATUS_TEXT = "SUBSCRIPTION ACTIVE";

        public static string INFO_TEAM_PRODUCT_TEXT = "TEAM SUBSCRIPTION";
        public static string INFO_TEAM_COMMENT_TEXT = "PREMIUM FEATURES";
        public static string INFO_TEAM_FEATURE_TEXT = "Includes activity timer, timesheet editor, billable hours, job hours, GPS, route tracking, images, unlimited categories, unlimited exports, unlimited reports, teams, messaging and more." + Environment.NewLine + Environment.NewLine + "Cancelled subscriptions may show as active until the next billing period.";
        public static string INFO_TEAM_STATUS_TEXT = "TEAM ACTIVE";
    }
}
