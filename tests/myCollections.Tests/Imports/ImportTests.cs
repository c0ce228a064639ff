/*
 * Runs the importers for games and series against fresh collections from TestDatabase, then reads
 * the results back through the services. Games loads every game id from Dal, fetches each one with
 * GameServices and sorts the games by title, so assertions can pick games by position. The tests
 * cover XML nodes, CSV lines in two layouts, a Collectorz file and Kodi nfo files. Two round trips
 * let XmlExporter and CsvExporter write what the services stored, and the XML round trip then
 * imports the written file into a new collection.
 */
using System.Xml.Linq;
using System.Xml.Serialization;
using myCollections.BL.Export;
using myCollections.BL.Imports;
using myCollections.BL.Services;
using myCollections.Data.Rest.Collectorz.Game;
using myCollections.Data.SqlLite;
using myCollections.Tests.Data;
using myCollections.Utils.Enums;
using static myCollections.Tests.Imports.ExportTests;

namespace myCollections.Tests.Imports;

/// <summary>The importers on a fresh collection, run as the ProgressBar window runs them; all stay under the free edition's limit.</summary>
[Collection("Database")]
public class ImportTests
{
    /// <summary>
    /// A short fixed byte array used as image content; the tests compare stored resources against
    /// it.
    /// </summary>
    private static readonly byte[] Cover = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

    /// <summary>
    /// Builds one XML game node: scalar fields, Media, Platform and Editor given by name, two Type
    /// genres, a link, and a default Image resource holding Cover as base64.
    /// </summary>
    private static XElement GameNode(string title) => new("Games",
        new XElement("Title", title), new XElement("Description", "About " + title), new XElement("Rating", 4),
        new XElement("AddedDate", "2024-01-02T00:00:00"), new XElement("IsTested", true),
        new XElement("Media", new XElement("Name", "Shelf"), new XElement("Path", "")),
        new XElement("Platform", new XElement("Name", "Xbox")), new XElement("Editor", new XElement("Name", "Bungie")),
        new XElement("Type", new XElement("RealName", "Shooter")), new XElement("Type", new XElement("RealName", "Action")),
        new XElement("Link", new XElement("Path", "https://example.org/" + title)),
        new XElement("Ressource", new XElement("ResourcesType", "Image"), new XElement("IsDefault", true), new XElement("Value", Convert.ToBase64String(Cover))));

    private static async Task<List<Gamez>> Games()
    {
        var games = new List<Gamez>();
        foreach (var id in await myCollections.Data.Dals.Dal.GetIds(EntityType.Games))
            games.Add((Gamez)await new GameServices().GetItem(id, true));
        // Sorting by title makes positions stable, for example Doom, Halo, Myst.
        return games.OrderBy(game => game.Title).ToList();
    }

    [Fact]
    public async Task Xml_import_adds_games_with_their_relations_once()
    {
        using var db = await TestDatabase.CreateAsync();
        XElement[] nodes = [GameNode("Halo"), GameNode("Doom"), GameNode("Myst")];

        using var import = new ImportGames(nodes);
        await RunAsync(import);

        // All three are added and none are refused, and the free edition's limit does not lock the
        // import.
        Assert.Equal((3, 0, false), (import.AddedItem, import.NotAddedItem, import.IsLocked));
        var games = await Games();
        Assert.Equal(["Doom", "Halo", "Myst"], games.Select(game => game.Title));
        // Halo is second once the games are sorted.
        var halo = games[1];
        // The node's Editor is read back as Publisher, Rating as MyRating and IsTested as Watched.
        Assert.Equal(("Shelf", "Xbox", "Bungie", (int?)4, true), (halo.Media.Name, halo.Platform.Name, halo.Publisher.Name, halo.MyRating, halo.Watched));
        Assert.Equal(["Action", "Shooter"], halo.Genres.Select(genre => genre.RealName).Order());
        Assert.Equal("https://example.org/Halo", Assert.Single(halo.Links).Path);
        // The base64 value comes back as the same bytes on the Image resource.
        Assert.Equal(Cover, Assert.Single(halo.Ressources, res => res.ResourcesType.Name == "Image").Value);

        // Importing the same nodes again must add nothing: all three are counted as not added, and
        // the table still holds three rows.
        using var again = new ImportGames(nodes);
        await RunAsync(again);

        Assert.Equal((0, 3), (again.AddedItem, again.NotAddedItem));
        Assert.Equal(3L, db.Count("SELECT COUNT(*) FROM Gamez"));
    }

