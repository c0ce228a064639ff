/*
 * Returns the client IP address stored under the "IP" key of a SQLite Configuration table, and
 * resolves and stores it on first use. GetOrCreateAsync lets one caller at a time through a static
 * one-slot semaphore. It reads any stored non-blank value; otherwise it calls the supplied
 * resolver, checks and normalizes the answer, and passes it to PersistIfMissingAsync. That method
 * reads again inside a serializable transaction, then fills a blank row or inserts a new one.
 * Unusable resolver answers yield an empty string and are not stored.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace myCollections.Data.Dals
{
    internal static class ClientIpStore
    {
        /// <summary>
        /// The resolver runs only when nothing non-blank is stored. An empty or invalid answer
        /// leaves the table untouched, so the next call resolves again.
        /// </summary>
        internal static async Task<string> GetOrCreateAsync(string connectionString, Func<Task<string>> resolveIpAsync)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
            ArgumentNullException.ThrowIfNull(resolveIpAsync);

            // Read, resolve and write happen as one step per process, so concurrent first calls do
            // not each insert a row. Release in finally frees the slot even when the resolver or a
            // query throws.
            await InitializationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var persistedIp = await ReadPersistedIpAsync(connectionString).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(persistedIp))
                    return persistedIp.Trim();

                var resolvedIp = await resolveIpAsync().ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(resolvedIp) || !IPAddress.TryParse(resolvedIp.Trim(), out var parsedIp))
                    return string.Empty;

                // The unspecified IPv4 and IPv6 addresses parse successfully but are rejected like
                // unparseable text.
                if (parsedIp.Equals(IPAddress.Any) || parsedIp.Equals(IPAddress.IPv6Any))
                    return string.Empty;

                // An IPv4 address in IPv6-mapped form is stored as plain dotted IPv4 text, so one
                // client yields one stored string.
                if (parsedIp.IsIPv4MappedToIPv6)
                    parsedIp = parsedIp.MapToIPv4();

                return await PersistIfMissingAsync(connectionString, parsedIp.ToString()).ConfigureAwait(false);
            }
            finally
            {
                InitializationGate.Release();
            }
        }

        /// <summary>
        /// With no connection passed, it opens its own and disposes it afterwards. A caller's
        /// connection stays open, and the read joins the caller's transaction.
        /// </summary>
        private static async Task<string> ReadPersistedIpAsync(
            string connectionString,
            SQLiteConnection? connection = null,
            SQLiteTransaction? transaction = null)
        {
            var ownsConnection = connection == null;
            if (connection == null)
            {
                connection = new SQLiteConnection(connectionString);
                await connection.OpenAsync().ConfigureAwait(false);
            }

            try
            {
                // Blank values are skipped and the lowest rowid wins, so duplicate IP rows always
                // resolve to the same answer.
                using var command = new SQLiteCommand(
                    @"SELECT Value
                      FROM Configuration
                      WHERE Key = @key
                        AND TRIM(Value) <> ''
                      ORDER BY rowid
                      LIMIT 1",
                    connection,
                    transaction);

                command.Parameters.AddWithValue("@key", "IP");
                var value = await command.ExecuteScalarAsync().ConfigureAwait(false);
                // No matching row returns null, which becomes an empty string, as a NULL column
                // value does.
                return value == null || value == DBNull.Value ? string.Empty : value.ToString() ?? string.Empty;
            }
            finally
            {
                if (ownsConnection)
                    connection?.Dispose();
            }
        }

        private static async Task<string> PersistIfMissingAsync(string connectionString, string ip)
        {
            using var connection = new SQLiteConnection(connectionString);
            await connection.OpenAsync().ConfigureAwait(false);

            // The second read, under a serializable transaction, returns a value that another
            // connection wrote after the first read instead of overwriting it.
            using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
            var persistedIp = await ReadPersistedIpAsync(connectionString, connection, transaction).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(persistedIp))
            {
                int affectedRows;
                // Reaching here means every IP row is blank or none exists. This fills the
                // lowest-rowid IP row if there is one.
                using (var updateCommand = new SQLiteCommand(
                    @"UPDATE Configuration
                      SET Value = @value
                      WHERE rowid = (
                          SELECT rowid
                          FROM Configuration
                          WHERE Key = @key
                          ORDER BY rowid
                          LIMIT 1)
                        AND TRIM(Value) = ''",
                    connection,
                    transaction))
                {
                    updateCommand.Parameters.AddWithValue("@key", "IP");
                    updateCommand.Parameters.AddWithValue("@value", ip);
                    affectedRows = await updateCommand.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                // Zero rows updated here means no IP row exists at all, so one is inserted.
                if (affectedRows == 0)
                {
                    using var insertCommand = new SQLiteCommand(
                        @"INSERT INTO Configuration (Key, Value)
                          VALUES (@key, @value)",
                        connection,
                        transaction);
                    insertCommand.Parameters.AddWithValue("@key", "IP");
                    insertCommand.Parameters.AddWithValue("@value", ip);
                    await insertCommand.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                persistedIp = ip;
            }

            transaction.Commit();
            return persistedIp.Trim();
        }

        private static readonly SemaphoreSlim InitializationGate = new(1, 1);
    }
}
