/*
 * Draws on and frames a Google Maps view in Xamarin.Forms: it places, moves and animates pins,
 * draws track polylines, moves the camera to fit a timesheet's recorded track, and works out
 * great-circle distances. Pins are matched to the map's pins by comparing each map pin's Icon.Id
 * with MapPin.Id. LoadBasePins and the bitmap generators give each descriptor the pin's Id, so
 * they must run before DrawPinAt, UpdatePinAddress or ClearPins can find that pin again.
 * DrawTrackOnMap has the timesheet compute its track totals and bounding box, moves the camera,
 * then calls DrawTrackSegmentsOnMap to lay the line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using Binateq.GpsTrackFilter;
using Plugin.Geolocator.Abstractions;
using TimesheetExpress.Interfaces;
using TimesheetExpress.Models;
using TimesheetExpress.ViewCustom;
using TimesheetExpress.Views;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Position = Xamarin.Forms.GoogleMaps.Position;

namespace TimesheetExpress.Helpers
{
    public static class MapHelper
    {
        /// <summary>
        /// Bundled image names for LoadBasePins, which returns one pin for each name in this order.
        /// </summary>
        static readonly string[] _bundles = {"pin.png", "start_pin.png", "stop_pin.png"};

        public enum DistanceUnit
        {
            Miles = 0,
            Kilometers = 1
        }

        /// <summary>
        /// Great-circle distance by the haversine formula, worked on a sphere of the chosen unit's
        /// radius.
        /// </summary>
        public static class DistanceCalc
        {
            public const double EarthRadiusInMiles = 3956.0;
            public const double EarthRadiusInKilometers = 6367;

            public static double ToRadian(double val)
            {
                return val * (Math.PI / 180);
            }

            public static double DiffRadian(double val1, double val2)
            {
                return ToRadian(val2) - ToRadian(val1);
            }

            /// <summary>
            /// Gives the result in miles.
            /// </summary>
            public static double CalcDistance(double lat1, double lng1, double lat2, double lng2)
            {
                // If not elsewise specified
                // use Miles.
                return CalcDistance(lat1, lng1, lat2, lng2, DistanceUnit.Miles);
            }

            /// <summary>
            /// Computes a = sin²(Δlat/2) + cos(lat1)·cos(lat2)·sin²(Δlng/2) and returns
            /// 2·R·asin(√a). Math.Min keeps the Asin argument at or below 1, so rounding cannot
            /// push it past that and give NaN. Example: two points one degree of latitude apart on
            /// the same meridian give Δlat ≈ 0.017453 rad and √a ≈ 0.0087265, so the result is 2 ×
            /// 3956 × 0.0087265 ≈ 69.05 miles.
            /// </summary>
            public static double CalcDistance(double lat1, double lng1, double lat2, double lng2, DistanceUnit m)
            {
                double radius = EarthRadiusInMiles;
                if (m == DistanceUnit.Kilometers)
                    radius = EarthRadiusInKilometers;

                return radius * 2 * Math.Asin(Math.Min(1,
                                                       Math.Sqrt(
                                                           (Math.Pow(Math.Sin(
                                                                         (DiffRadian(lat1, lat2)) / 2.0), 2.0) +
                                                            Math.Cos(ToRadian(lat1)) * Math.Cos(ToRadian(lat2)) *
                                                            Math.Pow(Math.Sin(
                                                                         (DiffRadian(lng1, lng2)) / 2.0), 2.0)))));
            }
        }


        /// <summary>
        /// For each MapPin, removes only the first map pin whose icon Id matches; MapPins with no
        /// pin on the map are passed over.
        /// </summary>
        public static void ClearPins(Map map, List<MapPin> mapPins)
        {
            if (map == null || mapPins == null)
                return;

            foreach (var    mapPin in mapPins)
            {
                var pin = map.Pins.Where(x => x.Icon.Id == mapPin.Id).FirstOrDefault();
                if (pin != null)
                    map.Pins.Remove(pin);
            }
        }

        /// <summary>
        /// Converts both points to Geolocator positions and lets Geolocator measure the distance in
        /// miles, or in kilometres when usesKms is set. An exception or a NaN result both come back
        /// as 0, so callers always get a number.
        /// </summary>
        public static double CalculateDistance(Xamarin.Forms.GoogleMaps.Position startPosition,
                                               Xamarin.Forms.GoogleMaps.Position stopPosition,
                                               bool usesKms = false)
        {
            GeolocatorUtils.DistanceUnits du;

            double dist = 0;

            Plugin.Geolocator.Abstractions.Position start = new Plugin.Geolocator.Abstractions.Position(startPosition.Latitude,
                                              startPosition.Longitude);
            Plugin.Geolocator.Abstractions.Position stop = new Plugin.Geolocator.Abstractions.Position(stopPosition.Latitude, stopPosition.Longitude);

            if (usesKms)
            {
                du = GeolocatorUtils.DistanceUnits.Kilometers;
            }
            else
            {
                du = GeolocatorUtils.DistanceUnits.Miles;
            }

            try
            {
                dist = GeolocatorUtils.CalculateDistance(start, stop, du);
            }
            catch
            {
            }

            if (Double.IsNaN(dist))
            { return (0); }


            return (dist);
        }

        /// <summary>
        /// Copies the stream from its current position in 16 KB chunks until Read returns 0, and
        /// returns all the bytes. The input stream is left open.
        /// </summary>
        public static byte[] ConvertStreamToBytes(Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Adds one red two-point line, 3 wide, from the previous segment's position to the current
        /// one, so a live track grows one leg per call. Nothing is drawn before the map has a
        /// Region, for a hidden current segment or when there is no previous segment.
        /// </summary>
        public static void DrawCurrentSegment(Map map, TrackSegment previousSegment, TrackSegment currentSegment)
        {
            if (map == null || map.Region == null || currentSegment == null || currentSegment.isVisible == false || previousSegment == null)
                return;

            var pl = new Polyline();

            // A previous position with a latitude or longitude of exactly 0 draws no leg.
            if (previousSegment.position.Latitude == 0||
                previousSegment.position.Longitude==0)
             return;

            pl.StrokeColor = Color.Red;
            pl.StrokeWidth = 3;

            pl.Positions.Add(new Position(previousSegment.position.Latitude, previousSegment.position.Longitude));
            pl.Positions.Add(new Position(currentSegment.position.Latitude, currentSegment.position.Longitude));

            map.Polylines.Add(pl);
        }

        /// <summary>
        /// Updates the map pin whose icon Id equals mapPin.Id in place. When RemoveOld is set, that
        /// pin is taken off the map and a fresh one is built instead.
        /// </summary>
        public static void DrawPinAt(Map map, MapPin mapPin)
        {
            if (map == null || mapPin == null)
                return;

            bool willAdd = false;
            var oldPin = map.Pins.Where(x => x.Icon.Id == mapPin.Id).FirstOrDefault();
            if (oldPin != null)
            {
               if (mapPin.RemoveOld)
                {
                    map.Pins.Remove(oldPin);
                    oldPin = null;
                }
            }

            // willAdd makes sure a new pin is added to the map only after all its properties are
            // set, while an existing pin is just changed.
            if (oldPin == null)
            {
                oldPin = new Pin();
                willAdd = true;
            }

            // A centred anchor puts the image's middle on the position; otherwise the bottom
            // centre of the image marks the spot.
            Point anchor;
            if (mapPin.AlignCenter)
            {
                anchor = new Point(0.5, 0.5);
            }
            else
            {
                anchor = new Point(0.5, 1);
            }

            oldPin.Anchor = anchor;
            oldPin.Type = PinType.Generic;
            oldPin.Address = mapPin.Address;
            oldPin.Label = mapPin.Title;
            oldPin.ZIndex = 5;



            // Without a descriptor, the pin keeps whatever icon it already had.
            if (mapPin.PinBitmapDescriptor != null)
            {
                oldPin.Icon = (mapPin.PinBitmapDescriptor);
            }

            var newPosition = mapPin.MapPosition;

            // Two child animations run over the whole 0–1 span at the same time, one for latitude
            // and one for longitude. Each keeps the pin's other coordinate, so the pin glides
            // along both together for 1100 ms at 16 ms per frame with sine easing.
            if (mapPin.CanAnimate)
            {
                var animation = new Animation();

                animation.Add(0, 1, new Animation(lat => oldPin.Position = new Position(lat, oldPin.Position.Longitude),
                                                oldPin.Position.Latitude, newPosition.Latitude));
                animation.Add(0, 1, new Animation(lng => oldPin.Position = new Position(oldPin.Position.Latitude, lng),
                                                oldPin.Position.Longitude, newPosition.Longitude));

                // The finished callback writes the exact target position only when its flag is
                // true.
                animation.Commit(map, "PinAnimation", 16, 1100, Easing.SinInOut, (v, c) =>
                {
                    if (c) oldPin.Position = newPosition;
                });
            }
            else
            {
                oldPin.Position = newPosition;
            }

            if (willAdd == true)
            {
                map.Pins.Add(oldPin);
            }
        }

        /// <summary>
        /// Returns a label such as "Kms: 12.35 Time: 26:05:09". The distance is rounded to 2
        /// places, and the hours include whole days, so 1 day 2 h 5 m 9 s reads 26:05:09. With
        /// fewer than two track points, the label is the unit prefix followed by "0 " and the map
        /// is left untouched.
        /// </summary>
        public static string DrawTrackOnMap(Map map, TimesheetItem timesheet, IEnumerable<Location> trackLog, bool usesKms, bool canZoom = true)
        {
            string trackDescription;

            if (usesKms)
            {
                trackDescription = "Kms: ";
            }
            else
            {
                trackDescription = "Miles: ";
            }

            if (trackLog != null && trackLog.Count() > 1)
            {


                // Fills the timesheet's track distance, time and bounding-box fields used below,
                // so it must run first.
                timesheet.CalculateTrackInfo(usesKms);
                double dist = timesheet.TimesheetTrackDistance;
                TimeSpan time = timesheet.TimesheetTrackHoursMins;
                trackDescription = trackDescription + Math.Round(dist, 2) +
                                   " Time: " + string.Format("{0:00}", (time.Days * 24) + time.Hours) + ":" + string.Format("{0:00}", time.Minutes) + ":" + string.Format("{0:00}", time.Seconds);

                Xamarin.Forms.GoogleMaps.Position southEast = new Xamarin.Forms.GoogleMaps.Position(timesheet.TimesheetTrackSouthEastLatitude,
                                                              timesheet.TimesheetTrackNorthWestLongitude);

                Xamarin.Forms.GoogleMaps.Position northWest = new Xamarin.Forms.GoogleMaps.Position(timesheet.TimesheetTrackNorthWestLatitude,
                                                              timesheet.TimesheetTrackSouthEastLongitude);

                // The diagonal of the track's box, in the chosen unit, sets how far the Android
                // camera zooms out.
                double trackDistance = CalculateDistance(northWest, southEast, usesKms);

                double addressLatitude = timesheet.TimesheetTrackNorthWestLatitude + (timesheet.TimesheetTrackSouthEastLatitude - timesheet.TimesheetTrackNorthWestLatitude) / 2;

                double addressLongitude = timesheet.TimesheetTrackNorthWestLongitude + (timesheet.TimesheetTrackSouthEastLongitude - timesheet.TimesheetTrackNorthWestLongitude) / 2;

                Xamarin.Forms.GoogleMaps.Position addressPosition =
                    new Xamarin.Forms.GoogleMaps.Position(addressLatitude, addressLongitude);

                // Takes the diagonal times 1000 as metres, with a floor of 80, then halves it;
                // canZoom widens the result by 30%. Example: a 2 km diagonal gives 2000 / 2 = 1000
                // m, then 1300 m with canZoom. A 0.05 km diagonal hits the 80 floor, giving 40 m,
                // then 52 m.
                double zoom = (Math.Max(80, trackDistance * 1000)) / 2;

                if (canZoom)
                {
                    zoom = zoom * 1.3;
                }

                // iOS fits the camera to the track's bounds with 60 padding. Android centres on
                // the box midpoint with the radius above. Other platforms do not move the camera.
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        var cameraUpdate = CameraUpdateFactory.NewBounds(new Xamarin.Forms.GoogleMaps.Bounds(northWest, southEast), 60);
                        map.InitialCameraUpdate = cameraUpdate;
                        map.MoveCamera(cameraUpdate);
                        break;

                    case Device.Android:
                        map.MoveToRegion(MapSpan.FromCenterAndRadius(addressPosition, Xamarin.Forms.GoogleMaps.Distance.FromMeters(zoom)), true);
                        break;
                }

                DrawTrackSegmentsOnMap(map, trackLog);

                return (trackDescription);
            }

            return (trackDescription + "0 ");
        }

        /// <summary>
        /// Needs at least two points and draws them as one red polyline in log order. It also turns
        /// off scroll, rotate and tilt gestures, so the map stays on the track.
        /// </summary>
        public static void DrawTrackSegmentsOnMap(Map map, IEnumerable<Location> trackLog)
        {
            if (map == null || trackLog == null || trackLog.Count() <= 1)
                return;

            map.UiSettings.ScrollGesturesEnabled = false;
            map.UiSettings.RotateGesturesEnabled = false;
            map.UiSettings.TiltGesturesEnabled = false;

            Polyline pl = new Polyline();
            pl.StrokeColor = Color.Red;
            pl.StrokeWidth = 3;
            Location track = trackLog.FirstOrDefault();


            pl.Positions.Add(new Xamarin.Forms.GoogleMaps.Position(track.Latitude, track.Longitude));

            // The first point is already in the line, so only the rest are added.
            trackLog = trackLog.Skip(1);

            if (trackLog != null && trackLog.Count() > 0)
            {
                foreach (var loc in trackLog)
                {
                    pl.Positions.Add(new Xamarin.Forms.GoogleMaps.Position(loc.Latitude, loc.Longitude));
                }
            }

            if (pl.Positions.Count > 0)
            {
                map.Polylines.Add(pl);
            }
        }

        /// <summary>
        /// Renders a UserPinView for each pin through the platform's IViewToBitmap service. Each
        /// descriptor is given the pin's Id, so the map-pin lookups by icon Id find it later.
        /// </summary>
        public static void GenerateUserPinBitmaps(List<MapPin> mapPins)
        {
            if (mapPins == null || mapPins?.Count == 0)
                return;

            var viewConverter = DependencyService.Get<IViewToBitmap>(DependencyFetchTarget.GlobalInstance);

            foreach (var pin in mapPins)
            {
                var userPinView = new UserPinView(pin);
                var bitmap              = viewConverter.ToBitmapBytes(userPinView);
                pin.PinBitmapDescriptor = BitmapDescriptorFactory.FromStream(new MemoryStream(bitmap), pin.Id);
            }
        }

        /// <summary>
        /// Same as GenerateUserPinBitmaps, but awaits each rendering in turn, one pin at a time in
        /// list order.
        /// </summary>
        public static async Task GenerateUserPinBitmapsAsync(List<MapPin> mapPins)
        {
            if (mapPins == null || mapPins?.Count == 0)
                return;

            var viewConverter = DependencyService.Get<IViewToBitmap>(DependencyFetchTarget.GlobalInstance);

            foreach (var pin in mapPins)
            {
                var userPinView = new UserPinView(pin);
                var bitmap      = await viewConverter.ToBitmapBytesAsync(userPinView);

                pin.PinBitmapDescriptor = BitmapDescriptorFactory.FromStream(new MemoryStream(bitmap), pin.Id);
            }
        }

        /// <summary>
        /// Reads the named embedded resource from the App assembly. A null name is passed as an
        /// empty string, and the descriptor gets no Id.
        /// </summary>
        public static BitmapDescriptor GetBitmapFromStream(string embeddedResource)
        {
            var assembly   = typeof(App).GetTypeInfo().Assembly;
            return BitmapDescriptorFactory.FromStream(assembly.GetManifestResourceStream(embeddedResource ?? ""), null);
        }

        /// <summary>
        /// Each base pin takes its Id from its bundle descriptor, so the icon-Id lookups can later
        /// find these pins on the map.
        /// </summary>
        public static List<MapPin> LoadBasePins()
        {
            var result = new List<MapPin>();

            var assembly = typeof(App).GetTypeInfo().Assembly;

            var icons = new List<BitmapDescriptor>();
            icons.AddRange(_bundles.Select(bundle => BitmapDescriptorFactory.FromBundle(bundle)));

            foreach (var descriptor in icons)
            {
                var newItem = new MapPin
                {
                    Id                 = descriptor.Id,
                    PinBitmapDescriptor = descriptor
                };
                result.Add(newItem);
            }

            return result;
        }

        /// <summary>
        /// With ForceZoom, zooms to a 327 m radius around the pin and draws it even if the map has
        /// no Region yet. Otherwise nothing happens until the map has a Region; then the camera
        /// pans for 800 ms when CanMoveMapToPin is set, and the pin is drawn.
        /// </summary>
        public static void MovePinToPosition(Map map, MapPin mapPin)
        {
            if (mapPin == null)
                return;

            if (mapPin.ForceZoom)
            {
                map.MoveToRegion(MapSpan.FromCenterAndRadius(mapPin.MapPosition, Xamarin.Forms.GoogleMaps.Distance.FromMeters(327)), true);
                DrawPinAt(map, mapPin);
            }
            else if (map.Region != null)
            {
                if (mapPin.CanMoveMapToPin)
                    map.AnimateCamera(CameraUpdateFactory.NewPosition(mapPin.MapPosition), TimeSpan.FromMilliseconds(800));

                DrawPinAt(map, mapPin);
            }
        }

        /// <summary>
        /// Changes only the address and, when given, the icon of a pin already on the map. A pin
        /// that is not found is not added.
        /// </summary>
        public static void UpdatePinAddress(Map map, MapPin mapPin)
        {
            if (map == null || mapPin == null)
                return;

            var pin = map.Pins.Where(x => x.Icon.Id == mapPin.Id).FirstOrDefault();
            if (pin != null)
            {
                pin.Address = mapPin.Address;

                if (mapPin.PinBitmapDescriptor != null)
                {
                    pin.Icon = (mapPin.PinBitmapDescriptor);
                }
            }
        }
    }
}
