/*
 * Checks CommonServices.UpdateAsync, which saves an item together with its language, media,
 * publisher, genres, links, platform and tags given by name, and also the grid's flag actions on
 * selected thumbs. Each test opens a fresh TestDatabase and saves through the same call the
 * editors use. It then reads the item back through its kind's service or counts rows with SQL. The
 * asserts therefore see what was stored, including that a second save updates the item in place
 * and reuses the existing lookup rows.
 */
using myCollections.BL.Services;
using myCollections.Data;
using myCollections.Data.SqlLite;
using myCollections.Tests.Data;
using myCollections.Utils.Enums;

namespace myCollections.Tests.Services;

/// <summary>Saving an item with its relations, and the grid's flag actions.</summary>
[Collection("Database")]
public class CommonServicesTests
{
    /// <summary>
    /// Only the id, kind and isComplete vary between calls; every other thumb field is fixed.
    /// </summary>
    private static ThumbItem Thumb(string id, EntityType type, bool isComplete) =>
        new("Title", id, DateTime.Today, null, null, false, type, null, null, null, false, "Shelf", false, isComplete, false,
            null, null, null, false, null, null, null, null, null, null, null, null, null);

    [Fact]
    public async Task UpdateAsync_saves_a_game_with_its_relations()
    {
        using var db = await TestDatabase.CreateAsync();
        var game = new Gamez { Title = "Halo", AddedDate = DateTime.Today };

        // By position, the arguments are language, media, publisher, genre names and links, then
        // platform and tag names.
        await CommonServices.UpdateAsync(game, "English", "Shelf", "Bungie", ["Shooter", "Action"], ["https://example.org/halo"],
            null, null, "Xbox", ["Favourite"], true);

        var read = (Gamez)await new GameServices().GetItem(game.Id, true);
        Assert.Equal(("Halo", "Shelf", "English", "Bungie", "Xbox"),
            (read.Title, read.Media.Name, read.Language.DisplayName, read.Publisher.Name, read.Platform.Name));
        // Order makes the genre check independent of the order in which they were stored.
        Assert.Equal(["Action", "Shooter"], read.Genres.Select(item => item.DisplayName).Order());
        Assert.Equal("https://example.org/halo", Assert.Single(read.Links).Path);
        Assert.Equal("Favourite", Assert.Single(read.MetaDatas).Name);
    }

    [Fact]
    public async Task UpdateAsync_saves_apps_music_and_nds_items_and_saves_again_in_place()
    {
        using var db = await TestDatabase.CreateAsync();
        var app = new Apps { Title = "Editor", Version = "2.1" };
        var album = new Music { Title = "Album", Album = "Live", Runtime = 42 };
        var nds = new Nds { Title = "Kart", Rated = 3 };
        // Three kinds go through the same call, so one UpdateAsync path has to store apps, albums
        // and nds items with their relations.
        foreach (var item in new MyCollectionsData[] { app, album, nds })
            await CommonServices.UpdateAsync(item, "English", "Shelf", "Studio", ["Genre"], ["https://example.org"], null, null, null, [], true);
        app.Title = "Editor Pro";
        // Update saves the changed title on the app that is already stored. The Apps count of 1
        // below shows it updated that row rather than adding one.
        await CommonServices.Update(app);

        var readApp = (Apps)await new AppServices().GetItem(app.Id, true);
        var readMusic = (Music)await new MusicServices().GetItem(album.Id, true);
        var readNds = (Nds)await new NdsServices().GetItem(nds.Id, true);
        Assert.Equal(("Editor Pro", "2.1", "Studio", "Shelf"), (readApp.Title, readApp.Version, readApp.Publisher.Name, readApp.Media.Name));
        Assert.Equal(("Live", 42, "Studio", "Genre"), (readMusic.Album, readMusic.Runtime, readMusic.Publisher.Name, Assert.Single(readMusic.Genres).DisplayName));
        Assert.Equal((3, "English", "https://example.org"), (readNds.Rated, readNds.Language.DisplayName, Assert.Single(readNds.Links).Path));
        Assert.Equal(1, db.Count("SELECT COUNT(*) FROM Apps"));
    }

