/*
 * Looks up album metadata on a remote music web API over HTTP. Search sends an album title,
 * optionally narrows the results by artist, and returns candidates whose Link holds the remote
 * album id. Parse takes that id and fills a Hashtable with album fields. It then makes further
 * requests for the artist (with credits) and the track list. Every request goes through GetRest,
 * which returns JSON text, an empty string or null. Each method catches its own exceptions, logs
 * them and returns null.
 */
using System.Collections;
using System.Net;
using myCollections.Data;
using myCollections.Data.Rest.AudioDb;
using myCollections.Utils;
using myCollections.Utils.Enums;

namespace myCollections.BL.Providers
{
    class AudioDbServices
    {
        const string Key = "2";

        /// <summary>
        /// Returns null when the response is blank or has no Album array; only the album title is
        /// sent, and the artist is used for local filtering.
        /// </summary>
        public static System.Collections.ObjectModel.Collection<PartialMatche> Search(string album, string artistName)
        {
            // "&" is replaced by a space in both terms.
            if (!string.IsNullOrEmpty(artistName))
                artistName = artistName.Replace("&", " ");

            if (!string.IsNullOrEmpty(album))
                album = album.Replace("&", " ");

            // The album term is escaped after its "&" replacement; a null album becomes an empty
            // search term.
            Uri url = new Uri("http://www.theaudiodb.com/api/v1/json/2/" + "searchalbum.php?a=" + Uri.EscapeDataString(album ?? string.Empty));
            // Both the empty string (non-OK status) and null (exception) from GetRest lead to a
            // null result.
            var results = GetRest(url.ToString());

            if (!string.IsNullOrWhiteSpace(results))
            {
                AudioDbSearchResponse audioDbSearchResponse = results.Deserialize<AudioDbSearchResponse>();
                return ToPartialMatche(audioDbSearchResponse, artistName);
            }
            else
                return null;
        }

        private static System.Collections.ObjectModel.Collection<PartialMatche> ToPartialMatche(AudioDbSearchResponse audioDbSearchResponse, string artistName)
        {
            if (audioDbSearchResponse.Album != null)
            {
                var matches = new System.Collections.ObjectModel.Collection<PartialMatche>();

                List<AudioDbAlbum> currentAlbums = null;
                // Artist names are compared case-insensitively via ToUpper; an entry with no
                // StrArtist never matches.
                if (!string.IsNullOrWhiteSpace(artistName))
                    currentAlbums = audioDbSearchResponse.Album.Where(x => x?.StrArtist?.ToUpper() == artistName.ToUpper()).ToList();

                // Falls back to every returned album when no artist is given or none match: with
                // results by Foo and Bar, artist "foo" keeps only Foo's, while "Baz" keeps both.
                if (currentAlbums == null || !currentAlbums.Any())
                    currentAlbums = audioDbSearchResponse.Album;

                foreach (AudioDbAlbum album in currentAlbums)
                {
                    var match = new PartialMatche();
                    // A match object is created for every entry, but only non-null albums are
                    // added.
                    if (album != null)
                    {
                        // The remote album id becomes the Link, which Parse later takes as its id.
                        match.Link = album.IdAlbum;
                        // The title reads "Album - Artist", or just the album name when the artist
                        // is blank.
                        if (!string.IsNullOrWhiteSpace(album.StrArtist))
                            match.Title = album.StrAlbum + " - " + album.StrArtist;
                        else
                            match.Title = album.StrAlbum;

                        if (!string.IsNullOrWhiteSpace(album.StrAlbumThumb))
                            match.ImageUrl = album.StrAlbumThumb;

                        matches.Add(match);
                    }
                }

                return matches;
            }

            return null;
        }

