using Plugin.Geolocator.Abstractions;
using System;
using System.Threading.Tasks;
using Binateq.GpsTrackFilter;
using System.Collections.Generic;
using Location = Binateq.GpsTrackFilter.Location;

namespace TimesheetExpress.Interfaces
{
    /// <summary>
    /// Platform contract for location work: one-off position fixes, continuous listening, address
    /// lookup and live tracking. State flags, the current position and address, and the distance
    /// travelled are kept in settable properties. Positions, addresses, failures and the end of a
    /// live track are reported through events.
    /// </summary>
    public interface ILocationManager
    {
        string CurrentAddress { get; set; }
        Position CurrentPosition { get; set; }
        double DistanceTravelled { get; set; }
        int FilteredLocationCount { get; set; }
        IGeolocator GeoLocator { get; set; }
        /// <summary>
        /// The filter that live-tracked GPS points pass through before FilterTrack reads them.
        /// </summary>
        GpsTrackFilter LiveTrackFilter { get; set; }        

        bool IsAddressListening { get; set; }
        bool IsForeground { get; set; }
        bool IsFirstTrackItem { get; set; }
        bool IsListening { get; set; }
        bool IsLiveTracking { get; set; }
        bool IsLocationServiceAvailable { get; set; }
        bool IsResuming { get; set; }
        bool UsesKms { get; set; }
        
        event EventHandler<EventArgs> OnServiceRequestLiveTrackStart;
        event EventHandler<EventArgs> OnServiceRequestLiveTrackStop;

        event EventHandler<AddressChangedEventArgs> OnAddressChanged;
        event EventHandler<PositionChangedEventArgs> OnCurrentPosition;
        event EventHandler<PositionChangedEventArgs> OnCurrentPositionFailed;
        event EventHandler<PositionChangedEventArgs> OnCurrentPositionRefine;
        event EventHandler<PositionChangedEventArgs> OnLiveTrackStopped;
        event EventHandler<PositionChangedEventArgs> OnPositionChanged;

        Task<bool> GetCurrentPosition();
        /// <summary>
        /// Returns the track points left after filtering, as the filter library's Location values
        /// rather than geolocator positions.
        /// </summary>
        Task<IEnumerable<Location>> FilterTrack();
        bool RestartLocationListening();
        bool StartAddressListening();
        bool StartLiveTracking();
        bool StartLocationListening();
        void StopAddressListening();
        void StopLiveTracking();
    }
}
