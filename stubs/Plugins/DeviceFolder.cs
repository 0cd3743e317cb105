// Helper for the device-side stand-ins in this assembly: the device folder named by TIMESHEET_DEVICE_DIR
// (default: the current directory), read at each use and created when missing (contract.md).
using System;
using System.IO;

namespace Plugins
{
    internal static class DeviceFolder
    {
        public static string Path
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("TIMESHEET_DEVICE_DIR");
                if (string.IsNullOrWhiteSpace(dir))
                {
                    dir = Directory.GetCurrentDirectory();
                }
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }
}
