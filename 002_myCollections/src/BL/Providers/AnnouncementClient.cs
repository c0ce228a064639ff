/*
 * Fetches operational announcements from a backend endpoint and reports when one has been read.
 * GetAnnouncementsAsync checks its arguments, builds a query URI from the context and the `after`
 * cursor, and sends a GET. It reads the body up to a byte ceiling, deserializes it into an
 * AnnouncementPage, and rejects cursors that move backwards. It then normalizes every item before
 * returning the page. RecordReadAsync posts to `<endpoint>/<id>/read`. The parameterless
 * constructor uses one static HttpClient whose BaseAddress lets the default relative endpoint
 * resolve.
 */
using myCollections.Core.Announcements;
using myCollections.Data.Azur;
using myCollections.Utils;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace myCollections.BL.Providers;

/// <summary>
/// Calls myCollections.Azur to obtain the operational announcements published by the backoffice.
/// </summary>
public sealed class AnnouncementClient : IAnnouncementClient
{
    /// <summary>
    /// Relative path, so any HttpClient used with it needs a BaseAddress to resolve against.
    /// </summary>
    private static readonly Uri DefaultEndpoint = new("announcements", UriKind.Relative);
    /// <summary>
    /// Created once, when the type initializes, and reused by every instance built with the
    /// parameterless constructor.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = CreateDefaultHttpClient();
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes, checked against both the declared Content-Length and the
    /// bytes actually read.
    /// </summary>
    internal const int MaxResponseBytes = 8 * 1024 * 1024;

    private readonly HttpClient _httpClient;
    private readonly Uri _endpoint;

    /// <summary>
    /// Creates the production client wired to the public myCollections.Azur API.
    /// </summary>
    public AnnouncementClient()
        : this(SharedHttpClient, DefaultEndpoint)
    {
    }

    /// <summary>
    /// Lets callers supply both the transport and the endpoint.
    /// </summary>
    public AnnouncementClient(HttpClient httpClient, Uri? endpoint = null)
    {
        // A null client is rejected, but a null endpoint silently falls back to the default
        // relative path.
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _endpoint = endpoint ?? DefaultEndpoint;
    }

    /// <inheritdoc />
    public async Task<AnnouncementPage> GetAnnouncementsAsync(
        AnnouncementContext context,
        long after,
        CancellationToken cancellationToken)
    {
        // A cursor of 0 is accepted; only negative values are rejected.
        ArgumentNullException.ThrowIfNull(context);
        if (after < 0)
            throw new ArgumentOutOfRangeException(nameof(after));

        // BuildRequestUri also validates the context's channel, locale and edition, so
        // ArgumentException can come from there too.
        Uri requestUri = BuildRequestUri(context, after);

        using HttpRequestMessage request = new(HttpMethod.Get, requestUri);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        using HttpResponseMessage response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);

        // No content or not modified: return an empty page that keeps the current cursor.
        if (response.StatusCode is System.Net.HttpStatusCode.NoContent or System.Net.HttpStatusCode.NotModified)
            return new AnnouncementPage { Cursor = after };

        // A 304 is not 2xx and would throw here, which is why it is handled above; any other
        // non-success status raises HttpRequestException.
        response.EnsureSuccessStatusCode();

        // The request was sent with ResponseHeadersRead, so the body has not been buffered yet and
        // the size limit applies while streaming.
        byte[] payload = await ReadBoundedPayloadAsync(response.Content, cancellationToken).ConfigureAwait(false);
        // A success status with a zero-length body is treated like 204 and keeps the caller's
        // cursor.
        if (payload.Length == 0)
            return new AnnouncementPage { Cursor = after };

        AnnouncementPage? page;
        try
        {
            page = JsonSerializer.Deserialize<AnnouncementPage>(payload, SerializerOptions);
        }
        catch (JsonException ex)
        {
            // Malformed JSON surfaces as InvalidDataException, the same type used for oversize,
            // null and backwards-cursor responses.
            throw new InvalidDataException("The announcement response is not valid JSON.", ex);
        }

        // Reached when the body is the JSON literal null.
        if (page is null)
            throw new InvalidDataException("The announcement response is empty.");

        // An equal cursor is allowed: with after = 42, a page cursor of 42 passes and 40 throws.
        if (page.Cursor < after)
            throw new InvalidDataException("The announcement cursor cannot move backwards.");

        // A missing items array becomes empty, so callers can iterate without a null check.
        page.Items ??= Array.Empty<Announcement>();

