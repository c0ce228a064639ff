/*
 * Builds the page body in a StringBuilder. The constructor opens the table for the myCollections
 * model, and Add appends a card or a row per item as ExportOperation walks the selection. Write
 * closes the table, wraps the body in a page with inline styles and saves it. Only the ThumbItem
 * values already in the grid are used, so nothing is read from the database.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

using myCollections.Data;
using myCollections.Utils;
using myCollections.Utils.Enums;

namespace myCollections.BL.Export.HTML
{
    /// <summary>
    /// Writes the selected grid rows as one HTML page in the temp folder and opens it in the
    /// browser. myCollections is a table, a row per item; Multiverse is a card per item with its
    /// cover.
    /// </summary>
    public class HtmlExporter : ExportOperation
    {
        private readonly HtmlModel _model;
        private readonly StringBuilder _body = new StringBuilder();

        public HtmlExporter(IList selectedItems, HtmlModel model) : base(selectedItems)
        {
            _model = model;
            if (model == HtmlModel.myCollections)
                _body.Append("<table><tr><th>Title</th><th>Type</th><th>Artist</th><th>Media</th><th>Added</th><th>Released</th><th>My rating</th><th>Public rating</th></tr>\n");
        }

        protected override Task Add(ThumbItem item)
        {
            if (_model == HtmlModel.Multiverse)
            {
                _body.Append("<div class=\"item\">");
                // The cover bytes are embedded as a base64 data URI, so the page needs no image
                // files beside it. An item with no cover bytes gets a card without an image.
                if (item.Cover is { Length: > 0 })
                    _body.Append("<img src=\"data:image/jpeg;base64,").Append(Convert.ToBase64String(item.Cover)).Append("\"/>");
                // Every text value goes through Encode, so a title such as "Tom & Jerry" is
                // written as "Tom &amp; Jerry", and markup in a description is shown, not run.
                _body.Append("<h2>").Append(Encode(item.Name)).Append("</h2><p>").Append(Encode(item.Type)).Append("</p><p>")
                     .Append(Encode(item.Description)).Append("</p></div>\n");
            }
            else
                _body.Append("<tr><td>").Append(Encode(item.Name)).Append("</td><td>").Append(Encode(item.Type))
                     .Append("</td><td>").Append(Encode(item.Artist)).Append("</td><td>").Append(Encode(item.Media))
                     .Append("</td><td>").Append(item.Added?.ToShortDateString()).Append("</td><td>").Append(item.ReleaseDate?.ToShortDateString())
                     .Append("</td><td>").Append(item.MyRating).Append("</td><td>").Append(item.PublicRating).Append("</td></tr>\n");
            return Task.CompletedTask;
        }

        protected override void Write()
        {
            if (_model == HtmlModel.myCollections)
                _body.Append("</table>");

            // The name depends only on the model, for example myCollections_Multiverse.html, so
            // each export of a model replaces the last one.
            FilePath = Path.Combine(Path.GetTempPath(), "myCollections_" + _model + ".html");
            File.WriteAllText(FilePath,
                "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"/><title>myCollections</title><style>" +
                "body{font-family:sans-serif}td,th{border-bottom:1px solid #ccc;padding:4px}" +
                ".item{display:inline-block;vertical-align:top;width:220px;margin:8px}.item img{width:200px}" +
                "</style></head><body>\n" + _body + "\n</body></html>", Encoding.UTF8);
            Util.TryOpenUrl(FilePath, true);
        }

        private static string Encode(string value) => WebUtility.HtmlEncode(value ?? string.Empty);
    }
}
