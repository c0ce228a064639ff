/*
 * XmlSerializer mappings for a game list export. CollectorzGameInfo holds a gamelist element, and
 * its repeated game elements become CollectorzGame items. Each game has nested platform, language,
 * publisher, genre, link and date wrappers. Every property is bound to a lower-case element name
 * through XmlElement, so renaming a property is harmless, while changing an ElementName changes
 * what is read.
 */
using System.Xml.Serialization;

namespace myCollections.Data.Rest.Collectorz.Game
{
    public class CollectorsLanguage
    {
        [XmlElement(ElementName = "displayname")]
        public string Displayname { get; set; }
    }

    public class CollectorzGame
    {
        /// <summary>
        /// For int-typed elements such as id, reviewrating and myrating, a missing element leaves
        /// 0. Text that is not an integer makes XmlSerializer throw during the read.
        /// </summary>
        [XmlElement(ElementName = "id")]
        public int Id { get; set; }
        [XmlElement(ElementName = "title")]
        public string Title { get; set; }
        [XmlElement(ElementName = "platform")]
        public CollectorzPlateform Platform { get; set; }
        [XmlElement(ElementName = "language")]
        public CollectorsLanguage Language { get; set; }
        [XmlElement(ElementName = "publishers")]
        public CollectorzPublishers Publishers { get; set; }
        [XmlElement(ElementName = "reviewrating")]
        public int PublicRating { get; set; }
        [XmlElement(ElementName = "genres")]
        public CollectorzGenres Genres { get; set; }
        [XmlElement(ElementName = "coverfront")]
        public string Cover { get; set; }
        [XmlElement(ElementName = "backdropurl")]
        public string Background { get; set; }
        [XmlElement(ElementName = "releasedate")]
        public CollectorzReleaseDate ReleaseDate { get; set; }
        [XmlElement(ElementName = "myrating")]
        public int MyRating { get; set; }
        [XmlElement(ElementName = "links")]
        public CollectorzLinks Links { get; set; }
        /// <summary>
        /// Uses the same wrapper type as the release date, so dateadded is read from a nested date
        /// child and kept as an unparsed string.
        /// </summary>
        [XmlElement(ElementName = "dateadded")]
        public CollectorzReleaseDate AddedDate { get; set; }
    }

    /// <summary>
    /// With no XmlRoot attribute, XmlSerializer expects the root element to be named
    /// CollectorzGameInfo unless a root override is supplied.
    /// </summary>
    public class CollectorzGameInfo
    {
        [XmlElement(ElementName = "gamelist")]
        public CollectorzGameList CollectorzGameList { get; set; }
    }

    public class CollectorzGameList
    {
        /// <summary>
        /// XmlElement on an array reads the repeated game elements directly inside gamelist, with
        /// no extra wrapper element per item.
        /// </summary>
        [XmlElement(ElementName = "game")]
        public CollectorzGame[] CollectorzGames { get; set; }
    }

    public class CollectorzGenre
    {
        [XmlElement(ElementName = "displayname")]
        public string Displayname { get; set; }
    }

    public class CollectorzGenres
    {
        [XmlElement(ElementName = "genre")]
        public CollectorzGenre[] Genre { get; set; }
    }

    public class CollectorzLink
    {
        [XmlElement(ElementName = "url")]
        public string Url { get; set; }
    }

    public class CollectorzLinks
    {
        [XmlElement(ElementName = "link")]
        public CollectorzLink[] Link { get; set; }
    }

    public class CollectorzPlateform
    {
        [XmlElement(ElementName = "displayname")]
        public string Displayname { get; set; }
    }

    public class CollectorzPublisher
    {
        [XmlElement(ElementName = "displayname")]
        public string Displayname { get; set; }
    }

    public class CollectorzPublishers
    {
        [XmlElement(ElementName = "publisher")]
        public CollectorzPublisher[] Publisher { get; set; }
    }

    public class CollectorzReleaseDate
    {
        [XmlElement(ElementName = "date")]
        public string Date { get; set; }
    }

    public class CollectorzYear
    {
        [XmlElement(ElementName = "displayname")]
        public string Displayname { get; set; }
    }
}
