/*
 * Tests the settings kept in a collection's Configuration table, each against a fresh database
 * that TestDatabase makes current. The client IP is fetched once and then read from its stored
 * row, and an unusable address leaves no row at all. The mobile sync category selection is saved
 * to whichever database is current and is read back after switching away and returning.
 */
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;

namespace myCollections.Tests.Data;

[Collection("Database")]
public class SettingsStoreTests
{
    [Fact]
    public async Task ClientIpStore_keeps_one_ip_row()
    {
        using var db = await TestDatabase.CreateAsync();
        var calls = 0;
        // The first call runs the factory; the IPv4-mapped address it returns is stored and
        // returned as plain 10.0.0.7.
        Assert.Equal("10.0.0.7", await ClientIpStore.GetOrCreateAsync(db.ConnectionString, () => { calls++; return Task.FromResult("::ffff:10.0.0.7"); }));
        // Once a row exists, the factory is not called again, so its different address is ignored
        // and calls stays at 1.
        Assert.Equal("10.0.0.7", await ClientIpStore.GetOrCreateAsync(db.ConnectionString, () => { calls++; return Task.FromResult("10.9.9.9"); }));

        Assert.Equal(1, calls);
        Assert.Equal(1, db.Count("SELECT COUNT(*) FROM Configuration WHERE Key = 'IP'"));
        Assert.Equal("10.0.0.7", MySettings.Ip);
    }

    [Fact]
    public async Task ClientIpStore_stores_nothing_for_an_unusable_address()
    {
        using var db = await TestDatabase.CreateAsync();
        Assert.Equal(string.Empty, await ClientIpStore.GetOrCreateAsync(db.ConnectionString, () => Task.FromResult("0.0.0.0")));
        Assert.Equal(0, db.Count("SELECT COUNT(*) FROM Configuration WHERE Key = 'IP'"));
    }

    [Fact]
    public async Task Mobile_sync_selection_is_saved_per_database_and_read_back()
    {
        using var first = await TestDatabase.CreateAsync();
        // The duplicate Music is dropped, and Music, Books, Music reads back as Books, Music.
        await MySettings.SaveMobileSyncCategorySelectionAsync([EntityType.Music, EntityType.Books, EntityType.Music]);
        Assert.Equal([EntityType.Books, EntityType.Music], MySettings.GetMobileSyncCategorySelection());
        // A plain save keeps the per-category flags.
        Assert.True(MySettings.SyncAppsToMobile);

        // A second fresh database has no saved selection, so all eight categories come back.
        using (await TestDatabase.CreateAsync())
            Assert.Equal(8, MySettings.GetMobileSyncCategorySelection().Length);

        // Switching back to the first database's only file restores its selection, which shows the
        // value lives in that database.
        await myCollections.BL.Services.DatabaseServices.ChangeConnectionAsync(Directory.GetFiles(first.Folder).Single());
        Assert.Equal([EntityType.Books, EntityType.Music], MySettings.GetMobileSyncCategorySelection());
        // The raw stored value is the category names joined by commas.
        Assert.Equal("Books,Music", ReadValue(first, "MobileSyncSelectedCategories"));
    }

    private static string ReadValue(TestDatabase db, string key)
    {
        using var connection = new System.Data.SQLite.SQLiteConnection(db.ConnectionString);
        connection.Open();
        using var command = new System.Data.SQLite.SQLiteCommand("SELECT Value FROM Configuration WHERE Key = @key", connection);
        command.Parameters.AddWithValue("@key", key);
        return (string)command.ExecuteScalar();
    }
}
