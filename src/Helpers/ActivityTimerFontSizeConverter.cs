/*
 * Font size converter that ignores its input and always returns the Large named size for a Label,
 * so every bound element gets the same size.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace TimesheetExpress.Helpers
{
    public class ActivityTimerFontSizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // GetNamedSize is resolved for the current platform, so the number varies by device.
            return Device.GetNamedSize(NamedSize.Large, typeof(Label));
        }

        // We're not implementing this, as we are not doing two way binding.
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
