/*
 * One reported position of the live route; the map draws a line from the previous segment to the
 * current one while the route is visible.
 */
using Xamarin.Forms.GoogleMaps;

namespace TimesheetExpress
{
    public class TrackSegment
    {
        public bool isLiveTracking;
        public bool isVisible;
        public Position position;
    }
}
