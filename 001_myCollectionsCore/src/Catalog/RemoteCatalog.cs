/*
 * Defines the request and response shapes for the catalog service: token issue and refresh,
 * database listing, snapshot start, chunk and complete, and change pushes. It also derives
 * snapshot idempotency keys. Items are serialized through a fixed field projection and hashed with
 * SHA-256. That hash, as hex, goes into an envelope with the database id and schema constants, and
 * the envelope is hashed again and given the "v4:" prefix.
 */
using System.Net.Http.Json;
using System.Text.Json;
using myCollections.Core.Domain;

namespace myCollections.Core.Catalog;

public sealed class CatalogTokenResponse
{
    public required string AccessToken { get; init; }

    public DateTimeOffset AccessTokenExpiresAt { get; init; }

    public required string RefreshToken { get; init; }

    public DateTimeOffset RefreshTokenExpiresAt { get; init; }

    /// <summary>
    /// An absent token type keeps the "Bearer" default.
    /// </summary>
    public string TokenType { get; init; } = "Bearer";
}

public sealed class CatalogRefreshTokenRequest
{
    public required string RefreshToken { get; init; }
}

public sealed class CatalogDatabasesResponse
{
    public IReadOnlyList<DatabaseIdentity> Databases { get; init; } = Array.Empty<DatabaseIdentity>();
}

public sealed class CatalogSnapshotStartRequest
{
    public required string IdempotencyKey { get; init; }

    public int ExpectedChunkCount { get; init; }
}

public sealed class CatalogSnapshotStartResponse
{
    public required string SnapshotId { get; init; }
}

public sealed class CatalogSnapshotChunkRequest
{
    public IReadOnlyList<CatalogItemLite> Items { get; init; } = Array.Empty<CatalogItemLite>();
}

public sealed class CatalogSnapshotCompleteRequest
{
    public int ItemCount { get; init; }
}

public sealed class CatalogChangesRequest
{
    public IReadOnlyList<CatalogChange> Changes { get; init; } = Array.Empty<CatalogChange>();
}

public sealed class CatalogChangesResponse
{
    public IReadOnlyList<string> AcceptedChangeIds { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> RejectedChangeIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// A single reason string covers every rejected id.
    /// </summary>
    public string? RejectionReason { get; init; }
}

public static class CatalogSnapshotHashing
{
    /// <summary>
    /// Every key from ComputeIdempotencyKey starts with this prefix.
    /// </summary>
    public const string CurrentVersionPrefix = "v4:";

    /// <summary>
    /// The current prefix is listed alongside the older ones, so UsesMaterialVersion accepts keys
    /// of all three schemes.
    /// </summary>
    private static readonly string[] MaterialVersionPrefixes = { "v2:", "v3:", "v4:" };
    /// <summary>
    /// Web defaults give camelCase names, null members are omitted and enums are written as names.
    /// Changing any of these settings changes every hash, so existing keys would stop matching.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    public static string ComputeIdempotencyKey(string databaseId, IReadOnlyList<CatalogItemLite> items)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseId);
        ArgumentNullException.ThrowIfNull(items);

        // schemaVersion and chunkSize are constants that feed the hash; they are not read from the
        // items. The same database id with the same items in the same order always gives the same
        // key, while reordering the items gives a different key.
        var envelope = JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                schemaVersion = 4,
                databaseId,
                chunkSize = 500,
                chunkHash = Convert.ToHexString(ComputeChunkHash(items))
            },
            SerializerOptions);
        // The result is "v4:" followed by 64 uppercase hex characters.
        return CurrentVersionPrefix + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(envelope));
    }

    public static byte[] ComputeChunkHash(IReadOnlyList<CatalogItemLite> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        return System.Security.Cryptography.SHA256.HashData(SerializeMaterialItems(items));
    }

    /// <summary>
    /// Keys with any of the v2, v3 or v4 prefixes, which hash the material fields, count; comparison
    /// is ordinal and case-sensitive, and a null key throws.
    /// </summary>
    public static bool UsesMaterialVersion(string idempotencyKey)
        => MaterialVersionPrefixes.Any(prefix =>
            idempotencyKey.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>
    /// Only these fields feed the hash, so a CatalogItemLite member left out here never changes the
    /// key. Their declared order fixes the JSON order, and because nulls are dropped, a null field
    /// and an omitted one hash the same.
    /// </summary>
    private static byte[] SerializeMaterialItems(IReadOnlyList<CatalogItemLite> items)
        => JsonSerializer.SerializeToUtf8Bytes(items.Select(item => new
        {
            sourceItemId = item.SourceItemId,
            kind = item.Kind,
            title = item.Title,
            originalTitle = item.OriginalTitle,
            description = item.Description,
            genres = item.Genres,
            addedAt = item.AddedAt,
            collectionNumber = item.CollectionNumber,
            releaseDate = item.ReleaseDate,
            primaryCreator = item.PrimaryCreator,
            seriesTitle = item.SeriesTitle,
            seriesNumber = item.SeriesNumber,
            studioOrPublisher = item.StudioOrPublisher,
            runtimeMinutes = item.RuntimeMinutes,
            personalRating = item.PersonalRating,
            publicRating = item.PublicRating,
            isComplete = item.IsComplete,
            isWanted = item.IsWanted,
            isWatched = item.IsWatched,
            isToWatch = item.IsToWatch,
            cover = item.Cover
        }).ToArray(), SerializerOptions);
}

public sealed class CatalogSynchronizationProgress
{
    public required string Message { get; init; }

    public int Current { get; init; }

    public int Total { get; init; }
}

public sealed class DatabaseIdentity
{
    public required string DatabaseId { get; init; }

    public required string DisplayName { get; init; }

    public string? TelemetryIp { get; init; }
}

public sealed class CatalogTokenRequest
{
    public required string Email { get; init; }

    public required string Key { get; init; }

    public string? DeviceId { get; init; }

    public required string ClientType { get; init; }

    public required string ProductCode { get; init; }
}