    [Fact]
    public async Task Csv_import_reads_export_lines_and_simple_lines()
    {
        using var db = await TestDatabase.CreateAsync();
        var mediaId = db.AddMedia("Shelf");
        // The lines are the export header, a full 19-field export row, a three-field line and an
        // empty line; two of them become games and one is counted as not added.
        List<string> lines =
        [
            "Family;Title;Publisher;ReleaseDate;MyRating;PublicRating;Description;Genres;AddedDate;Media;FilePath;FileName;Artists;Platform;Runtime;Comments;MetaData;Links;BarCode",
            "Game;Halo;Bungie;2001-11-15;4;8;A ring;Shooter,Action;2020-01-01;Shelf;games;halo.iso;;Xbox;60;Mint;Tag;https://example.org/halo;0123",
            "Doom;Shooter;Classic",
            ""
        ];

        // mediaId gives the media used by the import, and Doom ends up on Shelf.
        using var import = new ImportGames(lines, mediaId);
        await RunAsync(import);

        Assert.Equal((2, 1), (import.AddedItem, import.NotAddedItem));
        var games = await Games();
        var doom = games[0];
        // The short line is read as title, genre, then comments: Doom;Shooter;Classic gives the
        // genre Shooter and the comment Classic.
        Assert.Equal(("Doom", "Classic", "Shooter", "Shelf"), (doom.Title, doom.Comments, Assert.Single(doom.Genres).RealName, doom.Media.Name));
        var halo = games[1];
        Assert.Equal(("Bungie", "Xbox", (int?)60, "Mint", "0123", "halo.iso"),
            (halo.Publisher.Name, halo.Platform.Name, halo.Runtime, halo.Comments, halo.BarCode, halo.FileName));
        // The sixth field, 8, becomes PublicRating, and the fourth field, 2001-11-15, becomes the
        // release date.
        Assert.Equal((8.0, 2001), (halo.PublicRating, halo.ReleaseDate!.Value.Year));
        Assert.Equal(["Action", "Shooter"], halo.Genres.Select(genre => genre.RealName).Order());
        Assert.Equal("https://example.org/halo", Assert.Single(halo.Links).Path);
        // The MetaData field Tag becomes the game's single metadata entry.
        Assert.Equal("Tag", Assert.Single(halo.MetaDatas).Name);
    }

    [Fact]
    public async Task Csv_import_reads_an_export_line_without_the_public_rating()
    {
        using var db = await TestDatabase.CreateAsync();
        // This row has 18 fields, one fewer than the header, because PublicRating is left out.
        using var import = new ImportGames(new List<string> { "Game;Myst;Cyan;1993-09-24;5;An island;Puzzle;2020-01-01;Shelf;games;myst.iso;;PC;30;Old;;;0456" }, db.AddMedia("Shelf"));
        await RunAsync(import);

        var myst = Assert.Single(await Games());
        // The fields after MyRating are read one place earlier than in the full layout: An island
        // is the description, Puzzle the genre and 30 the runtime.
        Assert.Equal(("An island", "Puzzle", "myst.iso", "PC", (int?)30), (myst.Description, Assert.Single(myst.Genres).RealName, myst.FileName, myst.Platform.Name, myst.Runtime));
    }

