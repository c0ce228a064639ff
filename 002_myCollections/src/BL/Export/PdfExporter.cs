/*
 * Draws the rows straight into a PDFsharp document. Add starts a page when there is none or the
 * current one is full, then writes four fixed columns at x = 40, 280, 420 and 500 points. Write
 * finishes the last page and saves the file. The document, the current page's graphics and the y
 * position are shared state that only NewPage resets.
 */
using System.Collections;
using System.IO;
using System.Threading.Tasks;

using myCollections.Data;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace myCollections.BL.Export
{
    /// <summary>
    /// Writes folder\myCollections.pdf: a list of the selected grid rows (title, type, media,
    /// added date), a line per item, on as many A4 pages as they need.
    /// </summary>
    public class PdfExporter : ExportOperation
    {
        private const double Margin = 40;
        private const double LineHeight = 16;

        private readonly string _folder;
        private readonly PdfDocument _document = new PdfDocument();
        private XFont _font;
        private XGraphics _graphics;
        private double _y;

        /// <summary>PDFsharp takes the system's fonts on Windows only when told to.</summary>
        static PdfExporter()
        {
            PdfSharp.Fonts.GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        }

        public PdfExporter(string folder, IList selectedItems) : base(selectedItems)
        {
            _folder = folder;
            _document.Info.Title = "myCollections";
        }

        protected override Task Add(ThumbItem item)
        {
            // On an A4 page of 842 points, lines fall at y = 40, 56, ... 792; the next would be at
            // 808, which is past 802, so a page holds 48 lines.
            if (_graphics == null || _y > _graphics.PageSize.Height - Margin)
                NewPage();

            _graphics.DrawString(item.Name ?? string.Empty, _font, XBrushes.Black, Margin, _y);
            _graphics.DrawString(item.Type ?? string.Empty, _font, XBrushes.Black, 280, _y);
            _graphics.DrawString(item.Media ?? string.Empty, _font, XBrushes.Black, 420, _y);
            _graphics.DrawString(item.Added?.ToShortDateString() ?? string.Empty, _font, XBrushes.Black, 500, _y);
            _y += LineHeight;
            return Task.CompletedTask;
        }

        protected override void Write()
        {
            // A selection with no items still gets one empty page before saving.
            if (_graphics == null)
                NewPage();
            _graphics.Dispose();

            FilePath = Path.Combine(_folder, "myCollections.pdf");
            _document.Save(FilePath);
        }

        private void NewPage()
        {
            _graphics?.Dispose();
            // The font is made once and reused on every page.
            _font ??= new XFont("Arial", 9);
            PdfPage page = _document.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            _graphics = XGraphics.FromPdfPage(page);
            _y = Margin;
        }
    }
}
