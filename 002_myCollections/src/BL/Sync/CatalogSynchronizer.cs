using myCollections.BL.Covers;
using myCollections.Core.Auth;
using myCollections.Core.Azure;
using myCollections.Core.Caching;
using myCollections.Core.Catalog;
using myCollections.Core.Synchronization;
using myCollections.Data.SqlLite;
using myCollections.Sync;
using myCollections.Utils;
using myCollections.Utils.Enums;
using System.Net.Http;

namespace myCollections.BL.Sync;

/// <summary>
/// Publishes the current collection's catalogue for the mobile app: the full snapshot the
/// preferences start, then, once a snapshot is complete, the pending changes in the background.
/// The transport (and the token it holds) lives as long as this object; the store and the
/// publisher belong to one connection string.
/// </summary>
public sealed class CatalogSynchronizer
{
    private static readonly TimeSpan PublicationInterval = TimeSpan.FromMinutes(1);
    private readonly SyncConfiguration _configuration;
    private readonly IUserLicenseProvider _licenseProvider;
    private readonly AzureSyncTransport _transport;
    // The mapper's default cache: FullSyncBuilder and the store write the covers the publisher uploads.
    private readonly IImageCache _imageCache = new WindowsImageCache();
    private readonly object _gate = new();
    private string _connectionString;
    private SqliteSyncStore _store;
    private CatalogPublisher _publisher;

    public CatalogSynchronizer(SyncConfiguration configuration, IUserLicenseProvider licenseProvider)
    {
        _configuration = configuration;
        _licenseProvider = licenseProvider;
        _transport = new AzureSyncTransport(new HttpClient(), new AzureSyncOptions
        {
            BaseEndpoint = configuration.ApiBaseUri,
            ApiKey = configuration.ApiKey,
            ClientName = configuration.ClientName
        });
    }

    /// <summary>The next call opens a store on this database.</summary>
    public void ChangeConnectionString(string connectionString)
    {
        lock (_gate)
        {
            _connectionString = connectionString;
            _store = null;
            _publisher = null;
        }
    }

    public Task<bool> HasCompletedSnapshotAsync(CancellationToken cancellationToken)
    {
        return GetStore(out _).HasCompletedInitialCatalogSnapshotAsync(cancellationToken);
    }

    /// <summary>
    /// Publishes the chosen categories as the new catalogue; once the service confirms it, they
    /// become the categories whose changes are published.
    /// </summary>
    public async Task<CatalogPublicationResult> SynchronizeSnapshotAsync(
        EntityType[] categories,
        IProgress<CatalogSynchronizationProgress> progress,
        CancellationToken cancellationToken)
    {
        if (_configuration.ApiKey is null)
            throw new InvalidOperationException("La synchronisation n'est pas configurée (clé d'API absente).");
        var license = _licenseProvider.GetCurrent()
            ?? throw new InvalidOperationException("L'email et la clé Pro sont requis pour synchroniser le catalogue.");

        GetStore(out var publisher);
        var items = await new FullSyncBuilder(_imageCache).BuildCatalogAsync(categories, progress, cancellationToken).ConfigureAwait(false);
        return await publisher.PublishSnapshotAsync(
            license,
            items,
            null,
            progress,
            () => MobileSyncCategorySettingsStore.ActivateSelectionAsync(categories),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Null when sync is off, there is no licence or no snapshot has been completed.</summary>
    public async Task<CatalogPublicationResult> PublishPendingChangesAsync(CancellationToken cancellationToken)
    {
        var license = _configuration.ApiKey is null ? null : _licenseProvider.GetCurrent();
        if (license is null)
            return null;

        var store = GetStore(out var publisher);
        if (!await store.HasCompletedInitialCatalogSnapshotAsync(cancellationToken).ConfigureAwait(false))
            return null;

        return await publisher.PublishPendingChangesAsync(license, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Publishes the pending changes every minute until cancelled; a failure is logged and retried next time.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(PublicationInterval);
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            try
            {
                await PublishPendingChangesAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Util.LogException(ex, "PublishPendingCatalogChanges", false);
            }
        }
    }

    private SqliteSyncStore GetStore(out CatalogPublisher publisher)
    {
        lock (_gate)
        {
            if (_store is null)
            {
                _store = new SqliteSyncStore(_connectionString);
                _publisher = new CatalogPublisher(_store, _transport, _imageCache);
            }

            publisher = _publisher;
            return _store;
        }
    }
}
