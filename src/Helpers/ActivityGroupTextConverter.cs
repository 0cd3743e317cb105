/*
 * Grid group caption converter: turns a Syncfusion Group into the start-date text of its first
 * TimesheetItem record.
 */
using System;
using System.Globalization;
using Syncfusion.Data;
using Syncfusion.SfDataGrid.XForms;
using TimesheetExpress.Models;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TimesheetExpress.Helpers
{
    public class ActivityGroupTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The SfDataGrid parameter is only type-checked. Without it, or for a value that isn't
            // a Group, the result is null rather than text.
            if (value is Group && parameter is SfDataGrid)
            {
                if ((((Group)value).Records != null) && ((Group)value).Records.Count > 0)
                {
                    if (((Group)value).Records[0].Data is TimesheetItem item)
                    {
                        return item.TimesheetStartDateDescription;
                    }
                }
                // Reached for an empty group or when the first record isn't a TimesheetItem. Only
                // the first record is read, so the caption reflects that record alone.
                return "Unknown";
            }

            return null;
        }

        // We're not implementing this, as we are not doing two way binding.
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way binding only; null is handed back to the source.
            return null;
        }
    }
}
