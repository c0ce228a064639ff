/*
 * Exercises the web look-up providers against a local web host whose base addresses are read from
 * environment variables set when the test module starts. Most tests search a site, take the single
 * match's Link, parse it into a table, and hand that table to a service Fill that copies it onto a
 * new item. The tests that fill open a fresh TestDatabase first, because Fill resolves genres,
 * platforms and resource types through it. All tests sit in the "Database" xUnit collection, so
 * they never run in parallel with the other database tests. One test also runs a grid update
 * inside a single-threaded SynchronizationContext and checks that it completes there.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Xml.Linq;
using myCollections.BL.Providers;
using myCollections.BL.Services;
using myCollections.Data.SqlLite;
using myCollections.Tests.Data;
using myCollections.Tests.Imports;
using myCollections.Utils.Enums;

namespace myCollections.Tests.Providers;

/// <summary>The web look-ups against the stand-in: search, details, and what Fill puts on the item.</summary>
[Collection("Database")]
public class ProvidersTests
{
    [Fact]
    public async Task TheGamesDb_finds_a_game_by_part_of_its_title_and_fills_a_game()
    {
        // The database is opened before the search because the Fill below stores the genre,
        // platform and resource-type rows it needs in it.
        using var db = await TestDatabase.CreateAsync();
        // The search term is only part of a title, so matching works on substrings. Assert.Single
        // also proves that no other entry matches across all platforms.
        var match = Assert.Single(TheGamesDbServices.Search("kart", GamesPlateform.All));
        // Link carries the site's game id, which Parse takes back to fetch the details.
        Assert.Equal(("Mario Kart DS - Nintendo DS", "1001"), (match.Title, match.Link));

        // The title set here is the one still on the game after Fill, as the assert below shows,
        // even though the match's title carries a platform suffix.
        var game = new Gamez { Title = "Mario Kart" };
        await GameServices.Fill(await TheGamesDbServices.Parse(match.Link), game);

        // Platform and release date come from the parsed table, since the new game had neither.
        Assert.Equal(("Mario Kart", "Nintendo DS", new DateTime(2005, 11, 14)), (game.Title, game.Platform.Name, game.ReleaseDate));
        Assert.StartsWith("Kart racing", game.Description);
        Assert.Equal("Racing", Assert.Single(game.Genres).DisplayName);
        // The one stored link is the public game page built from the id, not the local host's
        // address.
        Assert.Equal("https://thegamesdb.net/game.php?id=1001", Assert.Single(game.Links).Path);
        // A single parse yields three resources. Order makes the check independent of the order in
        // which Fill adds them.
        Assert.Equal(["Background", "Image", "Trailer"], game.Ressources.Select(item => item.ResourcesType.Name).Order());
        // Only the two images are checked for bytes; the trailer is left out of this check.
        Assert.All(game.Ressources.Where(item => item.ResourcesType.Name != "Trailer"), item => Assert.NotEmpty(item.Value));
    }

    [Fact]
    public void TheGamesDb_searches_the_whole_title_with_its_hash_or_ampersand()
    {
        // Cut at the "#" or "&", the search would be for "Mario Kart" and find Mario Kart DS.
        Assert.Empty(TheGamesDbServices.Search("Mario Kart #2", GamesPlateform.All));
        // The same holds with a single platform filter, so the whole title is sent whatever
        // platform is chosen.
        Assert.Empty(TheGamesDbServices.Search("Mario Kart & Co", GamesPlateform.Nds));
    }

    /// <summary>
    /// Each case lacks something the reader could use. A year of 0 must give no release date, and a
    /// thumb name with no basepath has no folder to read from, so only the text fields are
    /// expected.
    /// </summary>
    [Theory]
    [InlineData("<year>0</year>")]
    [InlineData("<thumb>poster.jpg</thumb>")]
    public async Task A_Kodi_movie_nfo_with_year_0_or_a_local_thumb_but_no_base_path_is_read(string element)
    {
        using var db = await TestDatabase.CreateAsync();
        var movie = new Movie();
        // ParseNfo takes the element itself rather than a file, so these cases need no nfo on
        // disk.
        await XbmcServices.ParseNfo(XElement.Parse($"<movie><title>Heat</title>{element}<plot>A heist.</plot></movie>"), movie);
        // The nullable cast lets the tuple compare against a null release date.
        Assert.Equal(("Heat", "A heist.", (DateTime?)null), (movie.Title, movie.Description, movie.ReleaseDate));
    }

    /// <summary>
    /// The file name decides the resource type: poster.jpg becomes Image and fanart.jpg becomes
    /// Background.
    /// </summary>
    [Theory]
    [InlineData("poster.jpg", "Image")]
    [InlineData("fanart.jpg", "Background")]
    public async Task A_Kodi_movie_nfo_reads_a_local_thumb_from_its_base_path(string file, string type)
    {
        using var db = await TestDatabase.CreateAsync();
        // Three known bytes are written so the resource's Value can be compared byte for byte with
        // the file.
        File.WriteAllBytes(Path.Combine(db.Folder, file), [1, 2, 3]);
        var movie = new Movie();
        // basepath is the folder the thumb's file name is read from; here it is the collection
        // folder, where the file was just written.
        await XbmcServices.ParseNfo(XElement.Parse($"<movie><title>Heat</title><basepath>{db.Folder}</basepath><thumb>{file}</thumb></movie>"), movie);
        var ressource = Assert.Single(movie.Ressources);
        Assert.Equal(type, ressource.ResourcesType.Name);
        Assert.Equal([1, 2, 3], ressource.Value);
    }

    [Fact]
    public async Task Updating_selected_games_from_the_grid_fills_them()
    {
        // The grid starts it on the UI thread, whose context runs one thing at a time.
        using var db = await TestDatabase.CreateAsync();
        var game = new Gamez { Title = "Halo 3" };
        // The game is stored first so that UpdateFromWeb has an id to load and refill.
        await CommonServices.UpdateAsync(game, null, "Shelf", null, [], [], null, null, null, [], true);
        // UiContext runs posted callbacks one after another on a single thread, and awaits inside
        // them resume on that same thread. If the update waited synchronously on its own
        // continuation there, done would never be set.
        using var ui = new UiContext();
        var done = new TaskCompletionSource();
        ui.Post(async _ =>
        {
            await CommonServices.UpdateFromWeb([ExportTests.Thumb("Halo 3", game.Id)], false);
            done.SetResult();
        }, null);
        // The thirty-second limit turns a hang into a TimeoutException instead of a stuck test
        // run.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(30));

        // The game is read back from the database, so the asserts check what was stored rather
        // than the in-memory instance.
        var filled = (Gamez)await new GameServices().GetItem(game.Id);
        Assert.Equal(("Microsoft Xbox 360", "The third chapter of the ring-world shooter."), (filled.Platform.Name, filled.Description));
    }

    /// <summary>
    /// Post enqueues work and one thread drains the queue. Send is not overridden, so it keeps the
    /// base behaviour of invoking the callback inline on the caller's thread.
    /// </summary>
    private sealed class UiContext : SynchronizationContext, IDisposable
    {
        /// <summary>
        /// GetConsumingEnumerable blocks while the queue is empty, and ends once CompleteAdding has
        /// been called and the queue is drained.
        /// </summary>
        private readonly BlockingCollection<(SendOrPostCallback, object?)> _queue = new();

        public UiContext() => new Thread(() =>
        {
            // Making this the thread's current context is what sends continuations of awaits
            // inside posted callbacks back through Post onto this same thread.
            SetSynchronizationContext(this);
            foreach (var (callback, state) in _queue.GetConsumingEnumerable()) callback(state);
        }) { IsBackground = true }.Start();

        public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

        /// <summary>
        /// Completing the queue lets the draining loop end. IsBackground also keeps the thread from
        /// holding the process open if a callback never returns.
        /// </summary>
        public void Dispose() => _queue.CompleteAdding();
    }

    [Fact]
    public async Task Amazon_finds_a_game_by_barcode_and_fills_a_game()
    {
        using var db = await TestDatabase.CreateAsync();
        // The search is by barcode alone: title and keyword are empty and the last argument
        // carries the code. The Link it returns is passed to Parse with the same country and
        // index.
        var match = Assert.Single(AmazonScreenscrap.Search("", "", AmazonIndex.VideoGames, AmazonCountry.com, AmazonBrowserNode.None, "0882224553425"));
        Assert.Equal(("Halo 3", "B0SAMPLE02"), (match.Title, match.Link));

        var game = new Gamez();
        await GameServices.Fill(await AmazonScreenscrap.Parse(match.Link, AmazonCountry.com, AmazonIndex.VideoGames, true), game);

        // The barcode given to the search ends up on the game after Fill, together with publisher,
        // platform and date.
        Assert.Equal(("Halo 3", "Microsoft Game Studios", "Microsoft Xbox 360", new DateTime(2007, 9, 25), "0882224553425"),
            (game.Title, game.Publisher.Name, game.Platform.Name, game.ReleaseDate, game.BarCode));
        Assert.NotEmpty(Assert.Single(game.Ressources).Value);
        // AMAZON_SITE_BASE holds a {0} for the country. With com it becomes ".../amazon/com", and
        // the product path "/dp/" plus the Link is appended to that.
        Assert.EndsWith("/amazon/com/dp/B0SAMPLE02", Assert.Single(game.Links).Path);
    }

    [Fact]
    public async Task Each_portrait_lookup_fills_an_artist()
    {
        // As the artist window chains them: the match's Link goes to the parser, its table to ArtistServices.Fill.
        const string name = "Jane Example";
        // The three providers' tables are gathered first, keyed by provider, and then filled onto
        // artists in the loop below.
        var found = new Dictionary<SitesProvider, Hashtable>
        {
            [SitesProvider.Tmdb] = await TheMovieDbServices.ParsePortrait(Assert.Single(TheMovieDbServices.SearchPortrait(name)).Link),
            [SitesProvider.Iafd] = await IafdServices.ParsePortrait(Assert.Single(IafdServices.SearchPortrait(name)).Link),
            [SitesProvider.AduldtDvdEmpire] = await AdultdvdempireServices.ParsePortrait(Assert.Single(AdultdvdempireServices.SearchPortrait(name, true)).Link)
        };
        var artists = new Dictionary<SitesProvider, Artist>();
        foreach (var (provider, values) in found)
        {
            // Each fill starts from a new artist carrying only the name, so one provider's values
            // cannot carry over into another's result.
            artists[provider] = await ArtistServices.Fill(values, new Artist { FulleName = name }, name);
            Assert.NotEmpty(artists[provider].Picture);
        }

        var tmdb = artists[SitesProvider.Tmdb];
        Assert.Equal(("Actress born in Lyon, on screen since 2001.", new DateTime(1980, 1, 1), "Lyon, France", "Janie E.", "https://jane.example.org"),
            (tmdb.Bio, tmdb.BirthDay, tmdb.PlaceBirth, tmdb.Aka, tmdb.WebSite));
        var iafd = artists[SitesProvider.Iafd];
        // IAFD supplies ethnicity and measurements but no biography, so Bio stays null.
        Assert.Equal((new DateTime(1980, 1, 1), "Lyon, France", "Janie E.", "Caucasian", "34B", null),
            (iafd.BirthDay, iafd.PlaceBirth, iafd.Aka, iafd.Ethnicity, iafd.Breast, iafd.Bio));
        // For the third provider only the biography is checked.
        Assert.Equal("Actress born in Lyon, on screen since 2001.", artists[SitesProvider.AduldtDvdEmpire].Bio);
    }

    [Fact]
    public void A_title_or_name_the_sites_do_not_hold_gives_no_result()
    {
        const string none = "Nothing Like It";
        // Each search returns an empty list rather than throwing when nothing matches. The Amazon
        // case also passes a null barcode and the fr country.
        Assert.Empty(TheGamesDbServices.Search(none, GamesPlateform.All));
        Assert.Empty(AmazonScreenscrap.Search(none, "", AmazonIndex.VideoGames, AmazonCountry.fr, AmazonBrowserNode.None, null));
        Assert.Empty(TheMovieDbServices.SearchPortrait(none));
        Assert.Empty(IafdServices.SearchPortrait(none));
        Assert.Empty(AdultdvdempireServices.SearchPortrait(none, true));
    }
}
