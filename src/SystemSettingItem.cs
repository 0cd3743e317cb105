/*
 * Holds the user's timesheet view settings. Filter flags, grouping and day-range codes, period
 * start and distance unit are persisted in the base class, and the subclass adds JSON-ignored
 * properties for data-form editing. Most UI properties pass straight through to a base field and
 * raise change notification under their own name only. The index properties translate between
 * picker positions (FilterGrouping and FilterDayRange values) and the stored constants. Summary
 * flags combine the include-flags for filtering, and RefreshUI notifies every public property so
 * the form re-reads them all.
 */
using Newtonsoft.Json;
using Syncfusion.XForms.DataForm;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TimesheetExpress.Extensions;
using TimesheetExpress.ViewModels;
using Xamarin.Forms;

namespace TimesheetExpress
{
	public class SystemSettingItemBase : Models.TimesheetExpressData
	{
		// All base properties will not have UI Display Options and be read from db. UI counterparts created
		// below with UI display options and these properties are ignored with JsonIgnore Attribute.
		public bool FilterIncludesApproved { get; set; }
		public bool FilterIncludesBillable { get; set; }
		public bool FilterIncludesBreaks { get; set; }
		public bool FilterIncludesExpenses { get; set; }
		public bool FilterIncludesImages { get; set; }
		public bool FilterIncludesJobs { get; set; }
		public bool FilterIncludesLiveTrack { get; set; }
		public bool FilterIncludesNotes { get; set; }
		public bool FilterIncludesOther { get; set; }
		public bool FilterIncludesPending { get; set; }
		public bool FilterIncludesSubmitted { get; set; }
		public bool FilterIncludesWorkedHours { get; set; }
		public int FilterGroupMode { get; set; }
		public int FilterVisibleDays { get; set; }
		public DateTimeOffset PeriodStartDateUTC { get; set; }
		public string PeriodStartDayOfWeekDescription { get; set; }
		public int PeriodStartDayOfWeekIndex { get; set; }
		public bool ShiftReminderEnabled { get; set; }
		public bool UsesKms { get; set; }
		public int WeeksInPeriod { get; set; }
		public int WeeksInPeriodIndex { get; set; }
	}

	public class SystemSettingItem : SystemSettingItemBase
	{
		/// <summary>
		/// A new item starts with all twelve include-flags on. The two index setters then turn
		/// position 0 into stored constants through their enum casts and fallbacks, so the initial
		/// FilterVisibleDays and FilterGroupMode follow whichever enum members have value 0; these
		/// setters also raise notifications during construction.
		/// </summary>
		public SystemSettingItem()
		{
			FilterIncludesApproved = true;
			FilterIncludesBillable = true;
			FilterIncludesBreaks = true;
			FilterIncludesExpenses = true;
			FilterIncludesImages = true;
			FilterIncludesJobs = true;
			FilterIncludesLiveTrack = true;
			FilterIncludesOther = true;
			FilterIncludesPending = true;
			FilterIncludesNotes = true;
			FilterIncludesSubmitted = true;
			FilterIncludesWorkedHours = true;
			FilterVisibleDaysIndex = 0;
			FilterGroupModeIndex = 0;
		}

		public override void RefreshUI()
		{
			// Reflection covers every public property, persisted base ones and UI wrappers alike,
			// so bindings to either name are refreshed.
			foreach (var property in this.GetType().GetProperties())
			{
				NotifyPropertyChanged(property.Name);
			}
		}

