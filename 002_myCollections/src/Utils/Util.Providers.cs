using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;

namespace myCollections.Utils
{
    /// <summary>The HTTP and JSON helpers of the web look-ups (BL/Providers).</summary>
    public static partial class Util
    {
        /// <summary>The one client of the web look-ups: a browser's user agent, 30 seconds at most.</summary>
        internal static readonly HttpClient RestClient = CreateRestClient();

        /// <summary>
        /// A look-up's base address without its trailing slash: the environment variable first, then
        /// the app setting, then the built-in address (as SyncConfiguration reads Sync:ApiBase).
        /// </summary>
        internal static string GetSiteBase(string variable, string setting, string defaultUrl) =>
            (Environment.GetEnvironmentVariable(variable) ?? System.Configuration.ConfigurationManager.AppSettings[setting] ?? defaultUrl).TrimEnd('/');

        private static HttpClient CreateRestClient()
        {
            var client = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate })
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:144.0) Gecko/20100101 Firefox/144.0");
            return client;
        }

        /// <summary>
        /// The JSON as T (property names matched without case); default (logged) when it cannot be
        /// read.
        /// </summary>
        public static T Deserialize<T>(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException ex)
            {
                LogException(ex, typeof(T).Name, false);
                return default;
            }
        }

        /// <summary>
        /// GETs the address and waits for the body. Any status but 200 gives an empty string (logged),
        /// a failed request null (logged).
        /// </summary>
        public static string GetRest(Uri uri)
        {
            try
            {
                using var response = RestClient.GetAsync(uri).ConfigureAwait(false).GetAwaiter().GetResult();
                if (response.StatusCode == HttpStatusCode.OK)
                    return response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                LogException(new WebException(response.StatusCode.ToString()), uri.ToString(), false);
                return string.Empty;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                LogException(ex, uri?.ToString(), false);
                return null;
            }
        }

        /// <summary>
        /// True when a HEAD of the address answers a success status within timeout milliseconds.
        /// </summary>
        public static bool UrlExists(string url, int timeout)
        {
            try
            {
                using var cancel = new CancellationTokenSource(timeout);
                using var request = new HttpRequestMessage(HttpMethod.Head, url);
                using var response = RestClient.SendAsync(request, cancel.Token).ConfigureAwait(false).GetAwaiter().GetResult();
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException)
            {
                return false;
            }
        }
    }
}
