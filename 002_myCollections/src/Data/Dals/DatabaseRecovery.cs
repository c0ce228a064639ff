/*
 * Decides which SQLite database file the app should open. It checks the file named in a connection
 * string for existence, size, required tables, the Configuration key/value columns and
 * version-dependent tables. When any check fails, it copies an embedded empty database to a new
 * uniquely named file, checks that copy the same way, and returns it in place of the original. The
 * original file is only read and is left where it is. A static semaphore lets one caller at a time
 * run the whole check and copy.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace myCollections.Data.Dals;

/// <summary>
/// When WasRecovered is false, DatabasePath equals OriginalPath and RecoveryReason is null; when
/// true, DatabasePath is the new copy.
/// </summary>
internal sealed record DatabaseSelectionResult(
    string ConnectionString,
    string DatabasePath,
    string OriginalPath,
    string? RecoveryReason,
    bool WasRecovered);

internal static class DatabaseRecovery
{
    private const string EmptyDatabaseResourceName = "myCollections.Data.SqlLite.EmptyDatabase.db";

    /// <summary>
    /// A count of one lets a single caller through at a time, across every caller in the process.
    /// </summary>
    private static readonly SemaphoreSlim InitializationGate = new(1, 1);
    /// <summary>
    /// Matched case-insensitively against sqlite_master; Artist_Role and Episodes are checked only
    /// after the stored version is known.
    /// </summary>
    private static readonly string[] RequiredTables =
    {
        "AppType", "App_Editor", "App_Links", "Apps", "Apps_AppType", "Apps_Ressources", "Artist",
        "Artist_Credits", "Artist_Role", "AspectRatio", "AudioType", "BookFormat", "BookType", "Book_Artist_Job",
        "Book_Links", "Books", "Books_BookType", "Books_Ressources", "CleanTitle", "Configuration", "Episodes",
        "FileFormat", "Friends", "Gamez", "GamezType", "Gamez_GamezType", "Gamez_Links", "Gamez_Ressources", "Item_Metadata", "Job",
        "Language", "Loan", "Media", "MediaType", "MetaData", "Movie", "Movie_Artist_Job",
        "Movie_Audio", "Movie_Genre", "Movie_Links", "Movie_MovieGenre", "Movie_Ressources", "Movie_Studio",
        "Movie_SubTitle", "Music", "Music_Artist_Job", "Music_Genre", "Music_Links", "Music_MusicGenre",
        "Music_Ressources", "Music_Studio", "Music_Tracks", "Nds", "Nds_GamezType", "Nds_Links",
        "Nds_Ressources", "Platform", "ResourcesType", "Ressources", "Series", "SeriesSeason_Ressources",
        "Series_Artist_Job", "Series_Links", "Series_MovieGenre", "Series_Season", "Type", "XXX", "XXX_Artist_Job",
        "XXX_Genre", "XXX_Links", "XXX_Ressources", "XXX_Studio", "XXX_XXXGenre"
    };

    internal static async Task<DatabaseSelectionResult> EnsureValidAsync(string connectionString, string? recoveryDirectory = null)
    {
        // A blank connection string throws before the gate is taken.
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        await InitializationGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var normalizedConnectionString = Dal.NormalizeConnectionString(connectionString);
            var builder = new SQLiteConnectionStringBuilder(normalizedConnectionString);
            // A connection string without a data source throws here, and the finally block still
            // releases the gate.
            ArgumentException.ThrowIfNullOrWhiteSpace(builder.DataSource);

            // A relative path resolves against the current directory; writing it back makes the
            // returned connection string and path name the same absolute file.
            var originalPath = Path.GetFullPath(builder.DataSource);
            builder.DataSource = originalPath;
            normalizedConnectionString = Dal.NormalizeConnectionString(builder.ConnectionString);

            var recoveryReason = await GetRecoveryReasonAsync(normalizedConnectionString, originalPath).ConfigureAwait(false);
            if (recoveryReason is null)
                return new DatabaseSelectionResult(normalizedConnectionString, originalPath, originalPath, null, false);

            // Without an explicit directory, copies go under the local application data folder in
            // myCollections\Databases.
            var destinationDirectory = Path.GetFullPath(
                recoveryDirectory ??
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "myCollections",
                    "Databases"));
            // The UTC timestamp to the second plus a GUID keeps names distinct even within one
            // second, and CreateNew below fails rather than overwrite an existing file.
            var recoveredPath = Path.Combine(
                destinationDirectory,
                $"myCollections-recovered-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.db");
            var created = false;

            try
            {
                // A missing resource throws while created is still false, so the catch has no file
                // to delete.
                await using var template = typeof(DatabaseRecovery).Assembly.GetManifestResourceStream(EmptyDatabaseResourceName)
                    ?? throw new InvalidOperationException("The embedded empty collection database is missing.");

                Directory.CreateDirectory(destinationDirectory);
                await using (var destination = new FileStream(
                    recoveredPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    81920,
                    useAsync: true))
                {
                    // Set before copying, so a copy that fails partway is deleted by the catch.
                    created = true;
                    await template.CopyToAsync(destination).ConfigureAwait(false);
                    await destination.FlushAsync().ConfigureAwait(false);
                }

                var recoveredBuilder = new SQLiteConnectionStringBuilder
                {
                    DataSource = recoveredPath
                };
                var recoveredConnectionString = Dal.NormalizeConnectionString(recoveredBuilder.ConnectionString);
                // The template passes through the same check as the original, so a broken resource
                // throws and its copy is removed.
                var invalidTemplateReason = await GetRecoveryReasonAsync(recoveredConnectionString, recoveredPath).ConfigureAwait(false);
                if (invalidTemplateReason is not null)
                    throw new InvalidDataException("The embedded empty collection database is invalid: " + invalidTemplateReason);

                return new DatabaseSelectionResult(
                    recoveredConnectionString,
                    recoveredPath,
                    originalPath,
                    recoveryReason,
                    true);
            }
            catch
            {
                // Deletion is best effort: IO and access errors are ignored so that the original
                // exception is the one rethrown.
                if (created)
                {
                    try { File.Delete(recoveredPath); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }

                throw;
            }
        }
        finally
        {
            InitializationGate.Release();
        }
    }

    /// <summary>
    /// Returns null when the file is usable, otherwise a message giving the first failed check.
    /// Errors other than a missing file or folder, or SQLite errors other than corrupt or
    /// not-a-database, reach the caller as exceptions.
    /// </summary>
    private static async Task<string?> GetRecoveryReasonAsync(
        string connectionString,
        string databasePath)
    {
        try
        {
            await using var file = new FileStream(
                databasePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // A zero-length file is rejected before SQLite sees it; the sharing flags let other
            // handles on the file stay open.
            if (file.Length == 0)
                return "The database file is empty.";
        }
        catch (FileNotFoundException) { return "The database file does not exist."; }
        catch (DirectoryNotFoundException) { return "The database directory does not exist."; }

        // Read-only with FailIfMissing, so the probe can never create or change the file; pooling
        // is off so the connection is fully closed afterwards.
        var probeBuilder = new SQLiteConnectionStringBuilder(Dal.NormalizeConnectionString(connectionString))
        {
            ReadOnly = true,
            FailIfMissing = true,
            Pooling = false,
            JournalMode = SQLiteJournalModeEnum.Default
        };

        try
        {
            await using var validationConnection = new SQLiteConnection(probeBuilder.ConnectionString);
            await validationConnection.OpenAsync().ConfigureAwait(false);

            var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using (var command = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type = 'table'", validationConnection))
            await using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                while (await reader.ReadAsync().ConfigureAwait(false))
                    tables.Add(reader.GetString(0));

            // This first pass skips the two version-dependent tables, since the version can only
            // be read once Configuration is confirmed.
            var missingTables = RequiredTables.Where(table =>
                table != "Artist_Role" && table != "Episodes" &&
                !tables.Contains(table)).ToArray();
            if (missingTables.Length > 0)
                return "Missing database tables: " + string.Join(", ", missingTables) + ".";

            var configurationColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using (var command = new SQLiteCommand("PRAGMA table_info(Configuration)", validationConnection))
            await using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                while (await reader.ReadAsync().ConfigureAwait(false))
                    configurationColumns.Add(reader.GetString(1));

            // Key and Value are the two columns the version query below needs.
            var missingConfigurationColumns = new[] { "Key", "Value" }.Where(column => !configurationColumns.Contains(column)).ToArray();
            if (missingConfigurationColumns.Length > 0)
                return "Missing Configuration columns: " + string.Join(", ", missingConfigurationColumns) + ".";

            await using var versionCommand = new SQLiteCommand(
                "SELECT Value FROM Configuration WHERE Key = 'Version' LIMIT 1",
                validationConnection);
            var value = await versionCommand.ExecuteScalarAsync().ConfigureAwait(false);
            // A missing row or a non-integer value leaves version at 0, which makes both
            // version-dependent tables required.
            int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var version);

            // Artist_Role is required except for versions 25 to 30 and Episodes except for 25 to
            // 33; for example version 28 needs neither, 32 needs Artist_Role only, and 40 needs
            // both.
            missingTables = RequiredTables.Where(table =>
                (table != "Artist_Role" || version < 25 || version >= 31) &&
                (table != "Episodes" || version < 25 || version >= 34) &&
                !tables.Contains(table)).ToArray();
            if (missingTables.Length > 0)
                return "Missing database tables: " + string.Join(", ", missingTables) + ".";

            return null;
        }
        catch (SQLiteException exception) when (((int)exception.ResultCode & 0xFF) == (int)SQLiteErrorCode.Corrupt
            || ((int)exception.ResultCode & 0xFF) == (int)SQLiteErrorCode.NotADb)
        {
            return "The database file is corrupt or is not a SQLite database.";
        }
    }
}
