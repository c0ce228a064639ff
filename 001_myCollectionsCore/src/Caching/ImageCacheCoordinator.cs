/*
 * Serves media asset images from a local cache and falls back to a download when the cache misses
 * or holds a stale entry. A cached entry counts as stale when its ETag differs from the asset's
 * hash, and it is then invalidated. Download and upload URLs come from the optional storage
 * provider first and otherwise from the remote sync transport. Callers receive a stream positioned
 * at zero and take ownership of it.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using myCollections.Core.Abstractions;
using myCollections.Core.Domain;
using myCollections.Core.Storage;

namespace myCollections.Core.Caching;

/// <summary>
/// When storageProvider is null, every download and upload target comes from remoteSyncTransport.
/// </summary>
public sealed class ImageCacheCoordinator
    (IImageCache cache, HttpClient httpClient, IRemoteSyncTransport remoteSyncTransport, IImageStorageProvider? storageProvider = null,
        ILogger<ImageCacheCoordinator>? logger = null)
{
    public async Task<Stream?> TryGetAsync(MediaAsset asset, CancellationToken cancellationToken)
    {
        // A blank key skips the lookup, so GetOrDownloadAsync always downloads for such an asset.
        if (string.IsNullOrWhiteSpace(asset.CacheKey))
        {
            return null;
        }

        var cached = await cache.TryGetAsync(asset.CacheKey, cancellationToken).ConfigureAwait(false);
        if (cached is null)
        {
            return null;
        }

        // The check runs only when both values are known. Asset hash "abc" against ETag "abd"
        // drops the entry, while a null on either side keeps it.
        if (asset.Hash is not null && cached.ETag is not null &&
            !string.Equals(asset.Hash, cached.ETag, StringComparison.Ordinal))
        {
            // The cache's stream is released before the entry is removed, because the caller never
            // receives it.
            await cached.Content.DisposeAsync().ConfigureAwait(false);
            await cache.InvalidateAsync(asset.CacheKey, cancellationToken).ConfigureAwait(false);
            return null;
        }

        // The cache may hand back a stream that has already been read, so it is rewound for the
        // caller.
        cached.Content.Position = 0;
        return cached.Content;
    }

    public async Task<Stream> GetOrDownloadAsync(MediaAsset asset, CancellationToken cancellationToken)
    {
        var cached = await TryGetAsync(asset, cancellationToken).ConfigureAwait(false);
        if (cached is not null)
        {
            cached.Position = 0;
            return cached;
        }

        var downloadContext = await RequestDownloadAsync(asset, cancellationToken).ConfigureAwait(false);

        // ResponseHeadersRead returns once headers arrive, and the body is then streamed straight
        // into memory.
        using var response = await httpClient.GetAsync(downloadContext.DownloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // The whole image is buffered here. The caller receives this stream and must dispose it.
        var memory = new MemoryStream();
        await response.Content.CopyToAsync(memory, cancellationToken).ConfigureAwait(false);
        memory.Position = 0;

        var entry = new ImageCacheEntry
        {
            CacheKey = asset.CacheKey,
            ContentType = downloadContext.ContentType,
            ETag = downloadContext.ETag,
            ExpiresOn = downloadContext.ExpiresOn,
            Length = memory.Length
        };

        await cache.SetAsync(entry, memory, cancellationToken).ConfigureAwait(false);
        // SetAsync may leave the stream at its end, so it is rewound again before it is returned.
        memory.Position = 0;
        return memory;
    }

    public async Task UploadAsync(MediaAsset asset, Stream content, CancellationToken cancellationToken)
    {
        var uploadContext = await RequestUploadAsync(asset, cancellationToken).ConfigureAwait(false);

        // A non-seekable stream is sent from wherever it currently stands.
        if (content.CanSeek)
        {
            content.Position = 0;
        }

        using var request = new HttpRequestMessage(HttpMethod.Put, uploadContext.UploadUri);
        request.Content = new StreamContent(content);

        if (!string.IsNullOrWhiteSpace(uploadContext.ContentType))
        {
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(uploadContext.ContentType);
        }

        if (uploadContext.Headers is not null)
        {
            foreach (var header in uploadContext.Headers)
            {
                // TryAddWithoutValidation returns false for headers that the request header
                // collection cannot hold, such as content headers, and skips them without
                // throwing.
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    private async Task<ImageDownloadContext> RequestDownloadAsync(MediaAsset asset, CancellationToken cancellationToken)
    {
        if (storageProvider is not null)
        {
            // A null here falls through to the remote transport.
            var direct = await storageProvider.TryGetDownloadUrlAsync(asset, cancellationToken).ConfigureAwait(false);
            if (direct is not null)
            {
                return direct;
            }
        }

        return await remoteSyncTransport.RequestImageDownloadAsync(asset, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ImageUploadContext> RequestUploadAsync(MediaAsset asset, CancellationToken cancellationToken)
    {
        // Unlike the download path, a configured provider is always used for uploads, with no
        // fallback to the transport.
        if (storageProvider is not null)
        {
            return await storageProvider.GetUploadUrlAsync(asset, cancellationToken).ConfigureAwait(false);
        }

        return await remoteSyncTransport.RequestImageUploadAsync(asset, cancellationToken).ConfigureAwait(false);
    }
}
