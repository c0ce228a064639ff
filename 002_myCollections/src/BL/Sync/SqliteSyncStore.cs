/*
 * Keeps two outgoing queues in the local SQLite collection database. One is the item sync queue in
 * SyncChanges, with its image uploads in SyncMediaQueue; the other is the catalog publication
 * queue in CatalogChanges, with its cover uploads in CatalogCoverQueue. Triggers installed on the
 * tracked collection tables append payload-less rows to both change tables on inserts, updates and
 * deletes. Readers later load the live item through its service, map it, and either store the
 * mapped result or rewrite the row as a delete. Each public method that opens a connection first
 * runs the once-per-instance schema step, and per-kind sync settings decide which kinds are read,
 * applied and queued.
 */
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Text.Json;
using myCollections.BL.Services;
using myCollections.Core.Abstractions;
using myCollections.Core.Catalog;
using myCollections.Core.Domain;
using myCollections.Core.Synchronization;
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils;

namespace myCollections.BL.Sync
{
    /// <summary>
    /// Serves both store contracts over one database file. The constructor blocks until the schema
    /// and triggers exist, so later calls normally find the schema flag already set and go straight
    /// to their own short-lived connection.
    /// </summary>
    public sealed class SqliteSyncStore : ILocalCollectionStore, ICatalogPublicationStore
    {
        /// <summary>
        /// Web defaults give camelCase, case-insensitive property matching. Only
        /// TryReadPrimaryImage uses these options, to pull PrimaryImage out of a stored payload;
        /// Metadata is read and written with the serializer's default options instead.
        /// </summary>
        private static readonly JsonSerializerOptions PayloadOptions = new(JsonSerializerDefaults.Web);
        /// <summary>
        /// Maps each collection table name to the kind stored in the EntityKind columns. The list
        /// drives trigger installation, the disabled-kind filter of ReadPendingChangesAsync and
        /// GetEnabledCatalogKinds. The kind's ToString text is baked into trigger SQL and compared
        /// as text by every query, so renaming an enum member changes what new rows contain and
        /// what the queries match.
        /// </summary>
        private static readonly (string Table, CollectionEntityKind Kind)[] TrackedTables =
        {
            ("Apps", CollectionEntityKind.Apps),
            ("Books", CollectionEntityKind.Books),
            ("Gamez", CollectionEntityKind.Games),
            ("Movie", CollectionEntityKind.Movies),
            ("Music", CollectionEntityKind.Music),
            ("Nds", CollectionEntityKind.Nds),
            ("Series_Season", CollectionEntityKind.Series),
            ("XXX", CollectionEntityKind.Xxx)
        };
        /// <summary>
        /// Resolved once in the constructor; every method opens a new connection from it and
        /// disposes it before returning.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// A count of one lets only one caller at a time run the schema creation inside
        /// EnsureSchemaAsync; callers arriving meanwhile wait on it and then see the flag already
        /// set.
        /// </summary>
        private readonly SemaphoreSlim _schemaGate = new(1, 1);
        /// <summary>
        /// One mapper shared by hydration of sync changes and by catalog mapping.
        /// </summary>
        private readonly CollectionItemSyncMapper _mapper = new();
        /// <summary>
        /// Set only after every schema and trigger step has succeeded. If any step throws, it stays
        /// false and the next call runs the whole step again, which the IF NOT EXISTS statements
        /// permit.
        /// </summary>
        private bool _schemaEnsured;

        public SqliteSyncStore(string? connectionString = null)
        {
            // A non-blank argument is normalized; otherwise the shared DAL connection string is
            // taken as it is.
            _connectionString = string.IsNullOrWhiteSpace(connectionString)
                ? Dal.ConnectionString
                : Dal.NormalizeConnectionString(connectionString);
            // Falls back to loading the configuration when neither source gave a usable string;
            // the load is awaited synchronously through Result.
            if (string.IsNullOrWhiteSpace(_connectionString))
            {
                _connectionString = Dal.NormalizeConnectionString(Dal.GetConfig().Result);
            }

            // Construction waits here for the tables and triggers; GetAwaiter().GetResult()
            // rethrows the original exception, so a schema failure surfaces from the constructor
            // itself rather than wrapped in an AggregateException.
            EnsureSchemaAsync().GetAwaiter().GetResult();
        }

        #region ILocalCollectionStore

        /// <summary>
        /// Returns at most maxItems unprocessed changes of the enabled kinds, oldest first. Rows
        /// that have no payload are filled in from the live item before they are returned. The
        /// rows of disabled kinds are left out before the LIMIT and stay in the table.
        /// </summary>
        public async Task<IReadOnlyList<SyncChange>> ReadPendingChangesAsync(int maxItems, CancellationToken cancellationToken)
        {
            // Already done by the constructor, so this normally returns at once on the flag.
            await EnsureSchemaAsync().ConfigureAwait(false);
            var changes = new List<SyncChange>();
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var command = connection.CreateCommand();
            // Collects the kinds whose sync setting is off and binds them as @kind0, @kind1, and
            // so on. When every kind is enabled the list is empty, and SQLite treats NOT IN () as
            // true for every row, so nothing is excluded.
            var disabledKinds = AddCatalogKindParameters(command, TrackedTables.Select(entry => entry.Kind).Where(kind => !ShouldSync(kind)).ToArray());
            command.CommandText = @"SELECT Id, EntityId, EntityKind, ChangeType, Timestamp, Payload, Metadata
                                 FROM SyncChanges
                                 WHERE Processed = 0 AND EntityKind NOT IN (" + disabledKinds + @")
                                 ORDER BY Timestamp ASC
                                 LIMIT @limit";
            // Binds the caller's count directly. SQLite returns no rows for LIMIT 0 and treats a
            // negative LIMIT as no upper bound.
            command.Parameters.AddWithValue("@limit", maxItems);
            using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // A null payload marks a row written by a trigger that has not been hydrated yet;
                // HydrateChangeAsync fills it in below.
                var payload = reader.IsDBNull(5) ? null : BinaryData.FromString(reader.GetString(5));
                // Metadata is a JSON object of string pairs, in the same shape SeedFullSyncAsync
                // serializes.
                var metadata = reader.IsDBNull(6)
                    ? null
                    : JsonSerializer.Deserialize<Dictionary<string, string>>(reader.GetString(6));

                changes.Add(new SyncChange
                {
                    ChangeId = reader.GetString(0),
                    EntityId = reader.GetString(1),
                    EntityKind = ParseEnum<CollectionEntityKind>(reader.GetString(2)),
                    ChangeType = ParseEnum<SyncChangeType>(reader.GetString(3)),
                    Timestamp = DateTimeOffset.Parse(reader.GetString(4)),
                    Payload = payload,
                    Metadata = metadata
                });
            }

            // All rows are read first, then hydrated one by one. Hydration may update the same row
            // or add a media queue row through this connection, and its result replaces the list
            // entry, so the caller sees the hydrated payload or a change that was turned into a
            // delete.
            for (var i = 0; i < changes.Count; i++)
            {
                changes[i] = await HydrateChangeAsync(changes[i], connection, cancellationToken).ConfigureAwait(false);
            }

            // Disabled kinds were left out by the query and are not handed out.
            return changes
                .Where(change => ShouldSync(change.EntityKind))
                .ToList();
        }

