/*
 * Stored image record tying an image string to a timesheet by its id, with a timestamp that keeps
 * its offset.
 */
using System;

namespace TimesheetExpress.Models
{
    public class TimesheetItemImageBase : TimesheetExpressData
    {
        public string TimesheetId { get; set; }
        public string TimesheetImage { get; set; }
        public DateTimeOffset TimesheetImageDateTimeUTC { get; set; } 
    }
}
