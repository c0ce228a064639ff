namespace myCollections.Data.Rest.GoogleBooks;

/// <summary>
/// Reading modes
/// </summary>
/// <see href="https://developers.google.com/books/docs/v1/reference/volumes/list"/>
internal class GoogleBooksReadingModes
{
    /// <summary>Is text supported?</summary>
    public bool Text { get; set; }

    /// <summary>Is image supported?</summary>
    public bool Image { get; set; }
}
