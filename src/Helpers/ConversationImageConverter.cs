/*
 * Turns a base64 image string into an ImageSource, or gives a default icon name when the value is
 * null.
 */
using System;
using System.Globalization;
using System.IO;
using Xamarin.Forms;

namespace TimesheetExpress.Helpers
{
    public class ConversationImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only null gets the default icon; an empty string decodes to an empty byte array.
            if (value is null)
            {
                return "icons8_male_user_96";
            }
            else
            {
                // A value that isn't a string fails the cast, and text that isn't valid base64
                // makes FromBase64String throw FormatException.
                string base64 = (string)value;
                var byteArray = System.Convert.FromBase64String(base64);
                // The bytes are decoded once, and each stream request wraps them in a new
                // MemoryStream, so the image can be loaded again.
                return ImageSource.FromStream(() => new MemoryStream(byteArray));
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
