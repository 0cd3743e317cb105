/*
 * Stored user record: location, last activity, team, notification badge counts, profile, password
 * and reset-token data, and subscription details. UserItem builds its validation, badges and
 * activity text on these values, and the billing extensions write the subscription fields.
 */
using System;

namespace TimesheetExpress.Models
{
    public class UserItemBase : TimesheetExpressData
    {

        public string GPSAddress { get; set; }
        public string GPSAdminArea { get; set; }
        public double GPSLatitude { get; set; }
        public string GPSLocality { get; set; }
        public double GPSLongitude { get; set; }
        public string GPSPostalCode { get; set; }
        public string GPSSubThoroughFare { get; set; }
        public string GPSThoroughFare { get; set; }
        public string LastActivityDescription { get; set; }
        /// <summary>
        /// A value of DateTimeOffset.MinValue marks no recorded start. UserItem shows it as zero
        /// elapsed time, and the same applies to the stop time.
        /// </summary>
        public DateTimeOffset LastActivityStartDateTimeUTC { get; set; }
        /// <summary>
        /// Holds an ActiveStatus value as an int. Only the Started value changes the wording in
        /// UserItem; any other value reads as "Stopped".
        /// </summary>
        public int LastActivityStatus { get; set; }
        public DateTimeOffset LastActivityStopDateTimeUTC { get; set; }
        public DateTimeOffset LastLoginDateTime { get; set; }
        public string TeamId { get; set; }
        public string TeamName { get; set; }
        /// <summary>
        /// These three counts feed UserItem's badge strings; settings and teams are added together
        /// for one badge.
        /// </summary>
        public int UserBadgeCountMessages { get; set; }
        public int UserBadgeCountSettings { get; set; }
        public int UserBadgeCountTeams { get; set; }
        public string UserEmail { get; set; }
        public string UserFirstName { get; set; }
        public string UserImageId { get; set; }
        public string UserLastName { get; set; }
        public string UserMobile { get; set; }
        public string UserName { get; set; }

        /// <summary>
        /// Holds the SHA-512 hash that UserItem compares against the hash of the entered current
        /// password.
        /// </summary>
        public string UserPassword { get; set; }
        public string UserPasswordResetToken { get; set; }
        public bool UserPasswordResetTokenActive { get; set; }

        public DateTimeOffset UserPasswordResetTokenActivatedDateTime { get; set; }
        public DateTimeOffset UserPasswordResetTokenExpires { get; set; }

        /// <summary>
        /// Comma-separated purchase record written by SetPurchaseData, ending with the purchase
        /// token.
        /// </summary>
        public string UserSubscriptionData { get; set; }
        // user subscription
        public DateTimeOffset UserSubscriptionExpires { get; set; }
        /// <summary>
        /// SetPurchaseData leaves this flag and the licenses-remaining count unchanged.
        /// </summary>
        public bool UserSubscriptionIsActive { get; set; }
        public int UserSubscriptionLicenseCount { get; set; }
        public int UserSubscriptionLicensesRemaining { get; set; }
        public string UserSubscriptionProductDescription { get; set; }
        public string UserSubscriptionProductId { get; set; }
        public DateTimeOffset UserSubscriptionStartDate { get; set; }
        public string UserSubscriptionTeamIds { get; set; }
        public bool UserSubscriptionTeamIsActive { get; set; }
        public string UserSubscriptionTeamLeaderIds { get; set; }
        public string UserSubscriptionTeamMemberIds { get; set; }
        /// <summary>
        /// Holds a UserSubscriptionType value as an int. SetPurchaseData sets it to Paid, and
        /// values of 1 or more make a password required when editing the profile.
        /// </summary>
        public int UserSubscriptionType { get; set; }
    }
}
