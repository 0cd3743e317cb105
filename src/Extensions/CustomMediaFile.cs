/*
 * Reads a picked media file's whole stream into a byte array sized from the stream's length and
 * returns the bytes as a Base64 string.
 */
using Plugin.Media.Abstractions;
using System;
using TimesheetExpress.Helpers;
using Xamarin.Forms;

using MediaFile = Plugin.Media.Abstractions.MediaFile;

namespace TimesheetExpress.Extensions
{
    public static class CustomMediaFile
    {
        public static string ToBase64(this MediaFile file)
        {
            using var stream = file.GetStream();

            byte[] fileBytes = new byte[stream.Length];
            stream.ReadExactly(fileBytes, 0, (int)stream.Length);

            return Convert.ToBase64String(fileBytes);
        }
    }
}
