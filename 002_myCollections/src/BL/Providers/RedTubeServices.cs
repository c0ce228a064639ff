/*
 * Queries the video API over HTTP and turns its JSON into search matches or a field table for one
 * collection entry. Search and Parse build query strings and fetch them through GetJsonAsync,
 * which sends every request through one shared HttpClient that holds a cookie container, a proxy
 * taken from settings and browser-like headers. Payloads are deserialized case-insensitively.
 * Parse also looks up each star name through ArtistServices. Both Search and Parse log any
 * exception and return null, so callers get null for empty input, no data or failure alike.
 */
using myCollections.Data;
using myCollections.Data.Rest.RedTube;
using myCollections.Data.SqlLite;
using myCollections.Utils;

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
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace myCollections.BL.Providers
{
	/// <summary>
	/// Holds only static members, so every caller shares the same client, cookies and proxy.
	/// </summary>
	class RedTubeServices
	{
		#region Constants & Properties Definition

		private static readonly Uri BaseUri = new Uri("https://api.redtube.com/");
		private static readonly CookieContainer CookieContainer = new CookieContainer();
		/// <summary>
		/// Static initializers run in textual order, so BaseUri and CookieContainer must stay above
		/// this line; CreateHttpClient reads both. The proxy settings are read once here, so later
		/// changes to them do not reach this client.
		/// </summary>
		private static readonly HttpClient HttpClient = CreateHttpClient();
		private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
		{
			PropertyNameCaseInsensitive = true
		};
		private const string ApplicationJson = "application/json";

		#endregion

		public static Collection<PartialMatche> Search(string search)
		{
			if (string.IsNullOrWhiteSpace(search))
				return null;

			try
			{
				string endpoint = $"?data=redtube.Videos.searchVideos&output=json&search={Uri.EscapeDataString(search)}";
				// Blocks the calling thread until the fetch and body read complete.
				string payload = GetJsonAsync(endpoint, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();

				if (string.IsNullOrWhiteSpace(payload))
					return null;

				RedTubeSearchResponse response = JsonSerializer.Deserialize<RedTubeSearchResponse>(payload, JsonOptions);

				// A response carrying code 2001 is treated like an empty video list.
				if (response?.Videos == null || response.Videos.Count == 0 || response.Code == 2001)
					return null;

				return ToPartialMatche(response);
			}
			catch (Exception ex)
			{
				Util.LogException(ex, search, true);

				return null;
			}
		}

		public static async Task<Hashtable> Parse(string id)
		{
			Hashtable results = new Hashtable();

			try
			{
				if (string.IsNullOrWhiteSpace(id))
					return null;

				string endpoint = $"?data=redtube.Videos.getVideoById&video_id={Uri.EscapeDataString(id)}&output=json&thumbsize=all";
				string payload = await GetJsonAsync(endpoint, CancellationToken.None).ConfigureAwait(false);

				if (string.IsNullOrWhiteSpace(payload))
					return null;

				RedTubeParseResponse parseResponse = JsonSerializer.Deserialize<RedTubeParseResponse>(payload, JsonOptions);

				if (parseResponse?.Video == null)
					return null;

				// A non-empty message counts as an error even when a video object was returned.
				if (!string.IsNullOrWhiteSpace(parseResponse.Message))
				{
					Util.LogException(new Exception(parseResponse.Message), id, false);
					return null;
				}

				RedTubeDetailVideo video = parseResponse.Video;

				if (!string.IsNullOrWhiteSpace(video.Url))
					results["Links"] = video.Url.Trim();

				if (!string.IsNullOrWhiteSpace(video.Duration))
					results["Runtime"] = video.Duration;

				// The first "big" thumbnail becomes the image and the second the background. With
				// two big thumbs each gets its own; with one, both use it; with none, both fall
				// back to the single Thumb field.
				List<RedTubeThumb> thumbs = video.Thumbs?.Where(x => string.Equals(x?.Size, "big", StringComparison.OrdinalIgnoreCase)).ToList();
				string primaryImage = thumbs?.Count > 0 ? NormalizeAssetUrl(thumbs[0].Src) : NormalizeAssetUrl(video.Thumb);

				if (!string.IsNullOrWhiteSpace(primaryImage))
					results[Utils.Enums.RessourceType.Image.ToString()] = primaryImage;

				string background = thumbs?.Count > 1 ? NormalizeAssetUrl(thumbs[1].Src) : primaryImage;

				if (!string.IsNullOrWhiteSpace(background))
					results[Utils.Enums.RessourceType.Background.ToString()] = background;

				// Divides the rating by 5, so "4.0" is stored as 0.8.
				if (double.TryParse(video.Rating, NumberStyles.Any, CultureInfo.InvariantCulture, out double ratingValue))
					results["Rating"] = ratingValue / 5d;

				// A date string with no zone is read as UTC.
				if (!string.IsNullOrWhiteSpace(video.Publish_date) && DateTime.TryParse(video.Publish_date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime releaseDate))
					results["Released"] = releaseDate;

				if (video.Tags?.Count > 0)
				{
					// Tags are trimmed, blanks dropped and duplicates removed ignoring case,
					// keeping the first spelling: " Pop" and "pop" give just "Pop".
					List<string> tags = video.Tags
						.Select(tag => tag?.Trim())
						.Where(name => !string.IsNullOrWhiteSpace(name))
						.Distinct(StringComparer.OrdinalIgnoreCase)
						.ToList();

					if (tags.Count > 0)
						results["Genre"] = tags;
				}

				if (video.Stars?.Count > 0)
				{
					List<myCollections.Data.SqlLite.Artist> artists = new List<myCollections.Data.SqlLite.Artist>();
					int order = 0;

					foreach (RedTubeStar star in video.Stars)
					{
						string starName = star?.Star_Name?.Trim();

						if (string.IsNullOrWhiteSpace(starName))
							continue;

						// Lookups run one after another; a star with no artist is skipped without
						// taking an order number, so orders stay 0, 1, 2 and so on.
						var artist = await myCollections.BL.Services.ArtistServices.Get(starName, false).ConfigureAwait(false);

						if (artist == null)
						{
							continue;
						}

						artist.Order = order++;
						artists.Add(artist);
					}

					if (artists.Count > 0)
						results["Artist"] = artists;
				}

				// On success the "Artist" key is always present, even as an empty list.
				if (!results.ContainsKey("Artist"))
					results["Artist"] = new List<myCollections.Data.SqlLite.Artist>();

				return results;
			}
			catch (Exception ex)
			{
				Util.LogException(ex, id, true);

				return null;
			}
		}

		public static string GetHtmlPage(string relativePath)
		{
			// Blocking wrapper over GetHtmlPageAsync.
			return GetHtmlPageAsync(relativePath, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
		}

		public static async Task<string> GetHtmlPageAsync(string relativePath, CancellationToken cancellationToken)
		{
			if (string.IsNullOrWhiteSpace(relativePath))
				return string.Empty;

			// An absolute address is used as given; anything else is resolved against BaseUri.
			Uri requestUri = TryResolveUri(relativePath);
			using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, requestUri);
			request.Headers.Accept.ParseAdd("text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8");
			ConfigureCommonHeaders(request);

			using HttpResponseMessage response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
			// A failed status gives an empty string, but exceptions from SendAsync are not caught
			// here and reach the caller.
			if (!response.IsSuccessStatusCode)
				return string.Empty;

			// Headers-only completion lets the body be streamed and decoded with the charset the
			// response declares.
			await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
			using StreamReader reader = new StreamReader(stream, GetEncoding(response));

			return await reader.ReadToEndAsync().ConfigureAwait(false);
		}

		private static Collection<PartialMatche> ToPartialMatche(RedTubeSearchResponse searchResponse)
		{
			Collection<PartialMatche> partials = new Collection<PartialMatche>();

			foreach (RedTubeVideos wrapper in searchResponse.Videos)
			{
				RedTubeVideo video = wrapper?.Video;

				if (video == null || string.IsNullOrWhiteSpace(video.Video_id))
					continue;

				partials.Add(new PartialMatche
				{
					Link = video.Video_id,
					Title = video.Title,
					ImageUrl = NormalizeAssetUrl(video.Thumb)
				});
			}

			// Returns null rather than an empty collection when no entry had a video id.
			return partials.Count > 0 ? partials : null;
		}

		private static HttpClient CreateHttpClient()
		{
			HttpClientHandler handler = new HttpClientHandler
			{
				CookieContainer = CookieContainer,
				AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
				UseCookies = true
			};

			// Proxy settings must be applied before the handler is wrapped in a client.
			ConfigureProxy(handler);

			HttpClient client = new HttpClient(handler)
			{
				BaseAddress = BaseUri,
				Timeout = TimeSpan.FromSeconds(30)
			};

			// Default headers go out on every request, JSON and HTML alike.
			client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:132.0) Gecko/20100101 Firefox/132.0");
			client.DefaultRequestHeaders.AcceptLanguage.ParseAdd("en-US,en;q=0.9");
			client.DefaultRequestHeaders.AcceptEncoding.ParseAdd("gzip, deflate, br");

			return client;
		}

		private static async Task<string> GetJsonAsync(string relativeUri, CancellationToken cancellationToken)
		{
			Uri requestUri = TryResolveUri(relativeUri);
			using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, requestUri);
			request.Headers.Accept.ParseAdd("application/json, text/json, application/*+json");
			ConfigureCommonHeaders(request);

			using HttpResponseMessage response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

			// The media type is captured so IsJsonResponse can check it; when it is missing, the
			// body itself is inspected.
			string contentType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
			await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
			using StreamReader reader = new StreamReader(stream, GetEncoding(response));
			string content = await reader.ReadToEndAsync().ConfigureAwait(false);

			// Non-success or non-JSON responses both yield an empty string, which Search and Parse
			// treat as no data.
			if (!response.IsSuccessStatusCode)
				return string.Empty;

			if (!IsJsonResponse(contentType, content))
				return string.Empty;

			return content;
		}

		private static void ConfigureCommonHeaders(HttpRequestMessage request)
		{
			// Both fetch methods call this after setting Accept, so every request carries the API
			// base as referrer plus these fetch headers.
			request.Headers.Referrer = BaseUri;

			request.Headers.Add("Sec-Fetch-Site", "none");
			request.Headers.Add("Sec-Fetch-Mode", "navigate");
			request.Headers.Add("Sec-Fetch-Dest", "document");
		}

		private static void ConfigureProxy(HttpClientHandler handler)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(MySettings.ProxyIp))
					return;

				// Host and port are joined as "host:8080"; with no port the host is used alone.
				string proxyAddress = MySettings.ProxyIp.Trim();
				if (!string.IsNullOrWhiteSpace(MySettings.ProxyPort))
					proxyAddress = $"{proxyAddress}:{MySettings.ProxyPort.Trim()}";

				WebProxy proxy = new WebProxy(proxyAddress)
				{
					BypassProxyOnLocal = false
				};

				if (!string.IsNullOrWhiteSpace(MySettings.ProxyLogin))
					proxy.Credentials = new NetworkCredential(MySettings.ProxyLogin, MySettings.ProxyPwd);

				handler.Proxy = proxy;
				handler.UseProxy = true;
			}
			catch (Exception ex)
			{
				// On failure the handler keeps its default proxy settings and the error is only
				// logged.
				Util.LogException(ex, "RedTube proxy configuration", false);
			}
		}

		private static Encoding GetEncoding(HttpResponseMessage response)
		{
			string charSet = response.Content.Headers.ContentType?.CharSet;

			if (!string.IsNullOrWhiteSpace(charSet))
			{
				try
				{
					// An unknown charset name throws ArgumentException, which falls through to
					// UTF-8.
					return Encoding.GetEncoding(charSet);
				}
				catch (ArgumentException)
				{
					// fall back to UTF8 below
				}
			}

			return Encoding.UTF8;
		}

		private static Uri TryResolveUri(string relativePath)
		{
			if (Uri.TryCreate(relativePath, UriKind.Absolute, out Uri absoluteUri))
				return absoluteUri;

			// A query-only path such as "?data=..." keeps the base path and replaces its query.
			return new Uri(BaseUri, relativePath);
		}

		private static string NormalizeAssetUrl(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
				return null;

			// Protocol-relative links such as "//cdn/x.jpg" get an https scheme.
			if (value.StartsWith("//", StringComparison.Ordinal))
				return "https:" + value;

			if (Uri.TryCreate(value, UriKind.Absolute, out Uri absolute))
				return absolute.AbsoluteUri;

			try
			{
				// Other relative values are resolved against the API base; if that throws, the raw
				// value is returned.
				return new Uri(BaseUri, value).AbsoluteUri;
			}
			catch
			{
				return value;
			}
		}

		private static bool IsJsonResponse(string contentType, string payload)
		{
			// A media type containing application/json is enough; otherwise the body counts as
			// JSON when, after leading whitespace, it starts with "{" or "[".
			if (!string.IsNullOrWhiteSpace(contentType) && contentType.Contains(ApplicationJson, StringComparison.OrdinalIgnoreCase))
				return true;

			string trimmed = payload.TrimStart();
			return trimmed.StartsWith("{", StringComparison.Ordinal) || trimmed.StartsWith("[", StringComparison.Ordinal);
		}
	}
}
