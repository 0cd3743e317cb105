// Stand-in for Xamarin.Forms.GoogleMaps (the map renderer, no drawing): a Map view holding Pins, Polylines,
// MapType and UiSettings; Region is set when the camera is placed (InitialCameraUpdate, MoveToRegion,
// MoveCamera, AnimateCamera), as a drawn map would report it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Forms.GoogleMaps
{
    public enum MapType
    {
        Street,
        Satellite,
        Hybrid,
        Terrain,
        None
    }

    public enum PinType
    {
        Generic,
        Place,
        SavedPin,
        SearchResult
    }

    public struct Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }

        public override string ToString() => Latitude + ", " + Longitude;
    }

    public struct Distance
    {
        public Distance(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }
        public double Kilometers => Meters / 1000;
        public double Miles => Meters / 1609.344;

        public static Distance FromMeters(double meters) => new Distance(meters);
        public static Distance FromKilometers(double kilometers) => new Distance(kilometers * 1000);
        public static Distance FromMiles(double miles) => new Distance(miles * 1609.344);
    }

    public sealed class MapSpan
    {
        const double KmPerDegree = 111.32;

        public MapSpan(Position center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = latitudeDegrees;
            LongitudeDegrees = longitudeDegrees;
        }

        public Position Center { get; }
        public double LatitudeDegrees { get; }
        public double LongitudeDegrees { get; }

        public Distance Radius => Distance.FromKilometers(Math.Min(LatitudeDegrees, LongitudeDegrees * LongitudeScale(Center)) * KmPerDegree / 2);

        public static MapSpan FromCenterAndRadius(Position center, Distance radius)
        {
            var degrees = 2 * radius.Kilometers / KmPerDegree;
            return new MapSpan(center, degrees, degrees / LongitudeScale(center));
        }

        static double LongitudeScale(Position p) => Math.Max(Math.Cos(p.Latitude * Math.PI / 180), 0.01);

        public override string ToString() => Center + " ±" + Math.Round(Radius.Meters) + " m";
    }

    public sealed class Bounds
    {
        public Bounds(Position southWest, Position northEast)
        {
            SouthWest = southWest;
            NorthEast = northEast;
        }

        public Position SouthWest { get; }
        public Position NorthEast { get; }
        public Position Center => new Position((SouthWest.Latitude + NorthEast.Latitude) / 2, (SouthWest.Longitude + NorthEast.Longitude) / 2);
    }

    public sealed class CameraUpdate
    {
        internal Position? Position;
        internal double? Zoom;
        internal Bounds Bounds;
        internal int Padding;

        /// <summary>
        /// Padding is ignored and the span never depends on the view's size, whereas a drawn map
        /// fits bounds inside the padded view, so Region is only the requested area; for example,
        /// zoom 15 gives 360 / 2^15 ≈ 0.011 degrees on both axes.
        /// </summary>
        internal MapSpan ToSpan(MapSpan current)
        {
            if (Bounds != null)
            {
                return new MapSpan(Bounds.Center, Math.Abs(Bounds.NorthEast.Latitude - Bounds.SouthWest.Latitude),
                    Math.Abs(Bounds.NorthEast.Longitude - Bounds.SouthWest.Longitude));
            }
            var degrees = Zoom.HasValue ? 360 / Math.Pow(2, Zoom.Value) : current?.LatitudeDegrees ?? 360 / Math.Pow(2, 15);
            return new MapSpan(Position.Value, degrees, Zoom.HasValue ? degrees : current?.LongitudeDegrees ?? degrees);
        }
    }

    public static class CameraUpdateFactory
    {
        public static CameraUpdate NewPosition(Position position) => new CameraUpdate { Position = position };
        public static CameraUpdate NewPositionZoom(Position position, double zoom) => new CameraUpdate { Position = position, Zoom = zoom };
        public static CameraUpdate NewBounds(Bounds bounds, int padding) => new CameraUpdate { Bounds = bounds, Padding = padding };
    }

    public sealed class BitmapDescriptor
    {
        internal BitmapDescriptor(string id, Stream stream)
        {
            Id = id;
            Stream = stream;
        }

        public string Id { get; }
        public Stream Stream { get; }
    }

    public static class BitmapDescriptorFactory
    {
        public static BitmapDescriptor FromBundle(string bundleName) => new BitmapDescriptor(bundleName, null);
        public static BitmapDescriptor FromStream(Stream stream, string id = null) => new BitmapDescriptor(id, stream);
    }

    public class Pin
    {
        public string Label { get; set; }
        public string Address { get; set; }
        public Position Position { get; set; }
        public BitmapDescriptor Icon { get; set; }
        public PinType Type { get; set; }
        public Point Anchor { get; set; } = new Point(0.5, 1);
        public int ZIndex { get; set; }
        public object Tag { get; set; }
    }

    public class Polyline
    {
        public IList<Position> Positions { get; } = new List<Position>();
        public Color StrokeColor { get; set; } = Color.Blue;
        public float StrokeWidth { get; set; } = 1;
    }

    public sealed class UiSettings
    {
        public bool CompassEnabled { get; set; }
        public bool MapToolbarEnabled { get; set; }
        public bool RotateGesturesEnabled { get; set; } = true;
        public bool ScrollGesturesEnabled { get; set; } = true;
        public bool TiltGesturesEnabled { get; set; } = true;
        public bool ZoomControlsEnabled { get; set; } = true;
        public bool ZoomGesturesEnabled { get; set; } = true;
    }

    /// <summary>
    /// Nothing is drawn in this stub, and events of the real map such as PinClicked or CameraIdled
    /// neither exist nor fire.
    /// </summary>
    public class Map : View
    {
        MapType mapType;
        MapSpan region;
        CameraUpdate initialCameraUpdate;

        public IList<Pin> Pins { get; } = new ObservableCollection<Pin>();
        public IList<Polyline> Polylines { get; } = new ObservableCollection<Polyline>();
        public UiSettings UiSettings { get; } = new UiSettings();
        public bool MyLocationEnabled { get; set; }

        public MapType MapType
        {
            get => mapType;
            set
            {
                mapType = value;
                OnPropertyChanged();
            }
        }

        public MapSpan Region
        {
            get => region;
            private set
            {
                region = value;
                OnPropertyChanged();
            }
        }

        public CameraUpdate InitialCameraUpdate
        {
            get => initialCameraUpdate;
            set
            {
                initialCameraUpdate = value;
                if (value != null)
                {
                    Region = value.ToSpan(Region);
                }
            }
        }

        /// <summary>
        /// The animate flag is ignored and Region changes at once, where the real map animates the
        /// camera when the flag is true.
        /// </summary>
        public void MoveToRegion(MapSpan mapSpan, bool animate = true) => Region = mapSpan;

        public Task MoveCamera(CameraUpdate cameraUpdate)
        {
            Region = cameraUpdate.ToSpan(Region);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The duration is ignored and the move is instant, where the real map animates over it;
        /// the returned task is already complete.
        /// </summary>
        public Task AnimateCamera(CameraUpdate cameraUpdate, TimeSpan? duration = null) => MoveCamera(cameraUpdate);
    }
}
