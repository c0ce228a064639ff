/*
 * Tests the item sync between SqliteSyncStore and AzureSyncTransport on an in-process
 * SyncApiServer, and the transfer of a cover through ImageCacheCoordinator. The first test pushes
 * queued changes, pulls them back from a watermark and applies them to the SyncInbox table. The
 * second checks that reading pending changes passes over kinds left out of the mobile category
 * selection. The third uploads a cover and downloads it into the local cache.
 */
using System.Security.Cryptography;
using myCollections.BL.Covers;
using myCollections.BL.Sync;
using myCollections.Core.Caching;
using myCollections.Core.Domain;
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;

namespace myCollections.Tests.Sync;

/// <summary>The item sync: changes pushed and pulled back, and the media links.</summary>
[Collection("Database")]
public class MobileSyncTests
{
    [Fact]
    public async Task Pushed_changes_come_back_after_the_watermark_and_are_stored()
    {
        using var db = await CatalogPublishingTests.CreateDatabaseAsync();
        await using var api = await SyncApiServer.StartAsync();
        var store = new SqliteSyncStore();
        var transport = api.NewTransport();
        // Only UseLicense is called here, with no GrantToken, and the push and pull below go
        // through with it.
        transport.UseLicense(SyncApiServer.License);
        var book = new Books { Title = "Dune", Media = new Media { Id = db.AddMedia("Shelf") } };
        await DalBooks.Add(book);
        var first = await store.ReadPendingChangesAsync(50, default);
        await transport.PushAsync(first, default);
        // A null watermark pulls from the start. The watermark it returns is passed at 256, so the
        // second pull holds only what came after the first batch.
        var firstPull = await transport.PullAsync(null, 100, default);
        // Marking the first changes as processed means the read at 254 holds only the edit.
        await store.MarkChangesAsProcessedAsync(first.Select(c => c.ChangeId), default);

        book.Title = "Dune Messiah";
        await DalBooks.Add(book);
        var second = await store.ReadPendingChangesAsync(50, default);
        Assert.Equal(1, (await transport.PushAsync(second, default)).AcceptedChanges);
        var batch = await transport.PullAsync(firstPull.Watermark, 100, default);

        Assert.Equal(first.Select(c => c.ChangeId), firstPull.Changes.Select(c => c.ChangeId));
        var pulled = Assert.Single(batch.Changes);
        Assert.Equal((second[0].ChangeId, CollectionEntityKind.Books), (pulled.ChangeId, pulled.EntityKind));
        Assert.False(batch.HasMoreResults);
        // Applying the pulled batch writes into SyncInbox. The query checks for a row with the
        // change's id, the Books kind and the new title in its payload.
        await store.ApplyRemoteChangesAsync(batch, default);
        Assert.Equal(1, db.Count("SELECT COUNT(*) FROM SyncInbox WHERE Id=@id AND EntityKind='Books' AND Payload LIKE '%Dune Messiah%'",
            ("@id", pulled.ChangeId)));
    }

    [Fact]
    public async Task Changes_of_a_switched_off_kind_do_not_hold_back_the_others()
    {
        using var db = await CatalogPublishingTests.CreateDatabaseAsync();
        // Only Books is selected. The game is saved first, so it is queued ahead of the book.
        await MobileSyncCategorySettingsStore.ActivateSelectionAsync([myCollections.Utils.Enums.EntityType.Books]);
        var store = new SqliteSyncStore();
        await DalGames.AddAsync(new Gamez { Title = "Halo", Media = new Media { Id = db.AddMedia("Shelf") } });
        await DalBooks.Add(new Books { Title = "Dune", Media = new Media { Id = db.AddMedia("Box") } });

        // With a limit of 1, the single change returned is the book's. The earlier Games change is
        // passed over and does not take up the one slot.
        var change = Assert.Single(await store.ReadPendingChangesAsync(1, default));
        Assert.Equal(CollectionEntityKind.Books, change.EntityKind);
    }

    [Fact]
    public async Task Cover_is_uploaded_and_downloaded_through_the_links()
    {
        using var db = await CatalogPublishingTests.CreateDatabaseAsync();
        await using var api = await SyncApiServer.StartAsync();
        var bytes = CatalogPublishingTests.Png;
        // The Hash is the upper-case hex SHA-256 of the bytes. The cache key comes from the same
        // mapper the sync uses for Books item "1".
        var asset = new MediaAsset
        {
            MediaId = "Books:1", CacheKey = CollectionItemSyncMapper.GetCoverCacheKey(CollectionEntityKind.Books, "1"),
            ContentType = "image/png", Hash = Convert.ToHexString(SHA256.HashData(bytes))
        };
        var coordinator = new ImageCacheCoordinator(new WindowsImageCache(), new HttpClient(), api.NewTransport());

        await coordinator.UploadAsync(asset, new MemoryStream(bytes), default);
        // The upload only sends the bytes to the server, so the local cache still has nothing for
        // the asset.
        Assert.Null(await coordinator.TryGetAsync(asset, default));
        // The download fills the local cache, so the TryGetAsync at 298 finds the asset. The cast
        // at 297 relies on the stream returned here being a MemoryStream.
        await using var downloaded = await coordinator.GetOrDownloadAsync(asset, default);

        Assert.Equal(bytes, ((MemoryStream)downloaded).ToArray());
        await using var cached = await coordinator.TryGetAsync(asset, default);
        Assert.NotNull(cached);
    }
}
