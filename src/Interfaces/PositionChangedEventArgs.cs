/*
 * Carries a geolocator Position with the distance travelled and flags for live tracking and
 * visibility.
 */
using Plugin.Geolocator.Abstractions;

namespace TimesheetExpress.Interfaces
{
    public class PositionChangedEventArgs : System.EventArgs
    {
        public double distanceTravelled;
        public bool isLiveTracking;
        public bool isVisible;
        public Position position;
    }
}
