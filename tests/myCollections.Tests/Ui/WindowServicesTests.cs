/*
 * Replays what the SetTypes, LoanTo, layout and "Send to Kindle" windows call, each on a fresh
 * TestDatabase, and checks the stored rows. Where a service writes files, the test creates its
 * input files in the database's temp folder and then checks what was written there. Items are
 * saved through CommonServices.UpdateAsync, and the check goes through the same services or by
 * reading the files.
 */
using myCollections.BL.Services;
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Tests.Data;
using myCollections.Utils;
using myCollections.Utils.Enums;

namespace myCollections.Tests.Ui;

/// <summary>What SetTypes, LoanTo, the layout menu and "Send to Kindle" do to the stored items and files.</summary>
[Collection("Database")]
public class WindowServicesTests
{
    [Fact]
    public async Task SetTypes_replaces_a_seasons_genres_on_its_series()
    {
        using var db = await TestDatabase.CreateAsync();
        var season = new SeriesSeason { Title = "Lost", Season = 1 };
        await CommonServices.UpdateAsync(season, null, "Shelf", null, ["Drama"], [], null, null, null, [], true);

        // SetTypes.cmdSave_Click's calls for one selected item.
        var entity = await Util.GetService(EntityType.Series).GetItem(season.Id, false);
        // The old links are deleted by link owner and the in-memory list is cleared before the new
        // genres are added. Drama must therefore be gone, leaving only the two new names.
        await Dal.DeleteGenreLinks(entity.ObjectType, CommonServices.GetLinkOwner(entity));
        entity.Genres = new List<Genre>();
        await GenreServices.AddGenres(["Mystery", "Adventure"], entity);

        var read = await new SerieServices().GetItem(season.Id, true);
        // The genres come back in no fixed order, so they are sorted before comparing.
        Assert.Equal(["Adventure", "Mystery"], read.Genres.Select(item => item.DisplayName).Order());
    }

    [Fact]
    public async Task LoanTo_lends_to_a_known_friend_again()
    {
        using var db = await TestDatabase.CreateAsync();
        var first = Guid.NewGuid().ToString();
        var second = Guid.NewGuid().ToString();

        // Update is not awaited, so WaitUntil polls the Loan count until the row is there before
        // the second loan is made.
        LoanServices.Update(new Loan { ItemId = first }, "Paul", EntityType.Games);
        await TestDatabase.WaitUntil(() => db.Count("SELECT COUNT(*) FROM Loan") == 1);
        LoanServices.Update(new Loan { ItemId = second }, "Paul", EntityType.Books);
        await TestDatabase.WaitUntil(() => db.Count("SELECT COUNT(*) FROM Loan") == 2);

        var loan = await LoanServices.Get(second);
        // The second loan reuses the friend "Paul", whose current-loan count is now 2, and only
        // one Friends row exists.
        Assert.Equal(("Paul", 2), (loan.Friend.Alias, loan.Friend.NbrCurrentLoan));
        Assert.Equal(1L, db.Count("SELECT COUNT(*) FROM Friends"));
    }

    [Fact]
    public async Task CreateFiles_writes_a_games_cover_and_details_beside_its_file()
    {
        using var db = await TestDatabase.CreateAsync();
        // The folder is named after the game, and the game's file is written inside it.
        var folder = Directory.CreateDirectory(Path.Combine(db.Folder, "Halo")).FullName;
        File.WriteAllText(Path.Combine(folder, "halo.iso"), "game");
        var game = new Gamez { Title = "Halo", FilePath = folder, FileName = "halo.iso" };
        // The bytes 1, 2, 3 are stored as the game's image and must come back unchanged in
        // Halo.jpg.
        await RessourcesServices.AddImage([1, 2, 3], game, true);
        await CommonServices.UpdateAsync(game, null, "Shelf", "Bungie", ["Shooter"], [], null, null, "Xbox", [], true);

        // The grid's "Generate layout" in per-folder mode passes no output.
        Assert.Equal(folder, await ThemeServices.CreateFiles(game.Id, string.Empty, EntityType.Games));

        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(folder, "Halo.jpg")));
        // Halo.txt holds one "Name: value" line per detail, including the publisher's platform and
        // the genre given at save time.
        var details = File.ReadAllLines(Path.Combine(folder, "Halo.txt"));
        Assert.Contains("Title: Halo", details);
        Assert.Contains("Platform: Xbox", details);
        Assert.Contains("Genres: Shooter", details);
    }

    [Fact]
    public async Task CopyToReader_copies_a_books_file_into_the_reader()
    {
        using var db = await TestDatabase.CreateAsync();
        var reader = Directory.CreateDirectory(Path.Combine(db.Folder, "documents")).FullName;
        File.WriteAllText(Path.Combine(db.Folder, "dune.epub"), "book");
        var book = new Books { Title = "Dune", FilePath = db.Folder, FileName = "dune.epub" };
        var missing = new Books { Title = "Emma", FilePath = db.Folder, FileName = "emma.epub" };
        await CommonServices.UpdateAsync(book, null, "Shelf", null, [], [], null, null, null, [], true);
        await CommonServices.UpdateAsync(missing, null, "Shelf", null, [], [], null, null, null, [], true);

        // The copy succeeds for Dune, whose file exists, and returns false for Emma, whose file
        // was never written. Only dune.epub ends up in the reader folder.
        Assert.True(await EBookReaderServices.CopyToReader(reader, book.Id));
        Assert.False(await EBookReaderServices.CopyToReader(reader, missing.Id));
        Assert.Equal(["dune.epub"], Directory.GetFiles(reader).Select(Path.GetFileName));
    }
}
