/*
 * Reads and writes book records in a SQLite database, and every call opens its own connection from
 * the shared static connection string and closes it when done. Writes go through Add, which first
 * upserts an optional book format and then the book row under a process-wide semaphore; the flag
 * setters each change a single column. Reads return either full Books entities, built by ToObject
 * and optionally completed with links, resources, publisher, artists, genres, language, format and
 * metadata by GetChild, or lighter ThumbItem rows, built by ToThumb from the fixed column layouts
 * in the public constants. Purge removes a book's dependent rows before the book itself and then
 * asks Dal to drop publisher, format and artist records the book left orphaned.
 */
using myCollections.Data.SqlLite;
using myCollections.Utils;
using myCollections.Utils.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace myCollections.Data.Dals
{
    /// <summary>
    /// Many members are static and the rest are reached through the single GetInstance object, so
    /// both kinds of call share the same static connection string and semaphore. No method keeps a
    /// connection between calls: each creates and disposes its own.
    /// </summary>
    internal class DalBooks : IDisposable
    {

        /// <summary>
        /// Assigned once in the static constructor, and it is the only instance because the
        /// instance constructor is private.
        /// </summary>
        private static readonly DalBooks DalBooksInstance;
        /// <summary>
        /// It has an initial and maximum count of one, so at most one Add runs at a time across all
        /// callers in the process. It is static and lives as long as the type.
        /// </summary>
        private static readonly SemaphoreSlim AddBookSemaphore;
        /// <summary>
        /// Every query method reads this value when it opens a connection. A new value set through
        /// ConnectionString affects only connections opened after the assignment.
        /// </summary>
        private static string _connectionString;
        /// <summary>
        /// Thumbnail column list with genres and metadata folded into comma lists by GROUP_CONCAT.
        /// Its 21 positions (0 to 20) must stay in the order ToThumb reads them, and a query using
        /// it needs GROUP BY Books.Id to yield one row per book instead of one aggregated row.
        /// </summary>
        public const string ConstBooksThumbWithGenreAndMetadata = @"  Books.Id, Books.Title, AddedDate, IsDeleted, Rating, Description, ToBeDeleted, Media.Name,
                                                                      IsWhish, IsComplete, IsRead, ToRead, FileName, FilePath,  GROUP_CONCAT(DISTINCT BookType.DisplayName) AS GroupedName, 
                                                                      PublicRating, Books.NumID, Books.SerieTitle, Books.SerieNumber, GROUP_CONCAT(DISTINCT MetaData.Name) AS MetaData, BarCode ";

        /// <summary>
        /// Has the same 21 positions as the list above, but the genre comes from a single BookType
        /// row without aggregation. A literal 'None' holds the metadata slot so that BarCode stays
        /// at index 20.
        /// </summary>
        public const string ConstBooksThumbWithoutMetaData = @"  Books.Id, Books.Title, AddedDate, IsDeleted, Rating, Description, ToBeDeleted, Media.Name,
                                                                      IsWhish, IsComplete, IsRead, ToRead, FileName, FilePath,  BookType.DisplayName AS GroupedName, 
                                                                      PublicRating, Books.NumID, Books.SerieTitle, Books.SerieNumber, 'None', BarCode";

        /// <summary>
        /// Literals fill both the genre slot (14) and the metadata slot (19), so every later column
        /// stays at the index ToThumb expects even though BookType and MetaData are not joined.
        /// </summary>
        public const string ConstBooksThumbWithoutMetaDataAndGenre = @"  Books.Id, Books.Title, AddedDate, IsDeleted, Rating, Description, ToBeDeleted, Media.Name,
                                                                      IsWhish, IsComplete, IsRead, ToRead, FileName, FilePath,  'None', 
                                                                      PublicRating, Books.NumID, Books.SerieTitle, Books.SerieNumber, 'None', BarCode";

        /// <summary>
        /// Appended after one of the thumbnail lists, it places the artist name at index 21 and the
        /// job name at index 22. ToThumb reads index 21 and does not read 22.
        /// </summary>
        public const string ConstBookThumbArtistPart = ", Artist.FulleName, Job.Name ";
        /// <summary>
        /// Adds the publisher name, which ToThumb reads at index 23, so it must come after
        /// ConstBookThumbArtistPart for that index to line up.
        /// </summary>
        public const string ConstBookThumbPublisherPart = ", App_Editor.Name ";

        /// <summary>
        /// Full-entity column list whose order matches the indices ToObject reads. Media.Name sits
        /// at 24, between ToRead at 23 and PublicRating at 25, so any query using this list must
        /// join Media.
        /// </summary>
        private const string ConstBooks = @" Books.Id, Books.Title, Books.BarCode, Books.Editor_Id, Books.Format_Id, Books.Media_Id, Books.Language_Id, Books.ISBN,
                                             Books.NbrPages, Books.IsRead, Books.IsDeleted, Books.IsWhish, Books.IsComplete, Books.Description, Books.FileName,
                                             Books.FilePath, Books.AddedDate, Books.ReleaseDate, Books.ToBeDeleted, Books.Rating, Books.Comments, Books.Rated,
                                             Books.smallCover, Books.ToRead, Media.Name,Books.PublicRating, Books.NumID, Books.SerieTitle, Books.SerieNumber ";

        #region Properties

        /// <summary>
        /// The backing field is static, so a new value redirects every later call to that database,
        /// whether the call goes through GetInstance or a static method.
        /// </summary>
        public static string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value; }
        }

        #endregion Properties

        #region ctor

        /// <summary>
        /// The runtime runs this once, before any static member is used, and that includes the
        /// ConnectionString setter. So when the instance is built here, _connectionString has not
        /// yet been assigned.
        /// </summary>
        static DalBooks()
        {
            DalBooksInstance = new DalBooks();
            AddBookSemaphore = new SemaphoreSlim(1, 1);
        }

        private DalBooks()
        {
            // Because of that ordering, this branch is taken during type initialisation and
            // Dal.ConnectionString becomes the starting value. A later ConnectionString assignment
            // can still replace it.
            if (string.IsNullOrWhiteSpace(_connectionString))
                _connectionString = Dal.ConnectionString;
        }
        public static DalBooks GetInstance => DalBooksInstance;

        #endregion ctor

        #region Method
        /// <summary>
        /// There is nothing to release, since every connection, command and reader is disposed
        /// inside the method that created it.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Inserts a book or updates it. A null entity returns without touching the database. The
        /// semaphore serializes callers, so two concurrent calls with the same Id cannot both pass
        /// the existence check and both insert. An entity with a blank Id receives a new GUID on
        /// entity.Id, and the caller can read it afterwards.
        /// </summary>
        public static async Task Add(Books entity)
        {
            if (entity == null)
                return;

            // Acquired before the try block so that the finally only releases a slot that was
            // actually taken. If WaitAsync threw inside the try, Release would raise the count
            // above one.
            await AddBookSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {

                string commandString;
                // The format is written first, on its own connection, because the book row stores
                // FileFormat.Id in Format_Id. For a new format, the GUID created just below is the
                // value @param5 later binds.
                if (entity.FileFormat != null)
                {
                    // A blank Id means a new format: the entity itself gets a GUID and an INSERT
                    // is chosen. Otherwise the row's Name and Image are overwritten. An Id that
                    // matches no row makes the UPDATE change nothing.
                    if (string.IsNullOrWhiteSpace(entity.FileFormat.Id))
                    {
                        entity.FileFormat.Id = Guid.NewGuid().ToString();
                        commandString = @"INSERT INTO BookFormat(Id, Name, Image)
                                  VALUES(@param1,@param2,@param3)";
                    }
                    else
                        commandString = @"UPDATE BookFormat 
                                  SET Name=@param2,Image=@param3
                                  WHERE Id=@param1";

                    // These using declarations end at the close of the if block, so the format
                    // connection is closed before the book connection below is opened.
                    using var connection = new SQLiteConnection(_connectionString);
                    await connection.OpenAsync().ConfigureAwait(false);
                    using var command = new SQLiteCommand(commandString, connection);
                    _ = command.Parameters.AddWithValue("@param1", entity.FileFormat.Id);
                    _ = command.Parameters.AddWithValue("@param2", entity.FileFormat.Name);
                    _ = command.Parameters.AddWithValue("@param3", entity.FileFormat.Image);
                    _ = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                using var bookConnection = new SQLiteConnection(_connectionString);
                await bookConnection.OpenAsync().ConfigureAwait(false);

                // A book becomes an insert in two ways: its Id is blank and is replaced by a new
                // GUID, or its Id is supplied but no row has it yet. Example: an entity that
                // arrives with Id set but was never saved fails the SELECT 1 check and is inserted
                // under that Id, instead of an UPDATE that would match zero rows.
                var isNewBook = string.IsNullOrWhiteSpace(entity.Id);
                if (isNewBook)
                {
                    entity.Id = Guid.NewGuid().ToString();
                }
                else
                {
                    using var existsCommand = new SQLiteCommand("SELECT 1 FROM Books WHERE Id=@param1 LIMIT 1", bookConnection);
                    _ = existsCommand.Parameters.AddWithValue("@param1", entity.Id);
                    var result = await existsCommand.ExecuteScalarAsync().ConfigureAwait(false);
                    // ExecuteScalarAsync returns null when the query produces no row, and a DBNull
                    // result is treated as absent as well.
                    isNewBook = result == null || result == DBNull.Value;
                }

                // Both statements use the same 28 parameter names, so one block of bindings serves
                // either statement. In the UPDATE, @param1 only appears in the WHERE clause as the
                // key.
                if (isNewBook)
                {
                    commandString = @"INSERT INTO Books(Id, Title, BarCode, Editor_Id, Format_Id, Media_Id, Language_Id, ISBN, NbrPages, IsRead,
                                                            IsDeleted, IsWhish, IsComplete, Description, FileName, FilePath, AddedDate, ReleaseDate,
                                                            ToBeDeleted, Rating, Comments, Rated, smallCover,ToRead, PublicRating,NumID, SerieTitle, SerieNumber)
                                          VALUES(@param1,@param2,@param3,@param4,@param5,@param6,@param7,@param8,@param9,@param10,
                                                 @param11,@param12,@param13,@param14,@param15,@param16,@param17,@param18,@param19,@param20,@param21,@param22,
                                                 @param23,@param24,@param25,@param26,@param27,@param28)";
                }
                else
                {
                    commandString = @"UPDATE Books 
                                          SET Title=@param2,BarCode=@param3,Editor_Id=@param4,Format_Id=@param5,Media_Id=@param6,Language_Id=@param7,
                                              ISBN=@param8, NbrPages=@param9, IsRead=@param10, IsDeleted=@param11, IsWhish=@param12, 
                                              IsComplete=@param13, Description=@param14, FileName=@param15, FilePath=@param16, AddedDate=@param17, 
                                              ReleaseDate=@param18, ToBeDeleted=@param19, Rating=@param20, Comments=@param21,Rated=@param22,
                                              smallCover=@param23, ToRead=@param24,PublicRating=@param25,NumID=@param26,SerieTitle=@param27,SerieNumber=@param28
                                              WHERE Id=@param1";
                }

                // Bindings go by name, not position, so each AddWithValue below must use the
                // placeholder that the chosen statement expects for that column.
                using var bookCommand = new SQLiteCommand(commandString, bookConnection);
                _ = bookCommand.Parameters.AddWithValue("@param1", entity.Id);
                _ = bookCommand.Parameters.AddWithValue("@param2", entity.Title);
                _ = bookCommand.Parameters.AddWithValue("@param3", entity.BarCode);

                // A missing publisher, format or language is written as DBNull, so the foreign-key
                // column holds SQL NULL. ToObject reads that NULL back as no Publisher, FileFormat
                // or Language.
                if (entity.Publisher != null)
                    _ = bookCommand.Parameters.AddWithValue("@param4", entity.Publisher.Id);
                else
                    _ = bookCommand.Parameters.AddWithValue("@param4", DBNull.Value);

                if (entity.FileFormat != null)
                    _ = bookCommand.Parameters.AddWithValue("@param5", entity.FileFormat.Id);
                else
                    _ = bookCommand.Parameters.AddWithValue("@param5", DBNull.Value);

                // Media has no null branch: entity.Media must be set before the call. Otherwise
                // the exception thrown here goes to the catch below, where it is logged and
                // rethrown.
                _ = bookCommand.Parameters.AddWithValue("@param6", entity.Media.Id);

                if (entity.Language != null)
                    _ = bookCommand.Parameters.AddWithValue("@param7", entity.Language.Id);
                else
                    _ = bookCommand.Parameters.AddWithValue("@param7", DBNull.Value);

                _ = bookCommand.Parameters.AddWithValue("@param8", entity.Isbn);
                _ = bookCommand.Parameters.AddWithValue("@param9", entity.NbrPages);
                // Watched is stored in the IsRead column, and ToWatch, further down, is stored in
                // ToRead. ToObject reads those columns back into the same two properties.
                _ = bookCommand.Parameters.AddWithValue("@param10", entity.Watched);
                _ = bookCommand.Parameters.AddWithValue("@param11", entity.IsDeleted);
                _ = bookCommand.Parameters.AddWithValue("@param12", entity.IsWhish);
                _ = bookCommand.Parameters.AddWithValue("@param13", entity.IsComplete);
                _ = bookCommand.Parameters.AddWithValue("@param14", entity.Description);
                _ = bookCommand.Parameters.AddWithValue("@param15", entity.FileName);
                _ = bookCommand.Parameters.AddWithValue("@param16", entity.FilePath);
                _ = bookCommand.Parameters.AddWithValue("@param17", entity.AddedDate);
                _ = bookCommand.Parameters.AddWithValue("@param18", entity.ReleaseDate);
                _ = bookCommand.Parameters.AddWithValue("@param19", entity.ToBeDeleted);
                _ = bookCommand.Parameters.AddWithValue("@param20", entity.MyRating);
                _ = bookCommand.Parameters.AddWithValue("@param21", entity.Comments);
                _ = bookCommand.Parameters.AddWithValue("@param22", entity.Rated);
                // Cover is the small cover blob kept in the Books row itself. GetCover reads it
                // back without building a full entity.
                _ = bookCommand.Parameters.AddWithValue("@param23", entity.Cover);
                _ = bookCommand.Parameters.AddWithValue("@param24", entity.ToWatch);



                _ = bookCommand.Parameters.AddWithValue("@param25", entity.PublicRating);
                _ = bookCommand.Parameters.AddWithValue("@param26", entity.NumId);
                _ = bookCommand.Parameters.AddWithValue("@param27", entity.SerieTitle);
                _ = bookCommand.Parameters.AddWithValue("@param28", entity.SerieNumber);
                // Only this one statement writes the book row. The format write above ran on its
                // own, so if this statement fails, a format change that was already saved stays
                // saved.
                _ = await bookCommand.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The title is logged for context, and the exception is then rethrown so callers
                // still see the original error.
                Util.LogException(ex, entity.Title, true);
                throw;
            }
            finally
            {
                // Runs on both success and failure, and gives back the single slot so the next
                // waiting Add can proceed.
                _ = AddBookSemaphore.Release();
            }

        }

        /// <summary>
        /// Fills related data into a book whose Publisher, Language and FileFormat are stubs
        /// holding only an Id, as ToObject leaves them, and the lookups run one after another. Each
        /// stub is reloaded only if it exists, so a book without one keeps null. items.Id must be
        /// set. getArtistCredits is passed unchanged to DalArtist.GetArtists.
        /// </summary>
        public static async Task GetChild(Books items, bool getArtistCredits)
        {
            // The table and column names passed here point Dal's shared link and resource helpers
            // at the book-specific tables, keyed by Books_Id.
            items.Links = await Dal.GetLinks("Book_Links", "Books_Id", items.Id).ConfigureAwait(false);
            items.Ressources = await Dal.GetRessources("Books_Ressources", "Books_Id", items.Id).ConfigureAwait(false);
            if (items.Publisher != null)
                items.Publisher = await Dal.GetPublisher(items.Publisher.Id, "App_Editor", "Id").ConfigureAwait(false);

            items.Artists = await DalArtist.GetArtists(items.Id, EntityType.Books, getArtistCredits, false).ConfigureAwait(false);
            items.Genres = await Dal.GetGenres("BookType", "Books_BookType", "Books_Id", items.Id, "BookType_Id").ConfigureAwait(false);
            if (items.Language != null)
                items.Language = await Dal.GetLanguageById(items.Language.Id).ConfigureAwait(false);
            if (items.FileFormat != null)
                items.FileFormat = await GetBookFormatById(items.FileFormat.Id).ConfigureAwait(false);
            // Metadata goes through Dal's instance rather than a static helper, and is keyed by
            // the book Id like the other lookups.
            items.MetaDatas = await Dal.GetInstance.GetMetaDatas(items.Id).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns thumbnails for every book whose title is shared with at least one other book.
        /// The inner query groups by title and keeps titles counted more than once, and the join
        /// back to Books returns every copy. Example: titles Dune, Dune and Emma give GRP = {Dune},
        /// so both Dune rows come back and Emma does not. Grouping uses SQLite's default binary
        /// comparison, so Dune and dune count as different titles.
        /// </summary>
        public async Task<IList> GetDupe()
        {
            var items = new ThumbItems();
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            // The genre and metadata positions hold the literal 'None', as in
            // ConstBooksThumbWithoutMetaDataAndGenre, so no genre or metadata tables are joined.
            var commandString = @"SELECT   Books.Id, Books.Title, AddedDate, IsDeleted, Rating, Description, ToBeDeleted, Media.Name,
                                                                      IsWhish, IsComplete, IsRead, ToRead, FileName, FilePath,  'None', 
                                                                      PublicRating, Books.NumID, Books.SerieTitle, Books.SerieNumber, 'None', BarCode
                                   FROM
                                        (Select Books.Title
                                         From Books
                                         Group By Books.Title
                                         Having (Count(Books.Title) > 1)) AS GRP
                                   INNER JOIN Books ON Books.TITLE = GRP.TITLE  
                                   INNER JOIN Media ON (Books.Media_Id = Media.Id);";
            using var command = new SQLiteCommand(commandString, connection);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            if (reader.HasRows)
                while (await reader.ReadAsync().ConfigureAwait(false))
                    items.Add(DalBooks.ToThumb(reader));
            return items;
        }

        /// <summary>
        /// Returns each series title once, trimmed, and ordered without regard to case. NULL and
        /// blank titles are filtered out in SQL. Example: ' Foundation', 'Foundation' and
        /// 'foundation' become two values, Foundation and foundation, because DISTINCT compares
        /// case-sensitively and only the ORDER BY uses NOCASE.
        /// </summary>
        public async Task<IList<string>> GetSerieTitles()
        {
            var items = new List<string>();
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            var commandString =
            @"SELECT DISTINCT TRIM(SerieTitle)
                                               FROM Books
                                               WHERE SerieTitle IS NOT NULL
                                                 AND TRIM(SerieTitle) <> ''
                                               ORDER BY TRIM(SerieTitle) COLLATE NOCASE;";

            using var command = new SQLiteCommand(commandString, connection);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            if (reader.HasRows)
                while (await reader.ReadAsync().ConfigureAwait(false))
                    if (!reader.IsDBNull(0))
                        items.Add(reader.GetString(0));

            return items;
        }

        /// <summary>
        /// Loads one book together with its child data. There is no ORDER BY, so the row returned
        /// is whichever one SQLite yields first. An empty table gives null. ToObject runs with its
        /// default getLastId of true, so a book without a NumID gets one from
        /// Dal.GetLastCollectionNumber.
        /// </summary>
        public async Task<Books> GetFirst()
        {
            Books items = null;
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            var commandString = @"SELECT  Books.Id, Books.Title, Books.BarCode, Books.Editor_Id, Books.Format_Id, Books.Media_Id, Books.Language_Id, Books.ISBN,
                                             Books.NbrPages, Books.IsRead, Books.IsDeleted, Books.IsWhish, Books.IsComplete, Books.Description, Books.FileName,
                                             Books.FilePath, Books.AddedDate, Books.ReleaseDate, Books.ToBeDeleted, Books.Rating, Books.Comments, Books.Rated,
                                             Books.smallCover, Books.ToRead, Media.Name,Books.PublicRating, Books.NumID, Books.SerieTitle, Books.SerieNumber 
                                   FROM Books
                                   INNER JOIN Media ON (Books.Media_Id = Media.Id)
                                   LIMIT 1;";
            using var command = new SQLiteCommand(commandString, connection);
            using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false);
            if (reader.HasRows)
            {
                _ = await reader.ReadAsync().ConfigureAwait(false);
                items = await ToObject(reader).ConfigureAwait(false);
            }
            // Child data is loaded only after the row has been mapped, and artist credits are not
            // requested.
            if (items != null)
                await GetChild(items, false).ConfigureAwait(false);

            return items;
        }

        /// <summary>
        /// Loads one book by Id, or returns null when no row matches. getLastId is passed to
        /// ToObject and decides whether a missing NumID is filled from the collection counter.
        /// getChild decides whether GetChild loads related data, which it does with artist credits
        /// off.
        /// </summary>
        public static async Task<Books> Get(string id, bool getLastId, bool getChild)
        {
            Books items = null;
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            var commandString = @"SELECT  Books.Id, Books.Title, Books.BarCode, Books.Editor_Id, Books.Format_Id, Books.Media_Id, Books.Language_Id, Books.ISBN,
                                             Books.NbrPages, Books.IsRead, Books.IsDeleted, Books.IsWhish, Books.IsComplete, Books.Description, Books.FileName,
                                             Books.FilePath, Books.AddedDate, Books.ReleaseDate, Books.ToBeDeleted, Books.Rating, Books.Comments, Books.Rated,
                                             Books.smallCover, Books.ToRead, Media.Name,Books.PublicRating, Books.NumID, Books.SerieTitle, Books.SerieNumber 
                                   FROM Books
                                   INNER JOIN Media ON (Books.Media_Id = Media.Id)
                                   WHERE Books.Id=@param1;";
            using var command = new SQLiteCommand(commandString, connection);
            _ = command.Parameters.AddWithValue("@param1", id);
            using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false);
            if (reader.HasRows)
            {
                _ = await reader.ReadAsync().ConfigureAwait(false);
                items = await ToObject(reader, getLastId).ConfigureAwait(false);
            }
            if (items != null && getChild)
                await GetChild(items, false).ConfigureAwait(false);

            return items;
        }

        /// <summary>
        /// Returns the small cover stored in the book row, or null when the book is absent or has
        /// no cover. Only that one column is selected, so no Books entity is built.
        /// </summary>
        public async Task<byte[]> GetCover(string id)
        {
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            var commandString = @"SELECT Books.smallCover
                                   FROM Books
                                   WHERE Books.Id=@param1;";
            using var command = new SQLiteCommand(commandString, connection);
            _ = command.Parameters.AddWithValue("@param1", id);
            using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false);
            if (reader.HasRows)
            {
                _ = await reader.ReadAsync().ConfigureAwait(false);
                if (!reader.IsDBNull(0))
                    return (byte[])reader.GetValue(0);
            }

            return null;
        }

        /// <summary>
        /// Returns the Books_Ressources blob marked IsDefault=1 for the book. SingleRow means only
        /// the first match is read if several resources are flagged as default. Returns null when
        /// none is flagged or the blob is NULL.
        /// </summary>
        public async Task<byte[]> GetBigCover(string id)
        {
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            var commandString = @"SELECT Books_Ressources.Ressource as BigCover
                                  FROM Books_Ressources
                                  WHERE Books_Ressources.IsDefault=1 and Books_Ressources.Books_Id=@param1;";
            using var command = new SQLiteCommand(commandString, connection);
            _ = command.Parameters.AddWithValue("@param1", id);
            using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false);
            if (reader.HasRows)
            {
                _ = await reader.ReadAsync().ConfigureAwait(false);
                if (!reader.IsDBNull(0))
                    return (byte[])reader.GetValue(0);
            }

            return null;
        }

        /// <summary>
        /// Builds full entities for all books, without child data. Passing false to ToObject keeps
        /// a missing NumID null instead of making one counter lookup per row.
        /// </summary>
        public async Task<IList> Gets()
        {
            var items = new List<Books>();
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            var commandString = @"SELECT  Books.Id, Books.Title, Books.BarCode, Books.Editor_Id, Books.Format_Id, Books.Media_Id, Books.Language_Id, Books.ISBN,
                                             Books.NbrPages, Books.IsRead, Books.IsDeleted, Books.IsWhish, Books.IsComplete, Books.Description, Books.FileName,
                                             Books.FilePath, Books.AddedDate, Books.ReleaseDate, Books.ToBeDeleted, Books.Rating, Books.Comments, Books.Rated,
                                             Books.smallCover, Books.ToRead, Media.Name,Books.PublicRating, Books.NumID, Books.SerieTitle, Books.SerieNumber 
                                   FROM  Books
                                   INNER JOIN Media ON (Books.Media_Id = Media.Id);";
            using var command = new SQLiteCommand(commandString, connection);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            if (reader.HasRows)
                while (await reader.ReadAsync().ConfigureAwait(false))
                    items.Add(await ToObject(reader, false).ConfigureAwait(false));
            return items;
        }
        public static async Task<bool> Gets(string mediaName, string filePath, string fileName)
        {
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            var commandString = @"SELECT 1
                                         FROM Books
                                         INNER JOIN Media ON (Books.Media_Id = Media.Id)
                                         WHERE Media.Name = @param1 AND Books.FileName = @param2 AND Books.FilePath = @param3
                                         LIMIT 1;";
            using var command = new SQLiteCommand(commandString, connection);
            _ = command.Parameters.AddWithValue("@param1", mediaName);
            _ = command.Parameters.AddWithValue("@param2", fileName);
            _ = command.Parameters.AddWithValue("@param3", filePath);
            using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false);
            // HasRows alone answers the question, and LIMIT 1 stops the search at the first match.
            return reader.HasRows;
        }

        /// <summary>
        /// Returns full entities for one media name, matched exactly, without child data. ToObject
        /// runs with its default getLastId of true, so each row without a NumID costs one extra
        /// call to Dal.GetLastCollectionNumber.
        /// </summary>
        public async Task<IList> GetByMedia(string mediaName)
        {
            var items = new List<Books>();
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            var commandString = @"SELECT  Books.Id, Books.Title, Books.BarCode, Books.Editor_Id, Books.Format_Id, Books.Media_Id, Books.Language_Id, Books.ISBN,
                                             Books.NbrPages, Books.IsRead, Books.IsDeleted, Books.IsWhish, Books.IsComplete, Books.Description, Books.FileName,
                                             Books.FilePath, Books.AddedDate, Books.ReleaseDate, Books.ToBeDeleted, Books.Rating, Books.Comments, Books.Rated,
                                             Books.smallCover, Books.ToRead, Media.Name,Books.PublicRating, Books.NumID, Books.SerieTitle, Books.SerieNumber 
                                   FROM  Books
                                   INNER JOIN Media ON (Books.Media_Id = Media.Id)
                                   WHERE Media.Name = @param1;";
            using var command = new SQLiteCommand(commandString, connection);
            _ = command.Parameters.AddWithValue("@param1", mediaName);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            if (reader.HasRows)
                while (await reader.ReadAsync().ConfigureAwait(false))
                    items.Add(await ToObject(reader).ConfigureAwait(false));
            return items;
        }

        /// <summary>
        /// Builds a set of 'path|name' keys for one media, so many files can be checked against it
        /// in memory instead of with one query each. Keys compare without regard to case. Example:
        /// FilePath C:\Books and FileName Dune.epub give C:\Books|Dune.epub, which also matches
        /// c:\books|dune.epub; a NULL path gives |Dune.epub. Callers must build their keys with the
        /// same order and separator.
        /// </summary>
        public static async Task<HashSet<string>> GetExistingKeysByMedia(string mediaName)
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            var commandString = @"SELECT Books.FilePath, Books.FileName
                                           FROM Books
                                           INNER JOIN Media ON (Books.Media_Id = Media.Id)
                                           WHERE Media.Name = @param1;";
            using var command = new SQLiteCommand(commandString, connection);
            _ = command.Parameters.AddWithValue("@param1", mediaName);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            // No HasRows check is needed here, because ReadAsync simply returns false at once when
            // the result is empty.
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var path = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                var name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                _ = keys.Add(path + "|" + name);
            }

            return keys;
        }

        /// <summary>
        /// Counts books linked to the genre with this display name. A null or empty name returns 0
        /// without opening a connection. COUNT always yields one row, so a genre with no books also
        /// gives 0. Books whose Title is NULL are not counted.
        /// </summary>
        public async Task<int> GetCountByType(string strGenre)
        {
            var number = 0;
            if (string.IsNullOrEmpty(strGenre))
                return number;
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            var commandString = @"SELECT Count(Books.Title)
                                       FROM Books_BookType
                                       INNER JOIN Books ON (Books_BookType.Books_Id = Books.Id)
                                       INNER JOIN BookType ON (Books_BookType.BookType_Id = BookType.Id)
                                       WHERE BookType.DisplayName =@param1;";
            using var command = new SQLiteCommand(commandString, connection);
            _ = command.Parameters.AddWithValue("@param1", strGenre);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            if (reader.HasRows)
            {
                _ = await reader.ReadAsync().ConfigureAwait(false);
                number = reader.GetInt32(0);
            }

            return number;
        }

        /// <summary>
        /// Builds one thumbnail for a book Id. The query uses GROUP_CONCAT with no GROUP BY, so all
        /// joined genre, artist and metadata rows for the book fold into one row, and the artist
        /// and job values come from one of those rows. When no book matches, the aggregate still
        /// returns a single row of NULLs, and ToThumb turns it into null because column 0 is NULL.
        /// </summary>
        public static async Task<ThumbItem> GetThumb(string id)
        {
            ThumbItem items = null;
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            var commandString = @"SELECT   Books.Id, Books.Title, AddedDate, IsDeleted, Rating, Description, ToBeDeleted, Media.Name,
                                                                      IsWhish, IsComplete, IsRead, ToRead, FileName, FilePath,  GROUP_CONCAT(DISTINCT BookType.DisplayName) AS GroupedName, 
                                                                      PublicRating, Books.NumID, Books.SerieTitle, Books.SerieNumber, GROUP_CONCAT(DISTINCT MetaData.Name) AS MetaData, BarCode  , Artist.FulleName, Job.Name 
                                   FROM Books

                                   LEFT JOIN Books_BookType ON (Books.Id = Books_BookType.Books_Id)
                                   LEFT JOIN BookType ON (Books_BookType.BookType_Id = BookType.Id)
                                   
                                   LEFT OUTER JOIN Book_Artist_Job ON (Books.Id=Book_Artist_Job.Book_Id)
                                   LEFT OUTER JOIN Artist ON (Book_Artist_Job.Artist_Id = Artist.Id)
                                   LEFT OUTER JOIN Job ON (Book_Artist_Job.Job_Id = Job.Id)

                                   LEFT JOIN Item_MetaData ON (Books.Id =Item_MetaData.Item_Id)
                                   LEFT JOIN MetaData ON (Item_MetaData.MetaData_Id = MetaData.Id)     
                                   
                                   INNER JOIN Media ON (Books.Media_Id = Media.Id)
                                   WHERE Books.Id=@param1;";
            using var command = new SQLiteCommand(commandString, connection);
            _ = command.Parameters.AddWithValue("@param1", id);
            using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false);
            if (reader.HasRows)
            {
                _ = await reader.ReadAsync().ConfigureAwait(false);
                items = ToThumb(reader);
            }

            return items;
        }

        /// <summary>
        /// Returns one thumbnail per book. GROUP BY Books.Id collapses the rows multiplied by the
        /// genre, artist and metadata joins, and GROUP_CONCAT(DISTINCT) keeps each genre or
        /// metadata name once. Example: a book with genres Fantasy and Drama and two authors joins
        /// to four rows, which become one row listing both genres and the name of one author. The
        /// LEFT joins keep books that lack genres, artists, metadata or a publisher.
        /// </summary>
        public static async Task<ThumbItems> GetThumbs()
        {
            var items = new ThumbItems();
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            var commandString = @"SELECT   Books.Id, Books.Title, AddedDate, IsDeleted, Rating, Description, ToBeDeleted, Media.Name,
                                                                      IsWhish, IsComplete, IsRead, ToRead, FileName, FilePath,  GROUP_CONCAT(DISTINCT BookType.DisplayName) AS GroupedName, 
                                                                      PublicRating, Books.NumID, Books.SerieTitle, Books.SerieNumber, GROUP_CONCAT(DISTINCT MetaData.Name) AS MetaData, BarCode  , Artist.FulleName, Job.Name  , App_Editor.Name 
                                   FROM Books

                                   LEFT JOIN Books_BookType ON (Books.Id = Books_BookType.Books_Id)
                                   LEFT JOIN BookType ON (Books_BookType.BookType_Id = BookType.Id)

                                   LEFT OUTER JOIN Book_Artist_Job ON (Books.Id=Book_Artist_Job.Book_Id)
                                   LEFT OUTER JOIN Artist ON (Book_Artist_Job.Artist_Id = Artist.Id)
                                   LEFT OUTER JOIN Job ON (Book_Artist_Job.Job_Id = Job.Id)

                                   LEFT JOIN Item_MetaData ON (Books.Id =Item_MetaData.Item_Id)
                                   LEFT JOIN MetaData ON (Item_MetaData.MetaData_Id = MetaData.Id)    
                                   LEFT JOIN App_Editor ON (Books.Editor_Id = App_Editor.Id)    

                                   INNER JOIN Media ON (Books.Media_Id = Media.Id)
                                   GROUP BY Books.Id;";

            using var command = new SQLiteCommand(commandString, connection);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            if (reader.HasRows)
                while (await reader.ReadAsync().ConfigureAwait(false))
                    items.Add(DalBooks.ToThumb(reader));
            return items;
        }

        /// <summary>
        /// Returns thumbnails for a comma-separated list of book Ids. Each piece is trimmed of
        /// spaces and surrounding single or double quotes, and empty pieces are dropped. Example:
        /// the input 'a1', "b2" ,, yields a1 and b2. A null or blank string gives an empty list.
        /// </summary>
        public async Task<ThumbItems> GetLoans(string ids)
        {
            var items = new ThumbItems();
            var idList = string.IsNullOrWhiteSpace(ids)
                ? new List<string>()
                : ids.Split(',').Select(x => x.Trim().Trim('\'', '"')).Where(x => x.Length > 0).ToList();
            // Only placeholder names enter the SQL text. Example: two Ids produce @id0,@id1, and
            // the loop below binds each value to the placeholder with the same index.
            var idParams = string.Join(",", idList.Select((x, i) => "@id" + i));
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            // Built from the shared constants, so its column layout matches what ToThumb reads.
            // GROUP BY Books.Id returns one row for each requested book that exists.
            var commandString = $@"SELECT {DalBooks.ConstBooksThumbWithGenreAndMetadata} {DalBooks.ConstBookThumbArtistPart} 
                                   FROM Books

                                   LEFT JOIN Books_BookType ON (Books.Id = Books_BookType.Books_Id)
                                   LEFT JOIN BookType ON (Books_BookType.BookType_Id = BookType.Id)

                                   LEFT OUTER JOIN Book_Artist_Job ON (Books.Id=Book_Artist_Job.Book_Id)
                                   LEFT OUTER JOIN Artist ON (Book_Artist_Job.Artist_Id = Artist.Id)
                                   LEFT OUTER JOIN Job ON (Book_Artist_Job.Job_Id = Job.Id)

                                   LEFT JOIN Item_MetaData ON (Books.Id =Item_MetaData.Item_Id)
                                   LEFT JOIN MetaData ON (Item_MetaData.MetaData_Id = MetaData.Id)         

                                   INNER JOIN Media ON (Books.Media_Id = Media.Id)
                                   WHERE Books.Id in ({idParams})
                                   GROUP BY Books.Id;";
            using var command = new SQLiteCommand(commandString, connection);
            for (var i = 0; i < idList.Count; i++)
                _ = command.Parameters.AddWithValue("@id" + i, idList[i]);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            if (reader.HasRows)
                while (await reader.ReadAsync().ConfigureAwait(false))
                    items.Add(DalBooks.ToThumb(reader));
            return items;
        }

        /// <summary>
        /// Collects thumbnails in two queries on one connection: first books that have at least one
        /// genre link, then books with none. Together they cover every book that has a media row.
        /// The first query does not aggregate, so a book appears once for each distinct combination
        /// of genre and artist/job, with one genre name per row. Example: a book in Fantasy and
        /// Drama with one author yields two thumbnails.
        /// </summary>
        public async Task<IList> GetThumbByTypes()
        {
            var items = new ThumbItems();
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            var commandString = @"SELECT Distinct   Books.Id, Books.Title, AddedDate, IsDeleted, Rating, Description, ToBeDeleted, Media.Name,
                                                                      IsWhish, IsComplete, IsRead, ToRead, FileName, FilePath,  BookType.DisplayName AS GroupedName, 
                                                                      PublicRating, Books.NumID, Books.SerieTitle, Books.SerieNumber, 'None', BarCode , Artist.FulleName, Job.Name 
                                   FROM Books

                                   LEFT OUTER JOIN Book_Artist_Job ON (Books.Id=Book_Artist_Job.Book_Id)
                                   LEFT OUTER JOIN Artist ON (Book_Artist_Job.Artist_Id = Artist.Id)
                                   LEFT OUTER JOIN Job ON (Book_Artist_Job.Job_Id = Job.Id)

                                   INNER JOIN BookType ON BookType.Id = Books_BookType.BookType_Id
                                   INNER JOIN Books_BookType ON Books_BookType.Books_Id = Books.Id

                                   INNER JOIN Media ON (Books.Media_Id = Media.Id)";
            // The first command and its reader are disposed at the end of this block, which frees
            // the connection for the second query.
            using (var command = new SQLiteCommand(commandString, connection))
            {
                using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
                if (reader.HasRows)
                    while (await reader.ReadAsync().ConfigureAwait(false))
                        items.Add(DalBooks.ToThumb(reader));
            }

            // NOT EXISTS selects the books that have no Books_BookType link, which the INNER joins
            // of the first query leave out. Their genre slot holds the literal 'None'.
            commandString = @"SELECT   Books.Id, Books.Title, AddedDate, IsDeleted, Rating, Description, ToBeDeleted, Media.Name,
                                                                      IsWhish, IsComplete, IsRead, ToRead, FileName, FilePath,  'None', 
                                                                      PublicRating, Books.NumID, Books.SerieTitle, Books.SerieNumber, 'None', BarCode , Artist.FulleName, Job.Name 
                                   FROM Books
                                   
                                   LEFT OUTER JOIN Book_Artist_Job ON (Books.Id=Book_Artist_Job.Book_Id)
                                   LEFT OUTER JOIN Artist ON (Book_Artist_Job.Artist_Id = Artist.Id)
                                   LEFT OUTER JOIN Job ON (Book_Artist_Job.Job_Id = Job.Id)
                                   
                                   INNER JOIN Media ON (Books.Media_Id = Media.Id)
                                   WHERE NOT EXISTS (SELECT * 
	                                                 FROM [Books_BookType]
	                                                 WHERE [Books].[Id] = [Books_BookType].[Books_Id]);";
            using (var command = new SQLiteCommand(commandString, connection))
            {
                using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
                if (reader.HasRows)
                    while (await reader.ReadAsync().ConfigureAwait(false))
                        items.Add(DalBooks.ToThumb(reader));
            }

            return items;
        }

        /// <summary>
        /// Permanently removes a book, and a null item does nothing. Resource, link and artist-job
        /// rows go first, then the Books row. Only after that are the publisher, the format and
        /// each artist passed to Dal for removal if nothing refers to them any more. These checks
        /// use the Publisher, FileFormat and Artists already on the item, so if Artists is null no
        /// artist is checked.
        /// </summary>
        public async Task Purge(Books item)
        {
            if (item == null)
                return;

            await Dal.DeleteById("Books_Ressources", "Books_Id", item.Id).ConfigureAwait(false);
            await Dal.DeleteById("Book_Links", "Books_Id", item.Id).ConfigureAwait(false);
            await Dal.DeleteById("Book_Artist_Job", "Book_Id", item.Id).ConfigureAwait(false);
            await Dal.DeleteById("Books", "Id", item.Id).ConfigureAwait(false);
            // This runs after the Books row has been deleted, so this book no longer counts as a
            // reference to its publisher or format.
            if (item.Publisher != null)
                Dal.DeleteOrphelans("App_Editor", item.Publisher.Id, "Books", "Editor_Id");
            if (item.FileFormat != null)
                Dal.DeleteOrphelans("BookFormat", item.FileFormat.Id, "Books", "Format_Id");
            if (item.Artists != null)
            {
                foreach (var artist in item.Artists)
                    Dal.DeleteOrphelanArtist(artist.Id);
            }
        }

        /// <summary>
        /// Sets only the ToBeDeleted flag and leaves the row in place; Purge is what deletes data.
        /// An Id that matches no row changes nothing and raises no error. Failures are logged with
        /// no title and then rethrown.
        /// </summary>
        public async Task SetDeleted(string id, bool toBeDeleted)
        {
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync().ConfigureAwait(false);
                var commandString = @"UPDATE Books 
                                          SET ToBeDeleted=@param2
                                          WHERE id=@param1";
                using var command = new SQLiteCommand(commandString, connection);
                _ = command.Parameters.AddWithValue("@param1", id);
                _ = command.Parameters.AddWithValue("@param2", toBeDeleted);
                _ = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Util.LogException(ex, string.Empty, true);
                throw;
            }
        }

        /// <summary>
        /// Writes toWatch to the ToRead column, which is the column Add fills from ToWatch and
        /// ToThumb reads at index 11.
        /// </summary>
        public async Task SetToWatch(string id, bool toWatch)
        {
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync().ConfigureAwait(false);
                var commandString = @"UPDATE Books 
                                          SET ToRead=@param2
                                          WHERE Id=@param1";
                using var command = new SQLiteCommand(commandString, connection);
                _ = command.Parameters.AddWithValue("@param1", id);
                _ = command.Parameters.AddWithValue("@param2", toWatch);
                _ = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Util.LogException(ex, string.Empty, true);
                throw;
            }
        }

        /// <summary>
        /// Writes watched to the IsRead column, which is the column Add fills from Watched and
        /// ToThumb reads at index 10.
        /// </summary>
        public async Task SetWatched(string id, bool watched)
        {
            try
            {
                using var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync().ConfigureAwait(false);
                var commandString = @"UPDATE Books 
                                          SET IsRead=@param2
                                          WHERE Id=@param1";
                using var command = new SQLiteCommand(commandString, connection);
                _ = command.Parameters.AddWithValue("@param1", id);
                _ = command.Parameters.AddWithValue("@param2", watched);
                _ = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Util.LogException(ex, string.Empty, true);
                throw;
            }
        }

        /// <summary>
        /// Maps the current reader row, laid out as in the thumbnail constants, to a ThumbItem.
        /// Returns null when column 0 is NULL, as with an aggregate query that found no book.
        /// Optional columns fall back to empty strings or null. Title, AddedDate, IsDeleted,
        /// ToBeDeleted, Media.Name, IsWhish, IsComplete and ToRead are read with no NULL check.
        /// </summary>
        public static ThumbItem ToThumb(System.Data.Common.DbDataReader reader)
        {
            if (reader.IsDBNull(0))
                return null;

            var path = string.Empty;
            int? rating = null;
            if (!reader.IsDBNull(4))
                rating = reader.GetInt32(4);

            var description = string.Empty;
            if (!reader.IsDBNull(5))
                description = reader.GetString(5);

            var isRead = false;
            if (!reader.IsDBNull(10))
                isRead = reader.GetBoolean(10);

            // A file path is built only when FilePath (13) and FileName (12) are both non-blank.
            // Example: C:\Books and Dune.epub combine to C:\Books\Dune.epub, while a missing name
            // leaves the path empty.
            if (!reader.IsDBNull(13) && !reader.IsDBNull(12))
                if (!string.IsNullOrWhiteSpace(reader.GetString(13)) && !string.IsNullOrWhiteSpace(reader.GetString(12)))
                    path = Path.Combine(reader.GetString(13), reader.GetString(12));

            // Tidies the GROUP_CONCAT text in two steps: doubled commas are collapsed, then a
            // space is added after each comma. Example: Fantasy,,Drama becomes Fantasy,Drama and
            // then Fantasy, Drama.
            var genreName = string.Empty;
            if (!reader.IsDBNull(14))
            {
                genreName = reader.GetString(14);
                genreName = genreName.Replace(",,", ",");
                genreName = genreName.Replace(",", ", ");
            }

            double? publicRating = null;
            if (!reader.IsDBNull(15))
                publicRating = reader.GetDouble(15);
            int? numId = null;
            if (!reader.IsDBNull(16))
                numId = reader.GetInt32(16);

            var serieTitle = string.Empty;
            if (!reader.IsDBNull(17))
                serieTitle = reader.GetString(17);

            int? serieNumber = null;
            if (!reader.IsDBNull(18))
                serieNumber = reader.GetInt32(18);

            string metaDataName = string.Empty;
            if (!reader.IsDBNull(19))
                metaDataName = reader.GetString(19);

            string barCode = string.Empty;
            if (!reader.IsDBNull(20))
                barCode = reader.GetString(20);

            var artistName = string.Empty;
            if (!reader.IsDBNull(21))
                artistName = reader.GetString(21);

            var publisherName = string.Empty;
            // Index 23 is the publisher name added by ConstBookThumbPublisherPart. Index 22, the
            // job name, is skipped.
            if (!reader.IsDBNull(23))
                publisherName = reader.GetString(23);

            var title = reader.GetString(1);
            var id = reader.GetString(0);
            var addedDate = reader.GetDateTime(2);
            int? runtime = null;
            var originalTitle = string.Empty;
            var isDeleted = reader.GetBoolean(3);

            // The integer rating is widened to double for ThumbItem, so 4 becomes 4.0, and it
            // stays null when no rating is stored.
            double? note = rating != null ? (double)rating : (double?)null;

            // Fields that books lack, such as runtime and original title, are passed as null or
            // empty strings. EntityType.Books marks the thumbnail's source.
            return new ThumbItem(title, id, addedDate, runtime, originalTitle, isDeleted, EntityType.Books, note, publicRating, description,
                reader.GetBoolean(6), reader.GetString(7), reader.GetBoolean(8), reader.GetBoolean(9), isRead, genreName,
                string.Empty, artistName, reader.GetBoolean(11), path, numId, string.Empty,
                serieTitle, serieNumber, metaDataName, string.Empty, publisherName, barCode);

        }

        /// <summary>
        /// Builds a Books entity from the current row, laid out as in ConstBooks. Id, Title,
        /// Media_Id and Media.Name are read with no NULL check. Other columns are set only when
        /// they are non-NULL, so otherwise the entity keeps its defaults. Publisher, FileFormat and
        /// Language become stubs holding only an Id, which GetChild later replaces with full
        /// records.
        /// </summary>
        private static async Task<Books> ToObject(System.Data.Common.DbDataReader reader, bool getLastId = true)
        {
            var item = new Books
            {
                Id = reader.GetString(0),
                Title = reader.GetString(1),
            };

            if (!reader.IsDBNull(2))
                item.BarCode = reader.GetString(2);
            if (!reader.IsDBNull(3))
                item.Publisher = new Publisher { Id = reader.GetString(3) };
            if (!reader.IsDBNull(4))
                item.FileFormat = new FileFormat { Id = reader.GetString(4) };

            item.Media = new Media { Id = reader.GetString(5), Name = reader.GetString(24) };

            if (!reader.IsDBNull(6))
                item.Language = new Language { Id = reader.GetString(6) };
            if (!reader.IsDBNull(7))
                item.Isbn = reader.GetString(7);
            if (!reader.IsDBNull(8))
                item.NbrPages = reader.GetInt32(8);
            if (!reader.IsDBNull(9))
                item.Watched = reader.GetBoolean(9);
            if (!reader.IsDBNull(10))
                item.IsDeleted = reader.GetBoolean(10);
            if (!reader.IsDBNull(11))
                item.IsWhish = reader.GetBoolean(11);
            if (!reader.IsDBNull(12))
                item.IsComplete = reader.GetBoolean(12);
            if (!reader.IsDBNull(13))
                item.Description = reader.GetString(13);
            if (!reader.IsDBNull(14))
                item.FileName = reader.GetString(14);
            if (!reader.IsDBNull(15))
                item.FilePath = reader.GetString(15);
            if (!reader.IsDBNull(16))
                item.AddedDate = reader.GetDateTime(16);
            if (!reader.IsDBNull(17))
                item.ReleaseDate = reader.GetDateTime(17);
            if (!reader.IsDBNull(18))
                item.ToBeDeleted = reader.GetBoolean(18);
            if (!reader.IsDBNull(19))
                item.MyRating = reader.GetInt32(19);
            if (!reader.IsDBNull(20))
                item.Comments = reader.GetString(20);
            if (!reader.IsDBNull(21))
                item.Rated = reader.GetInt32(21);
            if (!reader.IsDBNull(22))
                item.Cover = (byte[])reader.GetValue(22);
            if (!reader.IsDBNull(23))
                item.ToWatch = reader.GetBoolean(23);
            if (!reader.IsDBNull(25))
                item.PublicRating = reader.GetDouble(25);
            // When NumID is NULL and getLastId is true, the number comes from
            // Dal.GetLastCollectionNumber for books. It is set on the entity only and is not
            // written back to the row here.
            if (!reader.IsDBNull(26))
                item.NumId = reader.GetInt32(26);
            else if (getLastId)
                item.NumId = await Dal.GetLastCollectionNumber(EntityType.Books).ConfigureAwait(false);

            if (!reader.IsDBNull(27))
                item.SerieTitle = reader.GetString(27);
            if (!reader.IsDBNull(28))
                item.SerieNumber = reader.GetInt32(28);

            return item;
        }

        /// <summary>
        /// Follows the same insert-or-update rule as the format step in Add: a blank Id gets a new
        /// GUID on the item and an INSERT, and any other Id has its Name and Image updated. Unlike
        /// Add, it does not take AddBookSemaphore.
        /// </summary>
        public async Task AddBookFormat(FileFormat item)
        {
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            string commandString;
            if (string.IsNullOrWhiteSpace(item.Id))
            {
                item.Id = Guid.NewGuid().ToString();
                commandString = @"INSERT INTO BookFormat (Id,Name,Image)
                                      VALUES(@param1,@param2,@param3)";
            }
            else
                commandString = @"UPDATE BookFormat 
                                      SET Name=@param2,Image=@param3
                                      WHERE Id=@param1";


            using var command = new SQLiteCommand(commandString, connection);
            _ = command.Parameters.AddWithValue("@param1", item.Id);
            _ = command.Parameters.AddWithValue("@param2", item.Name);
            _ = command.Parameters.AddWithValue("@param3", item.Image);

            _ = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Returns every format row, with Id, Name and Image selected in the order
        /// Dal.ResultsToFileFormat reads them. An empty table gives an empty list.
        /// </summary>
        public async Task<IEnumerable<FileFormat>> GetBookFormatList()
        {
            var items = new List<FileFormat>();
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            var commandString = @"SELECT BookFormat.Id, BookFormat.Name, BookFormat.Image
                                         FROM BookFormat";

            using var command = new SQLiteCommand(commandString, connection);
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            if (reader.HasRows)
                while (await reader.ReadAsync().ConfigureAwait(false))
                    items.Add(Dal.ResultsToFileFormat(reader));
            return items;
        }

        /// <summary>
        /// Looks up a format by exact name and returns the first matching row, or null if none
        /// matches.
        /// </summary>
        public async Task<FileFormat> GetBookFormatByName(string name)
        {
            FileFormat item = null;
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            var commandString = @"SELECT BookFormat.Id, BookFormat.Name, BookFormat.Image
                                        FROM BookFormat
                                        WHERE BookFormat.Name=@param1;";
            using var command = new SQLiteCommand(commandString, connection);
            _ = command.Parameters.AddWithValue("@param1", name);
            System.Data.Common.DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            if (reader.HasRows)
            {
                _ = await reader.ReadAsync().ConfigureAwait(false);
                item = Dal.ResultsToFileFormat(reader);
            }

            // The reader is closed and disposed by these explicit calls; the connection and
            // command are disposed by their using declarations when the method returns.
            reader.Close();
            reader.Dispose();
            return item;
        }

        /// <summary>
        /// Used by GetChild to replace a FileFormat stub with the full record. It returns null when
        /// the Id has no row, and that null then replaces the stub.
        /// </summary>
        private static async Task<FileFormat> GetBookFormatById(string id)
        {
            FileFormat item = null;
            using var connection = new SQLiteConnection(_connectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            var commandString = @"SELECT BookFormat.Id, BookFormat.Name, BookFormat.Image
                                         FROM BookFormat
                                         WHERE BookFormat.Id=@param1;";
            using var command = new SQLiteCommand(commandString, connection);
            _ = command.Parameters.AddWithValue("@param1", id);
            using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false);
            if (reader.HasRows)
            {
                _ = await reader.ReadAsync().ConfigureAwait(false);
                item = Dal.ResultsToFileFormat(reader);
            }

            return item;
        }

        #endregion Method
    }
}
