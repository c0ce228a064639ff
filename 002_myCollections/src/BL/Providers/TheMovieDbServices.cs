/*
 * Calls the movie database's JSON API for people. SearchPortrait queries the person search and
 * maps each result that has an id to a PartialMatche, with the id as Link and a full picture
 * address built from the image base. ParsePortrait fetches one person by that id and copies each
 * non-blank field into a Hashtable under the FillObject keys or literal names. Both methods pass
 * the key as a query parameter, log any exception and return null.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using myCollections.Data;
using myCollections.Data.Rest.TheMovieDb;
using myCollections.Utils;
using myCollections.Utils.Enums;

namespace myCollections.BL.Providers
{
    /// <summary>
    /// Wraps the movie database API for people: a name search giving person ids as Link, and the
    /// person's details as a key/value table.
    /// </summary>
    internal class TheMovieDbServices
    {
        private const string DefaultUrl = @"https://api.themoviedb.org/3";
        private const string DefaultImageBase = @"https://image.tmdb.org/t/p/original";
        private const string ApiKey = @"YOUR_TMDB_API_KEY";

        /// <summary>
        /// Both bases are read through GetSiteBase on every use.
        /// </summary>
        private static string Url => Util.GetSiteBase("MYCOLLECTIONS_TMDB_API_BASE", "Tmdb:ApiBase", DefaultUrl);
        private static string ImageBase => Util.GetSiteBase("MYCOLLECTIONS_TMDB_IMAGE_BASE", "Tmdb:ImageBase", DefaultImageBase);

        /// <summary>
        /// Returns null for a blank name or a failed request, and an empty collection when nobody
        /// matches.
        /// </summary>
        public static Collection<PartialMatche> SearchPortrait(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            try
            {
                // Synchronous: the thread waits here for the response or an exception.
                var json = Util.RestClient.GetStringAsync(Url + @"/search/person?api_key=" + ApiKey + @"&query=" + Uri.EscapeDataString(name.Trim()))
                    .ConfigureAwait(false).GetAwaiter().GetResult();
                var resultats = Util.Deserialize<TheMovieDbSearchPersonResponse>(json);
                // A response without a results list gives null, while a list with no usable
                // entries gives an empty collection.
                if (resultats?.Results == null)
                {
                    return null;
                }

                // Null entries and entries with a blank id are dropped, so every Link can be
                // passed to ParsePortrait.
                return new Collection<PartialMatche>(resultats.Results
                    .Where(person => person != null && !string.IsNullOrWhiteSpace(person.Id))
                    .Select(person => new PartialMatche
                    {
                        Link = person.Id,
                        Title = person.Name,
                        ImageUrl = string.IsNullOrWhiteSpace(person.Profile_Path) ? null : ImageBase + person.Profile_Path
                    }).ToList());
            }
            catch (Exception ex)
            {
                Util.LogException(ex, name, true);
                return null;
            }
        }

        /// <summary>
        /// Keys: FullName, Bio, Birthday (DateTime), Birthplace, WebSite, Aka (names joined by ", ")
        /// and Image (URL), each only when the person has it. Returns null on failure.
        /// </summary>
        public static async Task<Hashtable> ParsePortrait(string id)
        {
            var objResults = new Hashtable();

            try
            {
                // The id is escaped before it is put into the path.
                var json = await Util.RestClient.GetStringAsync(Url + @"/person/" + Uri.EscapeDataString(id) + @"?api_key=" + ApiKey).ConfigureAwait(false);
                var person = Util.Deserialize<TheMovieDbPerson>(json);
                if (person == null)
                {
                    // Each key below is added at most once, so Add cannot throw on a duplicate.
                    return null;
                }

                if (!string.IsNullOrWhiteSpace(person.Name))
                {
                    objResults.Add(FillObject.FullName, person.Name);
                }
                if (!string.IsNullOrWhiteSpace(person.Biography))
                {
                    objResults.Add(FillObject.Bio, person.Biography);
                }
                // Only the exact form "1975-04-30" is accepted. A null or differently shaped
                // birthday fails and leaves the key out.
                if (DateTime.TryParseExact(person.Birthday, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var birthday))
                {
                    objResults.Add(FillObject.Birthday, birthday);
                }
                if (!string.IsNullOrWhiteSpace(person.Place_Of_Birth))
                {
                    objResults.Add(FillObject.Birthplace, person.Place_Of_Birth);
                }
                if (!string.IsNullOrWhiteSpace(person.Homepage))
                {
                    objResults.Add("WebSite", person.Homepage);
                }
                if (person.Also_Known_As != null && person.Also_Known_As.Any())
                {
                    // The names are joined in the order given, so ["A", "B"] becomes "A, B".
                    objResults.Add("Aka", string.Join(", ", person.Also_Known_As));
                }
                if (!string.IsNullOrWhiteSpace(person.Profile_Path))
                {
                    objResults.Add(RessourceType.Image.ToString(), ImageBase + person.Profile_Path);
                }

                return objResults;
            }
            catch (Exception ex)
            {
                Util.LogException(ex, id, true);
                return null;
            }
        }
    }
}
