/*
 * Checks that what the series, game and movie editors, the nfo series import and the new-media
 * window save is what is read back and exported. It uses ExportTests' static Thumb and RunAsync
 * helpers to run the importers and exporters. Tests build items through CommonServices.UpdateAsync
 * or an import, then compare reads, XML and CSV exports and row counts. Others show that a web
 * Fill on a loaded item changes only memory until a save, that an older schema gains its missing
 * columns when opened, and that reading an nfo and rebuilding the trailer list does not duplicate
 * trailers across saves.
 */
using System.Collections;
using System.Xml.Linq;
using myCollections.BL.Export;
using myCollections.BL.Imports;
using myCollections.BL.Services;
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Tests.Data;
using myCollections.Utils.Enums;
using static myCollections.Tests.Imports.ExportTests;

namespace myCollections.Tests.Services;

/// <summary>What the editors, the Kodi import and the new-media window show is what is stored; a look-up then Cancel stores nothing.</summary>
[Collection("Database")]
public class EditorsStoreTests
{
    /// <summary>
    /// Series are stored per season, so the series service hands back a SeriesSeason.
    /// </summary>
    private static async Task<SeriesSeason> Season(string id) => (SeriesSeason)await new SerieServices().GetItem(id, true);

    [Fact]
    public async Task A_series_from_Kodi_keeps_its_studio_through_an_xml_export_and_import()
    {
        using var db = await TestDatabase.CreateAsync();
        // The import receives parsed tvshow elements directly, so the studio comes from their
        // studio element.
        using var import = new ImportMoviesKodiSerie([XElement.Parse("<tvshow><showtitle>The Wire</showtitle><season>1</season><studio>HBO</studio></tvshow>")]);
        await RunAsync(import);
        // The import leaves a single series id, and the studio shows up as that season's
        // Publisher.
        var id = Assert.Single(await Dal.GetIds(EntityType.Series));
        Assert.Equal("HBO", (await Season(id)).Publisher.Name);

        // The exporter writes myCollections.xml into the collection folder for the one thumb
        // given.
        using var export = new XmlExporter(db.Folder, new List<myCollections.Data.ThumbItem> { Thumb("The Wire", id, EntityType.Series) });
        await RunAsync(export);
        var node = Assert.Single(XDocument.Load(Path.Combine(db.Folder, "myCollections.xml")).Root!.Elements());
        Assert.Equal("HBO", node.Element("Studio")?.Element("Name")?.Value);
        // The duplicate detector compares the studio as well. The exported node matches the stored
        // season, and changing only its studio name makes it no longer a duplicate.
        Assert.True(await new XmlImportDuplicateDetector(EntityType.Series).IsDuplicateAsync(node));
        node.Element("Studio")!.Element("Name")!.Value = "AMC";
        Assert.False(await new XmlImportDuplicateDetector(EntityType.Series).IsDuplicateAsync(node));
    }

    [Fact]
    public async Task A_series_typed_in_keeps_its_studio_in_the_editor_and_the_csv_export()
    {
        using var db = await TestDatabase.CreateAsync();
        // SerieUpdate.cmdSave_Click: UpdateAsync with the typed names, then the episodes.
        var season = new SeriesSeason { Title = "Lost", Season = 1 };
        await CommonServices.UpdateAsync(season, null, "Shelf", "ABC", ["Drama"], [], null, null, null, [], true);
        var read = await Season(season.Id);
        Assert.Equal("ABC", read.Publisher.Name);
        // Saving the read season with a new studio name changes the stored publisher instead of
        // keeping the old one.
        await CommonServices.UpdateAsync(read, null, "Shelf", "ABC Studios", ["Drama"], [], null, null, null, [], true);
        Assert.Equal("ABC Studios", (await Season(season.Id)).Publisher.Name);

        using var export = new CsvExporter(db.Folder, new List<myCollections.Data.ThumbItem> { Thumb("Lost", season.Id, EntityType.Series) });
        await RunAsync(export);
        // Index 0 of the CSV is the header, so [1] is the one exported row, and its third
        // ';'-separated field holds the studio.
        Assert.Equal("ABC Studios", File.ReadAllLines(Path.Combine(db.Folder, "myCollections.csv"))[1].Split(';')[2]);
    }

    [Fact]
    public async Task A_collection_made_before_the_studio_and_media_type_columns_gets_them_when_opened()
    {
        using var db = await TestDatabase.CreateAsync();
        // Dropping these two columns reproduces a collection from before they existed.
        db.Execute("ALTER TABLE Series DROP COLUMN Studio_Id");
        db.Execute("ALTER TABLE Media DROP COLUMN MediaType_Id");

        // ChangeConnectionAsync is given the file path, taken here from the connection string's
        // DataSource. Opening the collection this way is what adds the missing columns.
        await DatabaseServices.ChangeConnectionAsync(new System.Data.SQLite.SQLiteConnectionStringBuilder(db.ConnectionString).DataSource);

        Assert.Equal(2L, db.Count("SELECT (SELECT COUNT(*) FROM pragma_table_info('Series') WHERE name='Studio_Id') + " +
                                  "(SELECT COUNT(*) FROM pragma_table_info('Media') WHERE name='MediaType_Id')"));
    }

