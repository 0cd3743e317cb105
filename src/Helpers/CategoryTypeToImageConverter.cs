/*
 * Maps a flag to an icon name: true gives one icon and anything else the list icon.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace TimesheetExpress.Helpers
{
    public class CategoryTypeToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // value here is going to be our IsBillable value
            string retVal;
            // Only a boxed true picks te-cheap-2; false, null and non-bool values all fall through
            // to te-list.
            if (value is bool && (bool)value == true)
            {
                retVal = "te-cheap-2";
            }
            else
            {
                retVal = "te-list";
            }
            return retVal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back is refused with NotSupportedException.
            throw new NotSupportedException();
        }
    }
}