        /// <summary>
        /// Returns null when no album comes back or any exception occurs, and an empty Hashtable
        /// when the first response is blank.
        /// </summary>
        public static async Task<Hashtable> Parse(string id)
        {
            var objResuls = new Hashtable();
            try
            {
                // The id is appended without escaping.
                Uri url = new Uri("http://www.theaudiodb.com/api/v1/json/2/" + "album.php?m=" + id);
                String results = GetRest(url.ToString());
                if (!string.IsNullOrWhiteSpace(results))
                {
                    var audioDbGetAlbumResponse = results.Deserialize<AudioDbGetAlbumResponse>();
                    AudioDbAlbum album;
                    if (audioDbGetAlbumResponse.Album != null) //Album
                        album = audioDbGetAlbumResponse.Album.FirstOrDefault();
                    else
                        return null;

                    if (album == null)
                        return null;

                    objResuls.Add("Album", album.StrAlbum);

                    // A second request, keyed by the album's IdArtist, fetches the artist details.
                    url = new Uri("http://www.theaudiodb.com/api/v1/json/2/" + "artist.php?i=" + album.IdArtist);
                    results = GetRest(url.ToString());
                    if (!string.IsNullOrWhiteSpace(results))
                    {
                        var audioDbGetArtistResponse = results.Deserialize<AudioDbGetArtistResponse>();
                        var artist = await AudioDbServices.ParseArtist(audioDbGetArtistResponse).ConfigureAwait(false);
                        // The artist is stored as a one-element list, and the key is omitted when
                        // ParseArtist returns null.
                        if (artist != null)
                            objResuls.Add("Artist", new List<myCollections.Data.SqlLite.Artist> { artist });
                    }

                    if (!string.IsNullOrWhiteSpace(album.strAlbumBack))
                        objResuls.Add(RessourceType.Background.ToString(), album.strAlbumBack);

                    // Always added; Hashtable accepts a null value, so a missing barcode still
                    // creates the key.
                    objResuls.Add("BarCode", album.StrAmazonId);

                    if (!string.IsNullOrWhiteSpace(album.StrAlbumCDart))
                        objResuls.Add("Cdart", album.StrAlbumCDart);

                    // Prefers StrDescription and falls back to StrDescriptionEn.
                    if (!string.IsNullOrWhiteSpace(album.StrDescription))
                        objResuls.Add("Description", album.StrDescription);
                    else if (!string.IsNullOrWhiteSpace(album.StrDescriptionEn))
                        objResuls.Add("Description", album.StrDescriptionEn);

                    if (!string.IsNullOrWhiteSpace(album.StrAlbumThumb))
                        objResuls.Add(RessourceType.Image.ToString(), album.StrAlbumThumb);

                    // The album page address is built from IdAlbum.
                    objResuls.Add("Links", "http://www.theaudiodb.com/album/" + album.IdAlbum);

                    if (album.IntScore != null)
                        objResuls.Add("Rating", album.IntScore);

                    // A third request returns the track titles; the key is omitted when there are
                    // none.
                    var tracks = await AudioDbServices.GetTracks(album.IdAlbum).ConfigureAwait(false);
                    if (tracks != null)
                        objResuls.Add("Tracks", tracks);

                    if (!string.IsNullOrWhiteSpace(album.StrStyle))
                        objResuls.Add("Genres", album.StrStyle);

                }

                return objResuls;
            }
            catch (Exception ex)
            {
                // Partial results gathered before the failure are discarded, and the id is logged
                // for context.
                ex.LogException(id);
                return null;
            }
        }

