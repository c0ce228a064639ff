/*
 * Queries the iTunes search and lookup endpoints for music albums and turns their JSON into match
 * lists or a table of album fields. SearchAsync and SearchByBarcodeAsync build search or UPC
 * lookup URIs and fetch them through GetAsync. ToMatches then reduces the album rows to ranked
 * matches whose Link is a lookup URI. ParseAsync accepts such a link or a bare numeric id and
 * builds a Hashtable of album details, adding tracks and runtime when the listing looks complete.
 * Every request passes through GetAsync, which runs one call at a time, spaces calls apart,
 * honours a 429 back-off window and keeps responses in a bounded cache whose entries expire.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using myCollections.Data;
using myCollections.Data.SqlLite;
using myCollections.Data.Rest.ITunes;

using Newtonsoft.Json;

using Artist = myCollections.Data.SqlLite.Artist;

namespace myCollections.BL.Providers;

internal sealed class ITunesClient
{
    /// <summary>
    /// Holds one cached response with an absolute expiry, which is compared against the injected
    /// clock.
    /// </summary>
    private sealed class CacheEntry
    {
        public ITunesResponse Response { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
    }

    private const int SearchLimit = 25;
    private const int LookupLimit = 200;
    /// <summary>
    /// Minimum gap between two outgoing requests, enforced through nextRequestAt.
    /// </summary>
    private static readonly TimeSpan RequestInterval = TimeSpan.FromMilliseconds(3100);
    /// <summary>
    /// Time allowed for one GetAsync call, covering the wait for the gate, the spacing delay, the
    /// send and the body read; when it runs out, the call returns null.
    /// </summary>
    private static readonly TimeSpan RequestBudget = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Empty results are kept only briefly, so an album that was missing is asked for again soon.
    /// </summary>
    private static readonly TimeSpan EmptyCacheLifetime = TimeSpan.FromMinutes(1);
    private readonly HttpClient httpClient;
    private readonly string country;
    /// <summary>
    /// The clock and the delay are injected so that throttling and cache expiry can run without
    /// real time passing.
    /// </summary>
    private readonly Func<DateTimeOffset> utcNow;
    private readonly Func<TimeSpan, CancellationToken, Task> delayAsync;
    private readonly int cacheCapacity;
    private readonly SemaphoreSlim requestGate = new(1, 1);
    private readonly object cacheLock = new();
    private readonly Dictionary<string, CacheEntry> cache = new(StringComparer.Ordinal);
    /// <summary>
    /// nextRequestAt and retryAfter are read and written only while requestGate is held.
    /// </summary>
    private DateTimeOffset nextRequestAt;
    private DateTimeOffset retryAfter;

    /// <summary>
    /// A missing or malformed country falls back to "US": for example "gb" becomes "GB", and "GBR"
    /// becomes "US". A null HttpClient or a capacity of zero or less throws.
    /// </summary>
    internal ITunesClient(HttpClient httpClient, string country,
        Func<DateTimeOffset> utcNow = null,
        Func<TimeSpan, CancellationToken, Task> delayAsync = null, int cacheCapacity = 128)
    {
        this.httpClient = httpClient ?? throw new System.ArgumentNullException(nameof(httpClient));
        this.country = IsCountryCode(country) ? country.ToUpperInvariant() : "US";
        this.utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        this.delayAsync = delayAsync ?? ((delay, cancellationToken) => Task.Delay(delay, cancellationToken));
        if (cacheCapacity <= 0) throw new System.ArgumentOutOfRangeException(nameof(cacheCapacity));
        this.cacheCapacity = cacheCapacity;
    }

    /// <summary>
    /// A blank album returns an empty collection without any request. A failed request returns null
    /// rather than an empty collection.
    /// </summary>
    internal async Task<Collection<PartialMatche>> SearchAsync(string album, string artist)
    {
        if (string.IsNullOrWhiteSpace(album))
            return new Collection<PartialMatche>();
        album = album.Trim();
        // Strips a trailing parenthesised number from the artist, so "Nirvana (2)" becomes
        // "Nirvana" in both the search term and the exact-match ranking.
        artist = string.IsNullOrWhiteSpace(artist) ? string.Empty : Regex.Replace(artist.Trim(), @"\s+\(\d+\)$", string.Empty);
        var term = string.IsNullOrEmpty(artist) ? album : album + " " + artist;
        var uri = new Uri($"https://itunes.apple.com/search?term={Uri.EscapeDataString(term)}&media=music&entity=album&country={country}&limit={SearchLimit}");
        var response = await GetAsync(uri).ConfigureAwait(false);
        return ToMatches(response, album, artist);
    }

    /// <summary>
    /// Blocks the calling thread until the async lookup finishes.
    /// </summary>
    internal Collection<PartialMatche> SearchByBarcode(string barcode)
    {
        return SearchByBarcodeAsync(barcode).GetAwaiter().GetResult();
    }

    internal async Task<Collection<PartialMatche>> SearchByBarcodeAsync(string barcode)
    {
        if (string.IsNullOrWhiteSpace(barcode))
            return new Collection<PartialMatche>();
        barcode = barcode.Trim();
        // Only codes of 8, 12, 13 or 14 digits get through. "12345-678" is rejected before any
        // request is made.
        if (barcode.Length != 8 && barcode.Length != 12 && barcode.Length != 13 && barcode.Length != 14 ||
            barcode.Any(character => character < '0' || character > '9'))
            return new Collection<PartialMatche>();
        var uri = new Uri($"https://itunes.apple.com/lookup?upc={barcode}&country={country}&limit={SearchLimit}");
        var response = await GetAsync(uri).ConfigureAwait(false);
        // Both ranking keys are empty strings, so the stable sort keeps the response order except
        // for rows whose artist or title is empty.
        return ToMatches(response, string.Empty, string.Empty);
    }

    /// <summary>
    /// Passes a null response on as null, so callers can tell a failed request from no hits. Keeps
    /// the first album row for each CollectionId, then puts exact case-insensitive artist matches
    /// first and exact title matches next (true sorts before false). Each Link is built with this
    /// client's country and is in a form ParseAsync accepts.
    /// </summary>
    private Collection<PartialMatche> ToMatches(ITunesResponse response, string album, string artist)
    {
        if (response == null) return null;
        var matches = response.Results.Where(IsAlbum)
            .GroupBy(item => item.CollectionId).Select(group => group.First())
            .OrderByDescending(item => string.Equals(item.ArtistName, artist, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(item => string.Equals(item.CollectionName, album, StringComparison.OrdinalIgnoreCase))
            .Take(SearchLimit)
            .Select(item => new PartialMatche
            {
                Title = item.CollectionName,
                Artist = item.ArtistName,
                Link = CreateLookupUri(item.CollectionId, country).AbsoluteUri
            }).ToList();
        return new Collection<PartialMatche>(matches);
    }

    /// <summary>
    /// Returns null when the id cannot be read, the request fails, or no album row carries that
    /// collection id. Every key except Title and Album is added only when its data is present.
    /// </summary>
    internal async Task<Hashtable> ParseAsync(string id)
    {
        if (!TryGetLookupUri(id, out var lookupUri, out var collectionId)) return null;
        var response = await GetAsync(lookupUri).ConfigureAwait(false);
        var album = response?.Results.FirstOrDefault(item => IsAlbum(item) && item.CollectionId == collectionId);
        if (album == null) return null;
        var result = new Hashtable
        {
            ["Title"] = album.CollectionName,
            ["Album"] = album.CollectionName
        };
        if (!string.IsNullOrWhiteSpace(album.ArtistName))
            result["Artist"] = new List<Artist> { new()
            {
                FulleName = album.ArtistName
            } };
        if (IsStoreLink(album.CollectionViewUrl))
            result["Links"] = album.CollectionViewUrl;
        // AssumeUniversal reads a date that has no offset as UTC. Only the calendar date is
        // stored.
        if (DateTimeOffset.TryParse(album.ReleaseDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var released))
            result["Released"] = released.Date;
        if (!string.IsNullOrWhiteSpace(album.PrimaryGenreName))
            result["Genres"] = new List<string> { album.PrimaryGenreName };
        // Orders songs by disc number, then by track number. Rows with a zero or negative number
        // sort last.
        var tracks = response.Results
            .Where(item => item != null && item.CollectionId == collectionId &&
                string.Equals(item.WrapperType, "track", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(item.Kind, "song", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(item.TrackName))
            .OrderBy(item => item.DiscNumber > 0 ? item.DiscNumber : int.MaxValue)
            .ThenBy(item => item.TrackNumber > 0 ? item.TrackNumber : int.MaxValue).ToList();
        // Tracks and Runtime are written only when the listing is judged complete, so a truncated
        // listing is never presented as the whole album.
        if (IsTrackListingComplete(album, tracks, response.Results.Count))
        {
            result["Tracks"] = tracks.Select(item => item.TrackName).ToList();
            // Negative times count as zero in the sum, but Runtime is stored only if every track
            // has a positive time. For example, 200000, 180000 and 241500 ms make 621.5 s, which
            // is stored as 621.
            var milliseconds = tracks.Sum(item => Math.Max(0d, item.TrackTimeMillis));
            var seconds = milliseconds / 1000d;
            if (tracks.All(item => item.TrackTimeMillis > 0) && seconds >= 1 && seconds <= int.MaxValue)
                result["Runtime"] = (int)seconds;
        }
        return result;
    }

    /// <summary>
    /// When every song carries TrackCount, DiscNumber and DiscCount, the distinct disc numbers must
    /// be exactly 1 to the largest DiscCount, and each disc needs at least its TrackCount rows. A
    /// DiscCount of 2 with only disc-1 rows therefore fails. Otherwise the song count is checked
    /// against the album's TrackCount. If that is unknown too, the listing is accepted only when
    /// the response stayed below LookupLimit rows, since a full page may be cut off.
    /// </summary>
    private static bool IsTrackListingComplete(ITunesResult album, List<ITunesResult> tracks, int resultCount)
    {
        if (tracks.Count == 0) return false;
        if (tracks.All(track => track.TrackCount > 0 && track.DiscNumber > 0 && track.DiscCount > 0))
        {
            var expectedDiscs = tracks.Max(track => track.DiscCount);
            var discs = tracks.GroupBy(track => track.DiscNumber).ToList();
            return discs.Count == expectedDiscs && discs.All(disc => disc.Key <= expectedDiscs &&
                disc.Count() >= disc.Max(track => track.TrackCount));
        }
        return album.TrackCount > 0 ? tracks.Count >= album.TrackCount : resultCount < LookupLimit;
    }

    private async Task<ITunesResponse> GetAsync(Uri uri)
    {
        // Checking the cache before taking the gate lets a hit skip all waiting. The second check
        // after entering catches a response that another caller stored during the wait.
        if (TryGetCached(uri.AbsoluteUri, out var cached)) return cached;
        using var deadline = new CancellationTokenSource(RequestBudget);
        // Records whether the semaphore was actually taken, so finally releases it only then. A
        // WaitAsync cancelled by the deadline must not release it.
        bool entered = false;
        try
        {
            await requestGate.WaitAsync(deadline.Token).ConfigureAwait(false);
            entered = true;
            if (TryGetCached(uri.AbsoluteUri, out cached)) return cached;
            // While the back-off window is open, returns null at once without sending or delaying.
            if (retryAfter > utcNow()) return null;
            var wait = nextRequestAt - utcNow();
            if (wait > TimeSpan.Zero) await delayAsync(wait, deadline.Token).ConfigureAwait(false);
            // The next slot is reserved before sending, so a slow or failed request still counts
            // toward the spacing.
            nextRequestAt = utcNow() + RequestInterval;
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.UserAgent.ParseAdd("myCollections/1.0 (+https://www.media-catalog.example)");
            request.Headers.Accept.ParseAdd("application/json");
            using var response = await httpClient.SendAsync(request, deadline.Token).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                var now = utcNow();
                // Uses the Retry-After date if one is given, otherwise now plus its delta,
                // otherwise one minute. The result is then raised to at least one RequestInterval,
                // so Retry-After: 0 still gives about 3.1 s.
                retryAfter = response.Headers.RetryAfter?.Date ??
                    now + (response.Headers.RetryAfter?.Delta ?? TimeSpan.FromMinutes(1));
                if (retryAfter < now + RequestInterval) retryAfter = now + RequestInterval;
                return null;
            }
            // A 404 counts as "no results" and is cached under the short empty lifetime.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                var empty = new ITunesResponse { Results = new List<ITunesResult>() };
                AddToCache(uri.AbsoluteUri, empty);
                return empty;
            }
            if (!response.IsSuccessStatusCode) return null;
            var json = await response.Content.ReadAsStringAsync(deadline.Token).ConfigureAwait(false);
            var result = JsonConvert.DeserializeObject<ITunesResponse>(json);
            // A null body or a missing Results array is not cached, so the next call tries again.
            if (result?.Results == null) return null;
            AddToCache(uri.AbsoluteUri, result);
            return result;
        }
        catch (Exception exception) when (exception is HttpRequestException || exception is OperationCanceledException || exception is JsonException)
        {
            // A timeout from RequestBudget arrives here as OperationCanceledException and also
            // ends as null.
            Trace.TraceWarning("iTunes metadata request failed: {0}", exception.Message);
            return null;
        }
        finally { if (entered) requestGate.Release(); }
    }

    /// <summary>
    /// Takes the lock because cache lookups also happen before the gate is held. An expired entry
    /// is removed as soon as it is read.
    /// </summary>
    private bool TryGetCached(string key, out ITunesResponse response)
    {
        lock (cacheLock)
        {
            if (cache.TryGetValue(key, out var entry))
            {
                if (entry.ExpiresAt > utcNow())
                {
                    response = entry.Response;
                    return true;
                }
                cache.Remove(key);
            }
        }
        response = null;
        return false;
    }

    /// <summary>
    /// First drops every expired entry. If the cache is still full, it evicts the entry that
    /// expires soonest, whatever its last use. Callers hold the gate, but the lock is still needed
    /// for readers outside it.
    /// </summary>
    private void AddToCache(string key, ITunesResponse response)
    {
        lock (cacheLock)
        {
            var now = utcNow();
            foreach (var expired in cache.Where(item => item.Value.ExpiresAt <= now)
                .Select(item => item.Key).ToList()) cache.Remove(expired);
            if (cache.Count >= cacheCapacity)
                cache.Remove(cache.OrderBy(item => item.Value.ExpiresAt).First().Key);
            cache[key] = new CacheEntry
            {
                Response = response,
                ExpiresAt = now + (response.Results.Count == 0 ? EmptyCacheLifetime : CacheLifetime)
            };
        }
    }

    /// <summary>
    /// A bare numeric id uses this client's country. Otherwise the text must be an https lookup URI
    /// on itunes.apple.com with the default port and no user info. NumberStyles.None rejects signs
    /// and spaces, so "-5" fails.
    /// </summary>
    private bool TryGetLookupUri(string id, out Uri lookupUri, out long collectionId)
    {
        lookupUri = null;
        collectionId = 0;
        if (string.IsNullOrWhiteSpace(id)) return false;
        var resultCountry = country;
        if (!long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out collectionId))
        {
            if (!Uri.TryCreate(id, UriKind.Absolute, out var parsed) || parsed.Scheme != Uri.UriSchemeHttps ||
                parsed.Host != "itunes.apple.com" || !parsed.IsDefaultPort || !string.IsNullOrEmpty(parsed.UserInfo) ||
                parsed.AbsolutePath != "/lookup") return false;
            // Reads only the id and country parameters; the lookup URI is rebuilt, so entity and
            // limit from the input are not kept. A later id that cannot be parsed resets
            // collectionId to 0 and fails the call. A query of id=123&country=gb gives collection
            // 123 in GB.
            foreach (var pair in parsed.Query.TrimStart('?').Split('&'))
            {
                var values = pair.Split('=', 2);
                if (values.Length != 2) continue;
                if (values[0] == "id") long.TryParse(values[1], NumberStyles.None, CultureInfo.InvariantCulture, out collectionId);
                else if (values[0] == "country")
                {
                    // A country that is not two letters rejects the whole id rather than falling
                    // back.
                    if (!IsCountryCode(values[1])) return false;
                    resultCountry = values[1].ToUpperInvariant();
                }
            }
        }
        if (collectionId <= 0) return false;
        lookupUri = CreateLookupUri(collectionId, resultCountry);
        return true;
    }

    /// <summary>
    /// Asks for song rows along with the collection row. The limit of 200 also serves as the
    /// truncation test in IsTrackListingComplete.
    /// </summary>
    private static Uri CreateLookupUri(long collectionId, string country)
    {
        return new Uri($"https://itunes.apple.com/lookup?id={collectionId.ToString(CultureInfo.InvariantCulture)}&entity=song&country={country}&limit={LookupLimit}");
    }

    /// <summary>
    /// Accepts only collection-wrapper rows with a positive id and a non-blank name whose
    /// collection type or kind says album.
    /// </summary>
    private static bool IsAlbum(ITunesResult item)
    {
        return item != null && item.CollectionId > 0 && !string.IsNullOrWhiteSpace(item.CollectionName) &&
            string.Equals(item.WrapperType, "collection", StringComparison.OrdinalIgnoreCase) &&
            (string.Equals(item.CollectionType, "Album", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(item.Kind, "album", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Exactly two ASCII letters in either case; null fails through the null-conditional length
    /// check.
    /// </summary>
    private static bool IsCountryCode(string value)
    {
        return value?.Length == 2 && value.All(character => character >= 'A' && character <= 'Z' || character >= 'a' && character <= 'z');
    }

    /// <summary>
    /// Accepts http or https links to the two store hosts, on the default port and without user
    /// info. Any other value leaves Links out of the result.
    /// </summary>
    private static bool IsStoreLink(string value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) &&
            (uri.Host == "music.apple.com" || uri.Host == "itunes.apple.com") &&
            uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo);
    }
}
