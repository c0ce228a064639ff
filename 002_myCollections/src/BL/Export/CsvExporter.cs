/*
 * Builds the CSV in memory. The constructor keeps the target folder, Add appends one text line per
 * item as ExportOperation walks the selection, and Write saves every line in one call, replacing
 * any earlier myCollections.csv in that folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using myCollections.Data;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;

namespace myCollections.BL.Export
{
    /// <summary>
    /// Writes folder\myCollections.csv, ';' separated: a "Family" header line, then one line per
    /// item in the layout ImportGames reads for its "Game" lines (the public rating included, so
    /// the platform and runtime columns stay apart).
    /// </summary>
    public class CsvExporter : ExportOperation
    {
        private readonly string _folder;
        /// <summary>
        /// The header names 19 columns, and each line Add builds has 19 values in the same order.
        /// </summary>
        private readonly List<string> _lines =
        [
            "Family;Title;Publisher;ReleaseDate;MyRating;PublicRating;Description;Genres;AddedDate;Media;FilePath;FileName;Artists;Platform;Runtime;Comments;MetaData;Links;BarCode"
        ];

        public CsvExporter(string folder, IList selectedItems) : base(selectedItems)
        {
            _folder = folder;
        }

        protected override async Task Add(ThumbItem item)
        {
            // An item whose service gives back no MyCollectionsData gets no line, though the base
            // class still counts it as done.
            if (await GetItem(item).ConfigureAwait(false) is not MyCollectionsData entity)
                return;

            // Games are written under the family "Game" and other types under their enum name.
            // Dates use yyyy-MM-dd, and list values are joined with ',' inside their column. Clean
            // then turns nulls into empty text and each ';' into ',', so a comment "good; rare"
            // becomes "good, rare" and cannot open a new column.
            _lines.Add(string.Join(";", new[]
            {
                entity.ObjectType == EntityType.Games ? "Game" : entity.ObjectType.ToString(),
                entity.Title,
                entity.Publisher?.Name,
                entity.ReleaseDate?.ToString("yyyy-MM-dd"),
                entity.MyRating?.ToString(),
                entity.PublicRating?.ToString(),
                entity.Description,
                string.Join(",", entity.Genres.Select(genre => genre.RealName)),
                entity.AddedDate?.ToString("yyyy-MM-dd"),
                entity.Media?.Name,
                entity.FilePath,
                entity.FileName,
                string.Join(",", entity.Artists.Select(artist => artist.FulleName)),
                entity.Platform?.Name,
                entity.Runtime?.ToString(),
                entity.Comments,
                string.Join(",", entity.MetaDatas.Select(meta => meta.Name)),
                string.Join(",", entity.Links.Select(link => link.Path)),
                entity.BarCode
            }.Select(Clean)));
        }

        protected override void Write()
        {
            FilePath = Path.Combine(_folder, "myCollections.csv");
            File.WriteAllLines(FilePath, _lines, Encoding.UTF8);
        }

        /// <summary>Keeps a value on its line and in its column.</summary>
        private static string Clean(string value) =>
            (value ?? string.Empty).Replace(';', ',').Replace("\r", " ").Replace("\n", " ");
    }
}
