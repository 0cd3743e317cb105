/*
 * Fixed pick lists shared by forms and filters: weekdays (Monday first), weeks of a working cycle,
 * weeks in a period, distance units, approval states, the filter day ranges in FilterDayRange
 * order, subscription periods, and the request and response choices offered on a message.
 */
using System.Collections.Generic;

namespace TimesheetExpress.Models
{
    /// <summary>
    /// Every list is created per instance; the getters have no setters, yet the lists themselves
    /// stay mutable, so a caller that adds to one changes it for every view holding this instance.
    /// </summary>
    public class CommonTypes
    {
        /// <summary>
        /// In WeekDays both indexes are set to the same value, 0 for Monday through 6 for Sunday.
        /// </summary>
        public class DayOfWeekItem
        {
            /// <summary>
            /// Index relative to the user's first day of the week (see ToUserDaysOfWeek).
            /// </summary>
            public int DayOfWeekIndex { get; set; }
            /// <summary>
            /// Monday-based index, the same as DayOfWeek.FromMonday().
            /// </summary>
            public int StandardDayOfWeekIndex { get; set; }
            public string DayOfWeekDescription { get; set; }
        }

        public class WeekItem
        {
            /// <summary>
            /// Zero-based: 0 stands for the first week.
            /// </summary>
            public int WeekIndex { get; set; }
            public string WeekDescription { get; set; }
        }

        public class DistanceUnitItem
        {
            /// <summary>
            /// 0 is kilometres and 1 miles, matching each item's position in DistanceUnitList.
            /// </summary>
            public int DistanceUnitIndex { get; set; }
            public string DistanceUnitDescription { get; set; }
        }

        public class ApprovalStatusItem
        {
            /// <summary>
            /// Holds an ApprovalStatus value cast to int; cast it back to get the status.
            /// </summary>
            public int ApprovalStatusIndex { get; set; }
            public string ApprovalStatusDescription { get; set; }
        }

        public class MessageRequestItem
        {
            /// <summary>
            /// One of the ConstRequestType codes.
            /// </summary>
            public int MessageRequestIndex { get; set; }
            public string MessageRequestDescription { get; set; }
        }

        public class MessageResponseItem
        {
            /// <summary>
            /// One of the ConstMessageStatus codes.
            /// </summary>
            public int MessageResponseIndex { get; set; }
            public string MessageResponseDescription { get; set; }
        }

        /// <summary>
        /// Filled by the constructor with seven entries, Monday to Sunday.
        /// </summary>
        public List<DayOfWeekItem> WeekDays { get; } = new List<DayOfWeekItem>();
        /// <summary>
        /// Filled by the constructor: WeekIndex 0 to 3, labelled "Week 1" to "Week 4".
        /// </summary>
        public List<WeekItem> WeekList { get; } = new List<WeekItem>();
        /// <summary>
        /// Filled by the constructor: WeekIndex i means i + 1 weeks, labelled "1 Week" up to "4
        /// Weeks".
        /// </summary>
        public List<WeekItem> WeeksInPeriodList { get; } = new List<WeekItem>();

        public List<DistanceUnitItem> DistanceUnitList { get; } = new List<DistanceUnitItem>
        {
            new DistanceUnitItem { DistanceUnitIndex = 0, DistanceUnitDescription = "Kilometers" },
            new DistanceUnitItem { DistanceUnitIndex = 1, DistanceUnitDescription = "Miles" }
        };

        /// <summary>
        /// Ordered Pending, Submitted, Approved; the stored index comes from the enum value, not
        /// from the position in the list.
        /// </summary>
        public List<ApprovalStatusItem> ApprovalStatusList { get; } = new List<ApprovalStatusItem>
        {
            new ApprovalStatusItem { ApprovalStatusIndex = (int)ApprovalStatus.Pending, ApprovalStatusDescription = "Pending" },
            new ApprovalStatusItem { ApprovalStatusIndex = (int)ApprovalStatus.Submitted, ApprovalStatusDescription = "Submitted" },
            new ApprovalStatusItem { ApprovalStatusIndex = (int)ApprovalStatus.Approved, ApprovalStatusDescription = "Approved" }
        };

