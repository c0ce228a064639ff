/*
 * Obtains image transfer contexts for a MediaAsset; the download lookup may return null, while the
 * upload request is declared non-nullable.
 */
using myCollections.Core.Domain;

namespace myCollections.Core.Storage;

public interface IImageStorageProvider
{
    Task<ImageDownloadContext?> TryGetDownloadUrlAsync(
        MediaAsset mediaAsset,
        CancellationToken cancellationToken);

    Task<ImageUploadContext> GetUploadUrlAsync(
        MediaAsset mediaAsset,
        CancellationToken cancellationToken);
}