        public async Task MarkChangesAsProcessedAsync(IEnumerable<string> changeIds, CancellationToken cancellationToken)
        {
            await EnsureSchemaAsync().ConfigureAwait(false);
            var ids = changeIds.ToArray();
            // Returns before opening a connection, since an empty id list would produce an invalid
            // IN clause.
            if (ids.Length == 0)
            {
                return;
            }

            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var command = connection.CreateCommand();
            command.CommandText = $"DELETE FROM SyncChanges WHERE Id IN ({string.Join(",", ids.Select((_, index) => "@id" + index))})";
            for (var i = 0; i < ids.Length; i++)
            {
                command.Parameters.AddWithValue("@id" + i, ids[i]);
            }
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the most recent watermark, or null when none has been saved.
        /// </summary>
        public async Task<SyncWatermark?> GetLastWatermarkAsync(CancellationToken cancellationToken)
        {
            await EnsureSchemaAsync().ConfigureAwait(false);
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var command = connection.CreateCommand();
            // SaveWatermarkAsync only appends, so the row with the highest rowid is the latest
            // saved token.
            command.CommandText = @"SELECT Token, UpdatedAt
                                 FROM SyncWatermark
                                 ORDER BY RowId DESC
                                 LIMIT 1";

            using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                return new SyncWatermark
                {
                    Token = reader.GetString(0),
                    UpdatedAt = DateTimeOffset.Parse(reader.GetString(1))
                };
            }

            return null;
        }

