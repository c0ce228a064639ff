/*
 * Runs each item Dal against a fresh database from TestDatabase, always in the same order. Add the
 * item, which gives it its Id. Seed genre, artist and link rows for that Id with AddRelations.
 * Save its resources through DalRessources. Read the item back in full and as a grid thumb, then
 * delete it and count the leftover rows. AddRelations must come after the add because it needs the
 * new Id. The Database collection keeps these tests from running in parallel with others in that
 * collection.
 */
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;

namespace myCollections.Tests.Data;

/// <summary>Each item Dal saves an item, reads it back with its relations and as a grid thumb, and deletes it.</summary>
[Collection("Database")]
public class DalItemsTests
{
    /// <summary>
    /// One array serves as both Cover and the default Image resource, so GetBigCover's bytes can be
    /// compared with it whichever source it reads.
    /// </summary>
    private static readonly byte[] CoverBytes = [1, 2, 3, 4];

    /// <summary>
    /// A new list is made on each call, so each item gets its own Ressource object.
    /// </summary>
    private static List<Ressource> Cover() =>
        [new Ressource { ResourcesType = new ResourcesType { Id = "Image" }, Value = CoverBytes, IsDefault = true }];

    [Fact]
    public async Task Books_round_trip()
    {
        using var db = await TestDatabase.CreateAsync();
        var book = new Books { Title = "Dune", Media = new Media { Id = db.AddMedia("Shelf") }, AddedDate = DateTime.Today, Cover = CoverBytes, NbrPages = 412, Ressources = Cover() };
        await DalBooks.Add(book);
        db.AddRelations(book.Id, "BookType", "Books_BookType", "Books_Id", "BookType_Id", "Book_Artist_Job", "Book_Id", "Book_Links", "Books_Id");
        await DalRessources.SaveAsync(db.ConnectionString, book);

        var read = await DalBooks.Get(book.Id, false, true);
        Assert.Equal(("Dune", (int?)412, "Shelf"), (read.Title, read.NbrPages, read.Media.Name));
        Assert.Equal(CoverBytes, read.Cover);
        Assert.Equal("Fantasy", Assert.Single(read.Genres).DisplayName);
        var artist = Assert.Single(read.Artists);
        Assert.Equal(("Ann Lee", "Author"), (artist.FulleName, artist.Job.Name));
        Assert.Equal("https://example.org/item", Assert.Single(read.Links).Path);
        Assert.Equal("Image", Assert.Single(read.Ressources).ResourcesType.Name);
        Assert.Equal(CoverBytes, await DalBooks.GetInstance.GetBigCover(book.Id));

        var thumb = await DalBooks.GetThumb(book.Id);
        // The thumb takes its Type from the genre, its Artist from the artist's full name and its
        // Media from the media name.
        Assert.Equal(("Dune", "Fantasy", "Ann Lee", "Shelf"), (thumb.Name, thumb.Type, thumb.Artist, thumb.Media));

        await DalBooks.GetInstance.Purge(read);
        // The Artist table is polled until it is empty, so the test does not rely on Purge's
        // deletions being visible the moment Purge returns.
        await TestDatabase.WaitUntil(() => db.Count("SELECT COUNT(*) FROM Artist") == 0);
        Assert.Null(await DalBooks.Get(book.Id, false, true));
        // Counts cannot be negative, so a sum of zero means that both the resource table and the
        // link table are empty.
        Assert.Equal(0, db.Count("SELECT COUNT(*) FROM Books_Ressources") + db.Count("SELECT COUNT(*) FROM Book_Links"));
    }

    [Fact]
    public async Task Book_format_is_stored_when_AddBookFormat_returns()
    {
        using var db = await TestDatabase.CreateAsync();
        var format = new FileFormat { Name = "epub" };
        // AddBookFormat fills format.Id, and the lookup by name must return that same Id.
        await DalBooks.GetInstance.AddBookFormat(format);
        Assert.Equal(format.Id, (await DalBooks.GetInstance.GetBookFormatByName("epub")).Id);
    }

