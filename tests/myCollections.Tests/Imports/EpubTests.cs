/*
 * Exercises EpubLanguageFixer and NcxRebuilder on a small book that WriteBook builds in a temp
 * folder. The book has a mimetype entry, an OPF 2.0 package with a title and a creator, and two
 * chapters listed in the manifest in reverse of their spine order; a language and an NCX manifest
 * item are optional. Each test runs a fixer on the book, then opens the returned zip and reads OPF
 * or NCX entries back through Read. It checks the language, the titles, the spine order, the
 * mimetype placement and the manifest links. Dispose deletes the folder together with every book
 * written in it.
 */
using System.IO.Compression;
using System.Xml.Linq;
using myCollections.Utils.Epub;

namespace myCollections.Tests.Imports;

/// <summary>The EPUB fixers on a small book written here: an OPF and its chapters, no NCX.</summary>
public class EpubTests : IDisposable
{
    private static readonly XNamespace Opf = "http://www.idpf.org/2007/opf";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    private readonly string _folder = Directory.CreateTempSubdirectory("myCollectionsEpub").FullName;

    private string WriteBook(bool withLanguage, string? ncxHref = null)
    {
        var path = Path.Combine(_folder, "book.epub");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Add(string name, string text)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(text);
        }

        // The mimetype entry is written first, and the fixed books are later checked for the same
        // first place.
        Add("mimetype", "application/epub+zip");
        var metadata = new XElement(Opf + "metadata", new XAttribute(XNamespace.Xmlns + "dc", Dc),
            new XElement(Dc + "title", "Dune"), new XElement(Dc + "creator", "Frank Herbert"));
        // Leaving out the language gives EpubLanguageFixer something to add.
        if (withLanguage) metadata.Add(new XElement(Dc + "language", "en"));
        // The manifest lists two.xhtml before one.xhtml while the spine orders c1 then c2, so a
        // table of contents that follows the spine can be told apart from one that follows the
        // manifest.
        var opf = new XDocument(new XElement(Opf + "package", new XAttribute("version", "2.0"), metadata,
            new XElement(Opf + "manifest",
                new XElement(Opf + "item", new XAttribute("id", "c2"), new XAttribute("href", "Text/two.xhtml"), new XAttribute("media-type", "application/xhtml+xml")),
                new XElement(Opf + "item", new XAttribute("id", "c1"), new XAttribute("href", "Text/one.xhtml"), new XAttribute("media-type", "application/xhtml+xml"))),
            new XElement(Opf + "spine", new XElement(Opf + "itemref", new XAttribute("idref", "c1")), new XElement(Opf + "itemref", new XAttribute("idref", "c2")))));
        // The extra item has id old and the NCX media type, but no file for it is written into the
        // zip.
        if (ncxHref != null)
            opf.Root!.Element(Opf + "manifest")!.Add(new XElement(Opf + "item", new XAttribute("id", "old"), new XAttribute("href", ncxHref), new XAttribute("media-type", "application/x-dtbncx+xml")));
        // The OPF sits in OEBPS, so the chapter hrefs and toc.ncx are relative to that folder.
        Add("OEBPS/content.opf", opf.ToString());
        Add("OEBPS/Text/one.xhtml", "<html/>");
        Add("OEBPS/Text/two.xhtml", "<html/>");
        return path;
    }

    private static XDocument Read(string epub, string entry)
    {
        using var zip = ZipFile.OpenRead(epub);
        using var stream = zip.GetEntry(entry)!.Open();
        return XDocument.Load(stream);
    }

    [Fact]
    public void EpubLanguageFixer_adds_the_missing_language()
    {
        // fr is passed as the language to insert, and the fixed copy is written under the original
        // name with a _lang suffix.
        var fixedPath = EpubLanguageFixer.EnsureLanguage(WriteBook(false), out var added, "fr");

        Assert.True(added);
        Assert.Equal("book_lang.epub", Path.GetFileName(fixedPath));
        Assert.Equal("fr", Read(fixedPath, "OEBPS/content.opf").Descendants(Dc + "language").Single().Value);
    }

    [Fact]
    public void NcxRebuilder_writes_the_title_author_and_spine_order()
    {
        var fixedPath = NcxRebuilder.EnsureValidNcx(WriteBook(true), out var rebuilt);

        Assert.True(rebuilt);
        XNamespace ncx = "http://www.daisy.org/z3986/2005/ncx/";
        var toc = Read(fixedPath, "OEBPS/toc.ncx");
        Assert.Equal("Dune", toc.Descendants(ncx + "docTitle").Single().Value);
        Assert.Equal("Frank Herbert", toc.Descendants(ncx + "docAuthor").Single().Value);
        // The NCX content sources follow the spine, one then two, rather than the manifest order.
        Assert.Equal(["Text/one.xhtml", "Text/two.xhtml"], toc.Descendants(ncx + "content").Select(c => (string)c.Attribute("src")!));
        var opf = Read(fixedPath, "OEBPS/content.opf");
        // The spine's toc attribute must name the id ncx, and the manifest must list toc.ncx.
        Assert.Equal("ncx", (string?)opf.Descendants(Opf + "spine").Single().Attribute("toc"));
        Assert.Contains(opf.Descendants(Opf + "item"), i => (string?)i.Attribute("href") == "toc.ncx");
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Fixed_book_starts_with_its_mimetype_uncompressed(bool ncx)
    {
        // true runs the NCX rebuild on a book that has a language; false runs the language fix on
        // a book without one.
        var fixedPath = ncx ? NcxRebuilder.EnsureValidNcx(WriteBook(true), out _) : EpubLanguageFixer.EnsureLanguage(WriteBook(false), out _);

        using var zip = ZipFile.OpenRead(fixedPath);
        Assert.Equal("mimetype", zip.Entries[0].FullName);
        // Equal stored and compressed lengths are taken as the sign that the mimetype entry was
        // written uncompressed.
        Assert.Equal(zip.Entries[0].Length, zip.Entries[0].CompressedLength);
    }

    [Fact]
    public void NcxRebuilder_points_an_existing_ncx_item_at_the_rebuilt_toc()
    {
        // The book already declares an NCX item at nav/old.ncx; that item keeps its id, and its
        // href is redirected to toc.ncx.
        var fixedPath = NcxRebuilder.EnsureValidNcx(WriteBook(true, "nav/old.ncx"), out _);

        var item = Read(fixedPath, "OEBPS/content.opf").Descendants(Opf + "item").Single(i => (string?)i.Attribute("id") == "old");
        Assert.Equal("toc.ncx", (string?)item.Attribute("href"));
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
