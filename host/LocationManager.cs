/*
 * This head's location service (what the Android GPS, geocoder and foreground service give the
 * app): the device "moves" along the positions in the file named by TIMESHEET_GPS_TRACK, one line
 * "latitude,longitude[,address]" a second; no file means no GPS. It reports the current position
 * and address, follows position changes while listening, records the live track while live
 * tracking, and filters that track with GpsTrackFilter when the activity stops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Binateq.GpsTrackFilter;
using Plugin.Geolocator.Abstractions;
using TimesheetExpress.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Headless;
using Location = Binateq.GpsTrackFilter.Location;
using PositionChangedEventArgs = TimesheetExpress.Interfaces.PositionChangedEventArgs;

[assembly: Dependency(typeof(TimesheetExpress.Host.AppServiceManager))]

namespace TimesheetExpress.Host
{
    public class AppServiceManager : IAppServiceManager
    {
        public ILocationManager LM { get; set; }

        public void GetServiceStatus()
        {
        }

        public void SaveInstanceState()
        {
        }

        public bool StartService()
        {
            LM ??= new LocationManager();
            return true;
        }

        public void StartServiceFromResume()
        {
            StartService();
        }

        public bool SubscribeServiceEvents()
        {
            return true;
        }

        public bool UnsubscribeServiceEvents()
        {
            return true;
        }
    }

    public class LocationManager : ILocationManager
    {
        readonly List<(Position position, string address)> route = new List<(Position, string)>();
        readonly List<Location> track = new List<Location>();
        int index;
        object tickingLoop;

        public LocationManager()
        {
            var file = Environment.GetEnvironmentVariable("TIMESHEET_GPS_TRACK");
            if (!string.IsNullOrEmpty(file) && File.Exists(file))
            {
                foreach (var line in File.ReadAllLines(file).Where(x => x.Trim().Length > 0 && !x.StartsWith("#")))
                {
                    var parts = line.Split(',', 3);
                    var position = new Position(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture));
                    route.Add((position, parts.Length > 2 ? parts[2].Trim() : $"{parts[0].Trim()}, {parts[1].Trim()}"));
                }
            }
            IsLocationServiceAvailable = route.Count > 0;
            LiveTrackFilter = new GpsTrackFilter();
        }

        public string CurrentAddress { get; set; }
        public Position CurrentPosition { get; set; }
        public double DistanceTravelled { get; set; }
        public int FilteredLocationCount { get; set; }
        public IGeolocator GeoLocator { get; set; }
        public GpsTrackFilter LiveTrackFilter { get; set; }
        public bool IsAddressListening { get; set; }
        public bool IsForeground { get; set; } = true;
        public bool IsFirstTrackItem { get; set; }
        public bool IsListening { get; set; }
        public bool IsLiveTracking { get; set; }
        public bool IsLocationServiceAvailable { get; set; }
        public bool IsResuming { get; set; }
        public bool UsesKms { get; set; } = true;

        public event EventHandler<EventArgs> OnServiceRequestLiveTrackStart;
        public event EventHandler<EventArgs> OnServiceRequestLiveTrackStop;
        public event EventHandler<AddressChangedEventArgs> OnAddressChanged;
        public event EventHandler<PositionChangedEventArgs> OnCurrentPosition;
        public event EventHandler<PositionChangedEventArgs> OnCurrentPositionFailed;
        public event EventHandler<PositionChangedEventArgs> OnCurrentPositionRefine;
        public event EventHandler<PositionChangedEventArgs> OnLiveTrackStopped;
        public event EventHandler<PositionChangedEventArgs> OnPositionChanged;

        public Task<IEnumerable<Location>> FilterTrack()
        {
            IEnumerable<Location> filtered = LiveTrackFilter.Filter(track).ToList();
            FilteredLocationCount = filtered.Count();
            return Task.FromResult(filtered);
        }

        public Task<bool> GetCurrentPosition()
        {
            if (!IsLocationServiceAvailable)
            {
                OnCurrentPositionFailed?.Invoke(this, new PositionChangedEventArgs());
                return Task.FromResult(false);
            }

            MoveTo(index);
            OnCurrentPosition?.Invoke(this, Args());
            return Task.FromResult(true);
        }

        public bool RestartLocationListening()
        {
            return StartLocationListening();
        }

        public bool StartAddressListening()
        {
            IsAddressListening = true;
            // the geocoder answers for where the device stands, a moment later
            Device.BeginInvokeOnMainThread(() =>
            {
                if (IsAddressListening && CurrentPosition != null)
                    OnAddressChanged?.Invoke(this, new AddressChangedEventArgs { position = CurrentPosition, currentAddress = CurrentAddress });
            });
            return true;
        }

        public bool StartLiveTracking()
        {
            track.Clear();
            DistanceTravelled = 0;
            IsFirstTrackItem = true;
            IsLiveTracking = true;
            if (CurrentPosition != null)
                track.Add(new Location(CurrentPosition.Latitude, CurrentPosition.Longitude, DateTimeOffset.Now));
            StartLocationListening();
            return true;
        }

        public bool StartLocationListening()
        {
            IsListening = IsLocationServiceAvailable;
            if (IsListening && tickingLoop != HeadlessForms.Loop)
            {
                tickingLoop = HeadlessForms.Loop;
                Device.StartTimer(TimeSpan.FromSeconds(1), Tick);
            }
            return IsListening;
        }

        public void StopAddressListening()
        {
            IsAddressListening = false;
        }

        public void StopLiveTracking()
        {
            if (!IsLiveTracking)
                return;

            IsLiveTracking = false;
            OnLiveTrackStopped?.Invoke(this, Args());
        }

        bool Tick()
        {
            if (!IsListening)
            {
                tickingLoop = null;
                return false;
            }

            if (index < route.Count - 1)
            {
                var previous = CurrentPosition;
                MoveTo(index + 1);
                if (IsLiveTracking && previous != null)
                    DistanceTravelled += GeolocatorUtils.CalculateDistance(previous, CurrentPosition, UsesKms ? GeolocatorUtils.DistanceUnits.Kilometers : GeolocatorUtils.DistanceUnits.Miles);
                OnPositionChanged?.Invoke(this, Args());
            }
            return true;
        }

        void MoveTo(int i)
        {
            index = i;
            CurrentPosition = route[i].position;
            CurrentAddress = route[i].address;
            if (IsLiveTracking)
            {
                track.Add(new Location(CurrentPosition.Latitude, CurrentPosition.Longitude, DateTimeOffset.Now));
                IsFirstTrackItem = track.Count == 1;
            }
            if (IsAddressListening)
                OnAddressChanged?.Invoke(this, new AddressChangedEventArgs { position = CurrentPosition, currentAddress = CurrentAddress });
        }

        PositionChangedEventArgs Args()
        {
            return new PositionChangedEventArgs { position = CurrentPosition, distanceTravelled = DistanceTravelled, isLiveTracking = IsLiveTracking, isVisible = IsForeground };
        }
    }
}
