using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;

namespace myCollections.Data.Dals
{
    /// <summary>
    /// Shared database access: the current connection string and the lookups, links and clean-ups
    /// every item Dal uses. Table and column names passed in come from the Dals' own constants,
    /// values always go in as parameters. The members callers never await are synchronous.
    /// </summary>
    internal class Dal
    {
        private static readonly Dal DalInstance = new Dal();

        private Dal()
        {
        }

        public static Dal GetInstance => DalInstance;

        /// <summary>The connection string every Dal reads; DatabaseServices switches it.</summary>
        public static string ConnectionString { get; set; }

        /// <summary>
        /// Gives one form to a connection string or a bare file path, so two spellings of the same
        /// database compare equal. A non-blank databasePath replaces the data source.
        /// </summary>
        public static string NormalizeConnectionString(string connectionString, string databasePath = null)
        {
            if (string.IsNullOrWhiteSpace(connectionString) && string.IsNullOrWhiteSpace(databasePath))
                return connectionString;

            var builder = new SQLiteConnectionStringBuilder();
            if (!string.IsNullOrWhiteSpace(connectionString))
            {
                if (connectionString.Contains('='))
                    builder.ConnectionString = connectionString;
                else
                    builder.DataSource = connectionString.Trim();
            }

            if (!string.IsNullOrWhiteSpace(databasePath))
                builder.DataSource = databasePath;

            return builder.ConnectionString;
        }

