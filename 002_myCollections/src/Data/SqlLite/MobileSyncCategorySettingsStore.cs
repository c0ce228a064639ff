/*
 * Keeps per-category mobile-sync on/off flags and a category selection in the SQLite Configuration
 * table, behind an in-memory cache tied to the connection string it was read from. Reads go
 * through EnsureCacheLoaded, which queries the database only when the cache is empty or the
 * connection string has changed. Writes start from a copy of the cached or freshly loaded
 * settings, write their keys in one transaction, and only then replace the cache. Gate serializes
 * loads and saves, while CacheLock guards the cached fields during brief copies and swaps.
 * SetActiveValue does not wait for its save and logs failures instead of throwing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System.Data.SQLite;
using myCollections.Data.Dals;
using myCollections.Utils;
using myCollections.Utils.Enums;

namespace myCollections.Data.SqlLite;

#nullable enable

internal static class MobileSyncCategorySettingsStore
{
    /// <summary>
    /// Configuration key whose value is the comma-separated list of selected category names.
    /// </summary>
    private const string SelectionKey = "MobileSyncSelectedCategories";
    /// <summary>
    /// The order of this table fixes the order of every selection array returned or written.
    /// EntityType.Unknown is not listed, so parsed names that fall back to it are dropped.
    /// </summary>
    private static readonly (EntityType EntityType, string Key)[] CategoryKeys =
    [
        (EntityType.Apps, "SyncAppsToMobile"),
        (EntityType.Books, "SyncBooksToMobile"),
        (EntityType.Games, "SyncGamesToMobile"),
        (EntityType.Movie, "SyncMoviesToMobile"),
        (EntityType.Music, "SyncMusicToMobile"),
        (EntityType.Nds, "SyncNdsToMobile"),
        (EntityType.Series, "SyncSeriesToMobile"),
        (EntityType.XXX, "SyncXxxToMobile")
    ];

    /// <summary>
    /// Gate is held across awaited database I/O, which a lock statement cannot span.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// CacheLock guards the three fields below and is held only for copies and swaps.
    /// </summary>
    private static readonly object CacheLock = new();
    private static string? _cachedConnectionString;
    private static Dictionary<string, bool>? _activeCategories;
    private static EntityType[]? _selectedCategories;

    public static bool GetActiveValue(string key, bool defaultValue)
    {
        EnsureCacheLoaded();
        lock (CacheLock)
            return _activeCategories?.TryGetValue(key, out var isActive) is true ? isActive : defaultValue;
    }

    public static EntityType[] GetSelection()
    {
        EnsureCacheLoaded();
        lock (CacheLock)
            return _selectedCategories?.ToArray() ?? [];
    }

    public static void SetActiveValue(string key, bool value)
    {
        // The task is discarded, so a GetActiveValue call right after this one may still see the
        // old value until the save finishes.
        _ = SetActiveValueAndLogAsync(key, value);
    }

    public static Task SaveSelectionAsync(IEnumerable<EntityType> entityTypes)
    {
        // Writes only the selection row and leaves every per-category flag as it was.
        return SaveAsync(entityTypes, false);
    }

    public static Task ActivateSelectionAsync(IEnumerable<EntityType> entityTypes)
    {
        // Also sets each category flag to whether its type is in the list, so types left out are
        // switched off.
        return SaveAsync(entityTypes, true);
    }

    /// <summary>
    /// Double-checked load: the first check skips the semaphore when the cache already matches, and
    /// the second catches a load another thread finished while this one waited.
    /// </summary>
    private static void EnsureCacheLoaded()
    {
        var connectionString = GetConnectionString();
        lock (CacheLock)
        {
            if (_activeCategories is not null && string.Equals(_cachedConnectionString, connectionString, StringComparison.Ordinal))
                return;
        }

        // A synchronous wait, so a reader blocks while a save holds Gate.
        Gate.Wait();
        try
        {
            connectionString = GetConnectionString();
            lock (CacheLock)
            {
                if (_activeCategories is not null && string.Equals(_cachedConnectionString, connectionString, StringComparison.Ordinal))
                    return;
            }

            var loadedSettings = LoadSettings(connectionString);
            UpdateCache(connectionString, loadedSettings.ActiveCategories, loadedSettings.SelectedCategories);
        }
        finally
        {
            Gate.Release();
        }
    }

    private static LoadedSettings LoadSettings(string connectionString)
    {
        // Every known key starts as true, so a missing row or a value that is not a boolean counts
        // as active.
        var activeCategories = CategoryKeys.ToDictionary(entry => entry.Key, _ => true);
        string? storedSelection = null;

        using var connection = new SQLiteConnection(connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // Builds an IN list of @key0 to @key7, one per table entry, plus @selectionKey.
        command.CommandText = $@"SELECT Key, Value
                                 FROM Configuration
                                 WHERE Key IN ({string.Join(",", CategoryKeys.Select((_, index) => $"@key{index}"))}, @selectionKey)";
        for (var i = 0; i < CategoryKeys.Length; i++)
            command.Parameters.AddWithValue($"@key{i}", CategoryKeys[i].Key);
        command.Parameters.AddWithValue("@selectionKey", SelectionKey);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var key = reader.GetString(0);
            var value = reader.GetString(1);
            if (string.Equals(key, SelectionKey, StringComparison.Ordinal))
            {
                storedSelection = value;
                continue;
            }

            if (bool.TryParse(value, out var isActive))
                activeCategories[key] = isActive;
        }

        var selectedCategories = CategoryKeys
            .Where(entry => activeCategories[entry.Key])
            .Select(entry => entry.EntityType)
            .ToArray();
        // A stored selection wins over the flags even when it is empty, in which case the result
        // is an empty array. The flag-derived list is used only when no selection row exists.
        var selection = storedSelection is null ? selectedCategories : ParseSelection(storedSelection);

        return new LoadedSettings(activeCategories, selection);
    }

    private static async Task SaveSingleActiveValueAsync(string key, bool value)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var connectionString = GetConnectionString();
            // GetCachedSettings returns copies, so changing the dictionary here does not touch the
            // cache before the write commits.
            var loadedSettings = GetCachedSettings(connectionString) ?? LoadSettings(connectionString);
            loadedSettings.ActiveCategories[key] = value;
            await WriteValuesAsync(connectionString, new Dictionary<string, string>
            {
                [key] = value.ToString()
            }).ConfigureAwait(false);
            // Reached only after the write succeeds; if it throws, the cache keeps its previous
            // contents.
            UpdateCache(connectionString, loadedSettings.ActiveCategories, loadedSettings.SelectedCategories);
        }
        finally
        {
            Gate.Release();
        }
    }

    private static async Task SetActiveValueAndLogAsync(string key, bool value)
    {
        try
        {
            await SaveSingleActiveValueAsync(key, value).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Logs with the key as context and does not rethrow, because no caller awaits this
            // task.
            Util.LogException(ex, key);
        }
    }

    private static async Task SaveAsync(IEnumerable<EntityType> entityTypes, bool activate)
    {
        ArgumentNullException.ThrowIfNull(entityTypes);

        // Duplicates collapse and input order is ignored.
        var selectedEntityTypes = new HashSet<EntityType>(entityTypes);
        // For example, [Series, Apps, Series] becomes [Apps, Series] and is serialized as
        // "Apps,Series", using enum names that ParseSelection reads back.
        var selectedCategories = CategoryKeys
            .Select(entry => entry.EntityType)
            .Where(selectedEntityTypes.Contains)
            .ToArray();
        var serializedSelection = string.Join(",", selectedCategories);

        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var connectionString = GetConnectionString();
            var loadedSettings = GetCachedSettings(connectionString) ?? LoadSettings(connectionString);
            var values = new Dictionary<string, string>
            {
                [SelectionKey] = serializedSelection
            };

            if (activate)
            {
                foreach (var (entityType, key) in CategoryKeys)
                {
                    var isEnabled = selectedEntityTypes.Contains(entityType);
                    loadedSettings.ActiveCategories[key] = isEnabled;
                    values[key] = isEnabled.ToString();
                }
            }

            await WriteValuesAsync(connectionString, values).ConfigureAwait(false);
            // The cached selection comes from the input list, not from the loaded settings.
            UpdateCache(connectionString, loadedSettings.ActiveCategories, selectedCategories);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Tries an update for each key first and inserts only when no row matched. All commands share
    /// one transaction, so if any of them throws, Commit is never reached.
    /// </summary>
    private static async Task WriteValuesAsync(string connectionString, IReadOnlyDictionary<string, string> values)
    {
        using var connection = new SQLiteConnection(connectionString);
        await connection.OpenAsync().ConfigureAwait(false);
        using var transaction = connection.BeginTransaction();

        foreach (var (key, value) in values)
        {
            using var updateCommand = connection.CreateCommand();
            updateCommand.Transaction = transaction;
            updateCommand.CommandText = "UPDATE Configuration SET Value = @value WHERE Key = @key";
            updateCommand.Parameters.AddWithValue("@key", key);
            updateCommand.Parameters.AddWithValue("@value", value);
            var updatedRows = await updateCommand.ExecuteNonQueryAsync().ConfigureAwait(false);
            if (updatedRows > 0)
                continue;

            using var insertCommand = connection.CreateCommand();
            insertCommand.Transaction = transaction;
            insertCommand.CommandText = "INSERT INTO Configuration(Key, Value) VALUES(@key, @value)";
            insertCommand.Parameters.AddWithValue("@key", key);
            insertCommand.Parameters.AddWithValue("@value", value);
            await insertCommand.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        transaction.Commit();
    }

    private static LoadedSettings? GetCachedSettings(string connectionString)
    {
        lock (CacheLock)
        {
            // Returns null when nothing is cached or the cache belongs to a different connection
            // string.
            if (_activeCategories is null || !string.Equals(_cachedConnectionString, connectionString, StringComparison.Ordinal))
                return null;

            return new LoadedSettings(
                new Dictionary<string, bool>(_activeCategories, StringComparer.Ordinal),
                _selectedCategories?.ToArray() ?? []);
        }
    }

    private static void UpdateCache(string connectionString, IReadOnlyDictionary<string, bool> activeCategories, EntityType[] selectedCategories)
    {
        lock (CacheLock)
        {
            _cachedConnectionString = connectionString;
            // Copies the inputs so later changes to the caller's dictionary or array do not reach
            // the cache.
            _activeCategories = new Dictionary<string, bool>(activeCategories, StringComparer.Ordinal);
            _selectedCategories = selectedCategories.ToArray();
        }
    }

    private static EntityType[] ParseSelection(string value)
    {
        var storedValues = value
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(entry => Enum.TryParse<EntityType>(entry, out var entityType) ? entityType : EntityType.Unknown)
            .ToHashSet();

        return CategoryKeys
            .Select(entry => entry.EntityType)
            .Where(storedValues.Contains)
            .ToArray();
    }

    private static string GetConnectionString()
    {
        var connectionString = Dal.ConnectionString;
        if (string.IsNullOrWhiteSpace(connectionString))
            connectionString = Dal.GetConfig().GetAwaiter().GetResult();

        // Every cache comparison uses this normalized form.
        return Dal.NormalizeConnectionString(connectionString);
    }

    /// <summary>
    /// A mutable flag dictionary paired with the selection array, passed between loading, saving
    /// and the cache.
    /// </summary>
    private sealed class LoadedSettings
    {
        public LoadedSettings(Dictionary<string, bool> activeCategories, EntityType[] selectedCategories)
        {
            ActiveCategories = activeCategories;
            SelectedCategories = selectedCategories;
        }

        public Dictionary<string, bool> ActiveCategories { get; }
        public EntityType[] SelectedCategories { get; }
    }
}
