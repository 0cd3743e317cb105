// Stand-in for Plugin.Connectivity (Xam.Plugin.Connectivity): the device is always connected; a remote host
// is reachable when a real TCP connection to it succeeds within the timeout, so stopping the backend means
// offline. A URL names the host, and its own port when it gives one.
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    public interface IConnectivity
    {
        bool IsConnected { get; }
        Task<bool> IsRemoteReachable(string host, int port = 80, int msTimeout = 5000);
    }
}

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static IConnectivity Current { get; } = new DeviceConnectivity();
    }

    internal sealed class DeviceConnectivity : IConnectivity
    {
        public bool IsConnected => true;

        public async Task<bool> IsRemoteReachable(string host, int port = 80, int msTimeout = 5000)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }
            if (Uri.TryCreate(host, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host))
            {
                host = uri.Host;
                port = uri.IsDefaultPort ? port : uri.Port;
            }
            try
            {
                using (var client = new TcpClient())
                using (var timeout = new CancellationTokenSource(msTimeout))
                {
                    await client.ConnectAsync(host, port, timeout.Token);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
