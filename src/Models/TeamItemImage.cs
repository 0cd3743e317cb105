/*
 * Holds one team's image together with its team id and a timestamp. The base class carries the
 * serialized fields, and TeamItemImage adds a [JsonIgnore] DateTime wrapper over the timestamp.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;


namespace TimesheetExpress.Models
{
    public class TeamItemImageBase : TimesheetExpressData
    {
        public string TeamId
        {
            get;
            set;
        }
        public string TeamImage
        {
            get;
            set;
        }
        public DateTimeOffset TeamImageDateTimeUTC
        {
            get;
            set;
        }

    }

    public class TeamItemImage : TeamItemImageBase
    {
        /// <summary>
        /// Reading gives the DateTimeOffset's clock time with the offset dropped. Writing converts
        /// the DateTime implicitly, then raises a notification under this wrapper's name.
        /// </summary>
        [JsonIgnore]
        public DateTime TeamImageDateTime
        {
            get
            {
                return TeamImageDateTimeUTC.DateTime;
            }

            set
            {
                TeamImageDateTimeUTC = value;
                NotifyPropertyChanged();
            }
        }

        public override System.Collections.IEnumerable GetErrors(string propertyName)
        {
            // Resets the error state on every call. A null name yields null; any other name gets
            // an empty list.
            Errors = new List<string>();
            HasErrors = false;

            if (propertyName == null)
            {
                return null;
            }

            return Errors;
        }
        public override void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
        {
            base.NotifyPropertyChanged(propertyName);
        }

    }
}
