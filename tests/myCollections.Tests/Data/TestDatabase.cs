using System.Data.SQLite;
using myCollections.BL.Services;
using myCollections.Data.Dals;

namespace myCollections.Tests.Data;

/// <summary>Tests that switch the program's static connection string run one at a time.</summary>
[CollectionDefinition("Database", DisableParallelization = true)]
public sealed class DatabaseCollection
{
}

/// <summary>A fresh empty collection in a temp folder, made the current one as the program does.</summary>
internal sealed class TestDatabase : IDisposable
{
    private TestDatabase(string folder) => Folder = folder;

    public string Folder { get; }
    public string ConnectionString => Dal.ConnectionString;

    public static async Task<TestDatabase> CreateAsync()
    {
        var folder = Directory.CreateTempSubdirectory("myCollectionsTests").FullName;
        // A missing file gets a copy of the embedded empty database in the given folder.
        var empty = await DatabaseRecovery.EnsureValidAsync("Data Source=" + Path.Combine(folder, "none.db"), folder);
        await DatabaseServices.ChangeConnectionAsync(empty.DatabasePath);
        return new TestDatabase(folder);
    }

    public void Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var connection = new SQLiteConnection(ConnectionString);
        connection.Open();
        using var command = new SQLiteCommand(sql, connection);
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    public long Count(string sql, params (string Name, object? Value)[] parameters)
    {
        using var connection = new SQLiteConnection(ConnectionString);
        connection.Open();
        using var command = new SQLiteCommand(sql, connection);
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>Adds a media row and returns its Id.</summary>
    public string AddMedia(string name)
    {
        var id = Guid.NewGuid().ToString();
        Execute("INSERT INTO Media (Id, Name) VALUES (@id, @name)", ("@id", id), ("@name", name));
        return id;
    }

    /// <summary>Links a new genre, a new artist with a job and a link to an item, the way the services store them.</summary>
    public void AddRelations(string itemId, string genreTable, string genreLink, string genreItemColumn, string genreColumn,
        string? artistLink, string? artistItemColumn, string linkTable, string linkItemColumn)
    {
        var genreId = Guid.NewGuid().ToString();
        Execute($"INSERT INTO {genreTable} (Id, DisplayName, RealName) VALUES (@id, 'Fantasy', 'Fantasy')", ("@id", genreId));
        Execute($"INSERT INTO {genreLink} ({genreItemColumn}, {genreColumn}) VALUES (@item, @genre)", ("@item", itemId), ("@genre", genreId));
        if (artistLink != null)
        {
            var artistId = Guid.NewGuid().ToString();
            var jobId = Guid.NewGuid().ToString();
            Execute("INSERT INTO Artist (Id, FulleName, FirstName, LastName) VALUES (@id, 'Ann Lee', 'Ann', 'Lee')", ("@id", artistId));
            Execute("INSERT INTO Job (Id, Name) VALUES (@id, 'Author')", ("@id", jobId));
            Execute($"INSERT INTO {artistLink} ({artistItemColumn}, Artist_Id, Job_Id) VALUES (@item, @artist, @job)",
                ("@item", itemId), ("@artist", artistId), ("@job", jobId));
        }

        Execute($"INSERT INTO {linkTable} (Id, {linkItemColumn}, Path) VALUES (@id, @item, 'https://example.org/item')",
            ("@id", Guid.NewGuid().ToString()), ("@item", itemId));
    }

    /// <summary>Polls for the end of a fire-and-forget write.</summary>
    public static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    public void Dispose()
    {
        SQLiteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