        // Every announcement is forced to information-level and user-dismissible,
        // whatever values the server sent.
        foreach (Announcement? announcement in page.Items)
        {
            // Null entries stay in the list and are only skipped here.
            if (announcement is null) continue;
            announcement.Kind = "information";
            announcement.Dismissible = true;
        }

        return page;
    }

    /// <inheritdoc />
    public async Task RecordReadAsync(long announcementId, string channel, CancellationToken cancellationToken)
    {
        // Ids must be positive and the channel non-blank before any request is built.
        if (announcementId <= 0) throw new ArgumentOutOfRangeException(nameof(announcementId));
        if (string.IsNullOrWhiteSpace(channel)) throw new ArgumentException("An announcement channel is required.", nameof(channel));

        Uri requestUri = BuildReadRequestUri(announcementId, channel);

        using HttpRequestMessage request = new(HttpMethod.Post, requestUri);
        using HttpResponseMessage response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);

        // Only the status matters; the response body is never read.
        response.EnsureSuccessStatusCode();
    }

    private Uri BuildRequestUri(AnnouncementContext context, long after)
    {
        if (string.IsNullOrWhiteSpace(context.Channel))
            throw new ArgumentException("An announcement channel is required.", nameof(context));

        if (string.IsNullOrWhiteSpace(context.Locale))
            throw new ArgumentException("An announcement locale is required.", nameof(context));

        if (string.IsNullOrWhiteSpace(context.Edition))
            throw new ArgumentException("An announcement edition is required.", nameof(context));

        // Appends to an existing query: "announcements?x=1" becomes
        // "announcements?x=1&channel=...".
        string separator = _endpoint.ToString().Contains('?', StringComparison.Ordinal) ? "&" : "?";
        // Text values are trimmed and escaped; `after` is formatted with the invariant culture so
        // no culture-specific digits or separators appear.
        string query = $"{_endpoint}{separator}channel={Uri.EscapeDataString(context.Channel.Trim())}" +
                       $"&locale={Uri.EscapeDataString(context.Locale.Trim())}" +
                       $"&version={Uri.EscapeDataString(context.AppVersion.ToString())}" +
                       $"&edition={Uri.EscapeDataString(context.Edition.Trim())}" +
                       $"&after={after.ToString(CultureInfo.InvariantCulture)}";

        // Keeps the endpoint's kind, so a relative endpoint still resolves against the client's
        // BaseAddress.
        return new Uri(query, _endpoint.IsAbsoluteUri ? UriKind.Absolute : UriKind.Relative);
    }

    private Uri BuildReadRequestUri(long announcementId, string channel)
    {
        // Strip any inbound query string from the base endpoint, then build /<id>/read explicitly.
        string baseText = _endpoint.ToString();
        // For example, "announcements?x=1" with id 15 and channel "web" yields
        // "announcements/15/read?channel=web".
        int queryIndex = baseText.IndexOf('?');
        if (queryIndex >= 0) baseText = baseText[..queryIndex];

        string target = $"{baseText.TrimEnd('/')}/{announcementId.ToString(CultureInfo.InvariantCulture)}/read?channel={Uri.EscapeDataString(channel.Trim())}";
        return new Uri(target, _endpoint.IsAbsoluteUri ? UriKind.Absolute : UriKind.Relative);
    }

    private static async Task<byte[]> ReadBoundedPayloadAsync(HttpContent content, CancellationToken cancellationToken)
    {
        // When Content-Length is absent the comparison is false, so only the streaming check below
        // applies.
        if (content.Headers.ContentLength > MaxResponseBytes)
            throw new InvalidDataException("The announcement response is too large.");

        await using Stream input = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using MemoryStream output = new();
        byte[] buffer = new byte[8192];
        while (true)
        {
            int read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
            if (read == 0)
                break;

            // Checked before writing: with 8,388,000 bytes buffered and 8,192 more read, the total
            // exceeds the limit and this throws.
            if (output.Length + read > MaxResponseBytes)
                throw new InvalidDataException("The announcement response is too large.");

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }

        return output.ToArray();
    }

    private static HttpClient CreateDefaultHttpClient()
    {
        // Gzip and deflate bodies are decompressed transparently; connects time out after 15
        // seconds, with at most two connections per server.
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            MaxConnectionsPerServer = 2
        };

        // Requests pass through NetworkLoggingHandler, tagged with this client's name, before
        // reaching the sockets handler.
        return new HttpClient(new NetworkLoggingHandler(handler, "AnnouncementClient"))
        {
            BaseAddress = AzurDal.ApiBaseUri,
            Timeout = TimeSpan.FromSeconds(30)
        };
    }
}
