/*
 * Reads and writes the episode rows of one season in the SQLite Episodes table. Each call opens
 * and disposes its own connection from Dal.ConnectionString. GetEpisodes returns a season's
 * episodes in rowid order, and Add upserts one episode under a given season Id, so a caller can
 * load a list, edit items and write each one back.
 */
using myCollections.Data.SqlLite;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace myCollections.Data.Dals
{
    /// <summary>The episodes of a season (the Episodes table), which SerieUpdate edits.</summary>
    internal static class DalEpisodes
    {
        public static async Task<List<Episode>> GetEpisodes(string seasonId)
        {
            var items = new List<Episode>();
            using var connection = new SQLiteConnection(Dal.ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            // ORDER BY rowid returns the rows in the order they were stored, since SQL gives no
            // row order without an ORDER BY.
            using var command = new SQLiteCommand("SELECT Id, Title, Rating, StillPath FROM Episodes WHERE SeriesSeason_Id=@param1 ORDER BY rowid", connection);
            _ = command.Parameters.AddWithValue("@param1", seasonId);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
                items.Add(new Episode
                {
                    Id = reader.GetString(0),
                    Title = reader.IsDBNull(1) ? null : reader.GetString(1),
                    Rating = reader.IsDBNull(2) ? null : reader.GetInt32(2),
                    StillPath = reader.IsDBNull(3) ? null : reader.GetString(3)
                });
            return items;
        }

        /// <summary>Inserts the episode (a blank Id gets a new one) or replaces its row.</summary>
        public static async Task Add(Episode item, string seasonId)
        {
            // Only a null Id is replaced with a new GUID string; an empty or whitespace Id is
            // stored as it is. The Id is set on the caller's object, so the caller sees the new
            // key after the call.
            item.Id ??= Guid.NewGuid().ToString();
            using var connection = new SQLiteConnection(Dal.ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            // On a conflict with a unique key, INSERT OR REPLACE deletes the old row and inserts
            // this one, so all five columns are rewritten and none keeps its old value.
            using var command = new SQLiteCommand(@"INSERT OR REPLACE INTO Episodes (Id, SeriesSeason_Id, Title, Rating, StillPath)
                                                    VALUES(@param1,@param2,@param3,@param4,@param5)", connection);
            _ = command.Parameters.AddWithValue("@param1", item.Id);
            _ = command.Parameters.AddWithValue("@param2", seasonId);
            _ = command.Parameters.AddWithValue("@param3", item.Title);
            _ = command.Parameters.AddWithValue("@param4", item.Rating);
            _ = command.Parameters.AddWithValue("@param5", item.StillPath);
            _ = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
    }
}
