/*
 * Synchronises the stored resource rows of one catalogue entity with its in-memory resource list.
 * SaveAsync uses GetTable to pick the table and owner column, then reads the ids already stored
 * for that owner. It then walks the live resources: a resource whose id is stored gets the
 * conditional UPDATE, and any other gets a fresh Guid and an INSERT, both built by
 * CreateSaveCommand. Stored ids left unclaimed are deleted and the transaction commits. Only after
 * that are the new ids and owner id written back onto the resource objects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;

namespace myCollections.Data.Dals
{
    /// <summary>
    /// Persists the resource rows owned by catalogue entities (cover, figurine, video, poster, banner).
    /// </summary>
    internal static class DalRessources
    {
        /// <summary>
        /// With a count of one, only one save runs at a time in this process, whatever the entity
        /// type.
        /// </summary>
        private static readonly SemaphoreSlim SaveGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Saves the entity's resources in a single transaction.
        ///
        /// Rows already persisted are updated in place (upsert keyed on the resource id), missing ones are
        /// inserted, and rows no longer in the collection are deleted.
        /// </summary>
        public static async Task SaveAsync(string connectionString, IMyCollectionsData entity)
        {
            // A null entity returns before any connection is opened, and so does an entity type
            // that GetTable does not map.
            if (entity == null) return;

            var (table, field) = GetTable(entity.ObjectType);
            if (table == null) return;

            // Every row is keyed by the owner's id, so there is nothing to attach resources to
            // without it.
            if (string.IsNullOrWhiteSpace(entity.Id))
                throw new ArgumentException("The item must be saved before its resources.", nameof(entity));

            // Resources flagged IsOld are left out here, so their stored rows fall through to the
            // delete pass below.
            var resources = (entity.Ressources ?? new List<Ressource>())
                .Where(item => item != null && !item.IsOld)
                .ToList();

            // The wait sits outside the try so that Release in finally runs only after the
            // semaphore was actually acquired.
            await SaveGate.WaitAsync().ConfigureAwait(false);
            try
            {
                using (var connection = new SQLiteConnection(Dal.NormalizeConnectionString(connectionString, null)))
                {
                    await connection.OpenAsync().ConfigureAwait(false);

                    using (var transaction = connection.BeginTransaction())
                    {
                        var storedIds = new HashSet<string>(StringComparer.Ordinal);
                        // Table and column names come from GetTable's fixed strings, while the
                        // owner id goes in as a parameter.
                        using (var command = new SQLiteCommand($"SELECT Id FROM {table} WHERE {field}=@itemId", connection, transaction))
                        {
                            command.Parameters.AddWithValue("@itemId", entity.Id);
                            using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                            {
                                while (await reader.ReadAsync().ConfigureAwait(false))
                                    storedIds.Add(reader.GetString(0));
                            }
                        }

                        // Holds every id that ends up kept or created, and the delete pass spares
                        // exactly these.
                        var retainedIds = new HashSet<string>(StringComparer.Ordinal);
                        var savedResources = new List<(Ressource Resource, string Id)>();
                        using (var insert = CreateSaveCommand(
                                   $@"INSERT INTO {table}
                            (Id,{field},RessourceType_ID,Ressource,Link,IsDefault)
                            VALUES(@id,@itemId,@type,@value,@link,@isDefault)", connection, transaction))
                        using (var update = CreateSaveCommand(
                                   $@"UPDATE {table}
                            SET RessourceType_ID=@type,Ressource=@value,Link=@link,IsDefault=@isDefault
                            WHERE Id=@id AND {field}=@itemId
                              AND (RessourceType_ID IS NOT @type OR Ressource IS NOT @value
                                   OR Link IS NOT @link OR IsDefault IS NOT @isDefault)", connection, transaction))
                        {
                            foreach (var resource in resources)
                            {
                                var id = resource.Id;
                                // Add returns false for a repeated id, and it is only reached when
                                // the id is stored. If two resources both carry stored id "a", the
                                // first updates "a" and the second gets a new Guid and is inserted
                                // instead of overwriting it.
                                var exists = id != null && storedIds.Contains(id) && retainedIds.Add(id);
                                if (!exists)
                                {
                                    id = Guid.NewGuid().ToString();
                                    retainedIds.Add(id);
                                }

                                // The UPDATE's IS NOT conditions skip the write when nothing
                                // changed, and IS NOT treats two nulls as equal.
                                var command = exists ? update : insert;
                                command.Parameters["@id"].Value = id;
                                command.Parameters["@itemId"].Value = entity.Id;
                                // Null properties are sent as DBNull, since a null parameter value
                                // is not a SQL NULL.
                                command.Parameters["@type"].Value = (object)resource.ResourcesType?.Id ?? DBNull.Value;
                                command.Parameters["@value"].Value = (object)resource.Value ?? DBNull.Value;
                                command.Parameters["@link"].Value = (object)resource.Link ?? DBNull.Value;
                                command.Parameters["@isDefault"].Value = resource.IsDefault;
                                await command.ExecuteNonQueryAsync().ConfigureAwait(false);

                                // Ids are only recorded here, so a failure before commit leaves
                                // the resource objects untouched.
                                savedResources.Add((resource, id));
                            }
                        }

                        using (var command = new SQLiteCommand(
                                   $"DELETE FROM {table} WHERE Id=@id AND {field}=@itemId", connection, transaction))
                        {
                            // A single typed @id parameter is reused for each delete.
                            command.Parameters.Add("@id", DbType.String);
                            command.Parameters.AddWithValue("@itemId", entity.Id);

                            // With stored ids {a, b, c} and retained ids {a, new}, rows b and c
                            // are deleted.
                            foreach (var id in storedIds)
                            {
                                if (retainedIds.Contains(id)) continue;
                                command.Parameters["@id"].Value = id;
                                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                            }
                        }

                        // An exception before this point disposes the uncommitted transaction,
                        // which rolls back the inserts, updates and deletes together.
                        transaction.Commit();
                        // The write-back happens after commit, so new Guids reach the objects only
                        // once the rows really exist.
                        foreach (var saved in savedResources)
                        {
                            saved.Resource.Id = saved.Id;
                            saved.Resource.ItemId = entity.Id;
                        }
                    }
                }
            }
            finally
            {
                SaveGate.Release();
            }
        }

        private static SQLiteCommand CreateSaveCommand(string sql, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            var command = new SQLiteCommand(sql, connection, transaction);
            command.Parameters.Add("@id", DbType.String);
            command.Parameters.Add("@itemId", DbType.String);
            command.Parameters.Add("@type", DbType.String);
            command.Parameters.Add("@value", DbType.Binary);
            command.Parameters.Add("@link", DbType.String);
            command.Parameters.Add("@isDefault", DbType.Boolean);
            return command;
        }

        /// <summary>
        /// Maps each entity type to its resource table and the column holding the owning item's id.
        /// </summary>
        internal static (string Table, string Field) GetTable(EntityType entityType)
        {
            // Series resources belong to seasons, so that case maps to the season table. The
            // default case returns (null, null), which makes SaveAsync return without saving.
            switch (entityType)
            {
                case EntityType.Apps: return ("Apps_Ressources", "Apps_Id");
                case EntityType.Books: return ("Books_Ressources", "Books_Id");
                case EntityType.Games: return ("Gamez_Ressources", "Gamez_Id");
                case EntityType.Movie: return ("Movie_Ressources", "Movie_Id");
                case EntityType.Music: return ("Music_Ressources", "Music_Id");
                case EntityType.Nds: return ("Nds_Ressources", "Nds_Id");
                case EntityType.Series: return ("SeriesSeason_Ressources", "SeriesSeason_Id");
                case EntityType.XXX: return ("XXX_Ressources", "XXX_Id");
                default: return (null, null);
            }
        }
    }
}
