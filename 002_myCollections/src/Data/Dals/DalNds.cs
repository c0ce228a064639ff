using myCollections.Data.SqlLite;
using System.Data.Common;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace myCollections.Data.Dals
{
    internal static class DalNds
    {
        public static Task<string> AddAsync(Nds entity) =>
            Dal.SaveItemRow("Nds", entity, ("Editor_Id", entity.Publisher?.Id), ("Language_Id", entity.Language?.Id), ("Rated", entity.Rated));

        public static async Task<Nds> Get(string id, bool getChild)
        {
            Nds item = null;
            using (var connection = new SQLiteConnection(Dal.ConnectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                using var command = new SQLiteCommand(@"SELECT Nds.Id, Nds.Title, Nds.BarCode, Nds.Editor_Id, Nds.Media_Id, Nds.Language_Id, Nds.Rated,
                                                               Nds.Description, Nds.Comments, Nds.FileName, Nds.FilePath, Nds.AddedDate, Nds.ReleaseDate,
                                                               Nds.Rating, Nds.PublicRating, Nds.NumID, Nds.IsDeleted, Nds.IsWhish, Nds.IsComplete,
                                                               Nds.Watched, Nds.ToBeDeleted, Nds.ToWatch, Nds.smallCover, Media.Name
                                                        FROM Nds
                                                        INNER JOIN Media ON (Nds.Media_Id = Media.Id)
                                                        WHERE Nds.Id=@param1;", connection);
                _ = command.Parameters.AddWithValue("@param1", id);
                using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false);
                if (await reader.ReadAsync().ConfigureAwait(false))
                    item = ToObject(reader);
            }

            if (item != null && getChild)
            {
                item.Links = await Dal.GetLinks("Nds_Links", "Nds_Id", item.Id).ConfigureAwait(false);
                item.Ressources = await Dal.GetRessources("Nds_Ressources", "Nds_Id", item.Id).ConfigureAwait(false);
                if (item.Publisher != null)
                    item.Publisher = await Dal.GetPublisher(item.Publisher.Id, "App_Editor", "Id").ConfigureAwait(false);
                item.Genres = await Dal.GetGenres("GamezType", "Nds_GamezType", "Nds_Id", item.Id, "GamezType_Id").ConfigureAwait(false);
                if (item.Language != null)
                    item.Language = await Dal.GetLanguageById(item.Language.Id).ConfigureAwait(false);
                item.MetaDatas = await Dal.GetInstance.GetMetaDatas(item.Id).ConfigureAwait(false);
            }

            return item;
        }

        private static Nds ToObject(DbDataReader reader)
        {
            var item = new Nds
            {
                Id = reader.GetString(0),
                Title = reader.GetString(1),
                Media = new Media { Id = reader.GetString(4), Name = reader.GetString(23) }
            };
            if (!reader.IsDBNull(2)) item.BarCode = reader.GetString(2);
            if (!reader.IsDBNull(3)) item.Publisher = new Publisher { Id = reader.GetString(3) };
            if (!reader.IsDBNull(5)) item.Language = new Language { Id = reader.GetString(5) };
            if (!reader.IsDBNull(6)) item.Rated = reader.GetInt32(6);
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
