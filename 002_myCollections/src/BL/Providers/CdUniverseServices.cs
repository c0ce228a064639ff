/*
 * Looks up products on a remote catalog site and turns them into search matches or a metadata
 * Hashtable for the application. Search asks the site's suggest JSON endpoint and returns unique
 * product links; GetHtmlPageAsync reuses Search and downloads the first match's page. Parse merges
 * the product's JSON endpoint with scraped page HTML to fill title, description, genre, studio,
 * images, release year, performers, rating and comments. All requests share one HttpClient with
 * its cookie container and default headers, and relative paths resolve against BaseUri. The
 * synchronous entry points block on the async work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HtmlAgilityPack;
using myCollections.BL.Services;
using myCollections.Data;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using myCollections.Utils;

namespace myCollections.BL.Providers;

/// <summary>
/// Provides integrations with https://cduniverse.com to search for products and build
/// media metadata (title, cover, barcode, release year, ...).
/// </summary>
internal static class CdUniverseServices
{
    /// <summary>
    /// Sent to the suggest endpoint as the resources[limit] query parameter, so it caps how many
    /// products one search can return.
    /// </summary>
    private const int SearchResultLimit = 20;
    private static readonly Uri BaseUri = new("https://cduniverse.com/");
    /// <summary>
    /// Shared by every request for the life of the process, so cookies set by any response are sent
    /// on later calls too.
    /// </summary>
    private static readonly CookieContainer CookieContainer = new();
    /// <summary>
    /// Static initializers run in textual order, so BaseUri and CookieContainer already exist when
    /// CreateHttpClient reads them; moving this line above them would pass nulls.
    /// </summary>
    private static readonly HttpClient HttpClient = CreateHttpClient();

    /// <summary>
    /// Searches CDUniverse for products matching the provided text.
    /// </summary>
    public static Collection<PartialMatche>? Search(string? strSearch, CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace input gives null rather than an empty collection, so callers
        // must null-check.
        if (string.IsNullOrWhiteSpace(strSearch))
            return null;

        try
        {
            // Blocks the caller on the async request. The using disposes the document at the end
            // of the try, so only strings copied out of it may outlive this block.
            using var jsonDocument = GetPredictiveSearchAsync(strSearch.Trim(), cancellationToken)
                                     .ConfigureAwait(false).GetAwaiter().GetResult();
            if (jsonDocument is null)
                return null;

            var root = jsonDocument.RootElement;
            // Expects the shape resources.results.products as a non-empty array; any missing level
            // or an empty array ends the search with null.
            if (!root.TryGetProperty("resources", out var resources) ||
                !resources.TryGetProperty("results", out var results) ||
                !results.TryGetProperty("products", out var products) ||
                products.ValueKind != JsonValueKind.Array || products.GetArrayLength() == 0)
            {
                return null;
            }

            var matches = new Collection<PartialMatche>();
            var uniqueUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var product in products.EnumerateArray())
            {
                // Throwing here lands in the cancellation catch, so matches already gathered are
                // discarded and null is returned.
                cancellationToken.ThrowIfCancellationRequested();

                var title = GetString(product, "title");
                var url = GetString(product, "url");

                if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(url))
                    continue;

                var productUri = EnsureAbsoluteUri(url);
                if (!uniqueUrls.Add(productUri.AbsoluteUri))
                    continue;

                // Prefers featured_image.url; if featured_image is missing, not an object, or has
                // no url, the top-level image value is used instead.
                var image = default(string);
                if (product.TryGetProperty("featured_image", out var featuredImage))
                    image = GetString(featuredImage, "url");
                image ??= GetString(product, "image");

                matches.Add(new PartialMatche
                {
                    Title = Util.PurgeHtml(title),
                    Link = productUri.AbsoluteUri,
                    ImageUrl = image
                });
            }

            // Never returns an empty collection; no usable product also means null.
            return matches.Count > 0 ? matches : null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including an HttpClient timeout, which surfaces as a
            // TaskCanceledException, returns null without logging.
            return null;
        }
        catch (Exception ex)
        {
            // Any other failure, such as malformed JSON or a non-string title, is logged and the
            // search yields null.
            Util.LogException(ex, strSearch, true);
            return null;
        }
    }

    /// <summary>
    /// Retrieves the HTML content of the first matching product for the given title.
    /// </summary>
    public static string? GetHtmlPage(string? title)
    {
        // Blocks until the async version finishes and cannot be cancelled.
        return GetHtmlPageAsync(title, CancellationToken.None)
               .ConfigureAwait(false).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Retrieves the HTML content of the first matching product for the given title.
    /// </summary>
    public static async Task<string> GetHtmlPageAsync(string? title, CancellationToken cancellationToken = default)
    {
        // Returns an empty string, not null, for a blank title; the same holds when nothing
        // matches or the page download fails.
        if (string.IsNullOrWhiteSpace(title))
            return string.Empty;

        // Search is synchronous and blocks inside this async method; its null covers no results,
        // errors and cancellation alike.
        var matches = Search(title, cancellationToken);
        if (matches is null || matches.Count == 0)
            return string.Empty;

        // Takes the first match in the endpoint's order. Link is already absolute, so this only
        // re-parses it.
        var productUri = EnsureAbsoluteUri(matches[0].Link);
        // There is no try here, so network exceptions from the download reach the caller, unlike
        // Search and Parse.
        return await DownloadPageAsync(productUri, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Parses CDUniverse product metadata and extracts the information relevant to the application.
    /// </summary>
    public static async Task<Hashtable?> Parse(string? url, bool getPage, string? search, bool isFast,
                                               CancellationToken cancellationToken = default)
    {
        // A blank url gives null whatever getPage says.
        if (string.IsNullOrWhiteSpace(url))
            return null;

        try
        {
            // Absolute addresses are used as given; anything else is resolved against BaseUri, so
            // a relative product path still reaches the JSON endpoint. Page HTML (getPage false)
            // is no address and gives none.
            var productUri = getPage ? TryResolveProductUri(url) : null;
            // Stays null when there is no product URI, when its path lacks /products/, or when the
            // JSON request fails; every JSON-based field below then gets skipped.
            JsonDocument? productDocument = null;
            if (productUri is not null)
                productDocument = await GetProductJsonAsync(productUri, cancellationToken).ConfigureAwait(false);

            var html = string.Empty;
            if (getPage)
            {
                if (productUri is not null)
                    html = await DownloadPageAsync(productUri, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // When getPage is false the url argument itself is treated as the HTML to parse.
                html = url;
            }

            HtmlDocument? htmlDocument = null;
            // No HTML, from a failed download or empty input, leaves htmlDocument null and skips
            // the whole scraping stage.
            if (!string.IsNullOrWhiteSpace(html))
            {
                htmlDocument = new HtmlDocument();
                htmlDocument.LoadHtml(html);
            }

            // Keys are field names; values mix strings, List<string>, List<Artist>, DateTime and
            // double, so readers must cast per key.
            var results = new Hashtable();

            if (productDocument is not null &&
                productDocument.RootElement.TryGetProperty("product", out var productElement))
            {
                // Falls back to the caller's search text when the JSON has no title; that text may
                // itself be null.
                var title = GetString(productElement, "title") ?? search;
                results["Title"] = Util.PurgeHtml(title);

                if (productUri is not null)
                    results["Links"] = productUri.AbsoluteUri;

                var descriptionHtml = GetString(productElement, "body_html");
                if (!string.IsNullOrWhiteSpace(descriptionHtml))
                    results["Description"] = Util.PurgeHtml(descriptionHtml);

                // Tags must be one comma-separated string: "Drama, , Action " gives ["Drama",
                // "Action"]. A JSON array of tags is ignored.
                if (productElement.TryGetProperty("tags", out var tagsElement) &&
                    tagsElement.ValueKind == JsonValueKind.String)
                {
                    var tags = tagsElement.GetString()?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? Array.Empty<string>();
                    if (tags.Length > 0)
                        results["Genre"] = new List<string>(tags);
                }

                var vendor = GetString(productElement, "vendor");
                if (!string.IsNullOrWhiteSpace(vendor))
                    results["Studio"] = vendor.Trim();

                var primaryImage = default(string);
                // The first image with a non-blank src wins. If every src is null, the nested
                // image.src fallback applies; a whitespace src stops that fallback but normalizes
                // to null.
                if (productElement.TryGetProperty("images", out var imagesElement) && imagesElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var image in imagesElement.EnumerateArray())
                    {
                        primaryImage = GetString(image, "src");
                        if (!string.IsNullOrWhiteSpace(primaryImage))
                            break;
                    }
                }

                primaryImage ??= GetStringFromNested(productElement, "image", "src");
                var normalizedPrimaryImage = NormalizeAssetUrl(primaryImage);
                if (!string.IsNullOrWhiteSpace(normalizedPrimaryImage))
                {
                    // The same URL fills both Image and Background; the HTML stage below may later
                    // replace Background.
                    results[RessourceType.Image.ToString()] = normalizedPrimaryImage;
                    results[RessourceType.Background.ToString()] = normalizedPrimaryImage;
                }
            }
            else
            {
                // Without JSON the title is just the search text, possibly null, which lets the
                // HTML title lookup fill it.
                results["Title"] = search;
            }

            // The JSON branch has already set Links when it ran. Otherwise the resolved URI is
            // used, or the raw url if resolution failed; when url was HTML, no Links is stored.
            if (!results.ContainsKey("Links"))
            {
                if (productUri is not null)
                    results["Links"] = productUri.AbsoluteUri;
                else if (getPage)
                    results["Links"] = url;
            }

            if (htmlDocument is not null)
            {
                // The page title is read only when neither the JSON nor the search text supplied
                // one.
                if (!results.ContainsKey("Title") || string.IsNullOrWhiteSpace(results["Title"]?.ToString()))
                {
                    var titleNode = htmlDocument.DocumentNode.SelectSingleNode("//h1[contains(@class,'productView-title')]//span");
                    if (titleNode is not null)
                        results["Title"] = Util.PurgeHtml(titleNode.InnerText);
                }

                var releaseYearNode = htmlDocument.DocumentNode.SelectSingleNode("//a[contains(@class,'release-year-link')]");
                if (releaseYearNode is not null)
                {
                    var yearText = Util.PurgeHtml(releaseYearNode.InnerText)?.Trim();
                    // Both bounds are exclusive: "2019" becomes 1 January 2019, while "1900",
                    // "3000" or non-numeric text store nothing.
                    if (int.TryParse(yearText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var releaseYear) &&
                        releaseYear > 1900 && releaseYear < 3000)
                    {
                        results["Released"] = new DateTime(releaseYear, 1, 1);
                    }
                }

                // SelectNodes returns null when nothing matches, hence both checks.
                var modelNodes = htmlDocument.DocumentNode.SelectNodes("//a[contains(@class,'model-link')]");
                if (modelNodes is not null && modelNodes.Count > 0)
                {
                    var uniqueNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var performers = new List<Artist>();
                    var performerOrder = 0;

                    foreach (var modelNode in modelNodes)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var performerName = Util.PurgeHtml(modelNode.InnerText)?.Trim();
                        // Names are compared case-insensitively, so the first spelling seen is the
                        // one kept.
                        if (string.IsNullOrWhiteSpace(performerName) || uniqueNames.Contains(performerName))
                            continue;

                        uniqueNames.Add(performerName);
                        // Artists are looked up one at a time, in page order, which is what the
                        // Order values below reflect.
                        var artist = await ArtistServices.Get(performerName, false, null).ConfigureAwait(false);
                        if (artist is null)
                        {
                            continue;
                        }

                        // Order counts only artists actually returned: names A, B (not found), C
                        // give A=0 and C=1, with no gap.
                        artist.Order = performerOrder++;
                        performers.Add(artist);

                        // The extra provider lookup runs per kept artist only when isFast is
                        // false, making slow mode one more web call per performer.
                        if (!isFast)
                            ArtistServices.GetInfoFromWebByProvider(artist, false, SitesProvider.Iafd, isFast);
                    }

                    if (performers.Count > 0)
                        results["Artist"] = performers;
                }

                // Three sources are tried in order: the first thumbnail's data-image, the review
                // widget's data-image-url, then the main image's src. The first non-null value
                // wins.
                var backgroundCandidate = htmlDocument.DocumentNode
                                                       .SelectSingleNode("(//div[contains(@class,'productView-thumbnail-link')])[1]")
                                                       ?.GetAttributeValue("data-image", null);
                backgroundCandidate ??= htmlDocument.DocumentNode
                                                    .SelectSingleNode("//div[contains(@class,'jdgm-rev-widg')]")
                                                    ?.GetAttributeValue("data-image-url", null);
                backgroundCandidate ??= htmlDocument.DocumentNode
                                                    .SelectSingleNode("//img[@data-main-image]")
                                                    ?.GetAttributeValue("src", null);

                var normalizedBackground = NormalizeAssetUrl(backgroundCandidate);
                if (!string.IsNullOrWhiteSpace(normalizedBackground))
                {
                    // A scraped background overrides the JSON one, while Image is filled only if
                    // the JSON supplied none.
                    results[RessourceType.Background.ToString()] = normalizedBackground;
                    if (!results.ContainsKey(RessourceType.Image.ToString()))
                        results[RessourceType.Image.ToString()] = normalizedBackground;
                }

                var reviewWidget = htmlDocument.DocumentNode.SelectSingleNode("//div[contains(@class,'jdgm-rev-widg')]");
                if (reviewWidget is not null)
                {
                    var ratingValue = reviewWidget.GetAttributeValue("data-average-rating", null);
                    if (double.TryParse(ratingValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var rating))
                        results["Rating"] = rating * 4d;

                    if (!results.ContainsKey("Comments"))
                    {
                        var reviewCountAttr = reviewWidget.GetAttributeValue("data-number-of-reviews", null);
                        var reviewTitle = reviewWidget.SelectSingleNode(".//b[contains(@class,'jdgm-rev__title')]")?.InnerText;
                        var reviewBody = reviewWidget.SelectSingleNode(".//div[contains(@class,'jdgm-rev__body')]")?.InnerHtml;
                        var summary = string.Empty;

                        if (!string.IsNullOrWhiteSpace(reviewCountAttr) &&
                            int.TryParse(reviewCountAttr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var reviewCount) &&
                            reviewCount > 0)
                        {
                            // One review gives "1 review: ", three give "3 reviews: ". The prefix
                            // is used only if review text follows.
                            summary = $"{reviewCount} review{(reviewCount > 1 ? "s" : string.Empty)}: ";
                        }

                        // The title and body are joined with " - " only when both exist; either
                        // alone is used as is.
                        var sanitizedReview = Util.PurgeHtml((reviewTitle ?? string.Empty) + " " +
                                                             (reviewTitle is not null && reviewBody is not null ? "- " : string.Empty) +
                                                             (reviewBody ?? string.Empty)).Trim();

                        if (!string.IsNullOrWhiteSpace(sanitizedReview))
                            results["Comments"] = (summary + sanitizedReview).Trim();
                    }
                }
            }

            // Artist is always present, as an empty list when nothing was found, so callers can
            // cast it without a null check.
            if (!results.ContainsKey("Artist"))
                results["Artist"] = new List<Artist>();

            return results;
        }
        catch (OperationCanceledException)
        {
            // Cancellation anywhere, including inside the performer loop or by HttpClient timeout,
            // returns null without logging.
            return null;
        }
        catch (Exception ex)
        {
            Util.LogException(ex, url, true);
            return null;
        }
    }

    private static async Task<JsonDocument?> GetPredictiveSearchAsync(string query, CancellationToken cancellationToken)
    {
        // The query text is escaped, while the bracketed parameter names are written pre-encoded
        // as %5B and %5D.
        var escaped = Uri.EscapeDataString(query);
        var requestUri = $"/search/suggest.json?q={escaped}&resources%5Btype%5D=product&resources%5Blimit%5D={SearchResultLimit}";

        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        request.Headers.Accept.ParseAdd("application/json");

        // ResponseHeadersRead lets the body stream straight into the parser. A non-success status
        // gives null, but invalid JSON throws to the caller.
        using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                                    .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return null;

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        return await JsonDocument.ParseAsync(stream, default, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<JsonDocument?> GetProductJsonAsync(Uri productUri, CancellationToken cancellationToken)
    {
        var path = productUri.GetLeftPart(UriPartial.Path);
        if (string.IsNullOrWhiteSpace(path) || !path.Contains("/products/", StringComparison.OrdinalIgnoreCase))
            return null;

        // TrimEnd removes every trailing slash, not just one.
        if (path.EndsWith("/", StringComparison.Ordinal))
            path = path.TrimEnd('/');

        if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            path += ".json";

        // Path is an absolute URL string here, so the request goes to its own host and BaseAddress
        // is not applied.
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Accept.ParseAdd("application/json");

        using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                                    .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return null;

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        return await JsonDocument.ParseAsync(stream, default, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A non-success status yields an empty string; transport errors and timeouts are thrown to the
    /// caller.
    /// </summary>
    private static async Task<string> DownloadPageAsync(Uri requestUri, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        request.Headers.Accept.ParseAdd("text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8");

        using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                                    .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return string.Empty;

        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs once, during static initialization, and its result is shared by all methods.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        // Decompression is handled by the handler for the same three encodings advertised at the
        // Accept-Encoding header, so bodies arrive already decoded.
        var handler = new HttpClientHandler
        {
            CookieContainer = CookieContainer,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli
        };

        // Both cookies go into the shared container before any request is made, so every request
        // to BaseUri carries them.
        CookieContainer.Add(BaseUri, new Cookie("age-verified", "1"));
        CookieContainer.Add(BaseUri, new Cookie("ageConfirmed", "true"));

        // The 30-second timeout applies per request. HTTP/2 is requested, but the policy lets the
        // connection fall back to a lower version.
        var client = new HttpClient(handler)
        {
            BaseAddress = BaseUri,
            Timeout = TimeSpan.FromSeconds(30),
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };

        // These defaults accompany every request, alongside the per-request Accept header set by
        // each caller.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:132.0) Gecko/20100101 Firefox/132.0");
        client.DefaultRequestHeaders.AcceptLanguage.ParseAdd("fr-FR,fr;q=0.9,en-US;q=0.8,en;q=0.7");
        client.DefaultRequestHeaders.AcceptEncoding.ParseAdd("gzip, deflate, br");
        client.DefaultRequestHeaders.Add("dnt", "1");
        client.DefaultRequestHeaders.Add("sec-fetch-dest", "document");
        client.DefaultRequestHeaders.Add("sec-fetch-mode", "navigate");
        client.DefaultRequestHeaders.Add("sec-fetch-site", "none");
        client.DefaultRequestHeaders.Add("sec-fetch-user", "?1");

        return client;
    }

    /// <summary>
    /// Unlike EnsureAbsoluteUri, this returns null instead of throwing when the value cannot become
    /// a URI.
    /// </summary>
    private static Uri? TryResolveProductUri(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        if (Uri.TryCreate(value, UriKind.Absolute, out var absoluteUri))
            return absoluteUri;

        if (Uri.TryCreate(BaseUri, value, out var relativeUri))
            return relativeUri;

        return null;
    }

    /// <summary>
    /// The value must be non-null; new Uri throws UriFormatException on text it cannot combine.
    /// </summary>
    private static Uri EnsureAbsoluteUri(string value)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out var absoluteUri))
            return absoluteUri;

        if (!value.StartsWith("/", StringComparison.Ordinal))
            value = "/" + value;

        return new Uri(BaseUri, value);
    }

    private static string? NormalizeAssetUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        if (value.StartsWith("//", StringComparison.Ordinal))
            return BaseUri.Scheme + ":" + value;

        if (Uri.TryCreate(value, UriKind.Absolute, out var absoluteUri))
            return absoluteUri.AbsoluteUri;

        if (Uri.TryCreate(BaseUri, value, out var relativeUri))
            return relativeUri.AbsoluteUri;

        // Text that cannot be made absolute is returned unchanged rather than dropped.
        return value;
    }

    /// <summary>
    /// Non-object elements, missing properties and JSON nulls give null. A number or other
    /// non-string value makes GetString throw InvalidOperationException, which reaches the callers'
    /// general catch blocks.
    /// </summary>
    private static string? GetString(JsonElement element, string propertyName)
    {
        if (element.ValueKind is not JsonValueKind.Object)
            return null;

        return element.TryGetProperty(propertyName, out var property) && property.ValueKind != JsonValueKind.Null
            ? property.GetString()
            : null;
    }

    /// <summary>
    /// Applies the same rules one level down, and the parent must be an object; for example,
    /// product.image.src in Parse.
    /// </summary>
    private static string? GetStringFromNested(JsonElement element, string parentName, string propertyName)
    {
        if (element.ValueKind is not JsonValueKind.Object)
            return null;

        if (!element.TryGetProperty(parentName, out var parent) || parent.ValueKind != JsonValueKind.Object)
            return null;

        return parent.TryGetProperty(propertyName, out var property) && property.ValueKind != JsonValueKind.Null
            ? property.GetString()
            : null;
    }
}
