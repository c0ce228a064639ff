/*
 * Reads and writes series seasons in SQLite, where each Series_Season row points at a shared
 * Series row through Series_Id. Get loads one season with a single joined query over Series, Media
 * and an optional studio, and maps the row by ordinal in ToObject. When asked, it then fills
 * links, artists and genres from the series id, and ressources and metadata from the season id.
 * AddAsync finds or creates the series id by title, upserts the Series row first and the
 * Series_Season row second, and returns the season id.
 */
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System;
using System.Data.Common;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace myCollections.Data.Dals
{
    internal static class DalSeries
    {
        /// <summary>One season (a Series_Season row) with the series it belongs to.</summary>
        public static async Task<SeriesSeason> Get(string id, bool getChild)
        {
            // Stays null when no row matches; Get then returns null and skips loading children.
            SeriesSeason item = null;
            // The block ends before the children are loaded, so the reader and this connection are
            // disposed before the Dal child queries run.
            using (var connection = new SQLiteConnection(Dal.ConnectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                // ToObject reads this column list by ordinal, so the order is a contract:
                // Media.Name is 30, Series.Studio_Id is 31 and Movie_Studio.Name is 32. Adding or
                // moving a column means shifting the indexes there. The INNER JOINs drop a season
                // whose series or media row is missing, while the LEFT JOIN keeps a season whose
                // series has no studio.
                using var command = new SQLiteCommand(@"SELECT Series_Season.Id, Series.Title, Series_Season.BarCode, Series_Season.Series_Id, Series_Season.Media_Id,
                                                               Series_Season.Season, Series.Country, Series.OfficialWebSite, Series.IsInProduction, Series.Runtime,
                                                               Series.Rated, Series_Season.Description, Series_Season.Comments, Series_Season.FileName,
                                                               Series_Season.FilePath, Series_Season.AddedDate, Series_Season.ReleaseDate, Series_Season.Rating,
                                                               Series_Season.PublicRating, Series_Season.NumID, Series_Season.AvailableEpisodes,
                                                               Series_Season.MissingEpisodes, Series_Season.TotalEpisodes, Series_Season.IsDeleted,
                                                               Series_Season.IsWhish, Series_Season.IsComplete, Series_Season.Watched, Series_Season.ToBeDeleted,
                                                               Series_Season.ToWatch, Series_Season.smallCover, Media.Name, Series.Studio_Id, Movie_Studio.Name
                                                        FROM Series_Season
                                                        INNER JOIN Series ON (Series_Season.Series_Id = Series.Id)
                                                        INNER JOIN Media ON (Series_Season.Media_Id = Media.Id)
                                                        LEFT JOIN Movie_Studio ON (Series.Studio_Id = Movie_Studio.Id)
                                                        WHERE Series_Season.Id=@param1;", connection);
                _ = command.Parameters.AddWithValue("@param1", id);
                // SingleRow asks the provider for one row only, and only the first row is read
                // below.
                using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false);
                if (await reader.ReadAsync().ConfigureAwait(false))
                    item = ToObject(reader);
            }

            // Children load only for a found item with getChild set; otherwise the lists keep the
            // empty defaults from MyCollectionsData.
            if (item != null && getChild)
            {
                // Links, artists and genres are keyed by SerieId, so every season of one series
                // gets the same ones; ressources and metadata below are keyed by the season's own
                // Id.
                item.Links = await Dal.GetLinks("Series_Links", "Series_Id", item.SerieId).ConfigureAwait(false);
                item.Ressources = await Dal.GetRessources("SeriesSeason_Ressources", "SeriesSeason_Id", item.Id).ConfigureAwait(false);
                item.Artists = await DalArtist.GetArtists(item.SerieId, EntityType.Series, false, false).ConfigureAwait(false);
                item.Genres = await Dal.GetGenres("Movie_Genre", "Series_MovieGenre", "Series_Id", item.SerieId, "Genre_Id").ConfigureAwait(false);
                item.MetaDatas = await Dal.GetInstance.GetMetaDatas(item.Id).ConfigureAwait(false);
            }

            return item;
        }

        /// <summary>
        /// Stores the season and its series (with its studio): a season without SerieId joins the
        /// series of the same title, or a new one. Both rows are inserted or updated.
        /// </summary>
        public static async Task<string> AddAsync(SeriesSeason entity)
        {
            // One connection serves the title lookup and both upserts. No transaction wraps them,
            // so the series upsert stays written even if the season upsert throws.
            using var connection = new SQLiteConnection(Dal.ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            // A season without a series id is attached to the first Series row with the same
            // Title, or given a new Guid that the series upsert below inserts. For example, a
            // second season titled like an existing series reuses that series' Id.
            if (string.IsNullOrWhiteSpace(entity.SerieId))
            {
                using var find = new SQLiteCommand("SELECT Id FROM Series WHERE Title=@param1 LIMIT 1", connection);
                _ = find.Parameters.AddWithValue("@param1", entity.Title);
                // ExecuteScalar gives null when no row matches, and the as string cast also yields
                // null for a non-text value, so both cases fall through to a new Guid.
                entity.SerieId = await find.ExecuteScalarAsync().ConfigureAwait(false) as string ?? Guid.NewGuid().ToString();
            }

            // The new id is written onto the entity, so the caller's object and the returned id
            // agree.
            if (string.IsNullOrWhiteSpace(entity.Id))
                entity.Id = Guid.NewGuid().ToString();

            // ON CONFLICT(Id) DO UPDATE makes this an upsert. Saving any season therefore rewrites
            // the series-wide fields (title, description, country, site, runtime, rated, studio)
            // that all its seasons share.
            using var series = new SQLiteCommand(@"INSERT INTO Series (Id, Title, Description, Country, OfficialWebSite, IsInProduction, Runtime, Rated, Studio_Id)
                                                   VALUES(@param1,@param2,@param3,@param4,@param5,@param6,@param7,@param8,@param9)
                                                   ON CONFLICT(Id) DO UPDATE SET Title=@param2, Description=@param3, Country=@param4, OfficialWebSite=@param5,
                                                       IsInProduction=@param6, Runtime=@param7, Rated=@param8, Studio_Id=@param9", connection);
            _ = series.Parameters.AddWithValue("@param1", entity.SerieId);
            _ = series.Parameters.AddWithValue("@param2", entity.Title);
            _ = series.Parameters.AddWithValue("@param3", entity.Description);
            _ = series.Parameters.AddWithValue("@param4", entity.Country);
            _ = series.Parameters.AddWithValue("@param5", entity.OfficialWebSite);
            _ = series.Parameters.AddWithValue("@param6", entity.IsInProduction);
            _ = series.Parameters.AddWithValue("@param7", entity.Runtime);
            _ = series.Parameters.AddWithValue("@param8", entity.Rated);
            // A missing Publisher or Publisher.Id stores NULL in Studio_Id; Get's LEFT JOIN reads
            // that back as no studio.
            _ = series.Parameters.AddWithValue("@param9", (object)entity.Publisher?.Id ?? DBNull.Value);
            _ = await series.ExecuteNonQueryAsync().ConfigureAwait(false);

            // An upsert keyed on the season Id: a new Id inserts a row, and an existing one has
            // every other column replaced by the values below.
            using var season = new SQLiteCommand(@"INSERT INTO Series_Season (Id, Series_Id, Season, BarCode, Media_Id, Description, Comments, FileName, FilePath,
                                                       AddedDate, ReleaseDate, Rating, PublicRating, NumID, AvailableEpisodes, MissingEpisodes, TotalEpisodes,
                                                       IsDeleted, IsWhish, IsComplete, Watched, ToBeDeleted, ToWatch, smallCover)
                                                   VALUES(@param1,@param2,@param3,@param4,@param5,@param6,@param7,@param8,@param9,@param10,@param11,@param12,
                                                       @param13,@param14,@param15,@param16,@param17,@param18,@param19,@param20,@param21,@param22,@param23,@param24)
                                                   ON CONFLICT(Id) DO UPDATE SET Series_Id=@param2, Season=@param3, BarCode=@param4, Media_Id=@param5,
                                                       Description=@param6, Comments=@param7, FileName=@param8, FilePath=@param9, AddedDate=@param10,
                                                       ReleaseDate=@param11, Rating=@param12, PublicRating=@param13, NumID=@param14, AvailableEpisodes=@param15,
                                                       MissingEpisodes=@param16, TotalEpisodes=@param17, IsDeleted=@param18, IsWhish=@param19,
                                                       IsComplete=@param20, Watched=@param21, ToBeDeleted=@param22, ToWatch=@param23, smallCover=@param24", connection);
            // The array order must follow @param1 to @param24 in the statement, since the loop
            // names parameters by position. Media must be set, because its Id is read without a
            // null check. A season saved without AddedDate is stamped with the current local time,
            // on an update too.
            object[] values =
            [
                entity.Id, entity.SerieId, entity.Season, entity.BarCode, entity.Media.Id, entity.Description, entity.Comments, entity.FileName,
                entity.FilePath, entity.AddedDate ?? DateTime.Now, entity.ReleaseDate, entity.MyRating, entity.PublicRating, entity.NumId,
                entity.AvailableEpisodes, entity.MissingEpisodes, entity.TotalEpisodes, entity.IsDeleted, entity.IsWhish, entity.IsComplete,
                entity.Watched, entity.ToBeDeleted, entity.ToWatch, entity.Cover
            ];
            // Each name is "@param" plus (i + 1): index 0 becomes @param1 (season Id) and index 23
            // becomes @param24 (Cover). Null values are sent as DBNull, so their columns become
            // NULL.
            for (var i = 0; i < values.Length; i++)
                _ = season.Parameters.AddWithValue("@param" + (i + 1), values[i] ?? DBNull.Value);
            _ = await season.ExecuteNonQueryAsync().ConfigureAwait(false);
            // Returns the season id, not the series id.
            return entity.Id;
        }

        private static SeriesSeason ToObject(DbDataReader reader)
        {
            // These five ordinals are read without a null check, so a NULL in any of them throws.
            // Every other column below is guarded and keeps its default when NULL.
            var item = new SeriesSeason
            {
                Id = reader.GetString(0),
                Title = reader.GetString(1),
                SerieId = reader.GetString(3),
                Media = new Media { Id = reader.GetString(4), Name = reader.GetString(30) }
            };
            if (!reader.IsDBNull(2)) item.BarCode = reader.GetString(2);
            if (!reader.IsDBNull(5)) item.Season = reader.GetInt32(5);
            if (!reader.IsDBNull(6)) item.Country = reader.GetString(6);
            if (!reader.IsDBNull(7)) item.OfficialWebSite = reader.GetString(7);
            if (!reader.IsDBNull(8)) item.IsInProduction = reader.GetBoolean(8);
            if (!reader.IsDBNull(9)) item.Runtime = reader.GetInt32(9);
            // Rated comes from the Series row (ordinal 10), not from the season.
            if (!reader.IsDBNull(10)) item.Rated = reader.GetInt32(10);
            if (!reader.IsDBNull(11)) item.Description = reader.GetString(11);
            if (!reader.IsDBNull(12)) item.Comments = reader.GetString(12);
            if (!reader.IsDBNull(13)) item.FileName = reader.GetString(13);
            if (!reader.IsDBNull(14)) item.FilePath = reader.GetString(14);
            if (!reader.IsDBNull(15)) item.AddedDate = reader.GetDateTime(15);
            if (!reader.IsDBNull(16)) item.ReleaseDate = reader.GetDateTime(16);
            if (!reader.IsDBNull(17)) item.MyRating = reader.GetInt32(17);
            if (!reader.IsDBNull(18)) item.PublicRating = reader.GetDouble(18);
            if (!reader.IsDBNull(19)) item.NumId = reader.GetInt32(19);
            if (!reader.IsDBNull(20)) item.AvailableEpisodes = reader.GetInt32(20);
            if (!reader.IsDBNull(21)) item.MissingEpisodes = reader.GetInt32(21);
            if (!reader.IsDBNull(22)) item.TotalEpisodes = reader.GetInt32(22);
            if (!reader.IsDBNull(23)) item.IsDeleted = reader.GetBoolean(23);
            if (!reader.IsDBNull(24)) item.IsWhish = reader.GetBoolean(24);
            if (!reader.IsDBNull(25)) item.IsComplete = reader.GetBoolean(25);
            if (!reader.IsDBNull(26)) item.Watched = reader.GetBoolean(26);
            if (!reader.IsDBNull(27)) item.ToBeDeleted = reader.GetBoolean(27);
            if (!reader.IsDBNull(28)) item.ToWatch = reader.GetBoolean(28);
            // The cover is read as a raw object and cast, so the column must hold a blob.
            if (!reader.IsDBNull(29)) item.Cover = (byte[])reader.GetValue(29);
            // A publisher is built only when Series.Studio_Id is present; its Name stays null when
            // the LEFT JOIN finds no Movie_Studio row.
            if (!reader.IsDBNull(31)) item.Publisher = new Publisher { Id = reader.GetString(31), Name = reader.IsDBNull(32) ? null : reader.GetString(32) };
            return item;
        }
    }
}
