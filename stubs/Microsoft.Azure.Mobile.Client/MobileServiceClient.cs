// Stand-in for the Azure Mobile Apps client SDK (Microsoft.Azure.Mobile.Client 4.x): the client,
// its exceptions and system column names. Talks plain HTTP to stubs/Backend; the offline work is in Sync.cs.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices
{
    public class MobileServiceClient
    {
        readonly string deviceDir;
        readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        readonly MobileServiceSyncContext syncContext;

        // The handlers are ignored: requests go through a plain HttpClient.
        public MobileServiceClient(string mobileAppUri, params HttpMessageHandler[] handlers)
        {
            // A null URI becomes an empty string here, while the SDK's MobileServiceClient throws
            // ArgumentNullException for it.
            MobileAppUri = (mobileAppUri ?? "").TrimEnd('/');
            deviceDir = DeviceFolder.Get();
            syncContext = new MobileServiceSyncContext(this);
            Serializer = JsonSerializer.Create(new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        public string MobileAppUri { get; }

        public IMobileServiceSyncContext SyncContext => syncContext;

        internal JsonSerializer Serializer { get; }

        // A GUID kept in a small file of the device folder the client was made in.
        public string InstallationId
        {
            get
            {
                // The SDK keeps the installation id in the app's local settings. This stub keeps
                // it in a file in the device folder that was resolved when the client was
                // constructed.
                var path = Path.Combine(deviceDir, "installation-id");
                if (File.Exists(path))
                {
                    return File.ReadAllText(path).Trim();
                }
                var id = Guid.NewGuid().ToString();
                File.WriteAllText(path, id);
                return id;
            }
        }

        public IMobileServiceSyncTable<T> GetSyncTable<T>()
        {
            return new MobileServiceSyncTable<T>(this, syncContext, typeof(T).Name);
        }

        public Task<JToken> InvokeApiAsync(string apiName, JToken body)
        {
            return InvokeApiAsync(apiName, body, HttpMethod.Post, null);
        }

        public async Task<JToken> InvokeApiAsync(string apiName, JToken body, HttpMethod method, System.Collections.Generic.IDictionary<string, string> parameters, CancellationToken cancellationToken = default)
        {
            var url = MobileAppUri + "/api/" + apiName;
            if (parameters != null && parameters.Count > 0)
            {
                url += "?" + string.Join("&", System.Linq.Enumerable.Select(parameters, p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));
            }
            var request = new HttpRequestMessage(method ?? HttpMethod.Post, url);
            if (body != null)
            {
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            }
            var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new MobileServiceInvalidOperationException($"The request could not be completed. ({response.StatusCode}) {text}", response);
            }
            return Json.Parse(text);
        }

        internal string TableUrl(string table)
        {
            return MobileAppUri + "/tables/" + Uri.EscapeDataString(table);
        }

        internal Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return http.SendAsync(request, cancellationToken);
        }
    }

    public class MobileServiceInvalidOperationException : InvalidOperationException
    {
        public MobileServiceInvalidOperationException(string message, HttpResponseMessage response = null)
            : base(message)
        {
            Response = response;
        }

        public HttpResponseMessage Response { get; }
    }

    public static class MobileServiceSystemColumns
    {
        public const string Id = "id";
        public const string Version = "version";
        public const string CreatedAt = "createdAt";
        public const string UpdatedAt = "updatedAt";
        public const string Deleted = "deleted";
    }

    public class PullOptions
    {
        public int MaxPageSize { get; set; } = 50;

        // Not in the vendor's SDK; the app sets it (ignored here).
        public JObject Parameters { get; set; }
    }

    // The device folder (contract: TIMESHEET_DEVICE_DIR, read at the time of use).
    internal static class DeviceFolder
    {
        public static string Get()
        {
            var dir = Environment.GetEnvironmentVariable("TIMESHEET_DEVICE_DIR");
            dir = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir);
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    internal static class Json
    {
        // Dates stay text, so they come back exactly as written.
        public static JToken Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            using var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
            return JToken.ReadFrom(reader);
        }

        public static JObject TryObject(string text)
        {
            try
            {
                return Parse(text) as JObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public static string Id(JObject item)
        {
            return (string)item.GetValue(MobileServiceSystemColumns.Id, StringComparison.OrdinalIgnoreCase);
        }
    }
}
