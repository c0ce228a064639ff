using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using HtmlAgilityPack;
using myCollections.Data;
using myCollections.Utils;
using myCollections.Utils.Enums;

namespace myCollections.BL.Providers
{
    /// <summary>
    /// Reads the adult DVD store's performer search and performer pages. Link is the page's
    /// address as the search page gives it.
    /// </summary>
    internal class AdultdvdempireServices
    {
        private const string DefaultUrl = @"https://www.adultdvdempire.com";

        private static string Url => Util.GetSiteBase("MYCOLLECTIONS_ADULTDVDEMPIRE_SITE_BASE", "AdultDvdEmpire:SiteBase", DefaultUrl);

        /// <summary>
        /// withPictures also takes each performer's thumbnail as ImageUrl. Returns null for a blank
        /// name or a failed request, and an empty collection when nobody matches.
        /// </summary>
        public static Collection<PartialMatche> SearchPortrait(string name, bool withPictures)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            try
            {
                var html = Util.RestClient.GetStringAsync(Url + @"/performer/search?q=" + Uri.EscapeDataString(name.Trim()))
                    .ConfigureAwait(false).GetAwaiter().GetResult();
                var document = new HtmlDocument();
                document.LoadHtml(html);

                var objResults = new Collection<PartialMatche>();
                var links = document.DocumentNode.SelectNodes("//a[contains(@href,'-pornstars.html')]");
                if (links == null)
                {
                    return objResults;
                }

                foreach (var link in links)
                {
                    var title = link.GetAttributeValue("title", null);
                    objResults.Add(new PartialMatche
                    {
                        Link = link.GetAttributeValue("href", null),
                        Title = HtmlEntity.DeEntitize(string.IsNullOrWhiteSpace(title) ? link.InnerText : title).Trim(),
                        ImageUrl = withPictures ? link.SelectSingleNode(".//img")?.GetAttributeValue("src", null) : null
                    });
                }

                return objResults;
            }
            catch (Exception ex)
            {
                Util.LogException(ex, name, true);
                return null;
            }
        }

        /// <summary>
        /// id is a Link from SearchPortrait, relative to the site or absolute. Keys: FullName, Image
        /// (URL) and Bio, each only when the page has it. Returns null on failure.
        /// </summary>
        public static async Task<Hashtable> ParsePortrait(string id)
        {
            var objResults = new Hashtable();

            try
            {
                var url = id.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? id : Url + "/" + id.TrimStart('/');
                var html = await Util.RestClient.GetStringAsync(url).ConfigureAwait(false);
                var document = new HtmlDocument();
                document.LoadHtml(html);

                var name = document.DocumentNode.SelectSingleNode("//h1");
                if (name != null && !string.IsNullOrWhiteSpace(name.InnerText))
                {
                    objResults.Add(FillObject.FullName, HtmlEntity.DeEntitize(name.InnerText).Trim());
                }

                var image = document.DocumentNode.SelectSingleNode("//div[contains(@class,'performer-image')]//img")?.GetAttributeValue("src", null);
                if (!string.IsNullOrWhiteSpace(image))
                {
                    objResults.Add(RessourceType.Image.ToString(), image);
                }

                var bio = document.DocumentNode.SelectSingleNode("//div[@id='performerBio']");
                if (bio != null && !string.IsNullOrWhiteSpace(bio.InnerText))
                {
                    objResults.Add(FillObject.Bio, HtmlEntity.DeEntitize(bio.InnerText).Trim());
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
