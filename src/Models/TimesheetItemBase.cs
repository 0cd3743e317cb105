/*
 * Holds the fields of one timesheet entry as plain auto-properties with no validation or change
 * notification. They cover category and team links, approval and timesheet status as integers,
 * billing and type flags, notes, and start and stop data. Durations are long tick counts, the rate
 * is a decimal, and times are DateTimeOffset values. Start and stop each carry a matching set:
 * address, clocked time, plain time, window open and close, and coordinates.
 */
using System;

namespace TimesheetExpress.Models
{

    public class TimesheetItemBase : TimesheetExpressData
    {
        public string CategoryDescription
        {
            get;
            set;
        }
        public string CategoryName
        {
            get;
            set;
        }
        public string CategoryId
        {
            get;
            set;
        }
        public string TeamId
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
        /// The status is a bare int, and nothing in this type limits it to defined values.
        /// </summary>
        public int TimesheetApprovalStatus
        {
            get;
            set;
        }
        /// <summary>
        /// Durations here are long counts named in ticks rather than TimeSpan values. Nothing ties
        /// the break, tracked and worked counts to one another or to the start and stop times.
        /// </summary>
        public long TimesheetBreakUnpaidTicks
        {
            get;
            set;
        }
        public string TimesheetDescription
        {
            get;
            set;
        }
        /// <summary>
        /// The export time and the exporting user's id and name are separate fields, each set
        /// independently.
        /// </summary>
        public DateTimeOffset TimesheetExportedDateTimeUTC
        {
            get;
            set;
        }

        public string TimesheetExportedByUserId
        {
            get;
            set;
        }

        public string TimesheetExportedByUserName
        {
            get;
            set;
        }

        public string TimesheetImageId
        {
            get;
            set;
        }

        public bool TimesheetIncludesTax
        {
            get;
            set;
        }

        public bool TimesheetIsAutoStop
        {
            get;
            set;
        }

        public bool TimesheetIsBillable
        {
            get;
            set;
        }

        public bool TimesheetIsExpense
        {
            get;
            set;
        }

        public bool TimesheetIsJob
        {
            get;
            set;
        }

        public bool TimesheetIsLiveTrack
        {
            get;
            set;
        }

        public string TimesheetName
        {
            get;
            set;
        }

        public string TimesheetNotesGeneral
        {
            get;
            set;
        }

        public string TimesheetNotesIncident
        {
            get;
            set;
        }

        public int TimesheetPeriodIndex
        {
            get;
            set;
        }

        /// <summary>
        /// The rate is a decimal here, while the summary types carry amounts and rates as float.
        /// </summary>
        public decimal TimesheetRate
        {
            get;
            set;
        }

        public string TimesheetStartAddress
        {
            get;
            set;
        }

        /// <summary>
        /// Each UTC-named time is a DateTimeOffset, which keeps its offset, so two of them compare
        /// by instant whatever their offsets.
        /// </summary>
        public DateTimeOffset TimesheetStartDateTimeClockedUTC
        {
            get;
            set;
        }

        public DateTimeOffset TimesheetStartDateTimeUTC
        {
            get;
            set;
        }

        public DateTimeOffset TimesheetStartDateTimeWindowCloseUTC
        {
            get;
            set;
        }

        public DateTimeOffset TimesheetStartDateTimeWindowOpenUTC
        {
            get;
            set;
        }

        /// <summary>
        /// Coordinates are doubles with no range check, so any value is accepted.
        /// </summary>
        public double TimesheetStartLatitude
        {
            get;
            set;
        }

        public double TimesheetStartLongitude
        {
            get;
            set;
        }
        public int TimesheetStatus
        {
            get;
            set;
        }

        public string TimesheetStopAddress
        {
            get;
            set;
        }
        public DateTimeOffset TimesheetStopDateTimeClockedUTC
        {
            get;
            set;
        }

        public DateTimeOffset TimesheetStopDateTimeUTC
        {
            get;
            set;
        }

        public DateTimeOffset TimesheetStopDateTimeWindowCloseUTC
        {
            get;
            set;
        }

        public DateTimeOffset TimesheetStopDateTimeWindowOpenUTC
        {
            get;
            set;
        }

        public double TimesheetStopLatitude
        {
            get;
            set;
        }

        public double TimesheetStopLongitude
        {
            get;
            set;
        }
        public long TimesheetTrackHoursMinsTicks
        {
            get;
            set;
        }
        public double TimesheetTrackDistance
        {
            get;
            set;
        }

        public string TimesheetTrackId
        {
            get;
            set;
        }
        /// <summary>
        /// The four track corner values are independent doubles. Nothing requires the north-west
        /// corner to lie north-west of the south-east one.
        /// </summary>
        public double TimesheetTrackNorthWestLatitude
        {
            get;
            set;
        }
        public double TimesheetTrackNorthWestLongitude
        {
            get;
            set;
        }
        public double TimesheetTrackSouthEastLatitude
        {
            get;
            set;
        }
        public double TimesheetTrackSouthEastLongitude
        {
            get;
            set;
        }
        public long TimesheetWorkedTicks
        {
            get;
            set;
        }


    }
}
