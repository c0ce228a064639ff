/*
 * An async image cache keyed by string: lookups may yield null, writes take an entry with a
 * content stream, and keys can be invalidated.
 */
namespace myCollections.Core.Caching;

public interface IImageCache
{
    Task<ImageCacheResult?> TryGetAsync(
        string cacheKey,
        CancellationToken cancellationToken);

    Task SetAsync(
        ImageCacheEntry entry,
        Stream content,
        CancellationToken cancellationToken);

    Task InvalidateAsync(
        string cacheKey,
        CancellationToken cancellationToken);
}
