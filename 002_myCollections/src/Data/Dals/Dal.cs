/*
 * Reads and writes the collection's SQLite database for every item type. Each method opens its own
 * SQLiteConnection from the static ConnectionString, runs one command or a few on it, and disposes
 * it on return, so a change to ConnectionString affects every later call. Table and column names
 * are put into the SQL text from the switch maps at the end (GetItemTable, GetGenreTables,
 * GetLinksTable, GetPublisherTable) or from caller arguments, while values are bound as @paramN
 * parameters. SaveItemRow writes the columns all item tables share plus a kind's own, and
 * GetItemRow reads them back and then calls the lookups above it to fill links, pictures,
 * publisher, genres, language and tags. Instance members are reached through the single
 * GetInstance object.
 */
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// The one instance, created when the type is first used; the private constructor below
        /// keeps any other code from making a second one.
        /// </summary>
        private static readonly Dal DalInstance = new Dal();

        private Dal()
        {
        }

        /// <summary>
        /// Always returns the same object; only the instance members (tags, media, publishers,
        /// configuration, audio and subtitle rows) need it, the static members are called on the
        /// type.
        /// </summary>
        public static Dal GetInstance => DalInstance;

        /// <summary>The connection string every Dal reads; DatabaseServices switches it.</summary>
        public static string ConnectionString { get; set; }

        /// <summary>
        /// Gives one form to a connection string or a bare file path, so two spellings of the same
        /// database compare equal. A non-blank databasePath replaces the data source.
        /// </summary>
        public static string NormalizeConnectionString(string connectionString, string databasePath = null)
        {
            // Both inputs blank: the first is returned as given, so null, empty or whitespace
            // stays as it was and no builder is involved.
            if (string.IsNullOrWhiteSpace(connectionString) && string.IsNullOrWhiteSpace(databasePath))
                return connectionString;

            // Going through the builder makes the builder's rendering the single form, so a bare
            // path and a connection string naming the same data source come out as the same text.
            var builder = new SQLiteConnectionStringBuilder();
            if (!string.IsNullOrWhiteSpace(connectionString))
            {
                // A '=' marks a full connection string whose keys are parsed; anything else is
                // taken as a file path, trimmed and set as Data Source, so "a.db" and " a.db "
                // give the same result.
                if (connectionString.Contains('='))
                    builder.ConnectionString = connectionString;
                else
                    builder.DataSource = connectionString.Trim();
            }

            // Applied after the connection string is parsed, so a path given here overrides its
            // data source while the other keys it carried are kept.
            if (!string.IsNullOrWhiteSpace(databasePath))
                builder.DataSource = databasePath;

            return builder.ConnectionString;
        }

        /// <summary>The connection string of the default database under the user's local data folder.</summary>
        public static Task<string> GetConfig()
        {
            // The folder is the "myCollections" subfolder of the local application data folder;
            // CreateDirectory does nothing when it exists, and making it ensures SQLite has a
            // folder in which to create the database file.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "myCollections");
            Directory.CreateDirectory(folder);
            // Nothing here waits, so the normalized string is wrapped in an already completed
            // task.
            return Task.FromResult(NormalizeConnectionString(Path.Combine(folder, "myCollections.db")));
        }

        /// <summary>
        /// Adds to a collection made before them the columns the code now reads: the series'
        /// studio and the media's type.
        /// </summary>
        public static async Task AddMissingColumns()
        {
            // Checks each listed column before adding it, so running this on an up to date
            // database changes nothing and running it twice is harmless.
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            foreach (var (table, column) in new[] { ("Series", "Studio_Id"), ("Media", "MediaType_Id") })
            {
                using var find = new SQLiteCommand("SELECT COUNT(*) FROM pragma_table_info(@param1) WHERE name=@param2", connection);
                _ = find.Parameters.AddWithValue("@param1", table);
                _ = find.Parameters.AddWithValue("@param2", column);
                // ExecuteScalar hands back the count as a boxed integer; Convert.ToInt64 unboxes
                // it whatever its integer type, and any count above 0 means the column is already
                // there.
                if (Convert.ToInt64(await find.ExecuteScalarAsync().ConfigureAwait(false)) > 0)
                    continue;
                // Table and column come from the fixed pair list above, not from a caller, and
                // each added column is of type TEXT.
                using var add = new SQLiteCommand($"ALTER TABLE {table} ADD COLUMN {column} TEXT", connection);
                _ = await add.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        #region Static lookups

        /// <summary>
        /// Returns every row of the links table whose item column equals itemId, in the order
        /// SQLite gives them, or an empty list when there are none; Id is read without a null check
        /// and Path may be null.
        /// </summary>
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

        /// <summary>
        /// The LEFT JOIN keeps a resource whose type is missing or unset; such a row comes back
        /// with a null ResourcesType instead of being dropped.
        /// </summary>
        public static async Task<List<Ressource>> GetRessources(string table, string itemColumn, string itemId)
        {
            var items = new List<Ressource>();
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            // Every column is prefixed with the table name because ResourcesType also has an Id
            // column, and the join would otherwise make the names ambiguous.
            using var command = new SQLiteCommand($@"SELECT {table}.Id, {table}.RessourceType_ID, ResourcesType.Name, {table}.Ressource, {table}.Link, {table}.IsDefault
                                                     FROM {table}
                                                     LEFT JOIN ResourcesType ON ({table}.RessourceType_ID = ResourcesType.Id)
                                                     WHERE {table}.{itemColumn}=@param1", connection);
            _ = command.Parameters.AddWithValue("@param1", itemId);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // ItemId is taken from the argument, not read from the row, since every row read
                // here belongs to that item.
                var item = new Ressource { Id = reader.GetString(0), ItemId = itemId };
                if (!reader.IsDBNull(1))
                    item.ResourcesType = new ResourcesType { Id = reader.GetString(1), Name = reader.IsDBNull(2) ? null : reader.GetString(2) };
                // The blob is cast straight to byte[]; IsDefault left null in the database keeps
                // the default value of the property.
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

        /// <summary>
        /// The INNER JOIN drops link rows whose genre row no longer exists; the item column, the
        /// genre column and both tables are supplied by the caller, normally from GetGenreTables.
        /// </summary>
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
            // DisplayName is read without a null check; RealName falls back to DisplayName when
            // NULL, so a genre stored as ("Rock", NULL) comes back with RealName "Rock".
            while (await reader.ReadAsync().ConfigureAwait(false))
                items.Add(new Genre
                {
                    Id = reader.GetString(0),
                    DisplayName = reader.GetString(1),
                    RealName = reader.IsDBNull(2) ? reader.GetString(1) : reader.GetString(2)
                });
            return items;
        }

        /// <summary>
        /// Returns the language with that Id, built by ToLanguage from columns 0 to 4, or null when
        /// no row matches.
        /// </summary>
        public static async Task<Language> GetLanguageById(string id)
        {
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand("SELECT Id, ShortName, LongName, DisplayName, Image FROM Language WHERE Id=@param1", connection);
            _ = command.Parameters.AddWithValue("@param1", id);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            return await reader.ReadAsync().ConfigureAwait(false) ? ToLanguage(reader, 0) : null;
        }

        /// <summary>
        /// The Id, Name, Image column layout is that of FileFormat, so ResultsToFileFormat reads it
        /// and the three values are copied onto an AspectRatio.
        /// </summary>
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
            // Both joins are LEFT joins so a track whose language or audio type is unset or
            // missing is still listed, with that part left null.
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
                // Language fills from columns 0 to 4 and audio type from 5 to 7; each part is
                // built only when its Id column is not NULL.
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
            // The INNER JOIN drops subtitle rows whose language row is missing, so the list can be
            // shorter than the number of Movie_SubTitle rows.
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
            // A type with no item table gives null without touching the database; Series counts
            // its Series_Season rows.
            var table = GetItemTable(entityType);
            if (table == null)
                return null;

            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            // IFNULL turns the NULL MAX of an empty table into 0, so the first number is 1; with a
            // highest NumID of 41 the result is 42.
            using var command = new SQLiteCommand($"SELECT IFNULL(MAX(NumID), 0) + 1 FROM {table}", connection);
            return Convert.ToInt32(await command.ExecuteScalarAsync().ConfigureAwait(false));
        }

        #endregion

        #region Static writes

        /// <summary>
        /// Deletes every row whose column equals value, not just one; DeleteGenreLinks and
        /// DeleteLinks use it to clear all rows of an item.
        /// </summary>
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
            // The same @param1 is both the row's Id and the value looked for in refColumn, so the
            // row is deleted only when no row of refTable still holds that Id.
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
            // Two statements run in one command with the same condition: the artist's credits go
            // first, then the artist, and a row in any one of the five job tables keeps both.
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

        /// <summary>
        /// No WHERE clause: every row of the table is removed.
        /// </summary>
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
            // Reads by position, so the caller's SELECT must list Id, Name and Image as its first
            // three columns in that order; Id is read without a null check.
            return new FileFormat
            {
                Id = reader.GetString(0),
                Name = reader.IsDBNull(1) ? null : reader.GetString(1),
                Image = reader.IsDBNull(2) ? null : (byte[])reader.GetValue(2)
            };
        }

        /// <summary>
        /// The callback writes a newly made Id back onto the item, so after the await a new item
        /// holds the Id that was stored; an item with an Id is updated instead.
        /// </summary>
        public static Task AddFileFormatAsync(FileFormat item) => AddNamedImageAsync("FileFormat", item.Id, item.Name, item.Image, id => item.Id = id);

        public static Task AddAspectRatioAsync(AspectRatio item) => AddNamedImageAsync("AspectRatio", item.Id, item.Name, item.Image, id => item.Id = id);

        /// <summary>
        /// Media types use the same Id, Name, Image row shape and so travel as a FileFormat object.
        /// </summary>
        public static Task AddMediaTypeAsync(FileFormat item) => AddNamedImageAsync("MediaType", item.Id, item.Name, item.Image, id => item.Id = id);

        /// <summary>Inserts a publisher with a new Id when it has none, otherwise renames it.</summary>
        public static async Task<Publisher> AddPublisher(string table, Publisher item)
        {
            // A blank Id means a new row with a fresh GUID; a set Id runs an UPDATE, which changes
            // nothing and inserts nothing when no row has that Id.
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
            // Set on both paths, once the command has run without throwing.
            item.IsNew = false;
            return item;
        }

        #endregion

        #region Service lookups and writes

        /// <summary>The Ids of every item of a type.</summary>
        public static async Task<List<string>> GetIds(EntityType entityType)
        {
            // Reads the Id column of every row of the type's item table, in the order SQLite
            // returns them.
            var items = new List<string>();
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand($"SELECT Id FROM {GetItemTable(entityType)}", connection);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
                items.Add(reader.GetString(0));
            return items;
        }

        public static async Task<int> GetItemsNumber(EntityType entityType)
        {
            // A type with no item table counts as 0 without a query.
            var table = GetItemTable(entityType);
            if (table == null)
                return 0;
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand($"SELECT COUNT(*) FROM {table}", connection);
            return Convert.ToInt32(await command.ExecuteScalarAsync().ConfigureAwait(false));
        }

        /// <summary>The genre names of a type, sorted.</summary>
        public static async Task<IList> GetTypesName(EntityType entityType)
        {
            // DISTINCT collapses genres sharing a display name and the list is sorted by it; the
            // type must be one GetGenreTables maps, or it throws.
            var items = new List<string>();
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand($"SELECT DISTINCT DisplayName FROM {GetGenreTables(entityType).Genre} ORDER BY DisplayName", connection);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
                items.Add(reader.GetString(0));
            return items;
        }

        /// <summary>How many items of a type carry the genre of that display name.</summary>
        public static async Task<int> GetCountByType(EntityType entityType, string genre)
        {
            // Counts distinct items, so an item linked to two genres with the same display name
            // counts once: links (A,g1), (A,g2), (B,g1) with g1 and g2 both "Rock" give 2.
            var (genreTable, linkTable, itemColumn, genreColumn) = GetGenreTables(entityType);
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand($@"SELECT COUNT(DISTINCT {linkTable}.{itemColumn})
                                                     FROM {linkTable}
                                                     INNER JOIN {genreTable} ON ({linkTable}.{genreColumn} = {genreTable}.Id)
                                                     WHERE {genreTable}.DisplayName=@param1", connection);
            _ = command.Parameters.AddWithValue("@param1", genre);
            return Convert.ToInt32(await command.ExecuteScalarAsync().ConfigureAwait(false));
        }

        /// <summary>The type's genre whose display or real name is name (any case), or null.</summary>
        public static async Task<Genre> GetGenre(EntityType entityType, string name)
        {
            // Each comparison carries its own COLLATE NOCASE, so "rock" matches a DisplayName
            // "Rock" or a RealName "ROCK"; LIMIT 1 keeps the first match.
            var genreTable = GetGenreTables(entityType).Genre;
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand($@"SELECT Id, DisplayName, RealName FROM {genreTable}
                                                     WHERE DisplayName=@param1 COLLATE NOCASE OR RealName=@param1 COLLATE NOCASE LIMIT 1", connection);
            _ = command.Parameters.AddWithValue("@param1", name);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            if (!await reader.ReadAsync().ConfigureAwait(false))
                return null;
            return new Genre { Id = reader.GetString(0), DisplayName = reader.GetString(1), RealName = reader.IsDBNull(2) ? reader.GetString(1) : reader.GetString(2) };
        }

        /// <summary>Links a genre to an item once; a genre without an Id is stored first.</summary>
        public static async Task LinkGenre(EntityType entityType, string itemId, Genre genre)
        {
            // Movie and Series share Movie_Genre, so a genre stored for one type is found and
            // linked for the other too.
            var (genreTable, linkTable, itemColumn, genreColumn) = GetGenreTables(entityType);
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            // A genre without an Id is inserted first and its new Id is set on the object, which
            // the link row below then uses.
            if (string.IsNullOrWhiteSpace(genre.Id))
            {
                genre.Id = Guid.NewGuid().ToString();
                using var insert = new SQLiteCommand($"INSERT INTO {genreTable} (Id, DisplayName, RealName) VALUES(@param1,@param2,@param3)", connection);
                _ = insert.Parameters.AddWithValue("@param1", genre.Id);
                // Each name falls back to the other, so a genre given only a RealName is stored
                // with that name in both columns.
                _ = insert.Parameters.AddWithValue("@param2", genre.DisplayName ?? genre.RealName);
                _ = insert.Parameters.AddWithValue("@param3", genre.RealName ?? genre.DisplayName);
                _ = await insert.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            // The NOT EXISTS guard makes the link insert a no-op when that item and genre are
            // already linked, so repeated calls leave one row.
            using var command = new SQLiteCommand($@"INSERT INTO {linkTable} ({itemColumn}, {genreColumn})
                                                     SELECT @param1, @param2
                                                     WHERE NOT EXISTS (SELECT 1 FROM {linkTable} WHERE {itemColumn}=@param1 AND {genreColumn}=@param2)", connection);
            _ = command.Parameters.AddWithValue("@param1", itemId);
            _ = command.Parameters.AddWithValue("@param2", genre.Id);
            _ = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Each item's genre names, comma-joined as SetTypes shows them, keyed by the item (a
        /// season's by its series), in one query for the whole type.
        /// </summary>
        public static async Task<Dictionary<string, string>> GetGenreNames(EntityType entityType)
        {
            // GROUP_CONCAT joins each item's display names with commas, with no set order; an item
            // with no genre links has no entry in the dictionary.
            var (genreTable, linkTable, itemColumn, genreColumn) = GetGenreTables(entityType);
            var items = new Dictionary<string, string>();
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand($@"SELECT {linkTable}.{itemColumn}, GROUP_CONCAT({genreTable}.DisplayName)
                                                     FROM {linkTable}
                                                     INNER JOIN {genreTable} ON ({linkTable}.{genreColumn} = {genreTable}.Id)
                                                     GROUP BY {linkTable}.{itemColumn}", connection);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
                items[reader.GetString(0)] = reader.GetString(1);
            return items;
        }

        /// <summary>
        /// Removes every genre link of the item; the genre rows themselves stay.
        /// </summary>
        public static Task DeleteGenreLinks(EntityType entityType, string itemId)
        {
            var tables = GetGenreTables(entityType);
            return DeleteById(tables.Link, tables.ItemColumn, itemId);
        }

        /// <summary>Adds a link row to an item unless it has that path already.</summary>
        public static async Task AddLink(EntityType entityType, string itemId, Links link)
        {
            // ??= makes an Id only when the link has none (null), so an existing Id is kept.
            var (table, column) = GetLinksTable(entityType);
            link.Id ??= Guid.NewGuid().ToString();
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            // The NOT EXISTS guard is on item and path, not Id: adding a path the item already has
            // inserts nothing.
            using var command = new SQLiteCommand($@"INSERT INTO {table} (Id, {column}, Path)
                                                     SELECT @param1, @param2, @param3
                                                     WHERE NOT EXISTS (SELECT 1 FROM {table} WHERE {column}=@param2 AND Path=@param3)", connection);
            _ = command.Parameters.AddWithValue("@param1", link.Id);
            _ = command.Parameters.AddWithValue("@param2", itemId);
            _ = command.Parameters.AddWithValue("@param3", link.Path);
            _ = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Removes every link row of the item through DeleteById.
        /// </summary>
        public static Task DeleteLinks(EntityType entityType, string itemId)
        {
            var (table, column) = GetLinksTable(entityType);
            return DeleteById(table, column, itemId);
        }

        /// <summary>Sets one column (a flag, the title) of one item row.</summary>
        public static async Task SetValue(EntityType entityType, string column, string id, object value)
        {
            // The column name goes into the SQL text and the value is bound, so value may be a
            // flag, a string or any type SQLite can store.
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand($"UPDATE {GetItemTable(entityType)} SET {column}=@param2 WHERE Id=@param1", connection);
            _ = command.Parameters.AddWithValue("@param1", id);
            _ = command.Parameters.AddWithValue("@param2", value);
            _ = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>An item's small cover, or with big its default picture; null when there is none.</summary>
        public static async Task<byte[]> GetCover(EntityType entityType, string id, bool big)
        {
            // With big the default resource of the item is read from the type's resource table;
            // otherwise the smallCover column of its item row.
            var commandString = big
                ? $"SELECT Ressource FROM {DalRessources.GetTable(entityType).Table} WHERE {DalRessources.GetTable(entityType).Field}=@param1 AND IsDefault=1 LIMIT 1"
                : $"SELECT smallCover FROM {GetItemTable(entityType)} WHERE Id=@param1";
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand(commandString, connection);
            _ = command.Parameters.AddWithValue("@param1", id);
            // The cast with as gives null both when no row matches and when the column holds NULL.
            return await command.ExecuteScalarAsync().ConfigureAwait(false) as byte[];
        }

        /// <summary>The resource type of that name (Image, Background, Cdart, Trailer), or null.</summary>
        public static ResourcesType GetRessourceType(string name)
        {
            // Synchronous; matches the name exactly under SQLite's default comparison, so case
            // must agree, and the Name read back is the one matched.
            using var connection = new SQLiteConnection(ConnectionString);
            connection.Open();
            using var command = new SQLiteCommand("SELECT Id, Name FROM ResourcesType WHERE Name=@param1", connection);
            _ = command.Parameters.AddWithValue("@param1", name);
            using var reader = command.ExecuteReader();
            return reader.Read() ? new ResourcesType { Id = reader.GetString(0), Name = reader.GetString(1) } : null;
        }

        /// <summary>The Id, Name, Image row of table (FileFormat, BookFormat, AspectRatio, AudioType) with that name, or null.</summary>
        public static async Task<FileFormat> GetNamedImage(string table, string name)
        {
            // The table name comes from the caller; the name is matched without regard to case and
            // the first match is returned.
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand($"SELECT Id, Name, Image FROM {table} WHERE Name=@param1 COLLATE NOCASE LIMIT 1", connection);
            _ = command.Parameters.AddWithValue("@param1", name);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            return await reader.ReadAsync().ConfigureAwait(false) ? ResultsToFileFormat(reader) : null;
        }

        /// <summary>The language whose display, short or long name is name (any case), or null.</summary>
        public static async Task<Language> GetLanguageByName(string name)
        {
            // Any of the three names may match, each without regard to case; LIMIT 1 returns the
            // first row that does.
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand(@"SELECT Id, ShortName, LongName, DisplayName, Image FROM Language
                                                    WHERE DisplayName=@param1 COLLATE NOCASE OR ShortName=@param1 COLLATE NOCASE OR LongName=@param1 COLLATE NOCASE
                                                    LIMIT 1", connection);
            _ = command.Parameters.AddWithValue("@param1", name);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            return await reader.ReadAsync().ConfigureAwait(false) ? ToLanguage(reader, 0) : null;
        }

        /// <summary>The publisher (editor, studio) table of each type.</summary>
        public static string GetPublisherTable(EntityType entityType)
        {
            // Movie and Series share Movie_Studio; every other type, including Apps, Books, Games
            // and Nds, falls to App_Editor.
            switch (entityType)
            {
                case EntityType.Movie:
                case EntityType.Series: return "Movie_Studio";
                case EntityType.Music: return "Music_Studio";
                case EntityType.XXX: return "XXX_Studio";
                default: return "App_Editor";
            }
        }

        #endregion

        #region Instance members

        /// <summary>
        /// Returns the item's tags through Item_MetaData; the INNER JOIN drops links whose tag is
        /// missing, and each tag gets ItemId from the argument.
        /// </summary>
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

        /// <summary>
        /// Every tag, sorted by name, with no item set on them.
        /// </summary>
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

        /// <summary>Inserts a tag (giving it an Id when it has none) or updates the stored one; the name is trimmed.</summary>
        public async Task AddMetaData(MetaData item)
        {
            // Trimming first means the name stored and the name left on the item are the same.
            item.Name = item.Name?.Trim();
            if (string.IsNullOrWhiteSpace(item.Id))
                item.Id = Guid.NewGuid().ToString();
            // MetaDataServices gives a new tag its Id before saving it, so an unknown Id is inserted.
            const string commandString = @"INSERT INTO MetaData (Id, Name, Category) VALUES(@param1,@param2,@param3)
                                           ON CONFLICT(Id) DO UPDATE SET Name=@param2, Category=@param3";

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
            // entity.Id must already be set; the NOT EXISTS guard makes a repeated call insert
            // nothing.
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
            // Null adds nothing; AddLanguage gives a new language its Id and stores it before the
            // subtitle row refers to item.Id.
            if (item == null)
                return;

            AddLanguage(item);
            using var connection = new SQLiteConnection(ConnectionString);
            connection.Open();
            // No duplicate check: each call adds a row with a fresh GUID, even for a language the
            // item already has.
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

            // AddLanguage returns at once for a null language or one with an Id, so only a new
            // language is inserted here.
            AddLanguage(item.Language);
            using var connection = new SQLiteConnection(ConnectionString);
            connection.Open();
            // An audio type without an Id is looked up by exact name so an existing one is reused;
            // only when none exists is a new row made.
            if (item.AudioType != null && string.IsNullOrWhiteSpace(item.AudioType.Id))
            {
                using var find = new SQLiteCommand("SELECT Id FROM AudioType WHERE Name=@param1", connection);
                _ = find.Parameters.AddWithValue("@param1", item.AudioType.Name);
                var id = find.ExecuteScalar();
                // ExecuteScalar gives null when no row matches and DBNull when the row's Id is
                // NULL; either leads to the insert branch.
                if (id != null && id != DBNull.Value)
                    item.AudioType.Id = Convert.ToString(id);
                else
                    AddNamedImageAsync("AudioType", null, item.AudioType.Name, item.AudioType.Image, newId => item.AudioType.Id = newId).GetAwaiter().GetResult();
            }

            // Each call adds one row with a fresh GUID; a missing language or audio type is stored
            // as NULL through DBNull.
            using var command = new SQLiteCommand("INSERT INTO Movie_Audio (Id, Movie_Id, Language_Id, Audio_Id) VALUES(@param1,@param2,@param3,@param4)", connection);
            _ = command.Parameters.AddWithValue("@param1", Guid.NewGuid().ToString());
            _ = command.Parameters.AddWithValue("@param2", itemId);
            _ = command.Parameters.AddWithValue("@param3", item.Language?.Id ?? (object)DBNull.Value);
            _ = command.Parameters.AddWithValue("@param4", item.AudioType?.Id ?? (object)DBNull.Value);
            _ = command.ExecuteNonQuery();
        }

        /// <summary>
        /// Exact name match, first row only; Path and MediaTypeId may come back null, Name is read
        /// without a check.
        /// </summary>
        public async Task<Media> GetMediaByName(string name)
        {
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand("SELECT Id, Name, Path, MediaType_Id FROM Media WHERE Name=@param1 LIMIT 1", connection);
            _ = command.Parameters.AddWithValue("@param1", name);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            if (!await reader.ReadAsync().ConfigureAwait(false))
                return null;
            return new Media { Id = reader.GetString(0), Name = reader.GetString(1), Path = reader.IsDBNull(2) ? null : reader.GetString(2),
                               MediaTypeId = reader.IsDBNull(3) ? null : reader.GetString(3) };
        }

        /// <summary>Sets one foreign key of one item row (null unlinks it).</summary>
        public void UpdateMain(string table, string id, string foreignKey, string value)
        {
            // Table and foreign key column go into the SQL text; a null value is bound as DBNull
            // so the column is set to NULL.
            using var connection = new SQLiteConnection(ConnectionString);
            connection.Open();
            using var command = new SQLiteCommand($"UPDATE {table} SET {foreignKey}=@param2 WHERE Id=@param1", connection);
            _ = command.Parameters.AddWithValue("@param1", id);
            _ = command.Parameters.AddWithValue("@param2", (object)value ?? DBNull.Value);
            _ = command.ExecuteNonQuery();
        }

        /// <summary>
        /// All publishers of the given table, sorted by name, returned as an IList of Publisher
        /// objects.
        /// </summary>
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
            // Null both when no type has that name and when its Id is NULL; otherwise the Id as a
            // string.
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
            // The UPDATE runs first; only when it touches no row is the key inserted, so a stored
            // key is never added twice by this method.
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

        /// <summary>Inserts a media (no Id yet) or updates its name, path and media type.</summary>
        public async Task AddMedia(Media item)
        {
            // A blank Id means a new row with a fresh GUID that is set on the item; a set Id
            // updates name, path and media type of that row.
            string commandString;
            if (string.IsNullOrWhiteSpace(item.Id))
            {
                item.Id = Guid.NewGuid().ToString();
                commandString = "INSERT INTO Media (Id, Name, Path, MediaType_Id) VALUES(@param1,@param2,@param3,@param4)";
            }
            else
                commandString = "UPDATE Media SET Name=@param2, Path=@param3, MediaType_Id=@param4 WHERE Id=@param1";

            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand(commandString, connection);
            _ = command.Parameters.AddWithValue("@param1", item.Id);
            _ = command.Parameters.AddWithValue("@param2", item.Name);
            _ = command.Parameters.AddWithValue("@param3", item.Path);
            _ = command.Parameters.AddWithValue("@param4", item.MediaTypeId);
            _ = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Rows with a NULL name are left out and the rest are sorted.
        /// </summary>
        public async Task<List<string>> GetMediaTypes()
        {
            var items = new List<string>();
            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            using var command = new SQLiteCommand("SELECT Name FROM MediaType WHERE Name IS NOT NULL ORDER BY Name", connection);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
                items.Add(reader.GetString(0));
            return items;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Only a language without an Id is inserted; one with an Id is left untouched, so existing
        /// languages are never updated here.
        /// </summary>
        internal static void AddLanguage(Language item)
        {
            if (item == null || !string.IsNullOrWhiteSpace(item.Id))
                return;

            // The Id is set on the object before the insert, so callers read it right after this
            // method returns.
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
            // setId is called only on the insert path, before the command runs, so the caller's
            // object already holds the new Id even while the insert is still pending.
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

        /// <summary>
        /// Reads five columns from first onward (Id, ShortName, LongName, DisplayName, Image);
        /// every call in this class passes 0.
        /// </summary>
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

        /// <summary>
        /// Reads Id, Name and Category from columns 0 to 2; only Category may be NULL.
        /// </summary>
        private static MetaData ToMetaData(DbDataReader reader)
        {
            return new MetaData
            {
                Id = reader.GetString(0),
                Name = reader.GetString(1),
                Category = reader.IsDBNull(2) ? null : reader.GetString(2)
            };
        }

        /// <summary>The genre table of each type and the table linking it to the items.</summary>
        private static (string Genre, string Link, string ItemColumn, string GenreColumn) GetGenreTables(EntityType entityType)
        {
            // Games and Nds share GamezType, and Movie and Series share Movie_Genre, each with its
            // own link table; column names differ per type, such as Movie's MovieGenre without
            // _Id.
            switch (entityType)
            {
                case EntityType.Apps: return ("AppType", "Apps_AppType", "Apps_Id", "AppType_Id");
                case EntityType.Books: return ("BookType", "Books_BookType", "Books_Id", "BookType_Id");
                case EntityType.Games: return ("GamezType", "Gamez_GamezType", "Gamez_Id", "GamezType_Id");
                case EntityType.Movie: return ("Movie_Genre", "Movie_MovieGenre", "Movie_Id", "MovieGenre");
                case EntityType.Music: return ("Music_Genre", "Music_MusicGenre", "Music_Id", "MusicGenre_Id");
                case EntityType.Nds: return ("GamezType", "Nds_GamezType", "Nds_Id", "GamezType_Id");
                case EntityType.Series: return ("Movie_Genre", "Series_MovieGenre", "Series_Id", "Genre_Id");
                case EntityType.XXX: return ("XXX_Genre", "XXX_XXXGenre", "XXX_Id", "Genre_Id");
                // Types without genres throw here, so any method going through this map fails for
                // them.
                default: throw new ArgumentOutOfRangeException(nameof(entityType));
            }
        }

        /// <summary>
        /// The links table and its item column per type; unmapped types throw.
        /// </summary>
        private static (string Table, string Column) GetLinksTable(EntityType entityType)
        {
            switch (entityType)
            {
                case EntityType.Apps: return ("App_Links", "Apps_Id");
                case EntityType.Books: return ("Book_Links", "Books_Id");
                case EntityType.Games: return ("Gamez_Links", "Gamez_Id");
                case EntityType.Movie: return ("Movie_Links", "Movie_Id");
                case EntityType.Music: return ("Music_Links", "Music_Id");
                case EntityType.Nds: return ("Nds_Links", "Nds_Id");
                case EntityType.Series: return ("Series_Links", "Series_Id");
                case EntityType.XXX: return ("XXX_Links", "XXX_Id");
                default: throw new ArgumentOutOfRangeException(nameof(entityType));
            }
        }

        /// <summary>The item table of each collection type.</summary>
        internal static string GetItemTable(EntityType entityType)
        {
            // Series maps to its season table, so Series counts, Ids, flags and covers are those
            // of season rows; other types give null.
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

        /// <summary>
        /// Inserts the item's row into table, or updates it when its Id is stored: the columns
        /// every item table has, then the kind's own. Returns the Id (a new one for a new item).
        /// </summary>
        internal static async Task<string> SaveItemRow(string table, MyCollectionsData entity, params (string Column, object Value)[] kindColumns)
        {
            // A new item gets its GUID before the columns are built, so the Id column and the
            // returned value agree.
            if (string.IsNullOrWhiteSpace(entity.Id))
                entity.Id = Guid.NewGuid().ToString();
            // Id must stay first: the update clause below skips the first column. entity.Media
            // must be set, and a missing AddedDate is stored as the current time.
            var columns = new (string Column, object Value)[]
            {
                ("Id", entity.Id), ("Title", entity.Title), ("BarCode", entity.BarCode), ("Media_Id", entity.Media.Id),
                ("Description", entity.Description), ("Comments", entity.Comments), ("FileName", entity.FileName),
                ("FilePath", entity.FilePath), ("AddedDate", entity.AddedDate ?? DateTime.Now), ("ReleaseDate", entity.ReleaseDate),
                ("Rating", entity.MyRating), ("PublicRating", entity.PublicRating), ("NumID", entity.NumId), ("IsDeleted", entity.IsDeleted),
                ("IsWhish", entity.IsWhish), ("IsComplete", entity.IsComplete), ("Watched", entity.Watched),
                ("ToBeDeleted", entity.ToBeDeleted), ("ToWatch", entity.ToWatch), ("smallCover", entity.Cover)
            }.Concat(kindColumns).ToArray();

            using var connection = new SQLiteConnection(ConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            // Column names and parameter names come from the same array order: with the 20 shared
            // columns and one kind column the parameters run @param0 to @param20, and "excluded"
            // in the update refers to the values of the attempted insert.
            using var command = new SQLiteCommand(
                $"INSERT INTO {table} ({string.Join(", ", columns.Select(column => column.Column))}) " +
                $"VALUES ({string.Join(", ", columns.Select((_, index) => "@param" + index))}) " +
                $"ON CONFLICT(Id) DO UPDATE SET {string.Join(", ", columns.Skip(1).Select(column => column.Column + "=excluded." + column.Column))}",
                connection);
            // Null values are bound as DBNull so those columns are stored as NULL.
            for (var index = 0; index < columns.Length; index++)
                _ = command.Parameters.AddWithValue("@param" + index, columns[index].Value ?? DBNull.Value);
            _ = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            return entity.Id;
        }

        /// <summary>
        /// Reads an Apps or Nds row (their tables differ only in their seventh column, kindColumn,
        /// which readKind puts on the item), with its links, pictures, publisher, genres, language
        /// and tags when getChild.
        /// </summary>
        internal static async Task<T> GetItemRow<T>(EntityType entityType, string kindColumn, string id, bool getChild, Action<T, DbDataReader> readKind)
            where T : MyCollectionsData, new()
        {
            // The type must have an item table; the query selects 23 columns of the item row and
            // Media.Name as column 23, and the kind column sits at index 6.
            var table = GetItemTable(entityType);
            T item = null;
            // The using block closes this connection before the child lookups, each of which opens
            // its own.
            using (var connection = new SQLiteConnection(ConnectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                using var command = new SQLiteCommand($@"SELECT {table}.Id, {table}.Title, {table}.BarCode, {table}.Editor_Id, {table}.Media_Id, {table}.Language_Id, {table}.{kindColumn},
                                                               {table}.Description, {table}.Comments, {table}.FileName, {table}.FilePath, {table}.AddedDate, {table}.ReleaseDate,
                                                               {table}.Rating, {table}.PublicRating, {table}.NumID, {table}.IsDeleted, {table}.IsWhish, {table}.IsComplete,
                                                               {table}.Watched, {table}.ToBeDeleted, {table}.ToWatch, {table}.smallCover, Media.Name
                                                        FROM {table}
                                                        INNER JOIN Media ON ({table}.Media_Id = Media.Id)
                                                        WHERE {table}.Id=@param1;", connection);
                _ = command.Parameters.AddWithValue("@param1", id);
                // SingleRow tells the provider only one row is wanted; Id is unique so at most one
                // matches.
                using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false);
                if (await reader.ReadAsync().ConfigureAwait(false))
                {
                    // Id, Title, Media Id and Media.Name are read without null checks; every other
                    // column is copied only when not NULL, leaving the property's default
                    // otherwise.
                    item = new T
                    {
                        Id = reader.GetString(0),
                        Title = reader.GetString(1),
                        Media = new Media { Id = reader.GetString(4), Name = reader.GetString(23) }
                    };
                    if (!reader.IsDBNull(2)) item.BarCode = reader.GetString(2);
                    // Publisher and language get only their Id here; the full rows are read below
                    // when getChild is set.
                    if (!reader.IsDBNull(3)) item.Publisher = new Publisher { Id = reader.GetString(3) };
                    if (!reader.IsDBNull(5)) item.Language = new Language { Id = reader.GetString(5) };
                    // readKind is called only when the kind column is not NULL, and reads column 6
                    // itself from the reader.
                    if (!reader.IsDBNull(6)) readKind(item, reader);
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
                }
            }

            // Child lookups run only for an item that was found and when getChild is set, each on
            // its own connection.
            if (item != null && getChild)
            {
                var (links, linksColumn) = GetLinksTable(entityType);
                var (ressources, ressourcesColumn) = DalRessources.GetTable(entityType);
                var (genreTable, linkTable, itemColumn, genreColumn) = GetGenreTables(entityType);
                item.Links = await GetLinks(links, linksColumn, item.Id).ConfigureAwait(false);
                item.Ressources = await GetRessources(ressources, ressourcesColumn, item.Id).ConfigureAwait(false);
                // The stored Id is swapped for the full publisher row; if that row is gone the
                // publisher becomes null.
                if (item.Publisher != null)
                    item.Publisher = await GetPublisher(item.Publisher.Id, GetPublisherTable(entityType), "Id").ConfigureAwait(false);
                item.Genres = await GetGenres(genreTable, linkTable, itemColumn, item.Id, genreColumn).ConfigureAwait(false);
                if (item.Language != null)
                    item.Language = await GetLanguageById(item.Language.Id).ConfigureAwait(false);
                // GetMetaDatas is an instance member, so it is reached through the single
                // instance.
                item.MetaDatas = await GetInstance.GetMetaDatas(item.Id).ConfigureAwait(false);
            }

            return item;
        }

        #endregion
    }
}
