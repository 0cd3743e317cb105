/*
 * Small app-wide helpers: e-mail format check, copyright texts, and the permission requests that
 * pages make before using location, storage, the camera or the photo library. A permission that
 * is already granted is not asked for again.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

namespace TimesheetExpress.Helpers
{
    public static class Utils
    {
        public static string GetCopyrightText()
        {
            return $"Copyright © {DateTime.Now.Year} Timesheet Express. All rights reserved.";
        }

        public static string GetCopyrightTextShort()
        {
            return $"© {DateTime.Now.Year} Timesheet Express";
        }

        public static bool IsValidEmail(string email)
        {
            return !string.IsNullOrWhiteSpace(email) && Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        public static Task<bool> RequestPickImagePermission()
        {
            return RequestPermission<PhotosPermission>();
        }

        public static Task<bool> RequestTakePhotoPermission()
        {
            return RequestPermission<CameraPermission>();
        }

        /// <summary>
        /// Unknown asks for every permission the app uses and is true only when all are granted.
        /// </summary>
        public static async Task<bool> RequestUserPermissions(Permission permission)
        {
            switch (permission)
            {
                case Permission.Location:
                    return await RequestPermission<LocationPermission>();
                case Permission.Storage:
                    return await RequestPermission<StoragePermission>();
                case Permission.Camera:
                    return await RequestPermission<CameraPermission>();
                default:
                    var location = await RequestPermission<LocationPermission>();
                    var storage = await RequestPermission<StoragePermission>();
                    var camera = await RequestPermission<CameraPermission>();
                    return location && storage && camera;
            }
        }

        static async Task<bool> RequestPermission<T>() where T : BasePermission, new()
        {
            try
            {
                if (await CrossPermissions.Current.CheckPermissionStatusAsync<T>() == PermissionStatus.Granted)
                    return true;

                return await CrossPermissions.Current.RequestPermissionAsync<T>() == PermissionStatus.Granted;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
