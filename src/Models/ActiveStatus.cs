/*
 * Whether an item is currently started or stopped.
 */
namespace TimesheetExpress.Models
{
    public enum ActiveStatus
    {
        Started,
        Stopped
    };
}
