/*
 * Lists six movie import formats; FilmotechXml is zero, so it is the default.
 */
namespace myCollections.Utils.Enums;

public enum MoviesImport
{
    FilmotechXml,
    FilmotechCsv,
    Csv,
    ReaderwareCsv,
    Kodi,
    DataCrow
}
