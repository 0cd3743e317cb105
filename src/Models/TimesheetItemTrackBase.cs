/*
 * Stored track record tying a track string to a timesheet by its id, with a timestamp that keeps
 * its offset.
 */
using System;

namespace TimesheetExpress.Models
{
    public class TimesheetItemTrackBase : TimesheetExpressData
    {
        public string TimesheetId { get; set; }
        public string TimesheetTrack { get; set; }
        public DateTimeOffset TimesheetTrackDateTimeUTC { get; set; }
    }
}
