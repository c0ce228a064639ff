/*
 * Stores and loads games in the SQLite Gamez table. AddAsync lets only one write run at a time
 * through a one-slot semaphore. It chooses between INSERT and UPDATE from a blank Id or an
 * existence check, then binds the game's fields in the table's column order. Get reads one game,
 * joined with its Media row, through the ConstGamez column list, which ToObject maps by index.
 * With getChild set, further queries fill in links, resources, genres, metadata and the full
 * publisher, language and platform. Platform rows are looked up by name or Id and added under new
 * Ids.
 */
using myCollections.Data.SqlLite;
using myCollections.Utils;
using myCollections.Utils.Enums;
using System;
using System.Data.Common;
using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;

namespace myCollections.Data.Dals
{
    internal static class DalGames
    {
        /// <summary>
        /// Lets only one AddAsync run at a time in this process, so the existence check and the
        /// following INSERT or UPDATE of two concurrent calls cannot interleave. Without it, two
        /// saves of the same unstored Id could both choose INSERT.
        /// </summary>
        private static readonly SemaphoreSlim AddGameSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Column list read by ToObject by index: 0 Id, 1 Title, 2 BarCode, 3 Editor_Id, 4 Media_Id,
        /// 5 Language_Id, 6 Platform_Id, 7 Description, 8 Comments, 9 FileName, 10 FilePath,
        /// 11 AddedDate, 12 ReleaseDate, 13 Rating, 14 PublicRating, 15 Price, 16 Rated, 17 Runtime,
        /// 18 NumID, 19 IsDeleted, 20 IsWhish, 21 IsComplete, 22 Watched, 23 ToBeDeleted, 24 ToWatch,
        /// 25 smallCover, 26 Media.Name.
        /// </summary>
        private const string ConstGamez = @" Gamez.Id, Gamez.Title, Gamez.BarCode, Gamez.Editor_Id, Gamez.Media_Id, Gamez.Language_Id, Gamez.Platform_Id,
                                             Gamez.Description, Gamez.Comments, Gamez.FileName, Gamez.FilePath, Gamez.AddedDate, Gamez.ReleaseDate,
                                             Gamez.Rating, Gamez.PublicRating, Gamez.Price, Gamez.Rated, Gamez.Runtime, Gamez.NumID, Gamez.IsDeleted,
                                             Gamez.IsWhish, Gamez.IsComplete, Gamez.Watched, Gamez.ToBeDeleted, Gamez.ToWatch, Gamez.smallCover, Media.Name ";

        /// <summary>
        /// Inserts the game (a blank or unknown Id) or updates it, and returns its Id. Genres,
        /// links, resources and tags are saved by their own services.
        /// </summary>
        public static async Task<string> AddAsync(Gamez entity)
        {
            await AddGameSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                using var connection = new SQLiteConnection(Dal.ConnectionString);
                await connection.OpenAsync().ConfigureAwait(false);

                // A blank Id gets a new GUID and is inserted. A non-blank Id is inserted only if
                // no row has it yet, so a game that carries an Id but has no row is created under
                // that Id instead of going to an UPDATE that matches nothing.
                var isNew = string.IsNullOrWhiteSpace(entity.Id);
                if (isNew)
                    entity.Id = Guid.NewGuid().ToString();
                else
                {
                    using var existsCommand = new SQLiteCommand("SELECT 1 FROM Gamez WHERE Id=@param1 LIMIT 1", connection);
                    _ = existsCommand.Parameters.AddWithValue("@param1", entity.Id);
                    var result = await existsCommand.ExecuteScalarAsync().ConfigureAwait(false);
                    // ExecuteScalar gives null when the query returns no row, so either null or
                    // DBNull means the Id is not stored.
                    isNew = result == null || result == DBNull.Value;
                }

                // Both statements bind the same 26 parameters. @param1 is the Id in the INSERT and
                // the WHERE key in the UPDATE, so adding a column means adding it to both texts
                // and to the bindings below.
                var commandString = isNew
                    ? @"INSERT INTO Gamez(Id, Title, BarCode, Editor_Id, Media_Id, Language_Id, Platform_Id, Description, Comments, FileName,
                                          FilePath, AddedDate, ReleaseDate, Rating, PublicRating, Price, Rated, Runtime, NumID, IsDeleted,
                                          IsWhish, IsComplete, Watched, ToBeDeleted, ToWatch, smallCover)
                        VALUES(@param1,@param2,@param3,@param4,@param5,@param6,@param7,@param8,@param9,@param10,@param11,@param12,@param13,
                               @param14,@param15,@param16,@param17,@param18,@param19,@param20,@param21,@param22,@param23,@param24,@param25,@param26)"
                    : @"UPDATE Gamez
                        SET Title=@param2, BarCode=@param3, Editor_Id=@param4, Media_Id=@param5, Language_Id=@param6, Platform_Id=@param7,
                            Description=@param8, Comments=@param9, FileName=@param10, FilePath=@param11, AddedDate=@param12,
                            ReleaseDate=@param13, Rating=@param14, PublicRating=@param15, Price=@param16, Rated=@param17, Runtime=@param18,
                            NumID=@param19, IsDeleted=@param20, IsWhish=@param21, IsComplete=@param22, Watched=@param23,
                            ToBeDeleted=@param24, ToWatch=@param25, smallCover=@param26
                        WHERE Id=@param1";

