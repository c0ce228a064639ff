/*
 * Reads and writes artists in SQLite, along with their credits and the job-tagged links between
 * artists and the items of each entity type. GetTable maps an entity type to its link table and
 * item-id column; any type outside the five mapped ones gets nulls, and each method that needs a
 * link table then returns an empty list or does nothing. Each public method opens its own
 * connection from Dal.ConnectionString. GetArtists and GetArtist both rely on ToArtist to turn the
 * first 14 columns of a row into an Artist. Writes replace rather than merge: AddArtist deletes
 * and reinserts an artist's credits, and LinkArtists deletes and reinserts an item's links, so
 * callers pass the full set each time.
 */
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace myCollections.Data.Dals
{
    internal static class DalArtist
    {
        /// <summary>
        /// The artists credited on an item, each with its job. getArtistCredits also loads each
        /// artist's credits; onlyFirst keeps the first artist only. Types without an artist table give an empty list.
        /// </summary>
        public static async Task<List<Artist>> GetArtists(string itemId, EntityType entityType, bool getArtistCredits, bool onlyFirst)
        {
            var items = new List<Artist>();
            // A null table means the entity type has no artist links, so the empty list is
            // returned without touching the database.
            var (table, column) = GetTable(entityType);
            if (table == null)
                return items;

            using (var connection = new SQLiteConnection(Dal.ConnectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                // Columns 0 to 13 follow the layout ToArtist expects, and 14 to 15 hold the job.
                // The LEFT JOIN keeps artists linked without a job, while the INNER JOIN drops
                // links with no matching artist row. Table and column come from GetTable's fixed
                // names; the item id is bound as a parameter. With onlyFirst, LIMIT 1 keeps
                // whichever row SQLite returns first, since the query has no ORDER BY.
                using var command = new SQLiteCommand($@"SELECT Artist.Id, Artist.FulleName, Artist.FirstName, Artist.LastName, Artist.Aka, Artist.Bio,
                                                                Artist.BirthDay, Artist.Death, Artist.Breast, Artist.Ethnicity, Artist.PlaceBirth,
                                                                Artist.WebSite, Artist.YearsActive, Artist.Picture, Job.Id, Job.Name
                                                         FROM {table}
                                                         INNER JOIN Artist ON ({table}.Artist_Id = Artist.Id)
                                                         LEFT JOIN Job ON ({table}.Job_Id = Job.Id)
                                                         WHERE {table}.{column}=@param1" + (onlyFirst ? " LIMIT 1" : string.Empty), connection);
                _ = command.Parameters.AddWithValue("@param1", itemId);
                using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    var item = ToArtist(reader);
                    // A Job is attached only when the LEFT JOIN matched, so column 14 is not NULL.
                    if (!reader.IsDBNull(14)) item.Job = new Job { Id = reader.GetString(14), Name = reader.GetString(15) };
                    items.Add(item);
                }
            }

            // Credits are fetched after the first connection is disposed, one sequential query and
            // connection per artist, so n artists cost n extra round trips.
            if (getArtistCredits)
                foreach (var item in items)
                    item.ArtistCredits = await GetArtistCreditbyId(item.Id).ConfigureAwait(false);

            return items;
        }

        public static async Task<List<ArtistCredits>> GetArtistCreditbyId(string artistId)
        {
            var items = new List<ArtistCredits>();
            using var connection = new SQLiteConnection(Dal.ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            // Sorting newest first puts credits with a NULL ReleaseDate last, because SQLite
            // treats NULL as smaller than any value.
            using var command = new SQLiteCommand(@"SELECT Id, Title, BuyLink, Notes, ReleaseDate
                                                    FROM Artist_Credits
                                                    WHERE Artist_Id=@param1
                                                    ORDER BY ReleaseDate DESC", connection);
            _ = command.Parameters.AddWithValue("@param1", artistId);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // Id is read unconditionally; the other fields keep their defaults when their
                // column is NULL.
                var item = new ArtistCredits { Id = reader.GetString(0) };
                if (!reader.IsDBNull(1)) item.Title = reader.GetString(1);
                if (!reader.IsDBNull(2)) item.BuyLink = reader.GetString(2);
                if (!reader.IsDBNull(3)) item.Notes = reader.GetString(3);
                if (!reader.IsDBNull(4)) item.ReleaseDate = reader.GetDateTime(4);
                items.Add(item);
            }

            return items;
        }

        /// <summary>
        /// Matches on the exact stored name and returns one row even if several artists share it.
        /// Unlike GetArtistById, it does not load credits.
        /// </summary>
        public static Task<Artist> GetArtistByName(string fullName) => GetArtist("FulleName", fullName);

        public static async Task<Artist> GetArtistById(string id)
        {
            // GetArtist returns null when no row matches, and credits are loaded only for an
            // artist that was found.
            var item = await GetArtist("Id", id).ConfigureAwait(false);
            if (item != null)
                item.ArtistCredits = await GetArtistCreditbyId(item.Id).ConfigureAwait(false);
            return item;
        }

        public static async Task<List<string>> GetFullNames()
        {
            var items = new List<string>();
            using var connection = new SQLiteConnection(Dal.ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            // NULL names are filtered out in SQL so GetString never meets one. Duplicate names are
            // kept, in sorted order.
            using var command = new SQLiteCommand("SELECT FulleName FROM Artist WHERE FulleName IS NOT NULL ORDER BY FulleName", connection);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
                items.Add(reader.GetString(0));
            return items;
        }

        /// <summary>The titles of the items of a type that credit the artist.</summary>
        public static async Task<List<string>> GetOwned(string artistId, EntityType entityType)
        {
            var items = new List<string>();
            var (table, column) = GetTable(entityType);
            // Series items are joined against the Series table; every other type takes its item
            // table from Dal.GetItemTable.
            var itemTable = entityType == EntityType.Series ? "Series" : Dal.GetItemTable(entityType);
            if (table == null)
                return items;

            using var connection = new SQLiteConnection(Dal.ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            // DISTINCT collapses repeated links. For example, an artist credited as both director
            // and writer on one movie yields that title once.
            using var command = new SQLiteCommand($@"SELECT DISTINCT {itemTable}.Title FROM {table}
                                                     INNER JOIN {itemTable} ON ({table}.{column} = {itemTable}.Id)
                                                     WHERE {table}.Artist_Id=@param1 ORDER BY {itemTable}.Title", connection);
            _ = command.Parameters.AddWithValue("@param1", artistId);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
                items.Add(reader.GetString(0));
            return items;
        }

        /// <summary>Inserts the artist (no Id yet) or updates it, and writes its credits, when it holds them, in place of the stored ones.</summary>
        public static async Task AddArtist(Artist item)
        {
            // A null, empty or whitespace Id marks a new artist. The new GUID is written onto the
            // passed object, so the caller sees the stored Id afterwards.
            var isNew = string.IsNullOrWhiteSpace(item.Id);
            if (isNew)
                item.Id = Guid.NewGuid().ToString();
            using var connection = new SQLiteConnection(Dal.ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using (var command = new SQLiteCommand(isNew
                       ? @"INSERT INTO Artist (Id, FulleName, FirstName, LastName, Aka, Bio, BirthDay, Death, Breast, Ethnicity, PlaceBirth, WebSite, YearsActive, Picture)
                           VALUES(@param1,@param2,@param3,@param4,@param5,@param6,@param7,@param8,@param9,@param10,@param11,@param12,@param13,@param14)"
                       : @"UPDATE Artist SET FulleName=@param2, FirstName=@param3, LastName=@param4, Aka=@param5, Bio=@param6, BirthDay=@param7, Death=@param8,
                               Breast=@param9, Ethnicity=@param10, PlaceBirth=@param11, WebSite=@param12, YearsActive=@param13, Picture=@param14
                           WHERE Id=@param1", connection))
            {
                // Position i binds to @param(i+1): values[0] is item.Id, which becomes @param1,
                // the inserted Id or the UPDATE's WHERE key. This lets one array serve both
                // statements. Null fields are sent as DBNull.Value.
                object[] values = [item.Id, item.FulleName, item.FirstName, item.LastName, item.Aka, item.Bio, item.BirthDay, item.Death, item.Breast,
                                   item.Ethnicity, item.PlaceBirth, item.WebSite, item.YearsActive, item.Picture];
                for (var i = 0; i < values.Length; i++)
                    _ = command.Parameters.AddWithValue("@param" + (i + 1), values[i] ?? DBNull.Value);
                _ = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            // A null ArtistCredits leaves the stored credits untouched, whereas an empty list
            // deletes them all.
            if (item.ArtistCredits == null)
                return;
            // All stored credits for this artist are removed before the loop reinserts the ones in
            // memory.
            await Dal.DeleteById("Artist_Credits", "Artist_Id", item.Id).ConfigureAwait(false);
            foreach (var credit in item.ArtistCredits)
            {
                // Every credit gets a fresh GUID, even one that already had an Id, because its old
                // row was just deleted.
                credit.Id = Guid.NewGuid().ToString();
                using var command = new SQLiteCommand(@"INSERT INTO Artist_Credits (Id, Artist_Id, Title, BuyLink, Notes, ReleaseDate)
                                                        VALUES(@param1,@param2,@param3,@param4,@param5,@param6)", connection);
                object[] values = [credit.Id, item.Id, credit.Title, credit.BuyLink, credit.Notes, credit.ReleaseDate];
                for (var i = 0; i < values.Length; i++)
                    _ = command.Parameters.AddWithValue("@param" + (i + 1), values[i] ?? DBNull.Value);
                _ = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Credits the stored artists on an item in place of the stored credits, each with its job
        /// (stored by name when new). Types without an artist table are left alone.
        /// </summary>
        public static async Task LinkArtists(EntityType entityType, string itemId, IEnumerable<Artist> artists)
        {
            var (table, column) = GetTable(entityType);
            if (table == null)
                return;

            // The item's existing links are deleted first, so an empty artists sequence leaves the
            // item with no artists.
            await Dal.DeleteById(table, column, itemId).ConfigureAwait(false);
            using var connection = new SQLiteConnection(Dal.ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            foreach (var artist in artists)
            {
                // A job that has a name but no Id is resolved by name: an existing Job row is
                // reused, otherwise a new one is inserted. The resolved Id is written back onto
                // artist.Job.
                if (artist.Job != null && string.IsNullOrWhiteSpace(artist.Job.Id))
                {
                    using var find = new SQLiteCommand("SELECT Id FROM Job WHERE Name=@param1", connection);
                    _ = find.Parameters.AddWithValue("@param1", artist.Job.Name);
                    // ExecuteScalarAsync yields null when no Job row has that name, and the
                    // as-cast keeps that null, which sends control to the insert below.
                    artist.Job.Id = await find.ExecuteScalarAsync().ConfigureAwait(false) as string;
                    if (artist.Job.Id == null)
                    {
                        artist.Job.Id = Guid.NewGuid().ToString();
                        using var insert = new SQLiteCommand("INSERT INTO Job (Id, Name) VALUES(@param1,@param2)", connection);
                        _ = insert.Parameters.AddWithValue("@param1", artist.Job.Id);
                        _ = insert.Parameters.AddWithValue("@param2", artist.Job.Name);
                        _ = await insert.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }
                }

                // artist.Id is used as given, so each artist must already be stored. An artist
                // without a job is linked with a NULL Job_Id.
                using var command = new SQLiteCommand($"INSERT INTO {table} ({column}, Artist_Id, Job_Id) VALUES(@param1,@param2,@param3)", connection);
                _ = command.Parameters.AddWithValue("@param1", itemId);
                _ = command.Parameters.AddWithValue("@param2", artist.Id);
                _ = command.Parameters.AddWithValue("@param3", (object)artist.Job?.Id ?? DBNull.Value);
                _ = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The column name is placed into the SQL text; the callers in this class pass only "Id" or
        /// "FulleName". Null is returned when no row matches.
        /// </summary>
        private static async Task<Artist> GetArtist(string column, string value)
        {
            using var connection = new SQLiteConnection(Dal.ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand($@"SELECT Id, FulleName, FirstName, LastName, Aka, Bio, BirthDay, Death, Breast, Ethnicity, PlaceBirth,
                                                            WebSite, YearsActive, Picture
                                                     FROM Artist WHERE {column}=@param1 LIMIT 1", connection);
            _ = command.Parameters.AddWithValue("@param1", value);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            return await reader.ReadAsync().ConfigureAwait(false) ? ToArtist(reader) : null;
        }

        /// <summary>
        /// Reads columns 0 to 13 in the order shared by the GetArtists and GetArtist queries. Id is
        /// required, each NULL column leaves its field at its default, and Picture is taken as the
        /// raw byte array.
        /// </summary>
        private static Artist ToArtist(DbDataReader reader)
        {
            var item = new Artist { Id = reader.GetString(0) };
            if (!reader.IsDBNull(1)) item.FulleName = reader.GetString(1);
            if (!reader.IsDBNull(2)) item.FirstName = reader.GetString(2);
            if (!reader.IsDBNull(3)) item.LastName = reader.GetString(3);
            if (!reader.IsDBNull(4)) item.Aka = reader.GetString(4);
            if (!reader.IsDBNull(5)) item.Bio = reader.GetString(5);
            if (!reader.IsDBNull(6)) item.BirthDay = reader.GetDateTime(6);
            if (!reader.IsDBNull(7)) item.Death = reader.GetDateTime(7);
            if (!reader.IsDBNull(8)) item.Breast = reader.GetString(8);
            if (!reader.IsDBNull(9)) item.Ethnicity = reader.GetString(9);
            if (!reader.IsDBNull(10)) item.PlaceBirth = reader.GetString(10);
            if (!reader.IsDBNull(11)) item.WebSite = reader.GetString(11);
            if (!reader.IsDBNull(12)) item.YearsActive = reader.GetString(12);
            if (!reader.IsDBNull(13)) item.Picture = (byte[])reader.GetValue(13);
            return item;
        }

        /// <summary>
        /// Five entity types have a link table named after the type, each keyed by the item id
        /// column. Any other type, such as Apps, gets (null, null), which callers treat as having
        /// no artists.
        /// </summary>
        private static (string Table, string Column) GetTable(EntityType entityType)
        {
            switch (entityType)
            {
                case EntityType.Books: return ("Book_Artist_Job", "Book_Id");
                case EntityType.Movie: return ("Movie_Artist_Job", "Movie_Id");
                case EntityType.Music: return ("Music_Artist_Job", "Music_Id");
                case EntityType.Series: return ("Series_Artist_Job", "Series_Id");
                case EntityType.XXX: return ("XXX_Artist_Job", "XXX_Id");
                default: return (null, null);
            }
        }
    }
}
