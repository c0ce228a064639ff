/*
 * The device-side store for two-way sync. It yields pending outgoing SyncChange records and
 * pending MediaAsset uploads in batches capped by maxItems, and takes acknowledgements for both as
 * string ids. It also keeps a SyncWatermark and applies a remote SyncBatch locally.
 */
using myCollections.Core.Domain;
using myCollections.Core.Synchronization;

namespace myCollections.Core.Abstractions;

public interface ILocalCollectionStore
{
    Task<IReadOnlyList<SyncChange>> ReadPendingChangesAsync(
        int maxItems,
        CancellationToken cancellationToken);

    Task MarkChangesAsProcessedAsync(
        IEnumerable<string> changeIds,
        CancellationToken cancellationToken);

    Task<SyncWatermark> GetLastWatermarkAsync(
        CancellationToken cancellationToken);

    Task SaveWatermarkAsync(
        SyncWatermark watermark,
        CancellationToken cancellationToken);

    Task ApplyRemoteChangesAsync(
        SyncBatch batch,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<MediaAsset>> GetPendingMediaUploadsAsync(
        int maxItems,
        CancellationToken cancellationToken);

    Task MarkMediaAsUploadedAsync(
        IEnumerable<string> mediaIds,
        CancellationToken cancellationToken);
}
