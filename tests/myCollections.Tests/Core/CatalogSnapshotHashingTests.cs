/*
 * Checks three pieces of the sync and catalogue core. CatalogSnapshotHashing's idempotency key
 * depends on the database name and the item's content but not on its UpdatedAt.
 * DefaultSyncConflictResolver picks between two changes by timestamp. CatalogContract checks
 * change shapes and normalizes telemetry IP addresses.
 */
using myCollections.Core.Catalog;
using myCollections.Core.Domain;
using myCollections.Core.Synchronization;

namespace myCollections.Tests.Core;

public class CatalogSnapshotHashingTests
{
    /// <summary>
    /// SourceItemId, Kind and Genres are fixed, so the tests below vary only the title and
    /// UpdatedAt.
    /// </summary>
    private static CatalogItemLite Item(string title, DateTimeOffset updatedAt) => new()
    {
        SourceItemId = "7", Kind = CollectionEntityKind.Games, Title = title, Genres = new[] { "RPG" }, UpdatedAt = updatedAt,
    };

    [Fact]
    public void SameDatabaseAndItems_GiveTheSameKey_AndAMaterialChangeAnother()
    {
        var key = CatalogSnapshotHashing.ComputeIdempotencyKey("db", new[] { Item("Zelda", DateTimeOffset.MinValue) });

        // UpdatedAt going from MinValue to MaxValue leaves the key as it was, while a new title or
        // another database name gives a different key.
        Assert.Equal(key, CatalogSnapshotHashing.ComputeIdempotencyKey("db", new[] { Item("Zelda", DateTimeOffset.MaxValue) }));
        Assert.NotEqual(key, CatalogSnapshotHashing.ComputeIdempotencyKey("db", new[] { Item("Zelda II", DateTimeOffset.MinValue) }));
        Assert.NotEqual(key, CatalogSnapshotHashing.ComputeIdempotencyKey("other", new[] { Item("Zelda", DateTimeOffset.MinValue) }));
        Assert.StartsWith(CatalogSnapshotHashing.CurrentVersionPrefix, key);
    }

    [Fact]
    public void DefaultConflictResolver_KeepsTheLaterChange_AndTheLocalOneOnEqualTimes()
    {
        var resolver = new DefaultSyncConflictResolver();
        SyncChange Change(string id, int minute) => new()
        {
            ChangeId = id, EntityId = "1", Timestamp = new DateTimeOffset(2026, 1, 1, 0, minute, 0, TimeSpan.Zero),
        };

        // The later timestamp wins from either side. With equal timestamps at minute 2, the local
        // change is kept.
        Assert.Equal("remote", resolver.ResolveConflict(Change("local", 1), Change("remote", 2)).ChangeId);
        Assert.Equal("local", resolver.ResolveConflict(Change("local", 3), Change("remote", 2)).ChangeId);
        Assert.Equal("local", resolver.ResolveConflict(Change("local", 2), Change("remote", 2)).ChangeId);
    }

    [Fact]
    public void CatalogContract_RefusesAnUpsertWithoutItemAndADeleteWithOne()
    {
        var item = Item("Zelda", DateTimeOffset.UtcNow);
        CatalogChange Change(CatalogChangeOperation operation, CatalogItemLite? with) => new()
        {
            ChangeId = "c", SourceItemId = "7", Kind = CollectionEntityKind.Games, Operation = operation, Item = with,
        };

        CatalogContract.ValidateChange(Change(CatalogChangeOperation.Upsert, item));
        CatalogContract.ValidateChange(Change(CatalogChangeOperation.Delete, null));
        Assert.ThrowsAny<ArgumentException>(() => CatalogContract.ValidateChange(Change(CatalogChangeOperation.Upsert, null)));
        Assert.ThrowsAny<ArgumentException>(() => CatalogContract.ValidateChange(Change(CatalogChangeOperation.Delete, item)));
        Assert.True(CatalogContract.TryNormalizeTelemetryIp(" ::ffff:10.0.0.1 ", out var ip));
        Assert.Equal("10.0.0.1", ip);
        Assert.False(CatalogContract.TryNormalizeTelemetryIp("0.0.0.0", out _));
    }
}
