/*
 * Scrapes film details from a regional catalogue site. Search turns a title query into a list of
 * partial matches, and Parse turns a product page into a Hashtable of fields keyed by strings such
 * as "Title", "Genre" and resource type names; the page is either fetched or passed in as HTML.
 * Both methods first pick a locale from the language, which fixes the base host and the header
 * labels used to find the actor and category rows. Every request goes through one shared
 * HttpClient that owns one shared cookie container, so cookies set by a response are sent with
 * later requests. Performer names are resolved through ArtistServices, while dates and runtime are
 * read by regex from the page's plain text.
 */
namespace myCollections.BL.Providers
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using HtmlAgilityPack;
    using myCollections.BL.Services;
    using myCollections.Data;
    using myCollections.Data.SqlLite;
    using myCollections.Utils;
    using myCollections.Utils.Enums;

    internal static class OrgazmikServices
    {
        /// <summary>
        /// Must stay above HttpClient, because static field initializers run in declaration order;
        /// otherwise CreateHttpClient would read this field while it is still null.
        /// </summary>
        private static readonly CookieContainer CookieContainer = new();
        private static readonly HttpClient HttpClient = CreateHttpClient();

        /// <summary>
        /// TryParseExact tries these formats in order, so an ambiguous value such as "03/04/2020"
        /// matches "dd/MM/yyyy" first and yields 3 April, not 4 March.
        /// </summary>
        private static readonly string[] ReleaseDateFormats =
        {
            "dd.MM.yyyy",
            "dd/MM/yyyy",
            "MM/dd/yyyy",
            "yyyy-MM-dd"
        };

        /// <summary>
        /// Returns null for a blank query, an empty or failed response, a page with no matches, or
        /// any exception (which is logged). It never returns an empty collection.
        /// </summary>
        public static Collection<PartialMatche> Search(string strSearch, LanguageType country)
        {
            if (string.IsNullOrWhiteSpace(strSearch))
                return null;

            try
            {
                var locale = GetLocale(country);
                // Escaping keeps spaces and ampersands in the title from breaking the query
                // string; for example "Tom & Jerry" becomes "Tom%20%26%20Jerry".
                var uri = new Uri(locale.BaseUri, "/film/list/dvd/SRCH.htm?frm=1&SRCHTYP=TITLE&SRCHSTR=" + Uri.EscapeDataString(strSearch));
                // Blocks the caller until the page arrives. GetStringAsync uses
                // ConfigureAwait(false) internally, so its continuations do not need the blocked
                // caller's synchronization context.
                var html = GetStringAsync(uri).ConfigureAwait(false).GetAwaiter().GetResult();

                // GetStringAsync returns an empty string for a non-success status, so a failed
                // request ends here with null.
                if (string.IsNullOrWhiteSpace(html))
                    return null;

                return ParseSearchResults(html, locale);
            }
            catch (Exception ex)
            {
                Util.LogException(ex, strSearch, true);
                return null;
            }
        }

        /// <summary>
        /// When getPage is false, strUrl is treated as the page HTML itself rather than as an
        /// address. Any exception is logged and turned into null.
        /// </summary>
        public static async Task<Hashtable> Parse(string strUrl, bool getPage, string strSearch, bool isFast, LanguageType country)
        {
            Hashtable results = new Hashtable();

            try
            {
                var locale = GetLocale(country);
                var productUri = TryResolveProductUri(locale, strUrl);
                string html;

                // Fetching needs a resolvable address; a blank strUrl gives a null URI and
                // therefore a null result.
                if (getPage)
                {
                    if (productUri is null)
                        return null;

                    html = await GetStringAsync(productUri).ConfigureAwait(false);
                }
                else
                {
                    html = strUrl;
                }

                if (string.IsNullOrWhiteSpace(html))
                    return null;

                HtmlDocument document = new HtmlDocument();
                document.LoadHtml(html);

                // The title comes from the h1 marked itemprop="name". If that element is missing
                // or empty, the search term is used instead.
                var title = Util.PurgeHtml(document.DocumentNode.SelectSingleNode("//h1[@itemprop='name']")?.InnerText)?.Trim();

                if (string.IsNullOrWhiteSpace(title))
                {
                    title = strSearch;
                }

                results["Title"] = title;

                // Stores the resolved absolute URI when one was built, and falls back to the raw
                // strUrl text otherwise.
                if (productUri is not null)
                    results["Links"] = productUri.AbsoluteUri;
                else
                    results["Links"] = strUrl;

                var descriptionNode = document.DocumentNode.SelectSingleNode("//span[@itemprop='description']");

                if (descriptionNode is not null && !string.IsNullOrWhiteSpace(descriptionNode.InnerText))
                    results["Description"] = Util.PurgeHtml(descriptionNode.InnerText);

                var studioNode = document.DocumentNode.SelectSingleNode("//h2[contains(.,'Studio')]//a");

                if (studioNode is not null)
                    results["Editor"] = Util.PurgeHtml(studioNode.InnerText).Trim();

                var coverUrl = document.DocumentNode.SelectSingleNode("//img[@itemprop='image']")?.GetAttributeValue("src", null);
                var normalizedCover = NormalizeAssetUrl(locale, coverUrl);

                if (!string.IsNullOrWhiteSpace(normalizedCover))
                    results[RessourceType.Image.ToString()] = normalizedCover;

                // The first image whose id starts with "SHOT:" becomes the Background. It also
                // becomes the Image when the page has no cover. When there is no screenshot, the
                // cover serves as both Image and Background.
                var screenshotUrl = document.DocumentNode.SelectSingleNode("//img[starts-with(@id,'SHOT:')]")?.GetAttributeValue("src", null);
                var normalizedScreenshot = NormalizeAssetUrl(locale, screenshotUrl);

                if (!string.IsNullOrWhiteSpace(normalizedScreenshot))
                {
                    results[RessourceType.Background.ToString()] = normalizedScreenshot;
                    if (!results.ContainsKey(RessourceType.Image.ToString()))
                        results[RessourceType.Image.ToString()] = normalizedScreenshot;
                }
                else if (!string.IsNullOrWhiteSpace(normalizedCover))
                {
                    results[RessourceType.Background.ToString()] = normalizedCover;
                }

                // Performer lookups are awaited one by one, so a long cast makes Parse wait for
                // each artist in turn.
                var performers = await ExtractPerformersAsync(document, locale, isFast).ConfigureAwait(false);

                if (performers.Count > 0)
                    results["Artist"] = performers;

                var genres = ExtractCategories(document, locale);

                if (genres.Count > 0)
                    results["Genre"] = genres;

                // This step may leave "Released" unset when no date pattern matches.
                AssignReleaseInformation(document, results);

                if (TryExtractRuntime(document, out var runtimeMinutes))
                    results["Runtime"] = runtimeMinutes;

                // Guarantees that callers always find an "Artist" entry, even if it is an empty
                // list.
                if (!results.ContainsKey("Artist"))
                    results["Artist"] = new List<Artist>();

                return results;
            }
            catch (Exception ex)
            {
                Util.LogException(ex, strUrl, true);
                return null;
            }
        }

        /// <summary>
        /// Collects every anchor that links to a film detail page. Results are de-duplicated by
        /// absolute URL, ignoring case, so the first anchor seen for a film supplies its title and
        /// image. Returns null rather than an empty collection.
        /// </summary>
        private static Collection<PartialMatche> ParseSearchResults(string html, OrgazmikLocale locale)
        {
            HtmlDocument document = new HtmlDocument();
            document.LoadHtml(html);

            var anchors = document.DocumentNode.SelectNodes("//a[contains(@href,'/film/detail/')]");

            if (anchors is null || anchors.Count == 0)
                return null;

            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var items = new Collection<PartialMatche>();

            foreach (var anchor in anchors)
            {
                var href = anchor.GetAttributeValue("href", string.Empty);
                var title = Util.PurgeHtml(anchor.InnerText)?.Trim();

                if (string.IsNullOrWhiteSpace(href) || string.IsNullOrWhiteSpace(title))
                    continue;

                var absoluteUrl = locale.BuildAbsoluteUrl(href);

                if (!found.Add(absoluteUrl))
                    continue;

                // Ancestors enumerates from the parent outward, so this picks the nearest
                // enclosing table whose bgcolor attribute equals the fixed value; if none matches,
                // the result has no image.
                var container = anchor.Ancestors("table").FirstOrDefault(node => StringComparer.OrdinalIgnoreCase.Equals(node.GetAttributeValue("bgcolor", string.Empty), "#092958"));
                // Prefers an image whose src contains the cover path, and falls back to any image
                // in the same table.
                var image = container?.SelectSingleNode(".//img[contains(@src,'/img/cov') or contains(@src,'/img/cov-s')]");

                if (image is null)
                    image = container?.SelectSingleNode(".//img");

                var normalizedImage = NormalizeAssetUrl(locale, image?.GetAttributeValue("src", null));

                items.Add(new PartialMatche
                {
                    Title = title,
                    Link = absoluteUrl,
                    ImageUrl = normalizedImage
                });
            }

            return items.Count > 0 ? items : null;
        }

        /// <summary>
        /// Uses the first table row whose bold header cell, once normalized, matches one of the
        /// locale's actor labels, and ignores every later row. The value cell is split on commas
        /// and semicolons; for example "A, B; C" leads to three lookups. Names that ArtistServices
        /// cannot resolve are skipped without using up an order number, so if B returns null, C
        /// gets Order 1.
        /// </summary>
        private static async Task<List<Artist>> ExtractPerformersAsync(HtmlDocument document, OrgazmikLocale locale, bool isFast)
        {
            var rows = document.DocumentNode.SelectNodes("//tr[td/strong]");
            List<Artist> performers = new List<Artist>();

            if (rows == null)
                return performers;

            int order = 0;

            foreach (var row in rows)
            {
                var headerNode = row.SelectSingleNode("./td[strong]");

                if (headerNode is null)
                    continue;

                var headerText = NormalizeLabel(headerNode.InnerText);

                if (!locale.ActorLabels.Contains(headerText))
                    continue;

                // The last cell of the row is taken as the value, whatever number of cells the row
                // has.
                var valueNode = row.SelectSingleNode("./td[last()]");

                if (valueNode is null)
                    continue;

                var performerBlock = Util.PurgeHtml(valueNode.InnerText);
                var rawNames = performerBlock.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var rawName in rawNames)
                {
                    var performerName = rawName.Trim();

                    if (string.IsNullOrWhiteSpace(performerName))
                        continue;

                    var artist = await ArtistServices.Get(performerName, false, null).ConfigureAwait(false);

                    if (artist is null)
                        continue;

                    artist.Order = order++;
                    performers.Add(artist);

                    // The extra per-artist lookup through SitesProvider.Iafd runs only when isFast
                    // is false.
                    if (!isFast)
                        ArtistServices.GetInfoFromWebByProvider(artist, false, SitesProvider.Iafd, isFast);
                }

                // Stops after the first matching row even if that row produced no names.
                break;
            }

            return performers;
        }

        /// <summary>
        /// Finds the category row the same way as the actor row, but a matching row with no value
        /// cell ends the search rather than moving on to the next row. Link texts are preferred;
        /// plain text split on commas and semicolons is used only when the cell has no links.
        /// Duplicate genres are kept.
        /// </summary>
        private static List<string> ExtractCategories(HtmlDocument document, OrgazmikLocale locale)
        {
            List<string> results = new List<string>();
            var rows = document.DocumentNode.SelectNodes("//tr[td/strong]");

            if (rows == null)
                return results;

            foreach (var row in rows)
            {
                var headerNode = row.SelectSingleNode("./td[strong]");

                if (headerNode is null)
                    continue;

                var headerText = NormalizeLabel(headerNode.InnerText);

                if (!locale.CategoriesLabels.Contains(headerText))
                    continue;

                var valueNode = row.SelectSingleNode("./td[last()]");

                if (valueNode is null)
                    break;

                var anchorNodes = valueNode.SelectNodes(".//a");

                if (anchorNodes != null)
                {
                    foreach (var anchorNode in anchorNodes)
                    {
                        var genre = Util.PurgeHtml(anchorNode.InnerText)?.Trim();

                        if (!string.IsNullOrWhiteSpace(genre))
                            results.Add(genre);
                    }
                }
                else
                {
                    var fallback = Util.PurgeHtml(valueNode.InnerText);
                    var tokens = fallback.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (var token in tokens)
                    {
                        var genre = token.Trim();
                        if (!string.IsNullOrWhiteSpace(genre))
                            results.Add(genre);
                    }
                }

                break;
            }

            return results;
        }

        private static void AssignReleaseInformation(HtmlDocument document, Hashtable results)
        {
            // Decoding entities first lets the regexes see characters; for example "&amp;" becomes
            // "&" and a non-breaking space becomes a character that \s matches.
            var plainText = HtmlEntity.DeEntitize(document.DocumentNode.InnerText ?? string.Empty);
            // The sources are tried in order, and each success returns early: Release Date, then
            // Catalog Date, then Production Year. For example, "Release Date: 15.03.2019" parses
            // with "dd.MM.yyyy" as 15 March 2019.
            var releaseDateMatch = Regex.Match(
                plainText,
                @"Release Date:\s*(\d{1,2}[./-]\d{1,2}[./-]\d{2,4})",
                RegexOptions.IgnoreCase);

            if (releaseDateMatch.Success)
            {
                var rawValue = releaseDateMatch.Groups[1].Value.Trim();

                if (DateTime.TryParseExact(
                        rawValue,
                        ReleaseDateFormats,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var releaseDate))
                {
                    results["Released"] = releaseDate;
                    return;
                }
            }

            // Reached when the release date is absent or fits no format; for example "31.13.2019"
            // fails because there is no month 13.
            var catalogDateMatch = Regex.Match(
                plainText,
                @"Catalog Date:\s*(\d{1,2}[./-]\d{1,2}[./-]\d{2,4})",
                RegexOptions.IgnoreCase);

            if (catalogDateMatch.Success)
            {
                var rawValue = catalogDateMatch.Groups[1].Value.Trim();

                if (DateTime.TryParseExact(
                        rawValue,
                        ReleaseDateFormats,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var catalogDate))
                {
                    results["Released"] = catalogDate;
                    return;
                }
            }

            var releaseYearMatch = Regex.Match(
                plainText,
                @"Production Year:\s*(\d{4})",
                RegexOptions.IgnoreCase);

            // Only a year after 1900 is accepted, and it becomes 1 January of that year; for
            // example "Production Year: 2005" gives 2005-01-01.
            if (releaseYearMatch.Success && int.TryParse(releaseYearMatch.Groups[1].Value, out var year) && year > 1900)
            {
                results["Released"] = new DateTime(year, 1, 1);
            }
        }

        /// <summary>
        /// Takes the first "Length", "Laufzeit" or "Duration" label, ignoring case, that is
        /// followed by one to three digits and "MIN" or "Minute(s)". For example "Laufzeit: 95 min"
        /// gives 95. A four-digit value does not match at all, and the method then returns false
        /// with runtimeMinutes left at 0.
        /// </summary>
        private static bool TryExtractRuntime(HtmlDocument document, out int runtimeMinutes)
        {
            runtimeMinutes = 0;
            var plainText = HtmlEntity.DeEntitize(document.DocumentNode.InnerText ?? string.Empty);
            var runtimeMatch = Regex.Match(
                plainText,
                @"(Length|Laufzeit|Duration):\s*(\d{1,3})\s*(MIN|Minutes?)",
                RegexOptions.IgnoreCase);

            if (runtimeMatch.Success && int.TryParse(runtimeMatch.Groups[2].Value, out var runtime))
            {
                runtimeMinutes = runtime;
                return true;
            }

            return false;
        }

        private static HttpClient CreateHttpClient()
        {
            // The handler shares the static cookie container and decompresses gzip, deflate and
            // Brotli bodies before they are read.
            var handler = new HttpClientHandler
            {
                CookieContainer = CookieContainer,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli
            };

            // A request that runs longer than 30 seconds throws, and the catch blocks in Search
            // and Parse turn that into a logged null result.
            HttpClient client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            // These browser-style headers are sent with every request made through the shared
            // client.
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:132.0) Gecko/20100101 Firefox/132.0");
            client.DefaultRequestHeaders.Accept.ParseAdd("text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8");
            client.DefaultRequestHeaders.AcceptLanguage.ParseAdd("en-US,en;q=0.8");
            client.DefaultRequestHeaders.AcceptEncoding.ParseAdd("gzip, deflate, br");

            return client;
        }

        /// <summary>
        /// Returns once the headers arrive, or returns an empty string for any non-2xx status. The
        /// body is decoded with the charset the response declares, or with UTF-8 when no charset is
        /// declared or Encoding.GetEncoding rejects the name.
        /// </summary>
        private static async Task<string> GetStringAsync(Uri requestUri)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
            using HttpResponseMessage response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
                return string.Empty;

            var charset = response.Content.Headers.ContentType?.CharSet;
            var encoding = Encoding.UTF8;

            if (!string.IsNullOrWhiteSpace(charset))
            {
                try
                {
                    encoding = Encoding.GetEncoding(charset);
                }
                catch (ArgumentException)
                {
                    encoding = Encoding.UTF8;
                }
            }

            // The using declarations dispose the stream, the response and the request only after
            // ReadToEndAsync has finished.
            await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var reader = new StreamReader(stream, encoding);
            return await reader.ReadToEndAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Holds one site variant: its base URI plus case-insensitive sets of actor and category
        /// header labels. Each label passes through NormalizeLabel here, the same way page headers
        /// are normalized before lookup, so both sides are compared in the same form.
        /// </summary>
        private sealed class OrgazmikLocale
        {
            private OrgazmikLocale(string host, string[] actorLabels, string[] categoryLabels)
            {
                BaseUri = new Uri($"https://{host}/");
                ActorLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var label in actorLabels)
                    ActorLabels.Add(NormalizeLabel(label));

                CategoriesLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var label in categoryLabels)
                    CategoriesLabels.Add(NormalizeLabel(label));
            }

            public Uri BaseUri { get; }

            public HashSet<string> ActorLabels { get; }

            public HashSet<string> CategoriesLabels { get; }

            /// <summary>
            /// A blank value yields the base URL and an absolute value is kept as it is. Anything
            /// else is resolved against the base, so "/film/detail/x.htm" becomes the host root
            /// plus that path.
            /// </summary>
            public string BuildAbsoluteUrl(string relative)
            {
                if (string.IsNullOrWhiteSpace(relative))
                    return BaseUri.AbsoluteUri;

                if (Uri.TryCreate(relative, UriKind.Absolute, out var absolute))
                    return absolute.AbsoluteUri;

                return new Uri(BaseUri, relative).AbsoluteUri;
            }

            public static OrgazmikLocale English { get; } = new OrgazmikLocale(
                "e.orgazmik.com",
                new[] { "actors" },
                new[] { "categories" });

            public static OrgazmikLocale German { get; } = new OrgazmikLocale(
                "d.orgazmik.com",
                new[] { "darsteller" },
                new[] { "kategorien" });

            public static OrgazmikLocale French { get; } = new OrgazmikLocale(
                "f.orgazmik.com",
                new[] { "acteurs" },
                new[] { "categories" });
        }

        /// <summary>
        /// Any language other than DE or FR, including unlisted values, falls back to the English
        /// locale.
        /// </summary>
        private static OrgazmikLocale GetLocale(LanguageType language)
        {
            return language switch
            {
                LanguageType.DE => OrgazmikLocale.German,
                LanguageType.FR => OrgazmikLocale.French,
                _ => OrgazmikLocale.English,
            };
        }

        /// <summary>
        /// An absolute value is used as it is, and any other value is resolved against the locale's
        /// base URI. Null is returned only for blank input or when neither form can be built.
        /// </summary>
        private static Uri TryResolveProductUri(OrgazmikLocale locale, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            if (Uri.TryCreate(value, UriKind.Absolute, out var absolute))
                return absolute;

            if (Uri.TryCreate(locale.BaseUri, value, out var relative))
                return relative;

            return null;
        }

        /// <summary>
        /// Returns null for a blank path, so callers can test for whitespace before storing an
        /// image.
        /// </summary>
        private static string NormalizeAssetUrl(OrgazmikLocale locale, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;

            if (path.StartsWith("//", StringComparison.Ordinal))
                return "https:" + path;

            if (Uri.TryCreate(path, UriKind.Absolute, out var absolute))
                return absolute.AbsoluteUri;

            // A relative path is resolved against the locale's host; a value Uri cannot parse
            // throws here and is caught by the calling method.
            return new Uri(locale.BaseUri, path).AbsoluteUri;
        }

        /// <summary>
        /// Makes header text comparable with the locale labels: strips markup, trims, lowercases
        /// with invariant rules and removes diacritics. For example "Catégories" becomes
        /// "categories", which matches the French label.
        /// </summary>
        private static string NormalizeLabel(string value)
        {
            var normalized = Util.PurgeHtml(value)
                .Trim()
                .ToLowerInvariant();

            // Form D splits an accented letter into its base letter and a combining mark; for
            // example "é" becomes "e" followed by U+0301.
            var decomposed = normalized.Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(decomposed.Length);

            foreach (var ch in decomposed)
            {
                // Dropping the non-spacing marks removes the accents and keeps the base letters.
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                {
                    builder.Append(ch);
                }
            }

            // Recomposes into Form C so that any remaining combined characters compare
            // consistently with labels normalized the same way.
            return builder.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
