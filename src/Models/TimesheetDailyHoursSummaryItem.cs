/*
 * A per-user, per-category hours and amount summary for one start date. The date is also carried
 * as text, and the type adds billable and level fields beyond those of TimesheetHoursSummaryItem.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace TimesheetExpress.Models
{
    public class TimesheetDailyHoursSummaryItem
    {
        public float AverageHours
        {
            get;
            set;
        }

        public string CategoryId
        {
            get;
            set;
        }
        public string CategoryDescription
        {
            get;
            set;
        }

        public int Count
        {
            get;
            set;
        }

        public float Rate
        {
            get;
            set;
        }

        public bool TimesheetIsBillable
        {
            get;
            set;
        }

        public int TimesheetLevel
        {
            get;
            set;
        }

        /// <summary>
        /// TimesheetStartDate and TimesheetStartDateDescription are set independently, so nothing
        /// here keeps the text in step with the date.
        /// </summary>
        public DateTime TimesheetStartDate
        {
            get;
            set;
        }

        public string TimesheetStartDateDescription
        {
            get;
            set;
        }

        public float TotalAmount
        {
            get;
            set;
        }

        public float TotalHours
        {
            get;
            set;
        }

        public string UserId
        {
            get;
            set;
        }
    }
}
