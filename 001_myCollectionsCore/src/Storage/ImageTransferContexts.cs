namespace myCollections.Core.Storage;

/// <summary>
/// Where and how to PUT an image's bytes.
/// </summary>
public sealed class ImageUploadContext
{
    public required Uri UploadUri { get; init; }

    public string? ContentType { get; init; }

    public IReadOnlyDictionary<string, string>? Headers { get; init; }
}

/// <summary>
/// Where to GET an image's bytes; the ETag carries the content hash.
/// </summary>
public sealed class ImageDownloadContext
{
    public required Uri DownloadUri { get; init; }

    public string? ContentType { get; init; }

    public string? ETag { get; init; }

    public DateTimeOffset? ExpiresOn { get; init; }
}
