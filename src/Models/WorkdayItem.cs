/*
 * Models one workday shift for editing and display. Start, stop and break times live in the
 * inherited StartTimeUTC, StopTimeUTC, BreakStartTimeUTC and BreakStopTimeUTC as hours and minutes
 * on one fixed base day, and each time gets a TimeSpan view plus a DateTime view for pickers;
 * every member declared here is kept out of JSON. CalculateStartStop places those times on a given
 * week through DayOfWeekIndex, CalculateTotals turns them into TotalTicks, and GetErrors checks
 * one edited field against the others. The derived text, total and icon properties raise no change
 * events of their own, so RefreshUI notifies every property at once.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using TimesheetExpress.Helpers;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace TimesheetExpress.Models
{
    public class WorkdayItem : WorkdayItemBase
    {
        /// <summary>
        /// Break start day and moment within the week; like the other date fields below, these are
        /// only filled by CalculateStartStop and keep their previous values until it runs.
        /// </summary>
        [JsonIgnoreAttribute]
        public DateTime BreakStartDate;

        [JsonIgnoreAttribute]
        public DateTime BreakStartDateTime;

        [JsonIgnoreAttribute]
        public DateTime BreakStopDate;

        [JsonIgnoreAttribute]
        public DateTime BreakStopDateTime;

        /// <summary>
        /// Day of the shift within the week passed to CalculateStartStop, carrying whatever time of
        /// day weekStartDate had.
        /// </summary>
        [JsonIgnoreAttribute]
        public DateTime StartDate;

        [JsonIgnoreAttribute]
        public DateTime StartDateTime;

        [JsonIgnoreAttribute]
        public DateTime StopDate;

        [JsonIgnoreAttribute]
        public DateTime StopDateTime;

        /// <summary>
        /// Calculates the DateTime of Start/Stop Time
        /// for this week, does not change UTC times.
        /// </summary>
        public void CalculateStartStop(DateTime weekStartDate)
        {
            // Since we only store/retrieve the time-of-day in an object's StartTime/BreakStartTime, etc...
            // Cannot count on actual time of day of a UTC DateTime field like StartTimeUTC if the
            //   object has been synced on a different day. Because a UTC stored 1/1/1900
            //   could be a 1/1/1900, 2/3/2000, 3/10/2020, or any day, in local time.

            // With StartDate, we must reconstruct the proper local DateTime, adding the Ticks of the StartTime. 
            // With StartDate being a Sunday, and DayOfWeekIndex being 1, StartDate will go from Sunday to Monday.

            StartDate = weekStartDate.AddDays(DayOfWeekIndex);
            // Only the time of day of the stored value is used; its base day is thrown away.
            // Example: a Sunday-midnight weekStartDate, DayOfWeekIndex 1 and a stored 08:30 give
            // Monday 08:30.
            StartDateTime = StartDate.AddTicks(StartTimeUTC.TimeOfDay.Ticks);

            // A time of day is always under 24 hours, so adding it to a midnight StartDate never
            // reaches the next day, and .Date gives StartDate's own day; a 17:00 stop in the
            // Monday example gives Monday, then Monday 17:00.
            StopDate = StartDate.AddTicks(StopTimeUTC.TimeOfDay.Ticks).Date;
            StopDateTime = StopDate.AddTicks(StopTimeUTC.TimeOfDay.Ticks);

            // Break start is anchored on StartDate and break stop on StopDate; a 12:00 to 12:30
            // break in the Monday example becomes Monday 12:00 and Monday 12:30.
            BreakStartDate = StartDate.AddTicks(BreakStartTimeUTC.TimeOfDay.Ticks).Date;
            BreakStartDateTime = StartDate.AddTicks(BreakStartTimeUTC.TimeOfDay.Ticks);

            BreakStopDate = StopDate.AddTicks(BreakStopTimeUTC.TimeOfDay.Ticks).Date;
            BreakStopDateTime = StopDate.AddTicks(BreakStopTimeUTC.TimeOfDay.Ticks);
        }

        /// <summary>
        /// Raises PropertyChanged for every public property found by reflection, including computed
        /// ones such as StartStopDescription, HoursMinsDescription and the reminder icon
        /// properties, so that all bindings re-read their values after a bulk change.
        /// </summary>
        public override void RefreshUI()
        {
            foreach (var property in this.GetType().GetProperties())
            {
                NotifyPropertyChanged(property.Name);
            }
        }

        /// <summary>
        /// Uses times of day only, so it doesn't need CalculateStartStop to run first. A shift
        /// whose stop is earlier in the day than its start comes out negative and is clamped to
        /// zero. Example: 08:00 to 17:00 with a 12:00 to 12:30 break gives 9 h minus 30 min, so
        /// 8:30 worked.
        /// </summary>
        public void CalculateTotals()
        {
            TotalTicks = (StopTime.Ticks - StartTime.Ticks) - (BreakStopTime.Ticks - BreakStartTime.Ticks);
            if (TotalTicks < 0) TotalTicks = 0;
            HoursMins = TimeSpan.FromTicks(TotalTicks);
        }

        [JsonIgnoreAttribute]
        public string BreakStartStopDescription
        {
            get
            {
                try
                {
                    // Equal start and stop, for instance both 00:00, is read as no break entered.
                    if (BreakStartTimeUTC.Ticks - BreakStopTimeUTC.Ticks == 0)
                    {
                        return "No Hours";
                    }
                    else
                    {
                        // The backslash makes the colon a literal separator in a 24-hour format,
                        // giving text like "12:00 - 12:30"; any formatting exception yields an
                        // empty string.
                        return $"{BreakStartTimeUTC.ToString("HH\\:mm")} - {BreakStopTimeUTC.ToString("HH\\:mm")}";
                    }
                }
                catch (Exception)
                {
                    return "";
                }
            }

        }

        /// <summary>
        /// The setter keeps only hours and minutes, so 12:15:40 is stored as 12:15. It also drops
        /// the day part of a TimeSpan longer than a day, so 1.02:00 becomes 02:00.
        /// </summary>
        [JsonIgnoreAttribute]
        public TimeSpan BreakStartTime
        {
            get { return BreakStartTimeUTC.TimeOfDay; }
            set
            {
                BreakStartTimeUTC = new DateTime(1900, 1, 1) + new TimeSpan(value.Hours, value.Minutes, 0);
                NotifyPropertyChanged(nameof(BreakStartTime));
            }
        }

        /// <summary>
        /// The getter returns the stored value on its base day. The setter takes only the time of
        /// day from the picked DateTime, so the picked date is discarded. Only this property's name
        /// is notified, not BreakStartTime or BreakStartStopDescription.
        /// </summary>
        [JsonIgnoreAttribute]
        [DataType(DataType.Time)]
        public DateTime BreakStartTimeUI
        {
            get { return BreakStartTimeUTC.DateTime; }
            set
            {
                BreakStartTimeUTC = new DateTime(1900, 1, 1) + new TimeSpan(value.TimeOfDay.Hours, value.TimeOfDay.Minutes, 0);
                NotifyPropertyChanged(nameof(BreakStartTimeUI));
            }
        }

        /// <summary>
        /// Same hour-and-minute conversion as BreakStartTime, applied to the break stop.
        /// </summary>
        [JsonIgnoreAttribute]
        public TimeSpan BreakStopTime
        {
            get { return BreakStopTimeUTC.TimeOfDay; }
            set
            {
                BreakStopTimeUTC = new DateTime(1900, 1, 1) + new TimeSpan(value.Hours, value.Minutes, 0);
                NotifyPropertyChanged(nameof(BreakStopTime));
            }
        }

        /// <summary>
        /// Picker view of the break stop, with the same rules as BreakStartTimeUI.
        /// </summary>
        [JsonIgnoreAttribute]
        [DataType(DataType.Time)]
        public DateTime BreakStopTimeUI
        {
            get { return BreakStopTimeUTC.DateTime; }
            set
            {
                BreakStopTimeUTC = new DateTime(1900, 1, 1) + new TimeSpan(value.TimeOfDay.Hours, value.TimeOfDay.Minutes, 0);
                NotifyPropertyChanged(nameof(BreakStopTimeUI));
            }
        }

        /// <summary>
        /// Pass-through to the inherited DayOfWeekIndex that also raises a change event.
        /// CalculateStartStop adds this many days to the week start, so 0 keeps the week's first
        /// day.
        /// </summary>
        [JsonIgnoreAttribute]
        public int DayOfWeekIndexLookup
        {
            get { return DayOfWeekIndex; }
            set
            {
                DayOfWeekIndex = value;
                NotifyPropertyChanged(nameof(DayOfWeekIndexLookup));
            }
        }

        /// <summary>
        /// View over the inherited TotalTicks; CalculateTotals sets TotalTicks and then assigns the
        /// same value back through here.
        /// </summary>
        [JsonIgnoreAttribute]
        public TimeSpan HoursMins
        {
            get { return TimeSpan.FromTicks(TotalTicks); }
            set
            {
                TotalTicks = value.Ticks;
            }
        }

        /// <summary>
        /// Whole days are folded into the hour count, so 1 day 2 h 5 min reads "26:05". A zero or
        /// negative total gives an empty string rather than "00:00".
        /// </summary>
        [JsonIgnoreAttribute]
        public string HoursMinsDescription
        {
            get
            {
                try
                {
                    var hoursMins = HoursMins;
                    if (hoursMins.Ticks <= 0) return "";
                    return $"{String.Format("{0:00}", ((hoursMins.Days * 24) + hoursMins.Hours))}:{String.Format("{0:00}", hoursMins.Minutes)}";
                }
                catch (Exception)
                {
                    return "00:00";
                }
            }
            // Any assigned value is ignored: the setter writes the current HoursMins back onto
            // itself, so TotalTicks stays as it was.
            set
            {
                // Readonly
                HoursMins = HoursMins;
            }
        }

        /// <summary>
        /// Every shift shows the same icon name and size, whatever its state.
        /// </summary>
        [JsonIgnoreAttribute]
        public string IconName
        {
            get
            {
                return "te-future";
            }
        }

        [JsonIgnoreAttribute]
        public double IconSize
        {
            get
            {
                return 30.0;
            }
        }

        /// <summary>
        /// With a reminder on, the colour is ReminderEnabledIconColor. With it off,
        /// Global.AllowSync picks Silver when true and SecondaryDark otherwise.
        /// </summary>
        [JsonIgnoreAttribute]
        public Color ReminderIconColor
        {
            get
            {
                if (ShiftReminderEnabled)
                    return Colors.ReminderEnabledIconColor;
                else
                    if (Global.AllowSync) return Color.Silver; 
                return Colors.SecondaryDark;
            }
        }

        /// <summary>
        /// The icon name and size change together with ShiftReminderEnabled: size 16 with a
        /// reminder and 14 without.
        /// </summary>
        [JsonIgnoreAttribute]
        public string ReminderIconName
        {
            get
            {
                if (ShiftReminderEnabled)
                    return "te-alarm";
                else
                    return "te-no-reminders"; 
            }
        }

        [JsonIgnoreAttribute]
        public int ReminderIconSize
        {
            get
            {
                if (ShiftReminderEnabled) return 16; else return 14; 
            }
        }

        /// <summary>
        /// Setting this notifies only its own name, so bindings to ReminderIconColor,
        /// ReminderIconName and ReminderIconSize aren't re-read until RefreshUI runs.
        /// </summary>
        [JsonIgnoreAttribute]
        public bool ShiftReminderEnabledUI
        {
            get { return ShiftReminderEnabled; }
            set 
            {
                ShiftReminderEnabled = value;
                NotifyPropertyChanged(nameof(ShiftReminderEnabledUI));
            }
        }

        /// <summary>
        /// TimeSpan view of the shift start, cut to hours and minutes like BreakStartTime.
        /// </summary>
        [JsonIgnoreAttribute]
        public TimeSpan StartTime
        {
            get { return StartTimeUTC.TimeOfDay; }
            set
            {
                StartTimeUTC = new DateTime(1900, 1, 1) + new TimeSpan(value.Hours, value.Minutes, 0);
                NotifyPropertyChanged(nameof(StartTime));
            }
        }

        /// <summary>
        /// Picker view of the start: the picked date is dropped, and the getter returns the stored
        /// base-day value.
        /// </summary>
        [JsonIgnoreAttribute]
        [DataType(DataType.Time)]
        public DateTime StartTimeUI
        {
            get { return StartTimeUTC.DateTime; }
            set
            {
                StartTimeUTC = new DateTime(1900, 1, 1) + new TimeSpan(value.TimeOfDay.Hours, value.TimeOfDay.Minutes, 0);
                NotifyPropertyChanged(nameof(StartTimeUI));
            }
        }

        /// <summary>
        /// The stop views follow the same rules as the start views.
        /// </summary>
        [JsonIgnoreAttribute]
        public TimeSpan StopTime
        {
            get { return StopTimeUTC.TimeOfDay; }
            set
            {
                StopTimeUTC = new DateTime(1900, 1, 1) + new TimeSpan(value.Hours, value.Minutes, 0);
                NotifyPropertyChanged(nameof(StopTime));
            }
        }

        [JsonIgnoreAttribute]
        [DataType(DataType.Time)]
        public DateTime StopTimeUI
        {
            get { return StopTimeUTC.DateTime; }
            set
            {
                StopTimeUTC = new DateTime(1900, 1, 1) + new TimeSpan(value.TimeOfDay.Hours, value.TimeOfDay.Minutes, 0);
                NotifyPropertyChanged(nameof(StopTimeUI));
            }
        }

        /// <summary>
        /// Gives "No Hours" when start equals stop, otherwise a 24-hour range such as "08:00 -
        /// 17:00"; an exception while formatting yields an empty string.
        /// </summary>
        [JsonIgnoreAttribute]
        public string StartStopDescription
        {
            get
            {
                try
                {
                    if (StartTimeUTC.Ticks - StopTimeUTC.Ticks == 0)
                    {
                        return "No Hours";
                    }
                    else
                    {
                        return $"{StartTimeUTC.ToString("HH\\:mm")} - {StopTimeUTC.ToString("HH\\:mm")}";
                    }
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Wraps the inherited WeekIndex with a change event; the DataForm attribute makes its
        /// editor span two columns.
        /// </summary>
        [JsonIgnoreAttribute]
        [Syncfusion.XForms.DataForm.DisplayOptions(ColumnSpan = 2)]
        public int WeekIndexLookup
        {
            get { return WeekIndex; }
            set
            {
                WeekIndex = value;
                NotifyPropertyChanged(nameof(WeekIndexLookup));
            }
        }

        /// <summary>
        /// Validates by property name and only acts on the four UI time properties. It returns a
        /// list with the message of the first rule that fails and sets HasErrors. Any other name,
        /// or no failure, gives null. Comparisons are strict, so equal times pass: a 09:00 start
        /// with a 09:00 stop is accepted.
        /// </summary>
        public override IEnumerable GetErrors(string propertyName)
        {
            if (propertyName == null)
            {
                return null;
            }
            var errors = new List<string>();

            // StartTime and BreakStartTime validations performed on both times fields
            if (propertyName == nameof(StartTimeUI))
            {
                if (!String.IsNullOrEmpty(StartTime.ToString()))
                {
                    // Start edits check the start/stop order first, then test only the break start
                    // against the shift. Example: start 09:00, stop 17:00 and break start 08:30
                    // fail with "Break hours must fit in regular hours". The break stop is not
                    // checked here.
                    if (StopTime < StartTime)
                    {
                        errors.Add("Start must be less than stop");
                        HasErrors = true;
                        return errors;
                    }
                    else if (BreakStartTime != BreakStopTime && (BreakStartTime < StartTime || BreakStartTime > StopTime))
                    {
                        errors.Add("Break hours must fit in regular hours");
                        HasErrors = true;
                        return errors;
                    }
                }
            }

            // Stop edits apply the same two rules as start edits, with a stop-focused message for
            // the order check.
            if (propertyName == nameof(StopTimeUI))
            {
                if (!String.IsNullOrEmpty(StopTime.ToString()))
                {
                    if (StopTime < StartTime)
                    {
                        errors.Add("Stop time must be greater than start time");
                        HasErrors = true;
                        return errors;
                    }
                    else if (BreakStartTime != BreakStopTime && (BreakStartTime < StartTime || BreakStartTime > StopTime))
                    {
                        errors.Add("Break hours must fit in regular hours");
                        HasErrors = true;
                        return errors;
                    }  
                }
            }

            // Break-start edits check the break order first, then whether the break start lies
            // between start and stop. Names are matched here by string literal, not nameof, so a
            // rename must update them by hand.
            if (propertyName == "BreakStartTimeUI")
            {
                if (!String.IsNullOrEmpty(BreakStartTime.ToString()))
                {
                    if (BreakStopTime < BreakStartTime)
                    {
                        errors.Add("Break start must be less than stop");
                        HasErrors = true;
                        return errors;
                    }
                    else if (BreakStartTime != BreakStopTime && (BreakStartTime < StartTime || BreakStartTime > StopTime))
                    {
                        errors.Add("Break hours must fit in regular hours");
                        HasErrors = true;
                        return errors;
                    }
                }
            }

            // Only break-stop edits check BreakStopTime itself against the shift; a break ending
            // at 17:30 in a 09:00 to 17:00 shift fails.
            if (propertyName == "BreakStopTimeUI")
            {
                if (!String.IsNullOrEmpty(BreakStopTime.ToString()))
                {
                    if (BreakStopTime < BreakStartTime)
                    {
                        HasErrors = true;
                        errors.Add("Break stop must be greater than start");
                        return errors;
                    }
                    else if (BreakStartTime != BreakStopTime && (BreakStopTime < StartTime || BreakStopTime > StopTime))
                    {
                        HasErrors = true;
                        errors.Add("Break hours must fit in regular hours");
                        return errors;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// CallerMemberName fills propertyName with the calling member's name when no argument is
        /// given, so a bare NotifyPropertyChanged() inside a setter names that property; the call
        /// is passed on unchanged to the base class.
        /// </summary>
        public override void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            base.NotifyPropertyChanged(propertyName);
        }
    }
}
