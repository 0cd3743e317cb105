/*
 * Models one user's place in a team. TeamMemberItemBase carries the serialized member, leadership
 * and subscription fields, and TeamMemberItem layers [JsonIgnore] display values on top. Status
 * text and colour are derived from the integer MemberStatus together with TeamLeaderId and
 * MemberId. The pending, submitted and approved counts are set from outside and turned into
 * summary strings and colours. The derived properties raise no notifications of their own, so
 * RefreshUI pushes every value to bound views after the status or the counts change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Newtonsoft.Json;
using Xamarin.Forms;
using TimesheetExpress.Helpers;

namespace TimesheetExpress.Models
{
    public class TeamMemberItemBase:TimesheetExpressData
    {
        public bool CanSendPush
        {
            get;
            set;
        }
        public string MemberEmail
        {
            get;
            set;
        }
        public string MemberId
        {
            get;
            set;
        }
        public string MemberImageId
        {
            get;
            set;
        }
        public bool MemberIsApprover
        {
            get;
            set;
        }
        public bool MemberIsLeader
        {
            get;
            set;
        }
        public string MemberName
        {
            get;
            set;
        }
        public int MemberStatus
        {
            get;
            set;
        }
        public string TeamId
        {
            get;
            set;
        }
        public string TeamLeaderId
        {
            get;
            set;
        }
        public string TeamName
        {
            get;
            set;
        }
        /// <summary>
        /// These subscription fields repeat those on TeamItemBase, except that there is no
        /// TeamSubscriptionLicensesUsed here.
        /// </summary>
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

    public class TeamMemberItem : TeamMemberItemBase
    {
        /// <summary>
        /// Both UI values fall back to fixed placeholder text when the stored value is null or
        /// empty, so a row never shows a blank email or name.
        /// </summary>
        [JsonIgnore]
        public string MemberEmailUI
        {
            get
            {
                if (string.IsNullOrEmpty(MemberEmail))
                {
                    return "freeuser@mail.example";
                }

                return MemberEmail;
            }
        }

        [JsonIgnore]
        public string MemberNameUI
        {
            get
            {
                if (string.IsNullOrEmpty(MemberName))
                {
                    return "Free User";
                }

                return MemberName;
            }
        }

        /// <summary>
        /// These image fields are [JsonIgnore], unlike TeamItemBase.TeamImageId. They are not
        /// serialized with the member and stay null unless a caller sets them.
        /// </summary>
        [JsonIgnore]
        public string TeamImageId
        {
            get;
            set;
        }

        [JsonIgnore]
        public string TeamImage
        {
            get;
            set;
        }

        [JsonIgnore]
        public string TeamMemberImage
        {
            get;
            set;
        }

        [JsonIgnore]
        public string TeamMemberStatusDescription
        {
            get
            {
                // Invited reads "Leader" when there is no leader id and "Invited" otherwise.
                // Member reads "Leader" when MemberId equals TeamLeaderId, where two nulls also
                // compare equal, and "Member" otherwise. Declined reads "Declined", and any other
                // number falls through to "Invited".
                switch (MemberStatus)
                {
                    case (int)Models.MemberStatus.Invited:
                        if (string.IsNullOrEmpty(TeamLeaderId))
                        {
                            return "Leader";
                        }
                        else
                        {
                            return "Invited";
                        }
                    case (int)Models.MemberStatus.Member:
                        if (this.MemberId == this.TeamLeaderId)
                        {
                            return "Leader";
                        }

                        return "Member";
                    case (int)Models.MemberStatus.Declined:
                        return "Declined";
                }

                return "Invited";
            }
        }

        [JsonIgnore]
        public string TeamMemberStatusDescriptionColor
        {
            get
            {
                // Returns colour names as strings, not Color values. Invited with no leader id
                // gives "Green", Invited with a leader id gives "Tomato", Member gives "Green",
                // Declined gives "Tomato", and any other number gives "Green".
                switch (MemberStatus)
                {
                    case (int)Models.MemberStatus.Invited:
                        if (string.IsNullOrEmpty(TeamLeaderId))
                        {
                            return "Green";
                        }
                        else
                        {
                            return "Tomato";
                        }
                    case (int)Models.MemberStatus.Member:
                        return "Green";
                    case (int)Models.MemberStatus.Declined:
                        return "Tomato";

                }
                return "Green";
            }
        }

        /// <summary>
        /// The three summary counts are plain settable values with no notification. They feed every
        /// summary text and colour below.
        /// </summary>
        [JsonIgnore]
        public int TeamMemberStatusSummaryApprovedCount
        {
            get;
            set;
        }

        [JsonIgnore]
        public int TeamMemberStatusSummaryPendingCount
        {
            get;
            set;
        }
        [JsonIgnore]
        public int TeamMemberStatusSummarySubmittedCount
        {
            get;
            set;
        }

        [JsonIgnore]
        public string TeamMemberStatusSummaryDescription
        {
            get
            {
                // Joins the three counts with two spaces between parts. For example, pending 2,
                // submitted 1 and approved 0 gives "Pending 2  Submitted 1  Approved 0".
                return "Pending " + TeamMemberStatusSummaryPendingCount.ToString() +
                    "  Submitted " + TeamMemberStatusSummarySubmittedCount.ToString() +
                    "  Approved " + TeamMemberStatusSummaryApprovedCount.ToString();
            }
        }

        [JsonIgnore]
        public Color TeamMemberStatusSummaryPendingColor
        {
            get
            {
                // A count of zero or less uses the ordinary list text colour, so only non-empty
                // buckets stand out. The submitted and approved colours follow the same rule.
                if (TeamMemberStatusSummaryPendingCount <= 0)
                {
                    return Colors.ListItemTextColor;
                }

                return Colors.StatusSummaryPendingColor;
            }
        }

        [JsonIgnore]
        public string TeamMemberStatusSummaryPendingDescription
        {
            get
            {
                return "Pending " + TeamMemberStatusSummaryPendingCount.ToString();
            }
        }

        [JsonIgnore]
        public Color TeamMemberStatusSummarySubmittedColor
        {
            get
            {
                if (TeamMemberStatusSummarySubmittedCount <= 0)
                {
                    return Colors.ListItemTextColor;
                }

                return Colors.StatusSummarySubmittedColor;
            }
        }

        [JsonIgnore]
        public string TeamMemberStatusSummarySubmittedDescription
        {
            get
            {
                return "Submitted " + TeamMemberStatusSummarySubmittedCount.ToString(); 
            }
        }

        [JsonIgnore]
        public Color TeamMemberStatusSummaryApprovedColor
        {
            get
            {
                if (TeamMemberStatusSummaryApprovedCount <= 0)
                {
                    return TimesheetExpress.Helpers.Colors.ListItemTextColor;
                }

                return Colors.StatusSummaryApprovedColor;
            }
        }
        [JsonIgnore]
        public string TeamMemberStatusSummaryApprovedDescription
        {
            get 
            {
                return "Approved " + TeamMemberStatusSummaryApprovedCount.ToString();                
            }
        }

        public override void RefreshUI()
        {
            // Raises a notification for every public property of the runtime type, including all
            // the computed texts and colours, which have no setters to raise their own.
            foreach (PropertyInfo propertyInfo in this.GetType().GetProperties())
            {
                NotifyPropertyChanged(propertyInfo.Name);
            }
        }

        public override System.Collections.IEnumerable GetErrors(string propertyName)
        {
            // Clears the error state on each call. A null name returns null; any other name
            // returns an empty list.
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
            // Forwards to the base with CallerMemberName kept, so a call with no argument reports
            // the calling property's name.
            base.NotifyPropertyChanged(propertyName);
        }

    }
}
