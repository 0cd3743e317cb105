/*
 * The program's start, as the Android head starts the app: points the app at the backend named by
 * TIMESHEET_BACKEND_URL (none = the app runs offline), starts the headless platform, creates the
 * App, sends its start and runs the text screen on standard input and output. The device folder
 * (local store, settings, saved files) is TIMESHEET_DEVICE_DIR.
 */
using System;
using System.IO;
using TimesheetExpress.Views;
using Xamarin.Forms;
using Xamarin.Forms.Headless;

namespace TimesheetExpress.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Start();
            TextScreen.Run(Console.In, Console.Out);
            return 0;
        }

        /// <summary>
        /// What the head does up to the first screen; also used by tests, one device at a time.
        /// </summary>
        public static App Start()
        {
            var url = Environment.GetEnvironmentVariable("TIMESHEET_BACKEND_URL");
            if (!string.IsNullOrEmpty(url))
                Constants.ApplicationURL = url.TrimEnd('/');

            Directory.CreateDirectory(DeviceFolder.Path);

            HeadlessForms.Init(Device.Android);
            return HeadlessForms.Launch(() => new App());
        }
    }

    /// <summary>
    /// The device's own storage, TIMESHEET_DEVICE_DIR (the current folder when unset).
    /// </summary>
    public static class DeviceFolder
    {
        public static string Path => System.IO.Path.GetFullPath(Environment.GetEnvironmentVariable("TIMESHEET_DEVICE_DIR") ?? ".");
    }
}
