/*
 * Replays the calls made by grid and main-window handlers against a fresh TestDatabase and checks
 * the stored result. The tests cover a trailer lookup, deleting a movie and a season, the genre
 * names shown in the Type column, and adding a new item of three kinds. Items are saved through
 * CommonServices.UpdateAsync or the Dal classes and read back through the service from
 * Util.GetService. RowsWith scans every column of every table to show that a deleted id is gone
 * everywhere.
 */
using System.Data.SQLite;
using myCollections.BL.Services;
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Tests.Data;
using myCollections.Tests.Imports;
using myCollections.Utils;
using myCollections.Utils.Enums;

namespace myCollections.Tests.Ui;

/// <summary>What the grid's Trailer and Delete, the grid's Type column and the main window's new-item entry do to the stored items.</summary>
[Collection("Database")]
public class GridAndMainTests
{
    [Fact]
    public async Task Trailer_is_found_on_a_movie_that_has_one_and_not_on_one_without()
    {
        using var db = await TestDatabase.CreateAsync();
        var alien = new Movie { Title = "Alien" };
        // The trailer is attached to the movie before it is first saved, and the lookup at 394
        // finds it after the save.
        await RessourcesServices.AddTrailerAsync("https://example.org/alien", alien);
        await CommonServices.UpdateAsync(alien, null, "DVD", null, [], [], null, null, null, [], true);
        var heat = new Movie { Title = "Heat" };
        await CommonServices.UpdateAsync(heat, null, "DVD", null, [], [], null, null, null, [], true);

        // UcGridView.OnTrailer's look-up for a movie row.
        async Task<Ressource?> Trailer(string id) => ((Movie)await new MovieServices().GetItem(id, true)).Ressources
            .FirstOrDefault(x => x.ResourcesType.Name == RessourceType.Trailer.ToString());

        var trailer = await Trailer(alien.Id);
        // The trailer keeps the link it was given, and its Value stays null.
        Assert.Equal(("https://example.org/alien", null), (trailer?.Link, trailer?.Value));
        // Heat has no Trailer resource, so FirstOrDefault returns null.
        Assert.Null(await Trailer(heat.Id));
    }

    [Fact]
    public async Task Deleting_a_movie_or_a_season_leaves_no_row_with_its_id()
    {
        using var db = await TestDatabase.CreateAsync();
        var movie = new Movie
        {
            Title = "Alien", Media = new Media { Id = db.AddMedia("DVD") },
            Subtitles = [new Language { ShortName = "fr", DisplayName = "French" }],
            Audios = [new Audio { Language = new Language { ShortName = "en", DisplayName = "English" }, AudioType = new AudioType { Name = "DTS" } }]
        };
        await DalMovie.GetInstance.Add(movie);
        // Rows with the movie's id are added to its link tables, and a Loan is added at 411. The
        // delete must clear these as well as the movie row.
        db.AddRelations(movie.Id, "Movie_Genre", "Movie_MovieGenre", "Movie_Id", "MovieGenre", "Movie_Artist_Job", "Movie_Id", "Movie_Links", "Movie_Id");
        db.Execute("INSERT INTO Loan (Id, Friend_Id, Item_Id) VALUES ('loan', 'friend', @id)", ("@id", movie.Id));
        var season = new SeriesSeason { Title = "Lost", Season = 1 };
        await CommonServices.UpdateAsync(season, null, "Shelf", null, ["Drama"], [], null, null, null, ["Boxed"], true);
        // The episode is stored under the season's id, so deleting the season must also remove it.
        await DalEpisodes.Add(new Episode { Id = Guid.NewGuid().ToString(), Title = "Pilot" }, season.Id);

        // Main.GridView_Delete, for each selected row.
        await CommonServices.Delete(ExportTests.Thumb("Alien", movie.Id, EntityType.Movie));
        // The season is deleted through a thumbnail of kind Series, not of a separate season kind.
        await CommonServices.Delete(ExportTests.Thumb("Lost", season.Id, EntityType.Series));

        // The sum over every table and every column must be zero for both ids.
        Assert.Equal(0, RowsWith(db, movie.Id) + RowsWith(db, season.Id));
    }

    [Fact]
    public async Task Type_column_shows_the_genres_a_season_has_on_its_series()
    {
        using var db = await TestDatabase.CreateAsync();
        var season = new SeriesSeason { Title = "Lost", Season = 2 };
        await CommonServices.UpdateAsync(season, null, "Shelf", null, ["Drama", "Mystery"], [], null, null, null, [], true);

        // Main.LoadItems' Type for each item of the kind.
        var entity = Assert.Single((await Util.GetService(EntityType.Series).GetAll()).Cast<IMyCollectionsData>());
        // GetGenreNames maps a link owner to comma-separated names. The season is looked up by
        // GetLinkOwner, not by its own id, which is how its series' genres are found.
        var type = (await Dal.GetGenreNames(EntityType.Series)).GetValueOrDefault(CommonServices.GetLinkOwner(entity));

        // The names come back in no fixed order, so they are sorted before comparing.
        Assert.Equal(["Drama", "Mystery"], type.Split(',').Order());
    }

    [Theory]
    [InlineData(EntityType.Books)]
    [InlineData(EntityType.Movie)]
    [InlineData(EntityType.Music)]
    public async Task New_item_of_the_kind_shown_is_added_and_listed(EntityType kind)
    {
        using var db = await TestDatabase.CreateAsync();

        // Main.mniNewItem_Click, then the editor's New and cmdSave_Click with a title typed, then LoadItems.
        Assert.False(await ProVersionServices.DoILock(kind));
        MyCollectionsData entity = kind switch { EntityType.Books => new Books(), EntityType.Movie => new Movie(), _ => new Music() };
        entity.AddedDate = DateTime.Now;
        // The title is first cleared and later set, following the editor's New and then the typed
        // title.
        entity.Title = string.Empty;
        entity.Media = await MediaServices.Get("None");
        entity.NumId = await CommonServices.GetLastCollectionNumber(kind);
        entity.Title = "Blue";
        await CommonServices.UpdateAsync(entity, "", entity.Media.Name, "", [], [], null, null, null, [], true);

        var item = Assert.Single((await Util.GetService(kind).GetAll()).Cast<IMyCollectionsData>());
        // GetItemsNumber must count exactly the one saved item, which belongs to the "None" media.
        Assert.Equal(("Blue", "None", 1), (item.Title, item.Media.Name, await CommonServices.GetItemsNumber(kind)));
    }

    /// <summary>Rows of any table with a column holding the value.</summary>
    private static long RowsWith(TestDatabase db, string value)
    {
        // Opens its own connection only to read the schema; the counting is done through db.Count.
        using var connection = new SQLiteConnection(db.ConnectionString);
        connection.Open();
        var columns = new List<(string Table, string Column)>();
        using (var command = new SQLiteCommand("SELECT m.name, p.name FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.type='table'", connection))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) columns.Add((reader.GetString(0), reader.GetString(1)));
        // Table and column names are put into the SQL in brackets, because they cannot be
        // parameters, while the value is passed as @v. The counts of all columns are summed.
        return columns.Sum(item => db.Count($"SELECT COUNT(*) FROM [{item.Table}] WHERE [{item.Column}]=@v", ("@v", value)));
    }
}
