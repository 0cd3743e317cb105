/*
 * Usage event log: each tracked event is written to the debug output with its properties.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace TimesheetExpress.Helpers
{
    public static class Logger
    {
        static bool isInitialized;

        public static void Initialize()
        {
            isInitialized = true;
        }

        public static void TrackEvent(string name, string eventText, Dictionary<string, string> properties = null)
        {
            if (!isInitialized)
                return;

            var details = properties == null ? "" : " " + string.Join(", ", properties.Select(x => x.Key + "=" + x.Value));
            Debug.WriteLine($"{name}: {eventText}{details}");
        }
    }
}