    [Fact]
    public async Task Collectorz_import_adds_the_games_of_a_file()
    {
        using var db = await TestDatabase.CreateAsync();
        // The cover file lies in the collection folder, and coverfront holds its full path.
        var coverPath = Path.Combine(db.Folder, "halo.jpg");
        File.WriteAllBytes(coverPath, Cover);
        var file = Path.Combine(db.Folder, "games.xml");
        File.WriteAllText(file, $"""
            <gameinfo><gamelist>
              <game><id>7</id><title>Halo</title><platform><displayname>Xbox</displayname></platform>
                <language><displayname>English</displayname></language>
                <publishers><publisher><displayname>Bungie</displayname></publisher></publishers>
                <reviewrating>8</reviewrating><myrating>4</myrating>
                <genres><genre><displayname>Shooter</displayname></genre></genres>
                <coverfront>{coverPath}</coverfront><releasedate><date>2001-11-15</date></releasedate>
                <links><link><url>https://example.org/halo</url></link></links><dateadded><date>2020-01-01</date></dateadded></game>
              <game><id>8</id><title>Myst</title><platform><displayname>PC</displayname></platform>
                <language><displayname>English</displayname></language><genres /><links /></game>
            </gamelist></gameinfo>
            """);
        await using var stream = File.OpenRead(file);
        // The root element gameinfo is passed to the serializer explicitly.
        var info = (CollectorzGameInfo)new XmlSerializer(typeof(CollectorzGameInfo), new XmlRootAttribute("gameinfo")).Deserialize(stream)!;

        using var import = new ImportCollectorzGames(info.CollectorzGameList.CollectorzGames);
        await RunAsync(import);

        Assert.Equal(2, import.AddedItem);
        var games = await Games();
        var halo = games[0];
        // The Collectorz id 7 becomes NumId, and because the file names no media, the game lands
        // on a media named None.
        Assert.Equal(("Halo", "Xbox", "English", "Bungie", (int?)7, "None"),
            (halo.Title, halo.Platform.Name, halo.Language.DisplayName, halo.Publisher.Name, halo.NumId, halo.Media.Name));
        Assert.Equal("Shooter", Assert.Single(halo.Genres).RealName);
        Assert.Equal("https://example.org/halo", Assert.Single(halo.Links).Path);
        // The bytes of the cover file become the game's only resource.
        Assert.Equal(Cover, Assert.Single(halo.Ressources).Value);
        // Myst has empty genres and links and no publisher, and it still imports.
        Assert.Equal(("Myst", "PC"), (games[1].Title, games[1].Platform.Name));
    }

    [Fact]
    public async Task Kodi_import_adds_a_season_per_nfo_file()
    {
        using var db = await TestDatabase.CreateAsync();
        var folder = Directory.CreateDirectory(Path.Combine(db.Folder, "nfo")).FullName;
        // Writes two nfo files for one show: season 1 with year 2002 and season 2 with year 2003.
        foreach (var season in new[] { 1, 2 })
            File.WriteAllText(Path.Combine(folder, $"season{season}.nfo"), $"""
                <tvshow><showtitle>The Wire</showtitle><season>{season}</season><year>200{season + 1}</year>
                  <plot>Baltimore, season {season}</plot><studio>HBO</studio><genre>Drama</genre><genre>Crime</genre></tvshow>
                """);

        // Sorting the paths makes the seasons arrive in order, and each file is loaded as one
        // node.
        using var import = new ImportMoviesKodiSerie(Directory.GetFiles(folder, "*.nfo").Order().Select(path => (XNode)XElement.Load(path)));
        await RunAsync(import);

        Assert.Equal(2, import.AddedItem);
        var seasons = new List<SeriesSeason>();
        foreach (var id in await myCollections.Data.Dals.Dal.GetIds(EntityType.Series))
            seasons.Add((SeriesSeason)await new SerieServices().GetItem(id, true));
        // A missing Season is read as 0, so it would fail to match the expected list.
        Assert.Equal([1, 2], seasons.Select(season => season.Season ?? 0).Order());
        var second = seasons.Single(season => season.Season == 2);
        // The second season takes showtitle as Title, plot as Description and 2003 as its release
        // year.
        Assert.Equal(("The Wire", "Baltimore, season 2", 2003), (second.Title, second.Description, second.ReleaseDate!.Value.Year));
        Assert.Equal(["Crime", "Drama"], second.Genres.Select(genre => genre.DisplayName).Order());
    }

