/*
 * Scrapes the store's search and product pages. Search builds a search address from the keywords,
 * the index's alias and an optional browse node, then turns each result block into a PartialMatche
 * whose Link is the product id. Parse fetches the product page for such an id, or takes HTML
 * already given. It reads the title, description, byline, image and detail bullets into a
 * Hashtable. Both methods log any exception and return null. A page that matches nothing gives an
 * empty collection or table instead.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HtmlAgilityPack;
using myCollections.Data;
using myCollections.Utils;
using myCollections.Utils.Enums;

namespace myCollections.BL.Providers
{
    /// <summary>
    /// Reads the store's search and product pages. Search gives the product ids (ASIN) as Link,
    /// Parse gives the product's details as a key/value table.
    /// </summary>
    internal class AmazonScreenscrap
    {
        /// <summary>
        /// {0} takes the country (com, fr, de, it, cn, es). A base address without {0} serves
        /// every country.
        /// </summary>
        private const string DefaultUrl = @"https://www.amazon.{0}";

        /// <summary>
        /// Read through GetSiteBase on every use, and GetSite fills the country into it.
        /// </summary>
        private static string Url => Util.GetSiteBase("MYCOLLECTIONS_AMAZON_SITE_BASE", "Amazon:SiteBase", DefaultUrl);

        /// <summary>
        /// A known barcode is searched instead of the title. Returns null for a blank search or a
        /// failed request, and an empty collection when the page lists nothing.
        /// </summary>
        public static Collection<PartialMatche> Search(string title, string artist, AmazonIndex index, AmazonCountry country,
            AmazonBrowserNode browserNode, string barcode)
        {
            // A barcode wins over the title: with title "Dune", no artist and barcode " 123 ", the
            // keywords are "123". With no barcode, a null artist adds nothing, and the trailing
            // space is trimmed, giving "Dune".
            var keywords = string.IsNullOrWhiteSpace(barcode) ? (title + " " + artist).Trim() : barcode.Trim();
            if (string.IsNullOrWhiteSpace(keywords))
            {
                return null;
            }

            try
            {
                // For example, keywords "Dune" with the Books index give the country's site
                // followed by /s?k=Dune&i=stripbooks.
                var url = GetSite(country) + @"/s?k=" + Uri.EscapeDataString(keywords) + @"&i=" + GetSearchIndex(index);
                if (browserNode != AmazonBrowserNode.None)
                {
                    // The browse node's numeric value becomes rh=n:value; %3A is the escaped
                    // colon.
                    url += @"&rh=n%3A" + (int)browserNode;
                }

                // Search is synchronous: the thread waits here until the page arrives or the
                // request throws into the catch below.
                var html = Util.RestClient.GetStringAsync(url).ConfigureAwait(false).GetAwaiter().GetResult();
                var document = new HtmlDocument();
                document.LoadHtml(html);

                var objResults = new Collection<PartialMatche>();
                // Blocks whose data-asin is missing or empty fail the predicate, so every Link
                // added below is non-empty.
                var nodes = document.DocumentNode.SelectNodes("//div[@data-component-type='s-search-result'][@data-asin!='']");
                if (nodes == null)
                {
                    return objResults;
                }

                foreach (var node in nodes)
                {
                    // A result without an h2 gets an empty Title, and one without an image gets a
                    // null ImageUrl.
                    objResults.Add(new PartialMatche
                    {
                        Link = node.GetAttributeValue("data-asin", null),
                        Title = GetText(node.SelectSingleNode(".//h2")),
                        ImageUrl = node.SelectSingleNode(".//img[contains(@class,'s-image')]")?.GetAttributeValue("src", null)
                    });
                }

                return objResults;
            }
            catch (Exception ex)
            {
                // The keywords are logged for context, and any failure, including a parse error,
                // gives null to the caller.
                Util.LogException(ex, keywords, true);
                return null;
            }
        }

        /// <summary>
        /// With getPage the product page of the id (ASIN) is fetched; without it, id already holds
        /// the page. Keys: Title, Links, Description, Editor, Image, Released, Platform (video
        /// games only) and BarCode, each only when the page has it. Returns null on failure.
        /// </summary>
        public static async Task<Hashtable> Parse(string id, AmazonCountry country, AmazonIndex index, bool getPage)
        {
            var objResults = new Hashtable();

            try
            {
                // Without getPage, id is taken as the page's HTML itself and no request is made.
                var html = id;
                if (getPage)
                {
                    var url = GetSite(country) + @"/dp/" + Uri.EscapeDataString(id);
                    html = await Util.RestClient.GetStringAsync(url).ConfigureAwait(false);
                    // Links holds the product page address. It is added before parsing, so it is
                    // present whenever anything is.
                    objResults.Add("Links", url);
                }

                // A blank page gives null rather than an empty table.
                if (string.IsNullOrWhiteSpace(html))
                {
                    return null;
                }

                var document = new HtmlDocument();
                document.LoadHtml(html);

                // AddText skips missing or blank nodes, so each of these keys exists only when its
                // text does.
                AddText(objResults, "Title", document.DocumentNode.SelectSingleNode("//span[@id='productTitle']"));
                AddText(objResults, "Description", document.DocumentNode.SelectSingleNode("//div[@id='productDescription']"));
                AddText(objResults, "Editor", document.DocumentNode.SelectSingleNode("//a[@id='bylineInfo']"));

                var image = document.DocumentNode.SelectSingleNode("//img[@id='landingImage']");
                // The high-resolution address is preferred, and src is the fallback when it is
                // absent or blank.
                var imageUrl = image?.GetAttributeValue("data-old-hires", null);
                if (string.IsNullOrWhiteSpace(imageUrl))
                {
                    imageUrl = image?.GetAttributeValue("src", null);
                }
                if (!string.IsNullOrWhiteSpace(imageUrl))
                {
                    objResults.Add(RessourceType.Image.ToString(), imageUrl);
                }

                // Product details are "label : value" pairs; the label's marks and colon are
                // dropped before matching.
                var labels = document.DocumentNode.SelectNodes("//div[@id='detailBullets_feature_div']//span[contains(@class,'a-text-bold')]");
                if (labels != null)
                {
                    foreach (var label in labels)
                    {
                        var value = GetText(label.SelectSingleNode("following-sibling::span"));
                        if (string.IsNullOrWhiteSpace(value))
                        {
                            continue;
                        }

                        // For example, a label such as "Release date :" with invisible marks keeps
                        // only letters, digits and spaces, which leaves "Release date ". After
                        // trimming and upper-casing, that becomes "RELEASE DATE".
                        switch (Regex.Replace(GetText(label), @"[^\p{L}\p{N} ]", string.Empty).Trim().ToUpperInvariant())
                        {
                            case "RELEASE DATE":
                                // The first parsable date wins. The ContainsKey guard matters
                                // because Hashtable.Add throws on a duplicate key, which would
                                // turn the whole parse into null. Dates are read in US form, so
                                // "March 5, 2020" is 5 March 2020, and an unparsable value adds
                                // nothing.
                                if (!objResults.ContainsKey("Released") &&
                                    DateTime.TryParse(value, new CultureInfo("en-US"), DateTimeStyles.None, out var dtReleased))
                                {
                                    objResults.Add("Released", dtReleased);
                                }
                                break;
                            case "PLATFORM":
                                // Platform is kept only when searching the video games index; for
                                // other indexes the label is ignored.
                                if (index == AmazonIndex.VideoGames && !objResults.ContainsKey("Platform"))
                                {
                                    objResults.Add("Platform", value);
                                }
                                break;
                            // EAN and UPC share one key, and whichever label comes first supplies
                            // BarCode.
                            case "EAN":
                            case "UPC":
                                if (!objResults.ContainsKey("BarCode"))
                                {
                                    objResults.Add("BarCode", value);
                                }
                                break;
                        }
                    }
                }

                return objResults;
            }
            catch (Exception ex)
            {
                Util.LogException(ex, id, true);
                return null;
            }
        }

        private static string GetSite(AmazonCountry country)
        {
            // Invariant formatting puts the enum's name into {0}. A base address without {0} is
            // returned unchanged for every country.
            return string.Format(CultureInfo.InvariantCulture, Url, country);
        }

        /// <summary>
        /// The store's search-alias for each index.
        /// </summary>
        private static string GetSearchIndex(AmazonIndex index)
        {
            // Any index not listed, including VideoGames, falls to the video games alias.
            return index switch
            {
                AmazonIndex.Books => "stripbooks",
                AmazonIndex.Music => "popular",
                AmazonIndex.DVD => "dvd",
                AmazonIndex.Classical => "classical",
                AmazonIndex.MusicTracks => "digital-music",
                AmazonIndex.Software => "software",
                _ => "videogames"
            };
        }

        private static string GetText(HtmlNode node)
        {
            // Never returns null: a missing node gives an empty string, and entities are decoded
            // before trimming.
            return node == null ? string.Empty : HtmlEntity.DeEntitize(node.InnerText).Trim();
        }

        private static void AddText(Hashtable objResults, string key, HtmlNode node)
        {
            var text = GetText(node);
            if (!string.IsNullOrWhiteSpace(text))
            {
                // Title, Description and Editor are each added once per Parse, so Add cannot meet
                // a duplicate here.
                objResults.Add(key, text);
            }
        }
    }
}
