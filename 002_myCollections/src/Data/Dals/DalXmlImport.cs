/*
 * Looks up existing records in the SQLite database so imported items can be matched against them.
 * GetCandidateIds picks one fixed query per entity type, binds title, bar code and season, and
 * collects every matching Id. GetMetaDataCategory reads one category by id. Each call opens and
 * disposes its own connection from Dal.ConnectionString, so no state is shared between calls.
 */
using myCollections.Utils.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Threading.Tasks;


namespace myCollections.Data.Dals
{
    internal static class DalXmlImport
    {
        /// <summary>
        /// Returns all Ids whose title and bar code match; several rows can match, so callers get a
        /// list, which is empty when nothing matches.
        /// </summary>
        public static async Task<IList<string>> GetCandidateIds(EntityType entityType,
                                                                string title,
                                                                string barCode,
                                                                int? season)
        {
            string commandString;
            // Each known type has its own query text; unknown types hit default and return an
            // empty list before any connection is opened.
            switch (entityType)
            {
                case EntityType.Apps:
                    commandString = "SELECT Id FROM Apps WHERE COALESCE(Title, '') = @title AND COALESCE(BarCode, '') = @barCode;";
                    break;

                case EntityType.Books:
                    commandString = "SELECT Id FROM Books WHERE COALESCE(Title, '') = @title AND COALESCE(BarCode, '') = @barCode;";
                    break;

                case EntityType.Games:
                    commandString = "SELECT Id FROM Gamez WHERE COALESCE(Title, '') = @title AND COALESCE(BarCode, '') = @barCode;";
                    break;

                case EntityType.Movie:
                    // Movie matches on title alone, so movies with the same title but different
                    // bar codes all come back.
                    commandString = "SELECT Id FROM Movie WHERE COALESCE(Title, '') = @title;";
                    break;

                case EntityType.Music:
                    commandString = "SELECT Id FROM Music WHERE COALESCE(Title, '') = @title AND COALESCE(BarCode, '') = @barCode;";
                    break;

                case EntityType.Nds:
                    commandString = "SELECT Id FROM Nds WHERE COALESCE(Title, '') = @title AND COALESCE(BarCode, '') = @barCode;";
                    break;

                case EntityType.Series:
                    // Series returns season Ids, not series Ids. A null season matches only
                    // seasons stored as NULL, while season 2 matches only Season = 2.
                    commandString = @"SELECT Series_Season.Id
                                      FROM Series_Season
                                      INNER JOIN Series ON (Series_Season.Series_Id = Series.Id)
                                      WHERE COALESCE(Series.Title, '') = @title
                                        AND COALESCE(Series_Season.BarCode, '') = @barCode
                                        AND ((@season IS NULL AND Series_Season.Season IS NULL) OR Series_Season.Season = @season);";
                    break;

                case EntityType.XXX:
                    commandString = "SELECT Id FROM XXX WHERE COALESCE(Title, '') = @title AND COALESCE(BarCode, '') = @barCode;";
                    break;

                default:
                    return new List<string>();
            }

            var ids = new List<string>();
            using (var connection = new SQLiteConnection(Dal.ConnectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                using (var command = new SQLiteCommand(commandString, connection))
                {
                    // Null inputs become empty strings to line up with COALESCE in the queries, so
                    // a null argument matches a NULL or empty column.
                    command.Parameters.AddWithValue("@title", title ?? string.Empty);
                    command.Parameters.AddWithValue("@barCode", barCode ?? string.Empty);
                    // A null season is bound as DBNull so the query's IS NULL test can see it;
                    // queries that don't use @season simply don't reference it.
                    command.Parameters.AddWithValue("@season", season.HasValue ? (object)season.Value : DBNull.Value);

                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            // NULL Ids are skipped, so the list holds only non-null values.
                            if (!reader.IsDBNull(0))
                                ids.Add(reader.GetString(0));
                        }
                    }
                }
            }

            return ids;
        }

        public static async Task<string> GetMetaDataCategory(string id)
        {
            // A blank id returns an empty string without querying.
            if (string.IsNullOrWhiteSpace(id))
                return string.Empty;

            using (var connection = new SQLiteConnection(Dal.ConnectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                using (var command = new SQLiteCommand("SELECT Category FROM MetaData WHERE Id = @id LIMIT 1;", connection))
                {
                    command.Parameters.AddWithValue("@id", id);
                    var result = await command.ExecuteScalarAsync().ConfigureAwait(false);
                    // Both a missing row and a NULL Category come back as an empty string, so
                    // callers can't tell the two apart.
                    return result == null || result == DBNull.Value ? string.Empty : Convert.ToString(result);
                }
            }
        }
    }
}
