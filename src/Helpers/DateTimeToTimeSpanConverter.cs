/*
 * Lets Xamarin.Forms bindings show a DateTime as a TimeSpan and write it back. Both directions go
 * through DateTimeConverter, and neither one throws to the binding.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace TimesheetExpress.Helpers
{
    public class DateTimeToTimeSpanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // A null result from DateTimeConverter ends as TimeSpan.MinValue. So does a null
                // or non-DateTime value, whose unboxing throws.
                return DateTimeConverter.DateTimeToTimeSpan((DateTime)value) ?? TimeSpan.MinValue;
            }
            catch (Exception)
            {
                return TimeSpan.MinValue;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                return DateTimeConverter.TimeSpanToDateTime((TimeSpan)value) ?? DateTime.MinValue;
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }
    }
}
