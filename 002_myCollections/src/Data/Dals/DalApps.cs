using myCollections.Data.SqlLite;
using System.Data.Common;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace myCollections.Data.Dals
{
    internal static class DalApps
    {
        public static Task<string> AddAsync(Apps entity) =>
            Dal.SaveItemRow("Apps", entity, ("Editor_Id", entity.Publisher?.Id), ("Language_Id", entity.Language?.Id), ("Version", entity.Version));

        public static async Task<Apps> Get(string id, bool getChild)
        {
            Apps item = null;
            using (var connection = new SQLiteConnection(Dal.ConnectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                using var command = new SQLiteCommand(@"SELECT Apps.Id, Apps.Title, Apps.BarCode, Apps.Editor_Id, Apps.Media_Id, Apps.Language_Id, Apps.Version,
                                                               Apps.Description, Apps.Comments, Apps.FileName, Apps.FilePath, Apps.AddedDate, Apps.ReleaseDate,
                                                               Apps.Rating, Apps.PublicRating, Apps.NumID, Apps.IsDeleted, Apps.IsWhish, Apps.IsComplete,
                                                               Apps.Watched, Apps.ToBeDeleted, Apps.ToWatch, Apps.smallCover, Media.Name
                                                        FROM Apps
                                                        INNER JOIN Media ON (Apps.Media_Id = Media.Id)
                                                        WHERE Apps.Id=@param1;", connection);
                _ = command.Parameters.AddWithValue("@param1", id);
                using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false);
                if (await reader.ReadAsync().ConfigureAwait(false))
                    item = ToObject(reader);
            }

            if (item != null && getChild)
            {
                item.Links = await Dal.GetLinks("App_Links", "Apps_Id", item.Id).ConfigureAwait(false);
                item.Ressources = await Dal.GetRessources("Apps_Ressources", "Apps_Id", item.Id).ConfigureAwait(false);
                if (item.Publisher != null)
                    item.Publisher = await Dal.GetPublisher(item.Publisher.Id, "App_Editor", "Id").ConfigureAwait(false);
                item.Genres = await Dal.GetGenres("AppType", "Apps_AppType", "Apps_Id", item.Id, "AppType_Id").ConfigureAwait(false);
                if (item.Language != null)
                    item.Language = await Dal.GetLanguageById(item.Language.Id).ConfigureAwait(false);
                item.MetaDatas = await Dal.GetInstance.GetMetaDatas(item.Id).ConfigureAwait(false);
            }

            return item;
        }

        private static Apps ToObject(DbDataReader reader)
        {
            var item = new Apps
            {
                Id = reader.GetString(0),
                Title = reader.GetString(1),
                Media = new Media { Id = reader.GetString(4), Name = reader.GetString(23) }
            };
            if (!reader.IsDBNull(2)) item.BarCode = reader.GetString(2);
            if (!reader.IsDBNull(3)) item.Publisher = new Publisher { Id = reader.GetString(3) };
            if (!reader.IsDBNull(5)) item.Language = new Language { Id = reader.GetString(5) };
            if (!reader.IsDBNull(6)) item.Version = reader.GetString(6);
            if (!reader.IsDBNull(7)) item.Description = reader.GetString(7);
            if (!reader.IsDBNull(8)) item.Comments = reader.GetString(8);
            if (!reader.IsDBNull(9)) item.FileName = reader.GetString(9);
            if (!reader.IsDBNull(10)) item.FilePath = reader.GetString(10);
            if (!reader.IsDBNull(11)) item.AddedDate = reader.GetDateTime(11);
            if (!reader.IsDBNull(12)) item.ReleaseDate = reader.GetDateTime(12);
            if (!reader.IsDBNull(13)) item.MyRating = reader.GetInt32(13);
            if (!reader.IsDBNull(14)) item.PublicRating = reader.GetDouble(14);
            if (!reader.IsDBNull(15)) item.NumId = reader.GetInt32(15);
            if (!reader.IsDBNull(16)) item.IsDeleted = reader.GetBoolean(16);
            if (!reader.IsDBNull(17)) item.IsWhish = reader.GetBoolean(17);
            if (!reader.IsDBNull(18)) item.IsComplete = reader.GetBoolean(18);
            if (!reader.IsDBNull(19)) item.Watched = reader.GetBoolean(19);
            if (!reader.IsDBNull(20)) item.ToBeDeleted = reader.GetBoolean(20);
            if (!reader.IsDBNull(21)) item.ToWatch = reader.GetBoolean(21);
            if (!reader.IsDBNull(22)) item.Cover = (byte[])reader.GetValue(22);
            return item;
        }
    }
}
