/*
 * Publishes a local catalog to a remote sync service in two modes: a full snapshot of given items,
 * and later the pending changes that the store has recorded. Both public methods wait on one
 * shared single-slot semaphore, so each instance runs at most one publication at a time. The
 * pending-changes path throws until the store records that a snapshot was completed. The store
 * holds the database identity, the pending changes and the pending covers, and the transport makes
 * the remote calls. Both paths end by uploading queued cover images from the image cache, 500 per
 * page.
 */
namespace myCollections.Core.Synchronization;

using System.Collections.Concurrent;
using System.Threading.Channels;
using myCollections.Core.Auth;
using myCollections.Core.Abstractions;
using myCollections.Core.Catalog;
using myCollections.Core.Caching;

public sealed class CatalogPublisher
{
    private readonly ICatalogPublicationStore _store;
    private readonly ICatalogSyncTransport _transport;
    private readonly IImageCache _imageCache;
    /// <summary>
    /// Set after each successful database upsert and never reset. Until it is set, the
    /// pending-changes path skips its early exit, so database metadata is sent at least once per
    /// instance even when nothing else is pending.
    /// </summary>
    private bool _databaseMetadataPublished;
    /// <summary>
    /// One slot serializes both public methods. It is released in finally, so a failed publication
    /// does not block later calls.
    /// </summary>
    private readonly SemaphoreSlim _publicationGate = new(1, 1);
    public CatalogPublisher(
        ICatalogPublicationStore store,
        ICatalogSyncTransport transport,
        IImageCache imageCache)
    {
        _store = store;
        _transport = transport;
        _imageCache = imageCache;
    }

