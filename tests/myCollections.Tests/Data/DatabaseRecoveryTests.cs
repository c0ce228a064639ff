/*
 * Checks DatabaseRecovery.EnsureValidAsync on three kinds of file: a missing one, an unreadable
 * one, and a real database whose Version value decides which missing tables are accepted. Every
 * test works in its own temp folder, which also receives any recovered copy. Execute and Dispose
 * clear the SQLite connection pools so that no pooled connection keeps a file open while it is
 * edited again or while the folder is deleted.
 */
using System.Data.SQLite;
using myCollections.Data.Dals;

namespace myCollections.Tests.Data;

[Collection("Database")]
public class DatabaseRecoveryTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("myCollectionsRecovery").FullName;

    /// <summary>
    /// The path is turned into a bare connection string, and the test folder is given as the place
    /// where a replacement copy is written.
    /// </summary>
    private Task<DatabaseSelectionResult> Check(string path) => DatabaseRecovery.EnsureValidAsync("Data Source=" + path, _folder);

    /// <summary>A recovered copy is the empty database and passes the same check unchanged.</summary>
    private async Task AssertFreshCopy(DatabaseSelectionResult result, string original)
    {
        Assert.True(result.WasRecovered);
        Assert.Equal(Path.GetFullPath(original), result.OriginalPath);
        Assert.NotEqual(result.OriginalPath, result.DatabasePath);
        Assert.NotNull(result.RecoveryReason);
        // A second check of the recovered copy must neither recover it again nor move it, which
        // shows the copy passes the same rules.
        var again = await Check(result.DatabasePath);
        Assert.False(again.WasRecovered);
        Assert.Equal(result.DatabasePath, again.DatabasePath);
    }

    [Fact]
    public async Task Missing_file_gets_an_empty_database()
    {
        var path = Path.Combine(_folder, "missing.db");
        await AssertFreshCopy(await Check(path), path);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task Damaged_file_gets_an_empty_database_and_is_left_alone()
    {
        var path = Path.Combine(_folder, "damaged.db");
        // Produces 4096 bytes of i*7 truncated to a byte, a repeating pattern that is not a
        // database; for example, i = 40 gives 280, which is stored as 24.
        var garbage = Enumerable.Range(0, 4096).Select(i => (byte)(i * 7)).ToArray();
        await File.WriteAllBytesAsync(path, garbage);
        await AssertFreshCopy(await Check(path), path);
        // The damaged file must be unchanged byte for byte, because the empty copy is written
        // elsewhere.
        Assert.Equal(garbage, await File.ReadAllBytesAsync(path));
    }

    [Fact]
    public async Task Good_file_is_kept_and_the_version_decides_which_tables_may_be_missing()
    {
        // Checking a missing path yields a fresh valid copy, and that copy's path is used from
        // here on.
        var path = (await Check(Path.Combine(_folder, "first.db"))).DatabasePath;
        // With Version set to 30, a database without the Episodes table is still accepted as it
        // is.
        Execute(path, "DROP TABLE Episodes; UPDATE Configuration SET Value = '30' WHERE Key = 'Version'");
        var kept = await Check(path);
        Assert.False(kept.WasRecovered);
        Assert.Equal(path, kept.DatabasePath);

        // Raising Version to 34 makes the same missing table a reason to recover, and the reason
        // names the table.
        Execute(path, "UPDATE Configuration SET Value = '34' WHERE Key = 'Version'");
        var recovered = await Check(path);
        Assert.True(recovered.WasRecovered);
        Assert.Contains("Episodes", recovered.RecoveryReason);
    }

    private static void Execute(string path, string sql)
    {
        using (var connection = new SQLiteConnection("Data Source=" + path))
        {
            connection.Open();
            using var command = new SQLiteCommand(sql, connection);
            command.ExecuteNonQuery();
        }

        // Pooled connections are cleared so the next check sees the file without a handle still
        // held on it.
        SQLiteConnection.ClearAllPools();
    }

    public void Dispose()
    {
        SQLiteConnection.ClearAllPools();
        // An IOException from a file still in use is swallowed, so cleanup never fails a test.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}
