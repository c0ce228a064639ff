/*
 * Exposes the user's settings as static properties backed by the Configuration table, each stored
 * as text under the property's name. Getters open a new connection, read the earliest row for the
 * key and parse it, falling back to a default when the value is missing or unreadable. Setters
 * hand the text to Dal.AddConfiguration. The mobile sync flags and the category selection go
 * through MobileSyncCategorySettingsStore instead. Nothing here is cached, so each property read
 * runs a database query.
 */
using myCollections.Data.Dals;
using myCollections.Utils.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace myCollections.Data.SqlLite
{
    /// <summary>
    /// The user's settings, kept per collection in the Configuration table under the property's
    /// name. IsProVersion is only held in memory: it is set by the licence check each run.
    /// </summary>
    public static class MySettings
    {
        /// <summary>
        /// Starts false and is neither read from nor written to the Configuration table.
        /// </summary>
        public static bool IsProVersion { get; set; }

        /// <summary>The client IP stored by ClientIpStore.</summary>
        public static string Ip => Get("IP");

        /// <summary>
        /// String settings come back as stored, or null when no row exists.
        /// </summary>
        public static string Email { get => Get(nameof(Email)); set => Set(nameof(Email), value); }
        public static string RegKey { get => Get(nameof(RegKey)); set => Set(nameof(RegKey), value); }

        public static string ProxyIp { get => Get(nameof(ProxyIp)); set => Set(nameof(ProxyIp), value); }
        public static string ProxyPort { get => Get(nameof(ProxyPort)); set => Set(nameof(ProxyPort), value); }
        public static string ProxyLogin { get => Get(nameof(ProxyLogin)); set => Set(nameof(ProxyLogin), value); }
        public static string ProxyPwd { get => Get(nameof(ProxyPwd)); set => Set(nameof(ProxyPwd), value); }

        public static string AddMediaLastPath { get => Get(nameof(AddMediaLastPath)); set => Set(nameof(AddMediaLastPath), value); }
        public static string CachePath { get => Get(nameof(CachePath)); set => Set(nameof(CachePath), value); }
        public static string XXXPass { get => Get(nameof(XXXPass)); set => Set(nameof(XXXPass), value); }
        /// <summary>"Launch" or "Update": what a double click on an item does.</summary>
        public static string ItemDbClick { get => Get(nameof(ItemDbClick)); set => Set(nameof(ItemDbClick), value); }
        public static string TvixOutput { get => Get(nameof(TvixOutput)); set => Set(nameof(TvixOutput), value); }
        public static string TvixThemeGames { get => Get(nameof(TvixThemeGames)); set => Set(nameof(TvixThemeGames), value); }
        /// <summary>
        /// Written with bool.ToString as "True" or "False", which bool.TryParse reads back
        /// case-insensitively.
        /// </summary>
        public static bool TvixInFolder { get => GetBool(nameof(TvixInFolder), false); set => Set(nameof(TvixInFolder), value.ToString()); }

        /// <summary>
        /// Falls back to "Name" only when nothing is stored; a stored empty string is returned as
        /// is, since ?? replaces only null.
        /// </summary>
        public static string MovieDatagridColumnOrder { get => Get(nameof(MovieDatagridColumnOrder)) ?? "Name"; set => Set(nameof(MovieDatagridColumnOrder), value); }
        public static ListSortDirection MovieDatagridSortOrder
        {
            // A stored name such as "Descending" parses back to that value; a missing or
            // unparsable value gives Ascending.
            get => Enum.TryParse(Get(nameof(MovieDatagridSortOrder)), out ListSortDirection value) ? value : ListSortDirection.Ascending;
            set => Set(nameof(MovieDatagridSortOrder), value.ToString());
        }

        /// <summary>
        /// In this group, ConfirmationDelete and ShowIconToolBar default to true and the rest
        /// default to false.
        /// </summary>
        public static bool AutoBackupDb { get => GetBool(nameof(AutoBackupDb), false); set => Set(nameof(AutoBackupDb), value.ToString()); }
        public static bool CleanTitle { get => GetBool(nameof(CleanTitle), false); set => Set(nameof(CleanTitle), value.ToString()); }
        public static bool ConfirmationDelete { get => GetBool(nameof(ConfirmationDelete), true); set => Set(nameof(ConfirmationDelete), value.ToString()); }
        public static bool HideDetails { get => GetBool(nameof(HideDetails), false); set => Set(nameof(HideDetails), value.ToString()); }
        public static bool PhysicalDelete { get => GetBool(nameof(PhysicalDelete), false); set => Set(nameof(PhysicalDelete), value.ToString()); }
        public static bool RenameFile { get => GetBool(nameof(RenameFile), false); set => Set(nameof(RenameFile), value.ToString()); }
        public static bool ShowIconToolBar { get => GetBool(nameof(ShowIconToolBar), true); set => Set(nameof(ShowIconToolBar), value.ToString()); }
        public static bool UpdateBookOpfOnSave { get => GetBool(nameof(UpdateBookOpfOnSave), false); set => Set(nameof(UpdateBookOpfOnSave), value.ToString()); }
        public static bool UpdateMusicID3OnSave { get => GetBool(nameof(UpdateMusicID3OnSave), false); set => Set(nameof(UpdateMusicID3OnSave), value.ToString()); }

        /// <summary>
        /// One hide flag per item type; all default to false, so every type shows in a new
        /// collection.
        /// </summary>
        public static bool HideApps { get => GetBool(nameof(HideApps), false); set => Set(nameof(HideApps), value.ToString()); }
        public static bool HideBooks { get => GetBool(nameof(HideBooks), false); set => Set(nameof(HideBooks), value.ToString()); }
        public static bool HideGamez { get => GetBool(nameof(HideGamez), false); set => Set(nameof(HideGamez), value.ToString()); }
        public static bool HideMovie { get => GetBool(nameof(HideMovie), false); set => Set(nameof(HideMovie), value.ToString()); }
        public static bool HideMusic { get => GetBool(nameof(HideMusic), false); set => Set(nameof(HideMusic), value.ToString()); }
        public static bool HideNds { get => GetBool(nameof(HideNds), false); set => Set(nameof(HideNds), value.ToString()); }
        public static bool HideSeries { get => GetBool(nameof(HideSeries), false); set => Set(nameof(HideSeries), value.ToString()); }
        public static bool HideXXX { get => GetBool(nameof(HideXXX), false); set => Set(nameof(HideXXX), value.ToString()); }

        /// <summary>
        /// All provider switches here default to true, so a new collection starts with each of them
        /// enabled.
        /// </summary>
        public static bool EnableGamesDBGames { get => GetBool(nameof(EnableGamesDBGames), true); set => Set(nameof(EnableGamesDBGames), value.ToString()); }
        public static bool EnableAmazonGamez { get => GetBool(nameof(EnableAmazonGamez), true); set => Set(nameof(EnableAmazonGamez), value.ToString()); }
        public static bool EnableAmazonFrGamez { get => GetBool(nameof(EnableAmazonFrGamez), true); set => Set(nameof(EnableAmazonFrGamez), value.ToString()); }
        public static bool EnableAmazonDeGamez { get => GetBool(nameof(EnableAmazonDeGamez), true); set => Set(nameof(EnableAmazonDeGamez), value.ToString()); }
        public static bool EnableAmazonItGamez { get => GetBool(nameof(EnableAmazonItGamez), true); set => Set(nameof(EnableAmazonItGamez), value.ToString()); }
        public static bool EnableAmazonCnGamez { get => GetBool(nameof(EnableAmazonCnGamez), true); set => Set(nameof(EnableAmazonCnGamez), value.ToString()); }
        public static bool EnableAmazonSpGamez { get => GetBool(nameof(EnableAmazonSpGamez), true); set => Set(nameof(EnableAmazonSpGamez), value.ToString()); }

        // Mobile sync flags and selection live in MobileSyncCategorySettingsStore, which caches them per database.
        public static bool SyncAppsToMobile { get => MobileSyncCategorySettingsStore.GetActiveValue(nameof(SyncAppsToMobile), true); set => MobileSyncCategorySettingsStore.SetActiveValue(nameof(SyncAppsToMobile), value); }
        /// <summary>
        /// Every sync flag, from SyncAppsToMobile to SyncXxxToMobile, passes true as its default to
        /// the store.
        /// </summary>
        public static bool SyncBooksToMobile { get => MobileSyncCategorySettingsStore.GetActiveValue(nameof(SyncBooksToMobile), true); set => MobileSyncCategorySettingsStore.SetActiveValue(nameof(SyncBooksToMobile), value); }
        public static bool SyncGamesToMobile { get => MobileSyncCategorySettingsStore.GetActiveValue(nameof(SyncGamesToMobile), true); set => MobileSyncCategorySettingsStore.SetActiveValue(nameof(SyncGamesToMobile), value); }
        public static bool SyncMoviesToMobile { get => MobileSyncCategorySettingsStore.GetActiveValue(nameof(SyncMoviesToMobile), true); set => MobileSyncCategorySettingsStore.SetActiveValue(nameof(SyncMoviesToMobile), value); }
        public static bool SyncMusicToMobile { get => MobileSyncCategorySettingsStore.GetActiveValue(nameof(SyncMusicToMobile), true); set => MobileSyncCategorySettingsStore.SetActiveValue(nameof(SyncMusicToMobile), value); }
        public static bool SyncNdsToMobile { get => MobileSyncCategorySettingsStore.GetActiveValue(nameof(SyncNdsToMobile), true); set => MobileSyncCategorySettingsStore.SetActiveValue(nameof(SyncNdsToMobile), value); }
        public static bool SyncSeriesToMobile { get => MobileSyncCategorySettingsStore.GetActiveValue(nameof(SyncSeriesToMobile), true); set => MobileSyncCategorySettingsStore.SetActiveValue(nameof(SyncSeriesToMobile), value); }
        public static bool SyncXxxToMobile { get => MobileSyncCategorySettingsStore.GetActiveValue(nameof(SyncXxxToMobile), true); set => MobileSyncCategorySettingsStore.SetActiveValue(nameof(SyncXxxToMobile), value); }

        /// <summary>
        /// The selection is read and saved straight through the store; only the save is
        /// asynchronous.
        /// </summary>
        public static EntityType[] GetMobileSyncCategorySelection() => MobileSyncCategorySettingsStore.GetSelection();

        public static Task SaveMobileSyncCategorySelectionAsync(IEnumerable<EntityType> entityTypes) => MobileSyncCategorySettingsStore.SaveSelectionAsync(entityTypes);

        private static bool GetBool(string key, bool defaultValue)
        {
            // A missing, empty or non-boolean value gives defaultValue; for example, a stored
            // "yes" reads as false for AutoBackupDb.
            return bool.TryParse(Get(key), out var value) ? value : defaultValue;
        }

        /// <summary>The first value stored under key, or null.</summary>
        private static string Get(string key)
        {
            // Opens and disposes a connection synchronously on every call, so each property read
            // blocks the calling thread on the database.
            using var connection = new SQLiteConnection(Dal.ConnectionString);
            connection.Open();
            // ORDER BY rowid LIMIT 1 picks the earliest inserted row when a key appears more than
            // once.
            using var command = new SQLiteCommand("SELECT Value FROM Configuration WHERE Key=@param1 ORDER BY rowid LIMIT 1", connection);
            _ = command.Parameters.AddWithValue("@param1", key);
            var value = command.ExecuteScalar();
            // ExecuteScalar gives null when no row matches and DBNull when Value is NULL; both
            // become null, and anything else goes through Convert.ToString.
            return value == null || value == DBNull.Value ? null : Convert.ToString(value);
        }

        private static void Set(string key, string value)
        {
            // Every write goes through AddConfiguration, so how it treats an existing key decides
            // whether Get, which reads the earliest row, sees the new value.
            Dal.GetInstance.AddConfiguration(key, value);
        }
    }
}
