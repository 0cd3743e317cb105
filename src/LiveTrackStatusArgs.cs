/*
 * The live-tracking state saved on the device for the location service.
 */
namespace TimesheetExpress
{
    public class LiveTrackStatusArgs
    {
        public bool isAppInForeground;
        public bool isLiveTracking;
        public bool usesKms;
    }
}
