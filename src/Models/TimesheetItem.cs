using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using TimesheetExpress.Helpers;
using TimesheetExpress.Extensions;
using System.ComponentModel.DataAnnotations;
using Binateq.GpsTrackFilter;
/// <summary>
/// Timesheet item (client/server coordinated database table definition for Timesheet)
/// </summary>
namespace TimesheetExpress.Models
{
    public class TimesheetItem : TimesheetItemBase
    {

        bool timesheetIsSaving;

        public TimesheetItem()
        {
            IsVisible = true;
        }

        /// <summary>
        /// Calculate all totals
        /// </summary>
        public void CalculateTotals()
        {
            try
            {
                TimesheetBreakHoursMinsUnpaid = TimesheetStartDateTime - TimesheetStartDateTime;
                TimesheetExpenseTotalAmount = 0;

                TimesheetWorkedHoursMins = TimesheetStopDateTimeUTC - TimesheetStartDateTimeUTC - TimesheetBreakHoursMinsUnpaid;
            }
            catch (Exception ex)
            {
            }

        }

        /// <summary>
        /// Calculate track info
        /// </summary>
        /// <param name="usesKms">If set to <c>true</c> uses kms.</param>
        public bool CalculateTrackInfo(bool usesKms = false)
        {

            var locationIndex = 0;

            var totalGPSDistance = 0.0; // kms or miles
            var minLatitude = 200.0;
            var maxLatitude = -200.0;
            var minLongitude = 200.0;
            var maxLongitude = -200.0;

            if (TimesheetTrack != null && TimesheetTrack.Count() > 1)
            { 

                foreach (var location in TimesheetTrack)
                {
                    if (location.Latitude < minLatitude) minLatitude = location.Latitude;
                    if (location.Latitude > maxLatitude) maxLatitude = location.Latitude;
                    if (location.Longitude < minLongitude) minLongitude = location.Longitude;
                    if (location.Longitude > maxLongitude) maxLongitude = location.Longitude;

                    if (locationIndex > 0) {
                        var loc1 = TimesheetTrack.ElementAtOrDefault(locationIndex - 1);
                        var endLocation = new Position(loc1.Latitude, loc1.Longitude);

                        var loc2 = TimesheetTrack.ElementAtOrDefault(locationIndex);
                        var startLocation = new Position(loc2.Latitude, loc2.Longitude);

                        double distance = MapHelper.CalculateDistance(startLocation, endLocation, usesKms);
                        if (!double.IsNaN(distance)) totalGPSDistance += distance;
                    }

                    locationIndex++;
                }

                var startTime = TimesheetTrack.ElementAtOrDefault(0).Timestamp;
                var stopTime = TimesheetTrack.ElementAtOrDefault(locationIndex - 1).Timestamp;
                TimesheetTrackHoursMins = stopTime - startTime;
                TimesheetTrackDistance = totalGPSDistance;
                TimesheetTrackNorthWestLatitude = minLatitude;
                TimesheetTrackNorthWestLongitude = minLongitude;
                TimesheetTrackSouthEastLatitude = maxLatitude;
                TimesheetTrackSouthEastLongitude = maxLongitude;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Refresh UI
        /// </summary>
        public override void RefreshUI()
        {
            // Required on main thread for some components of the APK to refresh work properly, e.g. when updating controls directly from Azure
            Device.BeginInvokeOnMainThread(() => {

                foreach (var pr in this.GetType().GetProperties())
                {
                    NotifyPropertyChanged(pr.Name);
                }

            });
        }


        /// <summary>
        /// Refreshes the activity UI.
        /// </summary>
        public void RefreshActivityUI()
        {

            NotifyPropertyChanged("ActiveTimesheetStartStopTimeDescription");
            NotifyPropertyChanged("ActiveTimesheetStarted");
            NotifyPropertyChanged("ActiveTimesheetStopped");

            NotifyPropertyChanged("ActiveTimesheetWorkedHoursMinsDescription");
            NotifyPropertyChanged("ActiveTimesheetWorkedHoursFontAttributes");
            NotifyPropertyChanged("ActiveTimesheetWorkedHoursFontSize");
            NotifyPropertyChanged("ActiveTimesheetWorkedHoursTextColor"); 
        }

        [Syncfusion.XForms.DataForm.DisplayOptions(ColumnSpan = 12)]
        [JsonIgnore]
        public string CategoryDescriptionUI
        {
            get { return CategoryDescription; }
            set
            {
                CategoryDescription = value;
                NotifyPropertyChanged("CategoryDescription");
            }
        }
        [Syncfusion.XForms.DataForm.DisplayOptions(ColumnSpan = 8)]
        [JsonIgnore]
        public string CategoryIdLookup
        {
            get { return CategoryId; }
            set
            {
                CategoryId = value;
                NotifyPropertyChanged("CategoryIdLookup");
            }
        }


        [Syncfusion.XForms.DataForm.DisplayOptions(ColumnSpan = 6)]
        [JsonIgnore]
        public bool TimesheetIsBillableUI
        {
            get { return TimesheetIsBillable; }
            set
            {
                TimesheetIsBillable = value;
            }
        }

        [Syncfusion.XForms.DataForm.DisplayOptions(ColumnSpan = 6)]
        [JsonIgnore]
        public bool TimesheetIsExpenseUI
        {
            get { return TimesheetIsExpense; }
            set
            {
                TimesheetIsExpense = value;
                NotifyPropertyChanged("TimesheetIsExpenseUI");
            }
        }

        [Syncfusion.XForms.DataForm.DisplayOptions(ColumnSpan = 6)]
        [JsonIgnore]
        public bool TimesheetIsJobUI
        {
            get { return TimesheetIsJob; }
            set
            {
                TimesheetIsJob = value;
                NotifyPropertyChanged("TimesheetIsJobUI");
            }
        }

        [Syncfusion.XForms.DataForm.DisplayOptions(ColumnSpan = 6)]
        [JsonIgnore]
        public bool TimesheetIncludesTaxUI
        {
            get { return TimesheetIncludesTax; }
            set
            {
                TimesheetIncludesTax = value;
            }
        }        

        [Syncfusion.XForms.DataForm.DisplayOptions(ColumnSpan = 6)]
        [JsonIgnore]
        public int TimesheetApprovalStatusLookup
        {
            get { return TimesheetApprovalStatus; }
            set
            {
                TimesheetApprovalStatus = value;
                NotifyPropertyChanged("TimesheetApprovalStatusLookup");
            }
        }

        [DataType(DataType.MultilineText)]
        [Syncfusion.XForms.DataForm.DisplayOptions(RowSpan = 2, ColumnSpan = 16)]
        [JsonIgnore]
        public string TimesheetNotesGeneralMulti
        {
            get { return TimesheetNotesGeneral; }
            set
            {
                TimesheetNotesGeneral = value;
                NotifyPropertyChanged("TimesheetNotesGeneralMulti");
            }
        }

        [DataType(DataType.MultilineText)]
        [Syncfusion.XForms.DataForm.DisplayOptions(RowSpan = 2, ColumnSpan = 16)]
        [JsonIgnore]
        public string TimesheetNotesIncidentMulti
        {
            get { return TimesheetNotesIncident; }
            set
            {
                TimesheetNotesIncident = value;
                NotifyPropertyChanged("TimesheetNotesIncidentMulti");
            }
        }



        [Syncfusion.XForms.DataForm.DisplayOptions(ColumnSpan = 4)]
        [JsonIgnore]
        public decimal TimesheetRateUI
        {
            get { return TimesheetRate; }
            set
            {
                TimesheetRate = value;
                NotifyPropertyChanged("TimesheetRateUI");
            }
        }
         
        [Syncfusion.XForms.DataForm.DisplayOptions(ColumnSpan = 6)]
        [DataType(DataType.Date)]
        [JsonIgnore]
        public DateTime TimesheetStartDate
        {
            get { return TimesheetStartDateTimeUTC.Date; }
            set
            {
                TimesheetStartDateTimeUTC = value.Date + TimesheetStartDateTimeUTC.TimeOfDay;
                NotifyPropertyChanged("TimesheetStartDate");
            }
        }
        [Syncfusion.XForms.DataForm.DisplayOptions(ColumnSpan = 4)]
        [DataType(DataType.Time)]
        [JsonIgnore]
        public TimeSpan TimesheetStartTime
        {
            get { return TimesheetStartDateTimeUTC.TimeOfDay; }
            set
            {
                TimesheetStartDateTimeUTC = TimesheetStartDateTimeUTC.Date + new TimeSpan(value.Hours, value.Minutes, 0);
                NotifyPropertyChanged("TimesheetStartTime");
            }
        }


        [Syncfusion.XForms.DataForm.DisplayOptions(ColumnSpan = 6)]
        [DataType(DataType.Time)]
        [JsonIgnore]
        public DateTime TimesheetStartTimeUI
        {
            get { return TimesheetStartDateTimeUTC.DateTime; }
            set
            {
                TimesheetStartDateTimeUTC = TimesheetStartDateTimeUTC.Date + new TimeSpan(value.TimeOfDay.Hours, value.TimeOfDay.Minutes, 0);
                NotifyPropertyChanged("TimesheetStartTimeUI");
            }
        }


        [Syncfusion.XForms.DataForm.DisplayOptions(ColumnSpan = 6)]
        [DataType(DataType.Date)]
        [JsonIgnore]
        public DateTime TimesheetStopDate
        {
            get { return TimesheetStopDateTimeUTC.Date; }
            set
            {
                TimesheetStopDateTimeUTC = value.Date + TimesheetStopDateTimeUTC.TimeOfDay;
                NotifyPropertyChanged("TimesheetStopDate");
            }
        }

        [Syncfusion.XForms.DataForm.DisplayOptions(ColumnSpan = 4)]
        [DataType(DataType.Time)]
        [JsonIgnore]
        public TimeSpan TimesheetStopTime
        {
            get { return TimesheetStopDateTimeUTC.TimeOfDay; }
            set
            {
                TimesheetStopDateTimeUTC = TimesheetStopDateTimeUTC.Date + new TimeSpan(value.Hours, value.Minutes, 0);
                NotifyPropertyChanged("TimesheetStopTime");
            }
        }

        [Syncfusion.XForms.DataForm.DisplayOptions(ColumnSpan = 6)]
        [DataType(DataType.Time)]
        [JsonIgnore]
        public DateTime TimesheetStopTimeUI
        {
            get { return TimesheetStopDateTimeUTC.DateTime; }
            set
            {
                TimesheetStopDateTimeUTC = TimesheetStopDateTimeUTC.Date + new TimeSpan(value.TimeOfDay.Hours, value.TimeOfDay.Minutes, 0);
                NotifyPropertyChanged("TimesheetStopTimeUI");
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is active timesheet started.
        /// </summary>
        /// <value><c>true</c> if this instance is active timesheet started; otherwise, <c>false</c>.</value>
        [JsonIgnore]
        public bool ActiveTimesheetStarted
        {
            get { return (TimesheetStatus == (int)ActiveStatus.Started && (!TimesheetIsExpense || TimesheetIsLiveTrack)); }
        }


        /// <summary>
        /// Gets a value indicating whether this instance is active timesheet stopped.
        /// </summary>
        /// <value><c>true</c> if this instance is active timesheet stopped; otherwise, <c>false</c>.</value>
        [JsonIgnore]
        public bool ActiveTimesheetStopped
        {
            get { return (TimesheetStatus != (int)ActiveStatus.Started); }
        }

        /// <summary>
        /// Gets the active timesheet start stop time description.
        /// </summary>
        /// <value>The active timesheet start stop time description.</value>
        [JsonIgnore]
        public string ActiveTimesheetStartStopTimeDescription
        {
            get
            {
                try
                {
                    if (TimesheetIsExpense)
                    {
                        return TimesheetStartDateTimeUTC.ToString("HH\\:mm") + "  " + TimesheetRate.ToString("C");
                    }

                    switch ((ActiveStatus)TimesheetStatus)
                    {
                        case ActiveStatus.Started:
                            return TimesheetStartDateTimeUTC.ToString("HH\\:mm") + " - Started";
                        case ActiveStatus.Stopped:
                            return TimesheetStartDateTimeUTC.ToString("HH\\:mm") + " - " + TimesheetStopDateTimeUTC.ToString("HH\\:mm");
                        default:
                            return TimesheetStartDateTimeUTC.ToString("HH\\:mm") + " - " + TimesheetStopDateTimeUTC.ToString("HH\\:mm");
                    }
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Gets the active timesheet worked hours font attributes.
        /// </summary>
        /// <value>The active timesheet worked hours font attributes.</value>
        [JsonIgnore]
        public FontAttributes ActiveTimesheetWorkedHoursFontAttributes
        {
            get { return (TimesheetStatus == (int)ActiveStatus.Started) ? FontAttributes.Bold : FontAttributes.None; }
        }

        /// <summary>
        /// Gets the size of the active timesheet worked hours font.
        /// </summary>
        /// <value>The size of the active timesheet worked hours font.</value>
        [JsonIgnore]
        public double ActiveTimesheetWorkedHoursFontSize
        {
            get {
                switch ((ActiveStatus)TimesheetStatus)
                {
                    case ActiveStatus.Started:
                        return Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                    case ActiveStatus.Stopped:
                        return Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    default:
                        return Device.GetNamedSize(NamedSize.Small, typeof(Label));
                }
            }
        }

        /// <summary>
        /// Gets the active timesheet worked hours mins description.
        /// </summary>
        /// <value>The active timesheet worked hours mins description.</value>
        [JsonIgnore]
        public string ActiveTimesheetWorkedHoursMinsDescription
        {
            get
            {
                try
                {
                    var worked = new TimeSpan(0, 0, 0);
                    var now = DateTime.Now;

                    switch ((ActiveStatus)TimesheetStatus)
                    {
                        case ActiveStatus.Started:
                            worked = now - TimesheetStartDateTime;
                            break;
                        case ActiveStatus.Stopped:
                            worked = TimesheetStopDateTime - TimesheetStartDateTime;
                            break;
                    }

                    return string.Format("{0:00}", worked.Days * 24 + worked.Hours) + ":" + string.Format("{0:00}", worked.Minutes) + ":" + string.Format("{0:00}", worked.Seconds);
                }
                catch (Exception)
                {
                    return "00:00:00";
                }
            }
        }

        /// <summary>
        /// Gets the active timesheet worked hours text color.
        /// </summary>
        /// <value>The active timesheet worked hours text color.</value>
        [JsonIgnore]
        public Color ActiveTimesheetWorkedHoursTextColor
        {
            get {
                switch (TimesheetStatus)
                {
                    case (int)ActiveStatus.Started:
                        return Colors.SecondaryDark;
                    case (int)ActiveStatus.Stopped:
                        return Colors.ListItemTextColor;
                    default:
                        return Colors.ListItemTextColor;
                }
            }
        }

        /// <summary>
        /// Gets or sets the category sort option.
        /// </summary>
        /// <value>The category sort.</value>
        [JsonIgnore]
        public string CategoryDescriptionSort {get;set;}

        /// <summary>
        /// Gets or sets the parent object.
        /// </summary>
        /// <value>The parent object</value>
        [JsonIgnore]
        public object Parent {get;set;}

        /// <summary>
        /// Gets or sets the parent identifier.
        /// </summary>
        /// <value>The parent identifier.</value>
        [JsonIgnore]
        public string ParentId { get; set; }


		/// <summary>
		/// Gets the timesheet approval status color.
		/// </summary>
		/// <value>The timesheet approval status color.</value>
		[JsonIgnore]
		public string TimesheetApprovalStatusColor
		{
			get {
				switch ((ApprovalStatus)TimesheetApprovalStatus)
				{
					case ApprovalStatus.Pending:
						return "Tomato";
					case ApprovalStatus.Submitted:
						return "#e5a330";
					case ApprovalStatus.Approved:
						return "Green";
					default:
						return "Tomato";
				}
			}
		}

		/// <summary>
		/// Gets the timesheet approval status description.
		/// </summary>
		/// <value>The timesheet approval status description.</value>
		[JsonIgnore]
		public string TimesheetApprovalStatusDescription
		{
			get {
				switch ((ApprovalStatus)TimesheetApprovalStatus)
				{
					case ApprovalStatus.Pending:
						return "PENDING";
					case ApprovalStatus.Submitted:
						return "SUBMITTED";
					case ApprovalStatus.Approved:
						return "APPROVED";
					default:
						return "PENDING";
				}
			}
		}

		/// <summary>
		/// Gets the timesheet approval status font attributes.
		/// </summary>
		/// <value>The timesheet approval status font attributes.</value>
		[JsonIgnore]
		public FontAttributes TimesheetApprovalStatusFontAttributes
		{
			get {
				switch ((ApprovalStatus)TimesheetApprovalStatus)
				{
					case ApprovalStatus.Pending:
						return FontAttributes.None;
					case ApprovalStatus.Submitted:
						return FontAttributes.None;
					case ApprovalStatus.Approved:
						return FontAttributes.None;
					default:
						return FontAttributes.None;
				}
			}
		}


        /// <summary>
        /// Gets the timesheet unpaid break hrs/mins description.
        /// </summary>
        /// <value>The timesheet break hrs/mins description.</value>
        [JsonIgnore]
        public string TimesheetBreakHoursMinsDescription
        {
            get { return "No Break"; }
        }



        /// <summary>
        /// Gets or sets the timesheet unpaid break hrs/mins details.
        /// </summary>
        /// <value>The timesheet unpaid break hrs/mins.</value>
        [JsonIgnore]
        public TimeSpan TimesheetBreakHoursMinsUnpaid
        {
            get { return new TimeSpan(TimesheetBreakUnpaidTicks); }
            set { TimesheetBreakUnpaidTicks = value.Ticks; }
        }


        /// <summary>
        /// Gets or sets the timesheet expense total amount.
        /// </summary>
        /// <value>The timesheet expense total amount.</value>
        [JsonIgnore]
        public decimal TimesheetExpenseTotalAmount
        {
            get; set;
        }

        /// <summary>
        /// Gets the timesheet expense total description.
        /// </summary>
        /// <value>The timesheet expense total description.</value>
        [JsonIgnore]
        public string TimesheetExpenseTotalDescription
        {
            get { return "No Expenses"; }
        }



        /// <summary>
        /// Gets or sets a value indicating whether this instance has children.
        /// </summary>
        /// <value><c>true</c> if this instance has children; otherwise, <c>false</c>.</value>
        [JsonIgnore]
        public bool TimesheetHasChildren { get; set; }


        /// <summary>
        /// Has children icon color.
        /// </summary>
        /// <value>The color of the project icon.</value>
        [JsonIgnore]
        public Color TimesheetHasChildrenIconColor
        {
            get { return Colors.PrimaryLight; }
        }


        /// <summary>
        /// Gets a value indicating whether this instance has image.
        /// </summary>
        /// <value><c>true</c> if this instance has image; otherwise, <c>false</c>.</value>
        [JsonIgnore]
        public bool TimesheetHasImage
        {
            get { return !String.IsNullOrEmpty(TimesheetImageId); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has track.
        /// </summary>
        /// <value><c>true</c> if this instance has track; otherwise, <c>false</c>.</value>
        [JsonIgnore]
        public bool TimesheetHasTrack
        {
            get { return !String.IsNullOrEmpty(TimesheetTrackId); }
        }

        /// <summary>
        /// Project icon color.
        /// </summary>
        /// <value>The color of the project icon.</value>
        [JsonIgnore]
        public Color TimesheetIconColor {
            get { return Colors.PrimaryDark; }
        }

        /// <summary>
        /// Project Icon name.
        /// </summary>
        /// <value>The name of the project icon.</value>
        [JsonIgnore]
        public string TimesheetIconName
        {
            get
            {                
                if (TimesheetIsExpense)
                {
                    return "te-cheap-2";
                }
                else
                {                    
                    if (TimesheetIsBillable)
                    {
                        return "te-money";
                    }
                    else if (TimesheetIsJob)
                    {
                        return "te-contract";
                    }
                    else
                    {                        
                        switch (CategoryId) {
                            case "1":
                                return "te-timer";
                            case "2":
                                return "te-dining-room";
                            default:
                                return "te-list";
                        }
                    }
                }
            }
        }

		/// <summary>
		/// Project icon size.
		/// </summary>
		/// <value>The size of the project icon.</value>
		[JsonIgnore]
		public double TimesheetIconSize
		{
            get
            {
                switch (TimesheetLevel)
                {
                    case 0:
                        return 34;
                    case 1:
                        return 17;
                    case 2:
                        return 15;
                    default:
                        return 30;
                }
            }
		}

        /// <summary>
        /// Gets or sets the timesheet image.
        /// </summary>
        /// <value>The timesheet image.</value>
        [JsonIgnore]
        public string TimesheetImage { get; set; }


        /// <summary>
        /// Gets or sets a value indicating whether this instance is saving.
        /// </summary>
        /// <value><c>true</c> if this instance is saving; otherwise, <c>false</c>.</value>
        [JsonIgnore]
        public bool TimesheetIsSaving
        {
            get { return timesheetIsSaving; }
            set
            {
                timesheetIsSaving = value;
                NotifyPropertyChanged("TimesheetIsSaving");
            }
        }

        /// <summary>
        /// Gets or sets the level of the timesheet.
        /// </summary>
        /// <value>The level of the timesheet.</value>
        [JsonIgnore]
        public int TimesheetLevel { get; set; }

        /// <summary>
        /// Timesheet level margin.
        /// </summary>
        /// <value>The project level margin.</value>
        [JsonIgnore]
        public Thickness TimesheetLevelMargin
        {
            get { return new Thickness(0, 0, 0, 0); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is not expense.
        /// </summary>
        /// <value><c>true</c> if this instance is not expense; otherwise, <c>false</c>.</value>
        [JsonIgnore]
        public bool TimesheetNotExpense
        {
            get { return !TimesheetIsExpense; }
        }


        /// <summary>
        /// Project image color.
        /// </summary>
        /// <value>The color of the project image.</value>
        [JsonIgnore]
        public Color TimesheetSmallIconColor
        {
            get { return Colors.PrimaryDark; }
        }



        /// <summary>
        /// Gets or sets the timesheet start date.
        /// </summary>
        /// <value>The timesheet start date.</value>
        [JsonIgnore]
        public DateTime TimesheetStartDateTime
        {
            get { return TimesheetStartDateTimeUTC.DateTime; }
            set
            {
                TimesheetStartDateTimeUTC = value;
                NotifyPropertyChanged("TimesheetStartDateTime");
            }
        }

        /// <summary>
        /// Gets or sets the timesheet start date Clock only.
        /// </summary>
        /// <value>The timesheet start date clocked.</value>
        [JsonIgnore]
        public DateTime TimesheetStartDateTimeClocked
        {
            get { return TimesheetStartDateTimeClockedUTC.DateTime; }
            set
            {
                TimesheetStartDateTimeClockedUTC = value;              
                NotifyPropertyChanged("TimesheetStartDateTimeClocked");
            }
        }

        /// <summary>
        /// Gets the timesheet start date human description.
        /// </summary>
        /// <value>The start date description.</value>
		[JsonIgnore]
        public string TimesheetStartDateDescription
        {
            get { return TimesheetStartDate.Date.ToHumanDateMedium(); }
        }

        /// <summary>
        /// Gets the timesheet start date stringified.
        /// </summary>
        /// <value>The start date description.</value>
        [JsonIgnore]
        public string TimesheetStartPinDescription
        {
            get
            {
                try
                {
                    var description = "Started ";
                    var elapsed = DateTime.Now - TimesheetStartDateTime;
                    var days = elapsed.Days;
                    var hours = elapsed.Hours;
                    var minutes = elapsed.Minutes;

                    description = description + "\"" + TimesheetDescription + "\" ";

                    if (days > 0)
                    {
                        if (days == 1) description += "1 day ";
                        else description = description + days.ToString() + " days ";
                    }

                    if (days < 2 && hours > 0)
                    {
                        if (hours == 1) description += "1 hour ";
                        else description = description + hours.ToString() + " hrs ";
                    }

                    if (days == 0 && hours == 0 && minutes > 0)
                    {
                        if (minutes == 1) description += "1 minute ";
                        else description = description + minutes.ToString() + " mins ";
                    }

                    if (days == 0 && hours == 0 && minutes == 0) description += "< 1 min ago";
                    else description += "ago";

                    return description;
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Gets the timesheet start Date Stop Date stringified.
        /// </summary>
        /// <value>The start date description.</value>
        [JsonIgnore]
        public string TimesheetStartStopPinDescription
        {
            get
            {
                try
                {
                    string description;
                    TimeSpan elapsed;

                    if (TimesheetStatus == (int)ActiveStatus.Started)
                    {
                        description = "Started ";
                        elapsed = DateTime.Now - TimesheetStartDateTime;
                    }
                    else
                    {
                        description = "Stopped ";
                        elapsed = DateTime.Now - TimesheetStopDateTime;
                    }

                    var days = elapsed.Days;
                    var hours = elapsed.Hours;
                    var minutes = elapsed.Minutes;

                    description = description + "\"" + TimesheetDescription + "\" ";

                    if (days > 0)
                    {
                        if (days == 1) description += "1 day ";
                        else description = description + days.ToString() + " days ";
                    }

                    if (days < 2 && hours > 0)
                    {
                        if (hours == 1) description += "1 hour ";
                        else description = description + hours.ToString() + " hrs ";
                    }

                    if (days == 0 && hours == 0 && minutes > 0)
                    {
                        if (minutes == 1) description += "1 minute ";
                        else description = description + minutes.ToString() + " mins ";
                    }

                    if (days == 0 && hours == 0 && minutes == 0) description += "< 1 min ago";
                    else description += "ago";

                    return description;
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Gets the timesheet start date stringified.
        /// </summary>
        /// <value>The Start Date description.</value>
        [JsonIgnore]
        public string TimesheetStartStopTimeDescription
        {
            get
            {
                try
                {
                    if (TimesheetIsExpense)
                    {
                        return TimesheetStartDateTimeUTC.ToString("HH\\:mm") + "  " + TimesheetRate.ToString("C");
                    }

                    return TimesheetStartDateTimeUTC.ToString("HH\\:mm") + " - " + TimesheetStopDateTimeUTC.ToString("HH\\:mm");
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }


        /// <summary>
        /// Gets or sets the timesheet stop date.
        /// </summary>
        /// <value>The timesheet stop date.</value>
		[JsonIgnore]
        public DateTime TimesheetStopDateTime
        {
            get { return TimesheetStopDateTimeUTC.DateTime; }
            set
            {
                TimesheetStopDateTimeUTC = value;
                NotifyPropertyChanged("TimesheetStopDateTime");
            }
        }

        /// <summary>
        /// Gets or sets the timesheet stop date time actual clocked.
        /// </summary>
        /// <value>The timesheet stop date time clocked.</value>
        [JsonIgnore]
        public DateTime TimesheetStopDateTimeClocked
        {
            get { return TimesheetStopDateTimeClockedUTC.DateTime; }
            set
            {
                TimesheetStopDateTimeClockedUTC = value;
                NotifyPropertyChanged("TimesheetStopDateTimeClocked");
            }
        }

        /// <summary>
        /// Gets the timesheet stop date stringified.
        /// </summary>
        /// <value>The stop date description.</value>
        public string TimesheetStopPinDescription
        {
            get
            {
                try
                {
                    var description = "Stopped ";
                    var elapsed = DateTime.Now - TimesheetStopDateTime;
                    var days = elapsed.Days;
                    var hours = elapsed.Hours;
                    var minutes = elapsed.Minutes;

                    description = description + "\"" + TimesheetDescription + "\" ";

                    if (days > 0)
                    {
                        if (days == 1) description += "1 day ";
                        else description = description + days.ToString() + " days ";
                    }

                    if (days < 2 && hours > 0)
                    {
                        if (hours == 1) description += "1 hour ";
                        else description = description + hours.ToString() + " hrs ";
                    }

                    if (days == 0 && hours == 0 && minutes > 0)
                    {
                        if (minutes == 1) description += "1 minute ";
                        else description = description + minutes.ToString() + " mins ";
                    }

                    if (days == 0 && hours == 0 && minutes == 0) description += "< 1 min ago";
                    else description += "ago";

                    return description;
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        [JsonIgnore]
        public IEnumerable<Location> TimesheetTrack { get; set;}

        [JsonIgnore]
        public string TimesheetTrackData { get; set; }

        /// <summary>
        /// Set when TimesheetTrackData changed, so the next save writes or removes its track row.
        /// </summary>
        [JsonIgnore]
        public bool IsModifiedTrack { get; set; }

        /// <summary>
        /// Gets or sets the timesheet track duration.
        /// </summary>
        /// <value>TimeSpan of Timesheet Track.</value>
        [JsonIgnore]
        public TimeSpan TimesheetTrackHoursMins
        {
            get { return new TimeSpan(TimesheetTrackHoursMinsTicks); }
            set { TimesheetTrackHoursMinsTicks = value.Ticks; }
        }

        /// <summary>
        /// Gets or sets the timesheet hours/mins.
        /// </summary>
        /// <value>The timesheet hours/mins.</value>
        [JsonIgnore]
        public TimeSpan TimesheetWorkedHoursMins
        {
            get { return new TimeSpan(TimesheetWorkedTicks); }
            set { TimesheetWorkedTicks = value.Ticks; }
        }

        [JsonIgnore]
        public float TimesheetWorkedHoursMinsDecimal
        {
            get
            {
                var worked = new TimeSpan(TimesheetWorkedTicks);
                return worked.Days * 24 + worked.Hours + worked.Minutes/60f;
            }
        }

        [JsonIgnore]
        public string TimesheetWorkedHoursMinsDescription
        {
            get
            {
                try
                {
                    var worked = TimesheetWorkedHoursMins;
                    return string.Format("{0:00}", worked.Days * 24 + worked.Hours) + ":" + string.Format("{0:00}", worked.Minutes);
                }
                catch (Exception)
                {
                    return "00:00";
                }
            }
        }

        /// <summary>
        /// Timesheet Validation
        /// </summary>
        /// <returns>The errors.</returns>
        /// <param name="propertyName">Property name.</param>
        public override IEnumerable GetErrors(string propertyName)
        {
            Errors = new List<string>();
            HasErrors = false;

            if (propertyName == null)
            {
                return null;
            }

            if (IsAllowValidation)
            {
                if (propertyName == "TimesheetStartDate")
                {
                    if (!String.IsNullOrEmpty(TimesheetStartDate.ToString()) &&
                       ((TimesheetStopDateTime < TimesheetStartDateTime)))
                    {
                        Errors.Add("Start date/time must be less than stop date/time");
                        HasErrors = true;
                        return Errors;
                    }
                }

                if (propertyName == "TimesheetStartTimeUI")
                {
                    if (!String.IsNullOrEmpty(TimesheetStartTime.ToString()) &&
                       ((TimesheetStopDateTime < TimesheetStartDateTime)))
                    {
                        Errors.Add("Start date/time must be less than stop date/time");
                        HasErrors = true;
                        return Errors;
                    }
                }

                if (propertyName == "TimesheetStopDate")
                {
                    if (!String.IsNullOrEmpty(TimesheetStopDate.ToString()) &&
                       ((TimesheetStopDateTime < TimesheetStartDateTime)))
                    {
                        Errors.Add("Stop date/time must be greater than start date/time");
                        HasErrors = true;
                        return Errors;
                    }
                }

                if (propertyName == "TimesheetStopTimeUI")
                {
                    if (!String.IsNullOrEmpty(TimesheetStopTime.ToString()) &&
                       ((TimesheetStopDateTime < TimesheetStartDateTime))) 
                    {
                        Errors.Add("Stop date/time must be greater than start date/time");
                        HasErrors = true;
                        return Errors;
                    }
                }


            }
            return null;
        }

        /// <summary>
        /// Notifys the property changed.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        public override void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            base.NotifyPropertyChanged(propertyName);
        }
    }
}
