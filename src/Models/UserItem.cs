/*
 * Adds the client-side parts of a user on top of the stored fields. These are not serialized:
 * sign-in checks, password-change inputs, flags for the screen in use, badge and name text for
 * display, and a sentence on the last activity. GetErrors validates profile, sign-up and
 * password-reset input. Which checks run depends on IsAllowValidation and on the IsEditingProfile,
 * IsSigningUp and IsResettingPassword flags, so callers must set those flags before validating.
 * RefreshUI and RefreshUIBadges raise change notifications so bound views re-read computed values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using TimesheetExpress.Helpers;
using TimesheetExpress.Extensions;

namespace TimesheetExpress.Models
{
    public class UserItem : UserItemBase
    {

        [JsonIgnore]
        public bool HasCredentials
        {
            get
            {
                // All three of id, email and password must be non-empty. A user with only an email
                // fails this check.
                return !string.IsNullOrEmpty(Id) && !string.IsNullOrEmpty(UserEmail) && !string.IsNullOrEmpty(UserPassword);
            }
        }

        [JsonIgnore]
        public bool IsEditingProfile { get; set; }

        /// <summary>
        /// Public fields, not properties, so RefreshUI's property scan never raises change
        /// notifications for them.
        /// </summary>
        [JsonIgnore]
        public bool IsPasswordMismatch = false;

        [JsonIgnore]
        public bool IsSolo;

        [JsonIgnore]
        public bool IsResettingPassword { get; set; }

        [JsonIgnore]
        public bool IsSigningUp { get; set; }

        [JsonIgnore]
        public string UserImage { get; set; }


        [JsonIgnore]
        public string UserPasswordTempResetToken { get; set; }

        /// <summary>
        /// Wraps the stored expiry. The setter notifies under this wrapper's name only, not under
        /// UserSubscriptionExpires.
        /// </summary>
        [JsonIgnore]
        public DateTime UserSubscriptionExpiresDateTime { get { return UserSubscriptionExpires.DateTime; } set { UserSubscriptionExpires = value; NotifyPropertyChanged("UserSubscriptionExpiresDateTime");} }

        [JsonIgnore]
        public DateTime UserSubscriptionStartDateTime { get { return UserSubscriptionStartDate.DateTime; } set { UserSubscriptionStartDate = value; NotifyPropertyChanged("UserSubscriptionStartDateTime"); } }

        [DataTypeAttribute(DataType.Password)]
        [JsonIgnore]
        public string ConfirmNewPassword { get; set; }

        [DataTypeAttribute(DataType.Password)]
        [JsonIgnore]
        public string CurrentPassword { get; set; }

        /// <summary>
        /// True only when both email and password are empty. It is not the inverse of
        /// HasCredentials: a user with an email but no password counts as neither.
        /// </summary>
        [JsonIgnore]
        public bool IsFreeUser { get { return string.IsNullOrEmpty(UserEmail) && string.IsNullOrEmpty(UserPassword); } }

        [DataTypeAttribute(DataType.Password)]
        [JsonIgnore]
        public string NewPassword { get; set; }

        // ui indications 
        [JsonIgnore]
        public string UserBadgeCountMessagesUI
        {
            get
            {
                // Zero gives an empty string so the badge shows nothing. Counts below 10 are
                // padded, so 3 becomes " 3 ". Larger counts show as is, so 12 becomes "12".
                if (this.UserBadgeCountMessages == 0)
                {
                    return "";
                }

                if (this.UserBadgeCountMessages < 10)
                {
                    return $" {this.UserBadgeCountMessages} ";
                }
                else
                {
                    return this.UserBadgeCountMessages.ToString();
                }
            }
        }

        [JsonIgnore]
        public string UserBadgeCountSettingsUI
        {
            get
            {
                // The settings badge shows the settings and teams counts added together. For
                // example, 4 settings plus 7 teams gives "11".
                int userBadgeCount = this.UserBadgeCountSettings + this.UserBadgeCountTeams;

                if (userBadgeCount == 0)
                {
                    return "";
                }

                if (userBadgeCount < 10)
                {
                    return $" {userBadgeCount} ";
                }
                else
                {
                    return userBadgeCount.ToString();
                }
            }
        }

        [JsonIgnore]
        public string UserBadgeCountTeamsUI
        {
            get
            {
                if (this.UserBadgeCountTeams == 0)
                {
                    return "";
                }

                if (this.UserBadgeCountTeams < 10)
                {
                    return $" {this.UserBadgeCountTeams} ";
                }
                else
                {
                    return this.UserBadgeCountTeams.ToString();
                }
            }
        }

        [JsonIgnore]
        public string UserNameUI
        {
            get
            {
                // Falls back to the text "Free User" when no display name is set.
                if (string.IsNullOrEmpty(UserName))
                {
                    { return "Free User"; }
                }
                else
                {
                    { return UserName; }
                }
            }
        }

        [JsonIgnore]
        public int UserStartDayOfWeek { get; set; }

        [JsonIgnore]
        public string UserStartStopPinDescription
        {
            get
            {
                try
                {
                    TimeSpan timeSpan;
                    string _result;

                    if (this.LastActivityStatus == (int)ActiveStatus.Started)
                    { 
                        // Elapsed time runs from the last start while started, otherwise from the
                        // last stop. A MinValue timestamp marks an unset time and gives a zero
                        // span, which reads as "< 1 min ago". DateTime.Now is converted to a
                        // local-offset DateTimeOffset before the subtraction, so the two instants
                        // are compared correctly.
                        _result = "Started "; timeSpan = this.LastActivityStartDateTimeUTC == DateTimeOffset.MinValue ? default(TimeSpan) : DateTime.Now - this.LastActivityStartDateTimeUTC; ;
                    }
                    else
                    {
                        _result = "Stopped "; timeSpan = this.LastActivityStopDateTimeUTC == DateTimeOffset.MinValue ? default(TimeSpan) : DateTime.Now - this.LastActivityStopDateTimeUTC; ;
                    }

                    int duration_Days = timeSpan.Days;
                    int duration_Hours = timeSpan.Hours;
                    int duration_Minutes = timeSpan.Minutes;

                    // The description is quoted, and a null description gives empty quotes.
                    _result = _result + "\"" + this.LastActivityDescription + "\" " ;

                    // Days appear whenever there is at least one. Hours appear only under two
                    // days. Minutes appear only when days and hours are both zero. Example: 1 day
                    // 3 h 20 m reads "1 day 3 hrs ago", 3 days 5 h reads "3 days ago", and 45 m
                    // reads "45 mins ago".
                    if (duration_Days > 0)
                    {
                        if (duration_Days == 1)
                        {
                            _result += "1 day ";
                        }
                        else
                        {
                            _result = _result + duration_Days.ToString() + " days ";
                        }
                    }

                    if (duration_Days < 2 && duration_Hours > 0)
                    {
                        if (duration_Hours == 1)
                        {
                            _result += "1 hour ";
                        }
                        else
                        { 
                            _result = _result + duration_Hours.ToString() + " hrs ";
                        }
                    }

                    if (duration_Days == 0 && duration_Hours == 0 && duration_Minutes > 0)
                    {
                        if (duration_Minutes == 1)
                        {
                            _result += "1 minute ";
                        }
                        else
                        {
                            _result = _result + duration_Minutes.ToString() + " mins ";
                        }
                    }

                    if (duration_Days == 0 && duration_Hours == 0 && duration_Minutes == 0)
                    {
                        _result +=  "< 1 min ago";
                    }
                    else
                    {
                        _result += "ago";
                    }

                    return _result;
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Rebuilds the error list on each call. It returns the list only when there is an error,
        /// otherwise null. When IsAllowValidation is off it returns null for every property.
        /// </summary>
        public override IEnumerable GetErrors(string propertyName)
        {
            Errors = new List<string>();
            HasErrors = false;

            if (IsAllowValidation)
            {
                if (propertyName == null) return null;

                if (propertyName == "UserName" && string.IsNullOrEmpty(UserName))
                {
                    Errors.Add("Display name cannot be blank");
                    HasErrors = true;
                }

                if (propertyName == "UserLastName" && string.IsNullOrEmpty(this.UserLastName))
                {
                    Errors.Add("Last name cannot be blank");
                    HasErrors = true;
                }

                if (propertyName == "UserFirstName" && string.IsNullOrEmpty(this.UserFirstName))
                {
                    Errors.Add("First name cannot be blank");
                    HasErrors = true;
                }

                if (propertyName == "UserEmail")
                {
                    if (string.IsNullOrEmpty(UserEmail))
                    {
                        Errors.Add("Email cannot be blank");
                        HasErrors = true;
                    }
                    else
                    {
                        // Non-empty emails are checked by Utils.IsValidEmail, so "blank" and
                        // "invalid" are reported as separate messages.
                        if (!Utils.IsValidEmail(UserEmail))
                        {
                            Errors.Add("Email address is invalid");
                            HasErrors = true;
                        }
                    }
                }

                #region Account New Password Logic
                if (IsEditingProfile)
                {
                    // The current-password check runs only while editing the profile and only once
                    // both new-password fields are filled.
                    if (propertyName == "CurrentPassword" && (!string.IsNullOrEmpty(NewPassword) && !string.IsNullOrEmpty(ConfirmNewPassword)))
                    {
                        // A user with no stored password is never asked for a current one.
                        if (string.IsNullOrEmpty(CurrentPassword) && !string.IsNullOrEmpty(UserPassword))
                        {
                            Errors.Add("Enter current password");
                            HasErrors = true;
                        }
                        else if (!string.IsNullOrEmpty(UserPassword))
                        {
                            // The stored password is compared as the SHA-512 hash of the entered
                            // current password and must match it exactly.
                            string _existingUserPassword = Crypto.HashSHA512(CurrentPassword);
                            if (_existingUserPassword.CompareTo(UserPassword) != 0)
                            {
                                Errors.Add("Enter current password");
                                HasErrors = true;
                            }
                        }
                    }
                }

                if (propertyName == "NewPassword" || propertyName == "ConfirmNewPassword")
                {
                    // Operator precedence groups this as (signing up or resetting) and the
                    // validated field is empty, OR editing the profile with a subscription type of
                    // 1 or more while both the stored and new passwords are empty.
                    if ((this.IsSigningUp || this.IsResettingPassword) && (propertyName == "NewPassword" && string.IsNullOrEmpty(NewPassword) || propertyName == "ConfirmNewPassword" && string.IsNullOrEmpty(ConfirmNewPassword))
                        || this.IsEditingProfile && this.UserSubscriptionType >= 1 && string.IsNullOrEmpty(this.UserPassword) && string.IsNullOrEmpty(this.NewPassword))
                    {
                        Errors.Add("Password cannot be blank");
                        HasErrors = true;
                    }
                    else if (!string.IsNullOrEmpty(NewPassword) && !string.IsNullOrEmpty(ConfirmNewPassword) && !NewPassword.Equals(ConfirmNewPassword))
                    {
                        Errors.Add("Passwords must match");
                        HasErrors = true;
                    }
                    else if (!string.IsNullOrEmpty(NewPassword) && NewPassword.Length < 8)
                    {
                        Errors.Add("Password must contain at least 8 characters");
                        HasErrors = true;
                    }
                }
                #endregion

            }
            return HasErrors ? this.Errors : null;
        }


        public override void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            base.NotifyPropertyChanged(propertyName);
        }

        public override void RefreshUI()
        {
    
            // Uses reflection over this type's public properties, inherited ones included, and
            // raises a change for each name. Fields are skipped.
            foreach (var _property in this.GetType().GetProperties())
            {
                NotifyPropertyChanged(_property.Name);
            }
        }

        /// <summary>
        /// Re-raises only the three computed badge strings, for use after the badge counts change.
        /// </summary>
        public void RefreshUIBadges()
        {
            NotifyPropertyChanged("UserBadgeCountMessagesUI");
            NotifyPropertyChanged("UserBadgeCountSettingsUI");
            NotifyPropertyChanged("UserBadgeCountTeamsUI");
        }
    }
}