    [Fact]
    public async Task Tags_of_a_collection_stay_behind_when_another_is_opened()
    {
        // The first collection is disposed before the second opens. The check after opening the
        // second shows that tag lists come from the collection now open, not from one opened
        // earlier.
        using (var first = await TestDatabase.CreateAsync())
        {
            await CommonServices.UpdateAsync(new Gamez { Title = "Halo" }, null, "Shelf", null, [], [], null, null, null, ["OnlyInFirst"], true);
            Assert.Contains("OnlyInFirst", (await MetaDataServices.Get(EntityType.Games)).Cast<string>());
        }

        using var second = await TestDatabase.CreateAsync();
        Assert.DoesNotContain("OnlyInFirst", (await MetaDataServices.Get(EntityType.Games)).Cast<string>());
    }

    [Fact]
    public async Task Saving_again_replaces_genres_and_links_and_reuses_lookups()
    {
        using var db = await TestDatabase.CreateAsync();
        var game = new Gamez { Title = "Halo" };
        await CommonServices.UpdateAsync(game, null, "Shelf", "Bungie", ["Shooter", "Action"], ["https://example.org/a"], null, null, null, [], true);

        var read = (Gamez)await new GameServices().GetItem(game.Id, true);
        // The second save passes "Shelf " with a trailing space and a lowercase "action", to check
        // how existing lookups are matched.
        await CommonServices.UpdateAsync(read, null, "Shelf ", "Bungie", ["action"], ["https://example.org/b"], null, null, null, [], true);

        read = (Gamez)await new GameServices().GetItem(game.Id, true);
        Assert.Equal("Action", Assert.Single(read.Genres).DisplayName);
        Assert.Equal("https://example.org/b", Assert.Single(read.Links).Path);
        // App_Editor holds 1 publisher and Gamez 1 game. GamezType holds 2 genres: the first save
        // made Shooter and Action, and the second matched "action" to Action instead of adding a
        // third, while the game now links only to that one.
        Assert.Equal((1L, 1L, 2L), (db.Count("SELECT COUNT(*) FROM App_Editor"), db.Count("SELECT COUNT(*) FROM Gamez"), db.Count("SELECT COUNT(*) FROM GamezType")));
        // "Shelf " matched the existing Shelf media, so there is still one Media row.
        Assert.Equal(1L, db.Count("SELECT COUNT(*) FROM Media"));
    }

    [Fact]
    public async Task Flag_actions_change_the_thumb_and_the_stored_item()
    {
        using var db = await TestDatabase.CreateAsync();
        var game = new Gamez { Title = "Halo", IsComplete = true };
        await CommonServices.UpdateAsync(game, null, "Shelf", null, [], [], null, null, null, [], true);
        var bookId = Guid.NewGuid().ToString();
        // The book is inserted with plain SQL, reusing the game's media id, so that a second kind
        // with differently named flag columns is in the selection.
        db.Execute("INSERT INTO Books (Id, Title, Media_Id) VALUES (@id, 'Dune', @media)", ("@id", bookId), ("@media", game.Media.Id));
        var gameThumb = Thumb(game.Id, EntityType.Games, true);
        var bookThumb = Thumb(bookId, EntityType.Books, false);
        List<ThumbItem> selected = [gameThumb, bookThumb];

        // Each action is applied to both thumbs. The asserts check that the thumbs change in
        // memory and the rows change in the database.
        await CommonServices.SetWatched(selected);
        await CommonServices.SetToWatch(selected);
        await CommonServices.SetToBeDeleted(selected);
        await CommonServices.SetCompleteFalse(selected);

        Assert.All(selected, thumb => Assert.Equal((true, true, true, false), (thumb.Seen, thumb.ToWatch, thumb.ToBeDeleted, thumb.IsComplete)));
        var read = (Gamez)await new GameServices().GetItem(game.Id, false);
        // The stored game's Watched is the flag that the thumb shows as Seen.
        Assert.Equal((true, true, true, false), (read.Watched, read.ToWatch, read.ToBeDeleted, read.IsComplete));
        // Books keep these flags as IsRead and ToRead.
        Assert.Equal(1L, db.Count("SELECT COUNT(*) FROM Books WHERE IsRead = 1 AND ToRead = 1 AND ToBeDeleted = 1"));
    }
}