    [Fact]
    public async Task Movie_round_trip()
    {
        using var db = await TestDatabase.CreateAsync();
        var movie = new Movie
        {
            Title = "Alien", Media = new Media { Id = db.AddMedia("DVD") }, Cover = CoverBytes, Runtime = 117,
            Subtitles = [new Language { ShortName = "fr", DisplayName = "French" }],
            Audios = [new Audio { Language = new Language { ShortName = "en", DisplayName = "English" }, AudioType = new AudioType { Name = "DTS" } }],
            Ressources = Cover()
        };
        await DalMovie.GetInstance.Add(movie);
        db.AddRelations(movie.Id, "Movie_Genre", "Movie_MovieGenre", "Movie_Id", "MovieGenre", "Movie_Artist_Job", "Movie_Id", "Movie_Links", "Movie_Id");
        await DalRessources.SaveAsync(db.ConnectionString, movie);

        var read = await DalMovie.Get(movie.Id, true, true, true, false, false, true);
        Assert.Equal(("Alien", (int?)117, "DVD"), (read.Title, read.Runtime, read.Media.Name));
        // AddedDate is never set on the movie, yet it is not null once read back, so saving fills
        // it.
        Assert.NotNull(read.AddedDate);
        Assert.Equal("Fantasy", Assert.Single(read.Genres).DisplayName);
        Assert.Equal("Ann", Assert.Single(read.Artists).FirstName);
        Assert.Equal("https://example.org/item", Assert.Single(read.Links).Path);
        Assert.Equal("French", Assert.Single(read.Subtitles).DisplayName);
        Assert.Equal("DTS", Assert.Single(read.Audios).AudioType.Name);
        Assert.Equal(CoverBytes, await DalMovie.GetInstance.GetBigCover(movie.Id));

        var thumb = await DalMovie.GetThumb(movie.Id);
        Assert.Equal(("Alien", "Fantasy", (int?)117), (thumb.Name, thumb.Type, thumb.Runtime));

        // Movies are purged by Id, and the result is checked straight away without WaitUntil.
        await DalMovie.GetInstance.Purge(movie.Id);
        Assert.Null(await DalMovie.Get(movie.Id, false, false, false, false, false, false));
        Assert.Equal(0, db.Count("SELECT COUNT(*) FROM Movie_Ressources") + db.Count("SELECT COUNT(*) FROM Movie_Links"));
    }

    [Fact]
    public async Task Xxx_round_trip()
    {
        using var db = await TestDatabase.CreateAsync();
        var item = new XXX
        {
            Title = "Night", Media = new Media { Id = db.AddMedia("Disk") }, AddedDate = DateTime.Today, Cover = CoverBytes,
            FileFormat = new FileFormat { Name = "mkv" }, Subtitles = [new Language { ShortName = "de", DisplayName = "German" }],
            Ressources = Cover()
        };
        await DalXxx.AddAsync(item);
        db.AddRelations(item.Id, "XXX_Genre", "XXX_XXXGenre", "XXX_Id", "Genre_Id", "XXX_Artist_Job", "XXX_Id", "XXX_Links", "XXX_Id");
        await DalRessources.SaveAsync(db.ConnectionString, item);

        var read = await DalXxx.Get(item.Id, true);
        Assert.Equal(("Night", "mkv", "Disk"), (read!.Title, read.FileFormat.Name, read.Media.Name));
        Assert.Equal("Fantasy", Assert.Single(read.Genres).DisplayName);
        Assert.Equal("Lee", Assert.Single(read.Artists).LastName);
        Assert.Equal("https://example.org/item", Assert.Single(read.Links).Path);
        Assert.Equal("German", Assert.Single(read.Subtitles).DisplayName);
        Assert.Equal(CoverBytes, await DalXxx.GetInstance.GetBigCover(item.Id));

        var thumb = await DalXxx.GetInstance.GetThumb(item.Id);
        Assert.Equal(("Night", "Fantasy", "Disk"), (thumb!.Name, thumb.Type, thumb.Media));

        await DalXxx.GetInstance.Purge(read);
        // As with books, the purge is polled for, here until the XXX table is empty.
        await TestDatabase.WaitUntil(() => db.Count("SELECT COUNT(*) FROM XXX") == 0);
        Assert.Equal(0, db.Count("SELECT COUNT(*) FROM XXX_Ressources") + db.Count("SELECT COUNT(*) FROM XXX_Links"));
    }

    [Fact]
    public async Task Games_round_trip()
    {
        using var db = await TestDatabase.CreateAsync();
        var game = new Gamez { Title = "Zelda", Media = new Media { Id = db.AddMedia("Cartridge") }, Cover = CoverBytes, Price = 50, Ressources = Cover() };
        var id = await DalGames.AddAsync(game);
        // The artist-job table and its column are null because games get no artist relation, so
        // the test checks no artists here.
        db.AddRelations(id, "GamezType", "Gamez_GamezType", "Gamez_Id", "GamezType_Id", null, null, "Gamez_Links", "Gamez_Id");
        await DalRessources.SaveAsync(db.ConnectionString, game);

        var read = await DalGames.Get(id, true);
        Assert.Equal(("Zelda", (int?)50, "Cartridge"), (read.Title, read.Price, read.Media.Name));
        Assert.Equal(CoverBytes, read.Cover);
        Assert.Equal("Fantasy", Assert.Single(read.Genres).DisplayName);
        Assert.Equal("https://example.org/item", Assert.Single(read.Links).Path);
        Assert.Equal(CoverBytes, Assert.Single(read.Ressources).Value);

        game.Title = "Zelda II";
        // A second AddAsync on the same object returns the same id, and the new title is read
        // back, so the call updates the stored game.
        Assert.Equal(id, await DalGames.AddAsync(game));
        Assert.Equal("Zelda II", (await DalGames.Get(id, false)).Title);

        // Games are deleted through the shared Dal.DeleteById, given the table name and key
        // column, rather than through a purge on DalGames.
        await Dal.DeleteById("Gamez", "Id", id);
        Assert.Null(await DalGames.Get(id, false));
    }
}
