/*
 * Scrapes the adult film database's performer pages. SearchPortrait fetches a comprehensive search
 * and makes one PartialMatche per row of the female and male result tables, with the performer
 * link as Link and the row's picture as ImageUrl. ParsePortrait fetches a performer page from such
 * a link and reads the name, headshot and the heading/value pairs of the biography into a
 * Hashtable. Both methods log any exception and return null, while a page with nothing found gives
 * an empty collection or table.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using HtmlAgilityPack;
using myCollections.Data;
using myCollections.Utils;
using myCollections.Utils.Enums;

namespace myCollections.BL.Providers
{
    /// <summary>
    /// Reads the adult film database's performer search and performer pages. Link is the page's
    /// address as the search page gives it.
    /// </summary>
    internal class IafdServices
    {
        private const string DefaultUrl = @"https://www.iafd.com";

        /// <summary>
        /// Read through GetSiteBase on every use.
        /// </summary>
        private static string Url => Util.GetSiteBase("MYCOLLECTIONS_IAFD_SITE_BASE", "Iafd:SiteBase", DefaultUrl);

        /// <summary>
        /// Female and male performer tables are both read. Returns null for a blank name or a
        /// failed request, and an empty collection when nobody matches.
        /// </summary>
        public static Collection<PartialMatche> SearchPortrait(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            try
            {
                // Synchronous: the thread waits here for the page or for an exception.
                var html = Util.RestClient.GetStringAsync(Url + @"/results.asp?searchtype=comprehensive&searchstring=" + Uri.EscapeDataString(name.Trim()))
                    .ConfigureAwait(false).GetAwaiter().GetResult();
                var document = new HtmlDocument();
                document.LoadHtml(html);

                var objResults = new Collection<PartialMatche>();
                // Only rows with td cells are read, which leaves out header rows. Rows come in
                // document order, so female matches precede male ones when both tables are
                // present.
                var rows = document.DocumentNode.SelectNodes("//table[@id='tblFem' or @id='tblMal']//tr[td]");
                if (rows == null)
                {
                    return objResults;
                }

                foreach (var row in rows)
                {
                    // The non-empty text test picks the named link over an image-only one, and
                    // rows with no such link are skipped.
                    var link = row.SelectSingleNode(".//a[contains(@href,'person.rme') and normalize-space(.)!='']");
                    if (link == null)
                    {
                        continue;
                    }

                    objResults.Add(new PartialMatche
                    {
                        Link = link.GetAttributeValue("href", null),
                        Title = HtmlEntity.DeEntitize(link.InnerText).Trim(),
                        ImageUrl = row.SelectSingleNode(".//img")?.GetAttributeValue("src", null)
                    });
                }

                // An empty collection here means the tables were found but had no usable rows.
                return objResults;
            }
            catch (Exception ex)
            {
                Util.LogException(ex, name, true);
                return null;
            }
        }

        /// <summary>
        /// id is a Link from SearchPortrait, relative to the site or absolute. Keys: FullName,
        /// Image (URL), Aka, Birthday (DateTime), Birthplace, Ethnicity and Breast (the bust of the
        /// measurements), each only when the page has it. Returns null on failure.
        /// </summary>
        public static async Task<Hashtable> ParsePortrait(string id)
        {
            var objResults = new Hashtable();

            try
            {
                // A relative Link such as "/person.rme/x" is appended after one slash, since
                // TrimStart stops a doubled slash. An address starting with http is used as it is.
                var url = id.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? id : Url + "/" + id.TrimStart('/');
                var html = await Util.RestClient.GetStringAsync(url).ConfigureAwait(false);
                var document = new HtmlDocument();
                document.LoadHtml(html);

                var name = document.DocumentNode.SelectSingleNode("//h1");
                if (name != null && !string.IsNullOrWhiteSpace(name.InnerText))
                {
                    objResults.Add(FillObject.FullName, HtmlEntity.DeEntitize(name.InnerText).Trim());
                }

                // The headshot's src is kept as given, which may be relative to the site.
                var image = document.DocumentNode.SelectSingleNode("//div[@id='headshot']//img")?.GetAttributeValue("src", null);
                if (!string.IsNullOrWhiteSpace(image))
                {
                    objResults.Add(RessourceType.Image.ToString(), image);
                }

                // Each bioheading is followed by its biodata.
                var headings = document.DocumentNode.SelectNodes("//p[@class='bioheading']");
                if (headings != null)
                {
                    foreach (var heading in headings)
                    {
                        // The value is whichever element comes right after the heading, whatever
                        // its tag. Headings without one, or with only blank text, are skipped.
                        var data = heading.SelectSingleNode("following-sibling::*[1]");
                        var value = data == null ? string.Empty : HtmlEntity.DeEntitize(data.InnerText).Trim();
                        if (string.IsNullOrWhiteSpace(value))
                        {
                            continue;
                        }

                        switch (HtmlEntity.DeEntitize(heading.InnerText).Trim())
                        {
                            case "Performer AKA":
                                // The indexer is used instead of Add, so a repeated heading
                                // overwrites the earlier value instead of throwing, and the last
                                // one wins.
                                objResults["Aka"] = value;
                                break;
                            case "Birthday":
                                // "January 1, 1980 (44 years old)": the age is dropped.
                                if (DateTime.TryParse(value.Split('(')[0].Trim(), new CultureInfo("en-US"), DateTimeStyles.None, out var birthday))
                                {
                                    // The date is read in US form; an unparsable date leaves
                                    // Birthday out.
                                    objResults[FillObject.Birthday] = birthday;
                                }
                                break;
                            case "Birthplace":
                                objResults[FillObject.Birthplace] = value;
                                break;
                            case "Ethnicity":
                                objResults["Ethnicity"] = value;
                                break;
                            case "Measurements":
                                // Only the first figure of the measurements is kept, so
                                // "34B-24-35" gives "34B", and a value without a dash is kept
                                // whole.
                                objResults["Breast"] = value.Split('-')[0].Trim();
                                break;
                        }
                    }
                }

                return objResults;
            }
            catch (Exception ex)
            {
                // The id is logged for context, and the caller gets null whatever failed.
                Util.LogException(ex, id, true);
                return null;
            }
        }
    }
}
