/*
 * A per-user billable total, with the amount held as a float and the hours as a whole-number long.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace TimesheetExpress.Models
{
    public class TimesheetBillableSummary
    {
        public string UserId
        {
            get;
            set;
        }

        public float BillableAmount
        {
            get;
            set;
        }
        public long BillableHours
        {
            get;
            set;
        }
    }
}
