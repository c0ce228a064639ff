/*
 * Describes one sync change record whose payload is held as JSON bytes. FromEntity serializes
 * selected CollectionItem properties into a new change, and DeserializePayload reads such a
 * payload back as a chosen type.
 */
namespace myCollections.Core.Synchronization;

using System.Text.Json;
using myCollections.Core.Domain;

public sealed class SyncChange
{
    public required string ChangeId { get; init; }
    public required string EntityId { get; init; }
    public CollectionEntityKind EntityKind { get; init; }
    public SyncChangeType ChangeType { get; init; }
    public required DateTimeOffset Timestamp { get; init; }
    public BinaryData? Payload { get; init; }
    public IReadOnlyDictionary<string, string>? Metadata { get; init; }

    /// <summary>
    /// Returns default for T when there is no payload. Otherwise the JSON is deserialized, so T's
    /// property names must match the serialized member names.
    /// </summary>
    public T? DeserializePayload<T>() =>
        Payload is null ? default : Payload.ToObjectFromJson<T>();

    public static SyncChange FromEntity(CollectionItem item, SyncChangeType changeType)
    {
        // The anonymous type's member names are taken from the item property names, and they
        // become the JSON keys.
        var payload = BinaryData.FromObjectAsJson(new
        {
            item.Id,
            item.Kind,
            item.Title,
            item.Subtitle,
            item.AddedDate,
            item.IsComplete,
            item.Summary,
            item.Genre,
            item.Genres,
            item.AuthorOrArtist,
            item.SeriesTitle,
            item.SeriesNumber,
            item.StudioOrPublisher,
            item.ReleaseDate,
            item.Platform,
            item.RuntimeMinutes,
            item.UserRating,
            item.PublicRating,
            item.IsWanted,
            item.IsWatched,
            item.IsToWatch,
            item.ExternalId,
            item.Fields,
            item.ModifiedAt,
            item.PrimaryImage
        });

        // Each call gets a new random id and the current UTC time. The resolver compares this
        // Timestamp, not item.ModifiedAt, and Metadata is left null.
        return new SyncChange
        {
            ChangeId = Guid.NewGuid().ToString("N"),
            EntityId = item.Id,
            EntityKind = item.Kind,
            ChangeType = changeType,
            Timestamp = DateTimeOffset.UtcNow,
            Payload = payload
        };
    }
}