                using var command = new SQLiteCommand(commandString, connection);
                _ = command.Parameters.AddWithValue("@param1", entity.Id);
                _ = command.Parameters.AddWithValue("@param2", entity.Title);
                _ = command.Parameters.AddWithValue("@param3", entity.BarCode);
                // Optional references are bound as DBNull when they are missing. Media has no such
                // fallback, so entity.Media must be set; otherwise the access throws inside the
                // try and is logged and rethrown.
                _ = command.Parameters.AddWithValue("@param4", (object)entity.Publisher?.Id ?? DBNull.Value);
                _ = command.Parameters.AddWithValue("@param5", entity.Media.Id);
                _ = command.Parameters.AddWithValue("@param6", (object)entity.Language?.Id ?? DBNull.Value);
                _ = command.Parameters.AddWithValue("@param7", (object)entity.Platform?.Id ?? DBNull.Value);
                _ = command.Parameters.AddWithValue("@param8", entity.Description);
                _ = command.Parameters.AddWithValue("@param9", entity.Comments);
                _ = command.Parameters.AddWithValue("@param10", entity.FileName);
                _ = command.Parameters.AddWithValue("@param11", entity.FilePath);
                // An unset AddedDate is stored as the current local time, on updates too, while
                // the entity's own AddedDate stays null.
                _ = command.Parameters.AddWithValue("@param12", entity.AddedDate ?? DateTime.Now);
                _ = command.Parameters.AddWithValue("@param13", entity.ReleaseDate);
                _ = command.Parameters.AddWithValue("@param14", entity.MyRating);
                _ = command.Parameters.AddWithValue("@param15", entity.PublicRating);
                _ = command.Parameters.AddWithValue("@param16", entity.Price);
                _ = command.Parameters.AddWithValue("@param17", entity.Rated);
                _ = command.Parameters.AddWithValue("@param18", entity.Runtime);
                _ = command.Parameters.AddWithValue("@param19", entity.NumId);
                _ = command.Parameters.AddWithValue("@param20", entity.IsDeleted);
                _ = command.Parameters.AddWithValue("@param21", entity.IsWhish);
                _ = command.Parameters.AddWithValue("@param22", entity.IsComplete);
                _ = command.Parameters.AddWithValue("@param23", entity.Watched);
                _ = command.Parameters.AddWithValue("@param24", entity.ToBeDeleted);
                _ = command.Parameters.AddWithValue("@param25", entity.ToWatch);
                // The Cover bytes go to the smallCover column, which ToObject reads back at index
                // 25.
                _ = command.Parameters.AddWithValue("@param26", entity.Cover);
                _ = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                return entity.Id;
            }
            catch (Exception ex)
            {
                // The failure is logged with the game's title and then rethrown, so the caller
                // still sees the exception. The finally block releases the semaphore in either
                // case.
                Util.LogException(ex, entity.Title, true);
                throw;
            }
            finally
            {
                _ = AddGameSemaphore.Release();
            }
        }

        public static async Task<Gamez> Get(string id, bool getChild)
        {
            Gamez item = null;
            using (var connection = new SQLiteConnection(Dal.ConnectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                // Because of the INNER JOIN on Media, a game whose Media_Id matches no Media row
                // is not found, and Get returns null.
                using var command = new SQLiteCommand("SELECT " + ConstGamez + @"
                                                       FROM Gamez
                                                       INNER JOIN Media ON (Gamez.Media_Id = Media.Id)
                                                       WHERE Gamez.Id=@param1;", connection);
                _ = command.Parameters.AddWithValue("@param1", id);
                // SingleRow lets the provider stop after the first row, since a lookup by Id
                // expects at most one.
                using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false);
                if (await reader.ReadAsync().ConfigureAwait(false))
                    item = ToObject(reader);
            }

            // The child loads start only after the using block has disposed this connection.
            if (item != null && getChild)
                await GetChild(item).ConfigureAwait(false);
            return item;
        }

        /// <summary>
        /// ToObject leaves Publisher, Language and Platform as objects holding only an Id. This
        /// method replaces each one with the result of its lookup; GetPlatformById gives null when
        /// the Id no longer exists. The loads run one after another, each awaited before the next
        /// starts.
        /// </summary>
        private static async Task GetChild(Gamez item)
        {
            item.Links = await Dal.GetLinks("Gamez_Links", "Gamez_Id", item.Id).ConfigureAwait(false);
            item.Ressources = await Dal.GetRessources("Gamez_Ressources", "Gamez_Id", item.Id).ConfigureAwait(false);
            if (item.Publisher != null)
                item.Publisher = await Dal.GetPublisher(item.Publisher.Id, "App_Editor", "Id").ConfigureAwait(false);
            item.Genres = await Dal.GetGenres("GamezType", "Gamez_GamezType", "Gamez_Id", item.Id, "GamezType_Id").ConfigureAwait(false);
            if (item.Language != null)
                item.Language = await Dal.GetLanguageById(item.Language.Id).ConfigureAwait(false);
            if (item.Platform != null)
                item.Platform = await GetPlatformById(item.Platform.Id).ConfigureAwait(false);
            item.MetaDatas = await Dal.GetInstance.GetMetaDatas(item.Id).ConfigureAwait(false);
        }

        public static async Task<Platform> GetPlatformByName(string name)
        {
            using var connection = new SQLiteConnection(Dal.ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            // COLLATE NOCASE makes the match ignore ASCII letter case, so "PC" and "pc" find the
            // same row. LIMIT 1 picks one row if several names differ only by case.
            using var command = new SQLiteCommand("SELECT Id, Name FROM Platform WHERE Name=@param1 COLLATE NOCASE LIMIT 1", connection);
            _ = command.Parameters.AddWithValue("@param1", name);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            // Returns null when no platform has that name.
            return await reader.ReadAsync().ConfigureAwait(false) ? new Platform { Id = reader.GetString(0), Name = reader.GetString(1) } : null;
        }

        /// <summary>Stores a new platform under a new Id.</summary>
        public static async Task AddPlatform(Platform item)
        {
            // Any Id already on the item is overwritten, so every call inserts a new row, even for
            // a platform that already exists. The new Id is left on the item for the caller.
            item.Id = Guid.NewGuid().ToString();
            using var connection = new SQLiteConnection(Dal.ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand("INSERT INTO Platform (Id, Name) VALUES(@param1,@param2)", connection);
            _ = command.Parameters.AddWithValue("@param1", item.Id);
            _ = command.Parameters.AddWithValue("@param2", item.Name);
            _ = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        private static async Task<Platform> GetPlatformById(string id)
        {
            using var connection = new SQLiteConnection(Dal.ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand("SELECT Id, Name FROM Platform WHERE Id=@param1", connection);
            _ = command.Parameters.AddWithValue("@param1", id);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            return await reader.ReadAsync().ConfigureAwait(false) ? new Platform { Id = reader.GetString(0), Name = reader.GetString(1) } : null;
        }

        /// <summary>
        /// The indexes follow ConstGamez. Id, Title, Media_Id and Media.Name are read without
        /// checks and must be non-NULL. Every other column is set only when it is not NULL, so the
        /// entity's defaults stay in place for NULLs. Publisher, Language and Platform get only
        /// their Id here and are completed by GetChild.
        /// </summary>
        private static Gamez ToObject(DbDataReader reader)
        {
            var item = new Gamez
            {
                Id = reader.GetString(0),
                Title = reader.GetString(1),
                Media = new Media { Id = reader.GetString(4), Name = reader.GetString(26) }
            };
            if (!reader.IsDBNull(2)) item.BarCode = reader.GetString(2);
            if (!reader.IsDBNull(3)) item.Publisher = new Publisher { Id = reader.GetString(3) };
            if (!reader.IsDBNull(5)) item.Language = new Language { Id = reader.GetString(5) };
            if (!reader.IsDBNull(6)) item.Platform = new Platform { Id = reader.GetString(6) };
            if (!reader.IsDBNull(7)) item.Description = reader.GetString(7);
            if (!reader.IsDBNull(8)) item.Comments = reader.GetString(8);
            if (!reader.IsDBNull(9)) item.FileName = reader.GetString(9);
            if (!reader.IsDBNull(10)) item.FilePath = reader.GetString(10);
            if (!reader.IsDBNull(11)) item.AddedDate = reader.GetDateTime(11);
            if (!reader.IsDBNull(12)) item.ReleaseDate = reader.GetDateTime(12);
            if (!reader.IsDBNull(13)) item.MyRating = reader.GetInt32(13);
            if (!reader.IsDBNull(14)) item.PublicRating = reader.GetDouble(14);
            if (!reader.IsDBNull(15)) item.Price = reader.GetInt32(15);
            if (!reader.IsDBNull(16)) item.Rated = reader.GetInt32(16);
            if (!reader.IsDBNull(17)) item.Runtime = reader.GetInt32(17);
            if (!reader.IsDBNull(18)) item.NumId = reader.GetInt32(18);
            if (!reader.IsDBNull(19)) item.IsDeleted = reader.GetBoolean(19);
            if (!reader.IsDBNull(20)) item.IsWhish = reader.GetBoolean(20);
            if (!reader.IsDBNull(21)) item.IsComplete = reader.GetBoolean(21);
            if (!reader.IsDBNull(22)) item.Watched = reader.GetBoolean(22);
            if (!reader.IsDBNull(23)) item.ToBeDeleted = reader.GetBoolean(23);
            if (!reader.IsDBNull(24)) item.ToWatch = reader.GetBoolean(24);
            // smallCover is read as a raw value and cast, so the column must hold a BLOB.
            if (!reader.IsDBNull(25)) item.Cover = (byte[])reader.GetValue(25);
            return item;
        }
    }
}
