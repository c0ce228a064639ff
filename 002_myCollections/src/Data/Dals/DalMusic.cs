/*
 * Stores and loads music albums in the SQLite Music table. Saving is handed to Dal.SaveItemRow,
 * with the columns for this table passed as name/value pairs. Get reads one row joined with its
 * Media row and maps it by index in ToObject. With getChild set, it adds links, resources, studio,
 * artists, genres, tracks and metadata through separate queries.
 */
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace myCollections.Data.Dals
{
    internal static class DalMusic
    {
        /// <summary>
        /// The publisher is stored in the Studio_Id column, as its Id or as null when there is no
        /// publisher. Album, BitRate and Runtime are the other columns passed by name.
        /// </summary>
        public static Task<string> AddAsync(Music entity) =>
            Dal.SaveItemRow("Music", entity, ("Studio_Id", entity.Publisher?.Id), ("Album", entity.Album), ("BitRate", entity.BitRate), ("Runtime", entity.Runtime));

        public static async Task<Music> Get(string id, bool getChild)
        {
            Music item = null;
            using (var connection = new SQLiteConnection(Dal.ConnectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                // The column order is the index order that ToObject reads. Here Media.Name is at
                // 24 and smallCover at 23, unlike the game column list, so the two mappers cannot
                // be swapped.
                using var command = new SQLiteCommand(@"SELECT Music.Id, Music.Title, Music.BarCode, Music.Studio_Id, Music.Media_Id, Music.Album, Music.BitRate,
                                                               Music.Runtime, Music.Description, Music.Comments, Music.FileName, Music.FilePath, Music.AddedDate,
                                                               Music.ReleaseDate, Music.Rating, Music.PublicRating, Music.NumID, Music.IsDeleted, Music.IsWhish,
                                                               Music.IsComplete, Music.Watched, Music.ToBeDeleted, Music.ToWatch, Music.smallCover, Media.Name
                                                        FROM Music
                                                        INNER JOIN Media ON (Music.Media_Id = Media.Id)
                                                        WHERE Music.Id=@param1;", connection);
                _ = command.Parameters.AddWithValue("@param1", id);
                using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false);
                if (await reader.ReadAsync().ConfigureAwait(false))
                    item = ToObject(reader);
            }

            // Children load only for a found item, after the main connection is disposed, and one
            // at a time.
            if (item != null && getChild)
            {
                item.Links = await Dal.GetLinks("Music_Links", "Music_Id", item.Id).ConfigureAwait(false);
                item.Ressources = await Dal.GetRessources("Music_Ressources", "Music_Id", item.Id).ConfigureAwait(false);
                if (item.Publisher != null)
                    item.Publisher = await Dal.GetPublisher(item.Publisher.Id, "Music_Studio", "Id").ConfigureAwait(false);
                item.Artists = await DalArtist.GetArtists(item.Id, EntityType.Music, false, false).ConfigureAwait(false);
                item.Genres = await Dal.GetGenres("Music_Genre", "Music_MusicGenre", "Music_Id", item.Id, "MusicGenre_Id").ConfigureAwait(false);
                item.Tracks = await GetTracks(item.Id).ConfigureAwait(false);
                item.MetaDatas = await Dal.GetInstance.GetMetaDatas(item.Id).ConfigureAwait(false);
            }

            return item;
        }

        private static async Task<List<Track>> GetTracks(string id)
        {
            var items = new List<Track>();
            using var connection = new SQLiteConnection(Dal.ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            // There is no ORDER BY, so tracks come back in whatever order SQLite returns them. A
            // NULL title becomes null.
            using var command = new SQLiteCommand("SELECT Id, Title FROM Music_Tracks WHERE Music_Id=@param1", connection);
            _ = command.Parameters.AddWithValue("@param1", id);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
                items.Add(new Track { Id = reader.GetString(0), Title = reader.IsDBNull(1) ? null : reader.GetString(1) });
            return items;
        }

        /// <summary>
        /// The indexes follow the SELECT in Get: 0 Id, 1 Title, 2 BarCode, 3 Studio_Id, 4 Media_Id,
        /// 5 Album, 6 BitRate, 7 Runtime, 8-11 text fields, 12-13 dates, 14-15 ratings, 16 NumID,
        /// 17-22 flags, 23 smallCover, 24 Media.Name. Id, Title, Media_Id and Media.Name must be
        /// non-NULL; the rest are set only when present.
        /// </summary>
        private static Music ToObject(DbDataReader reader)
        {
            var item = new Music
            {
                Id = reader.GetString(0),
                Title = reader.GetString(1),
                Media = new Media { Id = reader.GetString(4), Name = reader.GetString(24) }
            };
            if (!reader.IsDBNull(2)) item.BarCode = reader.GetString(2);
            // A studio Id becomes an Id-only Publisher, which Get replaces with the full row when
            // getChild is set.
            if (!reader.IsDBNull(3)) item.Publisher = new Publisher { Id = reader.GetString(3) };
            if (!reader.IsDBNull(5)) item.Album = reader.GetString(5);
            if (!reader.IsDBNull(6)) item.BitRate = reader.GetInt32(6);
            if (!reader.IsDBNull(7)) item.Runtime = reader.GetInt32(7);
            if (!reader.IsDBNull(8)) item.Description = reader.GetString(8);
            if (!reader.IsDBNull(9)) item.Comments = reader.GetString(9);
            if (!reader.IsDBNull(10)) item.FileName = reader.GetString(10);
            if (!reader.IsDBNull(11)) item.FilePath = reader.GetString(11);
            if (!reader.IsDBNull(12)) item.AddedDate = reader.GetDateTime(12);
            if (!reader.IsDBNull(13)) item.ReleaseDate = reader.GetDateTime(13);
            if (!reader.IsDBNull(14)) item.MyRating = reader.GetInt32(14);
            if (!reader.IsDBNull(15)) item.PublicRating = reader.GetDouble(15);
            if (!reader.IsDBNull(16)) item.NumId = reader.GetInt32(16);
            if (!reader.IsDBNull(17)) item.IsDeleted = reader.GetBoolean(17);
            if (!reader.IsDBNull(18)) item.IsWhish = reader.GetBoolean(18);
            if (!reader.IsDBNull(19)) item.IsComplete = reader.GetBoolean(19);
            if (!reader.IsDBNull(20)) item.Watched = reader.GetBoolean(20);
            if (!reader.IsDBNull(21)) item.ToBeDeleted = reader.GetBoolean(21);
            if (!reader.IsDBNull(22)) item.ToWatch = reader.GetBoolean(22);
            // The cover must be a BLOB for the byte[] cast.
            if (!reader.IsDBNull(23)) item.Cover = (byte[])reader.GetValue(23);
            return item;
        }
    }
}
