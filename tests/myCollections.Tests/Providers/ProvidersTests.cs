using myCollections.BL.Providers;
using myCollections.BL.Services;
using myCollections.Data.SqlLite;
using myCollections.Tests.Data;
using myCollections.Utils.Enums;

namespace myCollections.Tests.Providers;

/// <summary>The web look-ups against the stand-in: search, details, and what Fill puts on the item.</summary>
[Collection("Database")]
public class ProvidersTests
{
    [Fact]
    public async Task TheGamesDb_finds_a_game_by_part_of_its_title_and_fills_a_game()
    {
        using var db = await TestDatabase.CreateAsync();
        var match = Assert.Single(TheGamesDbServices.Search("kart", GamesPlateform.All));
        Assert.Equal(("Mario Kart DS - Nintendo DS", "1001"), (match.Title, match.Link));

        var game = new Gamez { Title = "Mario Kart" };
        await GameServices.Fill(await TheGamesDbServices.Parse(match.Link), game);

        Assert.Equal(("Mario Kart", "Nintendo DS", new DateTime(2005, 11, 14)), (game.Title, game.Platform.Name, game.ReleaseDate));
        Assert.StartsWith("Kart racing", game.Description);
        Assert.Equal("Racing", Assert.Single(game.Genres).DisplayName);
        Assert.Equal("https://thegamesdb.net/game.php?id=1001", Assert.Single(game.Links).Path);
        Assert.Equal(["Background", "Image", "Trailer"], game.Ressources.Select(item => item.ResourcesType.Name).Order());
        Assert.All(game.Ressources.Where(item => item.ResourcesType.Name != "Trailer"), item => Assert.NotEmpty(item.Value));
    }

    [Fact]
    public async Task Amazon_finds_a_game_by_barcode_and_fills_a_game()
    {
        using var db = await TestDatabase.CreateAsync();
        var match = Assert.Single(AmazonScreenscrap.Search("", "", AmazonIndex.VideoGames, AmazonCountry.com, AmazonBrowserNode.None, "0882224553425"));
        Assert.Equal(("Halo 3", "B0SAMPLE02"), (match.Title, match.Link));

        var game = new Gamez();
        await GameServices.Fill(await AmazonScreenscrap.Parse(match.Link, AmazonCountry.com, AmazonIndex.VideoGames, true), game);

        Assert.Equal(("Halo 3", "Microsoft Game Studios", "Microsoft Xbox 360", new DateTime(2007, 9, 25), "0882224553425"),
            (game.Title, game.Publisher.Name, game.Platform.Name, game.ReleaseDate, game.BarCode));
        Assert.NotEmpty(Assert.Single(game.Ressources).Value);
        Assert.EndsWith("/amazon/com/dp/B0SAMPLE02", Assert.Single(game.Links).Path);
    }

    [Fact]
    public async Task Each_portrait_lookup_fills_an_artist()
    {
        var artists = new Dictionary<SitesProvider, Artist>();
        foreach (var provider in new[] { SitesProvider.Tmdb, SitesProvider.Iafd, SitesProvider.AduldtDvdEmpire })
        {
            artists[provider] = new Artist { FulleName = "Jane Example" };
            await ArtistServices.GetInfoFromWebByProvider(artists[provider], false, provider, false);
            Assert.NotEmpty(artists[provider].Picture);
        }

        var tmdb = artists[SitesProvider.Tmdb];
        Assert.Equal(("Actress born in Lyon, on screen since 2001.", new DateTime(1980, 1, 1), "Lyon, France", "Janie E.", "https://jane.example.org"),
            (tmdb.Bio, tmdb.BirthDay, tmdb.PlaceBirth, tmdb.Aka, tmdb.WebSite));
        var iafd = artists[SitesProvider.Iafd];
        Assert.Equal((new DateTime(1980, 1, 1), "Lyon, France", "Janie E.", "Caucasian", "34B", null),
            (iafd.BirthDay, iafd.PlaceBirth, iafd.Aka, iafd.Ethnicity, iafd.Breast, iafd.Bio));
        Assert.Equal("Actress born in Lyon, on screen since 2001.", artists[SitesProvider.AduldtDvdEmpire].Bio);
    }

    [Fact]
    public async Task A_title_or_name_the_sites_do_not_hold_gives_no_result()
    {
        const string none = "Nothing Like It";
        Assert.Empty(TheGamesDbServices.Search(none, GamesPlateform.All));
        Assert.Empty(AmazonScreenscrap.Search(none, "", AmazonIndex.VideoGames, AmazonCountry.fr, AmazonBrowserNode.None, null));
        Assert.Empty(TheMovieDbServices.SearchPortrait(none));
        Assert.Empty(IafdServices.SearchPortrait(none));
        Assert.Empty(AdultdvdempireServices.SearchPortrait(none, true));

        var artist = new Artist { FulleName = none };
        await ArtistServices.GetInfoFromWebByProvider(artist, false, SitesProvider.Tmdb, false);
        Assert.Null(artist.Bio ?? artist.PlaceBirth ?? (object?)artist.Picture);
    }
}
