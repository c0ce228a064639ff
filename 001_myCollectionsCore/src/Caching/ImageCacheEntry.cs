/*
 * Two plain shapes for the image cache: ImageCacheEntry is the metadata stored with content, and
 * ImageCacheResult carries the read stream together with the ETag that the coordinator compares
 * against asset hashes.
 */
using System.Net.Http.Headers;
using myCollections.Core.Storage;

namespace myCollections.Core.Caching;

public sealed class ImageCacheEntry
{
    public required string CacheKey { get; init; }

    public string? ETag { get; init; }

    public DateTimeOffset? ExpiresOn { get; init; }

    public string? ContentType { get; init; }

    public long? Length { get; init; }
}

public sealed class ImageCacheResult
{
    public required Stream Content { get; init; }

    public string? ETag { get; init; }

    public string? ContentType { get; init; }

    public long? Length { get; init; }
}
