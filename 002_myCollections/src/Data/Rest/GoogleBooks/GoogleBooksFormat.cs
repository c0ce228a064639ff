namespace myCollections.Data.Rest.GoogleBooks;

/// <summary>
/// Interface for Google Books API
/// </summary>
/// <see href="https://developers.google.com/books/docs/v1/reference/volumes/list"/>
internal class GoogleBooksFormat
{
    /// <summary>Is it available</summary>
    public bool IsAvailable { get; set; }

    /// <summary>URL of ACS Token Link</summary>
    public string AcsTokenLink { get; set; }

    /// <summary>Download link</summary>
    public string DownloadLink { get; set; }
}