    [Fact]
    public async Task Xml_export_imports_back_into_an_empty_collection()
    {
        List<Gamez> exported;
        // The export goes to a folder outside both collections, because the first collection's
        // folder is deleted when its TestDatabase is disposed, before the import runs.
        var folder = Directory.CreateTempSubdirectory("myCollectionsXml").FullName;
        using (var db = await TestDatabase.CreateAsync())
        {
            foreach (var title in new[] { "Halo", "Myst" })
            {
                var game = new Gamez { Title = title, AddedDate = new DateTime(2024, 1, 2), ReleaseDate = new DateTime(2001, 11, 15), MyRating = 4, Price = 20, BarCode = "0123" };
                // Saves the game with its related names and lists, then adds Cover as an image and
                // writes the resources.
                await CommonServices.UpdateAsync(game, "English", "Shelf", "Bungie", ["Shooter", title], ["https://example.org/" + title], null, null, "Xbox", [], true);
                await RessourcesServices.AddImage(Cover, game, true);
                await RessourcesServices.UpdateRessourcesAsync(game);
            }

            // The games are reloaded, so the export and the later comparison both see what was
            // stored, ids included.
            exported = await Games();
            using var export = new XmlExporter(folder, exported.Select(game => Thumb(game.Title, game.Id)).ToList());
            await RunAsync(export);
            Assert.True(string.IsNullOrEmpty(export.Message), export.Message);
        }

        // A second, empty collection becomes current before the import.
        using var empty = await TestDatabase.CreateAsync();
        // Each child of the exported root element is one game node.
        using var import = new ImportGames(XDocument.Load(Path.Combine(folder, "myCollections.xml")).Root!.Elements());
        await RunAsync(import);

        Assert.Equal(2, import.AddedItem);
        var imported = await Games();
        // The fingerprints must match game by game in title order, so every field they cover
        // survives the round trip.
        Assert.Equal(exported.Select(game => XmlImportFingerprint.FromEntity(EntityType.Games, game)),
            imported.Select(game => XmlImportFingerprint.FromEntity(EntityType.Games, game)));
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task Csv_export_writes_a_line_per_item()
    {
        using var db = await TestDatabase.CreateAsync();
        var thumbs = new List<myCollections.Data.ThumbItem>();
        foreach (var title in new[] { "Halo", "Myst", "Doom" })
        {
            // The description contains a newline and a semicolon, and either could break a
            // semicolon-split file read line by line.
            var game = new Gamez { Title = title, Description = "Line one\nline; two" };
            await CommonServices.UpdateAsync(game, null, "Shelf", null, ["Action"], [], null, null, "PC", [], true);
            thumbs.Add(Thumb(title, game.Id));
        }

        using var export = new CsvExporter(db.Folder, thumbs);
        await RunAsync(export);

        var lines = File.ReadAllLines(Path.Combine(db.Folder, "myCollections.csv"));
        // A header plus exactly one line per game shows that the newline did not split a row.
        Assert.Equal(4, lines.Length);
        Assert.StartsWith("Family;Title;", lines[0]);
        // Rows keep the order of the thumbs passed in, not title order.
        Assert.Equal(["Halo", "Myst", "Doom"], lines.Skip(1).Select(line => line.Split(';')[1]));
        // Every line, the header included, splits into 19 fields, so the semicolon in the
        // description adds no field.
        Assert.All(lines, line => Assert.Equal(19, line.Split(';').Length));
    }
}
