using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace myCollections.Utils.Epub
{
    /// <summary>
    /// Utility class for rebuilding or fixing EPUB NCX (navigation control) files
    /// </summary>
    public static class NcxRebuilder
    {
        /// <summary>
        /// Ensures an EPUB file has a valid NCX file, rebuilding it if missing
        /// </summary>
        /// <param name="epubPath">Path to the EPUB file</param>
        /// <param name="ncxRebuilt">Output parameter indicating whether the NCX file was rebuilt</param>
        /// <returns>Path to the fixed EPUB file (or original path if no fix was needed)</returns>
        public static string EnsureValidNcx(string epubPath, out bool ncxRebuilt)
        {
            // When an .opf exists, toc.ncx is always regenerated, even if one already exists, and
            // ncxRebuilt becomes true. It stays false only when no .opf is found.
            ncxRebuilt = false;

            if (!File.Exists(epubPath))
                throw new FileNotFoundException("EPUB introuvable.", epubPath);

            var work = Path.Combine(Path.GetTempPath(), "epub_" + Guid.NewGuid());
            Directory.CreateDirectory(work);

            try
            {
                ZipFile.ExtractToDirectory(epubPath, work);

                var opf = Directory.GetFiles(work, "*.opf", SearchOption.AllDirectories).FirstOrDefault();
                if (opf == null) return epubPath;

                var doc = XDocument.Load(opf);
                var ns = doc.Root.GetDefaultNamespace();
                XNamespace dc = "http://purl.org/dc/elements/1.1/";

                // Extract metadata (Dublin Core elements)
                var title = doc.Descendants(dc + "title").FirstOrDefault()?.Value ?? "Untitled";
                // A missing title or creator falls back to fixed text.
                var author = doc.Descendants(dc + "creator").FirstOrDefault()?.Value ?? "Unknown";

                // Extract spine and manifest
                var manifest = doc.Descendants(ns + "manifest")
                                  .Elements(ns + "item")
                                  .ToDictionary(i => i.Attribute("id").Value, i => i.Attribute("href").Value);

                // Spine entries without a manifest item are dropped, so every navPoint refers to
                // an existing href in reading order. The ToDictionary above throws
                // ArgumentException on duplicate item ids.
                var spine = doc.Descendants(ns + "spine")
                               .Elements(ns + "itemref")
                               .Select(ir => ir.Attribute("idref").Value)
                               .Where(manifest.ContainsKey)
                               .ToList();

                var opfDir = Path.GetDirectoryName(opf);
                // Written beside the .opf, replacing any toc.ncx already there.
                var ncxPath = Path.Combine(opfDir, "toc.ncx");

                BuildMinimalNcx(ncxPath, title, author, spine.Select(id => manifest[id]).ToList());
                ncxRebuilt = true;

                // Ensure NCX is registered in manifest
                var item = doc.Descendants(ns + "item")
                              .FirstOrDefault(i => (string)i.Attribute("media-type") == "application/x-dtbncx+xml");

                // An existing NCX item, found by media type, keeps its id and spine toc but now
                // refers to the rebuilt toc.ncx. A new item is added only when none exists.
                if (item == null)
                {
                    doc.Descendants(ns + "manifest").First()
                       .Add(new XElement(ns + "item",
                            new XAttribute("id", "ncx"),
                            new XAttribute("href", Path.GetRelativePath(opfDir, ncxPath)),
                            new XAttribute("media-type", "application/x-dtbncx+xml")));

                    // The spine's toc attribute must match the id "ncx" of the item just added.
                    var spineEl = doc.Descendants(ns + "spine").First();
                    spineEl.SetAttributeValue("toc", "ncx");
                }
                else item.SetAttributeValue("href", Path.GetRelativePath(opfDir, ncxPath));

                // The OPF is saved even when the manifest did not change.
                doc.Save(opf);

                // Create fixed EPUB
                var outPath = Path.Combine(Path.GetDirectoryName(epubPath)!,
                    Path.GetFileNameWithoutExtension(epubPath) + "_fixed.epub");

                // For example book.epub becomes book_fixed.epub; an earlier output is deleted
                // first.
                if (File.Exists(outPath)) File.Delete(outPath);

                Pack(work, outPath);
                return outPath;
            }
            finally
            {
                Directory.Delete(work, true);
            }
        }

        /// <summary>
        /// Zips the extracted book in work into outPath, entries at the archive root. The mimetype
        /// entry goes first and uncompressed, as EPUB readers require.
        /// </summary>
        internal static void Pack(string work, string outPath)
        {
            using var zip = ZipFile.Open(outPath, ZipArchiveMode.Create);
            foreach (var name in Directory.GetFiles(work, "*", SearchOption.AllDirectories)
                         .Select(f => Path.GetRelativePath(work, f).Replace('\\', '/')).OrderBy(n => n != "mimetype"))
                zip.CreateEntryFromFile(Path.Combine(work, name), name,
                    name == "mimetype" ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
        }

        /// <summary>
        /// Builds a flat navMap with one navPoint per href. The label is the file name without
        /// extension, for example "Text/ch01.xhtml" becomes "ch01". dtb:uid is a new GUID on every
        /// call.
        /// </summary>
        private static void BuildMinimalNcx(string path, string title, string author, IList<string> hrefs)
        {
            XNamespace nsNcx = "http://www.daisy.org/z3986/2005/ncx/";
            // The counter advances inside the Select lambda, which runs once when the XElement
            // constructor enumerates hrefs. This gives navPoint-1 with playOrder 1, then 2, 3 and
            // so on.
            int order = 1;

            var doc = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XElement(nsNcx + "ncx",
                    new XAttribute("version", "2005-1"),
                    new XElement(nsNcx + "head", new XElement(nsNcx + "meta",
                        new XAttribute("name", "dtb:uid"), new XAttribute("content", Guid.NewGuid()))),
                    new XElement(nsNcx + "docTitle", new XElement(nsNcx + "text", title)),
                    new XElement(nsNcx + "docAuthor", new XElement(nsNcx + "text", author)),
                    new XElement(nsNcx + "navMap",
                        hrefs.Select(h => new XElement(nsNcx + "navPoint",
                            new XAttribute("id", $"navPoint-{order}"),
                            new XAttribute("playOrder", order++),
                            new XElement(nsNcx + "navLabel",
                                new XElement(nsNcx + "text", Path.GetFileNameWithoutExtension(h))),
                            new XElement(nsNcx + "content", new XAttribute("src", h))))
                    )));

            doc.Save(path);
        }
    }
}