        /// <summary>
        /// Uses only the first artist in the response and merges remote fields into the record that
        /// ArtistServices.Get returns for that name.
        /// </summary>
        private static async Task<myCollections.Data.SqlLite.Artist> ParseArtist(AudioDbGetArtistResponse audioDbGetArtistResponsed)
        {
            try
            {
                //Artist
                if (audioDbGetArtistResponsed != null && audioDbGetArtistResponsed.Artists != null)
                {
                    var currentArtist = audioDbGetArtistResponsed.Artists.FirstOrDefault();
                    if (currentArtist != null)
                    {
                        var artist = await myCollections.BL.Services.ArtistServices.Get(currentArtist.StrArtist).ConfigureAwait(false);
                        var image = await Util.GetImageAsByteArray(currentArtist.StrArtistThumb);

                        if (image != null)
                        {
                            // The picture is replaced only if none exists or the download is
                            // larger: with 20,000 bytes stored, a 35,000-byte image replaces it
                            // and a 10,000-byte one does not.
                            if (artist.Picture == null || artist.Picture.LongLength < image.LongLength)
                                artist.Picture = image;
                        }

                        // These four fields are overwritten unconditionally, even when the remote
                        // values are null.
                        artist.Aka = currentArtist.StrArtistAlternate;
                        artist.Bio = currentArtist.StrBiographyEn;
                        artist.PlaceBirth = currentArtist.StrCountry;
                        artist.WebSite = currentArtist.StrWebsite;

                        // Credits are replaced by GetCredits' result, which can be null.
                        artist.ArtistCredits = await AudioDbServices.GetCredits(currentArtist.IdArtist, artist.Id).ConfigureAwait(false);
                        return artist;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                ex.LogException(string.Empty);
                return null;
            }
        }

        private static async Task<List<myCollections.Data.SqlLite.ArtistCredits>> GetCredits(string audioDbId, string artistId)
        {
            try
            {
                Uri url = new Uri("http://www.theaudiodb.com/api/v1/json/2/" + "album.php?i=" + audioDbId);
                String results = GetRest(url.ToString());
                if (!string.IsNullOrWhiteSpace(results))
                {
                    var audioDbGetCreditsResponse = results.Deserialize<AudioDbGetCreditsResponse>();
                    if (audioDbGetCreditsResponse.Album != null && audioDbGetCreditsResponse.Album.Any())
                    {
                        // Each returned album becomes a credit holding only the local artist id
                        // and the album title.
                        var creditsList = audioDbGetCreditsResponse.Album.Select(album => new myCollections.Data.SqlLite.ArtistCredits { ArtistId = artistId, Title = album.StrAlbum });
                        return creditsList.ToList();
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                ex.LogException(string.Empty);
                return null;
            }
        }

        private static async Task<List<string>> GetTracks(string audioDbId)
        {
            try
            {
                Uri url = new Uri("http://www.theaudiodb.com/api/v1/json/2/" + "track.php?m=" + audioDbId);
                String results = GetRest(url.ToString());
                if (!string.IsNullOrWhiteSpace(results))
                {
                    var audioDbGetTracksResponse = results.Deserialize<AudioDbGetTracksResponse>();
                    // Track titles keep the response order; null is returned when the list is
                    // missing or empty.
                    if (audioDbGetTracksResponse.Track != null && audioDbGetTracksResponse.Track.Any())
                        return audioDbGetTracksResponse.Track.Select(x => x.StrTrack).ToList();
                }

                return null;
            }
            catch (Exception ex)
            {
                ex.LogException(string.Empty);
                return null;
            }
        }

        /// <summary>
        /// Returns the body only for status 200, an empty string for a blank url or any other
        /// status, and null on exception, so callers test with IsNullOrWhiteSpace.
        /// </summary>
        public static string GetRest(string url)
        {
            try
            {
                string json = string.Empty;
                if (!string.IsNullOrWhiteSpace(url))
                {
                    var handler = new System.Net.Http.HttpClientHandler()
                    {
                        AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
                    };

                    // A new handler and client are created for every call and disposed when the
                    // method returns.
                    using var client = new System.Net.Http.HttpClient(handler);

                    // Browser-style User-Agent, Accept and Accept-Language headers go on every
                    // request.
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:144.0) Gecko/20100101 Firefox/144.0");
                    client.DefaultRequestHeaders.Accept.ParseAdd("text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8,application/json");
                    client.DefaultRequestHeaders.AcceptLanguage.ParseAdd("fr,en-US;q=0.7,en;q=0.3");
                    client.DefaultRequestHeaders.AcceptEncoding.ParseAdd("gzip, deflate");

                    // Waits synchronously; a failure surfaces here or in ReadAsStringAsync and is
                    // caught and logged below.
                    var httpResponse = client.GetAsync(url).Result;
                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                        json = httpResponse.Content.ReadAsStringAsync().Result;
                    else
                        new WebException(httpResponse.StatusCode.ToString()).LogException(url);

                    // Every request's status code is written to the console, whatever its value.
                    Console.WriteLine(httpResponse.StatusCode);
                }

                return json;
            }
            catch (Exception ex)
            {
                ex.LogException(url);
                return null;
            }
        }
    }
}
