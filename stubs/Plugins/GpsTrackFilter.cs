// Stand-in for Binateq.GpsTrackFilter: Location (latitude, longitude, timestamp; survives a Newtonsoft JSON
// round trip) and GpsTrackFilter with a small real filter: points not later than the previous kept point,
// repeated positions and points implying a speed above OutlineSpeed (km/h) are dropped.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Binateq.GpsTrackFilter
{
    public struct Location
    {
        [JsonConstructor]
        public Location(double latitude, double longitude, DateTimeOffset timestamp)
        {
            Latitude = latitude;
            Longitude = longitude;
            Timestamp = timestamp;
        }

        public double Latitude { get; }
        public double Longitude { get; }
        public DateTimeOffset Timestamp { get; }
    }

    public class GpsTrackFilter
    {
        public double OutlineSpeed { get; set; } = 110.0;

        public IReadOnlyList<Location> Filter(IEnumerable<Location> track)
        {
            var result = new List<Location>();
            foreach (var point in track)
            {
                if (result.Count > 0)
                {
                    var last = result[result.Count - 1];
                    var hours = (point.Timestamp - last.Timestamp).TotalHours;
                    if (hours <= 0 || (point.Latitude == last.Latitude && point.Longitude == last.Longitude)
                        || Kilometers(last, point) / hours > OutlineSpeed)
                    {
                        continue;
                    }
                }
                result.Add(point);
            }
            return result;
        }

        static double Kilometers(Location a, Location b)
        {
            const double radians = Math.PI / 180;
            var dLat = (b.Latitude - a.Latitude) * radians;
            var dLng = (b.Longitude - a.Longitude) * radians;
            var h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(a.Latitude * radians) * Math.Cos(b.Latitude * radians) * Math.Pow(Math.Sin(dLng / 2), 2);
            return 6371.0 * 2 * Math.Atan2(Math.Sqrt(h), Math.Sqrt(1 - h));
        }
    }
}
