/*
 * Carries a geolocator Position together with its address, both as one formatted string and as
 * separate parts; every field is a plain, settable field.
 */
using System;

using Plugin.Geolocator.Abstractions;

namespace TimesheetExpress.Interfaces
{
    public class AddressChangedEventArgs : EventArgs
    {
        public Position position;
        public string currentAddress;
        public string subThoroughfare; // Street Number
        public string thoroughfare; // Street
        public string locality; // City
        public string adminArea; // State
        public string postalCode;
    }
}
