using System;

namespace myCollections.Data.Rest.GoogleBooks;

/// <summary>
/// Industry identifier object
/// </summary>
/// <see href="https://developers.google.com/books/docs/v1/reference/volumes/list"/>
internal class GoogleBooksIndustryIdentifiers
{
    /// <summary>Type of the identifier</summary>
    public string Type { get; set; }

    /// <summary>Identifier</summary>
    public string Identifier { get; set; }
}
