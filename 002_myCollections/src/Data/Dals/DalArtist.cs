using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading.Tasks;

namespace myCollections.Data.Dals
{
    internal static class DalArtist
    {
        /// <summary>
        /// The artists credited on an item, each with its job. isBeginner also loads each artist's
        /// credits (the Dals pass their getArtistCredits flag there); onlyFirst keeps the first
        /// artist only. Types without an artist table give an empty list.
        /// </summary>
        public static async Task<List<Artist>> GetArtists(string itemId, EntityType entityType, bool isBeginner, bool onlyFirst)
        {
            var items = new List<Artist>();
            var (table, column) = GetTable(entityType);
            if (table == null)
                return items;

            using (var connection = new SQLiteConnection(Dal.ConnectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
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
                    if (!reader.IsDBNull(14)) item.Job = new Job { Id = reader.GetString(14), Name = reader.GetString(15) };
                    items.Add(item);
                }
            }

            if (isBeginner)
                foreach (var item in items)
                    item.ArtistCredits = await GetArtistCreditbyId(item.Id).ConfigureAwait(false);

            return items;
        }

        public static async Task<List<ArtistCredits>> GetArtistCreditbyId(string artistId)
        {
            var items = new List<ArtistCredits>();
            using var connection = new SQLiteConnection(Dal.ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand(@"SELECT Id, Title, BuyLink, Notes, ReleaseDate
                                                    FROM Artist_Credits
                                                    WHERE Artist_Id=@param1
                                                    ORDER BY ReleaseDate DESC", connection);
            _ = command.Parameters.AddWithValue("@param1", artistId);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var item = new ArtistCredits { Id = reader.GetString(0) };
                if (!reader.IsDBNull(1)) item.Title = reader.GetString(1);
                if (!reader.IsDBNull(2)) item.BuyLink = reader.GetString(2);
                if (!reader.IsDBNull(3)) item.Notes = reader.GetString(3);
                if (!reader.IsDBNull(4)) item.ReleaseDate = reader.GetDateTime(4);
                items.Add(item);
            }

            return items;
        }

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
