/*
 * Computes a hash string for one collection item, either from an imported XML element or from a
 * stored entity, so that the two forms of the same item can be compared. FromXml and FromEntity
 * each seed a CanonicalFingerprint with the entity type's name. Each then adds the per-type scalar
 * fields, then media, publisher, language, format, artists, links, genres, resources and other
 * relations, and returns the hash. The XML and entity helpers come in pairs that add the same keys
 * in the same order and map missing values to defaults. Nested items such as artists, resources
 * and audio tracks are hashed on their own first, and only their hash strings go into the parent's
 * collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Xml.Linq;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;

namespace myCollections.BL.Imports
{
    internal static class XmlImportFingerprint
    {
        /// <summary>
        /// Builds the hash for an XML node. The title comes from the normalizedTitle argument
        /// rather than from the node, so the caller decides how the title is normalized before it
        /// is compared with a stored Title.
        /// </summary>
        public static string FromXml(EntityType entityType, XElement node, string normalizedTitle)
        {
            // The type name is given to the fingerprint here, exactly as in FromEntity, so both
            // sides start from the same label.
            CanonicalFingerprint fingerprint = new CanonicalFingerprint(entityType.ToString());

            // An entity type with no case here adds no scalar fields, and only the relation keys
            // from AddXmlRelations go into the hash.
            switch (entityType)
            {
                case EntityType.Apps:
                    AddApps(fingerprint, node, normalizedTitle);
                    break;
                case EntityType.Books:
                    AddBooks(fingerprint, node, normalizedTitle);
                    break;
                case EntityType.Games:
                    AddGames(fingerprint, node, normalizedTitle);
                    break;
                case EntityType.Movie:
                    AddMovie(fingerprint, node, normalizedTitle);
                    break;
                case EntityType.Music:
                    AddMusic(fingerprint, node, normalizedTitle);
                    break;
                case EntityType.Nds:
                    AddNds(fingerprint, node, normalizedTitle);
                    break;
                case EntityType.Series:
                    AddSeries(fingerprint, node, normalizedTitle);
                    break;
                case EntityType.XXX:
                    AddXxx(fingerprint, node, normalizedTitle);
                    break;
            }

            // Relations are added after the scalar fields, in the same position as
            // AddEntityRelations in FromEntity.
            AddXmlRelations(fingerprint, entityType, node);
            return fingerprint.GetHash();
        }

        /// <summary>
        /// Builds the hash for a stored entity from the same keys that FromXml reads from XML. A
        /// hash from each side can then be compared for one item.
        /// </summary>
        public static string FromEntity(EntityType entityType, IMyCollectionsData entity)
        {
            CanonicalFingerprint fingerprint = new CanonicalFingerprint(entityType.ToString());
            // If the entity is not a MyCollectionsData, this is null. AddEntityRelations then sees
            // null and adds only empty or default values.
            MyCollectionsData commonEntity = entity as MyCollectionsData;

            // Each case casts with as, so an entity of the wrong class arrives as null. The
            // per-type helper then adds null, false or 0 for its keys instead of throwing.
            switch (entityType)
            {
                case EntityType.Apps:
                    AddApps(fingerprint, entity as Apps);
                    break;
                case EntityType.Books:
                    AddBooks(fingerprint, entity as Books);
                    break;
                case EntityType.Games:
                    AddGames(fingerprint, entity as Gamez);
                    break;
                case EntityType.Movie:
                    AddMovie(fingerprint, entity as Movie);
                    break;
                case EntityType.Music:
                    AddMusic(fingerprint, entity as Music);
                    break;
                case EntityType.Nds:
                    AddNds(fingerprint, entity as Nds);
                    break;
                case EntityType.Series:
                    AddSeries(fingerprint, entity as SeriesSeason);
                    break;
                case EntityType.XXX:
                    AddXxx(fingerprint, entity as XXX);
                    break;
            }

            AddEntityRelations(fingerprint, entityType, commonEntity);
            return fingerprint.GetHash();
        }

        private static void AddApps(CanonicalFingerprint fingerprint, XElement node, string title)
        {
            // Apps take their watched flag from the IsTested element and include both Description
            // and FileName.
            AddCommonXml(fingerprint, node, title, "IsTested", true, true);
            fingerprint.Add("Version", Value(node, "Version"));
        }

        private static void AddApps(CanonicalFingerprint fingerprint, Apps entity)
        {
            AddCommonEntity(fingerprint, entity, true, true);
            fingerprint.Add("Version", entity?.Version);
        }

        private static void AddBooks(CanonicalFingerprint fingerprint, XElement node, string title)
        {
            // Books take their watched flag from the IsRead element.
            AddCommonXml(fingerprint, node, title, "IsRead", true, true);
            fingerprint.Add("ISBN", Value(node, "ISBN"));
            // A missing or non-numeric page count becomes 0 rather than null, matching the ?? 0 on
            // the entity side. An absent NbrPages and "0" therefore hash alike.
            fingerprint.AddInt("NbrPages", ParseInt(Value(node, "NbrPages")) ?? 0);
            fingerprint.AddNullableInt("Rated", ParseInt(Value(node, "Rated")));
        }

        private static void AddBooks(CanonicalFingerprint fingerprint, Books entity)
        {
            AddCommonEntity(fingerprint, entity, true, true);
            fingerprint.Add("ISBN", entity?.Isbn);
            // The 0 default mirrors the XML side, where a failed parse also yields 0.
            fingerprint.AddInt("NbrPages", entity?.NbrPages ?? 0);
            fingerprint.AddNullableInt("Rated", entity?.Rated);
        }

        private static void AddGames(CanonicalFingerprint fingerprint, XElement node, string title)
        {
            AddCommonXml(fingerprint, node, title, "IsTested", true, true);
            // Price and Rated stay nullable. An empty or unparsable element adds null, the same as
            // a null property on the entity.
            fingerprint.AddNullableInt("Price", ParseInt(Value(node, "Price")));
            fingerprint.AddNullableInt("Rated", ParseInt(Value(node, "Rated")));
        }

        private static void AddGames(CanonicalFingerprint fingerprint, Gamez entity)
        {
            AddCommonEntity(fingerprint, entity, true, true);
            fingerprint.AddNullableInt("Price", entity?.Price);
            fingerprint.AddNullableInt("Rated", entity?.Rated);
        }

        private static void AddMovie(CanonicalFingerprint fingerprint, XElement node, string title)
        {
            // Movie does not use AddCommonXml. It adds only these six keys, and OriginalTitle is
            // the only one not in the common list.
            fingerprint.Add("Title", title);
            fingerprint.AddDate("AddedDate", ParseDate(Value(node, "AddedDate")));
            fingerprint.Add("FileName", Value(node, "FileName"));
            fingerprint.Add("FilePath", Value(node, "FilePath"));
            fingerprint.AddDate("ReleaseDate", ParseDate(Value(node, "ReleaseDate")));
            fingerprint.Add("OriginalTitle", Value(node, "OriginalTitle"));
        }

        private static void AddMovie(CanonicalFingerprint fingerprint, Movie entity)
        {
            fingerprint.Add("Title", entity?.Title);
            fingerprint.AddDate("AddedDate", entity?.AddedDate);
            fingerprint.Add("FileName", entity?.FileName);
            fingerprint.Add("FilePath", entity?.FilePath);
            fingerprint.AddDate("ReleaseDate", entity?.ReleaseDate);
            fingerprint.Add("OriginalTitle", entity?.OriginalTitle);
        }

        private static void AddMusic(CanonicalFingerprint fingerprint, XElement node, string title)
        {
            // Music reads its watched flag from IsHear and leaves out Description, so Description
            // never takes part in a Music hash.
            AddCommonXml(fingerprint, node, title, "IsHear", false, true);
            fingerprint.Add("Album", Value(node, "Album"));
            fingerprint.AddNullableInt("BitRate", ParseInt(Value(node, "BitRate")));
            // The XML Length element is paired with the entity's Runtime property under the shared
            // key Length.
            fingerprint.AddNullableInt("Length", ParseInt(Value(node, "Length")));
            fingerprint.AddBool("ToHear", ParseBool(Value(node, "ToHear")));
        }

        private static void AddMusic(CanonicalFingerprint fingerprint, Music entity)
        {
            // Description is left out here too (false), keeping the key list in step with the XML
            // side.
            AddCommonEntity(fingerprint, entity, false, true);
            fingerprint.Add("Album", entity?.Album);
            fingerprint.AddNullableInt("BitRate", entity?.BitRate);
            fingerprint.AddNullableInt("Length", entity?.Runtime);
            fingerprint.AddBool("ToHear", entity != null && entity.ToWatch);
        }

        private static void AddNds(CanonicalFingerprint fingerprint, XElement node, string title)
        {
            AddCommonXml(fingerprint, node, title, "IsTested", true, true);
            fingerprint.AddNullableInt("Rated", ParseInt(Value(node, "Rated")));
        }

        private static void AddNds(CanonicalFingerprint fingerprint, Nds entity)
        {
            AddCommonEntity(fingerprint, entity, true, true);
            fingerprint.AddNullableInt("Rated", entity?.Rated);
        }

        private static void AddSeries(CanonicalFingerprint fingerprint, XElement node, string title)
        {
            // Series read their watched flag from Seen and leave out FileName, which the entity
            // side also skips.
            AddCommonXml(fingerprint, node, title, "Seen", true, false);
            fingerprint.Add("Country", Value(node, "Country"));
            fingerprint.Add("OfficialWebSite", Value(node, "OfficialWebSite"));
            fingerprint.AddBool("IsInProduction", ParseBool(Value(node, "IsInProduction")));
            fingerprint.AddNullableInt("AvailableEpisodes", ParseInt(Value(node, "AvailableEpisodes")));
            fingerprint.AddNullableInt("MissingEpisodes", ParseInt(Value(node, "MissingEpisodes")));
            fingerprint.AddNullableInt("Season", ParseInt(Value(node, "Season")));
            fingerprint.AddNullableInt("Rated", ParseInt(Value(node, "Rated")));
            // The XML element RunTime is paired with the entity property Runtime under the key
            // RunTime.
            fingerprint.AddNullableInt("RunTime", ParseInt(Value(node, "RunTime")));
            fingerprint.AddNullableInt("TotalEpisodes", ParseInt(Value(node, "TotalEpisodes")));
        }

        private static void AddSeries(CanonicalFingerprint fingerprint, SeriesSeason entity)
        {
            // FileName is excluded (false) to match AddSeries for XML.
            AddCommonEntity(fingerprint, entity, true, false);
            fingerprint.Add("Country", entity?.Country);
            fingerprint.Add("OfficialWebSite", entity?.OfficialWebSite);
            fingerprint.AddBool("IsInProduction", entity != null && entity.IsInProduction);
            fingerprint.AddNullableInt("AvailableEpisodes", entity?.AvailableEpisodes);
            fingerprint.AddNullableInt("MissingEpisodes", entity?.MissingEpisodes);
            fingerprint.AddNullableInt("Season", entity?.Season);
            fingerprint.AddNullableInt("Rated", entity?.Rated);
            fingerprint.AddNullableInt("RunTime", entity?.Runtime);
            fingerprint.AddNullableInt("TotalEpisodes", entity?.TotalEpisodes);
        }

        private static void AddXxx(CanonicalFingerprint fingerprint, XElement node, string title)
        {
            // XXX items use the Seen element for the watched flag and keep both Description and
            // FileName.
            AddCommonXml(fingerprint, node, title, "Seen", true, true);
            fingerprint.Add("Country", Value(node, "Country"));
            fingerprint.AddNullableInt("Runtime", ParseInt(Value(node, "Runtime")));
        }

        private static void AddXxx(CanonicalFingerprint fingerprint, XXX entity)
        {
            AddCommonEntity(fingerprint, entity, true, true);
            fingerprint.Add("Country", entity?.Country);
            fingerprint.AddNullableInt("Runtime", entity?.Runtime);
        }

        /// <summary>
        /// Adds the keys shared by most types from direct child elements of the node. Missing
        /// elements become empty strings, false, or null numbers and dates, through Value and the
        /// Parse helpers. The two flags drop Description or FileName for types whose entity side
        /// also drops them.
        /// </summary>
        private static void AddCommonXml(CanonicalFingerprint fingerprint, XElement node, string title, string watchedElement, bool includeDescription, bool includeFileName)
        {
            fingerprint.Add("Title", title);
            fingerprint.AddDate("AddedDate", ParseDate(Value(node, "AddedDate")));
            fingerprint.Add("BarCode", Value(node, "BarCode"));
            fingerprint.Add("Comments", Value(node, "Comments"));
            if (includeDescription)
                fingerprint.Add("Description", Value(node, "Description"));
            if (includeFileName)
                fingerprint.Add("FileName", Value(node, "FileName"));
            fingerprint.Add("FilePath", Value(node, "FilePath"));
            fingerprint.AddBool("IsComplete", ParseBool(Value(node, "IsComplete")));
            fingerprint.AddBool("IsDeleted", ParseBool(Value(node, "IsDeleted")));
            // Whatever element name the type uses for its watched flag (IsTested, IsRead, IsHear
            // or Seen), it is stored under the single key Watched. This lines up with the entity's
            // Watched property.
            fingerprint.AddBool("Watched", ParseBool(Value(node, watchedElement)));
            fingerprint.AddBool("IsWhish", ParseBool(Value(node, "IsWhish")));
            fingerprint.AddNullableInt("Rating", ParseInt(Value(node, "Rating")));
            fingerprint.AddDate("ReleaseDate", ParseDate(Value(node, "ReleaseDate")));
            fingerprint.AddBool("ToBeDeleted", ParseBool(Value(node, "ToBeDeleted")));
        }

        /// <summary>
        /// The entity counterpart of AddCommonXml. It adds the same keys in the same order and
        /// honours the same two flags.
        /// </summary>
        private static void AddCommonEntity(CanonicalFingerprint fingerprint, MyCollectionsData entity, bool includeDescription, bool includeFileName)
        {
            fingerprint.Add("Title", entity?.Title);
            fingerprint.AddDate("AddedDate", entity?.AddedDate);
            fingerprint.Add("BarCode", entity?.BarCode);
            fingerprint.Add("Comments", entity?.Comments);
            if (includeDescription)
                fingerprint.Add("Description", entity?.Description);
            if (includeFileName)
                fingerprint.Add("FileName", entity?.FileName);
            fingerprint.Add("FilePath", entity?.FilePath);
            // With a null entity, every flag adds false, the same as ParseBool gives for a missing
            // XML element.
            fingerprint.AddBool("IsComplete", entity != null && entity.IsComplete);
            fingerprint.AddBool("IsDeleted", entity != null && entity.IsDeleted);
            fingerprint.AddBool("Watched", entity != null && entity.Watched);
            fingerprint.AddBool("IsWhish", entity != null && entity.IsWhish);
            // The stored MyRating property feeds the Rating key that the XML side fills from the
            // Rating element.
            fingerprint.AddNullableInt("Rating", entity?.MyRating);
            fingerprint.AddDate("ReleaseDate", entity?.ReleaseDate);
            fingerprint.AddBool("ToBeDeleted", entity != null && entity.ToBeDeleted);
        }

        /// <summary>
        /// Adds relation keys from nested XML. Single-valued relations come through ChildValue,
        /// which takes the first matching descendant. Multi-valued relations are turned into
        /// collections of hash strings or cleaned strings.
        /// </summary>
        private static void AddXmlRelations(CanonicalFingerprint fingerprint, EntityType entityType, XElement node)
        {
            // Media and its path are added for every type, before the Movie early return.
            fingerprint.Add("Media", ChildValue(node, "Media", "Name"));
            fingerprint.Add("Media.Path", ChildValue(node, "Media", "Path"));

            // For Movie, no keys beyond Media and Media.Path are added. AddEntityRelations returns
            // at the same point.
            if (entityType == EntityType.Movie)
                return;

            // The Publisher key is read from Editor for Apps, Books, Games and Nds, and from
            // Studio for Music, Series and XXX. The entity side reads both from its single
            // Publisher property.
            if (entityType == EntityType.Apps || entityType == EntityType.Books || entityType == EntityType.Games || entityType == EntityType.Nds)
                fingerprint.Add("Publisher", ChildValue(node, "Editor", "Name"));
            else if (entityType == EntityType.Movie || entityType == EntityType.Music || entityType == EntityType.Series || entityType == EntityType.XXX)
                fingerprint.Add("Publisher", ChildValue(node, "Studio", "Name"));

            if (entityType == EntityType.Books || entityType == EntityType.Games || entityType == EntityType.Nds || entityType == EntityType.XXX)
                fingerprint.Add("Language", ChildValue(node, "Language", "DisplayName"));

            // Books read their format from a Format element, while Music and XXX read a FileFormat
            // element. Both land under the key FileFormat.
            if (entityType == EntityType.Books)
                fingerprint.Add("FileFormat", ChildValue(node, "Format", "Name"));
            else if (entityType == EntityType.Movie || entityType == EntityType.Music || entityType == EntityType.XXX)
                fingerprint.Add("FileFormat", ChildValue(node, "FileFormat", "Name"));

            if (entityType == EntityType.Games)
                fingerprint.Add("Platform", ChildValue(node, "Platform", "Name"));

            if (entityType == EntityType.Movie)
                fingerprint.Add("AspectRatio", ChildValue(node, "AspectRatio", "Name"));

            // Each Artist element, found at any depth, is hashed on its own by ArtistHash, and the
            // collection holds those hashes.
            if (entityType == EntityType.Books || entityType == EntityType.Movie || entityType == EntityType.Music || entityType == EntityType.Series || entityType == EntityType.XXX)
                fingerprint.AddCollection("Artists", node.Descendants("Artist").Select(item => ArtistHash(item)));

            // Link paths are trimmed, blank ones are dropped, and duplicates are removed by
            // ordinal comparison. For example, " a ", "a" and "" yield the single value "a".
            fingerprint.AddCollection("Links", node.Descendants("Link").Select(item => Value(item, "Path")).Select(item => item.Trim()).Where(NotBlank).Distinct(StringComparer.Ordinal));
            // Genre names come from Type elements' RealName. Blanks are dropped and duplicates
            // removed, but the names are not trimmed, unlike link paths.
            fingerprint.AddCollection("Genres", node.Descendants("Type").Select(item => Value(item, "RealName")).Where(NotBlank).Distinct(StringComparer.Ordinal));
            // GetXmlResources is a lazy iterator, so resources are decoded and hashed only when
            // AddCollection enumerates them.
            fingerprint.AddCollection("Ressources", GetXmlResources(entityType, node));

            if (entityType == EntityType.Music)
                fingerprint.AddCollection("Tracks", node.Descendants("Track").Select(item => ItemHash("Title", Value(item, "Title"))));

            if (entityType == EntityType.Movie)
            {
                fingerprint.AddCollection("Audios", node.Descendants("Audio").Select(item => AudioHash(item)));
                fingerprint.AddCollection("SubTitles", node.Descendants("SubTitle").Select(item => LanguageHash(item)));
                fingerprint.AddCollection("MetaDatas", node.Descendants("MetaData").Select(item => MetaDataHash(item)));
            }
        }

        /// <summary>
        /// Mirrors AddXmlRelations key for key, in the same order. Null collections are replaced by
        /// empty ones and null items are filtered out, because the hash helpers dereference their
        /// argument without checking.
        /// </summary>
        private static void AddEntityRelations(CanonicalFingerprint fingerprint, EntityType entityType, MyCollectionsData entity)
        {
            fingerprint.Add("Media", entity?.Media?.Name);
            fingerprint.Add("Media.Path", entity?.Media?.Path);

            if (entityType == EntityType.Movie)
                return;

            // Publisher is added for every type that gets past the Movie return, matching the XML
            // side, whose Editor and Studio branches together cover those types.
            fingerprint.Add("Publisher", entity?.Publisher?.Name);

            if (entityType == EntityType.Books || entityType == EntityType.Games || entityType == EntityType.Nds || entityType == EntityType.XXX)
                fingerprint.Add("Language", entity?.Language?.DisplayName);

            if (entityType == EntityType.Books || entityType == EntityType.Movie || entityType == EntityType.Music || entityType == EntityType.XXX)
                fingerprint.Add("FileFormat", entity?.FileFormat?.Name);

            if (entityType == EntityType.Games)
                fingerprint.Add("Platform", entity?.Platform?.Name);

            if (entityType == EntityType.Movie)
                fingerprint.Add("AspectRatio", entity?.AspectRatio?.Name);

            if (entityType == EntityType.Books || entityType == EntityType.Movie || entityType == EntityType.Music || entityType == EntityType.Series || entityType == EntityType.XXX)
                fingerprint.AddCollection("Artists", (entity?.Artists ?? Enumerable.Empty<Artist>()).Where(item => item != null).Select(item => ArtistHash(item)));
            // A null link path becomes empty, and NotBlank then drops it, so it is handled the
            // same as a missing Path element in XML.
            fingerprint.AddCollection("Links", (entity?.Links ?? Array.Empty<Links>()).Where(item => item != null).Select(item => (item.Path ?? string.Empty).Trim()).Where(NotBlank).Distinct(StringComparer.Ordinal));
            fingerprint.AddCollection("Genres", (entity?.Genres ?? Array.Empty<Genre>()).Where(item => item != null).Select(item => item.RealName).Where(NotBlank).Distinct(StringComparer.Ordinal));
            // The resource list may be null. GetEntityResources then yields nothing.
            fingerprint.AddCollection("Ressources", GetEntityResources(entityType, entity?.Ressources));

            if (entityType == EntityType.Music)
                fingerprint.AddCollection("Tracks", (entity?.Tracks ?? Enumerable.Empty<Track>()).Where(item => item != null).Select(item => ItemHash("Title", item.Title)));

            if (entityType == EntityType.Movie)
            {
                fingerprint.AddCollection("Audios", (entity?.Audios ?? Array.Empty<Audio>()).Where(item => item != null).Select(item => AudioHash(item)));
                fingerprint.AddCollection("SubTitles", (entity?.Subtitles ?? Array.Empty<Language>()).Where(item => item != null).Select(item => LanguageHash(item)));
                fingerprint.AddCollection("MetaDatas", (entity?.MetaDatas ?? Array.Empty<MetaData>()).Where(item => item != null).Select(item => MetaDataHash(item)));
            }
        }

        /// <summary>
        /// Yields one hash per Ressource element, keeping only Image, Background and Trailer
        /// entries. Image and Background entries with no bytes are skipped, so they do not count in
        /// the collection.
        /// </summary>
        private static IEnumerable<string> GetXmlResources(EntityType entityType, XElement node)
        {
            foreach (XElement resource in node.Descendants("Ressource"))
            {
                string type = Value(resource, "ResourcesType");
                // The bytes are decoded before the type checks because the first skip test needs
                // their length. An absent or blank Value decodes to an empty array.
                byte[] value = DecodeBase64(Value(resource, "Value"));

                // An Image or Background with zero bytes is dropped, just as GetEntityResources
                // drops one whose Value is null or empty.
                if ((type == RessourceType.Image.ToString() || type == RessourceType.Background.ToString()) && value.Length == 0)
                    continue;

                // Any other resource type is ignored entirely, so adding or removing such
                // resources never changes the hash.
                if (type != RessourceType.Image.ToString() && type != RessourceType.Background.ToString() && type != "Trailer")
                    continue;

                // Each resource gets its own fingerprint, and only its hash string goes into the
                // parent's Ressources collection.
                CanonicalFingerprint resourceFingerprint = new CanonicalFingerprint("Ressource");
                resourceFingerprint.Add("Type", type);

                // Only images carry the IsDefault flag, so the same picture marked default or not
                // gives two different resource hashes.
                if (type == RessourceType.Image.ToString())
                    resourceFingerprint.AddBool("IsDefault", ParseBool(Value(resource, "IsDefault")));

                if (type == RessourceType.Image.ToString() || type == RessourceType.Background.ToString() || (type == "Trailer" && entityType == EntityType.Movie))
                    resourceFingerprint.AddBytes("Value", value);

                // For trailers the Link element is always added, and an absent Link adds an empty
                // string.
                if (type == "Trailer")
                    resourceFingerprint.Add("Link", Value(resource, "Link"));

                yield return resourceFingerprint.GetHash();
            }
        }

        /// <summary>
        /// The entity counterpart of GetXmlResources. The type name comes from the resource's
        /// ResourcesType object, and the same three types pass the filter.
        /// </summary>
        private static IEnumerable<string> GetEntityResources(EntityType entityType, IEnumerable<Ressource> resources)
        {
            if (resources == null)
                yield break;

            foreach (Ressource resource in resources.Where(item => item != null))
            {
                // A resource with no ResourcesType gets an empty type name and is then skipped by
                // the filter below.
                string type = resource.ResourcesType?.Name ?? string.Empty;

                if (type != RessourceType.Image.ToString() && type != RessourceType.Background.ToString() && type != "Trailer")
                    continue;

                // Left out without bytes, as on the XML side.
                if (type != "Trailer" && (resource.Value == null || resource.Value.Length == 0))
                    continue;

                CanonicalFingerprint resourceFingerprint = new CanonicalFingerprint("Ressource");
                resourceFingerprint.Add("Type", type);

                if (type == RessourceType.Image.ToString())
                    resourceFingerprint.AddBool("IsDefault", resource.IsDefault);

                if (type == RessourceType.Image.ToString() || type == RessourceType.Background.ToString() || (type == "Trailer" && entityType == EntityType.Movie))
                    resourceFingerprint.AddBytes("Value", resource.Value);

                if (type == "Trailer")
                    resourceFingerprint.Add("Link", resource.Link);

                yield return resourceFingerprint.GetHash();
            }
        }

        /// <summary>
        /// Hashes an Audio element. On the XML side, the language names are flat LanguageLongName,
        /// LanguageShortName and LanguageDisplayName children of the Audio element. On the entity
        /// side they come from a nested Language object.
        /// </summary>
        private static string AudioHash(XElement item)
        {
            CanonicalFingerprint fingerprint = new CanonicalFingerprint("Audio");
            fingerprint.Add("Name", Value(item, "Name"));
            fingerprint.Add("LongName", Value(item, "LanguageLongName"));
            fingerprint.Add("ShortName", Value(item, "LanguageShortName"));
            fingerprint.Add("DisplayName", Value(item, "LanguageDisplayName"));
            return fingerprint.GetHash();
        }

        /// <summary>
        /// Reads the same four keys as the XML overload, from AudioType and Language. A null
        /// AudioType or Language adds null for its keys.
        /// </summary>
        private static string AudioHash(Audio item)
        {
            CanonicalFingerprint fingerprint = new CanonicalFingerprint("Audio");
            fingerprint.Add("Name", item.AudioType?.Name);
            fingerprint.Add("LongName", item.Language?.LongName);
            fingerprint.Add("ShortName", item.Language?.ShortName);
            fingerprint.Add("DisplayName", item.Language?.DisplayName);
            return fingerprint.GetHash();
        }

        /// <summary>
        /// Subtitle languages are hashed from the same flat Language* children that AudioHash uses,
        /// without the audio Name.
        /// </summary>
        private static string LanguageHash(XElement item)
        {
            CanonicalFingerprint fingerprint = new CanonicalFingerprint("Language");
            fingerprint.Add("LongName", Value(item, "LanguageLongName"));
            fingerprint.Add("ShortName", Value(item, "LanguageShortName"));
            fingerprint.Add("DisplayName", Value(item, "LanguageDisplayName"));
            return fingerprint.GetHash();
        }

        private static string LanguageHash(Language item)
        {
            CanonicalFingerprint fingerprint = new CanonicalFingerprint("Language");
            fingerprint.Add("LongName", item.LongName);
            fingerprint.Add("ShortName", item.ShortName);
            fingerprint.Add("DisplayName", item.DisplayName);
            return fingerprint.GetHash();
        }

        /// <summary>
        /// A metadata entry is identified by its Name and Category only.
        /// </summary>
        private static string MetaDataHash(XElement item)
        {
            CanonicalFingerprint fingerprint = new CanonicalFingerprint("MetaData");
            fingerprint.Add("Name", Value(item, "Name"));
            fingerprint.Add("Category", Value(item, "Category"));
            return fingerprint.GetHash();
        }

        private static string MetaDataHash(MetaData item)
        {
            CanonicalFingerprint fingerprint = new CanonicalFingerprint("MetaData");
            fingerprint.Add("Name", item.Name);
            fingerprint.Add("Category", item.Category);
            return fingerprint.GetHash();
        }

        /// <summary>
        /// Hashes one artist: text fields, birthday, picture bytes and a collection of credit
        /// hashes. Credits are taken from Credit elements at any depth under the artist.
        /// </summary>
        private static string ArtistHash(XElement item)
        {
            CanonicalFingerprint fingerprint = new CanonicalFingerprint("Artist");
            fingerprint.Add("FulleName", Value(item, "FulleName"));
            fingerprint.Add("Aka", Value(item, "Aka"));
            fingerprint.Add("Bio", Value(item, "Bio"));
            fingerprint.AddDate("BirthDay", ParseDate(Value(item, "BirthDay")));
            fingerprint.Add("Breast", Value(item, "Breast"));
            fingerprint.Add("Ethnicity", Value(item, "Ethnicity"));
            fingerprint.Add("FirstName", Value(item, "FirstName"));
            fingerprint.Add("LastName", Value(item, "LastName"));
            // The picture is base64-decoded. Text that is not valid base64 is hashed as its UTF-8
            // bytes by DecodeBase64.
            fingerprint.AddBytes("Picture", DecodeBase64(Value(item, "Picture")));
            fingerprint.Add("PlaceBirth", Value(item, "PlaceBirth"));
            fingerprint.Add("WebSite", Value(item, "WebSite"));
            fingerprint.Add("YearsActive", Value(item, "YearsActive"));
            fingerprint.AddCollection("Credits", item.Descendants("Credit").Select(credit => ArtistCreditHash(credit)));
            return fingerprint.GetHash();
        }

        /// <summary>
        /// Same keys as the XML overload. A null ArtistCredits list is treated as empty, and null
        /// credits are filtered out before hashing.
        /// </summary>
        private static string ArtistHash(Artist item)
        {
            CanonicalFingerprint fingerprint = new CanonicalFingerprint("Artist");
            fingerprint.Add("FulleName", item.FulleName);
            fingerprint.Add("Aka", item.Aka);
            fingerprint.Add("Bio", item.Bio);
            fingerprint.AddDate("BirthDay", item.BirthDay);
            fingerprint.Add("Breast", item.Breast);
            fingerprint.Add("Ethnicity", item.Ethnicity);
            fingerprint.Add("FirstName", item.FirstName);
            fingerprint.Add("LastName", item.LastName);
            fingerprint.AddBytes("Picture", item.Picture);
            fingerprint.Add("PlaceBirth", item.PlaceBirth);
            fingerprint.Add("WebSite", item.WebSite);
            fingerprint.Add("YearsActive", item.YearsActive);
            fingerprint.AddCollection("Credits", (item.ArtistCredits ?? Array.Empty<ArtistCredits>()).Where(credit => credit != null).Select(credit => ArtistCreditHash(credit)));
            return fingerprint.GetHash();
        }

        /// <summary>
        /// A credit is identified by title, buy link, notes and release date. The date is parsed,
        /// so different text formats of the same date can hash alike.
        /// </summary>
        private static string ArtistCreditHash(XElement item)
        {
            CanonicalFingerprint fingerprint = new CanonicalFingerprint("ArtistCredit");
            fingerprint.Add("Title", Value(item, "Title"));
            fingerprint.Add("BuyLink", Value(item, "BuyLink"));
            fingerprint.Add("Notes", Value(item, "Notes"));
            fingerprint.AddDate("ReleaseDate", ParseDate(Value(item, "ReleaseDate")));
            return fingerprint.GetHash();
        }

        private static string ArtistCreditHash(ArtistCredits item)
        {
            CanonicalFingerprint fingerprint = new CanonicalFingerprint("ArtistCredit");
            fingerprint.Add("Title", item.Title);
            fingerprint.Add("BuyLink", item.BuyLink);
            fingerprint.Add("Notes", item.Notes);
            fingerprint.AddDate("ReleaseDate", item.ReleaseDate);
            return fingerprint.GetHash();
        }

        /// <summary>
        /// Wraps a single key/value pair in its own fingerprint. It is used for track titles so
        /// each one enters the collection as a hash string.
        /// </summary>
        private static string ItemHash(string key, string value)
        {
            CanonicalFingerprint fingerprint = new CanonicalFingerprint("Item");
            fingerprint.Add(key, value);
            return fingerprint.GetHash();
        }

        /// <summary>
        /// Finds the first descendant named childName at any depth, then reads its direct child
        /// valueName. If no such descendant exists, FirstOrDefault gives null and the result is an
        /// empty string.
        /// </summary>
        private static string ChildValue(XElement node, string childName, string valueName)
        {
            return node
                .Descendants(childName)
                .Select(item => Value(item, valueName))
                .FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Reads only a direct child element, not deeper ones. A null node or missing child gives
        /// an empty string, never null.
        /// </summary>
        private static string Value(XElement node, string name)
        {
            return node?.Element(name)?.Value ?? string.Empty;
        }

        /// <summary>
        /// Any text int.TryParse rejects gives null rather than throwing. For example, "12" gives
        /// 12, while "", "abc" and "99999999999" (out of int range) all give null.
        /// </summary>
        private static int? ParseInt(string value)
        {
            int result;
            return int.TryParse(value, out result) ? result : (int?)null;
        }

        /// <summary>
        /// True only for text bool.TryParse accepts as true, such as "true" in any case. "1",
        /// "yes", an empty string and unparsable text all give false.
        /// </summary>
        private static bool ParseBool(string value)
        {
            bool result;
            return bool.TryParse(value, out result) && result;
        }

        /// <summary>
        /// The date is parsed with the current culture's rules. Empty or unrecognised text gives
        /// null.
        /// </summary>
        private static DateTime? ParseDate(string value)
        {
            DateTime result;
            return DateTime.TryParse(value, out result) ? result : (DateTime?)null;
        }

        /// <summary>
        /// Null, empty or whitespace-only input gives an empty array, which the resource filters
        /// treat as "no bytes".
        /// </summary>
        private static byte[] DecodeBase64(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return Array.Empty<byte>();

            try
            {
                return Convert.FromBase64String(value);
            }
            catch (FormatException)
            {
                // Text that is not valid base64 is kept as its UTF-8 bytes instead of failing. For
                // example, "abc" (length 3, not a multiple of 4) becomes the three bytes 0x61 0x62
                // 0x63.
                return Encoding.UTF8.GetBytes(value);
            }
        }

        /// <summary>
        /// Used as the filter for link paths and genre names. It drops null, empty and
        /// whitespace-only values.
        /// </summary>
        private static bool NotBlank(string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }
    }
}
