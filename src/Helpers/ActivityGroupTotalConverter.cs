/*
 * Turns a grid group's summed worked ticks into an hours:minutes caption that also shows the
 * group's item count. Convert passes any Group to ConvertTicksToText and returns null for anything
 * else.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Syncfusion.Data;
using TimesheetExpress.Models;
using Xamarin.Forms;

namespace TimesheetExpress.Helpers
{
    public class ActivityGroupTotalConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Group g = value as Group;
            if (g != null)
                return ConvertTicksToText(g);
            return null;
        }

        private string ConvertTicksToText(Group group)
        {
            // The grid must define a summary named TimesheetWorkedTicks with at least one
            // aggregate value, because the lookup below has no fallback for a missing name or an
            // empty list.
            if ((group != null) &&
                (group.SummaryDetails != null) && 
                (group.SummaryDetails.SummaryValues != null))
            {
                // When doing a Count aggregate, group.AggregateValues doesn't
                // contain enough entries at our index, so I need to set aggregate
                // values in my SummaryRow to "Sum" instead of "Count" so I don't get an error, and
                // most importantly I can't even access the value of a .AggregateValues[index],
                // on SummaryValue, I have to access the .Value property of this KeyPair at the given group index.

                KeyValuePair<string, object> keyValuePair = @group.SummaryDetails.SummaryValues.Find(x => x.Name == "TimesheetWorkedTicks").AggregateValues.First();
                double groupActivityDurationTicks = 0.0;

                object foundValue = keyValuePair.Value;
                // A summary value that isn't a double skips formatting and yields "00:00".
                if (foundValue is double)
                {
                    groupActivityDurationTicks = (double)foundValue;
                    // Convert.ToInt64 rounds the double to the nearest tick. Example:
                    // 981,000,000,000 ticks over 3 records is 1 day 3 h 15 min, shown as "27:15
                    // (3)".
                    TimeSpan groupActivityDuration = TimeSpan.FromTicks(System.Convert.ToInt64(groupActivityDurationTicks));
                    return $"{String.Format("{0:00}", ((groupActivityDuration.Days * 24) + groupActivityDuration.Hours))}:{String.Format("{0:00}", groupActivityDuration.Minutes)} ({group.ItemsCount.ToString()})";
                }
            }

            // Returned when summary data is missing or not a double; this fallback has no item
            // count.
            return "00:00";
        }

        // We're not implementing this, as we are not doing two way binding.
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}  
