/*
 * Carries a sequence of GpsTrackFilter Location points that form one track segment.
 */
using Binateq.GpsTrackFilter;
using Plugin.Geolocator.Abstractions;
using System.Collections;
using System.Collections.Generic;

namespace TimesheetExpress.Interfaces
{
    public class LoadTrackSegmentEventArgs : System.EventArgs
    {
        public IEnumerable<Location> trackSegment;
    }
}