        /// <summary>
        /// Appends a new row on every save instead of overwriting, so earlier tokens stay in the
        /// table and GetLastWatermarkAsync always picks the newest by rowid. UpdatedAt is written
        /// with "O" so its offset survives the text round trip.
        /// </summary>
        public async Task SaveWatermarkAsync(SyncWatermark watermark, CancellationToken cancellationToken)
        {
            await EnsureSchemaAsync().ConfigureAwait(false);
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var command = connection.CreateCommand();
            command.CommandText = @"INSERT INTO SyncWatermark(Token, UpdatedAt)
                                 VALUES(@token, @updatedAt);";
            command.Parameters.AddWithValue("@token", watermark.Token);
            command.Parameters.AddWithValue("@updatedAt", watermark.UpdatedAt.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Records incoming changes in SyncInbox only; this method does not touch the collection
        /// tables themselves. Kinds whose sync setting is off are skipped, and an empty batch
        /// returns after the schema check without opening a connection.
        /// </summary>
        public async Task ApplyRemoteChangesAsync(SyncBatch batch, CancellationToken cancellationToken)
        {
            await EnsureSchemaAsync().ConfigureAwait(false);
            if (batch.Changes.Count == 0)
            {
                return;
            }

            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            // One transaction covers the whole batch, so either every accepted change is stored
            // or, if a write throws before Commit, disposing the uncommitted transaction rolls all
            // of them back.
            using var transaction = connection.BeginTransaction();

            foreach (var change in batch.Changes)
            {
                if (!ShouldSync(change.EntityKind))
                {
                    continue;
                }

                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // Upsert keyed on the change id, so a change delivered twice replaces the earlier
                // row. EntityId is not in the update list, so a repeat keeps the first EntityId
                // while kind, type, timestamp and payload take the new values.
                command.CommandText = @"INSERT INTO SyncInbox(Id, EntityId, EntityKind, ChangeType, Timestamp, Payload)
                                     VALUES(@id, @entityId, @entityKind, @changeType, @timestamp, @payload)
                                     ON CONFLICT(Id) DO UPDATE SET
                                         EntityKind = excluded.EntityKind,
                                         ChangeType = excluded.ChangeType,
                                         Timestamp = excluded.Timestamp,
                                         Payload = excluded.Payload;";
                command.Parameters.AddWithValue("@id", change.ChangeId);
                command.Parameters.AddWithValue("@entityId", change.EntityId);
                command.Parameters.AddWithValue("@entityKind", change.EntityKind.ToString());
                command.Parameters.AddWithValue("@changeType", change.ChangeType.ToString());
                command.Parameters.AddWithValue("@timestamp", change.Timestamp.ToString("O"));
                command.Parameters.AddWithValue("@payload", change.Payload?.ToString());
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            transaction.Commit();
        }

        /// <summary>
        /// Reads image uploads still flagged pending, oldest UpdatedAt first; SQLite sorts NULL
        /// before any value in ascending order, so assets without a timestamp come first.
        /// UploadPending is set to true on each result because the WHERE clause only selects
        /// pending rows.
        /// </summary>
        public async Task<IReadOnlyList<MediaAsset>> GetPendingMediaUploadsAsync(int maxItems, CancellationToken cancellationToken)
        {
            await EnsureSchemaAsync().ConfigureAwait(false);
            var assets = new List<MediaAsset>();
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT MediaId, CacheKey, BlobName, ContentType, Hash, UpdatedAt
                                 FROM SyncMediaQueue
                                 WHERE UploadPending = 1
                                 ORDER BY UpdatedAt ASC
                                 LIMIT @limit";
            command.Parameters.AddWithValue("@limit", maxItems);

            using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                assets.Add(new MediaAsset
                {
                    MediaId = reader.GetString(0),
                    CacheKey = reader.GetString(1),
                    BlobName = reader.IsDBNull(2) ? null : reader.GetString(2),
                    ContentType = reader.IsDBNull(3) ? null : reader.GetString(3),
                    Hash = reader.IsDBNull(4) ? null : reader.GetString(4),
                    UpdatedAt = reader.IsDBNull(5) ? null : DateTimeOffset.Parse(reader.GetString(5)),
                    UploadPending = true
                });
            }

            return assets;
        }

        /// <summary>
        /// Clears the pending flag but keeps the rows, so UpsertMediaQueueAsync can compare a later
        /// hash against the stored one and re-flag the asset only when the image changed.
        /// </summary>
        public async Task MarkMediaAsUploadedAsync(IEnumerable<string> mediaIds, CancellationToken cancellationToken)
        {
            await EnsureSchemaAsync().ConfigureAwait(false);
            // Blank ids are dropped and duplicates removed, so the parameter list @id0…@idN has
            // one entry per distinct id.
            var ids = mediaIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToArray();
            if (ids.Length == 0)
            {
                return;
            }

            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE SyncMediaQueue SET UploadPending = 0 WHERE MediaId IN (" +
                                  string.Join(",", ids.Select((_, index) => "@id" + index)) + ")";
            for (var i = 0; i < ids.Length; i++)
            {
                command.Parameters.AddWithValue("@id" + i, ids[i]);
            }

            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the singleton identity row of this database, creating it with a new id on first
        /// use. A caller-supplied name is trimmed and replaces the stored name when it differs;
        /// otherwise the stored identity is returned as it is.
        /// </summary>
        public async Task<DatabaseIdentity> GetOrCreateDatabaseIdentityAsync(
            string? displayName,
            CancellationToken cancellationToken)
        {
            await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
            // Without a name the file-based default is used, but only for a new row; see the check
            // below.
            var resolvedDisplayName = string.IsNullOrWhiteSpace(displayName)
                ? GetDefaultDatabaseDisplayName()
                : displayName.Trim();
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            var existing = await ReadDatabaseIdentityAsync(connection, cancellationToken).ConfigureAwait(false);
            if (existing is not null)
            {
                // Renames only when the caller passed a non-blank name that differs ordinally
                // after trimming. A blank argument never overwrites a stored name with the
                // default. Example: stored "Home", argument " Home " trims to "Home", compares
                // equal, and no update runs.
                if (!string.IsNullOrWhiteSpace(displayName) &&
                    !string.Equals(existing.DisplayName, resolvedDisplayName, StringComparison.Ordinal))
                {
                    using var update = connection.CreateCommand();
                    update.CommandText = """
                        UPDATE SyncDatabaseIdentity
                        SET DisplayName = @displayName
                        WHERE Singleton = 1
                        """;
                    update.Parameters.AddWithValue("@displayName", resolvedDisplayName);
                    await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    // Builds the result from the existing row plus the new name instead of reading
                    // it back; the telemetry address is carried over unchanged.
                    return new DatabaseIdentity
                    {
                        DatabaseId = existing.DatabaseId,
                        DisplayName = resolvedDisplayName,
                        TelemetryIp = existing.TelemetryIp
                    };
                }

                return existing;
            }

            // The "D" format gives the 36-character hyphenated form, which is stored in the UNIQUE
            // DatabaseId column.
            var identity = new DatabaseIdentity
            {
                DatabaseId = Guid.NewGuid().ToString("D"),
                DisplayName = resolvedDisplayName
            };
            // INSERT OR IGNORE leaves an existing singleton row untouched. If another caller
            // created it between the read above and this insert, the id generated here is dropped,
            // and the read below returns the stored one instead of this local object.
            using (var insert = connection.CreateCommand())
            {
                insert.CommandText = """
                    INSERT OR IGNORE INTO SyncDatabaseIdentity
                    (Singleton, DatabaseId, DisplayName, CreatedAt)
                    VALUES(1, @databaseId, @displayName, @createdAt)
                    """;
                insert.Parameters.AddWithValue("@databaseId", identity.DatabaseId);
                insert.Parameters.AddWithValue("@displayName", identity.DisplayName);
                insert.Parameters.AddWithValue("@createdAt", DateTimeOffset.UtcNow.ToString("O"));
                await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // Throws only when the row is still missing after the insert.
            return await ReadDatabaseIdentityAsync(connection, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Impossible de créer l'identité durable de la base.");
        }

        /// <summary>
        /// Reads the singleton identity row and attaches the telemetry address from the
        /// configuration table; returns null when no identity row exists yet.
        /// </summary>
        private static async Task<DatabaseIdentity?> ReadDatabaseIdentityAsync(
            SQLiteConnection connection,
            CancellationToken cancellationToken)
        {
            using var select = connection.CreateCommand();
            select.CommandText = """
                SELECT DatabaseId, DisplayName
                FROM SyncDatabaseIdentity
                WHERE Singleton = 1
                """;
            string? databaseId;
            string? displayName;
            // The reader is scoped to this block so it is disposed before the telemetry query runs
            // another command on the same connection.
            using (var reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    return null;
                }

                databaseId = reader.GetString(0);
                displayName = reader.GetString(1);
            }

            var telemetryIp = await ReadTelemetryIpAsync(connection, cancellationToken).ConfigureAwait(false);
            return new DatabaseIdentity
            {
                DatabaseId = databaseId,
                DisplayName = displayName,
                TelemetryIp = telemetryIp
            };
        }

        /// <summary>
        /// Finds the telemetry address in the Configuration table, which may be absent from this
        /// database; then the result is null. The first non-blank value for the key in rowid order
        /// is taken.
        /// </summary>
        internal static async Task<string?> ReadTelemetryIpAsync(
            SQLiteConnection connection,
            CancellationToken cancellationToken)
        {
            if (!await TableExistsAsync(connection, "Configuration").ConfigureAwait(false))
            {
                return null;
            }

            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT Value
                FROM Configuration
                WHERE Key = @key
                  AND TRIM(Value) <> ''
                ORDER BY rowid
                LIMIT 1
                """;
            command.Parameters.AddWithValue(
                "@key",
                CatalogContract.TelemetryIpConfigurationKey);

            var rawValue = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // ExecuteScalar gives null when no row matched and DBNull when the value is NULL; both
            // give null. Any other value is passed through TryNormalizeTelemetryIp, and a value it
            // rejects also gives null.
            return rawValue is null or DBNull
                       ? null
                       : CatalogContract.TryNormalizeTelemetryIp(
                           rawValue.ToString(),
                           out var normalizedTelemetryIp)
                           ? normalizedTelemetryIp
                           : null;
        }

        /// <summary>
        /// Uses the database file name without its extension: "Data Source=collection.db" gives
        /// "collection". A blank label, or a connection string the builder rejects with
        /// ArgumentException, falls back to "myCollections".
        /// </summary>
        private string GetDefaultDatabaseDisplayName()
        {
            try
            {
                var builder = new SQLiteConnectionStringBuilder(_connectionString);
                var label = Path.GetFileNameWithoutExtension(builder.DataSource);
                return string.IsNullOrWhiteSpace(label) ? "myCollections" : label;
            }
            catch (ArgumentException)
            {
                return "myCollections";
            }
        }

        /// <summary>
        /// True only when the singleton state row has a completion time and its
        /// SnapshotFormatVersion equals the current prefix. A row written under another prefix, or
        /// with the column still NULL after the migration below, counts as not completed, so the
        /// initial snapshot has to be published again. EXISTS yields 0 or 1.
        /// </summary>
        public async Task<bool> HasCompletedInitialCatalogSnapshotAsync(CancellationToken cancellationToken)
        {
            await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT EXISTS(
                    SELECT 1
                    FROM CatalogPublicationState
                    WHERE Singleton = 1
                      AND InitialSnapshotCompletedAt IS NOT NULL
                      AND SnapshotFormatVersion = @snapshotFormatVersion)
                """;
            command.Parameters.AddWithValue(
                "@snapshotFormatVersion",
                CatalogSnapshotHashing.CurrentVersionPrefix);
            var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            return Convert.ToInt32(result) == 1;
        }

        /// <summary>
        /// Upserts the single state row; the completion time is stored as UTC "O" text, and the
        /// current format prefix is stamped with it, which is what
        /// HasCompletedInitialCatalogSnapshotAsync compares against.
        /// </summary>
        public async Task MarkInitialCatalogSnapshotAsCompletedAsync(
            DateTimeOffset completedAt,
            CancellationToken cancellationToken)
        {
            await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO CatalogPublicationState(
                    Singleton,
                    InitialSnapshotCompletedAt,
                    SnapshotFormatVersion)
                VALUES(1, @completedAt, @snapshotFormatVersion)
                ON CONFLICT(Singleton) DO UPDATE SET
                    InitialSnapshotCompletedAt = excluded.InitialSnapshotCompletedAt,
                    SnapshotFormatVersion = excluded.SnapshotFormatVersion
                """;
            command.Parameters.AddWithValue("@completedAt", completedAt.ToUniversalTime().ToString("O"));
            command.Parameters.AddWithValue(
                "@snapshotFormatVersion",
                CatalogSnapshotHashing.CurrentVersionPrefix);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns pending catalog changes of enabled kinds, oldest first, each upsert carrying a
        /// freshly mapped item. Rows are not removed here; the caller removes them with
        /// MarkCatalogChangesAsProcessedAsync once published.
        /// </summary>
        public async Task<IReadOnlyList<CatalogChange>> ReadPendingCatalogChangesAsync(
            int maxItems,
            CancellationToken cancellationToken)
        {
            // A non-positive count or no enabled kind returns an empty list before the schema
            // check or any connection.
            if (maxItems <= 0)
            {
                return Array.Empty<CatalogChange>();
            }

            var enabledCatalogKinds = GetEnabledCatalogKinds();
            if (enabledCatalogKinds.Length == 0)
            {
                return Array.Empty<CatalogChange>();
            }

            await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
            // At most 500 rows per call whatever the caller asks: maxItems 2000 reads 500,
            // maxItems 20 reads 20.
            var limit = Math.Min(maxItems, 500);
            var rows = new List<(string ChangeId, string EntityId, CollectionEntityKind Kind, CatalogChangeOperation Operation, DateTimeOffset OccurredAt)>();
            // The connection is scoped to this block and closes once the rows are read, because
            // the item lookups and delete rewrites below open connections of their own.
            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                using var command = connection.CreateCommand();
                var kindParameters = AddCatalogKindParameters(command, enabledCatalogKinds);
                // Ordering by Id after Timestamp keeps the order stable when several trigger rows
                // share the same millisecond timestamp.
                command.CommandText = "SELECT Id, EntityId, EntityKind, Operation, Timestamp\n" +
                                     "                                     FROM CatalogChanges\n" +
                                     "                                     WHERE EntityKind IN (" + kindParameters + ")\n" +
                                     "                                     ORDER BY Timestamp ASC, Id ASC\n" +
                                     "                                     LIMIT @limit";
                command.Parameters.AddWithValue("@limit", limit);
                using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    rows.Add((
                        ChangeId: reader.GetString(0),
                        EntityId: reader.GetString(1),
                        Kind: ParseEnum<CollectionEntityKind>(reader.GetString(2)),
                        Operation: ParseEnum<CatalogChangeOperation>(reader.GetString(3)),
                        OccurredAt: DateTimeOffset.Parse(reader.GetString(4))));
                }
            }

            var changes = new List<CatalogChange>(rows.Count);
            foreach (var row in rows)
            {
                // Checked per row, since each upsert row may load, map and queue an item.
                cancellationToken.ThrowIfCancellationRequested();
                CatalogItemLite? item = null;
                var operation = row.Operation;
                // Only upsert rows whose kind maps to an entity type are loaded. Delete rows pass
                // with a null Item, and upsert rows of unmapped kinds stay upserts with a null
                // Item.
                if (operation == CatalogChangeOperation.Upsert &&
                    CollectionItemSyncMapper.TryMapEntityType(row.Kind, out var entityType))
                {
                    var service = Util.GetService(entityType);
                    var data = service is null
                        ? null
                        : await service.GetItem(row.EntityId).ConfigureAwait(false);
                    // A missing service or a missing item turns the change into a delete, and the
                    // stored row is rewritten too, so a later read takes it as a delete without
                    // another lookup.
                    if (data is null)
                    {
                        operation = CatalogChangeOperation.Delete;
                        await MarkCatalogChangeAsDeleteAsync(row.ChangeId, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        // Maps with the change's own time and validates the item before use. Its
                        // cover is queued at once in a transaction of its own, so covers are
                        // queued even if a later row throws.
                        item = await _mapper.MapCatalogAsync(data, row.OccurredAt, cancellationToken).ConfigureAwait(false);
                        CatalogContract.ValidateItem(item);
                        await QueueCatalogCoversAsync(new[] { item }, cancellationToken).ConfigureAwait(false);
                    }
                }

                var change = new CatalogChange
                {
                    ChangeId = row.ChangeId,
                    SourceItemId = row.EntityId,
                    Kind = row.Kind,
                    Operation = operation,
                    OccurredAt = row.OccurredAt,
                    Item = item
                };
                // Every change, upsert or delete, is validated before it is added.
                CatalogContract.ValidateChange(change);
                changes.Add(change);
            }

            return changes;
        }

        /// <summary>
        /// Answers whether any catalog change of an enabled kind is waiting, without reading the
        /// rows; ExecuteScalar gives null when SELECT 1 finds no row.
        /// </summary>
        public async Task<bool> HasPendingCatalogChangesAsync(CancellationToken cancellationToken)
        {
            var enabledCatalogKinds = GetEnabledCatalogKinds();
            if (enabledCatalogKinds.Length == 0)
            {
                return false;
            }

            await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var command = connection.CreateCommand();
            var kindParameters = AddCatalogKindParameters(command, enabledCatalogKinds);
            command.CommandText = "SELECT 1\n" +
                                 "                                 FROM CatalogChanges\n" +
                                 "                                 WHERE EntityKind IN (" + kindParameters + ")\n" +
                                 "                                 LIMIT 1";
            return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not null;
        }

        /// <summary>
        /// Processed catalog changes are deleted, not flagged; blank and duplicate ids are dropped
        /// in DeleteRowsByIdsAsync.
        /// </summary>
        public Task MarkCatalogChangesAsProcessedAsync(
            IEnumerable<string> changeIds,
            CancellationToken cancellationToken)
        {
            return DeleteRowsByIdsAsync("CatalogChanges", changeIds, cancellationToken);
        }

        /// <summary>
        /// Brings the cover queue in line with the given items in one transaction. Items of
        /// unsupported or disabled kinds are skipped; an item without a cover removes its queued
        /// entry, and any other item is upserted under (EntityKind, EntityId).
        /// </summary>
        public async Task QueueCatalogCoversAsync(
            IEnumerable<CatalogItemLite> items,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(items);

            await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var transaction = connection.BeginTransaction();

            foreach (var item in items)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsCatalogKindSupported(item.Kind) || !ShouldSync(item.Kind))
                {
                    continue;
                }

                if (item.Cover is null)
                {
                    using var delete = connection.CreateCommand();
                    delete.Transaction = transaction;
                    delete.CommandText = "DELETE FROM CatalogCoverQueue\n" +
                                       "                                       WHERE EntityId = @entityId AND EntityKind = @entityKind";
                    delete.Parameters.AddWithValue("@entityId", item.SourceItemId);
                    delete.Parameters.AddWithValue("@entityKind", item.Kind.ToString());
                    await delete.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    continue;
                }

                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // A new row starts pending. On an existing row the CASE compares the stored hash
                // with the incoming one before this update applies, so only a changed cover is
                // flagged again. Example: uploaded row with hash h1 and flag 0; queuing h1 keeps
                // 0, queuing h2 sets 1.
                command.CommandText = "INSERT INTO CatalogCoverQueue\n" +
                                    "                                    (EntityId, EntityKind, CacheKey, MediaId, ContentType, Hash, Length, UploadPending)\n" +
                                    "                                    VALUES(@entityId, @entityKind, @cacheKey, @mediaId, @contentType, @hash, @length, 1)\n" +
                                    "                                    ON CONFLICT(EntityKind, EntityId) DO UPDATE SET\n" +
                                    "                                        CacheKey = excluded.CacheKey,\n" +
                                    "                                        MediaId = excluded.MediaId,\n" +
                                    "                                        ContentType = excluded.ContentType,\n" +
                                    "                                        Length = excluded.Length,\n" +
                                    "                                        UploadPending = CASE\n" +
                                    "                                            WHEN CatalogCoverQueue.Hash <> excluded.Hash THEN 1\n" +
                                    "                                            ELSE CatalogCoverQueue.UploadPending\n" +
                                    "                                        END,\n" +
                                    "                                        Hash = excluded.Hash";
                command.Parameters.AddWithValue("@entityId", item.SourceItemId);
                command.Parameters.AddWithValue("@entityKind", item.Kind.ToString());
                // The cache key is derived from kind and item id by the mapper, so the same item
                // always maps to the same key.
                command.Parameters.AddWithValue(
                    "@cacheKey",
                    CollectionItemSyncMapper.GetCoverCacheKey(item.Kind, item.SourceItemId));
                command.Parameters.AddWithValue("@mediaId", item.Cover.MediaId);
                command.Parameters.AddWithValue("@contentType", item.Cover.ContentType);
                command.Parameters.AddWithValue("@hash", item.Cover.Hash);
                command.Parameters.AddWithValue("@length", item.Cover.Length);
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            transaction.Commit();
        }

        /// <summary>
        /// Returns up to 500 pending covers of enabled kinds, ordered by kind then item id; a
        /// non-positive count or no enabled kind returns an empty list without touching the
        /// database.
        /// </summary>
        public async Task<IReadOnlyList<CatalogCoverUpload>> GetPendingCatalogCoversAsync(
            int maxItems,
            CancellationToken cancellationToken)
        {
            if (maxItems <= 0)
            {
                return Array.Empty<CatalogCoverUpload>();
            }

            var enabledCatalogKinds = GetEnabledCatalogKinds();
            if (enabledCatalogKinds.Length == 0)
            {
                return Array.Empty<CatalogCoverUpload>();
            }

            await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
            var covers = new List<CatalogCoverUpload>();
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var command = connection.CreateCommand();
            var kindParameters = AddCatalogKindParameters(command, enabledCatalogKinds);
            command.CommandText = "SELECT EntityId, EntityKind, CacheKey, MediaId, ContentType, Hash, Length\n" +
                                 "                                 FROM CatalogCoverQueue\n" +
                                 "                                 WHERE UploadPending = 1\n" +
                                 "                                   AND EntityKind IN (" + kindParameters + ")\n" +
                                 "                                 ORDER BY EntityKind, EntityId\n" +
                                 "                                 LIMIT @limit";
            command.Parameters.AddWithValue(
                "@limit",
                Math.Min(maxItems, 500));
            using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                covers.Add(new CatalogCoverUpload
                {
                    SourceItemId = reader.GetString(0),
                    Kind = ParseEnum<CollectionEntityKind>(reader.GetString(1)),
                    CacheKey = reader.GetString(2),
                    Cover = new CatalogCover
                    {
                        MediaId = reader.GetString(3),
                        ContentType = reader.GetString(4),
                        Hash = reader.GetString(5),
                        Length = reader.GetInt64(6)
                    }
                });
            }

            return covers;
        }

        /// <summary>
        /// Counts every pending cover of the enabled kinds, without the 500 cap used when reading
        /// them.
        /// </summary>
        public async Task<int> CountPendingCatalogCoversAsync(CancellationToken cancellationToken)
        {
            var enabledCatalogKinds = GetEnabledCatalogKinds();
            if (enabledCatalogKinds.Length == 0)
            {
                return 0;
            }

            await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var command = connection.CreateCommand();
            var kindParameters = AddCatalogKindParameters(command, enabledCatalogKinds);
            command.CommandText = "SELECT COUNT(*)\n" +
                                 "                                 FROM CatalogCoverQueue\n" +
                                 "                                 WHERE UploadPending = 1\n" +
                                 "                                   AND EntityKind IN (" + kindParameters + ")";
            var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            return Convert.ToInt32(result);
        }

        /// <summary>
        /// Clears the pending flag only when the stored hash still equals the uploaded one. If the
        /// cover was re-queued with a new hash after it was read, no row matches and it stays
        /// pending. Example: read with h1, re-queued as h2, then marked with h1: the flag stays 1.
        /// </summary>
        public async Task MarkCatalogCoverAsUploadedAsync(
            string sourceItemId,
            CollectionEntityKind kind,
            string hash,
            CancellationToken cancellationToken)
        {
            await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE CatalogCoverQueue\n" +
                                "                                SET UploadPending = 0\n" +
                                "                                WHERE EntityId = @entityId\n" +
                                "                                  AND EntityKind = @entityKind\n" +
                                "                                  AND Hash = @hash";
            command.Parameters.AddWithValue("@entityId", sourceItemId);
            command.Parameters.AddWithValue("@entityKind", kind.ToString());
            command.Parameters.AddWithValue("@hash", hash);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Replaces the whole sync change queue with the given changes in one transaction: every
        /// existing row is deleted, each change is inserted unprocessed, and its primary image is
        /// queued for upload. SyncMediaQueue is not cleared. Kinds are not filtered here;
        /// ReadPendingChangesAsync filters on the way out.
        /// </summary>
        public async Task SeedFullSyncAsync(IEnumerable<SyncChange> changes, CancellationToken cancellationToken)
        {
            await EnsureSchemaAsync().ConfigureAwait(false);
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var transaction = connection.BeginTransaction();

            using (var deleteCommand = connection.CreateCommand())
            {
                deleteCommand.Transaction = transaction;
                deleteCommand.CommandText = "DELETE FROM SyncChanges";
                await deleteCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            foreach (var change in changes)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // INSERT OR REPLACE means a ChangeId that appears twice in the input leaves only
                // the last one.
                command.CommandText = "INSERT OR REPLACE INTO SyncChanges (Id, EntityId, EntityKind, ChangeType, Timestamp, Payload, Metadata, Processed) VALUES(@Id,@EntityId,@EntityKind,@ChangeType,@Timestamp,@Payload,@Metadata,0)";
                command.Parameters.AddWithValue("@Id", change.ChangeId);
                command.Parameters.AddWithValue("@EntityId", change.EntityId);
                command.Parameters.AddWithValue("@EntityKind", change.EntityKind.ToString());
                command.Parameters.AddWithValue("@ChangeType", change.ChangeType.ToString());
                command.Parameters.AddWithValue("@Timestamp", change.Timestamp.ToString("O"));
                command.Parameters.AddWithValue("@Payload", change.Payload?.ToString());
                command.Parameters.AddWithValue("@Metadata", change.Metadata is null
                    ? DBNull.Value
                    : JsonSerializer.Serialize(change.Metadata));
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                // The image comes from the payload JSON; a missing payload, blank text or invalid
                // JSON queues nothing.
                var mediaAsset = TryReadPrimaryImage(change);
                if (mediaAsset is not null)
                {
                    await UpsertMediaQueueAsync(connection, transaction, mediaAsset, cancellationToken).ConfigureAwait(false);
                }
            }

            // Until this commit the old rows are still visible to other connections; an exception
            // before it rolls back the clear and all inserts together when the transaction is
            // disposed.
            transaction.Commit();
        }

        #endregion

        #region Internals

        /// <summary>
        /// Opens its own connection because ReadPendingCatalogChangesAsync has already closed the
        /// one it read with.
        /// </summary>
        private async Task MarkCatalogChangeAsDeleteAsync(
            string changeId,
            CancellationToken cancellationToken)
        {
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE CatalogChanges\n" +
                                 "                                SET Operation = @operation\n" +
                                 "                                WHERE Id = @id";
            command.Parameters.AddWithValue("@operation", CatalogChangeOperation.Delete.ToString());
            command.Parameters.AddWithValue("@id", changeId);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes rows by id from a table whose name goes straight into the SQL text, which is why
        /// only "CatalogChanges" is accepted and any other name throws ArgumentOutOfRangeException.
        /// </summary>
        private async Task DeleteRowsByIdsAsync(
            string table,
            IEnumerable<string> ids,
            CancellationToken cancellationToken)
        {
            if (!string.Equals(table, "CatalogChanges", StringComparison.Ordinal))
            {
                throw new ArgumentOutOfRangeException(nameof(table));
            }

            // Blank and duplicate ids, compared ordinally, are dropped before the schema check, so
            // an empty remainder returns without any database work.
            var values = ids.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();
            if (values.Length == 0)
            {
                return;
            }

            await EnsureSchemaAsync(cancellationToken).ConfigureAwait(false);
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var command = connection.CreateCommand();
            command.CommandText = $"DELETE FROM {table} WHERE Id IN ({string.Join(",", values.Select((_, index) => "@id" + index))})";
            for (var index = 0; index < values.Length; index++)
            {
                command.Parameters.AddWithValue("@id" + index, values[index]);
            }
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the schema step once per instance. The first flag check avoids the semaphore once
        /// set; the second, inside the gate, stops waiters from repeating the work the first caller
        /// finished.
        /// </summary>
        private async Task EnsureSchemaAsync(CancellationToken cancellationToken = default)
        {
            if (_schemaEnsured)
            {
                return;
            }

            await _schemaGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_schemaEnsured)
                {
                    return;
                }

                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                using var command = connection.CreateCommand();
                // One command text holds all the CREATE statements. IF NOT EXISTS leaves existing
                // tables as they are, so columns added later need the separate ALTER step below.
                command.CommandText = @"CREATE TABLE IF NOT EXISTS SyncChanges(
                                    Id TEXT PRIMARY KEY,
                                    EntityId TEXT NOT NULL,
                                    EntityKind TEXT NOT NULL,
                                    ChangeType TEXT NOT NULL,
                                    Timestamp TEXT NOT NULL,
                                    Payload TEXT,
                                    Metadata TEXT,
                                    Processed INTEGER NOT NULL DEFAULT 0);
                                CREATE TABLE IF NOT EXISTS SyncWatermark(
                                    Token TEXT NOT NULL,
                                    UpdatedAt TEXT NOT NULL);
                                CREATE TABLE IF NOT EXISTS SyncInbox(
                                    Id TEXT PRIMARY KEY,
                                    EntityId TEXT NOT NULL,
                                    EntityKind TEXT NOT NULL,
                                    ChangeType TEXT NOT NULL,
                                    Timestamp TEXT NOT NULL,
                                    Payload TEXT);
                                CREATE TABLE IF NOT EXISTS SyncMediaQueue(
                                    MediaId TEXT PRIMARY KEY,
                                    CacheKey TEXT NOT NULL,
                                    BlobName TEXT,
                                    ContentType TEXT,
                                    Hash TEXT,
                                    UpdatedAt TEXT,
                                    UploadPending INTEGER NOT NULL DEFAULT 1);
                                CREATE TABLE IF NOT EXISTS SyncDatabaseIdentity(
                                    Singleton INTEGER NOT NULL PRIMARY KEY CHECK(Singleton = 1),
                                    DatabaseId TEXT NOT NULL UNIQUE,
                                    DisplayName TEXT NOT NULL,
                                    CreatedAt TEXT NOT NULL);
                                CREATE TABLE IF NOT EXISTS CatalogPublicationState(
                                    Singleton INTEGER NOT NULL PRIMARY KEY CHECK(Singleton = 1),
                                    InitialSnapshotCompletedAt TEXT NOT NULL,
                                    SnapshotFormatVersion TEXT);
                                CREATE TABLE IF NOT EXISTS CatalogChanges(
                                    Id TEXT PRIMARY KEY,
                                    EntityId TEXT NOT NULL,
                                    EntityKind TEXT NOT NULL,
                                    Operation TEXT NOT NULL,
                                    Timestamp TEXT NOT NULL);
                                CREATE INDEX IF NOT EXISTS IX_CatalogChanges_Pending
                                    ON CatalogChanges(EntityKind, Timestamp);
                                CREATE TABLE IF NOT EXISTS CatalogCoverQueue(
                                    EntityId TEXT NOT NULL,
                                    EntityKind TEXT NOT NULL,
                                    CacheKey TEXT NOT NULL,
                                    MediaId TEXT NOT NULL,
                                    ContentType TEXT NOT NULL,
                                    Hash TEXT NOT NULL,
                                    Length INTEGER NOT NULL,
                                    UploadPending INTEGER NOT NULL DEFAULT 1,
                                    PRIMARY KEY(EntityKind, EntityId));";
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                // A CatalogPublicationState table created before SnapshotFormatVersion existed
                // lacks the column; CREATE TABLE IF NOT EXISTS would not add it, so it is added
                // here.
                if (!await ColumnExistsAsync(connection, "CatalogPublicationState", "SnapshotFormatVersion")
                        .ConfigureAwait(false))
                {
                    await ExecuteNonQueryAsync(
                            connection,
                            "ALTER TABLE CatalogPublicationState ADD COLUMN SnapshotFormatVersion TEXT;")
                        .ConfigureAwait(false);
                }

                // Triggers are only installed on tracked tables that exist at this moment; a table
                // created later gets its triggers when a new instance runs this step.
                await EnsureChangeTrackingTriggersAsync(connection).ConfigureAwait(false);
                await EnsureCatalogChangeTrackingTriggersAsync(connection).ConfigureAwait(false);
                // Set last, so a failure in any step above leaves the flag false and the step is
                // retried.
                _schemaEnsured = true;
            }
            finally
            {
                _schemaGate.Release();
            }
        }

        /// <summary>
        /// Fills in the payload of an upsert written by a trigger. It returns the change unchanged
        /// for deletes, rows that already have a payload, unmapped kinds, kinds without a service,
        /// or a lookup that throws; the payload stays null, and the next read tries again. A
        /// missing item turns the change into a delete in the table and in the returned copy.
        /// </summary>
        private async Task<SyncChange> HydrateChangeAsync(
            SyncChange change,
            SQLiteConnection connection,
            CancellationToken cancellationToken)
        {
            if (change.ChangeType == SyncChangeType.Delete || change.Payload is not null)
            {
                return change;
            }

            if (!CollectionItemSyncMapper.TryMapEntityType(change.EntityKind, out var entityType))
            {
                return change;
            }

            var service = Util.GetService(entityType);
            if (service is null)
            {
                return change;
            }

            IMyCollectionsData? data = null;
            // Any exception from the lookup is swallowed so one failing item does not stop the
            // rest of the batch.
            try
            {
                data = await service.GetItem(change.EntityId).ConfigureAwait(false);
            }
            catch
            {
                return change;
            }

            // The item is gone, so the row is rewritten as a delete and the caller receives a
            // delete with the same id, timestamp and metadata.
            if (data is null)
            {
                await MarkChangeAsDeleteAsync(change.ChangeId, connection, cancellationToken).ConfigureAwait(false);
                return new SyncChange
                {
                    ChangeId = change.ChangeId,
                    EntityId = change.EntityId,
                    EntityKind = change.EntityKind,
                    ChangeType = SyncChangeType.Delete,
                    Timestamp = change.Timestamp,
                    Payload = null,
                    Metadata = change.Metadata
                };
            }

            var item = await _mapper.MapAsync(data, cancellationToken).ConfigureAwait(false);
            // Only the payload of the entity change built by FromEntity is kept; the rest of the
            // change comes from the stored row.
            var payload = SyncChange.FromEntity(item, change.ChangeType).Payload;
            if (payload is null)
            {
                return change;
            }

            // The payload is written back, so later reads of this row skip the lookup.
            await UpdatePayloadAsync(change.ChangeId, payload, connection, cancellationToken).ConfigureAwait(false);
            if (item.PrimaryImage is not null)
            {
                // No transaction is passed, so the image upsert commits on its own as soon as it
                // runs.
                await UpsertMediaQueueAsync(connection, null, item.PrimaryImage, cancellationToken).ConfigureAwait(false);
            }

            return new SyncChange
            {
                ChangeId = change.ChangeId,
                EntityId = change.EntityId,
                EntityKind = change.EntityKind,
                ChangeType = change.ChangeType,
                Timestamp = change.Timestamp,
                Payload = payload,
                Metadata = change.Metadata
            };
        }

        /// <summary>
        /// Stores the serialized payload text on the change row, on the caller's connection.
        /// </summary>
        private static async Task UpdatePayloadAsync(
            string changeId,
            BinaryData payload,
            SQLiteConnection connection,
            CancellationToken cancellationToken)
        {
            using var command = connection.CreateCommand();
            command.CommandText = @"UPDATE SyncChanges
                                SET Payload = @payload
                                WHERE Id = @id";
            command.Parameters.AddWithValue("@payload", payload.ToString());
            command.Parameters.AddWithValue("@id", changeId);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Turns a stored change into a delete and clears its payload.
        /// </summary>
        private static async Task MarkChangeAsDeleteAsync(
            string changeId,
            SQLiteConnection connection,
            CancellationToken cancellationToken)
        {
            using var command = connection.CreateCommand();
            command.CommandText = @"UPDATE SyncChanges
                                SET ChangeType = @type, Payload = NULL
                                WHERE Id = @id";
            command.Parameters.AddWithValue("@type", SyncChangeType.Delete.ToString());
            command.Parameters.AddWithValue("@id", changeId);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Installs the sync triggers on each tracked table that exists. A table with an IsDeleted
        /// column gets triggers that split on that flag; one without gets plain upsert triggers.
        /// CREATE TRIGGER IF NOT EXISTS keeps any trigger already present under the same name, so
        /// an existing trigger keeps its earlier body.
        /// </summary>
        private static async Task EnsureChangeTrackingTriggersAsync(SQLiteConnection connection)
        {
            foreach (var (table, kind) in TrackedTables)
            {
                if (!await TableExistsAsync(connection, table).ConfigureAwait(false))
                {
                    continue;
                }

                var hasIsDeleted = await ColumnExistsAsync(connection, table, "IsDeleted").ConfigureAwait(false);
                // Used only inside trigger names; the bracketed table name in the ON clause keeps
                // the original spelling.
                var safeName = SanitizeIdentifier(table);
                var entityKind = kind.ToString();

                await CreateInsertTriggersAsync(connection, table, safeName, entityKind, hasIsDeleted).ConfigureAwait(false);
                await CreateUpdateTriggersAsync(connection, table, safeName, entityKind, hasIsDeleted).ConfigureAwait(false);
                await CreateDeleteTriggerAsync(connection, table, safeName, entityKind).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Installs the catalog triggers, one insert, one update and one delete per existing
        /// tracked table, each writing a CatalogChanges row with a random id and a millisecond UTC
        /// timestamp.
        /// </summary>
        private static async Task EnsureCatalogChangeTrackingTriggersAsync(SQLiteConnection connection)
        {
            foreach (var (table, kind) in TrackedTables)
            {
                if (!await TableExistsAsync(connection, table).ConfigureAwait(false))
                {
                    continue;
                }

                var hasIsDeleted = await ColumnExistsAsync(connection, table, "IsDeleted")
                    .ConfigureAwait(false);
                var safeName = SanitizeIdentifier(table);
                var entityKind = kind.ToString();
                // With an IsDeleted column, an insert or update that sets it to 1 is logged as a
                // delete and any other value as an upsert. Without the column, every insert and
                // update is an upsert.
                var newOperation = hasIsDeleted
                    ? "CASE WHEN NEW.IsDeleted = 1 THEN 'Delete' ELSE 'Upsert' END"
                    : "'Upsert'";

                // The id is 16 random bytes as 32 lowercase hex characters; the kind text is
                // embedded as a literal, since triggers cannot take parameters.
                var insertTrigger = $@"CREATE TRIGGER IF NOT EXISTS trg_Catalog_{safeName}_Insert
                                   AFTER INSERT ON [{table}]
                                   BEGIN
                                       INSERT INTO CatalogChanges(Id, EntityId, EntityKind, Operation, Timestamp)
                                       VALUES(lower(hex(randomblob(16))), NEW.Id, '{entityKind}', {newOperation},
                                              strftime('%Y-%m-%dT%H:%M:%fZ','now'));
                                   END;";
                await ExecuteNonQueryAsync(connection, insertTrigger).ConfigureAwait(false);

                var updateTrigger = $@"CREATE TRIGGER IF NOT EXISTS trg_Catalog_{safeName}_Update
                                   AFTER UPDATE ON [{table}]
                                   BEGIN
                                       INSERT INTO CatalogChanges(Id, EntityId, EntityKind, Operation, Timestamp)
                                       VALUES(lower(hex(randomblob(16))), NEW.Id, '{entityKind}', {newOperation},
                                              strftime('%Y-%m-%dT%H:%M:%fZ','now'));
                                   END;";
                await ExecuteNonQueryAsync(connection, updateTrigger).ConfigureAwait(false);

                var deleteTrigger = $@"CREATE TRIGGER IF NOT EXISTS trg_Catalog_{safeName}_Delete
                                   AFTER DELETE ON [{table}]
                                   BEGIN
                                       INSERT INTO CatalogChanges(Id, EntityId, EntityKind, Operation, Timestamp)
                                       VALUES(lower(hex(randomblob(16))), OLD.Id, '{entityKind}', 'Delete',
                                              strftime('%Y-%m-%dT%H:%M:%fZ','now'));
                                   END;";
                await ExecuteNonQueryAsync(connection, deleteTrigger).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Installs the insert triggers. With IsDeleted, the WHEN clauses split inserts: IsDeleted
        /// 0 logs an upsert and IsDeleted 1 logs a delete, while NULL or any other value logs
        /// nothing. Without IsDeleted, a single unconditional upsert trigger is installed.
        /// </summary>
        private static async Task CreateInsertTriggersAsync(
            SQLiteConnection connection,
            string table,
            string safeName,
            string entityKind,
            bool hasIsDeleted)
        {
            // The WHEN clause is left empty when the table has no IsDeleted column, making the
            // trigger unconditional.
            var insertUpsertTrigger = $@"CREATE TRIGGER IF NOT EXISTS trg_Sync_{safeName}_Insert
                                     AFTER INSERT ON [{table}]
                                     {(hasIsDeleted ? "WHEN NEW.IsDeleted = 0" : string.Empty)}
                                     BEGIN
                                         INSERT INTO SyncChanges (Id, EntityId, EntityKind, ChangeType, Timestamp, Payload, Metadata, Processed)
                                         VALUES (lower(hex(randomblob(16))), NEW.Id, '{entityKind}', 'Upsert',
                                                 strftime('%Y-%m-%dT%H:%M:%fZ','now'), NULL, NULL, 0);
                                     END;";
            await ExecuteNonQueryAsync(connection, insertUpsertTrigger).ConfigureAwait(false);

            if (!hasIsDeleted)
            {
                return;
            }

            var insertDeleteTrigger = $@"CREATE TRIGGER IF NOT EXISTS trg_Sync_{safeName}_Insert_Delete
                                     AFTER INSERT ON [{table}]
                                     WHEN NEW.IsDeleted = 1
                                     BEGIN
                                         INSERT INTO SyncChanges (Id, EntityId, EntityKind, ChangeType, Timestamp, Payload, Metadata, Processed)
                                         VALUES (lower(hex(randomblob(16))), NEW.Id, '{entityKind}', 'Delete',
                                                 strftime('%Y-%m-%dT%H:%M:%fZ','now'), NULL, NULL, 0);
                                     END;";
            await ExecuteNonQueryAsync(connection, insertDeleteTrigger).ConfigureAwait(false);
        }

        /// <summary>
        /// Installs the update triggers with the same split as inserts: with IsDeleted, 1 logs a
        /// delete and 0 an upsert, and other values log nothing; without IsDeleted, every update
        /// logs an upsert.
        /// </summary>
        private static async Task CreateUpdateTriggersAsync(
            SQLiteConnection connection,
            string table,
            string safeName,
            string entityKind,
            bool hasIsDeleted)
        {
            if (hasIsDeleted)
            {
                var updateDeleteTrigger = $@"CREATE TRIGGER IF NOT EXISTS trg_Sync_{safeName}_Update_Delete
                                         AFTER UPDATE ON [{table}]
                                         WHEN NEW.IsDeleted = 1
                                         BEGIN
                                             INSERT INTO SyncChanges (Id, EntityId, EntityKind, ChangeType, Timestamp, Payload, Metadata, Processed)
                                             VALUES (lower(hex(randomblob(16))), NEW.Id, '{entityKind}', 'Delete',
                                                     strftime('%Y-%m-%dT%H:%M:%fZ','now'), NULL, NULL, 0);
                                         END;";
                await ExecuteNonQueryAsync(connection, updateDeleteTrigger).ConfigureAwait(false);

                var updateUpsertTrigger = $@"CREATE TRIGGER IF NOT EXISTS trg_Sync_{safeName}_Update_Upsert
                                         AFTER UPDATE ON [{table}]
                                         WHEN NEW.IsDeleted = 0
                                         BEGIN
                                             INSERT INTO SyncChanges (Id, EntityId, EntityKind, ChangeType, Timestamp, Payload, Metadata, Processed)
                                             VALUES (lower(hex(randomblob(16))), NEW.Id, '{entityKind}', 'Upsert',
                                                     strftime('%Y-%m-%dT%H:%M:%fZ','now'), NULL, NULL, 0);
                                         END;";
                await ExecuteNonQueryAsync(connection, updateUpsertTrigger).ConfigureAwait(false);
                return;
            }

            var updateTrigger = $@"CREATE TRIGGER IF NOT EXISTS trg_Sync_{safeName}_Update
                               AFTER UPDATE ON [{table}]
                               BEGIN
                                   INSERT INTO SyncChanges (Id, EntityId, EntityKind, ChangeType, Timestamp, Payload, Metadata, Processed)
                                   VALUES (lower(hex(randomblob(16))), NEW.Id, '{entityKind}', 'Upsert',
                                           strftime('%Y-%m-%dT%H:%M:%fZ','now'), NULL, NULL, 0);
                               END;";
            await ExecuteNonQueryAsync(connection, updateTrigger).ConfigureAwait(false);
        }

        /// <summary>
        /// Logs every row removal as a delete, taking the id from OLD because NEW does not exist in
        /// a delete trigger.
        /// </summary>
        private static async Task CreateDeleteTriggerAsync(
            SQLiteConnection connection,
            string table,
            string safeName,
            string entityKind)
        {
            var deleteTrigger = $@"CREATE TRIGGER IF NOT EXISTS trg_Sync_{safeName}_Delete
                               AFTER DELETE ON [{table}]
                               BEGIN
                                   INSERT INTO SyncChanges (Id, EntityId, EntityKind, ChangeType, Timestamp, Payload, Metadata, Processed)
                                   VALUES (lower(hex(randomblob(16))), OLD.Id, '{entityKind}', 'Delete',
                                           strftime('%Y-%m-%dT%H:%M:%fZ','now'), NULL, NULL, 0);
                               END;";
            await ExecuteNonQueryAsync(connection, deleteTrigger).ConfigureAwait(false);
        }

        /// <summary>
        /// Looks the table up in sqlite_master by name; any returned row means it exists.
        /// </summary>
        private static async Task<bool> TableExistsAsync(SQLiteConnection connection, string table)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = @name";
            command.Parameters.AddWithValue("@name", table);
            var result = await command.ExecuteScalarAsync().ConfigureAwait(false);
            return result is not null;
        }

        private static async Task<bool> ColumnExistsAsync(
            SQLiteConnection connection,
            string table,
            string column)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA table_info([" + table + "]);";
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs one statement on the given connection without a cancellation token; used for
        /// trigger and migration DDL.
        /// </summary>
        private static async Task ExecuteNonQueryAsync(SQLiteConnection connection, string sql)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Replaces every character that is not a letter or digit with an underscore, so "My Table"
        /// becomes "My_Table"; names such as "Series_Season" come out unchanged.
        /// </summary>
        private static string SanitizeIdentifier(string value)
        {
            return new string(value.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
        }

        /// <summary>
        /// Returns default(T), the zero value, when the text does not parse; Enum.TryParse also
        /// accepts numeric text, so "2" gives the member with value 2.
        /// </summary>
        private static T ParseEnum<T>(string value) where T : struct
        {
            return Enum.TryParse<T>(value, out var result) ? result : default;
        }

        /// <summary>
        /// Reads the per-kind sync setting on every call, so a change of setting applies to the
        /// next query; kinds without a setting are always synced.
        /// </summary>
        private static bool ShouldSync(CollectionEntityKind entityKind)
        {
            return entityKind switch
            {
                CollectionEntityKind.Apps => MySettings.SyncAppsToMobile,
                CollectionEntityKind.Books => MySettings.SyncBooksToMobile,
                CollectionEntityKind.Games => MySettings.SyncGamesToMobile,
                CollectionEntityKind.Movies => MySettings.SyncMoviesToMobile,
                CollectionEntityKind.Music => MySettings.SyncMusicToMobile,
                CollectionEntityKind.Nds => MySettings.SyncNdsToMobile,
                CollectionEntityKind.Series => MySettings.SyncSeriesToMobile,
                CollectionEntityKind.Xxx => MySettings.SyncXxxToMobile,
                _ => true
            };
        }

        /// <summary>
        /// Lists each tracked kind once that is supported and enabled; the result becomes the IN
        /// list of the catalog queries.
        /// </summary>
        private static CollectionEntityKind[] GetEnabledCatalogKinds()
        {
            return TrackedTables
                .Select(entry => entry.Kind)
                .Distinct()
                .Where(kind => IsCatalogKindSupported(kind) && ShouldSync(kind))
                .ToArray();
        }

        private static string AddCatalogKindParameters(
            SQLiteCommand command,
            IReadOnlyList<CollectionEntityKind> kinds)
        {
            var placeholders = new string[kinds.Count];
            for (var index = 0; index < kinds.Count; index++)
            {
                var placeholder = $"@kind{index}";
                placeholders[index] = placeholder;
                command.Parameters.AddWithValue(placeholder, kinds[index].ToString());
            }

            return string.Join(",", placeholders);
        }

        /// <summary>
        /// Every kind in TrackedTables is in this list, so the check only excludes items of other
        /// kinds handed to QueueCatalogCoversAsync.
        /// </summary>
        private static bool IsCatalogKindSupported(CollectionEntityKind kind)
        {
            return kind is CollectionEntityKind.Apps or
                CollectionEntityKind.Books or
                CollectionEntityKind.Games or
                CollectionEntityKind.Movies or
                CollectionEntityKind.Music or
                CollectionEntityKind.Nds or
                CollectionEntityKind.Series or
                CollectionEntityKind.Xxx;
        }

        /// <summary>
        /// Extracts the primary image from a stored payload with the web options; null payloads,
        /// blank text and JSON the serializer rejects all give null instead of an exception.
        /// </summary>
        private static MediaAsset? TryReadPrimaryImage(SyncChange change)
        {
            if (change.Payload is null)
            {
                return null;
            }

            var raw = change.Payload.ToString();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            try
            {
                var payload = JsonSerializer.Deserialize<CollectionItemPayload>(raw, PayloadOptions);
                return payload?.PrimaryImage;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Queues an image for upload, on the caller's transaction when one is given. Assets
        /// without a MediaId or CacheKey are skipped. On an existing MediaId the descriptive
        /// columns are replaced and the row is flagged again only when the hash differs; if either
        /// hash is NULL the comparison is not true, so the current flag is kept.
        /// </summary>
        private static async Task UpsertMediaQueueAsync(
            SQLiteConnection connection,
            SQLiteTransaction? transaction,
            MediaAsset asset,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(asset.MediaId) || string.IsNullOrWhiteSpace(asset.CacheKey))
            {
                return;
            }

            using var command = connection.CreateCommand();
            if (transaction is not null)
            {
                command.Transaction = transaction;
            }

            command.CommandText = @"INSERT INTO SyncMediaQueue
                                (MediaId, CacheKey, BlobName, ContentType, Hash, UpdatedAt, UploadPending)
                                VALUES(@MediaId, @CacheKey, @BlobName, @ContentType, @Hash, @UpdatedAt, 1)
                                ON CONFLICT(MediaId) DO UPDATE SET
                                    CacheKey = excluded.CacheKey,
                                    BlobName = excluded.BlobName,
                                    ContentType = excluded.ContentType,
                                    UpdatedAt = excluded.UpdatedAt,
                                    UploadPending = CASE
                                        WHEN SyncMediaQueue.Hash <> excluded.Hash THEN 1
                                        ELSE SyncMediaQueue.UploadPending
                                    END,
                                    Hash = excluded.Hash";
            command.Parameters.AddWithValue("@MediaId", asset.MediaId);
            command.Parameters.AddWithValue("@CacheKey", asset.CacheKey);
            command.Parameters.AddWithValue("@BlobName", asset.BlobName ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ContentType", asset.ContentType ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@Hash", asset.Hash ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@UpdatedAt", asset.UpdatedAt?.ToString("O") ?? (object)DBNull.Value);

            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        #endregion

        #region Nested types

        /// <summary>
        /// Holds only the field needed from a payload; every other JSON property is ignored during
        /// deserialization.
        /// </summary>
        private sealed class CollectionItemPayload
        {
            public MediaAsset? PrimaryImage { get; set; }
        }

        #endregion
    }
}
