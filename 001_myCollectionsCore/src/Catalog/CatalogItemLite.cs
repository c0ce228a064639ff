/*
 * Plain carriers for catalogue publishing: the item as published, its cover, a change that adds,
 * replaces or removes an item, a cover sent with the cache key of its local bytes, and the counts
 * a publication returns. They hold no logic of their own; CatalogContract checks the rules between
 * their fields, such as a change's item matching the change.
 */
using myCollections.Core.Domain;

namespace myCollections.Core.Catalog;

/// <summary>
/// The light form of an item that the catalogue publishes; see CatalogSnapshotHashing for the
/// fields that make its identity.
/// </summary>
public sealed class CatalogItemLite
{
    public required string SourceItemId { get; init; }
    public CollectionEntityKind Kind { get; init; }
    public string Title { get; init; } = string.Empty;
    public string? OriginalTitle { get; init; }
    public string? Description { get; init; }
    public IReadOnlyList<string>? Genres { get; init; }
    public DateTimeOffset? AddedAt { get; init; }
    public int? CollectionNumber { get; init; }
    public DateTimeOffset? ReleaseDate { get; init; }
    public string? PrimaryCreator { get; init; }
    public string? SeriesTitle { get; init; }
    public int? SeriesNumber { get; init; }
    public string? StudioOrPublisher { get; init; }
    public int? RuntimeMinutes { get; init; }
    public int? PersonalRating { get; init; }
    public double? PublicRating { get; init; }
    public bool IsComplete { get; init; }
    public bool IsWanted { get; init; }
    public bool IsWatched { get; init; }
    public bool IsToWatch { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    /// <summary>
    /// Optional, but when set, CatalogContract requires every field but Length to be filled and
    /// Length to be zero or more.
    /// </summary>
    public CatalogCover? Cover { get; init; }
}

public sealed class CatalogCover
{
    public required string MediaId { get; init; }
    public required string ContentType { get; init; }
    public required string Hash { get; init; }
    public long Length { get; init; }
}

public sealed class CatalogChange
{
    public required string ChangeId { get; init; }
    public required string SourceItemId { get; init; }
    public CollectionEntityKind Kind { get; init; }
    /// <summary>
    /// Upsert must come with Item and Delete without it; CatalogContract refuses any other pairing.
    /// </summary>
    public CatalogChangeOperation Operation { get; init; }
    public DateTimeOffset OccurredAt { get; init; }

    /// <summary>Null for a delete.</summary>
    public CatalogItemLite? Item { get; init; }
}

public sealed class CatalogCoverUpload
{
    public required string SourceItemId { get; init; }
    public CollectionEntityKind Kind { get; init; }
    public required string CacheKey { get; init; }
    public required CatalogCover Cover { get; init; }
}

public sealed class CatalogPublicationResult
{
    public int PublishedItems { get; init; }
    public int PublishedChanges { get; init; }
    public int UploadedCovers { get; init; }
    /// <summary>
    /// Starts as an empty array, so a result with nothing rejected can be enumerated without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> RejectedChangeIds { get; init; } = Array.Empty<string>();
}
