/*
 * Holds a MobileServiceClient for Constants.ApplicationURL and offers two connectivity checks
 * through the Connectivity plugin. IsInternetAvailable reports only the device's connection state.
 * IsOnline also probes the application URL on port 443 with a 5000 ms timeout. Both checks return
 * false on any exception.
 */
using Microsoft.WindowsAzure.MobileServices;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace TimesheetExpress.Helpers
{
    public class NetworkManager
    {
        public readonly MobileServiceClient client;
        public NetworkManager()
        {
            client = new MobileServiceClient(Constants.ApplicationURL, new HttpClientHandler());
        }

        public bool IsInternetAvailable
        {
            get
            {
                try
                {
                    // The constructor always assigns client, so this check passes once the object
                    // is built.
                    if (client != null)
                    {
                        return CrossConnectivity.Current.IsConnected;
                    }
                }
                catch(Exception e)
                {
                    
                }

                return false;
            }
        }

        public async Task<bool> IsOnline()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            try
            {
                if (CrossConnectivity.Current.IsConnected)
                {
                    // Each branch sets the completion source exactly once, and the method then
                    // awaits that single result.
                    tcs.SetResult(await CrossConnectivity.Current.IsRemoteReachable(Constants.ApplicationURL, 443, 5000));
                }
                else
                {
                    tcs.SetResult(false);
                }
            }
            catch
            {
                tcs.SetResult(false);
            }

            return await tcs.Task;
        }
    }
}
