/*
 * Lets the user pick a gallery photo at one of three sizes or take a front-camera photo, and
 * returns it as base64 text through the ToBase64 extension. Every method initializes the media
 * plugin first. Each returns null when the feature is unsupported or the user cancels.
 */
using System;
using Plugin.Media;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;
using TimesheetExpress.Extensions;

namespace TimesheetExpress.Helpers
{
    public static class ImageHelpers
    {
        public static async Task<string> PickImage()
        {
            // The media plugin must be initialized before its support flags are read.
            await CrossMedia.Current.Initialize();

            if (CrossMedia.Current.IsPickPhotoSupported)
            {
                // Scales the photo so its longer side is at most 150 pixels, which keeps the
                // base64 text short.
                var file = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions

                {
                    PhotoSize = PhotoSize.MaxWidthHeight,
                    MaxWidthHeight = 150
                });

                if (file != null)
                {
                    return file.ToBase64();
                }
            }
            return null;

        }

        public static async Task<string> PickImageMedium()
        {
            await CrossMedia.Current.Initialize();

            if (CrossMedia.Current.IsPickPhotoSupported)
            { 
                var file = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions
                {
                    PhotoSize = PhotoSize.Medium,
                });

                if (file != null)
                {
                    return file.ToBase64();
                }
            }
            return null;

        }

        public static async Task<string> PickImageSmall()
        {
            await CrossMedia.Current.Initialize();

            if (CrossMedia.Current.IsPickPhotoSupported)
            { 
                var file = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions
                {
                    PhotoSize = PhotoSize.Small,
                });

                if (file != null)
                {
                    return file.ToBase64();
                }
            }
            return null;

        }

        public static async Task<string> TakePhoto()
        {
            await CrossMedia.Current.Initialize();

            // Needs both an available camera and capture support. If either is missing, the method
            // returns null without opening anything.
            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
            {
                return null;
            }

            // The photo is also saved to the device album, shrunk to the plugin's small size, and
            // the front camera is requested.
            var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
            {
                SaveToAlbum = true,
                PhotoSize = PhotoSize.Small,
                DefaultCamera = CameraDevice.Front
            });

            if (file != null)
            {
                return file.ToBase64();
            }
            return null;
        }


    }
}
