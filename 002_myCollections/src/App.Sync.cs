using myCollections.BL.Sync;
using myCollections.Core.Catalog;
using myCollections.Sync;
using myCollections.Utils.Enums;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace myCollections
{
    /// <summary>
    /// The mobile catalogue sync: the preferences' snapshot and, in the background, the changes that follow.
    /// The work runs on pool threads, away from the UI thread (see FullSyncBuilder).
    /// </summary>
    public partial class App : Application
    {
        private CatalogSynchronizer _catalogSynchronizer;

        private CatalogSynchronizer CatalogSynchronizer =>
            _catalogSynchronizer ??= new CatalogSynchronizer(SyncConfiguration.Load(), new SettingsLicenseProvider());

        public Task<bool> HasCompletedCurrentCatalogSnapshotAsync()
        {
            var synchronizer = CatalogSynchronizer;
            return Task.Run(() => synchronizer.HasCompletedSnapshotAsync(CancellationToken.None));
        }

        public Task<CatalogPublicationResult> SynchronizeCatalogSnapshotAsync(
            EntityType[] selectedCategories,
            IProgress<CatalogSynchronizationProgress> progress,
            CancellationToken cancellationToken)
        {
            var synchronizer = CatalogSynchronizer;
            return Task.Run(() => synchronizer.SynchronizeSnapshotAsync(selectedCategories, progress, cancellationToken), cancellationToken);
        }

        /// <summary>Starts publishing the pending catalogue changes in the background; call once the database is open.</summary>
        public void StartCatalogPublishing()
        {
            var synchronizer = CatalogSynchronizer;
            _ = Task.Run(() => synchronizer.RunAsync(CancellationToken.None));
        }

        /// <summary>Handler for ManagePreferences.ConnectionStringChanged: the new database gets its own sync store.</summary>
        public void OnConnectionStringChanged(object sender, string connectionString)
        {
            CatalogSynchronizer.ChangeConnectionString(connectionString);
        }
    }
}
