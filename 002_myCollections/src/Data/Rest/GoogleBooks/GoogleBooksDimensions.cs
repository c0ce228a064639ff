namespace myCollections.Data.Rest.GoogleBooks;

/// <summary>Dimensions object</summary>
/// <see href="https://developers.google.com/books/docs/v1/reference/volumes/list"/>
internal class GoogleBooksDimensions
{
    /// <summary>Height in cm</summary>
    public string Height { get; set; }

    /// <summary>Width in cm</summary>
    public string Width { get; set; }

    /// <summary>Thickness in cm</summary>
    public string Thickness { get; set; }
}
