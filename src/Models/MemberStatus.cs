/*
 * Membership states: invited, member or declined.
 */
namespace TimesheetExpress.Models
{
    public enum MemberStatus
    {
        Invited,
        Member,
        Declined
    };
}
