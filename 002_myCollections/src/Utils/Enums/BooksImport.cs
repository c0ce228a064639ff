/*
 * Lists six book import formats; BibTex is zero, so it is the default.
 */
namespace myCollections.Utils.Enums;

public enum BooksImport
{
    BibTex,
    XML,
    Csv,
    ReaderwareCsv,
    GCStar,
    DataCrow
}
