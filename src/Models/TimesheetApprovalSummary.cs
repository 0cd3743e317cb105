/*
 * Two flat approval records. The first gives, per user, a count for one integer approval status.
 * The second pairs a single timesheet with its user and that status.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace TimesheetExpress.Models
{
    public class TimesheetApprovalSummary
    {
        public string UserId
        {
            get;
            set;
        }
        public int TimesheetApprovalStatus
        {
            get;
            set;
        }
        public int TimesheetApprovalStatusCount
        {
            get;
            set;
        }
    }

    public class TimesheetApprovalSummaryItem
    {
        public string UserId
        {
            get;
            set;
        }
        public string TimesheetId
        {
            get;
            set;
        }
        public int TimesheetApprovalStatus
        {
            get;
            set;
        }
  
    }
}
