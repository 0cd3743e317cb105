/*
 * Models a team in two layers. TeamItemBase holds the fields Json.NET serializes, and TeamItem
 * adds [JsonIgnore] display state such as member count, membership status, image data and derived
 * status text. Member rows arrive in the Members collection, and CalculateTotals copies their
 * count into MemberCount. The subscription dates are stored as DateTimeOffset and exposed through
 * DateTime wrappers whose setters raise notifications. The computed texts and colour have no
 * setters, so RefreshUI is what pushes them to bound views.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using System.Reflection;
using TimesheetExpress.Extensions;
using Xamarin.Forms;

namespace TimesheetExpress.Models
{
    /// <summary>
    /// Every property here is a plain auto-property without [JsonIgnore], so each one is part of
    /// the serialized shape. None of them raises change notification.
    /// </summary>
    public class TeamItemBase : TimesheetExpressData
    {
        public string TeamDescription
        {
            get;
            set;
        }
        public string TeamEmail
        {
            get;
            set;
        }
        public string TeamImageId
        {
            get;
            set;
        }
        public string TeamMobile
        {
            get;
            set;
        }
        public string TeamName
        {
            get;
            set;
        }
        public string TeamPassword
        {
            get;
            set;
        }
        public string TeamSubscriptionData
        {
            get;
            set;
        }
        public DateTimeOffset TeamSubscriptionExpires
        {
            get;
            set;
        }
        public bool TeamSubscriptionIsActive
        {
            get;
            set;
        }
        public int TeamSubscriptionLicenseCount
        {
            get;
            set;
        }
        public int TeamSubscriptionLicensesRemaining
        {
            get;
            set;
        }
        public int TeamSubscriptionLicensesUsed
        {
            get;
            set;
        }
        public string TeamSubscriptionProductDescription
        {
            get;
            set;
        }
        public string TeamSubscriptionProductId
        {
            get;
            set;
        }
        public DateTimeOffset TeamSubscriptionStartDate
        {
            get;
            set;
        }
        public int TeamSubscriptionType
        {
            get;
            set;
        }

    }

    public class TeamItem : TeamItemBase
    {
        /// <summary>
        /// Stays 0 until CalculateTotals or a caller sets it. Because it is not serialized, a
        /// freshly deserialized team starts at 0.
        /// </summary>
        [JsonIgnore]
        public int MemberCount
        {
            get;
            set;
        }

        [JsonIgnore]
        public string MemberCountDescription
        {
            get
            {
                // A count of 1 gives "1 Member". Any other value, including 0, gives the count
                // followed by "Members", so 0 yields "0 Members".
                try
                {
                    if (MemberCount == 1)
                    {
                        return "1 Member";
                    }

                    return MemberCount.ToString() + " Members";
                }
                catch (Exception)
                {

                }

                return "No Members";
            }
        }

        [JsonIgnore]
        public int UserMembershipStatus
        {
            get;
            set;
        }

        [JsonIgnore]
        public string UserMembershipStatusDescription
        {
            get;
            set;
        }

        [JsonIgnore]
        public string UserMembershipStatusDescriptionColor
        {
            get;
            set;
        }

        /// <summary>
        /// This is a public field, not a property, so the reflection loop in RefreshUI does not
        /// raise a notification for it. It may be null, which CalculateTotals checks for.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<TeamMemberItem> Members;

        [JsonIgnore]
        public string TeamImage
        {
            get;
            set;
        }

        /// <summary>
        /// TeamImageAssigned and TeamImageEmpty are exact opposites over TeamImage, giving a pair
        /// of bindable flags. Both treat null and the empty string alike.
        /// </summary>
        [JsonIgnore]
        public bool TeamImageAssigned
        {
            get
            {
                return (!string.IsNullOrEmpty(TeamImage));
            }
        }

        [JsonIgnore]
        public bool TeamImageEmpty
        {
            get
            {
                return string.IsNullOrEmpty(TeamImage);
            }
        }

        [JsonIgnore]
        public string TeamCountDescription
        {
            get
            {
                if (MemberCount == 1)
                {
                    return MemberCount.ToString() + " Member";
                }

                return MemberCount.ToString() + " Members";
            }
        }

        [JsonIgnore]
        public string TeamStatusDescription
        {
            get
            {
                // A team counts as expired when the active flag is false or the current local time
                // is past the expiry; either condition alone is enough. The expiry used is the
                // DateTimeOffset's clock value with its offset dropped, formatted by
                // ToHumanDateTimeShort.
                if ((!TeamSubscriptionIsActive) || (DateTime.Now.CompareTo(this.TeamSubscriptionExpiresDateTime) > 0))
                {
                    return "Expired " + TeamSubscriptionExpiresDateTime.ToHumanDateTimeShort();
                }

                return "Active until " + TeamSubscriptionExpiresDateTime.ToHumanDateTimeShort();
            }
        }

        [JsonIgnore]
        public Xamarin.Forms.Color TeamStatusDescriptionColor
        {
            get
            {
                // Uses the same test as TeamStatusDescription, so the colour is green exactly when
                // the text reads "Active until". Expired teams use the shared list text colour.
                if ((!TeamSubscriptionIsActive) || (DateTime.Now.CompareTo(this.TeamSubscriptionExpiresDateTime) > 0))
                {
                    return Helpers.Colors.ListItemTextColor;
                }

                return Xamarin.Forms.Color.Green;
            }
        }

        /// <summary>
        /// The getter returns DateTimeOffset.DateTime, which is the clock time without the offset.
        /// The setter relies on the implicit DateTime-to-DateTimeOffset conversion. It then calls
        /// NotifyPropertyChanged, and CallerMemberName supplies this wrapper's name rather than the
        /// base property's name.
        /// </summary>
        [JsonIgnore]
        public DateTime TeamSubscriptionExpiresDateTime
        {
            get
            {
                return TeamSubscriptionExpires.DateTime;
            }

            set
            {
                TeamSubscriptionExpires = value;
                NotifyPropertyChanged();
            }
        }

        [JsonIgnore]
        public DateTime TeamSubscriptionStartDateTime
        {
            get
            {
                return TeamSubscriptionStartDate.DateTime;
            }

            set
            {
                TeamSubscriptionStartDate = value;
                NotifyPropertyChanged();
            }
        }

        public void CalculateTotals()
        {
            // Leaves MemberCount unchanged when Members is null. With three members, MemberCount
            // becomes 3 and MemberCountDescription reads "3 Members".
            if (Members != null)
            {
                MemberCount = Members.Count;
            }
        }

        /// <summary>
        /// Overwrites this team's serialized fields, plus the inherited Id, IsModified and UserId,
        /// with the source's values and returns true. A null source returns false and changes
        /// nothing. The [JsonIgnore] display state is not copied: Members, MemberCount, TeamImage
        /// and the membership status fields keep their old values.
        /// </summary>
        public bool CopyProperties(TeamItem sourceTeam)
        {
            if (sourceTeam != null)
            {
                //Id
                Id = sourceTeam.Id;

                //TeamDescription
                TeamDescription = sourceTeam.TeamDescription;

                //TeamEmail
                TeamEmail = sourceTeam.TeamEmail;

                //TeamImageId
                TeamImageId = sourceTeam.TeamImageId;

                //TeamMobile
                TeamMobile = sourceTeam.TeamMobile;

                //TeamName
                TeamName = sourceTeam.TeamName;

                //TeamPassword
                TeamPassword = sourceTeam.TeamPassword;

                //TeamSubscriptionData
                TeamSubscriptionData = sourceTeam.TeamSubscriptionData;

                //TeamSubscriptionExpires
                TeamSubscriptionExpires = sourceTeam.TeamSubscriptionExpires;

                //TeamSubscriptionIsActive
                TeamSubscriptionIsActive = sourceTeam.TeamSubscriptionIsActive;

                //TeamSubscriptionLicenseCount
                TeamSubscriptionLicenseCount = sourceTeam.TeamSubscriptionLicenseCount;

                //TeamSubscriptionLicensesRemaining
                TeamSubscriptionLicensesRemaining = sourceTeam.TeamSubscriptionLicensesRemaining;

                //TeamSubscriptionLicensesUsed
                TeamSubscriptionLicensesUsed = sourceTeam.TeamSubscriptionLicensesUsed;

                //TeamSubscriptionProductDescription
                TeamSubscriptionProductDescription = sourceTeam.TeamSubscriptionProductDescription;

                //TeamSubscriptionProductId
                TeamSubscriptionProductId = sourceTeam.TeamSubscriptionProductId;

                //TeamSubscriptionStartDate
                TeamSubscriptionStartDateTime = sourceTeam.TeamSubscriptionStartDateTime;

                //TeamSubscriptionType
                TeamSubscriptionType = sourceTeam.TeamSubscriptionType;

                //IsModified
                IsModified = sourceTeam.IsModified;

                //UserId
                UserId = sourceTeam.UserId;

                return true;

            }

            return false;
        }

        public override void RefreshUI()
        {
            // Reflects over every public property of the runtime type, including the computed ones
            // and those from the base classes. It raises one change notification per property
            // name, so bound views re-read every value.
            foreach (PropertyInfo propertyInfo in this.GetType().GetProperties())
            {
                NotifyPropertyChanged(propertyInfo.Name);
            }
        }

        public override System.Collections.IEnumerable GetErrors(string propertyName)
        {
            // Each call resets Errors and HasErrors before answering, so no earlier result
            // persists. A null property name returns null; any other name returns the fresh empty
            // list.
            Errors = new List<string>();
            HasErrors = false;

            if (propertyName == null)
            {
                return null;
            }

            return Errors;
        }

        public override void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
        {
            // Forwards to the base while keeping CallerMemberName. A setter that calls this with
            // no argument therefore passes its own property name.
            base.NotifyPropertyChanged(propertyName);
        }
    }
}
