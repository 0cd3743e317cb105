/*
 * What happened to a message: none, sent, received or updated.
 */
namespace TimesheetExpress.Models
{
    public enum MessageActionType
    {
        None,
        Sent,
        Received,
        Updated
    };
}
