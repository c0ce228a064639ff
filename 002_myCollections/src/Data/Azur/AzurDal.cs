/*
 * Talks to an HTTP API: it reads news and a database version, asks for pro licence status, and
 * posts error and usage telemetry. Three static HttpClients are built once per process, each with
 * its own timeouts and connection limit, and take their base address from ApiBaseUri at that
 * moment. Read calls use the main client and turn any failure into a null, zero or unchanged-input
 * result after logging locally. Telemetry calls build an event with a fresh id and send it through
 * PostTelemetryAsync, which uses that id as an Idempotency-Key. Telemetry is skipped entirely when
 * the stored IP is blank.
 */
using Newtonsoft.Json;
using myCollections.Utils;
using myCollections.Utils.Enums;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace myCollections.Data.Azur
{
    class AzurDal
    {
        private const string _apiHost = "https://telemetry-api.example/api/";
        private const string TelemetryAppName = "myCollections";
        /// <summary>
        /// Static initialisation reads ApiBaseUri once, so environment or config changes made later
        /// do not move these clients; the main client allows 30s per request, 15s to connect and 4
        /// connections per server.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = CreateHttpClient("AzurDal", TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(15), 4);
        /// <summary>
        /// The telemetry clients give up sooner (10s request, 5s connect) and open at most 2
        /// connections each.
        /// </summary>
        private static readonly HttpClient ErrorTelemetryHttpClient = CreateHttpClient("ErrorTelemetry", TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(5), 2);
        private static readonly HttpClient UsageTelemetryHttpClient = CreateHttpClient("UsageTelemetry", TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(5), 2);

        private readonly HttpClient _httpClient;
        private readonly HttpClient _errorTelemetryHttpClient;
        private readonly HttpClient _usageTelemetryHttpClient;
        /// <summary>
        /// Acts as the telemetry switch: a null or blank value makes every telemetry method return
        /// without sending.
        /// </summary>
        private readonly string _ip;
        private readonly string _version;

        // Environment first, then app.config, then the built-in host (as SyncConfiguration reads Sync:ApiBase).
        public static Uri ApiBaseUri => Uri.TryCreate(Environment.GetEnvironmentVariable("MYCOLLECTIONS_TELEMETRY_API_BASE")
            ?? System.Configuration.ConfigurationManager.AppSettings["Telemetry:ApiBase"], UriKind.Absolute, out var apiBase) ? apiBase : new(_apiHost);

        /// <summary>
        /// Uses the shared static clients, the IP from the stored settings and the executing
        /// assembly's version as a string.
        /// </summary>
        public AzurDal()
        {
            _httpClient = SharedHttpClient;
            _errorTelemetryHttpClient = ErrorTelemetryHttpClient;
            _usageTelemetryHttpClient = UsageTelemetryHttpClient;
            _ip = SqlLite.MySettings.Ip;
            _version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Lets callers supply the two telemetry clients while the main client stays shared; null
        /// clients throw, but ip and version are taken as given, so a blank ip turns telemetry off.
        /// </summary>
        internal AzurDal(HttpClient errorTelemetryHttpClient, HttpClient usageTelemetryHttpClient, string ip, string version)
        {
            _httpClient = SharedHttpClient;
            _errorTelemetryHttpClient = errorTelemetryHttpClient ?? throw new ArgumentNullException(nameof(errorTelemetryHttpClient));
            _usageTelemetryHttpClient = usageTelemetryHttpClient ?? throw new ArgumentNullException(nameof(usageTelemetryHttpClient));
            _ip = ip;
            _version = version;
        }

        private static HttpClient CreateHttpClient(string source, TimeSpan requestTimeout, TimeSpan connectTimeout, int maxConnectionsPerServer)
        {
            // Responses are decompressed from gzip or deflate, and pooled connections are dropped
            // after 2 idle minutes and replaced after 10, so DNS changes are picked up over time.
            var handler = new SocketsHttpHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                ConnectTimeout = connectTimeout,
                MaxConnectionsPerServer = maxConnectionsPerServer,
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
                PooledConnectionLifetime = TimeSpan.FromMinutes(10)
            };

            // The source name is passed to NetworkLoggingHandler so the three clients can be told
            // apart; endpoints given later are resolved against BaseAddress.
            var httpClient = new HttpClient(new Utils.NetworkLoggingHandler(handler, source))
            {
                BaseAddress = ApiBaseUri,
                Timeout = requestTimeout
            };

            // Clearing first leaves application/json as the only Accept value.
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return httpClient;
        }

        /// <summary>
        /// Serialization uses Newtonsoft.Json, matching the deserialization in the read methods.
        /// </summary>
        private static StringContent CreateJsonContent(object value)
            => new(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");

        /// <summary>
        /// Each call makes a new 32-hex-digit id (GUID "N" format, no hyphens) that doubles as the
        /// idempotency key; the IP is trimmed and a null IP becomes empty.
        /// </summary>
        internal static SqlLite.AzurEvent CreateTelemetryEvent(string ip, string version, string usage)
            => new()
            {
                EventId = Guid.NewGuid().ToString("N"),
                OccurredAtUtc = DateTimeOffset.UtcNow,
                AppName = TelemetryAppName,
                Version = version,
                Ip = ip?.Trim() ?? string.Empty,
                Usage = usage
            };

        /// <summary>
        /// A null exception throws; the exception's fields are copied into flat string fields next
        /// to Ex, and TargetSite or InnerException being absent leaves their fields null.
        /// </summary>
        internal static SqlLite.AzurException CreateTelemetryException(Exception exception, string param, string ip, string version)
        {
            ArgumentNullException.ThrowIfNull(exception);

            return new SqlLite.AzurException
            {
                EventId = Guid.NewGuid().ToString("N"),
                OccurredAtUtc = DateTimeOffset.UtcNow,
                Ex = exception,
                Param = param,
                Ip = ip?.Trim() ?? string.Empty,
                AppName = TelemetryAppName,
                Version = version,

                Message = exception.Message,
                Stacktrace = exception.StackTrace,
                ExceptionType = exception.GetType().ToString(),
                Source = exception.Source,
                TargetSiteName = exception.TargetSite?.Name,
                InnerException = exception.InnerException?.ToString()
            };
        }

        /// <summary>
        /// Reports whether the status code was a success; non-success statuses do not throw, but
        /// network errors, timeouts and cancellation reach the caller as exceptions.
        /// </summary>
        internal static async Task<bool> PostTelemetryAsync(
            HttpClient httpClient,
            string endpoint,
            object payload,
            string eventId,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(httpClient);
            ArgumentNullException.ThrowIfNull(payload);
            if (string.IsNullOrWhiteSpace(endpoint))
                throw new ArgumentException("A telemetry endpoint is required.", nameof(endpoint));

            using var requestContent = CreateJsonContent(payload);
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = requestContent };
            // The header is added only when an id is given; TryAddWithoutValidation skips header
            // format checks.
            if (!string.IsNullOrWhiteSpace(eventId))
                request.Headers.TryAddWithoutValidation("Idempotency-Key", eventId);

            // ResponseContentRead buffers the whole body before returning, and the response is
            // disposed on exit without reading it.
            using var response = await httpClient
                .SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken)
                .ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Returns null for a non-success status, an empty or whitespace body, or any exception,
        /// which is logged locally first.
        /// </summary>
        public async Task<News> GetLatestNews(int id)
        {
            try
            {
                using var response = await _httpClient.GetAsync($"news/{id}").ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return null;

                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return string.IsNullOrWhiteSpace(content) ? null : JsonConvert.DeserializeObject<News>(content);
            }
            catch (Exception ex)
            {
                Util.LogException(ex, string.Empty, false);
                return null;
            }
        }

        /// <summary>
        /// Returns 0 in the same failure cases; otherwise the body is read as a JSON integer, so a
        /// body of 12 gives 12.
        /// </summary>
        public async Task<int> GetDbVersion(string id)
        {
            try
            {
                using var response = await _httpClient.GetAsync("DatabaseUpdate/" + id).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return 0;

                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return string.IsNullOrWhiteSpace(content) ? 0 : JsonConvert.DeserializeObject<int>(content);
            }
            catch (Exception ex)
            {
                Util.LogException(ex, string.Empty, false);
                return 0;
            }
        }

        /// <summary>
        /// Stamps the app version onto the given object and posts it; a non-success status returns
        /// that same object unchanged, while success replaces it with the server's object and
        /// derives its Status.
        /// </summary>
        public async Task<SqlLite.ProVersion> IsProVersion(SqlLite.ProVersion proVersion)
        {
            try
            {
                if (proVersion == null) return null;

                proVersion.Version = _version;
                using var requestContent = CreateJsonContent(proVersion);
                using var response = await _httpClient.PostAsync("proversion", requestContent).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return proVersion;

                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                proVersion = JsonConvert.DeserializeObject<SqlLite.ProVersion>(content);

                // A server result with Find false is always Free, whatever its expiry date.
                if (!proVersion.Find) proVersion.Status = ProVersionStatus.Free;
                else
                {
                    // Dates are compared with local time: an expiry from now up to one month ahead
                    // is SoonExpired, later is Pro, earlier is Expired; for example, with now on
                    // the 1st of a month, an expiry on the 20th is SoonExpired and one three
                    // months on is Pro.
                    if (proVersion.ExpirationDate < DateTime.Now.AddMonths(1) && proVersion.ExpirationDate >= DateTime.Now)
                        proVersion.Status = ProVersionStatus.SoonExpired;
                    else if (proVersion.ExpirationDate >= DateTime.Now)
                        proVersion.Status = ProVersionStatus.Pro;
                    else if (proVersion.ExpirationDate < DateTime.Now)
                        proVersion.Status = ProVersionStatus.Expired;
                    else proVersion.Status = ProVersionStatus.Free;
                }
                return proVersion;
            }
            catch (Exception ex)
            {
                // The email is logged only when an object is at hand, and the caller gets
                // whichever object proVersion held when the error occurred, either its own or the
                // server's.
                if (proVersion != null)
                    Util.LogException(ex, "email :" + proVersion.Email, false);
                return proVersion;
            }
        }

        /// <summary>
        /// The bool from PostTelemetryAsync is ignored, so a rejected post is silent; cancellation
        /// and HTTP errors are dropped without logging, and other errors are written only to the
        /// local log.
        /// </summary>
        public async Task LogExceptionAsync(Exception ex, string param)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_ip))
                {
                    var azurException = CreateTelemetryException(ex, param, _ip, _version);
                    await PostTelemetryAsync(_errorTelemetryHttpClient, "MyCollectionsException", azurException, azurException.EventId).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (HttpRequestException) { }
            // Telemetry must never block user work.
            catch (Exception telemetryError) { Util.LogException(telemetryError, param, false); }
        }

        /// <summary>
        /// The exception is created and never thrown, so its StackTrace and TargetSite are null in
        /// the posted record.
        /// </summary>
        public Task LogInfoAsync(string message, string param)
        {
            return LogExceptionAsync(new Exception(message), param);
        }

        /// <summary>
        /// Posts to the MyCollectionsEvent endpoint with the usage client and the caller's usage
        /// text.
        /// </summary>
        public async Task NotifyEvent(string usage)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_ip))
                {
                    var azurEvent = CreateTelemetryEvent(_ip, _version, usage);
                    await PostTelemetryAsync(_usageTelemetryHttpClient, "MyCollectionsEvent", azurEvent, azurEvent.EventId).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (HttpRequestException) { }
            catch (Exception ex) { Util.LogException(ex, usage, false); }
        }

        /// <summary>
        /// Uses the fixed usage text app_started and the MyCollectionsStart endpoint.
        /// </summary>
        public async Task NotifyStart()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_ip))
                {
                    var azurEvent = CreateTelemetryEvent(_ip, _version, "app_started");
                    await PostTelemetryAsync(_usageTelemetryHttpClient, "MyCollectionsStart", azurEvent, azurEvent.EventId).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (HttpRequestException) { }
            catch (Exception ex) { Util.LogException(ex, string.Empty, false); }
        }
    }
}
