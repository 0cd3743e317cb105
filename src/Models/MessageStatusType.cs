/*
 * Declares a single message status value, SendPending, and nothing else.
 */
namespace TimesheetExpress.Models
{
    public enum MessageStatusType
    {
        SendPending
    };
}