    [Fact]
    public async Task A_media_type_typed_once_is_offered_next_time_and_kept_with_the_media()
    {
        using var db = await TestDatabase.CreateAsync();
        // A new collection has no media types to offer.
        Assert.Empty(await MediaServices.GetTypes());

        // CreateNewMedia.Ok_Click, for two media of the same typed type.
        foreach (var name in new[] { "Shelf", "Box" })
            await MediaServices.Get(name, "DVD ", "/media/" + name, true, EntityType.Movie, PatternType.Folders, false, false, false, true, true, true, false);

        Assert.Equal(["DVD"], await MediaServices.GetTypes());
        var shelf = await MediaServices.Get("Shelf");
        // Both media rows point at the same MediaType id, so the count is 2.
        Assert.Equal(("/media/Shelf", 2L), (shelf.Path, db.Count("SELECT COUNT(*) FROM Media WHERE MediaType_Id=@id", ("@id", shelf.MediaTypeId))));
    }

    [Fact]
    public async Task A_look_up_then_Cancel_stores_no_genre_or_link()
    {
        using var db = await TestDatabase.CreateAsync();
        var game = new Gamez { Title = "Halo" };
        await CommonServices.UpdateAsync(game, null, "Shelf", null, [], [], null, null, null, [], true);

        // GameUpdate's web fill on the loaded game, then Cancel.
        var loaded = (Gamez)await new GameServices().GetItem(game.Id, true);
        // Fill takes Genres as a list of names and Links as a single string.
        await GameServices.Fill(new Hashtable { ["Genres"] = new List<string> { "Shooter" }, ["Links"] = "https://example.org/halo" }, loaded);
        Assert.Equal("Shooter", Assert.Single(loaded.Genres).DisplayName);

        // Nothing was saved after the fill, so the stored game still has no genres or links; the
        // fill changed only the loaded instance.
        var read = (Gamez)await new GameServices().GetItem(game.Id, true);
        Assert.Equal((0, 0), (read.Genres.Count, read.Links.Count));
    }

    [Fact]
    public async Task A_looked_up_subtitle_is_stored_once_as_its_language()
    {
        using var db = await TestDatabase.CreateAsync();
        var movie = new Movie { Title = "Alien" };
        // The subtitle is put on the movie before its first save, so that save is what stores it.
        await MovieServices.Fill(new Hashtable { ["Subs"] = new List<string> { "Klingon" } }, movie, false);
        await CommonServices.UpdateAsync(movie, null, "Shelf", null, [], [], null, null, null, [], true);

        // The name yields exactly one Language row, and the movie's subtitle points at it.
        Assert.Equal(1L, db.Count("SELECT COUNT(*) FROM Language WHERE DisplayName = 'Klingon'"));
        Assert.Equal("Klingon", Assert.Single(await Dal.GetSubTitle(movie.Id)).DisplayName);
    }

    [Fact]
    public async Task A_game_read_from_its_nfo_and_saved_twice_has_each_trailer_once()
    {
        using var db = await TestDatabase.CreateAsync();
        // The nfo is halo.nfo, placed beside halo.iso in FilePath; ParseNfo returning true below
        // shows it finds the file there.
        File.WriteAllText(Path.Combine(db.Folder, "halo.nfo"), "<game><title>Halo</title><genre>Shooter</genre><publisher>Bungie</publisher></game>");
        var game = new Gamez { Title = "Halo", FilePath = db.Folder, FileName = "halo.iso" };
        // The trailer is added before the first save, so it is stored with the game.
        await RessourcesServices.AddTrailerAsync("https://example.org/trailer", game);
        await CommonServices.UpdateAsync(game, null, "Shelf", null, [], [], null, null, null, [], true);

        // Two load-and-save rounds are run, to check that the trailer stays single across repeated
        // saves and not only after one.
        for (var save = 0; save < 2; save++)
        {
            // GameUpdate: load, Read NFO, then cmdUpdate_Click puts back the trailers the (cleared) list shows and saves.
            var entity = (Gamez)await new GameServices().GetItem(game.Id, true);
            Assert.True(await GameServices.ParseNfo(entity));
            // ToList takes a copy, so the loop below can remove from and add to Ressources while
            // it iterates over the copy.
            var trailers = entity.Ressources.Where(item => item.ResourcesType.Name == RessourceType.Trailer.ToString()).ToList();
            var trailerType = CommonServices.GetRessourceType(RessourceType.Trailer.ToString());
            foreach (var trailer in trailers)
            {
                entity.Ressources.Remove(trailer);
                entity.Ressources.Add(new Ressource { ItemId = entity.Id, ResourcesType = trailerType, Link = trailer.Link });
            }

            // The genres read from the nfo are passed back as names, alongside the typed publisher
            // name.
            await CommonServices.UpdateAsync(entity, null, "Shelf", "Bungie", entity.Genres.Select(item => item.DisplayName).ToArray(), [], null, null, null, [], true);
        }

        var read = (Gamez)await new GameServices().GetItem(game.Id, true);
        // Single with a predicate requires exactly one trailer, still carrying the original link
        // after both rounds.
        Assert.Equal("https://example.org/trailer", Assert.Single(read.Ressources, item => item.ResourcesType.Name == RessourceType.Trailer.ToString()).Link);
        Assert.Equal(("Bungie", "Shooter"), (read.Publisher.Name, Assert.Single(read.Genres).DisplayName));
    }
}
