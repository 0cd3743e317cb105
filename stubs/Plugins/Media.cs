// Stand-in for Plugin.Media (Xam.Plugin.Media): camera and gallery picker return the image file named by
// TIMESHEET_PHOTO, copied into the device folder as a camera would save it; unset or missing = the user
// cancelled (null). The image is returned as is (no resizing headless).
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize
    {
        Small,
        Medium,
        Large,
        Full,
        Custom,
        MaxWidthHeight
    }

    public enum CameraDevice
    {
        Rear,
        Front
    }

    public class PickMediaOptions
    {
        public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;
        public int? MaxWidthHeight { get; set; }
    }

    public class StoreCameraMediaOptions
    {
        public bool SaveToAlbum { get; set; }
        public PhotoSize PhotoSize { get; set; } = PhotoSize.Full;
        public CameraDevice DefaultCamera { get; set; }
    }

    public sealed class MediaFile : IDisposable
    {
        readonly Func<Stream> streamGetter;

        public MediaFile(string path, Func<Stream> streamGetter)
        {
            Path = path;
            this.streamGetter = streamGetter;
        }

        public string Path { get; }

        public Stream GetStream() => streamGetter();

        /// <summary>
        /// Dispose does nothing here, so GetStream keeps working after it; the plugin's MediaFile
        /// throws ObjectDisposedException from GetStream once it has been disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public interface IMedia
    {
        bool IsCameraAvailable { get; }
        bool IsTakePhotoSupported { get; }
        bool IsPickPhotoSupported { get; }
        Task<bool> Initialize();
        Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null);
        Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options);
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static IMedia Current { get; } = new DeviceMedia();
    }

    internal sealed class DeviceMedia : IMedia
    {
        public bool IsCameraAvailable => true;
        public bool IsTakePhotoSupported => true;
        public bool IsPickPhotoSupported => true;

        public Task<bool> Initialize() => Task.FromResult(true);

        public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null) => Task.FromResult(Photo());

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options) => Task.FromResult(Photo());

        /// <summary>
        /// Both pickers call this and ignore their options, so PhotoSize, MaxWidthHeight,
        /// SaveToAlbum and DefaultCamera have no effect here, unlike the plugin, which applies
        /// them.
        /// </summary>
        static MediaFile Photo()
        {
            var source = Environment.GetEnvironmentVariable("TIMESHEET_PHOTO");
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
            {
                return null;
            }
            var name = "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + Path.GetExtension(source);
            var path = Path.Combine(Plugins.DeviceFolder.Path, name);
            File.Copy(source, path, true);
            return new MediaFile(path, () => File.OpenRead(path));
        }
    }
}
