/*
 * The server side of two-way sync. A licence is set with UseLicense or checked with
 * ValidateLicenseAsync, local changes are pushed as a list, and remote changes are pulled since a
 * SyncWatermark in pages of at most maxItems. Image transfers begin by requesting a context for a
 * MediaAsset.
 */
using myCollections.Core.Auth;
using myCollections.Core.Domain;
using myCollections.Core.Storage;
using myCollections.Core.Synchronization;

namespace myCollections.Core.Abstractions;

public interface IRemoteSyncTransport
{
    void UseLicense(UserLicense license);

    Task<LicenseValidationResult> ValidateLicenseAsync(UserLicense license, CancellationToken cancellationToken);

    Task<SyncPushResult> PushAsync(
        IReadOnlyList<SyncChange> changes,
        CancellationToken cancellationToken);

    Task<SyncBatch> PullAsync(
        SyncWatermark since,
        int maxItems,
        CancellationToken cancellationToken);

    Task<ImageUploadContext> RequestImageUploadAsync(
        MediaAsset mediaAsset,
        CancellationToken cancellationToken);

    Task<ImageDownloadContext> RequestImageDownloadAsync(
        MediaAsset mediaAsset,
        CancellationToken cancellationToken);

    Task PurgeChangeLogAsync(
        CancellationToken cancellationToken);
}
