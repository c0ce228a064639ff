/*
 * The remote side of catalog publishing. It authenticates a publisher from a UserLicense and
 * upserts a DatabaseIdentity. A snapshot is sent as a start call, chunk uploads numbered by index,
 * and a completion call; incremental changes are pushed separately, and cover content is uploaded
 * on its own. Every call except the first two is addressed by a database id string.
 */
using System.IO;
using myCollections.Core.Auth;
using myCollections.Core.Catalog;

namespace myCollections.Core.Abstractions;

public interface ICatalogSyncTransport
{
    Task<CatalogTokenResponse> AuthenticatePublisherAsync(
        UserLicense license,
        CancellationToken cancellationToken);

    Task<DatabaseIdentity> UpsertDatabaseAsync(
        DatabaseIdentity identity,
        CancellationToken cancellationToken);

    Task<string> StartSnapshotAsync(
        string databaseId,
        CatalogSnapshotStartRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Each chunk call carries both the database id and a snapshot id string, plus its own
    /// chunkIndex.
    /// </summary>
    Task UploadSnapshotChunkAsync(
        string databaseId,
        string snapshotId,
        int chunkIndex,
        CatalogSnapshotChunkRequest request,
        CancellationToken cancellationToken);

    Task CompleteSnapshotAsync(
        string databaseId,
        string snapshotId,
        CatalogSnapshotCompleteRequest request,
        CancellationToken cancellationToken);

    Task<CatalogChangesResponse> PushCatalogChangesAsync(
        string databaseId,
        CatalogChangesRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// The cover's bytes travel as a separate Stream rather than inside the CatalogCoverUpload
    /// object.
    /// </summary>
    Task UploadCatalogCoverAsync(
        string databaseId,
        CatalogCoverUpload cover,
        Stream content,
        CancellationToken cancellationToken);
}
