using myCollections.Data.Azur;
using myCollections.Data.Dals;
using myCollections.Utils.Extensions;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace myCollections.Utils
{
    /// <summary>Shared helpers of the data and service code.</summary>
    public static partial class Util
    {
        /// <summary>
        /// Writes the error to the local log and, when logToAzur, sends it to the error report
        /// service without waiting. Logging never throws.
        /// </summary>
        public static void LogException(Exception ex, string param = "", bool logToAzur = true)
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "myCollections"));
                LoggingExtensions.LogInfo(DateTime.Now.ToString(CultureInfo.InvariantCulture) + " " + param + Environment.NewLine + ex);
                if (logToAzur)
                    _ = new AzurDal().LogExceptionAsync(ex, param);
            }
            catch (Exception)
            {
                // A log that cannot be written must not hide the original error.
            }
        }

        /// <summary>The value of the child element <paramref name="name"/>, or null when it is missing.</summary>
        public static string GetElementValue(this XElement node, string name)
        {
            return node?.Element(name)?.Value;
        }

        public static CultureInfo GetUsCulture()
        {
            return CultureInfo.GetCultureInfo("en-US");
        }

        /// <summary>
        /// Turns a file name into a title to search with: drops the extension, turns dots and
        /// underscores into spaces and removes the words kept in the CleanTitle table.
        /// </summary>
        public static async Task<string> CleanExtensions(this string title)
        {
            if (string.IsNullOrWhiteSpace(title))
                return title;

            var extension = Path.GetExtension(title);
            if (extension.Length is > 1 and <= 5)
                title = title[..^extension.Length];
            title = title.Replace('.', ' ').Replace('_', ' ');

            foreach (var word in await GetCleanTitles().ConfigureAwait(false))
                title = Regex.Replace(title, @"\b" + Regex.Escape(word) + @"\b", " ", RegexOptions.IgnoreCase);

            return Regex.Replace(title, @"\s+", " ").Trim();
        }

        /// <summary>The bytes of a local image file, or an empty array when there is none.</summary>
        public static async Task<byte[]> GetLocalImage(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return Array.Empty<byte>();
            return await File.ReadAllBytesAsync(path).ConfigureAwait(false);
        }

        private static async Task<List<string>> GetCleanTitles()
        {
            var items = new List<string>();
            if (string.IsNullOrWhiteSpace(Dal.ConnectionString))
                return items;

            using var connection = new SQLiteConnection(Dal.ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand("SELECT Value FROM CleanTitle WHERE Value IS NOT NULL AND TRIM(Value) <> ''", connection);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
                items.Add(reader.GetString(0).Trim());
            return items;
        }
    }
}
