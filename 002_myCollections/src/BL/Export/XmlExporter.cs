/*
 * Builds one XML document from the selected items and saves it to myCollections.xml in the folder
 * given to the constructor. Add loads each item's stored entity and appends its element to one
 * shared root; Write then saves that root as it stands, so it must run after every Add. ToXml
 * turns one entity into an element named after its entity type: common fields first, then the
 * fields of its concrete class, then optional references and child lists. Some element names
 * depend on the type, such as the watched flag, the runtime and the publisher.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

using myCollections.Data;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;

namespace myCollections.BL.Export
{
    /// <summary>
    /// Writes folder\myCollections.xml: a root holding one element per item, named after its type,
    /// with the child elements the XML imports (ImportGames, XmlImportFingerprint) read back.
    /// </summary>
    public class XmlExporter : ExportOperation
    {
        private readonly string _folder;
        /// <summary>
        /// Shared by every Add and saved by Write; anything added after Write reaches the file only
        /// if Write runs again.
        /// </summary>
        private readonly XElement _root = new XElement("myCollections");

        public XmlExporter(string folder, IList selectedItems) : base(selectedItems)
        {
            _folder = folder;
        }

        protected override async Task Add(ThumbItem item)
        {
            // A null result or any object that is not a MyCollectionsData fails the pattern and is
            // skipped without error, so the file can hold fewer elements than items were selected.
            if (await GetItem(item).ConfigureAwait(false) is MyCollectionsData entity)
                _root.Add(ToXml(entity));
        }

        protected override void Write()
        {
            // FilePath is set here so it names the file just written; XDocument.Save replaces an
            // existing file of that name.
            FilePath = Path.Combine(_folder, "myCollections.xml");
            new XDocument(_root).Save(FilePath);
        }

        private static XElement ToXml(MyCollectionsData entity)
        {
            EntityType type = entity.ObjectType;
            // The element name changes but the value is always entity.Watched: a Books item writes
            // IsRead, Music writes IsHear, Series, XXX and Movie write Seen, and any other type,
            // such as Games, writes IsTested.
            string watched = type switch
            {
                EntityType.Books => "IsRead",
                EntityType.Music => "IsHear",
                EntityType.Series or EntityType.XXX or EntityType.Movie => "Seen",
                _ => "IsTested"
            };
            // Decides the element name for the publisher below: Editor for these four types,
            // Studio for every other type.
            bool hasEditor = type is EntityType.Apps or EntityType.Books or EntityType.Games or EntityType.Nds;

            // Null content gives an empty element, so a null Title writes an empty Title element.
            // A missing Media still writes Media with empty Name and Path. The runtime is written
            // as RunTime for Series, as Length for Music and as Runtime for other types.
            XElement node = new XElement(type.ToString(),
                new XElement(ExportKeys.Title.ToString(), entity.Title),
                new XElement("OriginalTitle", entity.OriginalTitle),
                new XElement(ExportKeys.BarCode.ToString(), entity.BarCode),
                new XElement(ExportKeys.Comments.ToString(), entity.Comments),
                new XElement(ExportKeys.Description.ToString(), entity.Description),
                new XElement(ExportKeys.Rating.ToString(), entity.MyRating),
                new XElement("FileName", entity.FileName),
                new XElement("FilePath", entity.FilePath),
                new XElement("AddedDate", Date(entity.AddedDate)),
                new XElement("ReleaseDate", Date(entity.ReleaseDate)),
                new XElement("IsComplete", entity.IsComplete),
                new XElement("IsDeleted", entity.IsDeleted),
                new XElement(watched, entity.Watched),
                new XElement("IsWhish", entity.IsWhish),
                new XElement("ToBeDeleted", entity.ToBeDeleted),
                new XElement("Rated", entity.Rated),
                new XElement(type == EntityType.Series ? "RunTime" : type == EntityType.Music ? "Length" : "Runtime", entity.Runtime),
                new XElement("Media", new XElement("Name", entity.Media?.Name), new XElement("Path", entity.Media?.Path)));

            // Only the first matching case runs, and classes not listed here add no extra fields.
            switch (entity)
            {
                case Apps apps:
                    node.Add(new XElement("Version", apps.Version));
                    break;
                case Books books:
                    node.Add(new XElement("ISBN", books.Isbn), new XElement("NbrPages", books.NbrPages));
                    break;
                case Gamez games:
                    node.Add(new XElement("Price", games.Price));
                    break;
                case Music music:
                    // ToHear carries music.ToWatch, and each track becomes its own Track element
                    // holding only its title.
                    node.Add(new XElement("Album", music.Album), new XElement("BitRate", music.BitRate), new XElement("ToHear", music.ToWatch),
                        music.Tracks.Select(track => new XElement("Track", new XElement("Title", track.Title))));
                    break;
                case SeriesSeason season:
                    node.Add(new XElement("Season", season.Season), new XElement("Country", season.Country),
                        new XElement("OfficialWebSite", season.OfficialWebSite), new XElement("IsInProduction", season.IsInProduction),
                        new XElement("AvailableEpisodes", season.AvailableEpisodes), new XElement("MissingEpisodes", season.MissingEpisodes),
                        new XElement("TotalEpisodes", season.TotalEpisodes));
                    break;
                case XXX xxx:
                    node.Add(new XElement("Country", xxx.Country));
                    break;
            }

            // Each reference is written only when it is set, so these elements can be absent,
            // unlike the fields above, which always appear.
            if (entity.Publisher != null)
                node.Add(new XElement(hasEditor ? ExportKeys.Editor.ToString() : "Studio", new XElement("Name", entity.Publisher.Name)));
            if (entity.Language != null)
                node.Add(new XElement("Language", new XElement("DisplayName", entity.Language.DisplayName)));
            if (entity.FileFormat != null)
                node.Add(new XElement(type == EntityType.Books ? "Format" : "FileFormat", new XElement("Name", entity.FileFormat.Name)));
            if (entity.Platform != null)
                node.Add(new XElement("Platform", new XElement("Name", entity.Platform.Name)));

            // Adding a sequence appends one element per entry, so genres, links, resources,
            // artists and metadata appear as repeated sibling elements directly under the item.
            node.Add(entity.Genres.Select(genre => new XElement("Type", new XElement("RealName", genre.RealName))));
            node.Add(entity.Links.Select(link => new XElement("Link", new XElement("Path", link.Path))));
            // Resources without a type are left out. The bytes are written as Base64, and a null
            // Value writes an empty string.
            node.Add(entity.Ressources.Where(res => res.ResourcesType != null).Select(res => new XElement("Ressource",
                new XElement("ResourcesType", res.ResourcesType.Name),
                new XElement("IsDefault", res.IsDefault),
                new XElement("Value", res.Value == null ? string.Empty : Convert.ToBase64String(res.Value)),
                new XElement("Link", res.Link))));
            node.Add(entity.Artists.Select(artist => new XElement("Artist",
                new XElement("FulleName", artist.FulleName), new XElement("FirstName", artist.FirstName),
                new XElement("LastName", artist.LastName), new XElement("Aka", artist.Aka))));
            node.Add(entity.MetaDatas.Select(meta => new XElement("MetaData", new XElement("Name", meta.Name), new XElement("Category", meta.Category))));

            return node;
        }

        /// <summary>Sortable form, which DateTime.TryParse reads back whatever the culture.</summary>
        private static string Date(DateTime? value) => value?.ToString("s", CultureInfo.InvariantCulture);
    }
}
