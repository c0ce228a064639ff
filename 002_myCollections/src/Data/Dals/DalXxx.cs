/*
 * Reads and writes one kind of collection entry, stored in the XXX table of a SQLite database,
 * along with the thumbnail rows that lists show. Each method here that runs its own SQL opens a
 * new SQLiteConnection from the static connection string and binds values as parameters. Full
 * entries are mapped by ToObject and thumbnail rows by ToThumb; both read columns by position, so
 * each SELECT must list its columns in the order the mapper expects. Add, Get, GetChild and Purge
 * also delegate to the Dal and DalArtist helpers for related rows such as links, resources,
 * genres, audio tracks and subtitles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using myCollections.Data.SqlLite;
using myCollections.Utils;
using myCollections.Utils.Enums;

namespace myCollections.Data.Dals;

internal class DalXxx : IDisposable
{
    #region Constant fields

    /// <summary>
    /// Thumbnail column list in the order ToThumb reads it: 0 Id, 1 Title, 2 AddedDate, 3 Runtime,
    /// 4 IsDeleted, 5 Rating, 6 Description, 7 ToBeDeleted, 8 Media.Name, 9 IsWhish, 10 IsComplete,
    /// 11 Seen, 12 ToWatch, 13 FileName, 14 FilePath, 15 genre names, 16 PublicRating, 17 NumID, 18
    /// metadata names, 19 BarCode. The two GROUP_CONCAT aggregates need the query to group by
    /// XXX.Id so that each entry yields one row.
    /// </summary>
    public const string ConstXXXThumbWithGenreAndMetadata = @" XXX.Id, XXX.Title, XXX.AddedDate, XXX.Runtime, XXX.IsDeleted, XXX.Rating, XXX.Description, 
                                               XXX.ToBeDeleted, Media.Name, XXX.IsWhish, XXX.IsComplete,XXX.Seen, XXX.ToWatch, XXX.FileName, XXX.FilePath, 
                                                GROUP_CONCAT(DISTINCT XXX_Genre.DisplayName) AS GroupedName, PublicRating, XXX.NumID, 
                                                GROUP_CONCAT(DISTINCT MetaData.Name) AS MetaData,BarCode ";

    /// <summary>
    /// Same positions as the list above, except that column 15 is a single genre name with no
    /// aggregate, so each entry-genre pair gives its own row. Column 18 is the literal 'None',
    /// which ToThumb passes on as the metadata text.
    /// </summary>
    private const string ConstXXXThumbWithoutMetaData = @" XXX.Id, XXX.Title, XXX.AddedDate, XXX.Runtime, XXX.IsDeleted, XXX.Rating, XXX.Description, 
                                               XXX.ToBeDeleted, Media.Name, XXX.IsWhish, XXX.IsComplete,XXX.Seen, XXX.ToWatch, XXX.FileName, XXX.FilePath, 
                                               XXX_Genre.DisplayName, PublicRating, XXX.NumID, 'None',BarCode ";

    /// <summary>
    /// Same positions again, with the literal 'None' in both the genre slot (15) and the metadata
    /// slot (18), for queries that join no genre or metadata tables.
    /// </summary>
    public const string ConstXXXThumbWithoutMetaDataAndGenre = @" XXX.Id, XXX.Title, XXX.AddedDate, XXX.Runtime, XXX.IsDeleted, XXX.Rating, XXX.Description, 
                                               XXX.ToBeDeleted, Media.Name, XXX.IsWhish, XXX.IsComplete,XXX.Seen, XXX.ToWatch, XXX.FileName, XXX.FilePath, 
                                              'None', PublicRating, XXX.NumID, 'None',BarCode ";

    /// <summary>
    /// Appended after BarCode, these three columns land at ordinals 20, 21 and 22, which ToThumb
    /// reads as first name, last name and job.
    /// </summary>
    public const string ConstXxxThumbArtistPart = ", Artist.FirstName, Artist.LastName, Job.Name ";

    /// <summary>
    /// Full-entry column list in the order ToObject reads it: 0 Title, 1 Id, 2 Media_Id, through 22
    /// ToWatch, then 23 Media.Name, 24 PublicRating and 25 NumID. The queries in this class write
    /// this list inline, so any change must be made in each of them and in ToObject.
    /// </summary>
    private const string ConstXxx = @" XXX.Title, XXX.Id, XXX.Media_Id, XXX.Language_Id, XXX.FileFormat_Id, XXX.BarCode, XXX.Rating, XXX.Description,
                                           XXX.Runtime, XXX.Seen, XXX.ReleaseDate, XXX.Comments, XXX.IsDeleted, XXX.IsComplete, XXX.IsWhish, XXX.AddedDate,
                                           XXX.FileName, XXX.FilePath, XXX.ToBeDeleted, XXX.Studio_Id, XXX.Country, XXX.smallCover, XXX.ToWatch, Media.Name,
                                           XXX.PublicRating, XXX.NumID ";


    #endregion


    #region Fields

    /// <summary>
    /// Single instance, created by the static constructor and exposed through GetInstance.
    /// </summary>
    private static readonly DalXxx DalXxxInstance;
    /// <summary>
    /// Static so that the static methods (Add, AddAsync, Get, GetChild) and the instance methods
    /// open connections against the same database.
    /// </summary>
    private static string? _connectionString;

    #endregion


    #region Properties

    /// <summary>
    /// Connections opened after a set use the new value; connections already open are not affected.
    /// </summary>
    public static string? ConnectionString
    {
        get => _connectionString;
        set => _connectionString = value;
    }

    #endregion

    #region Constructors

    /// <summary>
    /// The static constructor runs once, before the type is first used. Creating the instance here
    /// is what copies Dal.ConnectionString into _connectionString when nothing was set yet.
    /// </summary>
    static DalXxx() => DalXxxInstance = new DalXxx();


    /// <summary>
    /// The copy happens only when the field is null or blank, so it captures whatever
    /// Dal.ConnectionString holds when the type is first used. A later assignment through the
    /// ConnectionString setter still replaces it.
    /// </summary>
    private DalXxx()
    {
        if (string.IsNullOrWhiteSpace(_connectionString))
            _connectionString = Dal.ConnectionString;
    }

    #region Methods

    public static DalXxx GetInstance => DalXxxInstance;

    #endregion

    /// <summary>
    /// The class holds no connection or other resource between calls, so Dispose only suppresses
    /// finalization.
    /// </summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }

    #endregion


    #region Methods

    /// <summary>
    /// Add a XXX
    /// </summary>
    public static async Task Add(XXX entity)
    {
        // Plain forwarder; callers of Add and AddAsync get the same insert-or-update behaviour.
        await AddAsync(entity).ConfigureAwait(false);
    }


    /// <summary>
    /// Add a XXX
    /// </summary>
    public static async Task AddAsync(XXX entity)
    {
        // A file format or aspect ratio whose Id is blank is handed to Dal to be added before the
        // entry row is written. FileFormat.Id is read for @param4 only after this call.
        if (entity.FileFormat is not null && string.IsNullOrWhiteSpace(entity.FileFormat.Id))
            await Dal.AddFileFormatAsync(entity.FileFormat).ConfigureAwait(false);

        if (entity.AspectRatio is not null && string.IsNullOrWhiteSpace(entity.AspectRatio.Id))
            await Dal.AddAspectRatioAsync(entity.AspectRatio).ConfigureAwait(false);

        await using (var connection = new SQLiteConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            string commandString;
            // A blank entity Id selects INSERT with a new GUID; otherwise the row with that Id is
            // updated. Both statements use the same @param1 to @param25 numbering, so one binding
            // block below serves either branch.
            if (string.IsNullOrWhiteSpace(entity.Id))
            {
                // The generated Id is written back onto the entity before the SQL runs, so the
                // caller sees it and the subtitle and audio rows below are keyed to it.
                entity.Id = Guid.NewGuid().ToString();
                commandString =
                    @"INSERT INTO XXX (Id,Media_Id,Language_Id, FileFormat_Id, Title, BarCode, Rating, Description, Runtime, 
                                                       Seen, ReleaseDate, Comments, IsDeleted, IsComplete, IsWhish, AddedDate, FileName, 
                                                       FilePath, ToBeDeleted, Studio_Id, Country, smallCover, ToWatch, PublicRating,NumID)
                                      VALUES(@param1,@param2,@param3,@param4,@param5,@param6,@param7,@param8,@param9,@param10,
                                             @param11,@param12,@param13,@param14,@param15,@param16,@param17,@param18,@param19,@param20,@param21,
                                             @param22,@param23,@param24,@param25)";
            }
            else
            {
                commandString = @"UPDATE XXX 
                                      SET Media_Id=@param2,Language_Id=@param3,FileFormat_Id=@param4,Title=@param5,BarCode=@param6,Rating=@param7,
                                          Description=@param8, Runtime=@param9, Seen=@param10, ReleaseDate=@param11, Comments=@param12, 
                                          IsDeleted=@param13, IsComplete=@param14, IsWhish=@param15, AddedDate=@param16, FileName=@param17, 
                                          FilePath=@param18, ToBeDeleted=@param19, Studio_Id=@param20, Country=@param21, 
                                          smallCover=@param22, ToWatch=@param23 ,PublicRating=@param24,NumID=@param25
                                      WHERE id=@param1";
            }

            await using (var command = new SQLiteCommand(commandString, connection))
            {
                command.Parameters.AddWithValue("@param1", entity.Id);
                // Media is dereferenced with no null check, so an entity without a Media object
                // throws here. Language, FileFormat and Publisher are optional and are stored as
                // NULL when absent.
                command.Parameters.AddWithValue("@param2", entity.Media.Id);

                if (entity.Language is not null)
                    command.Parameters.AddWithValue("@param3", entity.Language.Id);
                else
                    command.Parameters.AddWithValue("@param3", DBNull.Value);

                if (entity.FileFormat is not null)
                    command.Parameters.AddWithValue("@param4", entity.FileFormat.Id);
                else
                    command.Parameters.AddWithValue("@param4", DBNull.Value);

                command.Parameters.AddWithValue("@param5", entity.Title);
                command.Parameters.AddWithValue("@param6", entity.BarCode);
                // Several property names differ from their columns: MyRating goes to Rating,
                // Watched to Seen, Publisher.Id to Studio_Id and Cover to smallCover.
                command.Parameters.AddWithValue("@param7", entity.MyRating);
                command.Parameters.AddWithValue("@param8", entity.Description);
                command.Parameters.AddWithValue("@param9", entity.Runtime);
                command.Parameters.AddWithValue("@param10", entity.Watched);
                command.Parameters.AddWithValue("@param11", entity.ReleaseDate);
                command.Parameters.AddWithValue("@param12", entity.Comments);
                command.Parameters.AddWithValue("@param13", entity.IsDeleted);
                command.Parameters.AddWithValue("@param14", entity.IsComplete);
                command.Parameters.AddWithValue("@param15", entity.IsWhish);
                command.Parameters.AddWithValue("@param16", entity.AddedDate);
                command.Parameters.AddWithValue("@param17", entity.FileName);
                command.Parameters.AddWithValue("@param18", entity.FilePath);
                command.Parameters.AddWithValue("@param19", entity.ToBeDeleted);

                if (entity.Publisher is not null)
                    command.Parameters.AddWithValue("@param20", entity.Publisher.Id);
                else
                    command.Parameters.AddWithValue("@param20", DBNull.Value);

                command.Parameters.AddWithValue("@param21", entity.Country);
                command.Parameters.AddWithValue("@param22", entity.Cover);
                command.Parameters.AddWithValue("@param23", entity.ToWatch);
                command.Parameters.AddWithValue("@param24", entity.PublicRating);
                command.Parameters.AddWithValue("@param25", entity.NumId);
                // The connection and command are disposed when their using blocks end; the
                // child-table work below runs through Dal helpers instead of this connection.
                await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        // Subtitles are replaced rather than merged: every Movie_SubTitle row for this Id is
        // deleted, then each current item is added again. A null Subtitles list leaves the entry
        // with no subtitle rows.
        await Dal.DeleteById("Movie_SubTitle", "Movie_Id", entity.Id).ConfigureAwait(false);
        if (entity.Subtitles is not null)
        {
            foreach (var item in entity.Subtitles)
                Dal.GetInstance.AddSubTitle(item, entity.Id);
        }

        // Audio tracks follow the same delete-then-re-add pattern in Movie_Audio, keyed by the
        // entry Id in the Movie_Id column.
        await Dal.DeleteById("Movie_Audio", "Movie_Id", entity.Id).ConfigureAwait(false);
        if (entity.Audios is not null)
        {
            foreach (var item in entity.Audios)
                Dal.GetInstance.AddAudio(item, entity.Id);
        }
    }


    /// <summary>
    /// Empties every table for this entry type. The genre link table and the genre, resource, link
    /// and artist-job tables are purged before XXX, and the studio table is purged last.
    /// </summary>
    public void DeleteAll()
    {
        Dal.PurgeTable("XXX_XXXGenre");

        Dal.PurgeTable("XXX_Genre");

        Dal.PurgeTable("XXX_Ressources");

        Dal.PurgeTable("XXX_Links");

        Dal.PurgeTable("XXX_Artist_Job");

        Dal.PurgeTable("XXX");

        Dal.PurgeTable("XXX_Studio");
    }


    /// <summary>
    /// ToObject fills Language, FileFormat, Publisher and AspectRatio with objects that carry only
    /// an Id; this method replaces each of them with the full object looked up by that Id. Links,
    /// resources, artists, genres, audio tracks, subtitles and metadata are always reloaded, and
    /// getArtistCredits is passed on to DalArtist.GetArtists.
    /// </summary>
    public static async Task GetChild(XXX items, bool getArtistCredits)
    {
        items.Links = await Dal.GetLinks("XXX_Links", "XXX_Id", items.Id).ConfigureAwait(false);
        items.Ressources = await Dal.GetRessources("XXX_Ressources", "XXX_Id", items.Id).ConfigureAwait(false);

        // A Publisher object that holds only the Studio_Id value is swapped for the full row from
        // XXX_Studio.
        if (items.Publisher is not null)
            items.Publisher = await Dal.GetPublisher(items.Publisher.Id, "XXX_Studio", "Id").ConfigureAwait(false);

        items.Artists = await DalArtist.GetArtists(items.Id, EntityType.XXX, getArtistCredits, false).ConfigureAwait(false);

        items.Genres = await Dal.GetGenres("XXX_Genre", "XXX_XXXGenre", "XXX_Id", items.Id, "Genre_Id").ConfigureAwait(false);

        // Each lookup is guarded by a null check because ToObject creates the reference only when
        // its column is not NULL.
        if (items.Language is not null)
            items.Language = await Dal.GetLanguageById(items.Language.Id).ConfigureAwait(false);

        items.Audios = await Dal.GetAudios(items.Id).ConfigureAwait(false);
        items.Subtitles = await Dal.GetSubTitle(items.Id).ConfigureAwait(false);
        items.MetaDatas = await Dal.GetInstance.GetMetaDatas(items.Id).ConfigureAwait(false);

        if (items.FileFormat is not null)
            items.FileFormat = await Dal.GetInstance.GetFileFormatById(items.FileFormat.Id).ConfigureAwait(false);

        if (items.AspectRatio is not null)
            items.AspectRatio = await Dal.GetAspectRatioById(items.AspectRatio.Id).ConfigureAwait(false);
    }


    /// <summary>
    /// The inner query keeps titles that occur more than once, and the join back to XXX returns
    /// every row that has such a title. For example, two entries titled A and one titled B give two
    /// rows for A and none for B. The columns have the same shape as
    /// ConstXXXThumbWithoutMetaDataAndGenre.
    /// </summary>
    public async Task<IList> GetDupe()
    {
        var items = new ThumbItems();

        await using (var connection = new SQLiteConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            string commandString =
                @"SELECT  XXX.Id, XXX.Title, XXX.AddedDate, XXX.Runtime, XXX.IsDeleted, XXX.Rating, XXX.Description, 
                                               XXX.ToBeDeleted, Media.Name, XXX.IsWhish, XXX.IsComplete,XXX.Seen, XXX.ToWatch, XXX.FileName, XXX.FilePath, 
                                              'None', PublicRating, XXX.NumID, 'None',BarCode 
                                          FROM
                                            (Select XXX.Title
                                             From XXX
                                             Group By XXX.Title
                                             Having (Count(XXX.Title) > 1)) AS GRP
                                             INNER JOIN XXX ON XXX.TITLE = GRP.TITLE 
                                             INNER JOIN Media ON (XXX.Media_Id = Media.Id);";
            await using (var command = new SQLiteCommand(commandString, connection))
            {
                await using (DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (reader.HasRows)
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                            items.Add(ToThumb(reader)!);
                    }
                }
            }
        }

        return items;
    }


    /// <summary>
    /// The query has no WHERE or ORDER BY, so the entry returned is whichever row SQLite produces
    /// first. Its children are loaded without artist credits.
    /// </summary>
    public async Task<XXX?> GetFirst()
    {
        XXX? items = null;
        await using (var connection = new SQLiteConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            string commandString =
                @"SELECT  XXX.Title, XXX.Id, XXX.Media_Id, XXX.Language_Id, XXX.FileFormat_Id, XXX.BarCode, XXX.Rating, XXX.Description,
                                           XXX.Runtime, XXX.Seen, XXX.ReleaseDate, XXX.Comments, XXX.IsDeleted, XXX.IsComplete, XXX.IsWhish, XXX.AddedDate,
                                           XXX.FileName, XXX.FilePath, XXX.ToBeDeleted, XXX.Studio_Id, XXX.Country, XXX.smallCover, XXX.ToWatch, Media.Name,
                                           XXX.PublicRating, XXX.NumID 
                                   FROM XXX
                                   INNER JOIN Media ON (XXX.Media_Id = Media.Id);";
            await using (var command = new SQLiteCommand(commandString, connection))
            {
                await using (DbDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow).ConfigureAwait(false))
                {
                    if (reader.HasRows)
                    {
                        // HasRows guarantees at least one row, so this single ReadAsync positions
                        // the reader on it; SingleRow asks the provider for no more than that.
                        await reader.ReadAsync().ConfigureAwait(false);
                        items = await ToObject(reader).ConfigureAwait(false);
                    }
                }
            }
        }

        if (items is not null)
            await GetChild(items, false).ConfigureAwait(false);
        return items;
    }


    /// <summary>
    /// With getChild false, the result has only the columns from XXX and Media, and its Language,
    /// FileFormat and Publisher objects hold only an Id. The method returns null when no row
    /// matches, including when the entry's Media_Id has no Media row, because of the inner join.
    /// </summary>
    public static async Task<XXX?> Get(string id, bool getChild)
    {
        XXX? items = null;

        await using (var connection = new SQLiteConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            string commandString =
                @"SELECT  XXX.Title, XXX.Id, XXX.Media_Id, XXX.Language_Id, XXX.FileFormat_Id, XXX.BarCode, XXX.Rating, XXX.Description,
                                           XXX.Runtime, XXX.Seen, XXX.ReleaseDate, XXX.Comments, XXX.IsDeleted, XXX.IsComplete, XXX.IsWhish, XXX.AddedDate,
                                           XXX.FileName, XXX.FilePath, XXX.ToBeDeleted, XXX.Studio_Id, XXX.Country, XXX.smallCover, XXX.ToWatch, Media.Name,
                                           XXX.PublicRating, XXX.NumID 
                                   FROM XXX
                                   INNER JOIN Media ON (XXX.Media_Id = Media.Id)
                                   WHERE XXX.Id=@param1;";
            await using (var command = new SQLiteCommand(commandString, connection))
            {
                command.Parameters.AddWithValue("@param1", id);
                await using (DbDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow).ConfigureAwait(false))
                {
                    if (reader.HasRows)
                    {
                        await reader.ReadAsync().ConfigureAwait(false);
                        items = await ToObject(reader).ConfigureAwait(false);
                    }
                }
            }
        }

        if (items is not null && getChild)
            await GetChild(items, false).ConfigureAwait(false);
        return items;
    }

    /// <summary>
    /// Returns the smallCover blob, or null when the Id is not found or the column is NULL. A
    /// non-NULL value is cast straight to byte[].
    /// </summary>
    public async Task<byte[]?> GetCover(string id)
    {
       
        await using (var connection = new SQLiteConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            string commandString =
                @"SELECT XXX.smallCover
                                   FROM XXX
                                   WHERE XXX.Id=@param1;";
            await using (var command = new SQLiteCommand(commandString, connection))
            {
                command.Parameters.AddWithValue("@param1", id);
                await using (DbDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow).ConfigureAwait(false))
                {
                    if (reader.HasRows)
                    {
                        await reader.ReadAsync().ConfigureAwait(false);
                        if (!reader.IsDBNull(0))
                           return (byte[])reader.GetValue(0);
                    }
                }
            }
        }

     
        return null;
    }

    /// <summary>
    /// The large cover is the resource flagged IsDefault=1 for the entry. If several are flagged,
    /// only the first row read is returned.
    /// </summary>
    public async Task<byte[]?> GetBigCover(string id)
    {
       
        await using (var connection = new SQLiteConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            string commandString =
                @"SELECT XXX_Ressources.Ressource as BigCover
                                  FROM XXX_Ressources
                                  WHERE XXX_Ressources.IsDefault=1 and XXX_Ressources.XXX_Id=@param1;";
            await using (var command = new SQLiteCommand(commandString, connection))
            {
                command.Parameters.AddWithValue("@param1", id);
                await using (DbDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow).ConfigureAwait(false))
                {
                    if (reader.HasRows)
                    {
                        await reader.ReadAsync().ConfigureAwait(false);
                        if (!reader.IsDBNull(0))
                           return (byte[])reader.GetValue(0);
                    }
                }
            }
        }

       
        return null;
    }


    /// <summary>
    /// Rows are mapped with getLastId false, so a NULL NumID leaves NumId unset instead of calling
    /// Dal.GetLastCollectionNumber once per row. No child data is loaded.
    /// </summary>
    public async Task<IList> Gets()
    {
        List<XXX> items = new();

        await using (var connection = new SQLiteConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            string commandString =
                @"SELECT  XXX.Title, XXX.Id, XXX.Media_Id, XXX.Language_Id, XXX.FileFormat_Id, XXX.BarCode, XXX.Rating, XXX.Description,
                                           XXX.Runtime, XXX.Seen, XXX.ReleaseDate, XXX.Comments, XXX.IsDeleted, XXX.IsComplete, XXX.IsWhish, XXX.AddedDate,
                                           XXX.FileName, XXX.FilePath, XXX.ToBeDeleted, XXX.Studio_Id, XXX.Country, XXX.smallCover, XXX.ToWatch, Media.Name,
                                           XXX.PublicRating, XXX.NumID 
                                   FROM  XXX
                                   INNER JOIN Media ON (XXX.Media_Id = Media.Id);";
            await using (var command = new SQLiteCommand(commandString, connection))
            {
                await using (DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (reader.HasRows)
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                            items.Add(await ToObject(reader, false).ConfigureAwait(false));
                    }
                }
            }
        }

        return items;
    }


    public async Task<XXX?> Gets(string mediaName, string filePath, string fileName)
    {
        XXX? items = null;

        await using (var connection = new SQLiteConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            string commandString =
                @"SELECT  XXX.Title, XXX.Id, XXX.Media_Id, XXX.Language_Id, XXX.FileFormat_Id, XXX.BarCode, XXX.Rating, XXX.Description,
                                           XXX.Runtime, XXX.Seen, XXX.ReleaseDate, XXX.Comments, XXX.IsDeleted, XXX.IsComplete, XXX.IsWhish, XXX.AddedDate,
                                           XXX.FileName, XXX.FilePath, XXX.ToBeDeleted, XXX.Studio_Id, XXX.Country, XXX.smallCover, XXX.ToWatch, Media.Name,
                                           XXX.PublicRating, XXX.NumID 
                                   FROM XXX
                                   INNER JOIN Media ON (XXX.Media_Id = Media.Id)
                                   WHERE Media.Name = @param1 AND  XXX.FileName = @param2 AND  XXX.FilePath = @param3;";
            await using (var command = new SQLiteCommand(commandString, connection))
            {
                command.Parameters.AddWithValue("@param1", mediaName);
                command.Parameters.AddWithValue("@param2", fileName);
                command.Parameters.AddWithValue("@param3", filePath);
                await using (DbDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow).ConfigureAwait(false))
                {
                    if (reader.HasRows)
                    {
                        await reader.ReadAsync().ConfigureAwait(false);
                        items = await ToObject(reader).ConfigureAwait(false);
                    }
                }
            }
        }

        if (items is not null)
            await GetChild(items, false).ConfigureAwait(false);

        return items;
    }


    /// <summary>
    /// Unlike Gets(), this uses ToObject's default getLastId of true, so every row with a NULL
    /// NumID makes a separate Dal.GetLastCollectionNumber call while the reader is open. No child
    /// data is loaded.
    /// </summary>
    public async Task<IList> GetByMedia(string mediaName)
    {
        List<XXX> items = new();

        await using (var connection = new SQLiteConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            string commandString =
                @"SELECT  XXX.Title, XXX.Id, XXX.Media_Id, XXX.Language_Id, XXX.FileFormat_Id, XXX.BarCode, XXX.Rating, XXX.Description,
                                           XXX.Runtime, XXX.Seen, XXX.ReleaseDate, XXX.Comments, XXX.IsDeleted, XXX.IsComplete, XXX.IsWhish, XXX.AddedDate,
                                           XXX.FileName, XXX.FilePath, XXX.ToBeDeleted, XXX.Studio_Id, XXX.Country, XXX.smallCover, XXX.ToWatch, Media.Name,
                                           XXX.PublicRating, XXX.NumID 
                                   FROM  XXX
                                   INNER JOIN Media ON (XXX.Media_Id = Media.Id)
                                   WHERE Media.Name = @param1;";
            await using (var command = new SQLiteCommand(commandString, connection))
            {
                command.Parameters.AddWithValue("@param1", mediaName);
                await using (DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (reader.HasRows)
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                            items.Add(await ToObject(reader).ConfigureAwait(false));
                    }
                }
            }
        }

        return items;
    }


    /// <summary>
    /// Counts the genre-link rows whose genre display name equals strGenre and whose entry has a
    /// non-NULL Title. A null or empty name returns 0 without touching the database.
    /// </summary>
    public async Task<int> GetCountByType(string strGenre)
    {
        int number = 0;

        if (string.IsNullOrEmpty(strGenre)) return number;

        await using (var connection = new SQLiteConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            string commandString =
                @"SELECT Count(XXX.Title)
                                       FROM XXX_XXXGenre
                                       INNER JOIN XXX ON (XXX_XXXGenre.XXX_Id = XXX.Id)
                                       INNER JOIN XXX_Genre ON (XXX_XXXGenre.Genre_Id = XXX_Genre.Id)
                                       WHERE XXX_Genre.DisplayName = @param1;";
            await using (var command = new SQLiteCommand(commandString, connection))
            {
                command.Parameters.AddWithValue("@param1", strGenre);
                await using (DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (reader.HasRows)
                    {
                        await reader.ReadAsync().ConfigureAwait(false);
                        // COUNT with no GROUP BY returns exactly one row, 0 when nothing matches,
                        // so the value is read without a NULL check.
                        number = reader.GetInt32(0);
                    }
                }
            }
        }

        return number;
    }

    /// <summary>
    /// This uses the aggregates of ConstXXXThumbWithGenreAndMetadata without GROUP BY, so all
    /// joined rows for the Id collapse into one row. When the Id does not exist, SQLite still
    /// returns one row with a NULL Id, and ToThumb turns that into a null result.
    /// </summary>
    public async Task<ThumbItem?> GetThumb(string id)
    {
        ThumbItem? items = null;

        await using (var connection = new SQLiteConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            string commandString =
                @"SELECT  XXX.Id, XXX.Title, XXX.AddedDate, XXX.Runtime, XXX.IsDeleted, XXX.Rating, XXX.Description, 
                                               XXX.ToBeDeleted, Media.Name, XXX.IsWhish, XXX.IsComplete,XXX.Seen, XXX.ToWatch, XXX.FileName, XXX.FilePath, 
                                                GROUP_CONCAT(DISTINCT XXX_Genre.DisplayName) AS GroupedName, PublicRating, XXX.NumID, 
                                                GROUP_CONCAT(DISTINCT MetaData.Name) AS MetaData,BarCode  
                                   FROM XXX

                                   LEFT JOIN XXX_XXXGenre ON (XXX.Id = XXX_XXXGenre.XXX_Id)
                                   LEFT JOIN XXX_Genre ON ( XXX_XXXGenre.Genre_Id = XXX_Genre.Id)

                                   LEFT JOIN Item_MetaData ON (XXX.Id =Item_MetaData.Item_Id)
                                   LEFT JOIN MetaData ON (Item_MetaData.MetaData_Id = MetaData.Id)    

                                   INNER JOIN Media ON (XXX.Media_Id = Media.Id)
                                   WHERE XXX.Id=@param1;";
            await using (var command = new SQLiteCommand(commandString, connection))
            {
                command.Parameters.AddWithValue("@param1", id);
                await using (DbDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow).ConfigureAwait(false))
                {
                    if (reader.HasRows)
                    {
                        await reader.ReadAsync().ConfigureAwait(false);
                        items = ToThumb(reader);
                    }
                }
            }
        }

        return items;
    }

    /// <summary>
    /// Each entry has two independent LEFT JOIN chains, one for genres and one for metadata, which
    /// multiply its rows. An entry with 2 genres and 3 metadata names gives 6 joined rows, which
    /// GROUP BY XXX.Id and GROUP_CONCAT(DISTINCT ...) reduce to one row holding "G1,G2" and the
    /// three names.
    /// </summary>
    public async Task<ThumbItems> GetThumbs()
    {
        try
        {
            var items = new ThumbItems();
            await using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                string commandString =
                    @"SELECT  XXX.Id, XXX.Title, XXX.AddedDate, XXX.Runtime, XXX.IsDeleted, XXX.Rating, XXX.Description, 
                                               XXX.ToBeDeleted, Media.Name, XXX.IsWhish, XXX.IsComplete,XXX.Seen, XXX.ToWatch, XXX.FileName, XXX.FilePath, 
                                                GROUP_CONCAT(DISTINCT XXX_Genre.DisplayName) AS GroupedName, PublicRating, XXX.NumID, 
                                                GROUP_CONCAT(DISTINCT MetaData.Name) AS MetaData,BarCode 
                                   FROM XXX
                                   
                                   LEFT JOIN XXX_XXXGenre ON (XXX.Id = XXX_XXXGenre.XXX_Id)
                                   LEFT JOIN XXX_Genre ON ( XXX_XXXGenre.Genre_Id = XXX_Genre.Id)

                                   LEFT JOIN Item_MetaData ON (XXX.Id =Item_MetaData.Item_Id)
                                   LEFT JOIN MetaData ON (Item_MetaData.MetaData_Id = MetaData.Id)    

                                   INNER JOIN Media ON (XXX.Media_Id = Media.Id)
                                   GROUP BY XXX.Id;";
                await using (var command = new SQLiteCommand(commandString, connection))
                {
                    await using (DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        if (reader.HasRows)
                        {
                            while (await reader.ReadAsync().ConfigureAwait(false))
                                items.Add(ToThumb(reader)!);
                        }
                    }
                }
            }

            return items;
        }
        catch (Exception ex)
        {
            // Failures are logged together with the connection string and then rethrown, so
            // callers still see the exception.
            Util.LogException(ex, _connectionString!);
            throw;
        }
    }

    /// <summary>
    /// Returns thumbnail rows for a comma-separated list of entry Ids, grouped per entry as in
    /// GetThumbs.
    /// </summary>
    public async Task<ThumbItems> GetLoans(string ids)
    {
        var items = new ThumbItems();

        // Each piece is trimmed, then stripped of surrounding single or double quotes, and empty
        // pieces are dropped. For example, " 'a', \"b\",," becomes ["a", "b"].
        var idList = (ids ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
                                          .Select(x => x.Trim().Trim('\'', '"'))
                                          .ToList();
        // One named parameter per Id, @id0, @id1 and so on; these names are joined into the IN
        // list below. A null or empty ids string gives an empty IN list.
        var paramNames = idList.Select((_, index) => "@id" + index).ToList();

        await using (var connection = new SQLiteConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            string commandString =
                $@"SELECT {ConstXXXThumbWithGenreAndMetadata}
                                   FROM XXX
                                   
                                   LEFT JOIN XXX_XXXGenre ON (XXX.Id = XXX_XXXGenre.XXX_Id)
                                   LEFT JOIN XXX_Genre ON ( XXX_XXXGenre.Genre_Id = XXX_Genre.Id)

                                   LEFT JOIN Item_MetaData ON (XXX.Id =Item_MetaData.Item_Id)
                                   LEFT JOIN MetaData ON (Item_MetaData.MetaData_Id = MetaData.Id)    

                                   INNER JOIN Media ON (XXX.Media_Id = Media.Id)
                                   WHERE XXX.Id in ({string.Join(",", paramNames)})
                                      GROUP BY XXX.Id;";
            await using (var command = new SQLiteCommand(commandString, connection))
            {
                // paramNames and idList were built from the same sequence, so index i binds the
                // i-th Id to the i-th placeholder.
                for (int index = 0; index < idList.Count; index++)
                    command.Parameters.AddWithValue(paramNames[index], idList[index]);

                await using (DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (reader.HasRows)
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                            items.Add(ToThumb(reader)!);
                    }
                }
            }
        }

        return items;
    }


    /// <summary>
    /// Returns one row per artist-job link, so an entry with three credits appears three times,
    /// once with each artist and job. An entry with no links appears once with NULL artist columns,
    /// which ToThumb turns into an artist name of a single space.
    /// </summary>
    public async Task<IList> GetThumbByArtist()
    {
        var thumbItems = new List<ThumbItem>();

        await using (var connection = new SQLiteConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
		    string commandString =
                @"SELECT  XXX.Id, XXX.Title, XXX.AddedDate, XXX.Runtime, XXX.IsDeleted, XXX.Rating, XXX.Description, 
                                               XXX.ToBeDeleted, Media.Name, XXX.IsWhish, XXX.IsComplete,XXX.Seen, XXX.ToWatch, XXX.FileName, XXX.FilePath, 
                                              'None', PublicRating, XXX.NumID, 'None',BarCode , Artist.FirstName, Artist.LastName, Job.Name 
                                   FROM XXX
                                   
                                   LEFT OUTER JOIN XXX_Artist_Job ON (XXX.Id=XXX_Artist_Job.XXX_Id)
                                   LEFT OUTER JOIN Artist ON (XXX_Artist_Job.Artist_Id = Artist.Id)
                                   LEFT OUTER JOIN Job ON (XXX_Artist_Job.Job_Id = Job.Id)
                                   
                                   INNER JOIN Media ON (XXX.Media_Id = Media.Id);";
            await using (var command = new SQLiteCommand(commandString, connection))
            {
                await using (DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (reader.HasRows)
                        while (await reader.ReadAsync().ConfigureAwait(false))
                            thumbItems.Add(ToThumb(reader)!);
                }
            }
        }

        return thumbItems;
    }


    /// <summary>
    /// Two queries run on the same connection. The first returns one row per entry and genre pair,
    /// so an entry with two genres appears twice, once with each genre name. The second adds
    /// entries that have no genre link, labelled 'None'. Together they cover every entry that has a
    /// Media row.
    /// </summary>
    public async Task<IList> GetThumbByTypes()
    {
        var items = new ThumbItems();

        await using (var connection = new SQLiteConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            string commandString =
                @"SELECT Distinct  XXX.Id, XXX.Title, XXX.AddedDate, XXX.Runtime, XXX.IsDeleted, XXX.Rating, XXX.Description, 
                                               XXX.ToBeDeleted, Media.Name, XXX.IsWhish, XXX.IsComplete,XXX.Seen, XXX.ToWatch, XXX.FileName, XXX.FilePath, 
                                               XXX_Genre.DisplayName, PublicRating, XXX.NumID, 'None',BarCode 
                                       FROM XXX_Genre
                                       INNER JOIN XXX_XXXGenre ON XXX_Genre.Id = XXX_XXXGenre.Genre_Id
                                       INNER JOIN XXX ON XXX_XXXGenre.XXX_Id = XXX.Id
                                       INNER JOIN Media ON XXX.Media_Id = Media.Id;";
            await using (var command = new SQLiteCommand(commandString, connection))
            {
                await using (DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (reader.HasRows)
                        while (await reader.ReadAsync().ConfigureAwait(false))
                            items.Add(ToThumb(reader)!);
                }
            }

            // NOT EXISTS picks exactly the entries the first query's inner joins skipped because
            // they have no row in XXX_XXXGenre.
            commandString =
                @"SELECT  XXX.Id, XXX.Title, XXX.AddedDate, XXX.Runtime, XXX.IsDeleted, XXX.Rating, XXX.Description, 
                                               XXX.ToBeDeleted, Media.Name, XXX.IsWhish, XXX.IsComplete,XXX.Seen, XXX.ToWatch, XXX.FileName, XXX.FilePath, 
                                              'None', PublicRating, XXX.NumID, 'None',BarCode  
                                       FROM XXX
                                       INNER JOIN Media ON (XXX.Media_Id = Media.Id)
                                       WHERE NOT EXISTS (SELECT * 
	                                                     FROM [XXX_XXXGenre]
	                                                     WHERE [XXX].[Id] = [XXX_XXXGenre].[XXX_Id]) ;";
            await using (var command = new SQLiteCommand(commandString, connection))
            {
                await using (DbDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    if (reader.HasRows)
                        while (await reader.ReadAsync().ConfigureAwait(false))
                            items.Add(ToThumb(reader)!);
                }
            }
        }

        return items;
    }


    /// <summary>
    /// Resources, links, subtitles, audio tracks and artist links are deleted before the entry row.
    /// The studio check runs after the row is deleted, so the deleted entry no longer counts as a
    /// reference.
    /// </summary>
    public async Task Purge(XXX item)
    {
        // A blank Id skips every delete, but the studio orphan check below still runs when
        // Publisher has an Id.
        if (!string.IsNullOrWhiteSpace(item.Id))
        {
            await Dal.DeleteById("XXX_Ressources", "XXX_Id", item.Id).ConfigureAwait(false);
            await Dal.DeleteById("XXX_Links", "XXX_Id", item.Id).ConfigureAwait(false);
            await Dal.DeleteById("Movie_SubTitle", "Movie_Id", item.Id).ConfigureAwait(false);
            await Dal.DeleteById("Movie_Audio", "Movie_Id", item.Id).ConfigureAwait(false);
            await Dal.DeleteById("XXX_Artist_Job", "XXX_Id", item.Id).ConfigureAwait(false);
            await Dal.DeleteById("XXX", "Id", item.Id).ConfigureAwait(false);
        }

        // Dal.DeleteOrphelans receives the studio Id together with the XXX table and Studio_Id
        // column to check for remaining references.
        if (item.Publisher is not null)
            if (!string.IsNullOrWhiteSpace(item.Publisher.Id))
                Dal.DeleteOrphelans("XXX_Studio", item.Publisher.Id, "XXX", "Studio_Id");
    }


    /// <summary>
    /// Sets only the ToBeDeleted flag; the row and its child rows stay in place. Any failure is
    /// logged and rethrown.
    /// </summary>
    public async Task SetDeleted(string id, bool toBeDeleted)
    {
        try
        {
            await using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                string commandString =
                    @"UPDATE XXX 
                                          SET ToBeDeleted=@param2
                                          WHERE id=@param1";
                await using (var command = new SQLiteCommand(commandString, connection))
                {
                    command.Parameters.AddWithValue("@param1", id);
                    command.Parameters.AddWithValue("@param2", toBeDeleted);
                    await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            Util.LogException(ex, string.Empty);
            throw;
        }
    }


    /// <summary>
    /// The toWatch argument is the value written to ToWatch.
    /// </summary>
    public async Task SetToWatch(string id, bool toWatch)
    {
        // A failure is logged with an empty context string and rethrown, the same as in
        // SetDeleted.
        try
        {
            await using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                string commandString =
                    @"UPDATE XXX 
                                          SET ToWatch=@param2
                                          WHERE Id=@param1";
                await using (var command = new SQLiteCommand(commandString, connection))
                {
                    command.Parameters.AddWithValue("@param1", id);
                    command.Parameters.AddWithValue("@param2", toWatch);
                    await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            Util.LogException(ex, string.Empty);
            throw;
        }
    }


    /// <summary>
    /// Writes the watched flag to the Seen column.
    /// </summary>
    public async Task SetWatched(string id, bool watched)
    {
        try
        {
            await using (var connection = new SQLiteConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                string commandString =
                    @"UPDATE XXX 
                                          SET Seen=@param2
                                          WHERE Id=@param1";
                await using (var command = new SQLiteCommand(commandString, connection))
                {
                    command.Parameters.AddWithValue("@param1", id);
                    command.Parameters.AddWithValue("@param2", watched);
                    await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }
        catch (SQLiteException ex)
        {
            // A SQLiteException is logged and not rethrown, so the caller cannot tell that the
            // write failed. A "readonly database" message is logged with the third argument false;
            // other SQLite errors use the default logging. Non-SQLite exceptions are logged and
            // rethrown.
            if (!string.IsNullOrWhiteSpace(ex.Message) &&
                ex.Message.Contains("attempt to write a readonly database"))
                Util.LogException(ex, string.Empty, false);
            else
                Util.LogException(ex, string.Empty);
        }
        catch (Exception ex)
        {
            Util.LogException(ex, string.Empty);
            throw;
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Maps one row in ConstXxx order. Columns 0, 1, 2 and 23 are read with no NULL check and must
    /// be present. Language, FileFormat, Media and Publisher receive objects that hold only an Id
    /// (Media also gets its name), which GetChild later replaces. The method is async only for the
    /// NumId fallback at the end.
    /// </summary>
    private static async Task<XXX> ToObject(DbDataReader reader, bool getLastId = true)
    {
        var item = new XXX
        {
            Title = reader.GetString(0),
            Id = reader.GetString(1),
            Media = new Media { Id = reader.GetString(2), Name = reader.GetString(23) }
        };

        if (!reader.IsDBNull(3))
        {
            item.Language = new Language
            {
                Id = reader.GetString(3),
            };
        }

        // FileFormat_Id becomes an Id-only FileFormat; GetChild resolves the rest of it through
        // Dal.
        if (!reader.IsDBNull(4))
            item.FileFormat = new FileFormat
            {
                Id = reader.GetString(4)
            };

        if (!reader.IsDBNull(5)) item.BarCode = reader.GetString(5);

        if (!reader.IsDBNull(6)) item.MyRating = reader.GetInt32(6);

        if (!reader.IsDBNull(7)) item.Description = reader.GetString(7);

        if (!reader.IsDBNull(8)) item.Runtime = reader.GetInt32(8);

        // Boolean columns such as Seen, IsDeleted and ToWatch are read with GetBoolean, which
        // matches the bool values Add writes into them.
        if (!reader.IsDBNull(9)) item.Watched = reader.GetBoolean(9);

        if (!reader.IsDBNull(10)) item.ReleaseDate = reader.GetDateTime(10);

        if (!reader.IsDBNull(11)) item.Comments = reader.GetString(11);

        if (!reader.IsDBNull(12)) item.IsDeleted = reader.GetBoolean(12);

        if (!reader.IsDBNull(13)) item.IsComplete = reader.GetBoolean(13);

        if (!reader.IsDBNull(14)) item.IsWhish = reader.GetBoolean(14);

        if (!reader.IsDBNull(15)) item.AddedDate = reader.GetDateTime(15);

        if (!reader.IsDBNull(16)) item.FileName = reader.GetString(16);

        if (!reader.IsDBNull(17)) item.FilePath = reader.GetString(17);

        if (!reader.IsDBNull(18)) item.ToBeDeleted = reader.GetBoolean(18);

        if (!reader.IsDBNull(19)) item.Publisher = new Publisher { Id = reader.GetString(19) };

        if (!reader.IsDBNull(20)) item.Country = reader.GetString(20);

        // smallCover is cast directly to byte[], so it must hold a blob whenever it is not NULL.
        if (!reader.IsDBNull(21)) item.Cover = (byte[])reader.GetValue(21);

        if (!reader.IsDBNull(22)) item.ToWatch = reader.GetBoolean(22);

        // Ordinal 23, Media.Name, was already read into Media above, which is why this step goes
        // from 22 to 24.
        if (!reader.IsDBNull(24)) item.PublicRating = reader.GetDouble(24);

        // A NULL NumID is filled from Dal.GetLastCollectionNumber when getLastId is true; with
        // false, NumId keeps its default.
        if (!reader.IsDBNull(25))
            item.NumId = reader.GetInt32(25);
        else if (getLastId)
            item.NumId = await Dal.GetLastCollectionNumber(EntityType.XXX).ConfigureAwait(false);

        return item;
    }


    /// <summary>
    /// Maps one row laid out like the thumbnail column lists. Only a NULL Id (column 0) returns
    /// null. Title, AddedDate, Media.Name and the flags at ordinals 4, 7, 9, 10, 11 and 12 are read
    /// with no NULL check. BarCode at ordinal 19 is not read.
    /// </summary>
    public static ThumbItem? ToThumb(DbDataReader reader)
    {
        if (reader.IsDBNull(0))
            return null;

        int? myRating = default;

        if (!reader.IsDBNull(5)) myRating = reader.GetInt32(5);

        string path = string.Empty;
        // A full path is built only when both FilePath (14) and FileName (13) are non-blank. For
        // example, "D:\Movies" and "a.mkv" combine to "D:\Movies\a.mkv"; if either is missing, the
        // path stays empty.
        if (!reader.IsDBNull(14) && !reader.IsDBNull(13))
            if (!string.IsNullOrWhiteSpace(reader.GetString(14)) && !string.IsNullOrWhiteSpace(reader.GetString(13)))
                path = Path.Combine(reader.GetString(14), reader.GetString(13));

        string description = string.Empty;
        if (!reader.IsDBNull(6)) description = reader.GetString(6);

        int? runtime = default;
        if (!reader.IsDBNull(3)) runtime = reader.GetInt32(3);

        string genreName = string.Empty;
        // Depending on the query, column 15 holds the comma-joined genre names, a single genre
        // name or 'None'.
        if (!reader.IsDBNull(15)) genreName = reader.GetString(15);

        double? publicrating = default;
        if (!reader.IsDBNull(16)) publicrating = reader.GetDouble(16);

        int? numId = default;
        if (!reader.IsDBNull(17)) numId = reader.GetInt32(17);

        string firstName = string.Empty;
        // Ordinals 20 to 22 carry data only in queries that append ConstXxxThumbArtistPart; each
        // value is read only when it is not NULL.
        if (!reader.IsDBNull(20))
            firstName = reader.GetString(20);

        string lastName = string.Empty;
        if (!reader.IsDBNull(21))
            lastName = reader.GetString(21);

        // The two names are joined without trimming, so a row with no artist gives " ", and a
        // first name of "Ann" with no last name gives "Ann ".
        string artistName = firstName + " " + lastName;

        string metaData = string.Empty;
        if (!reader.IsDBNull(18))
            metaData = reader.GetString(18);

        string job = string.Empty;
        if (!reader.IsDBNull(22))
            job =  reader.GetString(22);

        // ThumbItem takes its arguments by position. The string.Empty and null entries fill slots
        // this type has no data for, and ToThumb always sets the collection type to
        // EntityType.XXX.
        return new ThumbItem(
         reader.GetString(1), //Title
         reader.GetString(0), //Id
       reader.GetDateTime(2), //addeddate
        runtime, //runtime
        string.Empty,//originalTitle
         reader.GetBoolean(4), //IsDeleted
         EntityType.XXX, //collectionType
             myRating, //myRating
          publicrating, //publicRating
           description, //description
         reader.GetBoolean(7), // ToBeDeleted
          reader.GetString(8), //mediaName
            reader.GetBoolean(9), //isWishList
             reader.GetBoolean(10), //IsComplete
             reader.GetBoolean(11), //Watched
           genreName, //genreName
           string.Empty,
           artistName, //artistName
         reader.GetBoolean(12), // ToWatch
         path, //fullPath
              numId, // NumId
           string.Empty,
           string.Empty,
           null,
            metaData, //MetaData
           string.Empty,
           string.Empty,
               job// ArtistJob
        );
    }

    #endregion
}
