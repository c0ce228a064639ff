/*
 * Runs PdfExporter and HtmlExporter on lists of ThumbItem and checks what they write: the page
 * count of the PDF, and one table row per item with escaped text in the HTML. Thumb and RunAsync
 * are shared with ImportTests through a static import.
 */
using myCollections.BL.Export;
using myCollections.BL.Export.HTML;
using myCollections.Controls;
using myCollections.Data;
using myCollections.Utils.Enums;
using PdfSharp.Fonts;
using PdfSharp.Pdf.IO;

namespace myCollections.Tests.Imports;

/// <summary>The grid's exporters, run as the ProgressBar window runs them: Start, then Complete.</summary>
public class ExportTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("myCollectionsExport").FullName;

    /// <summary>
    /// Fills the many positional constructor arguments with fixed values around the given name, id
    /// and type, and with null or false elsewhere.
    /// </summary>
    internal static ThumbItem Thumb(string name, string? id = null, EntityType type = EntityType.Games) =>
        new(name, id, DateTime.Today, null, null, false, type, 4, null, "About " + name, false, "Shelf", false, false, false, "Action",
            null, null, false, null, null, null, null, null, null, null, null, null);

    /// <summary>Starts the operation and waits for its Complete event.</summary>
    internal static async Task RunAsync(IProgressOperation operation)
    {
        var done = new TaskCompletionSource();
        // TrySetResult lets a repeated Complete event pass without throwing.
        operation.Complete += (_, _) => done.TrySetResult();
        operation.Start();
        // A run that never completes fails after 60 seconds instead of hanging the test.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    [Fact]
    public async Task Pdf_export_lists_every_item_on_as_many_pages_as_needed()
    {
        // The program runs on Windows fonts; here a system font stands in for them.
        GlobalFontSettings.FontResolver ??= new SystemFontResolver();
        // With 60 items, the list must run onto exactly a second page.
        using var export = new PdfExporter(_folder, Enumerable.Range(1, 60).Select(i => Thumb("Game " + i)).ToList());
        await RunAsync(export);

        // An empty Message means the export reported no error; if it did report one, the message
        // is shown as the failure text.
        Assert.True(string.IsNullOrEmpty(export.Message), export.Message);
        using var pdf = PdfReader.Open(Path.Combine(_folder, "myCollections.pdf"), PdfDocumentOpenMode.Import);
        Assert.Equal(2, pdf.PageCount);
    }

    [Fact]
    public async Task Html_export_writes_a_row_per_item()
    {
        using var export = new HtmlExporter(new List<ThumbItem> { Thumb("Halo"), Thumb("Doom & Quake") }, HtmlModel.myCollections);
        await RunAsync(export);

        var html = File.ReadAllText(export.FilePath);
        // Splitting on <tr> gives one more piece than there are rows, so 4 pieces mean 3 rows.
        Assert.Equal(3, html.Split("<tr>").Length - 1); // header + 2 items
        // The ampersand in the title must be escaped inside its cell.
        Assert.Contains("<td>Doom &amp; Quake</td>", html);
        File.Delete(export.FilePath);
    }

    private sealed class SystemFontResolver : IFontResolver
    {
        /// <summary>
        /// Every family, bold or italic or not, resolves to one face named Sans, and GetFont loads
        /// the first DejaVuSans.ttf found under /usr/share/fonts.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new("Sans");

        public byte[] GetFont(string faceName) =>
            File.ReadAllBytes(Directory.GetFiles("/usr/share/fonts", "DejaVuSans.ttf", SearchOption.AllDirectories).First());
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
