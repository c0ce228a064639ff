using myCollections.Data;
using myCollections.Data.Rest.UpcItemDb;
using myCollections.Utils;
using myCollections.Utils.Enums;
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace myCollections.BL.Providers
{
    /// <summary>
    /// This class handles the communication with upcitemdb .com for item search by UPC/EAN/GTIN.
    /// </summary>
    internal class UpcItemDbService
    {
        private const string IndigoImagesHost = "dynamic.indigoimages.ca";
        private const string OpenLibraryCoverEndpoint = "https://covers.openlibrary.org/b/isbn";
        #region Methods (3) 

        /// <summary>
        /// This methode send query to upcitemdb.com and return the results as collection of PartialMatche.
        /// </summary>
        /// <param name="title">Barcode version of the Item</param>
        /// <returns>List of Partial Matche (https://api.upcitemdb.com/prod/trial/lookup?upc=)</returns>
        public static Collection<PartialMatche> Search(string title)
        {
            Uri uri = new Uri(@"https://api.upcitemdb.com/prod/trial/lookup?upc=" + title);
            string objResponse = Util.GetRest(uri);
            if (!string.IsNullOrWhiteSpace(objResponse))
            {
                UpcItemDbSearchResponse searchResponse = Util.Deserialize<UpcItemDbSearchResponse>(objResponse);

                ////If the result is exactly one item we can use it as a more written i.e. Title is complete.
                if (searchResponse == null)
                    return null;
                else if(searchResponse.Items.Count == 1)
                    return ToPartialMatche(objResponse);
                else
                    return ToPartialMatche(searchResponse);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Converts the Upc Item DB search response to a collection of PartialMatche objects.
        /// </summary>
        /// <param name="searchResponse">The Upc Item DB search response.</param>
        /// <returns>A collection of PartialMatche objects.</returns>
        private static Collection<PartialMatche> ToPartialMatche(UpcItemDbSearchResponse searchResponse)
        {
            Collection<PartialMatche> partialMatches = new Collection<PartialMatche>();

            //Iterate the results and transfer the results to partialMatches
            foreach (UpcDbItemItem item in searchResponse.Items)
            {
                PartialMatche match = new PartialMatche();

                // Null items and items without a UPC are dropped, so the result may be empty.
                if (item != null)
                {
                    if (!string.IsNullOrWhiteSpace(item.Upc))
                    {
                        // With several hits, Link holds only the UPC of each one.
                        match.Link = item.Upc;
                        match.Title = item.Title;
                        match.ImageUrl = GetImageUrl(item);
                        partialMatches.Add(match);
                    }
                }
            }
            return partialMatches;
        }

        /// <summary>
        /// Wraps the raw Upc Item DB response in a collection holding a single PartialMatche.
        /// </summary>
        /// <param name="jsonResults">The raw Upc Item DB response.</param>
        /// <returns>A collection of PartialMatche objects.</returns>
        private static Collection<PartialMatche> ToPartialMatche(string jsonResults)
        {
            Collection<PartialMatche> partialMatches = new Collection<PartialMatche>
            {
                new PartialMatche
                {
                    Link = jsonResults
                }
            };
            return partialMatches;
        }

        /// <summary>
        /// Parse the result from the website and extract the infomation.
        /// </summary>
        /// <param name="jsonResults">Results returned from upcitemdb.com for specific barcode.</param>
        /// <returns>A collection of the fields and values of the object.</returns>
        public static async Task<Hashtable?> Parse(string jsonResults)
        {
            var objResults = new Hashtable();

            try
            {
                if (!string.IsNullOrWhiteSpace(jsonResults))
                {
                    UpcItemDbSearchResponse? searchResponse = Util.Deserialize<UpcItemDbSearchResponse>(jsonResults);
                    if (searchResponse != null && searchResponse.Items.Any())
                    {
                        // Only the first item is parsed, and any further items are ignored.
                        UpcDbItemItem item = searchResponse.Items[0];

                        //Utilize the EAN as the item code becauase all result from this website are in EAN format.
                        if (!string.IsNullOrWhiteSpace(item.Ean))
                            objResults.Add("BarCode", item.Ean);

                        if (!string.IsNullOrWhiteSpace(item.Description))
                            objResults.Add("Description", Util.PurgeHtml(item.Description));

                        if (!string.IsNullOrWhiteSpace(item.Publisher))
                            objResults.Add("Editor", item.Publisher);

                        string imageUrl = GetImageUrl(item);
                        if (!string.IsNullOrWhiteSpace(imageUrl))
                            objResults.Add(RessourceType.Image.ToString(), imageUrl);

                        if (!string.IsNullOrWhiteSpace(item.Isbn))
                            objResults.Add("ISBN", item.Isbn);

                        if (!string.IsNullOrWhiteSpace(item.Title))
                            objResults.Add("Title", item.Title);
                    }
                }
                // Blank input or an empty item list gives an empty table, not null.
                return objResults;
            }
            catch (Exception ex)
            {
                Util.LogException(ex, string.Empty, true);
                // Null here means parsing failed and the error was logged. This is different from
                // an empty table.
                return null;
            }
        }

        private static string? GetImageUrl(UpcDbItemItem item)
        {
            if (item == null)
                return null;

            // Any non-blank image, including one from the excluded host, is kept as the last
            // resort.
            string? fallbackImageUrl = item.Images?.FirstOrDefault(image => !string.IsNullOrWhiteSpace(image));
            // Images from the excluded host are skipped here. A relative or unparsable URL is not
            // recognised as that host, so it still counts as preferred.
            string? imageUrl = item.Images?.FirstOrDefault(image => !string.IsNullOrWhiteSpace(image) && !IsIndigoImage(image));
            if (!string.IsNullOrWhiteSpace(imageUrl))
                return imageUrl;

            string? isbn = GetIsbn(item);
            if (!string.IsNullOrWhiteSpace(isbn))
                return $"{OpenLibraryCoverEndpoint}/{Uri.EscapeDataString(isbn)}-L.jpg?default=false";

            return fallbackImageUrl;
        }

        private static string? GetIsbn(UpcDbItemItem item)
        {
            // Candidates are tried in this order, and the first one that validates wins.
            string?[] identifiers = { item.Isbn, item.Ean, item.Upc };
            foreach (string? identifier in identifiers)
            {
                if (string.IsNullOrWhiteSpace(identifier))
                    continue;

                // Hyphens and spaces are stripped, and a lowercase x becomes X so the ISBN-10
                // check can accept it.
                string normalized = new string(identifier.Where(character => char.IsLetterOrDigit(character)).Select(character => char.ToUpperInvariant(character)).ToArray());
                if (IsValidIsbn(normalized))
                    return normalized;
            }

            return null;
        }

        private static bool IsIndigoImage(string imageUrl)
        {
            return Uri.TryCreate(imageUrl, UriKind.Absolute, out Uri? uri) && string.Equals(uri.Host, IndigoImagesHost, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsValidIsbn(string isbn)
        {
            if (isbn.Length == 10)
            {
                int sum = 0;
                for (int i = 0; i < isbn.Length; i++)
                {
                    int value;
                    // X means 10 and is accepted only as the final check character. Any other
                    // non-digit rejects the number.
                    if (i == isbn.Length - 1 && isbn[i] == 'X')
                        value = 10;
                    else if (char.IsDigit(isbn[i]))
                        value = isbn[i] - '0';
                    else
                        return false;

                    // ISBN-10 weights run 10 down to 1, and the number is valid when the sum is a
                    // multiple of 11. For example, 0306406152 sums to 132, which is 12 × 11.
                    sum += value * (10 - i);
                }

                return sum % 11 == 0;
            }

            // Only 13-digit codes with the 978 or 979 book prefix are treated as ISBNs, so
            // ordinary product EANs never reach the cover service.
            if (isbn.Length == 13 && (isbn.StartsWith("978", StringComparison.Ordinal) || isbn.StartsWith("979", StringComparison.Ordinal)) && isbn.All(char.IsDigit))
            {
                int sum = 0;
                for (int i = 0; i < isbn.Length; i++)
                    sum += (isbn[i] - '0') * (i % 2 == 0 ? 1 : 3);

                return sum % 10 == 0;
            }

            return false;
        }
        #endregion Methods 
    }
}
