// Stand-in for Plugin.Geolocator.Abstractions (Xam.Plugin.Geolocator): the Position type, IGeolocator as a
// type only (positions come from the head's ILocationManager), and a real haversine distance.
using System;

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public Position()
        {
        }

        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }

    /// <summary>
    /// An empty interface in this stub, whereas the plugin's IGeolocator declares members such as
    /// GetPositionAsync and StartListeningAsync, none of which can be called here.
    /// </summary>
    public interface IGeolocator
    {
    }

    public static class GeolocatorUtils
    {
        public enum DistanceUnits
        {
            Kilometers,
            Miles
        }

        public static double CalculateDistance(Position positionStart, Position positionEnd, DistanceUnits units = DistanceUnits.Kilometers)
        {
            const double radians = Math.PI / 180;
            var dLat = (positionEnd.Latitude - positionStart.Latitude) * radians;
            var dLng = (positionEnd.Longitude - positionStart.Longitude) * radians;
            var a = Math.Pow(Math.Sin(dLat / 2), 2)
                    + Math.Cos(positionStart.Latitude * radians) * Math.Cos(positionEnd.Latitude * radians) * Math.Pow(Math.Sin(dLng / 2), 2);
            var km = 6371.0 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return units == DistanceUnits.Miles ? km / 1.609344 : km;
        }
    }
}
