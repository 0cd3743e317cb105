namespace TimesheetExpress.Helpers
{
    public static class DisplayConfig
    {
        /// <summary>
        /// Keeps the screen from sleeping while a long sync runs.
        /// </summary>
        public static void RequestScreenKeepOn(bool keepOn)
        {
            Xamarin.Essentials.DeviceDisplay.KeepScreenOn = keepOn;
        }
    }
}