        /// <summary>The connection string of the default database under the user's local data folder.</summary>
        public static Task<string> GetConfig()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "myCollections");
            Directory.CreateDirectory(folder);
            return Task.FromResult(NormalizeConnectionString(Path.Combine(folder, "myCollections.db")));
        }

        #region Static lookups

        public static async Task<List<Links>> GetLinks(string table, string itemColumn, string itemId)
        {
            var items = new List<Links>();
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand($"SELECT Id, Path FROM {table} WHERE {itemColumn}=@param1", connection);
            _ = command.Parameters.AddWithValue("@param1", itemId);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
                items.Add(new Links { Id = reader.GetString(0), Path = reader.IsDBNull(1) ? null : reader.GetString(1) });
            return items;
        }

        public static async Task<List<Ressource>> GetRessources(string table, string itemColumn, string itemId)
        {
            var items = new List<Ressource>();
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand($@"SELECT {table}.Id, {table}.RessourceType_ID, ResourcesType.Name, {table}.Ressource, {table}.Link, {table}.IsDefault
                                                     FROM {table}
                                                     LEFT JOIN ResourcesType ON ({table}.RessourceType_ID = ResourcesType.Id)
                                                     WHERE {table}.{itemColumn}=@param1", connection);
            _ = command.Parameters.AddWithValue("@param1", itemId);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var item = new Ressource { Id = reader.GetString(0), ItemId = itemId };
                if (!reader.IsDBNull(1))
                    item.ResourcesType = new ResourcesType { Id = reader.GetString(1), Name = reader.IsDBNull(2) ? null : reader.GetString(2) };
                if (!reader.IsDBNull(3))
                    item.Value = (byte[])reader.GetValue(3);
                if (!reader.IsDBNull(4))
                    item.Link = reader.GetString(4);
                if (!reader.IsDBNull(5))
                    item.IsDefault = reader.GetBoolean(5);
                items.Add(item);
            }

            return items;
        }

        /// <summary>The publisher whose <paramref name="column"/> (Id or Name) equals value, or null.</summary>
        public static async Task<Publisher> GetPublisher(string value, string table, string column)
        {
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand($"SELECT Id, Name FROM {table} WHERE {column}=@param1 LIMIT 1", connection);
            _ = command.Parameters.AddWithValue("@param1", value);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            if (!await reader.ReadAsync().ConfigureAwait(false))
                return null;
            return new Publisher { Id = reader.GetString(0), Name = reader.IsDBNull(1) ? null : reader.GetString(1) };
        }

        public static async Task<List<Genre>> GetGenres(string genreTable, string linkTable, string linkItemColumn, string itemId, string linkGenreColumn)
        {
            var items = new List<Genre>();
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand($@"SELECT {genreTable}.Id, {genreTable}.DisplayName, {genreTable}.RealName
                                                     FROM {linkTable}
                                                     INNER JOIN {genreTable} ON ({linkTable}.{linkGenreColumn} = {genreTable}.Id)
                                                     WHERE {linkTable}.{linkItemColumn}=@param1", connection);
            _ = command.Parameters.AddWithValue("@param1", itemId);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
                items.Add(new Genre
                {
                    Id = reader.GetString(0),
                    DisplayName = reader.GetString(1),
                    RealName = reader.IsDBNull(2) ? reader.GetString(1) : reader.GetString(2)
                });
            return items;
        }

        public static async Task<Language> GetLanguageById(string id)
        {
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand("SELECT Id, ShortName, LongName, DisplayName, Image FROM Language WHERE Id=@param1", connection);
            _ = command.Parameters.AddWithValue("@param1", id);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            return await reader.ReadAsync().ConfigureAwait(false) ? ToLanguage(reader, 0) : null;
        }

        public static async Task<AspectRatio> GetAspectRatioById(string id)
        {
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand("SELECT Id, Name, Image FROM AspectRatio WHERE Id=@param1", connection);
            _ = command.Parameters.AddWithValue("@param1", id);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            if (!await reader.ReadAsync().ConfigureAwait(false))
                return null;
            var item = ResultsToFileFormat(reader);
            return new AspectRatio { Id = item.Id, Name = item.Name, Image = item.Image };
        }

        /// <summary>The audio tracks of a movie or XXX item (Movie_Audio holds both).</summary>
        public static async Task<List<Audio>> GetAudios(string itemId)
        {
            var items = new List<Audio>();
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand(@"SELECT Language.Id, Language.ShortName, Language.LongName, Language.DisplayName, Language.Image,
                                                           AudioType.Id, AudioType.Name, AudioType.Image
                                                    FROM Movie_Audio
                                                    LEFT JOIN Language ON (Movie_Audio.Language_Id = Language.Id)
                                                    LEFT JOIN AudioType ON (Movie_Audio.Audio_Id = AudioType.Id)
                                                    WHERE Movie_Audio.Movie_Id=@param1", connection);
            _ = command.Parameters.AddWithValue("@param1", itemId);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var item = new Audio();
                if (!reader.IsDBNull(0))
                    item.Language = ToLanguage(reader, 0);
                if (!reader.IsDBNull(5))
                    item.AudioType = new AudioType
                    {
                        Id = reader.GetString(5),
                        Name = reader.IsDBNull(6) ? null : reader.GetString(6),
                        Image = reader.IsDBNull(7) ? null : (byte[])reader.GetValue(7)
                    };
                items.Add(item);
            }

            return items;
        }

        /// <summary>The subtitle languages of a movie or XXX item.</summary>
        public static async Task<List<Language>> GetSubTitle(string itemId)
        {
            var items = new List<Language>();
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand(@"SELECT Language.Id, Language.ShortName, Language.LongName, Language.DisplayName, Language.Image
                                                    FROM Movie_SubTitle
                                                    INNER JOIN Language ON (Movie_SubTitle.Language_Id = Language.Id)
                                                    WHERE Movie_SubTitle.Movie_Id=@param1", connection);
            _ = command.Parameters.AddWithValue("@param1", itemId);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
                items.Add(ToLanguage(reader, 0));
            return items;
        }

        /// <summary>The next free collection number of a type: the highest stored NumID plus one.</summary>
        public static async Task<int?> GetLastCollectionNumber(EntityType entityType)
        {
            var table = GetItemTable(entityType);
            if (table == null)
                return null;

            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand($"SELECT IFNULL(MAX(NumID), 0) + 1 FROM {table}", connection);
            return Convert.ToInt32(await command.ExecuteScalarAsync().ConfigureAwait(false));
        }

        #endregion

        #region Static writes

        public static async Task DeleteById(string table, string column, string value)
        {
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand($"DELETE FROM {table} WHERE {column}=@param1", connection);
            _ = command.Parameters.AddWithValue("@param1", value);
            _ = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>Deletes the row <paramref name="id"/> of table when no row of refTable points at it any more.</summary>
        public static void DeleteOrphelans(string table, string id, string refTable, string refColumn)
        {
            using var connection = new SQLiteConnection(ConnectionString);
            connection.Open();
            using var command = new SQLiteCommand($@"DELETE FROM {table}
                                                     WHERE Id=@param1 AND NOT EXISTS (SELECT 1 FROM {refTable} WHERE {refColumn}=@param1)", connection);
            _ = command.Parameters.AddWithValue("@param1", id);
            _ = command.ExecuteNonQuery();
        }

        /// <summary>Deletes an artist, and its credits, once no item credits it.</summary>
        public static void DeleteOrphelanArtist(string artistId)
        {
            using var connection = new SQLiteConnection(ConnectionString);
            connection.Open();
            using var command = new SQLiteCommand(@"DELETE FROM Artist_Credits
                                                    WHERE Artist_Id=@param1 AND NOT EXISTS (
                                                        SELECT 1 FROM Book_Artist_Job WHERE Artist_Id=@param1 UNION ALL
                                                        SELECT 1 FROM Movie_Artist_Job WHERE Artist_Id=@param1 UNION ALL
                                                        SELECT 1 FROM Music_Artist_Job WHERE Artist_Id=@param1 UNION ALL
                                                        SELECT 1 FROM Series_Artist_Job WHERE Artist_Id=@param1 UNION ALL
                                                        SELECT 1 FROM XXX_Artist_Job WHERE Artist_Id=@param1);
                                                    DELETE FROM Artist
                                                    WHERE Id=@param1 AND NOT EXISTS (
                                                        SELECT 1 FROM Book_Artist_Job WHERE Artist_Id=@param1 UNION ALL
                                                        SELECT 1 FROM Movie_Artist_Job WHERE Artist_Id=@param1 UNION ALL
                                                        SELECT 1 FROM Music_Artist_Job WHERE Artist_Id=@param1 UNION ALL
                                                        SELECT 1 FROM Series_Artist_Job WHERE Artist_Id=@param1 UNION ALL
                                                        SELECT 1 FROM XXX_Artist_Job WHERE Artist_Id=@param1);", connection);
            _ = command.Parameters.AddWithValue("@param1", artistId);
            _ = command.ExecuteNonQuery();
        }

        public static void PurgeTable(string table)
        {
            using var connection = new SQLiteConnection(ConnectionString);
            connection.Open();
            using var command = new SQLiteCommand($"DELETE FROM {table}", connection);
            _ = command.ExecuteNonQuery();
        }

        /// <summary>Reads an Id, Name, Image row.</summary>
        public static FileFormat ResultsToFileFormat(DbDataReader reader)
        {
            return new FileFormat
            {
                Id = reader.GetString(0),
                Name = reader.IsDBNull(1) ? null : reader.GetString(1),
                Image = reader.IsDBNull(2) ? null : (byte[])reader.GetValue(2)
            };
        }

        public static Task AddFileFormatAsync(FileFormat item) => AddNamedImageAsync("FileFormat", item.Id, item.Name, item.Image, id => item.Id = id);

        public static Task AddAspectRatioAsync(AspectRatio item) => AddNamedImageAsync("AspectRatio", item.Id, item.Name, item.Image, id => item.Id = id);

        /// <summary>Inserts a publisher with a new Id when it has none, otherwise renames it.</summary>
        public static async Task<Publisher> AddPublisher(string table, Publisher item)
        {
            string commandString;
            if (string.IsNullOrWhiteSpace(item.Id))
            {
                item.Id = Guid.NewGuid().ToString();
                commandString = $"INSERT INTO {table} (Id, Name) VALUES(@param1,@param2)";
            }
            else
                commandString = $"UPDATE {table} SET Name=@param2 WHERE Id=@param1";

            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand(commandString, connection);
            _ = command.Parameters.AddWithValue("@param1", item.Id);
            _ = command.Parameters.AddWithValue("@param2", item.Name);
            _ = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            item.IsNew = false;
            return item;
        }

        #endregion

        #region Instance members

        public async Task<List<MetaData>> GetMetaDatas(string itemId)
        {
            var items = new List<MetaData>();
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand(@"SELECT MetaData.Id, MetaData.Name, MetaData.Category
                                                    FROM Item_MetaData
                                                    INNER JOIN MetaData ON (Item_MetaData.MetaData_Id = MetaData.Id)
                                                    WHERE Item_MetaData.Item_Id=@param1", connection);
            _ = command.Parameters.AddWithValue("@param1", itemId);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var item = ToMetaData(reader);
                item.ItemId = itemId;
                items.Add(item);
            }

            return items;
        }

        public async Task<IEnumerable<MetaData>> GetAllMetaDatas()
        {
            var items = new List<MetaData>();
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand("SELECT Id, Name, Category FROM MetaData ORDER BY Name", connection);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
                items.Add(ToMetaData(reader));
            return items;
        }

        /// <summary>Gives a new tag an Id and inserts it, or updates a stored one; the name is trimmed.</summary>
        public async Task AddMetaData(MetaData item)
        {
            item.Name = item.Name?.Trim();
            string commandString;
            if (string.IsNullOrWhiteSpace(item.Id))
            {
                item.Id = Guid.NewGuid().ToString();
                commandString = "INSERT INTO MetaData (Id, Name, Category) VALUES(@param1,@param2,@param3)";
            }
            else
                commandString = "UPDATE MetaData SET Name=@param2, Category=@param3 WHERE Id=@param1";

            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand(commandString, connection);
            _ = command.Parameters.AddWithValue("@param1", item.Id);
            _ = command.Parameters.AddWithValue("@param2", item.Name);
            _ = command.Parameters.AddWithValue("@param3", item.Category);
            _ = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>Links a tag to an item once.</summary>
        public async Task LinkMetaData(IMyCollectionsData entity, string metaDataId)
        {
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand(@"INSERT INTO Item_MetaData (Item_Id, MetaData_Id)
                                                    SELECT @param1, @param2
                                                    WHERE NOT EXISTS (SELECT 1 FROM Item_MetaData WHERE Item_Id=@param1 AND MetaData_Id=@param2)", connection);
            _ = command.Parameters.AddWithValue("@param1", entity.Id);
            _ = command.Parameters.AddWithValue("@param2", metaDataId);
            _ = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        public async Task<FileFormat> GetFileFormatById(string id)
        {
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand("SELECT Id, Name, Image FROM FileFormat WHERE Id=@param1", connection);
            _ = command.Parameters.AddWithValue("@param1", id);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            return await reader.ReadAsync().ConfigureAwait(false) ? ResultsToFileFormat(reader) : null;
        }

        /// <summary>Adds a subtitle row for an item; a language without an Id is stored first.</summary>
        public void AddSubTitle(Language item, string itemId)
        {
            if (item == null)
                return;

            AddLanguage(item);
            using var connection = new SQLiteConnection(ConnectionString);
            connection.Open();
            using var command = new SQLiteCommand("INSERT INTO Movie_SubTitle (Id, Movie_Id, Language_Id) VALUES(@param1,@param2,@param3)", connection);
            _ = command.Parameters.AddWithValue("@param1", Guid.NewGuid().ToString());
            _ = command.Parameters.AddWithValue("@param2", itemId);
            _ = command.Parameters.AddWithValue("@param3", item.Id);
            _ = command.ExecuteNonQuery();
        }

        /// <summary>Adds an audio row for an item; its language is stored first when new, its type is reused by name.</summary>
        public void AddAudio(Audio item, string itemId)
        {
            if (item == null)
                return;

            AddLanguage(item.Language);
            using var connection = new SQLiteConnection(ConnectionString);
            connection.Open();
            if (item.AudioType != null && string.IsNullOrWhiteSpace(item.AudioType.Id))
            {
                using var find = new SQLiteCommand("SELECT Id FROM AudioType WHERE Name=@param1", connection);
                _ = find.Parameters.AddWithValue("@param1", item.AudioType.Name);
                var id = find.ExecuteScalar();
                if (id != null && id != DBNull.Value)
                    item.AudioType.Id = Convert.ToString(id);
                else
                    AddNamedImageAsync("AudioType", null, item.AudioType.Name, item.AudioType.Image, newId => item.AudioType.Id = newId).GetAwaiter().GetResult();
            }

            using var command = new SQLiteCommand("INSERT INTO Movie_Audio (Id, Movie_Id, Language_Id, Audio_Id) VALUES(@param1,@param2,@param3,@param4)", connection);
            _ = command.Parameters.AddWithValue("@param1", Guid.NewGuid().ToString());
            _ = command.Parameters.AddWithValue("@param2", itemId);
            _ = command.Parameters.AddWithValue("@param3", item.Language?.Id ?? (object)DBNull.Value);
            _ = command.Parameters.AddWithValue("@param4", item.AudioType?.Id ?? (object)DBNull.Value);
            _ = command.ExecuteNonQuery();
        }

        public async Task<Media> GetMediaByName(string name)
        {
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand("SELECT Id, Name, Path FROM Media WHERE Name=@param1 LIMIT 1", connection);
            _ = command.Parameters.AddWithValue("@param1", name);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            if (!await reader.ReadAsync().ConfigureAwait(false))
                return null;
            return new Media { Id = reader.GetString(0), Name = reader.GetString(1), Path = reader.IsDBNull(2) ? null : reader.GetString(2) };
        }

        /// <summary>Sets one foreign key of one item row (null unlinks it).</summary>
        public void UpdateMain(string table, string id, string foreignKey, string value)
        {
            using var connection = new SQLiteConnection(ConnectionString);
            connection.Open();
            using var command = new SQLiteCommand($"UPDATE {table} SET {foreignKey}=@param2 WHERE Id=@param1", connection);
            _ = command.Parameters.AddWithValue("@param1", id);
            _ = command.Parameters.AddWithValue("@param2", (object)value ?? DBNull.Value);
            _ = command.ExecuteNonQuery();
        }

        public async Task<IList> GetPublishers(string table)
        {
            var items = new List<Publisher>();
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand($"SELECT Id, Name FROM {table} ORDER BY Name", connection);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
                items.Add(new Publisher { Id = reader.GetString(0), Name = reader.GetString(1) });
            return items;
        }

        /// <summary>The Id of the item type named <paramref name="name"/> (an EntityType name).</summary>
        public async Task<string> GetItemType(string name)
        {
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand("SELECT Id FROM Type WHERE Name=@param1", connection);
            _ = command.Parameters.AddWithValue("@param1", name);
            var result = await command.ExecuteScalarAsync().ConfigureAwait(false);
            return result == null || result == DBNull.Value ? null : Convert.ToString(result);
        }

        /// <summary>Stores a Configuration value, adding the key on its first save.</summary>
        public void AddConfiguration(string key, string value)
        {
            using var connection = new SQLiteConnection(ConnectionString);
            connection.Open();
            using var update = new SQLiteCommand("UPDATE Configuration SET Value=@param2 WHERE Key=@param1", connection);
            _ = update.Parameters.AddWithValue("@param1", key);
            _ = update.Parameters.AddWithValue("@param2", value);
            if (update.ExecuteNonQuery() > 0)
                return;

            using var insert = new SQLiteCommand("INSERT INTO Configuration (Key, Value) VALUES(@param1,@param2)", connection);
            _ = insert.Parameters.AddWithValue("@param1", key);
            _ = insert.Parameters.AddWithValue("@param2", value);
            _ = insert.ExecuteNonQuery();
        }

        #endregion

        #region Helpers

        private static void AddLanguage(Language item)
        {
            if (item == null || !string.IsNullOrWhiteSpace(item.Id))
                return;

            item.Id = Guid.NewGuid().ToString();
            using var connection = new SQLiteConnection(ConnectionString);
            connection.Open();
            using var command = new SQLiteCommand(@"INSERT INTO Language (Id, ShortName, LongName, DisplayName, Image)
                                                    VALUES(@param1,@param2,@param3,@param4,@param5)", connection);
            _ = command.Parameters.AddWithValue("@param1", item.Id);
            _ = command.Parameters.AddWithValue("@param2", item.ShortName);
            _ = command.Parameters.AddWithValue("@param3", item.LongName);
            _ = command.Parameters.AddWithValue("@param4", item.DisplayName);
            _ = command.Parameters.AddWithValue("@param5", item.Image);
            _ = command.ExecuteNonQuery();
        }

        /// <summary>Inserts an Id, Name, Image row with a new Id when it has none, otherwise updates it.</summary>
        private static async Task AddNamedImageAsync(string table, string id, string name, byte[] image, Action<string> setId)
        {
            string commandString;
            if (string.IsNullOrWhiteSpace(id))
            {
                id = Guid.NewGuid().ToString();
                setId(id);
                commandString = $"INSERT INTO {table} (Id, Name, Image) VALUES(@param1,@param2,@param3)";
            }
            else
                commandString = $"UPDATE {table} SET Name=@param2, Image=@param3 WHERE Id=@param1";

            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand(commandString, connection);
            _ = command.Parameters.AddWithValue("@param1", id);
            _ = command.Parameters.AddWithValue("@param2", name);
            _ = command.Parameters.AddWithValue("@param3", image);
            _ = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        private static Language ToLanguage(DbDataReader reader, int first)
        {
            return new Language
            {
                Id = reader.GetString(first),
                ShortName = reader.IsDBNull(first + 1) ? null : reader.GetString(first + 1),
                LongName = reader.IsDBNull(first + 2) ? null : reader.GetString(first + 2),
                DisplayName = reader.IsDBNull(first + 3) ? null : reader.GetString(first + 3),
                Image = reader.IsDBNull(first + 4) ? null : (byte[])reader.GetValue(first + 4)
            };
        }

        private static MetaData ToMetaData(DbDataReader reader)
        {
            return new MetaData
            {
                Id = reader.GetString(0),
                Name = reader.GetString(1),
                Category = reader.IsDBNull(2) ? null : reader.GetString(2)
            };
        }

        /// <summary>The item table of each collection type.</summary>
        internal static string GetItemTable(EntityType entityType)
        {
            switch (entityType)
            {
                case EntityType.Apps: return "Apps";
                case EntityType.Books: return "Books";
                case EntityType.Games: return "Gamez";
                case EntityType.Movie: return "Movie";
                case EntityType.Music: return "Music";
                case EntityType.Nds: return "Nds";
                case EntityType.Series: return "Series_Season";
                case EntityType.XXX: return "XXX";
                default: return null;
            }
        }

        #endregion
    }
}
