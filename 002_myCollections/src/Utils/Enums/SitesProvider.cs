/*
 * Numbers the data sources; four explicit values leave 7, 12, 23 and 28 unused.
 */
namespace myCollections.Utils.Enums;

public enum SitesProvider
{
    AdoroCinema,
    AduldtDvdEmpire,
    AlloCine,
    Amazon,
    AudioDb,
    Bol,
    BookNode,
    /// <summary>
    /// Members after a pinned value count on from it, so Deezer is 9 and Dorcel is 11.
    /// </summary>
    CdUniverse = 8,
    Deezer,
    Discogs,
    Dorcel,
    FilmStarts = 13,
    GraceNote,
    GoodReads,
    OpenLibrary,
    GoogleBooks,
    HotMovies,
    Iafd,
    Imdb,
    LastFm,
    LibraryThing,
    MusicBrainz = 24,
    Orgazmik,
    PornHub,
    RedTube,
    Softpedia = 29,
    TheGamesDb,
    Tmdb,
    Tucows,
    Tvdb,
    UpcItemDb,
    YouPorn,
    TrackIp,
    ITunes
}
