/*
 * Looks up video games on the TheGamesDB web API and turns the replies into search matches and
 * detail tables. Search builds a by-name query URL, fetches it through GetRest, deserializes the
 * JSON and passes the result to ToPartialMatche, which labels each game with its platform name.
 * Parse fetches one game by id, probes the CDN for images and fills a Hashtable with string keys,
 * resolving genre ids through GenreServices. GetPlatformsByID and GetGenreByID map numeric ids to
 * names and log unknown ids through AzurDal without awaiting. The class holds no mutable state, so
 * the methods can be called in any order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using myCollections.Data;
using myCollections.Data.Azur;
using myCollections.Data.Rest.TheGamesDB;
using myCollections.Data.SqlLite;
using myCollections.BL.Services;
using myCollections.Utils;
using myCollections.Utils.Enums;

namespace myCollections.BL.Providers
{
    /// <summary>
    /// Every member is static and the only state is constants and computed properties, so no
    /// instance is ever needed.
    /// </summary>
    internal class TheGamesDbServices
    {
        /// <summary>
        /// Request paths such as /Games/ByGameName are appended straight after this base, so it
        /// carries no trailing slash.
        /// </summary>
        private const string DefaultUrl = @"https://api.thegamesdb.net/v1";
        private const string DefaultCdnUrl = @"https://cdn.thegamesdb.net";

        /// <summary>
        /// Both are expression-bodied, so Util.GetSiteBase runs again on every read; Parse reads
        /// CdnUrl up to six times for one game.
        /// </summary>
        private static string Url => Util.GetSiteBase("MYCOLLECTIONS_THEGAMESDB_API_BASE", "TheGamesDb:ApiBase", DefaultUrl);
        private static string CdnUrl => Util.GetSiteBase("MYCOLLECTIONS_THEGAMESDB_CDN_BASE", "TheGamesDb:CdnBase", DefaultCdnUrl);
        /// <summary>
        /// Sent as the apikey query parameter in every API URL this class builds.
        /// </summary>
        private const string ApiKey = @"YOUR_THEGAMESDB_API_KEY";

        /// <summary>
        /// Used as log prefixes by the two id lookups, which pass the unknown id as a separate
        /// argument.
        /// </summary>
        private const string PlatformNotFoundMessage = @"Plateform non trouve : ";
        private const string GenreNotFoundMessage = @"Genre non trouve : ";

        /// <summary>
        /// Returns null for blank input, an empty reply or a failed deserialization, and otherwise
        /// a collection that can be empty. It blocks the calling thread until the request finishes.
        /// </summary>
        public static Collection<PartialMatche> Search(string strSearch, GamesPlateform plateform)
        {

            // Returns before any network call, so a blank search never reaches the API.
            if (string.IsNullOrWhiteSpace(strSearch))
            {
                return null;
            }

            Uri uri;

            // Only Nds changes the request; All and every other platform value send the same
            // unfiltered query.
            switch (plateform)
            {
                case GamesPlateform.All:
                    uri = new Uri(Url + @"/Games/ByGameName?apikey=" + ApiKey + @"&name=" + Uri.EscapeDataString(strSearch));
                    break;
                case GamesPlateform.Nds:
                    // The filter limits results to platform id 8, which GetPlatformsByID names
                    // "Nintendo DS". The name is escaped, so "Mario Kart" is sent as
                    // name=Mario%20Kart.
                    uri = new Uri(Url + @"/Games/ByGameName?apikey=" + ApiKey + @"&filter=[8]" + @"&name=" +
                                 Uri.EscapeDataString(strSearch));
                    break;
                default:
                    uri = new Uri(Url + @"/Games/ByGameName?apikey=" + ApiKey + @"&name=" + Uri.EscapeDataString(strSearch));
                    break;
            }
            // GetRest returns an empty string for a non-200 status and null when it catches an
            // exception, and the blank check below covers both.
            var jsonFromUrl = GetRest(uri.ToString()).Result;

            if (string.IsNullOrWhiteSpace(jsonFromUrl))
            {
                return null;
            }

            // A null deserialization result is turned into a null return instead of reaching
            // ToPartialMatche.
            var resultats = Util.Deserialize<TheGamesDBSearchResponse>(jsonFromUrl);
            return resultats == null ? null : ToPartialMatche(resultats);
        }

        /// <summary>
        /// Data and Data.Games must be non-null, or the foreach throws NullReferenceException.
        /// Output keeps the input order, minus the skipped entries.
        /// </summary>
        public static Collection<PartialMatche> ToPartialMatche(TheGamesDBSearchResponse theGamesDBSearchResponse)
        {
            var objResults = new Collection<PartialMatche>();

            foreach (var game in theGamesDBSearchResponse.Data.Games)
            {
                var matche = new PartialMatche();
                // Null games and games with a blank id are dropped, so the result can hold fewer
                // items than the reply.
                if (game == null)
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(game.Id))
                {
                    continue;
                }

                // Link holds the bare game id, not a URL.
                matche.Link = game.Id;
                matche.Title = game.Game_Title;

                // For title "Tetris" and platform 4 the title becomes "Tetris - Nintendo Game
                // Boy"; an unmapped platform leaves "Tetris - " and logs the id.
                matche.Title = matche.Title + @" - " + GetPlatformsByID(game.Platform);

                objResults.Add(matche);
            }

            return objResults;
        }



        /// <summary>
        /// Returns null when the reply is blank or any exception is thrown, an empty table when the
        /// reply has no game, and otherwise a table with keys such as Background, Image,
        /// Description, Platform, Released, TrailerSite, Links and Genres. Only Links is added for
        /// every game found.
        /// </summary>
        public static async Task<Hashtable> Parse(string id)
        {
            var objResults = new Hashtable();

            try
            {
                // The fields list asks the API for the extra data read below. The id is inserted
                // without escaping.
                Uri strUrl = new(Url + @"/Games/ByGameID?apikey=" + ApiKey + @"&id=" + id + @"&fields=publishers,genres,overview,rating,youtube");

                // This goes through Util.GetRest and not through GetRest in this class, so the
                // status handling described there does not apply here.
                var results = Util.GetRest(strUrl);

                if (string.IsNullOrWhiteSpace(results))
                {
                    return null;
                }

                // A null result or a missing Data makes the next line throw, and the catch then
                // returns null.
                var resultats = Util.Deserialize<TheGamesDBSearchResponse>(results);

                // Only the first game of the reply is used.
                var game = resultats.Data.Games.FirstOrDefault();

                if (game == null)
                {
                    return objResults;
                }

                // Each probe passes 5000 as its timeout. The screenshot follows the pattern
                // id-1.jpg, so id 123 checks .../images/large/screenshots/123-1.jpg and adds
                // Background only if that image exists.
                if (Util.UrlExists(CdnUrl + @"/images/large/screenshots/" + id + "-1.jpg", 5000))
                {
                    objResults.Add(RessourceType.Background.ToString(),CdnUrl + @"/images/large/screenshots/" + id + "-1.jpg");
                }

                // Large front boxart is preferred and original size is probed only when it is
                // missing, so at most one Image entry is added.
                if (Util.UrlExists(CdnUrl + @"/images/large/boxart/front/" + id + "-1.jpg", 5000))
                {
                    objResults.Add(RessourceType.Image.ToString(),
                        CdnUrl + @"/images/large/boxart/front/" + id + "-1.jpg");
                }
                else if (Util.UrlExists(CdnUrl + @"/images/original/boxart/front/" + id + "-1.jpg", 5000))
                {
                    objResults.Add(RessourceType.Image.ToString(),
                        CdnUrl + @"/images/original/boxart/front/" + id + "-1.jpg");
                }

                if (!string.IsNullOrWhiteSpace(game.Overview))
                {
                    // First() returns the same element as game, because FirstOrDefault above
                    // returned a non-null first item.
                    objResults.Add("Description",
                        resultats.Data.Games.First()
                            .Overview);
                }

                if (!string.IsNullOrWhiteSpace(game.Platform.ToString()))
                {
                    // The value is the platform name, which is an empty string for ids
                    // GetPlatformsByID does not map.
                    objResults.Add("Platform",
                        GetPlatformsByID(game.Platform));

                }

                if (!string.IsNullOrWhiteSpace(game.Release_Date))
                {
                    // The en-US culture reads month first, so "03/04/2001" becomes 4 March 2001. A
                    // date that cannot be parsed is dropped without any log.
                    if (DateTime.TryParse(game.Release_Date,
                        new CultureInfo("en-US"), DateTimeStyles.None, out var dtReleased))
                    {
                        // Stored as a boxed DateTime, unlike the string values of the other keys.
                        objResults.Add("Released", dtReleased);
                    }
                }
                if (!string.IsNullOrWhiteSpace(game.Youtube))
                {
                    objResults.Add("TrailerSite", @"https://www.youtube.com/embed/" + game.Youtube);
                }

                // Links points at the game page on the site, built from the id in the reply rather
                // than the argument.
                objResults.Add("Links", @"https://thegamesdb.net/game.php?id=" + game.Id);

                if (game.Genres != null)
                {
                    var gamesTypes = new List<Genre>();
                    // Genres are resolved one at a time, with one awaited GenreServices call per
                    // id, and an unmapped id passes an empty name to GetGenre.
                    foreach (var genreId in game.Genres)
                    {
                        // ConfigureAwait(false) lets the rest of Parse continue on a thread-pool
                        // thread instead of the caller's context.
                        var gametype = await GenreServices.GetGenre(GetGenreByID(genreId), EntityType.Games).ConfigureAwait(false);

                        gamesTypes.Add(gametype);
                    }

                    // The list keeps the order of game.Genres and holds whatever GetGenre returned
                    // for each id.
                    objResults.Add("Genres", gamesTypes);

                }

                return objResults;
            }
            catch (Exception ex)
            {
                // Any failure, including a failing genre lookup, discards the partly filled table
                // and the caller receives null.
                Util.LogException(ex, id, true);
                return null;

            }
        }




        /// <summary>
        /// Ids without a case, such as 19 or 4944, fall to the default branch and are logged. The
        /// names are fixed in code, so a platform added to the API stays unnamed until a case is
        /// added.
        /// </summary>
        public static string GetPlatformsByID(int id)
        {
            switch (id)
            {
                case 1:
                    return "PC";
                case 2:
                    return "Nintendo GameCube";
                case 3:
                    return "Nintendo 64";
                case 4:
                    return "Nintendo Game Boy";
                case 5:
                    return "Nintendo Game Boy Advance";
                case 6:
                    return "Super Nintendo (SNES)";
                case 7:
                    return "Nintendo Entertainment System (NES)";
                case 8:
                    return "Nintendo DS";
                case 9:
                    return "Nintendo Wii";
                case 10:
                    return "Sony Playstation";
                case 11:
                    return "Sony Playstation 2";
                case 12:
                    return "Sony Playstation 3";
                case 13:
                    return "Sony Playstation Portable";
                case 14:
                    return "Microsoft Xbox";
                case 15:
                    return "Microsoft Xbox 360";
                case 16:
                    return "Sega Dreamcast";
                case 17:
                    return "Sega Saturn";
                case 18:
                    return "Sega Genesis";
                case 20:
                    return "Sega Game Gear";
                case 21:
                    return "Sega CD";
                case 22:
                    return "Atari 2600";
                case 23:
                    return "Arcade";
                case 24:
                    return "Neo Geo";
                case 25:
                    return "3DO";
                case 26:
                    return "Atari 5200";
                case 27:
                    return "Atari 7800";
                case 28:
                    return "Atari Jaguar";
                case 29:
                    return "Atari Jaguar CD";
                case 30:
                    return "Atari XE";
                case 31:
                    return "Colecovision";
                case 32:
                    return "Intellivision";
                case 33:
                    return "Sega 32X";
                case 34:
                    return "TurboGrafx 16";
                case 35:
                    return "Sega Master System";
                case 36:
                    return "Sega Mega Drive";
                case 37:
                    return "Mac OS";
                case 38:
                    return "Nintendo Wii U";
                case 39:
                    return "Sony Playstation Vita";
                case 40:
                    return "Commodore 64";
                case 41:
                    return "Nintendo Game Boy Color";
                case 4911:
                    return "Amiga";
                case 4912:
                    return "Nintendo 3DS";
                case 4913:
                    return "Sinclair ZX Spectrum";
                case 4914:
                    return "Amstrad CPC";
                case 4915:
                    return "iOS";
                case 4916:
                    return "Android";
                case 4917:
                    return "Philips CD-i";
                case 4918:
                    return "Nintendo Virtual Boy";
                case 4919:
                    return "Sony Playstation 4";
                case 4920:
                    return "Microsoft Xbox One";
                case 4921:
                    return "Ouya";
                case 4922:
                    return "Neo Geo Pocket";
                case 4923:
                    return "Neo Geo Pocket Color";
                case 4924:
                    return "Atari Lynx";
                case 4925:
                    return "WonderSwan";
                case 4926:
                    return "WonderSwan Color";
                case 4927:
                    return "Magnavox Odyssey 2";
                case 4928:
                    return "Fairchild Channel F";
                case 4929:
                    return "MSX";
                case 4930:
                    return "PC-FX";
                case 4931:
                    return "Sharp X68000";
                case 4932:
                    return "FM Towns Marty";
                case 4933:
                    return "PPC-88";
                case 4934:
                    return "PC-98";
                case 4935:
                    return "Nuon";
                case 4936:
                    return "Famicom Disk System";
                case 4937:
                    return "Atari ST";
                case 4938:
                    return "N-Gage";
                case 4939:
                    return "Vectrex";
                case 4940:
                    return "Game.com";
                case 4941:
                    return "TRS-80 Color Computer";
                case 4942:
                    return "Apple II";
                case 4943:
                    return "Atari 800";
                case 4945:
                    return "Commodore VIC-20";
                case 4947:
                    return "Amiga CD32";
                case 4948:
                    return "Mega Duck";
                case 4949:
                    return "SEGA SG-1000";
                case 4950:
                    return "Game & Watch";
                case 4951:
                    return "Handheld Electronic Games (LCD)";
                case 4952:
                    return "Dragon 32/64";
                case 4953:
                    return "Texas Instruments TI-99/4A";
                case 4954:
                    return "Acorn Electron";
                case 4955:
                    return "TurboGrafx CD";
                case 4956:
                    return "Neo Geo CD";
                case 4958:
                    return "Sega Pico";
                case 4959:
                    return "Watara Supervision";
                case 4960:
                    return "Tomy Tutor";
                case 4961:
                    return "Magnavox Odyssey 1";
                case 4963:
                    return "Emerson Arcadia 2001";
                case 4964:
                    return "Casio PV-1000";
                case 4965:
                    return "Epoch Cassette Vision";
                case 4966:
                    return "Epoch Super Cassette Vision";
                case 4967:
                    return "RCA Studio II";
                case 4968:
                    return "Bally Astrocade";
                case 4969:
                    return "APF MP-1000";
                case 4971:
                    return "Nintendo Switch";
                case 4972:
                    return "Milton Bradley Microvision";
                case 4976:
                    return "Action Max";
                case 4979:
                    return "SAM Coupé";
                case 4980:
                    return "Sony Playstation 5";
                case 4981:
                    return "Microsoft Xbox Series X";
                case 4982:
                    return "Tandy Visual Interactive System";
                case 4983:
                    return "R-Zone";
                case 4990:
                    return "Oculus Quest";
                case 4991:
                    return "Casio Loopy";
                case 4992:
                    return "Gizmondo";
                case 4993:
                    return "Philips Tele-Spiel ES-2201";
                case 4994:
                    return "Interton VC 4000";
                case 4995:
                    return "Bandai TV Jack 5000";
                case 4996:
                    return "SHG Black Point";
                case 4997:
                    return "BBC Bridge Companion";
                case 4998:
                    return "VTech Socrates";
                case 4999:
                    return "Amstrad GX4000";
                case 5000:
                    return "Playdia";
                case 5001:
                    return "Apple Pippin";
                case 5002:
                    return "Game Wave";
                case 5003:
                    return "Palmtex Super Micro";
                case 5004:
                    return "Gamate";
                case 5005:
                    return "VTech CreatiVision";
                case 5006:
                    return "Commodore 16";
                case 5007:
                    return "Commodore Plus/4";
                case 5008:
                    return "Commodore PET";
                case 5009:
                    return "Sinclair ZX80";
                case 5010:
                    return "Sinclair ZX81";
                case 5011:
                    return "Stadia";
                case 5012:
                    return "Didj";
                case 5013:
                    return "BBC Micro";
                case 5014:
                    return "Acorn Atom";
                case 5015:
                    return "GP32";
                case 5016:
                    return "Playdate";
                case 5017:
                    return "Tapwave Zodiac";
                case 5018:
                    return "J2ME";
                case 5021:
                    return "Nintendo Switch 2";
                // These two ids return an empty name without writing a log entry.
                case 30199:
                case 32139:
                    return string.Empty;
                default:
                    // A new AzurDal is created for each unknown id, and the returned task is
                    // discarded, so the name comes back without waiting for the log and any
                    // logging failure goes unobserved here.
                    AzurDal azur = new();
                    _ = azur.LogInfoAsync(PlatformNotFoundMessage, id.ToString());
                    return string.Empty;
            }
        }

        /// <summary>
        /// Same pattern as GetPlatformsByID: id 21 and ids above 30 reach the default branch, which
        /// logs and returns an empty string.
        /// </summary>
        public static string GetGenreByID(int id)
        {
            switch (id)
            {
                case 1:
                    return "Action";
                case 2:
                    return "Adventure";
                case 3:
                    return "Construction and Management Simulation";
                case 4:
                    return "Role-Playing";
                case 5:
                    return "Puzzle";
                case 6:
                    return "Strategy";
                case 7:
                    return "Racing";
                case 8:
                    return "Shooter";
                case 9:
                    return "Life Simulation";
                case 10:
                    return "Fighting";
                case 11:
                    return "Sports";
                case 12:
                    return "Sandbox";
                case 13:
                    return "Flight Simulator";
                case 14:
                    return "MMO";
                case 15:
                    return "Platform";
                case 16:
                    return "Stealth";
                case 17:
                    return "Music";
                case 18:
                    return "Horror";
                case 19:
                    return "Vehicle Simulation";
                case 20:
                    return "Board";
                case 22:
                    return "Family";
                case 23:
                    return "Party";
                case 24:
                    return "Productivity";
                case 25:
                    return "Quiz";
                case 26:
                    return "Utility";
                case 27:
                    return "Virtual Console";
                case 28:
                    return "Unofficial";
                case 29:
                    return "GBA Video / PSP Video";
                case 30:
                    return "Demo";
                default:
                    // Logging is started and not awaited, as in GetPlatformsByID.
                    AzurDal azur = new();
                    _ = azur.LogInfoAsync(GenreNotFoundMessage, id.ToString());
                    return string.Empty;
            }
        }

        /// <summary>
        /// Returns an empty string for a blank url or a non-200 status, which is logged unless it is
        /// 404, 429 or 522. Returns null when an exception is caught. Callers should treat both as
        /// no data.
        /// </summary>
        public static async Task<string> GetRest(string url)
        {
            // Returns the body only for status 200, and an empty string for every other status.
            try
            {
                // Starting empty means a blank url returns "" without any request.
                var results = string.Empty;
                if (!string.IsNullOrWhiteSpace(url))
                {
                    // A new handler and client are made for each call and disposed when the using
                    // block ends. Automatic decompression inflates gzip or deflate bodies before
                    // ReadAsStringAsync reads them.
                    HttpClientHandler handler = new()
                    {
                        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                    };
                    using (var httpClient = new HttpClient(handler))
                    {
                        // The headers mimic a desktop browser, and Accept also lists
                        // application/json so the API's JSON replies fit the request.
                        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:144.0) Gecko/20100101 Firefox/144.0");
                        httpClient.DefaultRequestHeaders.Accept.ParseAdd(@"text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8,application/json");
                        httpClient.DefaultRequestHeaders.AcceptLanguage.ParseAdd("fr,en-US;q=0.7,en;q=0.3");
                        httpClient.DefaultRequestHeaders.AcceptEncoding.ParseAdd("gzip, deflate");
                        // Only the status code is checked, so a 200 with an empty body also yields
                        // an empty string.
                        var response = await httpClient.GetAsync(url);
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            results = await response.Content.ReadAsStringAsync();
                        }
                        else if (response.StatusCode == HttpStatusCode.TooManyRequests)
                        {
                            // HttpClient throws no WebException, so the catch below never sees
                            // these statuses: 429 waits one second, 404 and 522 stay silent.
                            Thread.Sleep(1000);
                        }
                        else if (response.StatusCode != HttpStatusCode.NotFound && response.StatusCode != (HttpStatusCode)522)
                        {
                            Util.LogException(new WebException(response.StatusCode.ToString()), url, true);
                        }
                        // Every status, 200 included, is written to the console.
                        Console.WriteLine(response.StatusCode);
                    }
                }

                return results;
            }
            catch (WebException ex)
            {
                // Only a protocol error that carries an HttpWebResponse can be silenced; every
                // other WebException is logged below.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    if (ex.Response is HttpWebResponse response)
                    {
                        // A 429 waits one second before returning null, and the request is not
                        // retried.
                        if (response.StatusCode == HttpStatusCode.TooManyRequests)
                        {
                            Thread.Sleep(1000);
                            return null;
                        }

                        if (response.StatusCode == (HttpStatusCode)522)
                        {
                            return null;
                        }

                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            return null;
                        }

                        // The host checks compare exact host names, so these statuses are silenced
                        // only for those three hosts.
                        if (response.StatusCode == HttpStatusCode.ServiceUnavailable && response.ResponseUri.Host == @"www.musicbrainz.org")
                        {
                            return null;
                        }
                        if (response.StatusCode == HttpStatusCode.Forbidden && response.ResponseUri.Host == @"api.allocine.fr")
                        {
                            return null;
                        }
                        if (response.StatusCode == HttpStatusCode.Forbidden && response.ResponseUri.Host == @"api.cognitive.microsoft.com")
                        {
                            return null;
                        }
                    }
                }

                // Unlike the other log calls in this class, this one passes false as its last
                // argument.
                Util.LogException(ex, url, false);

                return null;
            }
            catch (Exception ex)
            {
                // Any other exception, such as a malformed url rejected by GetAsync or a network
                // failure, is logged and null is returned.
                Util.LogException(ex, url, true);
                return null;
            }
        }
    }
}
