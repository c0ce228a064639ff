/*
 * The local side of catalog publishing. It supplies a DatabaseIdentity for a display name and
 * keeps a flag for whether the initial catalog snapshot has been completed. It also hands out
 * pending CatalogChange records and pending cover uploads in batches capped by maxItems, and takes
 * acknowledgements by change id. Every member is asynchronous and takes a CancellationToken.
 */
using myCollections.Core.Catalog;
using myCollections.Core.Domain;

namespace myCollections.Core.Abstractions;

public interface ICatalogPublicationStore
{
    Task<DatabaseIdentity> GetOrCreateDatabaseIdentityAsync(
        string displayName,
        CancellationToken cancellationToken);

    Task<bool> HasCompletedInitialCatalogSnapshotAsync(
        CancellationToken cancellationToken);

    Task MarkInitialCatalogSnapshotAsCompletedAsync(
        DateTimeOffset completedAt,
        CancellationToken cancellationToken);

    Task<bool> HasPendingCatalogChangesAsync(
        CancellationToken cancellationToken);

    Task<IReadOnlyList<CatalogChange>> ReadPendingCatalogChangesAsync(
        int maxItems,
        CancellationToken cancellationToken);

    Task MarkCatalogChangesAsProcessedAsync(
        IEnumerable<string> changeIds,
        CancellationToken cancellationToken);

    Task QueueCatalogCoversAsync(
        IEnumerable<CatalogItemLite> items,
        CancellationToken cancellationToken);

    Task<int> CountPendingCatalogCoversAsync(
        CancellationToken cancellationToken);

    Task<IReadOnlyList<CatalogCoverUpload>> GetPendingCatalogCoversAsync(
        int maxItems,
        CancellationToken cancellationToken);

    /// <summary>
    /// A cover upload is acknowledged by its source item id together with its CollectionEntityKind
    /// and a hash string, not by a change id.
    /// </summary>
    Task MarkCatalogCoverAsUploadedAsync(
        string sourceItemId,
        CollectionEntityKind kind,
        string hash,
        CancellationToken cancellationToken);
}
