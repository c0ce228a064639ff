using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace myCollections.Utils.Epub
{
    /// <summary>
    /// Utility class for fixing EPUB files by ensuring they have a language element in the metadata
    /// </summary>
    public static class EpubLanguageFixer
    {
        /// <summary>
        /// Ensures an EPUB file has a language element in its metadata, adding one if missing
        /// </summary>
        /// <param name="epubPath">Path to the EPUB file</param>
        /// <param name="languageAdded">Output parameter indicating whether a language element was added</param>
        /// <param name="iso639_1">The ISO 639-1 language code to use (default: "fr")</param>
        /// <returns>Path to the fixed EPUB file (or original path if no fix was needed)</returns>
        public static string EnsureLanguage(string epubPath, out bool languageAdded, string iso639_1 = "fr")
        {
            languageAdded = false;

            if (!File.Exists(epubPath))
                throw new FileNotFoundException("EPUB introuvable.", epubPath);

            // The GUID gives each call its own temp folder, so concurrent fixes never share files.
            var work = Path.Combine(Path.GetTempPath(), "epub_" + Guid.NewGuid());
            Directory.CreateDirectory(work);

            try
            {
                // Extract EPUB to temporary directory
                ZipFile.ExtractToDirectory(epubPath, work);

                var opf = Directory.GetFiles(work, "*.opf", SearchOption.AllDirectories).FirstOrDefault();
                // With no .opf the input path is returned and languageAdded stays false. Only the
                // first .opf found is examined.
                if (opf == null) return epubPath;

                var doc = XDocument.Load(opf);
                XNamespace dc = "http://purl.org/dc/elements/1.1/";

                // Check if language element already exists
                if (!doc.Descendants(dc + "language").Any())
                {
                    // Add language element to metadata
                    var meta = doc.Descendants().First(e => e.Name.LocalName == "metadata");
                    // First throws InvalidOperationException when the package has no metadata
                    // element.
                    meta.AddFirst(new XElement(dc + "language", iso639_1));
                    doc.Save(opf);
                    languageAdded = true;
                }

                // Rebuild EPUB file if fix was applied
                if (!languageAdded) return epubPath;

                // The output sits beside the input, for example book.epub becomes book_lang.epub.
                // The input is never overwritten, but an earlier output is replaced.
                var outPath = Path.Combine(
                    Path.GetDirectoryName(epubPath)!,
                    Path.GetFileNameWithoutExtension(epubPath) + "_lang.epub");

                if (File.Exists(outPath)) File.Delete(outPath);

                // Entries sit at the archive root, as they did in the extracted file, mimetype first.
                NcxRebuilder.Pack(work, outPath);
                return outPath;
            }
            finally
            {
                // Runs on every exit from the try, including the early returns.
                Directory.Delete(work, true);
            }
        }
    }
}
