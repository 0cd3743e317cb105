// Stand-in for Xamarin.Essentials (the real Launcher throws off a device): the device browser records each
// address in Launcher.Opened and prints "[browser] <address>" (contract.md); DeviceDisplay.KeepScreenOn is a
// plain flag. The app uses nothing else.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        public static readonly List<string> Opened = new List<string>();

        public static Task<bool> TryOpenAsync(Uri uri) => TryOpenAsync(uri?.ToString());

        public static Task<bool> TryOpenAsync(string uri)
        {
            if (string.IsNullOrEmpty(uri))
            {
                return Task.FromResult(false);
            }
            lock (Opened)
            {
                Opened.Add(uri);
            }
            Console.Out.WriteLine("[browser] " + uri);
            return Task.FromResult(true);
        }

        public static Task OpenAsync(Uri uri) => TryOpenAsync(uri);

        public static Task OpenAsync(string uri) => TryOpenAsync(uri);
    }

    public static class DeviceDisplay
    {
        public static bool KeepScreenOn { get; set; }
    }
}
