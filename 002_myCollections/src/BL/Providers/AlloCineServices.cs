/*
 * Scrapes movie data from allocine.fr with a headless Playwright browser, in two steps.
 * SearchMovieScreenScrap loads the search results page and collects the result cards. While the
 * page is still open, it passes the card handles to ToPartialMatche, which turns them into title,
 * link and image entries. ParseMovieScreenScrap then loads one film page by its path, takes a
 * snapshot of the rendered HTML and reads it offline with HtmlAgilityPack. It fills a Hashtable
 * keyed by field name, where every field is optional and a missing one is only reported on the
 * console; ParseNote converts the site's comma-decimal ratings for that step.
 */
using HtmlAgilityPack;
using myCollections.BL.Services;
using myCollections.Utils;
using myCollections.Data;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Playwright;

namespace myCollections.BL.Providers
{
    /// <summary>
    /// Holds no state: each public call starts its own Playwright driver and browser, so calls
    /// share nothing.
    /// </summary>
    internal static class AlloCineServices
    {
        /// <summary>
        /// Returns one PartialMatche per result card, or null when the page has no card or when a
        /// task or file-load error was logged; any other exception is logged and rethrown. Callers
        /// have to handle null as well as an empty collection.
        /// </summary>
        public static Collection<PartialMatche> SearchMovieScreenScrap(string search)
        {
            try
            {
                // Each asynchronous Playwright call is waited on with .Result, so its failures
                // arrive wrapped in AggregateException and end in the first catch below.
                using (var playwright = Playwright.CreateAsync().Result)
                {
                    IBrowser? browser;
                    // Tries the installed Edge channel first; if that launch fails for any reason,
                    // it falls back to Playwright's own Chromium build.
                    try
                    {
                        browser = playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions { Channel = "msedge", Headless = true }).Result;
                    }
                    catch
                    {
                        browser = playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions { Headless = true }).Result;
                    }

                    var page = browser.NewPageAsync().Result;
                    // The query text is percent-escaped so spaces and accents survive in the q
                    // parameter; for example "la haine" becomes "la%20haine".
                    _ = page.GotoAsync("https://www.allocine.fr/rechercher/?q=" + Uri.EscapeDataString(search)).Result;
                    // Blocks until at least one result card is in the DOM; if none appears within
                    // Playwright's timeout, the wait throws, reaches the AggregateException catch
                    // and yields null.
                    _ = page.WaitForSelectorAsync("div.card.entity-card").Result;
                    var htmlContent = page.QuerySelectorAllAsync("div.card.entity-card").Result;

                    // ToPartialMatche reads through the live element handles, so it must run here,
                    // before the using block disposes the driver.
                    if (htmlContent.Count > 0)
                        return ToPartialMatche(htmlContent);
                    return null;
                }
            }
            catch (AggregateException ex)
            {
                // Wrapped task errors and file-load errors are logged and mapped to null, while
                // the general catch below logs with the flag set to true and rethrows.
                Util.LogException(ex, search, false);
                return null;
            }
            catch (FileLoadException ex)
            {
                Util.LogException(ex, search, false);
                return null;
            }
            catch (Exception ex)
            {
                Util.LogException(ex, search, true);
                throw;
            }
        }

        /// <summary>
        /// Builds the match list card by card, and each card has its own try so that one malformed
        /// card is reported on the console and skipped without losing the others. Cards with no
        /// title anchor are skipped as well, so the result can be empty but is never null.
        /// </summary>
        public static Collection<PartialMatche> ToPartialMatche(IReadOnlyCollection<IElementHandle> filmElements)
        {
            var matches = new Collection<PartialMatche>();

            foreach (var film in filmElements)
            {
                try
                {
                    var match = new PartialMatche();
                    // The title anchor supplies both the displayed title and the href stored as
                    // Link.
                    var titleElement = film.QuerySelectorAsync("a.meta-title-link").Result;

                    if (titleElement != null)
                    {
                        var title = titleElement.InnerTextAsync().Result;
                        var link = titleElement.GetAttributeAsync("href").Result;
                        var img = film.QuerySelectorAsync("img").Result;
                        // If the card has no img element, img is null and this line throws, so the
                        // catch below drops the whole card. data-src is tried first, and src is
                        // read only when data-src is missing or empty.
                        var imageUrl = img.GetAttributeAsync("data-src").Result;
                        if (string.IsNullOrEmpty(imageUrl)) imageUrl = img.GetAttributeAsync("src").Result;

                        match.ImageUrl = imageUrl;
                        match.Title = title;
                        match.Link = link;

                        matches.Add(match);
                    }
                    else
                    {
                        Console.WriteLine("lien non trouvé");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Un élément n'a pas été trouvé pour ce film : " + ex.Message);
                }
            }

            return matches;
        }

        /// <summary>
        /// Loads a film page and returns its fields in a Hashtable where each key is added at most
        /// once, so Hashtable.Add never meets a duplicate; a field that is absent is simply a
        /// missing key. Returns null when the page content is blank or when any step throws, and in
        /// that case the fields already gathered are discarded.
        /// </summary>
        public static async Task<Hashtable> ParseMovieScreenScrap(string url)
        {
            var objResults = new Hashtable();
            // Declared outside the try so that the finally block can release whichever of them was
            // created, including on the early null return.
            IPlaywright? playwright = null;
            IBrowser? browser = null;
            try
            {
                var page = new HtmlDocument();

                playwright = await Playwright.CreateAsync().ConfigureAwait(false);
                try
                {
                    // Unlike in the search method, only a PlaywrightException triggers the
                    // fallback to the bundled Chromium; any other launch error goes to the outer
                    // catch.
                    browser = await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions { Channel = "msedge", Headless = true }).ConfigureAwait(false);
                }
                catch (PlaywrightException)
                {
                    browser = await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions { Headless = true }).ConfigureAwait(false);
                }

                var browserPage = await browser.NewPageAsync().ConfigureAwait(false);

                // url is appended to the host unchanged, so it must be a site-relative path
                // beginning with "/"; the full address is also returned under Links.
                var fullUrl = "https://www.allocine.fr" + url;
                await browserPage.GotoAsync(fullUrl).ConfigureAwait(false);

                // Récupérer le contenu HTML complet de la page
                var htmlContent = await browserPage.ContentAsync().ConfigureAwait(false);

                // The rendered DOM is captured once here, and every field below is read from this
                // static copy rather than from the live page.
                if (string.IsNullOrWhiteSpace(htmlContent)) return null;
                page.LoadHtml(htmlContent);

                // Y trouver la div contenant l'image
                var divImage = page.DocumentNode.Descendants("img").FirstOrDefault(x => x.Attributes["class"] != null && x.Attributes["class"].Value == "thumbnail-img");
                // The class value must equal "thumbnail-img" exactly, so an img that carries other
                // classes as well is not matched.
                if (divImage != null)
                    objResults.Add(RessourceType.Image.ToString(), divImage.Attributes["src"].Value);

                // Récupérer la durée du film
                var node = page.DocumentNode.SelectSingleNode("//div[@class='meta-body-item meta-body-info']/text()[normalize-space()]");
                // The XPath takes the first non-blank text node sitting directly inside the info
                // block, and Util.ParseRunTime converts its trimmed text.
                if (node != null)
                {
                    var duration = node.InnerText.Trim();
                    objResults.Add("Runtime", Util.ParseRunTime(duration));
                }
                else
                {
                    Console.WriteLine("Durée du film non trouvée.");
                }

                // Récupérer les genres
                var genresNodes = page.DocumentNode.SelectNodes("//div[@class='meta-body-item meta-body-info']/a[@class='xXx dark-grey-link']");
                var genres = new List<string>();
                // SelectNodes returns null rather than an empty collection when nothing matches,
                // hence the null check; Genres is added only when at least one link was found.
                if (genresNodes != null && genresNodes.Any())
                {
                    foreach (var genreNode in genresNodes)
                    {
                        var genre = genreNode.InnerText.Trim();
                        genres.Add(genre);
                    }

                    objResults.Add("Genres", genres);
                }
                else
                {
                    Console.WriteLine("Genres du film non trouvés.");
                }

                // Récupérer le réalisateur
                var directorNode = page.DocumentNode.SelectSingleNode("//div[contains(@class, 'meta-body-direction')]//a[contains(@class, 'dark-grey-link')]");
                if (directorNode != null)
                {
                    // Only the first matching director link is used, but the value is still a
                    // list, holding the one Artist returned by ArtistServices.Get.
                    var directors = new List<Artist>(1)
                    {
                        await ArtistServices.Get(directorNode.InnerText.Trim(), false, null).ConfigureAwait(false)
                    };
                    objResults.Add("Director", directors);
                }
                else
                {
                    Console.WriteLine("director non trouvée.");
                }

                // Récupérer les acteurs
                var actorNodes = page.DocumentNode.SelectNodes("//div[contains(@class, 'meta-body-actor')]//a[contains(@class, 'dark-grey-link')]");
                if (actorNodes != null)
                {
                    // This PLINQ query is deferred: no portrait lookup runs here. Each enumeration
                    // of the stored Artist value calls TheMovieDbServices.SearchPortrait again for
                    // every actor, in parallel and with no guaranteed order.
                    var artists = actorNodes.AsParallel().Select(x => TheMovieDbServices.SearchPortrait(x.InnerText.Trim(), false, true).Result);
                    objResults.Add("Artist", artists);
                }
                else
                {
                    Console.WriteLine("cast non trouvée.");
                }

                // Récupérer le titre original
                var titleNode = page.DocumentNode.SelectSingleNode("//div[contains(@class, 'meta-body-item')]//span[contains(@class, 'dark-grey')]");

                // The first dark-grey span inside any meta-body-item is taken as the original
                // title.
                if (titleNode != null)
                {
                    var originalTitle = titleNode.InnerText.Trim();
                    objResults.Add("OriginalTitle", originalTitle);
                }
                else
                {
                    Console.WriteLine("Aucun titre original trouvé.");
                }


                // Récupérer la date de sortie
                var releaseDateNode = page.DocumentNode.SelectSingleNode("//div[contains(@class, 'meta-body-info')]//a[contains(@class, 'date')]");
                // The release date is looked for first as a link and then as a plain span with the
                // date class; the text is stored as displayed, without conversion to a date.
                if (releaseDateNode is null)
                    releaseDateNode = page.DocumentNode.SelectSingleNode("//div[contains(@class, 'meta-body-info')]//span[contains(@class, 'date')]");

                if (releaseDateNode != null)
                {
                    var releaseDate = releaseDateNode.InnerText.Trim();
                    objResults.Add("Released", releaseDate);
                }
                else
                {
                    Console.WriteLine("Aucune date de sortie trouvée.");
                }

                // Récupérer la note de la presse
                var pressNoteNode = page.DocumentNode.SelectSingleNode("//div[@class='rating-item-content']/a[contains(text(), 'Presse')]/following-sibling::div//span[@class='stareval-note']");
                // Récupérer la note des spectateurs
                var spectatorNoteNode = page.DocumentNode.SelectSingleNode("//div[@class='rating-item-content']/a[contains(text(), 'Spectateurs')]/following-sibling::div//span[@class='stareval-note']");

                // A score that is missing or unparsable stays at 0 and is then left out of the
                // average instead of pulling it down.
                var pressNote = 0.0;
                var spectatorNote = 0.0;

                if (pressNoteNode != null)
                {
                    pressNote = ParseNote(pressNoteNode.InnerText.Trim());
                }

                if (spectatorNoteNode != null)
                {
                    spectatorNote = ParseNote(spectatorNoteNode.InnerText.Trim());
                }

                var notes = new List<double> { pressNote, spectatorNote };
                var nonZeroNotes = notes.Where(note => note > 0);

                // Rating is the mean of the non-zero scores times 4, rounded to one decimal. For
                // example, press 3,5 and spectators 4,1 give (3.5 + 4.1) / 2 = 3.8, stored as
                // 15.2, while a lone press score of 3,5 gives 14. With both scores at 0, no Rating
                // key is added.
                if (nonZeroNotes.Any())
                {
                    var averageNote = notes.Where(note => note > 0).Average();
                    objResults.Add("Rating", Math.Round(averageNote * 4, 1));
                }

                // Récupérer le synopsis
                var synopsisNode = page.DocumentNode.SelectSingleNode("//p[contains(@class, 'bo-p')]");
                if (synopsisNode != null)
                {
                    var synopsis = synopsisNode.InnerText.Trim();
                    objResults.Add("Description", synopsis);
                }
                else
                {
                    Console.WriteLine("Synopsis non trouvé.");
                }

                // Récupérer le lien vers la video
                var videoNode = page.DocumentNode.SelectSingleNode("//figure");
                if (!(videoNode is null))
                {
                    var dataModel = videoNode.GetAttributeValue("data-model", null);

                    if (!string.IsNullOrEmpty(dataModel)) // verifier si il y'a eji'd une video
                    {
                        // The data-model attribute holds JSON with HTML quote entities and escaped
                        // slashes, which are undone before parsing. A malformed value makes
                        // JObject.Parse throw, which reaches the outer catch and turns the whole
                        // result into null.
                        dataModel = dataModel.Replace("&quot;", "\"").Replace("\\/", "/");
                        JObject jsonObject = JObject.Parse(dataModel);
                        // Only the high source of the first video is stored as TrailerSite; other
                        // videos and qualities are ignored.
                        if (!(jsonObject["videos"] is null) && jsonObject["videos"].Any())
                        {
                            if (!(jsonObject["videos"][0]["sources"] is null) && !(jsonObject["videos"][0]["sources"]["high"] is null))
                            {
                                var highQualityLink = jsonObject["videos"][0]["sources"]["high"].ToString();
                                objResults.Add("TrailerSite", highQualityLink);
                            }
                            else
                                Console.WriteLine("Lien vers la vidéo en haute qualité non trouvé.");
                        }
                        else
                            Console.WriteLine("Aucun modèle de données trouvé.");
                    }
                    else
                        Console.WriteLine("Aucun modèle de données trouvé.");
                }
                else
                    Console.WriteLine("Lien vers la vidéo non trouvé.");

                // Récupérer la première critique
                var firstReviewNode = page.DocumentNode.SelectSingleNode("//div[@class='hred review-card cf'][1]");
                // SelectSingleNode returns the first review card in document order, and the class
                // attribute must match the full string exactly.
                if (firstReviewNode != null)
                {
                    var contentNode = firstReviewNode.SelectSingleNode(".//div[@class='content-txt review-card-content']");

                    if (!(contentNode is null))
                    {
                        var firstReview = contentNode.InnerText.Trim();
                        objResults.Add("Comments", firstReview);
                    }
                    else
                        Console.WriteLine("Comments vers la vidéo non trouvé.");
                }
                else
                {
                    Console.WriteLine("Aucune critique trouvée.");
                }

                // Récupérer le pays
                var countryNode = page.DocumentNode.SelectSingleNode("//a[@class='xXx nationality']");
                if (countryNode != null)
                {
                    var country = countryNode.InnerText.Trim();
                    objResults.Add("Country", country);
                }
                else
                {
                    Console.WriteLine("Pays non trouvé.");
                }

                // Récupérer le distributeur
                var distributorNode = page.DocumentNode.SelectSingleNode("//a[@class='xXx that blue-link']");
                if (distributorNode != null)
                {
                    var distributor = distributorNode.InnerText.Trim();
                    objResults.Add("Editor", distributor);
                }
                else
                {
                    Console.WriteLine("Distributeur non trouvé.");
                }

                // Links is added on every successful path, so a non-null result always contains at
                // least this key.
                objResults.Add("Links", fullUrl);
                return objResults;
            }
            catch (Exception ex)
            {
                // Any exception from a step ends here, including from the trailer JSON parse or
                // the awaited director lookup; the partly filled table is dropped and null is
                // returned.
                Util.LogException(ex, url, true);
                return null;
            }
            finally
            {
                // The browser and its driver are released on every path. Closing errors are
                // ignored so that a failed close cannot discard results already collected.
                if (browser != null)
                    try { await browser.CloseAsync().ConfigureAwait(false); } catch { }
                // The driver is disposed only after the browser close has been attempted, so that
                // close runs while the driver is still alive.
                playwright?.Dispose();
            }
        }

        /// <summary>
        /// Converts a displayed score such as "3,8" into 3.8 by replacing the decimal comma with a
        /// point and parsing with the invariant culture. Blank or unparsable text yields 0.0, which
        /// the caller treats as no score.
        /// </summary>
        private static double ParseNote(string note)
        {
            if (string.IsNullOrWhiteSpace(note))
                return 0.0;

            // Remplacez la virgule par un point
            var normalizedNote = note.Replace(",", ".");

            // Essayez de convertir la note en double
            if (double.TryParse(normalizedNote, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedNote))
            {
                return parsedNote;
            }

            // En cas d'erreur de conversion, retournez 0.0
            return 0.0;
        }
    }
}
