/*
 * Service states: started, stopped, live tracking, stopping a live track, or unknown.
 */
namespace TimesheetExpress
{
    public enum ServiceStatus
    {
        Started,
        Stopped,
        IsLiveTracking,
        IsStoppingLiveTrack,
        Unknown
    }
}
