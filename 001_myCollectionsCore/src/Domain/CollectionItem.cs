/*
 * Holds an item as the sync services read it, with its main image as a MediaAsset that records
 * both the local cache key and the remote blob name.
 */
namespace myCollections.Core.Domain;

/// <summary>
/// One item of a collection as the sync services see it.
/// </summary>
public sealed class CollectionItem
{
    /// <summary>
    /// Id is the only required member; every other value may be left at its default.
    /// </summary>
    public required string Id { get; init; }
    public CollectionEntityKind Kind { get; init; }
    public string? Title { get; init; }
    public string? Subtitle { get; init; }
    public DateTimeOffset? AddedDate { get; init; }
    public bool IsComplete { get; init; }
    public string? Summary { get; init; }
    public string? Genre { get; init; }
    /// <summary>
    /// There is both a single Genre and a Genres list, and nothing here keeps them in step.
    /// </summary>
    public IReadOnlyList<string>? Genres { get; init; }
    public string? AuthorOrArtist { get; init; }
    public string? SeriesTitle { get; init; }
    public int? SeriesNumber { get; init; }
    public string? StudioOrPublisher { get; init; }
    public DateTimeOffset? ReleaseDate { get; init; }
    public string? Platform { get; init; }
    public int? RuntimeMinutes { get; init; }
    public int? UserRating { get; init; }
    public double? PublicRating { get; init; }
    public bool IsWanted { get; init; }
    public bool IsWatched { get; init; }
    public bool IsToWatch { get; init; }
    public string? ExternalId { get; init; }
    /// <summary>
    /// Free-form values keyed by name; their types are not fixed here.
    /// </summary>
    public IReadOnlyDictionary<string, object>? Fields { get; init; }
    public DateTimeOffset ModifiedAt { get; init; }
    public MediaAsset? PrimaryImage { get; init; }
}

/// <summary>
/// An image of an item: where it is cached locally and where it is stored remotely.
/// </summary>
public sealed class MediaAsset
{
    public required string MediaId { get; init; }
    public required string CacheKey { get; init; }
    public string? BlobName { get; init; }
    public string? ContentType { get; init; }
    public string? Hash { get; init; }
    public long? Length { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }
    public bool UploadPending { get; init; }
}