    public async Task<CatalogPublicationResult> PublishSnapshotAsync(
        UserLicense license,
        IReadOnlyList<CatalogItemLite> items,
        string? databaseDisplayName,
        IProgress<CatalogSynchronizationProgress>? progress,
        Func<Task>? snapshotCompleted,
        CancellationToken cancellationToken)
    {
        // If cancellation fires during the wait, WaitAsync throws before the try block, so Release
        // is never called for a slot that was not acquired.
        await _publicationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await PublishSnapshotCoreAsync(
                license, items, databaseDisplayName, progress,
                snapshotCompleted, cancellationToken).ConfigureAwait(false);
        }
        finally { _publicationGate.Release(); }
    }

    private async Task<CatalogPublicationResult> PublishSnapshotCoreAsync(
        UserLicense license,
        IReadOnlyList<CatalogItemLite> items,
        string? databaseDisplayName,
        IProgress<CatalogSynchronizationProgress>? progress,
        Func<Task>? snapshotCompleted,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(license);
        ArgumentNullException.ThrowIfNull(items);

        // Every item is validated before any remote call, so one invalid item aborts the snapshot
        // before anything is sent.
        foreach (var item in items)
            CatalogContract.ValidateItem(item);

        progress?.Report(new CatalogSynchronizationProgress
        {
            Message = "Connexion au service de synchronisation...",
            Current = 0, Total = 1
        });

        await _transport.AuthenticatePublisherAsync(license, cancellationToken).ConfigureAwait(false);

        var identity = await _store.GetOrCreateDatabaseIdentityAsync(databaseDisplayName, cancellationToken)
            .ConfigureAwait(false);
        CatalogContract.ValidateDatabaseIdentity(identity);

        await _transport.UpsertDatabaseAsync(identity, cancellationToken).ConfigureAwait(false);
        _databaseMetadataPublished = true;

        progress?.Report(new CatalogSynchronizationProgress
        {
            Message = "Connexion au service de synchronisation...",
            Current = 1, Total = 1
        });

        // Ordering by Kind, then by SourceItemId with an ordinal comparer, gives the same sequence
        // for the same set of items whatever the input order. That keeps the idempotency key and
        // the chunk boundaries stable.
        var orderedItems = items
            .OrderBy(item => item.Kind)
            .ThenBy(item => item.SourceItemId, StringComparer.Ordinal)
            .ToArray();

        const int ChunkSize = 500;
        // Ceiling division: 1201 items give (1201 + 499) / 500 = 3 chunks. Zero items give 0
        // chunks, so the snapshot is started and completed with no uploads.
        var chunkCount = (orderedItems.Length + ChunkSize - 1) / ChunkSize;
        progress?.Report(new CatalogSynchronizationProgress
        {
            Message = "Synchronisation des titres...",
            Current = 0,
            Total = orderedItems.Length
        });

        var snapshotId = await _transport.StartSnapshotAsync(
            identity.DatabaseId,
            new CatalogSnapshotStartRequest
            {
                IdempotencyKey = CatalogSnapshotHashing.ComputeIdempotencyKey(identity.DatabaseId, orderedItems),
                ExpectedChunkCount = chunkCount
            },
            cancellationToken).ConfigureAwait(false);

        for (var chunkIndex = 0; chunkIndex < chunkCount; chunkIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // For 1201 items, chunk index 2 skips 1000 items and takes the remaining 201.
            var chunk = orderedItems.Skip(chunkIndex * ChunkSize).Take(ChunkSize).ToArray();

            await _transport.UploadSnapshotChunkAsync(
                identity.DatabaseId, snapshotId, chunkIndex,
                new CatalogSnapshotChunkRequest { Items = chunk }, cancellationToken
            ).ConfigureAwait(false);

            progress?.Report(new CatalogSynchronizationProgress
            {
                Message = "Synchronisation des titres...",
                Current = Math.Min((chunkIndex + 1) * ChunkSize, orderedItems.Length),
                Total = orderedItems.Length
            });
        }

        await _transport.CompleteSnapshotAsync(
            identity.DatabaseId, snapshotId,
            new CatalogSnapshotCompleteRequest { ItemCount = orderedItems.Length },
            cancellationToken).ConfigureAwait(false);

        // The callback runs after the remote snapshot is completed but before the store records
        // completion. If it throws, the completion marker is not written.
        if (snapshotCompleted is not null)
            await snapshotCompleted().ConfigureAwait(false);

        // CancellationToken.None means a cancellation requested after the remote completion cannot
        // stop this marker from being written.
        await _store.MarkInitialCatalogSnapshotAsCompletedAsync(
            DateTimeOffset.UtcNow,
            CancellationToken.None).ConfigureAwait(false);
        await _store.QueueCatalogCoversAsync(orderedItems, cancellationToken).ConfigureAwait(false);

        // The progress total counts every pending cover in the store, including covers queued
        // before this call.
        var queuedCoverCount = await _store.CountPendingCatalogCoversAsync(cancellationToken).ConfigureAwait(false);
        progress?.Report(new CatalogSynchronizationProgress { Message = "Synchronisation des jaquettes...", Current = 0, Total = queuedCoverCount });
        var uploadedCovers = await UploadPendingCoversAsync(identity.DatabaseId, queuedCoverCount, progress, cancellationToken).ConfigureAwait(false);

        return new() { PublishedItems = orderedItems.Length, UploadedCovers = uploadedCovers };
    }

    public async Task<CatalogPublicationResult> PublishPendingChangesAsync(
        UserLicense license,
        string? databaseDisplayName,
        CancellationToken cancellationToken)
    {
        await _publicationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await PublishPendingChangesCoreAsync(
                license, databaseDisplayName, cancellationToken).ConfigureAwait(false);
        }
        finally { _publicationGate.Release(); }
    }

    private async Task<CatalogPublicationResult> PublishPendingChangesCoreAsync(
        UserLicense license,
        string? databaseDisplayName,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(license);

        if (!await _store.HasCompletedInitialCatalogSnapshotAsync(cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("Le snapshot initial du catalogue doit être publié avant l'envoi des changements.");

        var hasPendingChanges = await _store.HasPendingCatalogChangesAsync(cancellationToken).ConfigureAwait(false);
        var pendingCoverCount = await _store.CountPendingCatalogCoversAsync(cancellationToken).ConfigureAwait(false);

        // The early exit needs nothing pending, a blank display name and an earlier upsert by this
        // instance. Any nonblank name forces a database upsert.
        if (!hasPendingChanges && pendingCoverCount == 0 &&
            string.IsNullOrWhiteSpace(databaseDisplayName) && _databaseMetadataPublished)
            return new CatalogPublicationResult();

        await _transport.AuthenticatePublisherAsync(license, cancellationToken).ConfigureAwait(false);
        var identity = await _store.GetOrCreateDatabaseIdentityAsync(databaseDisplayName, cancellationToken).ConfigureAwait(false);
        CatalogContract.ValidateDatabaseIdentity(identity);
        await _transport.UpsertDatabaseAsync(identity, cancellationToken).ConfigureAwait(false);
        _databaseMetadataPublished = true;

        // After the upsert, the method returns an empty result when there are no changes or covers
        // to send.
        if (!hasPendingChanges && pendingCoverCount == 0)
            return new CatalogPublicationResult();

        var published = 0;
        var rejected = new List<string>();
        var changes = hasPendingChanges
            ? await _store.ReadPendingCatalogChangesAsync(500, cancellationToken).ConfigureAwait(false)
            : Array.Empty<CatalogChange>();

        // Changes are read in pages of up to 500. Only accepted ids are marked processed, so
        // rejected changes stay pending in the store.
        while (changes.Count > 0)
        {
            var result = await _transport.PushCatalogChangesAsync(
                identity.DatabaseId,
                new CatalogChangesRequest { Changes = changes },
                cancellationToken).ConfigureAwait(false);

            // Distinct keeps a repeated accepted id from being marked twice or counted twice in
            // the published total.
            var acceptedIds = result.AcceptedChangeIds.Distinct(StringComparer.Ordinal).ToArray();
            if (acceptedIds.Length > 0)
            {
                await _store.MarkCatalogChangesAsProcessedAsync(acceptedIds, cancellationToken).ConfigureAwait(false);
                published += acceptedIds.Length;
            }

            rejected.AddRange(result.RejectedChangeIds);
            // The loop stops when nothing was accepted, because rereading would return the same
            // unprocessed page. It also stops on a page shorter than 500, which is the last page.
            if (acceptedIds.Length == 0 || changes.Count < 500)
                break;

            changes = await _store.ReadPendingCatalogChangesAsync(
                500, cancellationToken).ConfigureAwait(false);
        }

        // Covers are uploaded here without progress reporting.
        var uploadedCovers = await UploadPendingCoversAsync(
            identity.DatabaseId, pendingCoverCount, null, cancellationToken).ConfigureAwait(false);

        return new()
        {
            PublishedChanges = published,
            UploadedCovers = uploadedCovers,
            RejectedChangeIds = rejected.Distinct(StringComparer.Ordinal).ToArray()
        };
    }

    /// <summary>
    /// Reads pending covers in pages of 500 and uploads each one whose image is found in the cache.
    /// A cover missing from the cache is skipped and stays pending. The total parameter only feeds
    /// progress reports, and the return value is the number of covers uploaded.
    /// </summary>
    private async Task<int> UploadPendingCoversAsync(
        string databaseId,
        int total,
        IProgress<CatalogSynchronizationProgress>? progress,
        CancellationToken cancellationToken)
    {
        var uploaded = 0;

        while (true)
        {
            var covers = await _store.GetPendingCatalogCoversAsync(500, cancellationToken)
                .ConfigureAwait(false);

            if (covers.Count == 0)
                break;

            var progressed = false;
            foreach (var cover in covers)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var cached = await _imageCache.TryGetAsync(cover.CacheKey, cancellationToken).ConfigureAwait(false);
                if (cached is null)
                    continue;

                // Disposing the content stream after the upload happens even if the upload throws.
                using (cached.Content)
                    await _transport.UploadCatalogCoverAsync(
                        databaseId, cover, cached.Content, cancellationToken
                    ).ConfigureAwait(false);

                // The cover is marked uploaded only after a successful upload, so a failed upload
                // leaves it pending for a later run.
                await _store.MarkCatalogCoverAsUploadedAsync(
                    cover.SourceItemId, cover.Kind, cover.Cover.Hash, cancellationToken
                ).ConfigureAwait(false);

                progressed = true;
                uploaded++;
                progress?.Report(new CatalogSynchronizationProgress
                {
                    Message = "Synchronisation des jaquettes...",
                    Current = uploaded,
                    Total = total
                });
            }

            // Stops when a page uploaded nothing, because every cover was missing from the cache
            // and rereading would loop. It also stops after a page shorter than 500.
            if (!progressed || covers.Count < 500)
                break;
        }

        return uploaded;
    }
}