		[JsonIgnore]
		public bool AnyFilterOnOptions
		{
			get
			{
				// True if any of the nine content-type flags is on; the three status flags
				// (pending, submitted, approved) are checked separately by AnyFilterOnStatus.
				return FilterIncludesWorkedHours ||
						FilterIncludesBreaks ||
					   FilterIncludesExpenses ||
					   FilterIncludesBillable ||
					   FilterIncludesOther ||
					   FilterIncludesNotes ||
					   FilterIncludesLiveTrack ||
					   FilterIncludesImages ||
					   FilterIncludesJobs;
			}
		}
		[JsonIgnore]
		public bool AnyFilterOnStatus
		{
			get
			{
				return FilterIncludesPending ||
					   FilterIncludesSubmitted ||
					   FilterIncludesApproved;
			}
		}
		[JsonIgnore]
		public bool AllFiltersEnabled
		{
			get
			{
				// All twelve flags are required, content and status together, so clearing any one
				// of them makes this false.
				return FilterIncludesWorkedHours &&
					   FilterIncludesExpenses &&
					   FilterIncludesBillable &&
					   FilterIncludesOther &&
					   FilterIncludesNotes &&
					   FilterIncludesLiveTrack &&
					   FilterIncludesImages &&
					   FilterIncludesJobs &&
					   FilterIncludesPending &&
					   FilterIncludesSubmitted &&
					   FilterIncludesApproved &&
					   FilterIncludesBreaks;
			}
		}
		[JsonIgnore]
		public DateTime CurrentWeekStartDate
		{
			// The target weekday comes from PeriodStartDate, converted by FromMonday, and is
			// passed with DateTime.Today to CalculatePeriodStartDate.
			get { return DateTime.Today.CalculatePeriodStartDate((DayOfWeek)PeriodStartDate.DayOfWeek.FromMonday()); }
		}
		[JsonIgnore]
		public DateTime CurrentWeekStopDate
		{
			// The stop is always seven days after the start, whatever WeeksInPeriod holds; a
			// Monday start gives the following Monday.
			get { return CurrentWeekStartDate.AddDays(7); }
		}
		[JsonIgnore]
		[DisplayOptions(ColumnSpan = 9)]
		public int DistanceUnitIndexLookup
		{
			get
			{
				// Position 0 means kilometres and position 1 the other unit; any non-zero value
				// written to the setter also selects the other unit.
				if (UsesKms == true)
					return 0;
				else
					return 1;
			}
			set
			{
				if (value == 0)
				{
					UsesKms = true;
				}
				else
				{
					UsesKms = false;
				}
				// Both names are raised because the same choice is bound through UsesKms and
				// through this index.
				NotifyPropertyChanged("UsesKms");
				NotifyPropertyChanged("DistanceUnitIndexLookup");
			}
		}
		[JsonIgnore]
		public int FilterGroupModeIndex
		{
			get
			{
				// Any stored code that matches no case shows as Expanded, because default shares
				// that case.
				switch (FilterGroupMode)
				{
					case ConstFilterGrouping.EXPANDED:
					default:
						return (int)FilterGrouping.Expanded;
					case ConstFilterGrouping.WEEKLY:
						return (int)FilterGrouping.Weekly;
					case ConstFilterGrouping.DAILY:
						return (int)FilterGrouping.Daily;
				}
			}
			set
			{
				// An index outside the enum falls back to EXPANDED; only this property's name is
				// notified, not FilterGroupMode.
				switch ((FilterGrouping)value)
				{
					case FilterGrouping.Expanded:
					default:
						FilterGroupMode = ConstFilterGrouping.EXPANDED;
						break;
					case FilterGrouping.Weekly:
						FilterGroupMode = ConstFilterGrouping.WEEKLY;
						break;
					case FilterGrouping.Daily:
						FilterGroupMode = ConstFilterGrouping.DAILY;
						break;
				}
				NotifyPropertyChanged("FilterGroupModeIndex");
			}
		}
		[JsonIgnore]
		[DisplayOptions(ColumnSpan = 3)]
		public bool FilterIncludesApprovedUI
		{
			// Each UI flag below reads and writes its persisted twin directly and notifies only
			// its own name, so a binding to the base property hears of the change only when
			// RefreshUI runs.
			get { return FilterIncludesApproved; }
			set
			{
				FilterIncludesApproved = value;
				NotifyPropertyChanged("FilterIncludesApprovedUI");
			}
		}
		[JsonIgnore]
		[DisplayOptions(ColumnSpan = 3)]
		public bool FilterIncludesBillableUI
		{
			get { return FilterIncludesBillable; }
			set
			{
				FilterIncludesBillable = value;
				NotifyPropertyChanged("FilterIncludesBillableUI");
			}
		}
		[JsonIgnore]
		[DisplayOptions(ColumnSpan = 3)]
		public bool FilterIncludesExpensesUI
		{
			get { return FilterIncludesExpenses; }
			set
			{
				FilterIncludesExpenses = value;
				NotifyPropertyChanged("FilterIncludesExpensesUI");
			}
		}
		[JsonIgnore]
		[DisplayOptions(ColumnSpan = 3)]
		public bool FilterIncludesImagesUI
		{
			get { return FilterIncludesImages; }
			set
			{
				FilterIncludesImages = value;
				NotifyPropertyChanged("FilterIncludesImagesUI");
			}
		}
		[JsonIgnore]
		[DisplayOptions(ColumnSpan = 3)]
		public bool FilterIncludesJobsUI
		{
			get { return FilterIncludesJobs; }
			set
			{
				FilterIncludesJobs = value;
				NotifyPropertyChanged("FilterIncludesJobsUI");
			}
		}
		[JsonIgnore]
		[DisplayOptions(ColumnSpan = 3)]
		public bool FilterIncludesLiveTrackUI
		{
			get { return FilterIncludesLiveTrack; }
			set
			{
				FilterIncludesLiveTrack = value;
				NotifyPropertyChanged("FilterIncludesLiveTrackUI");
			}
		}
		[JsonIgnore]
		[DisplayOptions(ColumnSpan = 3)]
		public bool FilterIncludesNotesUI
		{
			get { return FilterIncludesNotes; }
			set
			{
				FilterIncludesNotes = value;
				NotifyPropertyChanged("FilterIncludesNotesUI");
			}
		}
		[JsonIgnore]
		[DisplayOptions(ColumnSpan = 3)]
		public bool FilterIncludesOtherUI
		{
			get { return FilterIncludesOther; }
			set
			{
				FilterIncludesOther = value;
				NotifyPropertyChanged("FilterIncludesOtherUI");
			}
		}
		[JsonIgnore]
		[DisplayOptions(ColumnSpan = 3)]
		public bool FilterIncludesPendingUI
		{
			get { return FilterIncludesPending; }
			set
			{
				FilterIncludesPending = value;
				NotifyPropertyChanged("FilterIncludesPendingUI");
			}
		}
		[JsonIgnore]
		[DisplayOptions(ColumnSpan = 3)]
		public bool FilterIncludesSubmittedUI
		{
			get { return FilterIncludesSubmitted; }
			set
			{
				FilterIncludesSubmitted = value;
				NotifyPropertyChanged("FilterIncludesSubmittedUI");
			}
		}
		[JsonIgnore]
		[DisplayOptions(ColumnSpan = 3)]
		public bool FilterIncludesWorkedHoursUI
		{
			get { return FilterIncludesWorkedHours; }
			set
			{
				FilterIncludesWorkedHours = value;
				NotifyPropertyChanged("FilterIncludesWorkedHoursUI");
			}
		}
		[JsonIgnore]
		[DisplayOptions(ColumnSpan = 3)]
		public bool FilterIncludesBreaksUI
		{
			get { return FilterIncludesBreaks; }
			set
			{
				FilterIncludesBreaks = value;
				NotifyPropertyChanged("FilterIncludesBreaksUI");
			}
		}
		[JsonIgnore]
		public int FilterVisibleDaysIndex
		{
			get
			{
				// Stored codes map to picker positions, and an unknown code shows as the
				// last-7-days position instead of failing.
				switch (FilterVisibleDays)
				{
					case ConstFilterDayRange.TODAY:
						return (int)FilterDayRange.Today;
					case ConstFilterDayRange.LAST_7_DAYS:
						return (int)FilterDayRange.Last7Days;
					case ConstFilterDayRange.LAST_14_DAYS:
						return (int)FilterDayRange.Last14Days;
					case ConstFilterDayRange.LAST_21_DAYS:
						return (int)FilterDayRange.Last21Days;
					case ConstFilterDayRange.LAST_28_DAYS:
						return (int)FilterDayRange.Last28Days;
					case ConstFilterDayRange.LAST_30_DAYS:
						return (int)FilterDayRange.Last30Days;
					case ConstFilterDayRange.LAST_60_DAYS:
						return (int)FilterDayRange.Last60Days;
					case ConstFilterDayRange.ALL:
						return (int)FilterDayRange.All;
					default:
						return (int)FilterDayRange.Last7Days;
				}
			}
			set
			{
				// An out-of-range index stores LAST_7_DAYS, matching the getter's fallback, so a
				// bad value round-trips to the same choice.
				switch ((FilterDayRange)value)
				{
					case FilterDayRange.Today:
						FilterVisibleDays = ConstFilterDayRange.TODAY;
						break;
					case FilterDayRange.Last7Days:
						FilterVisibleDays = ConstFilterDayRange.LAST_7_DAYS;
						break;
					case FilterDayRange.Last14Days:
						FilterVisibleDays = ConstFilterDayRange.LAST_14_DAYS;
						break;
					case FilterDayRange.Last21Days:
						FilterVisibleDays = ConstFilterDayRange.LAST_21_DAYS;
						break;
					case FilterDayRange.Last28Days:
						FilterVisibleDays = ConstFilterDayRange.LAST_28_DAYS;
						break;
					case FilterDayRange.Last30Days:
						FilterVisibleDays = ConstFilterDayRange.LAST_30_DAYS;
						break;
					case FilterDayRange.Last60Days:
						FilterVisibleDays = ConstFilterDayRange.LAST_60_DAYS;
						break;
					case FilterDayRange.All:
						FilterVisibleDays = ConstFilterDayRange.ALL;
						break;
					default:
						FilterVisibleDays = ConstFilterDayRange.LAST_7_DAYS;
						break;
				}
				NotifyPropertyChanged("FilterVisibleDaysIndex");
			}
		}
		[JsonIgnore]
		[DisplayOptions(ColumnSpan = 4)]
		public DateTime PeriodStartDate
		{
			// DateTimeOffset.Date gives the calendar date of the stored clock time without
			// applying any offset, so a value saved under another offset keeps its original day.
			get { return PeriodStartDateUTC.Date; }
			set
			{
				// The time of day is dropped before storing, so the period always starts at
				// midnight; the offset comes from the implicit DateTime conversion and therefore
				// from the value's Kind.
				PeriodStartDateUTC = value.Date + new TimeSpan(0, 0, 0);
				NotifyPropertyChanged();
			}
		}
		[JsonIgnore]
		[DisplayOptions(ColumnSpan = 5)]
		public string PeriodStartDayOfWeekDescriptionUI
		{
			get { return PeriodStartDayOfWeekDescription; }
			set
			{
				PeriodStartDayOfWeekDescription = value;

				NotifyPropertyChanged("PeriodStartDayOfWeekDescriptionUI");
			}
		}
		[JsonIgnore]
		[DisplayOptions(ColumnSpan = 9)]
		public int WeeksInPeriodIndexLookup
		{
			// Passes the index through unchanged, with no range check, and does not update
			// WeeksInPeriod.
			get { return WeeksInPeriodIndex; }
			set
			{
				WeeksInPeriodIndex = value;
				NotifyPropertyChanged("WeeksInPeriodIndexLookup");
			}
		}

		/// <summary>
		/// CallerMemberName supplies the property name when PeriodStartDate's setter calls this
		/// without an argument.
		/// </summary>
		public override void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
		{
			base.NotifyPropertyChanged(propertyName);
		}
		public override IEnumerable GetErrors(string propertyName)
		{
			// Each call resets the error state; a named property gets an empty list and a null
			// name gets null.
			Errors = new List<string>();
			HasErrors = false;

			if (propertyName != null)
			{
				return Errors;
			}
			else
			{
				return null;
			}
		}
	}
}
