/*
 * Plain data holder for a map pin: position, bitmap, title and description, the owning user's
 * names, and flags about animating, centering, zooming, moving the map or removing earlier pins.
 * It has only public fields and an empty constructor.
 */
using Xamarin.Forms.GoogleMaps;

namespace TimesheetExpress.Helpers
{
    public class MapPin
    {

        public string Address;
        public bool AlignCenter;
        public bool CanAnimate;
        public bool CanMoveMapToPin;
        public bool RemoveOld;
        public string Description;
        public string Id;
        public bool ForceZoom;
        public Position MapPosition;
        public string Title;
        public string UserName;
        public string UserFirstName;
        public string UserLastName;
        public BitmapDescriptor PinBitmapDescriptor;

        public MapPin()
        {

        }
    }
}
