/*
 * Defines the shared shape of collection items. An interface lists the fields that services,
 * imports and sync use. An abstract base holds every common column and child list, and one small
 * subclass per item type fixes ObjectType and adds its own columns. Series and Episode stand apart
 * as plain holders for a series row and an episode.
 */
using myCollections.Utils.Enums;
using System;
using System.Collections.Generic;

namespace myCollections.Data.SqlLite
{
    /// <summary>
    /// What every collection item (app, book, game, movie, album, Nds game, series season, XXX)
    /// offers to services, imports and sync.
    /// </summary>
    public interface IMyCollectionsData
    {
        string Id { get; set; }
        /// <summary>
        /// Get-only: each concrete class returns a fixed EntityType, which MetaData uses as its
        /// Category.
        /// </summary>
        EntityType ObjectType { get; }
        string Title { get; set; }
        string OriginalTitle { get; set; }
        string Description { get; set; }
        string Comments { get; set; }
        string FileName { get; set; }
        string FilePath { get; set; }
        DateTime? AddedDate { get; set; }
        DateTime? ReleaseDate { get; set; }
        bool IsComplete { get; set; }
        bool IsWhish { get; set; }
        bool ToWatch { get; set; }
        bool Watched { get; set; }
        int? MyRating { get; set; }
        double? PublicRating { get; set; }
        int? NumId { get; set; }
        int? Runtime { get; set; }
        byte[] Cover { get; set; }
        Media Media { get; set; }
        Publisher Publisher { get; set; }
        Platform Platform { get; set; }
        string SerieId { get; set; }
        string SerieTitle { get; set; }
        int? SerieNumber { get; set; }
        IList<Artist> Artists { get; set; }
        IList<Genre> Genres { get; set; }
        IList<Links> Links { get; set; }
        IList<Ressource> Ressources { get; set; }
        IList<Language> Subtitles { get; set; }
        IList<MetaData> MetaDatas { get; set; }
    }

    /// <summary>
    /// Adds columns the interface leaves out, such as BarCode, IsDeleted, ToBeDeleted, Rated,
    /// Language, FileFormat and AspectRatio, plus the Audios and Tracks lists. Code holding only
    /// IMyCollectionsData cannot reach these.
    /// </summary>
    public abstract class MyCollectionsData : IMyCollectionsData, IDisposable
    {
        public string Id { get; set; }
        public abstract EntityType ObjectType { get; }
        public string Title { get; set; }
        public string OriginalTitle { get; set; }
        public string BarCode { get; set; }
        public string Description { get; set; }
        public string Comments { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public DateTime? AddedDate { get; set; }
        public DateTime? ReleaseDate { get; set; }
        public bool IsComplete { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsWhish { get; set; }
        public bool ToBeDeleted { get; set; }
        public bool ToWatch { get; set; }
        public bool Watched { get; set; }
        public int? MyRating { get; set; }
        public double? PublicRating { get; set; }
        public int? NumId { get; set; }
        public int? Runtime { get; set; }
        public int? Rated { get; set; }
        public byte[] Cover { get; set; }
        public bool RemoveCover { get; set; }
        public Media Media { get; set; }
        public Publisher Publisher { get; set; }
        public Language Language { get; set; }
        public FileFormat FileFormat { get; set; }
        public AspectRatio AspectRatio { get; set; }
        public Platform Platform { get; set; }
        public string SerieId { get; set; }
        public string SerieTitle { get; set; }
        public int? SerieNumber { get; set; }
        /// <summary>
        /// Each list starts empty, so an item read with getChild false, or one with no children,
        /// enumerates as empty rather than null.
        /// </summary>
        public IList<Artist> Artists { get; set; } = new List<Artist>();
        public IList<Genre> Genres { get; set; } = new List<Genre>();
        public IList<Links> Links { get; set; } = new List<Links>();
        public IList<Ressource> Ressources { get; set; } = new List<Ressource>();
        public IList<Language> Subtitles { get; set; } = new List<Language>();
        public IList<Audio> Audios { get; set; } = new List<Audio>();
        public IList<MetaData> MetaDatas { get; set; } = new List<MetaData>();
        public IList<Track> Tracks { get; set; } = new List<Track>();

        /// <summary>
        /// Releases no resources; it only suppresses finalization, so disposing an item in a using
        /// block has no other effect.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }

    public class Apps : MyCollectionsData
    {
        public override EntityType ObjectType => EntityType.Apps;
        public string Version { get; set; }
    }

    public class Books : MyCollectionsData
    {
        public override EntityType ObjectType => EntityType.Books;
        public string Isbn { get; set; }
        public int? NbrPages { get; set; }
    }

    public class Gamez : MyCollectionsData
    {
        /// <summary>
        /// The class is named Gamez, but its ObjectType is EntityType.Games.
        /// </summary>
        public override EntityType ObjectType => EntityType.Games;
        public int? Price { get; set; }
    }

    public class Movie : MyCollectionsData
    {
        public override EntityType ObjectType => EntityType.Movie;
        public string Imdb { get; set; }
        public string AlloCine { get; set; }
        public string Tagline { get; set; }
        public string Goofs { get; set; }
        public string Country { get; set; }
    }

    public class Music : MyCollectionsData
    {
        public override EntityType ObjectType => EntityType.Music;
        public string Album { get; set; }
        public int? BitRate { get; set; }
    }

    public class Nds : MyCollectionsData
    {
        public override EntityType ObjectType => EntityType.Nds;
    }

    /// <summary>A season of a series: the collection item of the Series type.</summary>
    public class SeriesSeason : MyCollectionsData
    {
        /// <summary>
        /// Reports EntityType.Series, so series metadata and sync settings apply to seasons.
        /// Country, OfficialWebSite and IsInProduction are series-wide: DalSeries writes them to
        /// the Series row, and every season shares them.
        /// </summary>
        public override EntityType ObjectType => EntityType.Series;
        public int? Season { get; set; }
        public string Country { get; set; }
        public string OfficialWebSite { get; set; }
        public bool IsInProduction { get; set; }
        public int? AvailableEpisodes { get; set; }
        public int? MissingEpisodes { get; set; }
        public int? TotalEpisodes { get; set; }
    }

    /// <summary>
    /// Holds only the Id and Title of a Series row; it does not derive from MyCollectionsData.
    /// </summary>
    public class Series
    {
        public string Id { get; set; }
        public string Title { get; set; }
    }

    /// <summary>A season's episode; StillPath tells EditEpisode's picture when it changes.</summary>
    public class Episode : System.ComponentModel.INotifyPropertyChanged
    {
        private string _stillPath;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public string Id { get; set; }
        public string Title { get; set; }
        public int? Rating { get; set; }
        public string StillPath
        {
            get => _stillPath;
            // Raises PropertyChanged on every assignment, even for the same value. The other
            // properties raise nothing, so bound views see only StillPath change.
            set
            {
                _stillPath = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(StillPath)));
            }
        }
    }

    public class XXX : MyCollectionsData
    {
        public override EntityType ObjectType => EntityType.XXX;
        public string Country { get; set; }
    }
}
