/*
 * Adds a local-time view of a track point's timestamp and change notification to the stored track
 * record. GetErrors clears the error state and never reports an error for any property.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace TimesheetExpress.Models
{
    public class TimesheetItemTrack : TimesheetItemTrackBase
    {
        [JsonIgnore]
        public DateTime TimesheetTrackDateTime { get { return TimesheetTrackDateTimeUTC.DateTime; } set { TimesheetTrackDateTimeUTC = value; NotifyPropertyChanged("TimesheetTrackDateTime"); } } 

        /// <summary>
        /// Clears earlier errors on every call. It returns null for a null property name and an
        /// empty list otherwise, so track records never fail validation.
        /// </summary>
        public override IEnumerable GetErrors(string propertyName)
        {
            Errors = new List<string>();
            HasErrors = false;

            if (propertyName == null) return null;

            return this.Errors;

        }

        public override void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            base.NotifyPropertyChanged(propertyName);
        }

}
}
