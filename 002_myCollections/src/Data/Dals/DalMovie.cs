/*
 * Reads and writes movie records in a SQLite database, holding one connection string shared by
 * every method. Add saves a movie and its subtitle and audio rows in one transaction and lets only
 * one save run at a time. The full-record queries list columns in a fixed order that ToObject
 * reads by position. GetChild then fills the related collections and swaps the Id-only publisher,
 * format and aspect objects for full ones. The thumbnail queries build their column lists from the
 * shared constants, and ToThumb reads those by position, so the constants and ToThumb must stay in
 * step.
 */
using myCollections.Data.SqlLite;
using myCollections.Utils;
using myCollections.Utils.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace myCollections.Data.Dals
{
    /// <summary>
    /// One instance is built by the static constructor and handed out through GetInstance. Many
    /// members are static and read the static connection string directly, so they work without that
    /// instance.
    /// </summary>
    class DalMovie : IDisposable
    {
        #region properties

        /// <summary>
        /// Thumbnail columns used with GROUP BY Movie.Id. Genre names and metadata names are each
        /// collapsed into one comma-separated value, at positions 18 and 23. ToThumb reads
        /// positions 0 to 24 in this order, so a column must not be inserted or moved without
        /// changing ToThumb too.
        /// </summary>
        public const string ConstMovieThumbWithGenreAndMetadata = "  Movie.Id, Movie.Title, Movie.AddedDate, Movie.Runtime, Movie.OriginalTitle, Movie.IsDeleted, Movie.Imdb, Movie.AlloCine, Movie.Rating, Movie.Description, Movie.TobeDeleted, Media.Name, \r\n                                                   Movie.IsWhish, Movie.IsComplete,Movie.Seen, Movie.ToWatch, Movie.FileName, Movie.FilePath, \r\n                                                   GROUP_CONCAT(DISTINCT Movie_Genre.DisplayName) AS GroupedName, Movie.PublicRating, Movie.NumID, Movie.OldFileName, Movie.OldFilePath,\r\n                                                   GROUP_CONCAT(DISTINCT MetaData.Name) AS MetaData, BarCode ";
        /// <summary>
        /// Same positions as the grouped list, but position 18 holds one genre display name per row
        /// and position 23 is the literal 'None'. A movie with several genres therefore yields one
        /// row per genre.
        /// </summary>
        public const string ConstMovieThumbWithoutMetaData = "  Movie.Id, Movie.Title, Movie.AddedDate, Movie.Runtime, Movie.OriginalTitle, Movie.IsDeleted, Movie.Imdb, Movie.AlloCine, Movie.Rating, Movie.Description, Movie.TobeDeleted, Media.Name, \r\n                                                   Movie.IsWhish, Movie.IsComplete,Movie.Seen, Movie.ToWatch, Movie.FileName, Movie.FilePath, \r\n                                                   Movie_Genre.DisplayName, Movie.PublicRating, Movie.NumID, Movie.OldFileName, Movie.OldFilePath,'None',BarCode";
        /// <summary>
        /// Same positions again, with the literal 'None' at both 18 and 23, for queries that join
        /// neither genres nor metadata.
        /// </summary>
        public const string ConstMovieThumbWithoutMetaDataAndGenre = "  Movie.Id, Movie.Title, Movie.AddedDate, Movie.Runtime, Movie.OriginalTitle, Movie.IsDeleted, Movie.Imdb, Movie.AlloCine, Movie.Rating, Movie.Description, Movie.TobeDeleted, Media.Name, \r\n                                                   Movie.IsWhish, Movie.IsComplete,Movie.Seen, Movie.ToWatch, Movie.FileName, Movie.FilePath, \r\n                                                   'None', Movie.PublicRating, Movie.NumID, Movie.OldFileName, Movie.OldFilePath,'None',BarCode";
        /// <summary>
        /// Appended after a thumbnail list, so the first and last name land at indexes 25 and 26,
        /// where ToThumb reads them.
        /// </summary>
        public const string ConstMovieThumbArtistPart = ", Artist.FirstName, Artist.LastName, Job.Name ";
        /// <summary>
        /// Full-record column list in the order ToObject reads: Media.Name is at 29, PublicRating
        /// at 30, NumID at 31, and OldFileName and OldFilePath at 32 and 33, which ToObject does
        /// not read.
        /// </summary>
        private const string ConstMovie = " Movie.Id, Movie.Studio_Id, Movie.Media_Id, Movie.FileFormat_Id, Movie.AspectRatio_Id, Movie.Title, Movie.BarCode, Movie.Imdb,\r\n                                            Movie.AlloCine, Movie.Rating, Movie.Description, Movie.Runtime, Movie.Tagline, Movie.Rated, Movie.ReleaseDate, Movie.Seen,\r\n                                            Movie.IsDeleted, Movie.IsWhish, Movie.IsComplete, Movie.FileName, Movie.AddedDate, Movie.FilePath, Movie.OriginalTitle,\r\n                                            Movie.TobeDeleted, Movie.Comments, Movie.Country, Movie.smallCover, Movie.ToWatch, Movie.Goofs, Media.Name,Movie.PublicRating, Movie.NumID , Movie.OldFileName, Movie.OldFilePath";

        /// <summary>
        /// Created once in the static constructor and returned by GetInstance.
        /// </summary>
        private static readonly DalMovie DalMovieInstance;
        /// <summary>
        /// Semaphore with one slot, shared by every caller of Add in the process, so movie saves
        /// run one after another.
        /// </summary>
        private static readonly SemaphoreSlim AddMovieSemaphore;
        /// <summary>
        /// Static, so setting it through any path changes the database used by all static and
        /// instance methods alike.
        /// </summary>
        private static string _connectionString;

        /// <summary>
        /// Any access to this property runs the static constructor first, so the instance
        /// constructor has already run before a value set here takes effect. A value set here then
        /// replaces whatever was copied from Dal.
        /// </summary>
        public static string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value; }
        }

        #endregion properties

        #region Constructors and Destructors

        /// <summary>
        /// Runs once, before the first use of any static member, and builds the single instance and
        /// the semaphore used by Add.
        /// </summary>
        static DalMovie()
        {
            DalMovieInstance = new DalMovie();
            AddMovieSemaphore = new SemaphoreSlim(1, 1);
        }

        private DalMovie()
        {
            // Falls back to the general Dal connection string only when none was set, so a value
            // assigned earlier is kept.
            if (string.IsNullOrWhiteSpace(_connectionString)) _connectionString = Dal.ConnectionString;
        }

        public static DalMovie GetInstance
        {
            get { return DalMovieInstance; }
        }

        /// <summary>
        /// Holds no resources of its own; each method opens and disposes its own connection.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        #endregion Constructors and Destructors

        #region Methodes

        /// <summary>
        /// Saves a movie, inserting or updating by Id, then replaces its subtitle and audio rows.
        /// Lookup rows and the movie row are written first so the child rows can refer to their
        /// Ids. All of it shares one transaction, so a failure leaves the database as it was.
        /// Errors are logged with the movie title and rethrown.
        /// </summary>
        public async Task Add(Movie entity)
        {
            // A null movie is ignored, and the semaphore is never taken for it.
            if (entity == null) return;

            // The wait sits outside the try so that Release in finally runs only when the slot was
            // actually acquired.
            await AddMovieSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                using (var connection = new SQLiteConnection(_connectionString))
                {
                    await connection.OpenAsync().ConfigureAwait(false);

                    using (var transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            // File format and aspect ratio go first because the movie row stores
                            // their Ids. A new one gets its Id here and is inserted before the
                            // movie refers to it.
                            await EnsureFileFormatAsync(entity.FileFormat, connection, transaction).ConfigureAwait(false);
                            await EnsureAspectRatioAsync(entity.AspectRatio, connection, transaction).ConfigureAwait(false);
                            // Assigns entity.Id when it is blank, so the child inserts below
                            // always have a movie Id to use.
                            await SaveMovieAsync(entity, connection, transaction).ConfigureAwait(false);

                            // Deleting then reinserting makes the stored subtitles match
                            // entity.Subtitles exactly. A null list removes all existing subtitle
                            // rows and adds none.
                            await DeleteMovieChildrenAsync("Movie_SubTitle", "Movie_Id", entity.Id, connection, transaction).ConfigureAwait(false);
                            if (entity.Subtitles != null)
                            {
                                foreach (var item in entity.Subtitles)
                                {
                                    await AddMovieSubTitleAsync(item, entity.Id, connection, transaction).ConfigureAwait(false);
                                }
                            }

                            // Same replace pattern for audio tracks: existing rows for this movie
                            // are removed, then one row per non-null entry is added.
                            await DeleteMovieChildrenAsync("Movie_Audio", "Movie_Id", entity.Id, connection, transaction).ConfigureAwait(false);
                            if (entity.Audios != null)
                            {
                                foreach (var item in entity.Audios)
                                {
                                    await AddMovieAudioAsync(item, entity.Id, connection, transaction).ConfigureAwait(false);
                                }
                            }

                            // Nothing is visible to other connections until this commit.
                            transaction.Commit();
                        }
                        catch
                        {
                            // Rollback is wrapped so that a failure while rolling back cannot
                            // replace the exception that caused it; the bare throw below rethrows
                            // the original.
                            try
                            {
                                transaction.Rollback();
                            }
                            catch
                            {
                                // keep original exception
                            }

                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The title gives the log entry context; it is empty when the movie has no title.
                string strName = string.Empty;
                if (entity != null) strName = entity.Title;

                Util.LogException(ex, strName, true);
                // Rethrows after logging, so callers still see the failure.
                throw;
            }
            finally
            {
                // Frees the slot whether the save succeeded or failed, so the next waiting Add can
                // proceed.
                AddMovieSemaphore.Release();
            }
        }

        /// <summary>
        /// Ties each command to the open transaction. A command on a connection with a pending
        /// transaction must carry that transaction to be part of it.
        /// </summary>
        private static SQLiteCommand CreateCommand(string commandString, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            var command = new SQLiteCommand(commandString, connection);
            command.Transaction = transaction;
            return command;
        }

        /// <summary>
        /// Inserts the file format only when its Id is blank and treats a non-blank Id as already
        /// stored. Unlike audio types, no lookup by name is done, so two blank-Id formats with the
        /// same name become two rows.
        /// </summary>
        private static async Task EnsureFileFormatAsync(FileFormat item, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            if (item == null || !string.IsNullOrWhiteSpace(item.Id)) return;

            // The new Id is written onto the passed object, so the movie row saved next stores
            // this same Id as FileFormat_Id.
            item.Id = Guid.NewGuid().ToString();
            using (var command = CreateCommand(@"INSERT INTO FileFormat (Id,Name,Image)
                                                           VALUES(@param1,@param2,@param3);", connection, transaction))
            {
                command.Parameters.AddWithValue("@param1", item.Id);
                command.Parameters.AddWithValue("@param2", item.Name);
                command.Parameters.AddWithValue("@param3", item.Image);
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Same rule as for file formats: a blank Id means a new row with a fresh Guid, and any
        /// other Id is used as it stands.
        /// </summary>
        private static async Task EnsureAspectRatioAsync(AspectRatio item, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            if (item == null || !string.IsNullOrWhiteSpace(item.Id)) return;

            item.Id = Guid.NewGuid().ToString();
            using (var command = CreateCommand(@"INSERT INTO AspectRatio (Id,Name,Image)
                                                           VALUES(@param1,@param2,@param3);", connection, transaction))
            {
                command.Parameters.AddWithValue("@param1", item.Id);
                command.Parameters.AddWithValue("@param2", item.Name);
                command.Parameters.AddWithValue("@param3", item.Image);
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Chooses between insert and update. A blank Id gets a new Guid and is inserted. A given
        /// Id is inserted when no row has it yet, so an imported movie keeps its own Id. Otherwise
        /// the existing row is updated.
        /// </summary>
        private static async Task SaveMovieAsync(Movie entity, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            bool insert = string.IsNullOrWhiteSpace(entity.Id);
            if (insert)
            {
                entity.Id = Guid.NewGuid().ToString();
            }
            else
            {
                // Runs inside the same transaction, so it sees rows written earlier in this save.
                insert = !await MovieExistsAsync(entity.Id, connection, transaction).ConfigureAwait(false);
            }

            // Fills the added date once, so a new movie records when it was first saved and later
            // updates keep that date.
            if (!entity.AddedDate.HasValue) entity.AddedDate = DateTime.Now;

            string commandString;
            if (insert)
            {
                // Both statements use the same parameter numbers, with @param1 as the Id, so one
                // binding block below serves either one. OldFileName and OldFilePath are not
                // written by either statement.
                commandString = @"INSERT INTO Movie( Id, Studio_Id, Media_Id, FileFormat_Id, AspectRatio_Id, Title, BarCode, Imdb, AlloCine,
                                                     Rating, Description, Runtime, Tagline, Rated, ReleaseDate, Seen, IsDeleted, IsWhish,
                                                     IsComplete, AddedDate, FileName, FilePath, OriginalTitle, TobeDeleted, Comments,
                                                     Country, smallCover, ToWatch, Goofs, PublicRating,NumID)
                                  VALUES(@param1,@param2,@param3,@param4,@param5,@param6,@param7,@param8,@param9,@param10, @param11,@param12,
                                         @param13,@param14,@param15,@param16,@param17,@param18,@param19,@param20,@param21,@param22,@param23,
                                         @param24,@param25,@param26,@param27,@param28,@param29,@param30,@param31)";
            }
            else
            {
                commandString = @"UPDATE Movie
                                  SET Studio_Id=@param2,Media_Id=@param3,FileFormat_Id=@param4,AspectRatio_Id=@param5,Title=@param6,BarCode=@param7,
                                      Imdb=@param8, AlloCine=@param9, Rating=@param10, Description=@param11, Runtime=@param12,
                                      Tagline=@param13, Rated=@param14, ReleaseDate=@param15, Seen=@param16, IsDeleted=@param17,
                                      IsWhish=@param18, IsComplete=@param19, AddedDate=@param20, FileName=@param21, FilePath=@param22,
                                      OriginalTitle=@param23, TobeDeleted=@param24, Comments=@param25, Country=@param26, smallCover=@param27,
                                      ToWatch=@param28, Goofs=@param29, PublicRating=@param30,NumID=@param31
                                  WHERE id=@param1";
            }

            using (var command = CreateCommand(commandString, connection, transaction))
            {
                // Optional references such as publisher, file format and aspect ratio are bound as
                // DBNull when absent. Media has no null check, so every saved movie must have a
                // Media with an Id.
                command.Parameters.AddWithValue("@param1", entity.Id);
                if (entity.Publisher != null) command.Parameters.AddWithValue("@param2", entity.Publisher.Id); else command.Parameters.AddWithValue("@param2", DBNull.Value);
                command.Parameters.AddWithValue("@param3", entity.Media.Id);
                if (entity.FileFormat != null) command.Parameters.AddWithValue("@param4", entity.FileFormat.Id); else command.Parameters.AddWithValue("@param4", DBNull.Value);
                if (entity.AspectRatio != null) command.Parameters.AddWithValue("@param5", entity.AspectRatio.Id); else command.Parameters.AddWithValue("@param5", DBNull.Value);
                command.Parameters.AddWithValue("@param6", entity.Title);
                command.Parameters.AddWithValue("@param7", entity.BarCode);
                command.Parameters.AddWithValue("@param8", entity.Imdb);
                command.Parameters.AddWithValue("@param9", entity.AlloCine);
                // MyRating goes to the Rating column, and Watched goes to Seen, Cover to
                // smallCover and Publisher.Id to Studio_Id. ToObject reads them back through the
                // same mapping.
                command.Parameters.AddWithValue("@param10", entity.MyRating);
                command.Parameters.AddWithValue("@param11", entity.Description);
                command.Parameters.AddWithValue("@param12", entity.Runtime);
                command.Parameters.AddWithValue("@param13", entity.Tagline);
                command.Parameters.AddWithValue("@param14", entity.Rated);
                command.Parameters.AddWithValue("@param15", entity.ReleaseDate);
                command.Parameters.AddWithValue("@param16", entity.Watched);
                command.Parameters.AddWithValue("@param17", entity.IsDeleted);
                command.Parameters.AddWithValue("@param18", entity.IsWhish);
                command.Parameters.AddWithValue("@param19", entity.IsComplete);
                if (entity.AddedDate == null) command.Parameters.AddWithValue("@param20", DateTime.Now); else command.Parameters.AddWithValue("@param20", entity.AddedDate);
                command.Parameters.AddWithValue("@param21", entity.FileName);
                command.Parameters.AddWithValue("@param22", entity.FilePath);
                command.Parameters.AddWithValue("@param23", entity.OriginalTitle);
                command.Parameters.AddWithValue("@param24", entity.ToBeDeleted);
                command.Parameters.AddWithValue("@param25", entity.Comments);
                command.Parameters.AddWithValue("@param26", entity.Country);
                command.Parameters.AddWithValue("@param27", entity.Cover);
                command.Parameters.AddWithValue("@param28", entity.ToWatch);
                command.Parameters.AddWithValue("@param29", entity.Goofs);
                command.Parameters.AddWithValue("@param30", entity.PublicRating);
                command.Parameters.AddWithValue("@param31", entity.NumId);
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// SELECT 1 with LIMIT 1 only tests that the row exists. ExecuteScalar gives null when no
        /// row comes back, so the method returns false for an unknown Id.
        /// </summary>
        private static async Task<bool> MovieExistsAsync(string id, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            using (var command = CreateCommand(@"SELECT 1
                                                          FROM Movie
                                                          WHERE Id = @param1
                                                          LIMIT 1;", connection, transaction))
            {
                command.Parameters.AddWithValue("@param1", id);
                var result = await command.ExecuteScalarAsync().ConfigureAwait(false);
                return result != null && result != DBNull.Value;
            }
        }

        /// <summary>
        /// Table and column names are spliced into the SQL text because parameters can only carry
        /// values. Only the Id is bound. The callers in this class pass fixed literal names.
        /// </summary>
        private static async Task DeleteMovieChildrenAsync(string tableName, string field, string value, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            using (var command = CreateCommand($"DELETE FROM {tableName} WHERE {tableName}.{field}=@param1", connection, transaction))
            {
                command.Parameters.AddWithValue("@param1", value);
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The subtitle is itself a Language. It is ensured first, so a new language gets an Id and
        /// a Language row before the link row refers to it. Each link row gets its own fresh Guid.
        /// </summary>
        private static async Task AddMovieSubTitleAsync(Language subtitle, string itemId, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            if (subtitle == null) return;

            await EnsureLanguageAsync(subtitle, connection, transaction).ConfigureAwait(false);
            using (var command = CreateCommand(@"INSERT INTO Movie_SubTitle (Id,Movie_Id,Language_Id)
                                                           VALUES(@param1,@param2,@param3);", connection, transaction))
            {
                command.Parameters.AddWithValue("@param1", Guid.NewGuid().ToString());
                command.Parameters.AddWithValue("@param2", itemId);
                command.Parameters.AddWithValue("@param3", subtitle.Id);
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Ensures the track's language and audio type, then writes the link row. A missing
        /// language or audio type is stored as NULL in its column, and the track row is still
        /// written.
        /// </summary>
        private static async Task AddMovieAudioAsync(Audio audio, string itemId, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            if (audio == null) return;

            await EnsureLanguageAsync(audio.Language, connection, transaction).ConfigureAwait(false);
            await EnsureAudioTypeAsync(audio.AudioType, connection, transaction).ConfigureAwait(false);
            using (var command = CreateCommand(@"INSERT INTO Movie_Audio (Id,Movie_Id,Language_Id,Audio_Id)
                                                           VALUES(@param1,@param2,@param3,@param4);", connection, transaction))
            {
                command.Parameters.AddWithValue("@param1", Guid.NewGuid().ToString());
                command.Parameters.AddWithValue("@param2", itemId);
                command.Parameters.AddWithValue("@param3", audio.Language?.Id ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@param4", audio.AudioType?.Id ?? (object)DBNull.Value);
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Inserts a language only when its Id is blank, with a fresh Guid. A non-blank Id is
        /// assumed to be stored already.
        /// </summary>
        private static async Task EnsureLanguageAsync(Language item, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            if (item == null || !string.IsNullOrWhiteSpace(item.Id)) return;

            item.Id = Guid.NewGuid().ToString();
            using (var command = CreateCommand(@"INSERT INTO Language (Id,ShortName,LongName,DisplayName,Image)
                                                           VALUES(@param1,@param2,@param3,@param4,@param5)", connection, transaction))
            {
                command.Parameters.AddWithValue("@param1", item.Id);
                command.Parameters.AddWithValue("@param2", item.ShortName);
                command.Parameters.AddWithValue("@param3", item.LongName);
                command.Parameters.AddWithValue("@param4", item.DisplayName);
                command.Parameters.AddWithValue("@param5", item.Image);
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Unlike the other ensure methods, this looks up an existing audio type by Name first and
        /// reuses its Id. Two tracks whose types are both called "AC3" share one row. A new row is
        /// inserted only when no name matches.
        /// </summary>
        private static async Task EnsureAudioTypeAsync(AudioType item, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            if (item == null || !string.IsNullOrWhiteSpace(item.Id)) return;

            using (var command = CreateCommand(@"SELECT Id
                                                           FROM AudioType
                                                           WHERE Name = @param1;", connection, transaction))
            {
                command.Parameters.AddWithValue("@param1", item.Name);
                var result = await command.ExecuteScalarAsync().ConfigureAwait(false);
                if (result != null && result != DBNull.Value)
                {
                    // The Id column is converted with the invariant culture so the text form does
                    // not depend on the machine's locale.
                    item.Id = Convert.ToString(result, CultureInfo.InvariantCulture);
                    return;
                }
            }

            item.Id = Guid.NewGuid().ToString();
            using (var command = CreateCommand(@"INSERT INTO AudioType (Id,Name,Image)
                                                           VALUES(@param1,@param2,@param3)", connection, transaction))
            {
                command.Parameters.AddWithValue("@param1", item.Id);
                command.Parameters.AddWithValue("@param2", item.Name);
                command.Parameters.AddWithValue("@param3", item.Image);
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Empties every movie table, including the AspectRatio and AudioType lookup tables.
        /// FileFormat and Language are not purged. Each PurgeTable call is separate, with no shared
        /// transaction here.
        /// </summary>
        public void DeleteAll()
        {
            Dal.PurgeTable("Movie_MovieGenre");
            Dal.PurgeTable("Movie_Genre");
            Dal.PurgeTable("Movie_Ressources");
            Dal.PurgeTable("Movie_Links");
            Dal.PurgeTable("Movie_Artist_Job");
            Dal.PurgeTable("Movie");
            Dal.PurgeTable("Movie_Studio");
            Dal.PurgeTable("Movie_Audio");
            Dal.PurgeTable("Movie_SubTitle");
            Dal.PurgeTable("AspectRatio");
            Dal.PurgeTable("AudioType");
        }

        /// <summary>
        /// Loads the related data for a movie read by ToObject. Links, resources, genres and
        /// subtitles are always loaded, while artists, audio and metadata follow their flags.
        /// Publisher, file format and aspect ratio come from ToObject holding only an Id, and each
        /// is replaced by the full object fetched by that Id.
        /// </summary>
        public static async Task GetChild(Movie items, bool getArtistCredits, bool getMetadata, bool getArtist, bool getAudio, bool getArtistRole)
        {
            items.Links = await Dal.GetLinks("Movie_Links", "Movie_Id", items.Id).ConfigureAwait(false);
            items.Ressources = await Dal.GetRessources("Movie_Ressources", "Movie_Id", items.Id).ConfigureAwait(false);
            if (items.Publisher != null) items.Publisher = await Dal.GetPublisher(items.Publisher.Id, "Movie_Studio", "Id").ConfigureAwait(false);

            // getArtistCredits and getArtistRole only matter when getArtist is true, since they
            // are passed to the artist query alone.
            if (getArtist) items.Artists = await DalArtist.GetArtists(items.Id, EntityType.Movie, getArtistCredits,getArtistRole).ConfigureAwait(false);
            items.Genres = await Dal.GetGenres("Movie_Genre", "Movie_MovieGenre", "Movie_Id", items.Id, "MovieGenre").ConfigureAwait(false);

            if (getAudio) items.Audios = await Dal.GetAudios(items.Id).ConfigureAwait(false);

            items.Subtitles = await Dal.GetSubTitle(items.Id).ConfigureAwait(false);

            if (getMetadata) items.MetaDatas = await Dal.GetInstance.GetMetaDatas(items.Id).ConfigureAwait(false);

            if (items.FileFormat != null) items.FileFormat = await Dal.GetInstance.GetFileFormatById(items.FileFormat.Id).ConfigureAwait(false);

            if (items.AspectRatio != null) items.AspectRatio = await Dal.GetAspectRatioById(items.AspectRatio.Id).ConfigureAwait(false);
        }

        /// <summary>
        /// Finds movies that look like duplicates through four checks: an original title shared by
        /// more than one movie, a title shared by more than one movie, an original title equal to
        /// another movie's title, and a title equal to another movie's original title. The outer
        /// SELECT DISTINCT keeps a movie that matches several checks from showing up twice. For
        /// example, two rows titled "Alien" both match the second check.
        /// </summary>
        public async Task<IList> GetDupe()
        {
            var items = new ThumbItems();
            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                // Empty or null original titles are excluded in the first and third checks, so
                // movies without one are not all grouped together as duplicates. Position 18 is
                // the literal 'None', so these thumbnails carry no genre.
                string commandString = @"SELECT DISTINCT *
                                  FROM (
                                        SELECT DISTINCT mov.Id, mov.Title, AddedDate, Runtime, mov.OriginalTitle, IsDeleted, Imdb, AlloCine, Rating, Description, TobeDeleted, Media.Name, IsWhish, IsComplete,Seen, ToWatch, FileName, FilePath, 'None', PublicRating, NumID, OldFileName, OldFilePath
                                                            FROM Movie as mov
                                                            INNER JOIN Media ON (mov.Media_Id = Media.Id)
                                                            WHERE mov.OriginalTitle IN (
                                                                        SELECT mov2.OriginalTitle
                                                                        FROM Movie as mov2
                                                                        WHERE mov2.OriginalTitle is not null AND mov2.OriginalTitle <> ''
                                                                        GROUP BY mov2.OriginalTitle
                                                                        HAVING count(*)>1)
                                                            UNION ALL

                                                            -- Query to get duplicates on Title
                                                            SELECT DISTINCT mov.Id, mov.Title, AddedDate, Runtime, OriginalTitle, IsDeleted, Imdb, AlloCine, Rating, Description, TobeDeleted, Media.Name, 
                                                                            IsWhish, IsComplete,Seen, ToWatch, FileName, FilePath, 'None', PublicRating, NumID, OldFileName, OldFilePath 
                                                            FROM Movie as mov
                                                            INNER JOIN Media ON (mov.Media_Id = Media.Id)
                                                            WHERE mov.Title in(
                                                                        SELECT mov2.title
                                                                        FROM Movie as mov2
                                                                        GROUP BY mov2.title
                                                                        HAVING count(*)>1)
                                                            UNION ALL

                                                            -- Query to get Orignaltitle same as Title
                                                            SELECT DISTINCT mov3.Id, mov3.Title, mov3.AddedDate, mov3.Runtime, mov3.OriginalTitle, mov3.IsDeleted, mov3.Imdb, mov3.AlloCine, mov3.Rating, mov3.Description, mov3.TobeDeleted, Media.Name, 
                                                                            mov3.IsWhish, mov3.IsComplete,mov3.Seen, mov3.ToWatch, mov3.FileName, mov3.FilePath, 'None',  mov3.PublicRating,  mov3.NumID,  mov3.OldFileName,  mov3.OldFilePath
                                                            FROM Movie mov3
                                                         JOIN Movie s3 ON mov3.OriginalTitle = s3.Title
                                                         INNER JOIN Media ON (mov3.Media_Id = Media.Id)
                                                            WHERE mov3.Id <> s3.Id AND mov3.OriginalTitle <> '' AND mov3.OriginalTitle is not null
                                                            UNION

                                                            -- Query to get title same as Original Title
                                                            SELECT DISTINCT mov3.Id, mov3.Title, mov3.AddedDate, mov3.Runtime, mov3.OriginalTitle, mov3.IsDeleted, mov3.Imdb, mov3.AlloCine, mov3.Rating, mov3.Description, mov3.TobeDeleted, Media.Name, 
                                                                            mov3.IsWhish, mov3.IsComplete,mov3.Seen, mov3.ToWatch, mov3.FileName, mov3.FilePath, 'None',  mov3.PublicRating,  mov3.NumID,  mov3.OldFileName,  mov3.OldFilePath
                                                            FROM Movie mov3
                                                            JOIN Movie s4 on mov3.Title = s4.OriginalTitle
                                                            INNER JOIN Media ON (mov3.Media_Id = Media.Id)
                                                            WHERE mov3.id <> s4.Id
                                                        )";
                using (var command = new SQLiteCommand(commandString, connection))
                {
                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                        if (reader.HasRows)
                            while (await reader.ReadAsync().ConfigureAwait(false)) items.Add(ToThumb(reader));
                }
            }

            return items;
        }

        /// <summary>
        /// Returns some movie with its metadata loaded, or null when the table is empty or no movie
        /// has a matching Media row. There is no ORDER BY, so which row comes first is up to
        /// SQLite.
        /// </summary>
        public async Task<Movie> GetFirst()
        {
            Movie items = null;
            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                string commandString = @"SELECT  Movie.Id, Movie.Studio_Id, Movie.Media_Id, Movie.FileFormat_Id, Movie.AspectRatio_Id, Movie.Title, Movie.BarCode, Movie.Imdb,
                                            Movie.AlloCine, Movie.Rating, Movie.Description, Movie.Runtime, Movie.Tagline, Movie.Rated, Movie.ReleaseDate, Movie.Seen,
                                            Movie.IsDeleted, Movie.IsWhish, Movie.IsComplete, Movie.FileName, Movie.AddedDate, Movie.FilePath, Movie.OriginalTitle,
                                            Movie.TobeDeleted, Movie.Comments, Movie.Country, Movie.smallCover, Movie.ToWatch, Movie.Goofs, Media.Name,Movie.PublicRating, Movie.NumID , Movie.OldFileName, Movie.OldFilePath
                                   FROM Movie
                                   INNER JOIN Media ON (Movie.Media_Id = Media.Id)
                                   LIMIT 1;";
                using (var command = new SQLiteCommand(commandString, connection))
                {
                    // SingleRow tells the provider that only one row is wanted; the code reads at
                    // most one anyway.
                    using (var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false))
                        if (reader.HasRows)
                        {
                            await reader.ReadAsync().ConfigureAwait(false);
                            items = await ToObject(reader).ConfigureAwait(false);
                        }
                }
            }

            // Argument order is getArtistCredits, getMetadata, getArtist, getAudio and
            // getArtistRole, so only metadata is loaded here.
            if (items != null) await GetChild(items, false, true, false, false, false).ConfigureAwait(false);

            return items;
        }

        /// <summary>
        /// Returns null for an unknown Id, or for a movie whose Media row is missing, because of
        /// the inner join. With getChild false only the movie row is read and the related
        /// collections stay unloaded.
        /// </summary>
        public static async Task<Movie> Get(string id, bool getMetadata, bool getArtist, bool getAudio, bool getArtistCredits,bool getArtistRole,bool getChild)
        {
            Movie items = null;
            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                string commandString = @"SELECT  Movie.Id, Movie.Studio_Id, Movie.Media_Id, Movie.FileFormat_Id, Movie.AspectRatio_Id, Movie.Title, Movie.BarCode, Movie.Imdb,
                                            Movie.AlloCine, Movie.Rating, Movie.Description, Movie.Runtime, Movie.Tagline, Movie.Rated, Movie.ReleaseDate, Movie.Seen,
                                            Movie.IsDeleted, Movie.IsWhish, Movie.IsComplete, Movie.FileName, Movie.AddedDate, Movie.FilePath, Movie.OriginalTitle,
                                            Movie.TobeDeleted, Movie.Comments, Movie.Country, Movie.smallCover, Movie.ToWatch, Movie.Goofs, Media.Name,Movie.PublicRating, Movie.NumID , Movie.OldFileName, Movie.OldFilePath
                                   FROM Movie
                                   INNER JOIN Media ON (Movie.Media_Id = Media.Id)
                                   WHERE Movie.Id=@param1;";
                using (var command = new SQLiteCommand(commandString, connection))
                {
                    command.Parameters.AddWithValue("@param1", id);
                    using (var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false))
                        if (reader.HasRows)
                        {
                            await reader.ReadAsync().ConfigureAwait(false);
                            items = await ToObject(reader).ConfigureAwait(false);
                        }
                }
            }

            // Flags are passed in GetChild's parameter order, which is not the same as this
            // method's.
            if (items != null && getChild)
                await GetChild(items, getArtistCredits, getMetadata, getArtist, getAudio,getArtistRole).ConfigureAwait(false);

            return items;
        }

        /// <summary>
        /// Reads only the small cover stored on the movie row. It returns null both for an unknown
        /// Id and for a movie with no cover.
        /// </summary>
        public async Task<byte[]> GetCover(string id)
        {
            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                string commandString = @"SELECT Movie.smallCover
                                   FROM Movie
                                   WHERE Movie.Id=@param1;";
                using (var command = new SQLiteCommand(commandString, connection))
                {
                    command.Parameters.AddWithValue("@param1", id);
                    using (var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false))
                        if (reader.HasRows)
                        {
                            await reader.ReadAsync().ConfigureAwait(false);
                            if (!reader.IsDBNull(0)) return (byte[])reader.GetValue(0);
                        }
                }
            }
            return null;
        }

        /// <summary>
        /// The large cover is the resource marked IsDefault=1 for this movie. Null means no such
        /// resource, or an empty one.
        /// </summary>
        public async Task<byte[]> GetBigCover(string id)
        {
            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                string commandString = @"SELECT Movie_Ressources.Ressource as BigCover
                                  FROM Movie_Ressources
                                  WHERE Movie_Ressources.IsDefault=1 and Movie_Ressources.Movie_Id=@param1;";
                using (var command = new SQLiteCommand(commandString, connection))
                {
                    command.Parameters.AddWithValue("@param1", id);
                    using (var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false))
                        if (reader.HasRows)
                        {
                            await reader.ReadAsync().ConfigureAwait(false);
                            if (!reader.IsDBNull(0))
                                return (byte[])reader.GetValue(0);
                        }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads every movie with a Media row, without child data. getLastId is false, so a row
        /// with a NULL NumID keeps the default NumId and does not trigger an extra query per row.
        /// </summary>
        public async Task<IList> Gets()
        {
            var items = new List<Movie>();
            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                string commandString = @"SELECT  Movie.Id, Movie.Studio_Id, Movie.Media_Id, Movie.FileFormat_Id, Movie.AspectRatio_Id, Movie.Title, Movie.BarCode, Movie.Imdb,
                                            Movie.AlloCine, Movie.Rating, Movie.Description, Movie.Runtime, Movie.Tagline, Movie.Rated, Movie.ReleaseDate, Movie.Seen,
                                            Movie.IsDeleted, Movie.IsWhish, Movie.IsComplete, Movie.FileName, Movie.AddedDate, Movie.FilePath, Movie.OriginalTitle,
                                            Movie.TobeDeleted, Movie.Comments, Movie.Country, Movie.smallCover, Movie.ToWatch, Movie.Goofs, Media.Name,Movie.PublicRating, Movie.NumID , Movie.OldFileName, Movie.OldFilePath
                                   FROM  Movie
                                   INNER JOIN Media ON (Movie.Media_Id = Media.Id);";
                using (var command = new SQLiteCommand(commandString, connection))
                {
                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                        if (reader.HasRows)
                        {
                            while (await reader.ReadAsync().ConfigureAwait(false)) items.Add(await ToObject(reader, false).ConfigureAwait(false));
                        }
                }
            }
            return items;
        }

        /// <summary>
        /// Finds a movie by media name, folder and file name. Any error is logged and null is
        /// returned, so the caller cannot tell "not found" from "failed".
        /// </summary>
        public static async Task<Movie> Get(string mediaName, string filePath, string fileName)
        {
            try
            {
                Movie items = null;
                using (var connection = new SQLiteConnection(_connectionString))
                {
                    await connection.OpenAsync().ConfigureAwait(false);
                    string commandString = @"SELECT  Movie.Id, Movie.Studio_Id, Movie.Media_Id, Movie.FileFormat_Id, Movie.AspectRatio_Id, Movie.Title, Movie.BarCode, Movie.Imdb,
                                            Movie.AlloCine, Movie.Rating, Movie.Description, Movie.Runtime, Movie.Tagline, Movie.Rated, Movie.ReleaseDate, Movie.Seen,
                                            Movie.IsDeleted, Movie.IsWhish, Movie.IsComplete, Movie.FileName, Movie.AddedDate, Movie.FilePath, Movie.OriginalTitle,
                                            Movie.TobeDeleted, Movie.Comments, Movie.Country, Movie.smallCover, Movie.ToWatch, Movie.Goofs, Media.Name,Movie.PublicRating, Movie.NumID , Movie.OldFileName, Movie.OldFilePath
                                   FROM Movie
                                   INNER JOIN Media ON (Movie.Media_Id = Media.Id)
                                   WHERE Media.Name = @param1 AND  Movie.FileName = @param2 AND  Movie.FilePath = @param3;";
                    using (var command = new SQLiteCommand(commandString, connection))
                    {
                        command.Parameters.AddWithValue("@param1", mediaName);
                        command.Parameters.AddWithValue("@param2", fileName);
                        command.Parameters.AddWithValue("@param3", filePath);
                        using (var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false))
                            if (reader.HasRows)
                            {
                                await reader.ReadAsync().ConfigureAwait(false);
                                items = await ToObject(reader).ConfigureAwait(false);
                            }

                        // Second try for a file name stored without its folder. With filePath
                        // "D:\Movies\" and fileName "D:\Movies\Alien.mkv", the leading
                        // filePath.Length characters are cut off and "Alien.mkv" is searched for.
                        // The command is reused with the same SQL, so its parameters are cleared
                        // and bound again.
                        if (items == null && fileName.Contains(filePath))
                        {
                            command.Parameters.Clear();
                            command.Parameters.AddWithValue("@param1", mediaName);
                            command.Parameters.AddWithValue("@param2", fileName.Substring(filePath.Length));
                            command.Parameters.AddWithValue("@param3", filePath);
                            using (var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false))
                                if (reader.HasRows)
                                {
                                    await reader.ReadAsync().ConfigureAwait(false);
                                    items = await ToObject(reader).ConfigureAwait(false);
                                }
                        }
                    }
                }
                return items;
            }
            catch (Exception ex)
            {
                Util.LogException(ex, "fileName : " + fileName + " filepath : " + filePath, true);
                return null;
            }
        }

        /// <summary>
        /// Loads every movie on one media, without child data. getLastId is left true, so each row
        /// with a NULL NumID triggers a call to fetch a collection number.
        /// </summary>
        public async Task<IList> GetByMedia(string mediaName)
        {
            var items = new List<Movie>();
            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                string commandString = @"SELECT  Movie.Id, Movie.Studio_Id, Movie.Media_Id, Movie.FileFormat_Id, Movie.AspectRatio_Id, Movie.Title, Movie.BarCode, Movie.Imdb,
                                            Movie.AlloCine, Movie.Rating, Movie.Description, Movie.Runtime, Movie.Tagline, Movie.Rated, Movie.ReleaseDate, Movie.Seen,
                                            Movie.IsDeleted, Movie.IsWhish, Movie.IsComplete, Movie.FileName, Movie.AddedDate, Movie.FilePath, Movie.OriginalTitle,
                                            Movie.TobeDeleted, Movie.Comments, Movie.Country, Movie.smallCover, Movie.ToWatch, Movie.Goofs, Media.Name,Movie.PublicRating, Movie.NumID , Movie.OldFileName, Movie.OldFilePath
                                   FROM  Movie
                                   INNER JOIN Media ON (Movie.Media_Id = Media.Id)
                                   WHERE Media.Name = @param1;";
                using (var command = new SQLiteCommand(commandString, connection))
                {
                    command.Parameters.AddWithValue("@param1", mediaName);
                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                        if (reader.HasRows)
                        {
                            while (await reader.ReadAsync().ConfigureAwait(false)) items.Add(await ToObject(reader).ConfigureAwait(false));
                        }
                }
            }
            return items;
        }

        /// <summary>
        /// Counts the genre links whose genre display name matches and that point to an existing
        /// movie with a title. An empty or null name returns 0 without touching the database.
        /// </summary>
        public async Task<int> GetCountByType(string strGenre)
        {
            int number = 0;
            if (string.IsNullOrEmpty(strGenre)) return number;

            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                string commandString = @"SELECT Count(Movie.Title)
                                       FROM Movie_MovieGenre
                                       INNER JOIN Movie ON (Movie_MovieGenre.Movie_Id = Movie.Id)
                                       INNER JOIN Movie_Genre ON (Movie_MovieGenre.MovieGenre = Movie_Genre.Id)
                                       WHERE Movie_Genre.DisplayName = @param1;";
                using (var command = new SQLiteCommand(commandString, connection))
                {
                    command.Parameters.AddWithValue("@param1", strGenre);
                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                        if (reader.HasRows)
                        {
                            await reader.ReadAsync().ConfigureAwait(false);
                            number = reader.GetInt32(0);
                        }
                }
            }
            return number;
        }

        /// <summary>
        /// Builds one thumbnail with all genre and metadata names collapsed. The query aggregates
        /// without GROUP BY, so an unknown Id still returns one row of NULLs. ToThumb turns that
        /// row into null because the title at position 1 is NULL.
        /// </summary>
        public static async Task<ThumbItem> GetThumb(string id)
        {
            ThumbItem items = null;
            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                string commandString = @"SELECT " + ConstMovieThumbWithGenreAndMetadata + @"
                                   FROM Movie

                                   LEFT JOIN Movie_MovieGenre ON (Movie.Id = Movie_MovieGenre.Movie_Id)
                                   LEFT JOIN Movie_Genre ON ( Movie_MovieGenre.MovieGenre = Movie_Genre.Id)
                                        
                                   LEFT JOIN Item_MetaData ON (Movie.Id =Item_MetaData.Item_Id)
                                   LEFT JOIN MetaData ON (Item_MetaData.MetaData_Id = MetaData.Id)    
                                   
                                   INNER JOIN Media ON (Movie.Media_Id = Media.Id)
                                   WHERE Movie.Id=@param1;";
                using (var command = new SQLiteCommand(commandString, connection))
                {
                    command.Parameters.AddWithValue("@param1", id);
                    using (var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SingleRow).ConfigureAwait(false))
                        if (reader.HasRows)
                        {
                            await reader.ReadAsync().ConfigureAwait(false);
                            items = ToThumb(reader);
                        }
                }
            }
            return items;
        }

        /// <summary>
        /// Builds thumbnails for a comma-separated list of movie Ids. Spaces and surrounding single
        /// or double quotes are trimmed from each entry, so "'a', \"b\"" gives a and b, and empty
        /// entries are dropped.
        /// </summary>
        public async Task<ThumbItems> GetLoans(string ids)
        {
            var items = new ThumbItems();
            var idValues = new List<string>();
            if (!string.IsNullOrWhiteSpace(ids))
                foreach (var part in ids.Split(','))
                {
                    var value = part.Trim().Trim('\'', '"');
                    if (!string.IsNullOrEmpty(value)) idValues.Add(value);
                }
            var idParams = new List<string>();
            // Each Id gets its own placeholder, @id0, @id1 and so on, so the values are bound as
            // parameters rather than spliced into the SQL text.
            for (int i = 0; i < idValues.Count; i++) idParams.Add("@id" + i);

            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                string commandString = $@"SELECT {ConstMovieThumbWithGenreAndMetadata}
                                        FROM Movie
                                        
                                        LEFT JOIN Movie_MovieGenre ON (Movie.Id = Movie_MovieGenre.Movie_Id)
                                        LEFT JOIN Movie_Genre ON ( Movie_MovieGenre.MovieGenre = Movie_Genre.Id)
                                        
                                        LEFT JOIN Item_MetaData ON (Movie.Id =Item_MetaData.Item_Id)
                                        LEFT JOIN MetaData ON (Item_MetaData.MetaData_Id = MetaData.Id)                                        

                                        INNER JOIN Media ON (Movie.Media_Id = Media.Id)
                                        WHERE Movie.Id in ({string.Join(",", idParams)})
                                        GROUP BY Movie.Id;";
                using (var command = new SQLiteCommand(commandString, connection))
                {
                    for (int i = 0; i < idValues.Count; i++) command.Parameters.AddWithValue(idParams[i], idValues[i]);
                    try
                    {
                        using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                            if (reader.HasRows)
                            {
                                while (await reader.ReadAsync().ConfigureAwait(false)) items.Add(ToThumb(reader));
                            }
                    }
                    catch (Exception)
                    {
                        // Releases the command and connection before the exception goes back to
                        // the caller.
                        command.Dispose();
                        connection.Close();
                        throw;
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Builds one thumbnail per movie that has a Media row. A movie with two genres and three
        /// metadata entries joins into six rows, which GROUP BY reduces to one row with a genre
        /// value such as "Action,Drama". Errors are logged with the connection string and rethrown.
        /// </summary>
        public static async Task<ThumbItems> GetThumbs()
        {
            var items = new ThumbItems();
            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                string commandString = @"SELECT " + ConstMovieThumbWithGenreAndMetadata + @"
                                        FROM Movie
                                        
                                        LEFT JOIN Movie_MovieGenre ON (Movie.Id = Movie_MovieGenre.Movie_Id)
                                        LEFT JOIN Movie_Genre ON ( Movie_MovieGenre.MovieGenre = Movie_Genre.Id)
                                        
                                        LEFT JOIN Item_MetaData ON (Movie.Id =Item_MetaData.Item_Id)
                                        LEFT JOIN MetaData ON (Item_MetaData.MetaData_Id = MetaData.Id)                                        

                                        INNER JOIN Media ON (Movie.Media_Id = Media.Id)
                                        GROUP BY Movie.Id;";
                using (var command = new SQLiteCommand(commandString, connection))
                {
                    try
                    {
                        using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                            if (reader.HasRows)
                            {
                                while (await reader.ReadAsync().ConfigureAwait(false)) items.Add(ToThumb(reader));
                            }
                    }
                    catch (Exception ex)
                    {
                        Util.LogException(ex, _connectionString, true);
                        throw;
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// One thumbnail per artist credit row, so a movie shows up once for each artist and job
        /// linked to it. The artist part adds the first and last name that ToThumb joins. Genre and
        /// metadata are the literal 'None'.
        /// </summary>
        public async Task<IList> GetThumbByArtist()
        {
            var thumbItems = new List<ThumbItem>();
            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                string commandString = @"SELECT " + ConstMovieThumbWithoutMetaDataAndGenre + ConstMovieThumbArtistPart + @"
                                   FROM Movie_Artist_Job
                                        
                                   INNER JOIN Movie ON (Movie_Artist_Job.Movie_Id = Movie.Id)
                                   INNER JOIN Artist ON (Movie_Artist_Job.Artist_Id = Artist.Id)
                                   INNER JOIN Job ON (Movie_Artist_Job.Job_Id = Job.Id)

                                   INNER JOIN Media ON (Movie.Media_Id = Media.Id);";

                using (var command = new SQLiteCommand(commandString, connection))
                {
                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                        if (reader.HasRows)
                            while (await reader.ReadAsync().ConfigureAwait(false)) thumbItems.Add(ToThumb(reader));
                }
            }
            return thumbItems;
        }

        /// <summary>
        /// Builds a per-genre listing in two passes on one connection. The first pass gives one row
        /// per movie and genre pair, each carrying a single genre name, so a movie in two genres
        /// appears twice. The second pass adds the movies with no genre link, with 'None' as genre.
        /// Movies are therefore included whether or not they have a genre, as long as they have a
        /// Media row.
        /// </summary>
        public async Task<IList> GetThumbByTypes()
        {
            ThumbItems items = new ThumbItems();
            using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                string commandString = @"SELECT Distinct " + ConstMovieThumbWithoutMetaData + @"
                                   FROM Movie_Genre
                                       
                                   INNER JOIN Movie_MovieGenre ON Movie_Genre.Id = Movie_MovieGenre.MovieGenre
                                   INNER JOIN Movie ON Movie_MovieGenre.Movie_Id = Movie.Id
                                       
                                   INNER JOIN Media ON Movie.Media_Id = Media.Id;";

                using (var command = new SQLiteCommand(commandString, connection))
                {
                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                        if (reader.HasRows) while (await reader.ReadAsync().ConfigureAwait(false)) items.Add(ToThumb(reader));
                }

                // The same connection is reused; the first reader is disposed before this command
                // runs.
                commandString = @"SELECT " + ConstMovieThumbWithoutMetaDataAndGenre + @" 
                                  FROM Movie

                                  INNER JOIN Media ON (Movie.Media_Id = Media.Id)
                                  WHERE NOT EXISTS (SELECT * 
                                                    FROM [Movie_MovieGenre]
                                                    WHERE [Movie].[Id] = [Movie_MovieGenre].[Movie_Id]) ;";

                using (var command = new SQLiteCommand(commandString, connection))
                {
                    using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                        if (reader.HasRows) while (await reader.ReadAsync().ConfigureAwait(false)) items.Add(ToThumb(reader));
                }
            }

            return items;
        }

        /// <summary>
        /// Removes the resources, the links, the subtitles, the audio tracks, the artist links and
        /// the movie row. Genre links are left in place.
        /// </summary>
        public async Task Purge(string id)
        {
            // Child rows are removed before the movie row. Each delete is a separate call, with no
            // shared transaction here.
            await Dal.DeleteById("Movie_Ressources", "Movie_Id", id).ConfigureAwait(false);
            await Dal.DeleteById("Movie_Links", "Movie_Id", id).ConfigureAwait(false);
            await Dal.DeleteById("Movie_SubTitle", "Movie_Id", id).ConfigureAwait(false);
            await Dal.DeleteById("Movie_Audio", "Movie_Id", id).ConfigureAwait(false);
            await Dal.DeleteById("Movie_Artist_Job", "Movie_Id", id).ConfigureAwait(false);
            await Dal.DeleteById("Movie", "Id", id).ConfigureAwait(false);
        }

        /// <summary>
        /// Only sets the TobeDeleted flag; no rows are removed. An unknown Id updates nothing and
        /// raises no error. Errors are logged and rethrown.
        /// </summary>
        public async Task SetDeleted(string id, bool toBeDeleted)
        {
            try
            {
                using (var connection = new SQLiteConnection(_connectionString))
                {
                    await connection.OpenAsync().ConfigureAwait(false);
                    string commandString = @"UPDATE Movie 
                                          SET TobeDeleted=@param2
                                          WHERE id=@param1";
                    using (var command = new SQLiteCommand(commandString, connection))
                    {
                        command.Parameters.AddWithValue("@param1", id);
                        command.Parameters.AddWithValue("@param2", toBeDeleted);
                        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                Util.LogException(ex, string.Empty, true);
                throw;
            }
        }

        /// <summary>
        /// Sets only the ToWatch column; an unknown Id changes nothing. Errors are logged and
        /// rethrown.
        /// </summary>
        public async Task SetToWatch(string id, bool toWatch)
        {
            try
            {
                using (var connection = new SQLiteConnection(_connectionString))
                {
                    await connection.OpenAsync().ConfigureAwait(false);
                    string commandString = @"UPDATE Movie 
                                          SET ToWatch=@param2
                                          WHERE id=@param1";
                    using (var command = new SQLiteCommand(commandString, connection))
                    {
                        command.Parameters.AddWithValue("@param1", id);
                        command.Parameters.AddWithValue("@param2", toWatch);
                        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                Util.LogException(ex, string.Empty, true);
                throw;
            }
        }

        /// <summary>
        /// The watched state is stored in the Seen column, the same one ToObject reads back into
        /// Watched. Errors are logged and rethrown.
        /// </summary>
        public async Task SetWatched(string id, bool watched)
        {
            try
            {
                using (var connection = new SQLiteConnection(_connectionString))
                {
                    await connection.OpenAsync().ConfigureAwait(false);
                    string commandString = @"UPDATE Movie 
                                          SET Seen=@param2
                                          WHERE id=@param1";
                    using (var command = new SQLiteCommand(commandString, connection))
                    {
                        command.Parameters.AddWithValue("@param1", id);
                        command.Parameters.AddWithValue("@param2", watched);
                        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                Util.LogException(ex, string.Empty, true);
                throw;
            }
        }

        /// <summary>
        /// Maps a row of the full-record column list by position. Nullable columns are checked
        /// first and left at their defaults when NULL. Id, Media_Id, Title and Media.Name are read
        /// without a check, so those columns are expected to hold values.
        /// </summary>
        private static async Task<Movie> ToObject(DbDataReader reader, bool getLastId = true)
        {
            var item = new Movie { Id = reader.GetString(0) };
            if (!reader.IsDBNull(1)) item.Publisher = new Publisher { Id = reader.GetString(1) };
            // Media gets its Id from position 2 and its name from position 29, the joined
            // Media.Name.
            item.Media = new Media { Id = reader.GetString(2), Name = reader.GetString(29) };
            if (!reader.IsDBNull(3)) item.FileFormat = new FileFormat { Id = reader.GetString(3) };
            if (!reader.IsDBNull(4)) item.AspectRatio = new AspectRatio { Id = reader.GetString(4) };
            item.Title = reader.GetString(5);
            if (!reader.IsDBNull(6)) item.BarCode = reader.GetString(6);
            if (!reader.IsDBNull(7)) item.Imdb = reader.GetString(7);
            if (!reader.IsDBNull(8)) item.AlloCine = reader.GetString(8);
            if (!reader.IsDBNull(9)) item.MyRating = reader.GetInt32(9);
            if (!reader.IsDBNull(10)) item.Description = reader.GetString(10);
            if (!reader.IsDBNull(11)) item.Runtime = reader.GetInt32(11);
            if (!reader.IsDBNull(12)) item.Tagline = reader.GetString(12);
            if (!reader.IsDBNull(13)) item.Rated = reader.GetInt32(13);
            if (!reader.IsDBNull(14)) item.ReleaseDate = reader.GetDateTime(14);
            if (!reader.IsDBNull(15)) item.Watched = reader.GetBoolean(15);
            if (!reader.IsDBNull(16)) item.IsDeleted = reader.GetBoolean(16);
            if (!reader.IsDBNull(17)) item.IsWhish = reader.GetBoolean(17);
            if (!reader.IsDBNull(18)) item.IsComplete = reader.GetBoolean(18);
            if (!reader.IsDBNull(19)) item.FileName = reader.GetString(19);
            if (!reader.IsDBNull(20)) item.AddedDate = reader.GetDateTime(20);
            if (!reader.IsDBNull(21)) item.FilePath = reader.GetString(21);
            if (!reader.IsDBNull(22)) item.OriginalTitle = reader.GetString(22);
            if (!reader.IsDBNull(23)) item.ToBeDeleted = reader.GetBoolean(23);
            if (!reader.IsDBNull(24)) item.Comments = reader.GetString(24);
            if (!reader.IsDBNull(25)) item.Country = reader.GetString(25);
            // The small cover is returned as the raw byte array stored in the blob column.
            if (!reader.IsDBNull(26)) item.Cover = (byte[])reader.GetValue(26);
            if (!reader.IsDBNull(27)) item.ToWatch = reader.GetBoolean(27);
            if (!reader.IsDBNull(28)) item.Goofs = reader.GetString(28);
            if (!reader.IsDBNull(30)) item.PublicRating = reader.GetDouble(30);
            // A NULL NumID is filled by asking Dal for a collection number for movies, but only
            // when getLastId is true; Gets turns this off.
            if (!reader.IsDBNull(31)) item.NumId = reader.GetInt32(31);
            else if (getLastId) item.NumId = await Dal.GetLastCollectionNumber(EntityType.Movie).ConfigureAwait(false);
            return item;
        }

        /// <summary>
        /// Turns a thumbnail-list row into a ThumbItem, reading positions 0 to 24 and, when
        /// present, the artist names at 25 and 26. A row whose title is NULL, such as the all-NULL
        /// row of an aggregate that matched nothing, gives null.
        /// </summary>
        public static ThumbItem ToThumb(DbDataReader reader)
        {
            if (reader.IsDBNull(1)) return null;

            double? publicRating = null;
            double? myRating = null;
            // -1 marks a rating as unavailable, so a real score of 0 still counts as present.
            double alloCineRating = -1;
            double imdbRating = -1;

            System.Globalization.CultureInfo culture = Util.GetUsCulture();
            // Parsed with US culture so "7.5" reads the same on every machine. TryParse sets the
            // value to 0 when it fails, so it is set back to -1 here; blank or NULL text never
            // calls TryParse and stays at -1.
            if (!reader.IsDBNull(7) && !string.IsNullOrWhiteSpace(reader.GetString(7)) && !double.TryParse(reader.GetString(7), System.Globalization.NumberStyles.Float, culture, out alloCineRating)) alloCineRating = -1;
            if (!reader.IsDBNull(6) && !string.IsNullOrWhiteSpace(reader.GetString(6)) && !double.TryParse(reader.GetString(6), System.Globalization.NumberStyles.Float, culture, out imdbRating)) imdbRating = -1;
            // A stored public rating wins. Otherwise the text ratings are used: IMDb "7.5" and
            // AlloCine "3.5" give (7.5 + 3.5) / 2 = 5.5, a single usable rating is taken alone,
            // and none leaves it null.
            if (!reader.IsDBNull(19)) publicRating = reader.GetDouble(19);
            else if (imdbRating >= 0 && alloCineRating >= 0) publicRating = (imdbRating + alloCineRating) / 2;
            else if (imdbRating >= 0) publicRating = imdbRating;
            else if (alloCineRating >= 0) publicRating = alloCineRating;

            if (!reader.IsDBNull(8)) myRating = reader.GetDouble(8);

            string strOriginalTitle = string.Empty;
            if (!reader.IsDBNull(4)) strOriginalTitle = reader.GetString(4);

            string fullPath = string.Empty;

            // Path.Combine can throw on some path text. The error is logged and fullPath stays
            // empty, so one bad row does not stop the list from loading.
            try
            {
                // The full path is built only when both the folder at 17 and the file name at 16
                // are present and not blank; otherwise it stays empty.
                if (!reader.IsDBNull(17) && !reader.IsDBNull(16))
                    if (!string.IsNullOrWhiteSpace(reader.GetString(17)) && !string.IsNullOrWhiteSpace(reader.GetString(16)))
                        fullPath = System.IO.Path.Combine(reader.GetString(17), reader.GetString(16));
            }
            catch (ArgumentException argEx)
            {
                string file = string.Empty;
                string path = string.Empty;
                if (!reader.IsDBNull(17) && !string.IsNullOrWhiteSpace(reader.GetString(17))) path = reader.GetString(17);
                if (!reader.IsDBNull(16) && !string.IsNullOrWhiteSpace(reader.GetString(16))) file = reader.GetString(16);
                // An ArgumentException is logged with false as the last argument and any other
                // error with true, so the two are reported differently.
                Util.LogException(argEx, file + " " + path, false);
            }
            catch (Exception ex)
            {
                string file = string.Empty;
                string path = string.Empty;
                if (!reader.IsDBNull(17) && !string.IsNullOrWhiteSpace(reader.GetString(17))) path = reader.GetString(17);
                if (!reader.IsDBNull(16) && !string.IsNullOrWhiteSpace(reader.GetString(16))) file = reader.GetString(16);
                Util.LogException(ex, file + " " + path, true);
            }
            string strSynopsis = string.Empty;
            if (!reader.IsDBNull(9)) strSynopsis = reader.GetString(9);
            int? runtime = null;
            if (!reader.IsDBNull(3)) runtime = reader.GetInt32(3);
            string genreName = string.Empty;
            // Position 18 holds a collapsed genre list, one genre name or 'None', depending on
            // which column constant the query used.
            if (!reader.IsDBNull(18)) genreName = reader.GetString(18);
            int? numId = null;
            if (!reader.IsDBNull(20)) numId = reader.GetInt32(20);
            string metaDataName = string.Empty;
            if (!reader.IsDBNull(23)) metaDataName = reader.GetString(23);
            string barCode = string.Empty;
            if (!reader.IsDBNull(24)) barCode = reader.GetString(24);
            string firstName = string.Empty;
            string lastName = string.Empty;
            if (!reader.IsDBNull(25)) firstName = reader.GetString(25);
            if (!reader.IsDBNull(26)) lastName = reader.GetString(26);
            // With no artist columns both names stay empty, and the trimmed result is an empty
            // string rather than a single space.
            string artistName = firstName + " " + lastName;
            // Title, Id and AddedDate come first in the constructor call. Position 11 is the media
            // name, and positions 5, 10, 12, 13, 14 and 15 are read as flags without NULL checks,
            // so those columns must hold values.
            return new ThumbItem(reader.GetString(1), reader.GetString(0), reader.GetDateTime(2), runtime, strOriginalTitle, reader.GetBoolean(5), EntityType.Movie, myRating, publicRating, strSynopsis, reader.GetBoolean(10), reader.GetString(11),
                                 reader.GetBoolean(12), reader.GetBoolean(13), reader.GetBoolean(14), genreName, String.Empty, artistName.Trim(), reader.GetBoolean(15), fullPath, numId, string.Empty, string.Empty, null, metaDataName, string.Empty, string.Empty, barCode);
        }

        #endregion Methodes
    }
}