        /// <summary>
        /// Segment texts in FilterDayRange order, so a segment's index is FilterVisibleDaysIndex.
        /// </summary>
        public List<string> FilterPeriodList { get; } = new List<string> { "All", "60 Days", "30 Days", "28 Days", "21 Days", "14 Days", "7 Days", "Today" };

        /// <summary>
        /// Segment 0 is monthly and segment 1 annual.
        /// </summary>
        public List<string> SubscriptionPeriodList { get; } = new List<string> { "Monthly", "Annual" };

        /// <summary>
        /// The labels are not the constant names: PLEASE_UPDATE shows as "Task" and REMINDER as
        /// "Archive", while NORMAL is the "No Action" choice.
        /// </summary>
        public List<MessageRequestItem> MessageRequestList { get; } = new List<MessageRequestItem>
        {
            new MessageRequestItem { MessageRequestIndex = ConstRequestType.NORMAL, MessageRequestDescription = "No Action" },
            new MessageRequestItem { MessageRequestIndex = ConstRequestType.PLEASE_CONFIRM, MessageRequestDescription = "Please Confirm" },
            new MessageRequestItem { MessageRequestIndex = ConstRequestType.PLEASE_UPDATE, MessageRequestDescription = "Task" },
            new MessageRequestItem { MessageRequestIndex = ConstRequestType.REMINDER, MessageRequestDescription = "Archive" }
        };

        /// <summary>
        /// Three choices, each index a ConstMessageStatus code rather than a list position.
        /// </summary>
        public List<MessageResponseItem> MessageResponseList { get; } = new List<MessageResponseItem>
        {
            new MessageResponseItem { MessageResponseIndex = ConstMessageStatus.CONFIRMED, MessageResponseDescription = "Confirmed" },
            new MessageResponseItem { MessageResponseIndex = ConstMessageStatus.REJECTED, MessageResponseDescription = "Rejected" },
            new MessageResponseItem { MessageResponseIndex = ConstMessageStatus.COMPLETED, MessageResponseDescription = "Completed" }
        };

        /// <summary>
        /// Uses the same CONFIRMED and REJECTED codes as MessageResponseList with booking wording
        /// and no COMPLETED choice, so a reply carries the same code whichever list it was picked
        /// from.
        /// </summary>
        public List<MessageResponseItem> MessageResponseBookingList { get; } = new List<MessageResponseItem>
        {
            new MessageResponseItem { MessageResponseIndex = ConstMessageStatus.CONFIRMED, MessageResponseDescription = "Booking Confirmed" },
            new MessageResponseItem { MessageResponseIndex = ConstMessageStatus.REJECTED, MessageResponseDescription = "Booking Declined" }
        };

        /// <summary>
        /// Only the weekday and week lists are filled here; the others come from their
        /// initializers, which run before this body.
        /// </summary>
        public CommonTypes()
        {
            var names = new[] { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };
            for (int i = 0; i < names.Length; i++)
            {
                WeekDays.Add(new DayOfWeekItem { DayOfWeekIndex = i, StandardDayOfWeekIndex = i, DayOfWeekDescription = names[i] });
            }

            // Four passes fill WeekList and WeeksInPeriodList together, so both share WeekIndex
            // values 0 to 3.
            for (int i = 0; i < 4; i++)
            {
                // i = 0 gives "Week 1"; the label number is always one more than the index.
                WeekList.Add(new WeekItem { WeekIndex = i, WeekDescription = "Week " + (i + 1) });
                // Only i == 0 takes the singular: i = 0 gives "1 Week", i = 2 gives "3 Weeks".
                WeeksInPeriodList.Add(new WeekItem { WeekIndex = i, WeekDescription = (i + 1) + (i == 0 ? " Week" : " Weeks") });
            }
        }
    }
}
