/*
 * Exercises catalogue publishing against an in-process SyncApiServer: a refused licence, a full
 * snapshot through CatalogSynchronizer, and the changes queued when items are saved or deleted
 * through the Dal classes. Each test opens its database through CreateDatabaseAsync and reads back
 * what the server holds through GetBytesAsync and GetJsonAsync, where null means the route
 * answered 404. Where the server's licence check would stop the test, GrantToken gives the
 * transport a catalogue token so publishing can go on.
 */
using System.Net;
using System.Reflection;
using System.Text.Json.Nodes;
using myCollections.BL.Covers;
using myCollections.BL.Sync;
using myCollections.Core.Azure;
using myCollections.Core.Catalog;
using myCollections.Core.Domain;
using myCollections.Core.Synchronization;
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Sync;
using myCollections.Tests.Data;
using myCollections.Utils.Enums;

namespace myCollections.Tests.Sync;

/// <summary>The catalogue the mobile app reads: the snapshot, then the changes the triggers queue.</summary>
[Collection("Database")]
public class CatalogPublishingTests
{
    /// <summary>
    /// Fixed cover bytes, also used by MobileSyncTests. They are compared byte for byte after the
    /// round trip through the server.
    /// </summary>
    internal static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];

    /// <summary>A collection whose covers are cached in its own temp folder.</summary>
    internal static async Task<TestDatabase> CreateDatabaseAsync()
    {
        var db = await TestDatabase.CreateAsync();
        // CachePath is a MySettings value, so it is reset for every new database and points the
        // image cache into that database's own folder.
        MySettings.CachePath = Path.Combine(db.Folder, "cache");
        return db;
    }

    [Fact]
    public async Task Refused_licence_publishes_nothing()
    {
        using var db = await CreateDatabaseAsync();
        await using var api = await SyncApiServer.StartAsync();
        var store = new SqliteSyncStore();
        // This transport is given no token, so publishing has to go through the server's licence
        // check, which answers 403.
        var publisher = new CatalogPublisher(store, api.NewTransport(), new WindowsImageCache());
        var item = new CatalogItemLite { SourceItemId = "1", Kind = CollectionEntityKind.Books, Title = "Dune" };

        var error = await Assert.ThrowsAsync<HttpRequestException>(
            () => publisher.PublishSnapshotAsync(SyncApiServer.License, [item], null, null, null, default));

        Assert.Equal(HttpStatusCode.Forbidden, error.StatusCode);
        // After the refusal, the server has no database record for this identity and the store
        // still reports no completed snapshot.
        var identity = await store.GetOrCreateDatabaseIdentityAsync(null, default);
        Assert.Null(await api.GetBytesAsync($"databases/{identity.DatabaseId}"));
        Assert.False(await store.HasCompletedInitialCatalogSnapshotAsync(default));
    }

    [Fact]
    public async Task Snapshot_reaches_the_service_item_for_item_with_covers()
    {
        using var db = await CreateDatabaseAsync();
        await using var api = await SyncApiServer.StartAsync();
        var book = new Books { Title = "Dune", Media = new Media { Id = db.AddMedia("Shelf") }, Cover = Png };
        await DalBooks.Add(book);
        var movie = new Movie { Title = "Alien", Media = new Media { Id = db.AddMedia("DVD") } };
        await DalMovie.GetInstance.Add(movie);
        await DalXxx.AddAsync(new XXX { Title = "Not selected", Media = new Media { Id = db.AddMedia("Disk") } });
        // The key and email are set to the test licence before the provider's current licence is
        // read at 163.
        MySettings.RegKey = SyncApiServer.License.Key;
        MySettings.Email = SyncApiServer.License.Email;
        var licenses = new SettingsLicenseProvider();
        var synchronizer = new CatalogSynchronizer(new SyncConfiguration { ApiBaseUri = api.BaseUri, ApiKey = "test" }, licenses);
        // The synchronizer builds its own transport and keeps it in the private _transport field.
        // Reflection reads it so that GrantToken can give it a token. Renaming the field makes
        // GetField return null and the test fail.
        var transport = (AzureSyncTransport)typeof(CatalogSynchronizer)
            .GetField("_transport", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(synchronizer)!;
        SyncApiServer.GrantToken(transport, licenses.GetCurrent()!);

        // The expected result is (2, 1): two items, the book and the movie, and one cover, because
        // only the book has Cover bytes.
        var result = await synchronizer.SynchronizeSnapshotAsync([EntityType.Books, EntityType.Movie], null!, default);

        Assert.Equal((2, 1), (result.PublishedItems, result.UploadedCovers));
        var databaseId = (await new SqliteSyncStore().GetOrCreateDatabaseIdentityAsync(null, default)).DatabaseId;
        var items = (await api.GetJsonAsync($"databases/{databaseId}/items"))!.AsArray();
        // The expected rows are sorted by "kind/id" with ordinal comparison, to match the order in
        // which the server lists items.
        Assert.Equal(
            new[] { ("Books", book.Id, "Dune"), ("Movies", movie.Id, "Alien") }.OrderBy(i => i.Item1 + "/" + i.Item2, StringComparer.Ordinal),
            items.Select(i => ((string)i!["kind"]!, (string)i["sourceItemId"]!, (string)i["title"]!)));
        Assert.Equal(Png, await api.GetBytesAsync($"databases/{databaseId}/items/Books/{book.Id}/cover"));
        // The movie had no cover, so its cover route answers 404 and GetBytesAsync returns null.
        Assert.Null(await api.GetBytesAsync($"databases/{databaseId}/items/Movies/{movie.Id}/cover"));
        // Once confirmed, the snapshot's categories are the ones published from now on.
        Assert.True(await synchronizer.HasCompletedSnapshotAsync(default));
        Assert.Equal([EntityType.Books, EntityType.Movie], MySettings.GetMobileSyncCategorySelection());
        Assert.False(MySettings.SyncXxxToMobile);

        // Later edits go out with the pending changes.
        book.Title = "Dune Messiah";
        // Calling Add again on an existing book saves the edit. The queue then holds exactly one
        // change, and publishing it updates the title on the server.
        await DalBooks.Add(book);
        Assert.Equal(1, (await synchronizer.PublishPendingChangesAsync(default)).PublishedChanges);
        var edited = (await api.GetJsonAsync($"databases/{databaseId}/items"))!.AsArray();
        Assert.Equal("Dune Messiah", (string)edited.Single(i => (string)i!["sourceItemId"]! == book.Id)!["title"]!);
    }

    [Fact]
    public async Task Edits_through_a_Dal_are_queued_and_delivered()
    {
        using var db = await CreateDatabaseAsync();
        await using var api = await SyncApiServer.StartAsync();
        var book = new Books { Title = "Dune", Media = new Media { Id = db.AddMedia("Shelf") } };
        await DalBooks.Add(book);
        var store = new SqliteSyncStore();

        book.Title = "Dune Messiah";
        // Two saves of the same book before any read leave a single pending upsert that carries
        // the latest title, as Assert.Single below shows.
        await DalBooks.Add(book);
        var changes = await store.ReadPendingCatalogChangesAsync(500, default);

        var change = Assert.Single(changes);
        Assert.Equal((book.Id, CollectionEntityKind.Books, CatalogChangeOperation.Upsert, "Dune Messiah"),
            (change.SourceItemId, change.Kind, change.Operation, change.Item!.Title));
        var transport = api.NewTransport();
        SyncApiServer.GrantToken(transport, SyncApiServer.License);
        var identity = await store.GetOrCreateDatabaseIdentityAsync(null, default);
        // The database record is created on the server before any changes are pushed to it.
        await transport.UpsertDatabaseAsync(identity, default);
        var response = await transport.PushCatalogChangesAsync(identity.DatabaseId, new CatalogChangesRequest { Changes = changes }, default);
        // The server confirms by change id, and exactly the one pushed id comes back.
        Assert.Equal([change.ChangeId], response.AcceptedChangeIds);
        var item = Assert.Single((await api.GetJsonAsync($"databases/{identity.DatabaseId}/items"))!.AsArray());
        Assert.Equal("Dune Messiah", (string)item!["title"]!);

        // A removed item goes out as a delete and leaves the catalogue.
        await store.MarkCatalogChangesAsProcessedAsync(response.AcceptedChangeIds, default);
        // Deleting the row directly through Dal still queues a change. It is a Delete with a null
        // Item, and pushing it empties the server's catalogue.
        await Dal.DeleteById("Books", "Id", book.Id);
        var delete = Assert.Single(await store.ReadPendingCatalogChangesAsync(500, default));
        Assert.Equal((CatalogChangeOperation.Delete, null), (delete.Operation, delete.Item));
        await transport.PushCatalogChangesAsync(identity.DatabaseId, new CatalogChangesRequest { Changes = [delete] }, default);
        Assert.Empty((await api.GetJsonAsync($"databases/{identity.DatabaseId}/items"))!.AsArray());
    }
}
