/*
 * Approval states: pending, submitted and approved.
 */
namespace TimesheetExpress.Models
{
    public enum ApprovalStatus
    {
        Pending,
        Submitted,
        Approved
    }
}
