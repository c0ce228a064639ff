using System.Collections.Generic;

namespace myCollections.Data.Rest.GoogleBooks;

/// <summary>
/// Interface for Google Books API for matching an audiobook
/// </summary>
/// <see href="https://developers.google.com/books/docs/v1/reference/volumes/list"/>
internal class GoogleBooksSearchResponse
{
    /// <summary>
    /// Resource type. In this case books#volumes.
    /// </summary>
    public string Kind { get; set; }

    /// <summary>
    /// Total number of volumes found. This might be greater than the number of volumes returned in this response if results have been paginated.
    /// </summary>
    public int TotalItems { get; set; }

    /// <summary>
    /// A list of volumes. Volume elements provide standard metadata about the volume known to the Google Books service.
    /// </summary>
    public List<GoogleBooksItem> Items { get; set; }
}

/// <summary>Offer object</summary>
/// <see href="https://developers.google.com/books/docs/v1/reference/volumes/list"/>
internal class GoogleBooksOffer
{
    /// <summary>The finsky offer type (e.g., PURCHASE=0 RENTAL=3)</summary>
    public int FinskyOfferType { get; set; }

    /// <summary>Indicates the list price of the volume before any discounts have been applied. Only valid for onSaleDate=True</summary>
    public GoogleBooksListPrice ListPrice { get; set; }

    /// <summary>Indicates the retail price of the volume as it should be shown to the user. Only valid for onSaleDate=True</summary>
    public GoogleBooksListPrice RetailPrice { get; set; }

    /// <summary>Indicates whether the book is available as a gift.</summary>
    public bool Giftable { get; set; }

    /// <summary>Indicates the duration of time a rented book will be available for after being redeemed</summary>
    public GoogleBookRentalDuration RentalDuration { get; set; }
}

/// <summary>Duration of rental object</summary>
/// <see href="https://developers.google.com/books/docs/v1/reference/volumes/list"/>
internal class GoogleBookRentalDuration
{
    /// <summary>Quantity of units</summary>
    public double? Count { get; set; }

    /// <summary>measurement of time. Possible values: days</summary>
    public string Unit { get; set; }
}

/// <summary>List price object</summary>
/// <see href="https://developers.google.com/books/docs/v1/reference/volumes/list"/>
internal class GoogleBooksListPrice
{
    /// <summary>absolute amount of the currency.</summary>
    public double Amount { get; set; }

    /// <summary>amount of the currency in micro</summary>
    public double AmountInMicros { get; set; }

    /// <summary>ISO 4217, approved 2008-07-01. Code indicating the currency the amount is in.</summary>
    public string CurrencyCode { get; set; }
}

/// <summary>SearchInfo onject</summary>
/// <see href="https://developers.google.com/books/docs/v1/reference/volumes/list"/>
internal class GoogleBooksSearchInfo
{
    /// <summary>A text snippet containing the search text.</summary>
    public string TextSnippet { get; set; }
}

/// <summary>Series information object</summary>
/// <see href="https://developers.google.com/books/docs/v1/reference/volumes/list"/>
internal class GoogleBooksSeriesInfo
{
    /// <summary>The kind of resource. This is always books#volumeSeriesInfo.</summary>
    public string Kind { get; set; }

    /// <summary>Identifies the external-facing series id for the volume.</summary>
    public string BookDisplayNumber { get; set; }

    /// <summary>Short book title in the context of the series.</summary>
    public string ShortSeriesBookTitle { get; set; }

    /// <summary>List of series associated with this volume.</summary>
    public List<GoogleBooksVolumeSeries> VolumeSeries { get; set; }
}

/// <summary>Series object</summary>
/// <see href="https://developers.google.com/books/docs/v1/reference/volumes/list"/>
internal class GoogleBooksVolumeSeries
{
    /// <summary>The series ID</summary>
    public string SeriesId { get; set; }

    /// <summary>Book type within the context of the series.</summary>
    public string SeriesBookType { get; set; }

    /// <summary>Index into the book list of the volume.</summary>
    public int OrderNumber { get; set; }

    /// <summary>Book number within the context of the series.</summary>
    public List<GoogleBooksIssue> Issue { get; set; }
}

/// <summary>Issue</summary>
/// <see href="https://developers.google.com/books/docs/v1/reference/volumes/list"/>
internal class GoogleBooksIssue
{
    /// <summary>The raw issueOrderNumber as parsed from the data</summary>
    public int IssueOrderNumber { get; set; }

    /// <summary>The display issue number to use when referencing the book</summary>
    public string IssueDisplayNumber { get; set; }
}
