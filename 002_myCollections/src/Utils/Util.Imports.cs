using myCollections.BL.Services;
using System.Net;
using System.Text.RegularExpressions;

namespace myCollections.Utils
{
    public static partial class Util
    {
        /// <summary>The text of an HTML fragment: tags dropped, entities decoded, trimmed; null stays null.</summary>
        public static string PurgeHtml(string html)
        {
            if (html == null) return null;
            return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " ")).Trim();
        }

        /// <summary>
        /// Minutes in a runtime text such as "1h 47min", "1:47" or "107 min"; 0 when none can be read.
        /// </summary>
        public static int TextToMins(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            var match = Regex.Match(text, @"(\d+)\s*(?:h|:)\s*(\d*)", RegexOptions.IgnoreCase);
            if (match.Success)
                return int.Parse(match.Groups[1].Value) * 60 + (match.Groups[2].Value.Length > 0 ? int.Parse(match.Groups[2].Value) : 0);
            match = Regex.Match(text, @"\d+");
            return match.Success ? int.Parse(match.Value) : 0;
        }

        /// <summary>The bytes of an image address (or local file); null when it cannot be had.</summary>
        public static byte[] GetImage(string url) => CommonServices.LoadImage(url).GetAwaiter().GetResult();
    }
}
