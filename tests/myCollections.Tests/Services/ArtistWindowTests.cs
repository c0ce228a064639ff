/*
 * Drives the artist services in the order the movie editor and the artist window chain them.
 * StoreArtist saves an artist together with credit titles, NewMovie looks artists up by name, adds
 * them to a new movie as actors and saves it, and Load reads the movie back with its relations
 * through the service chosen by EntityType. The tests then save again, query the owned titles, or
 * run a portrait look-up followed by a save. They check that the artists and their credit rows
 * survive each round trip without being stored twice.
 */
using System.Collections;
using myCollections.BL.Providers;
using myCollections.BL.Services;
using myCollections.Data.SqlLite;
using myCollections.Tests.Data;
using myCollections.Utils;
using myCollections.Utils.Enums;

namespace myCollections.Tests.Services;

/// <summary>The movie editor's cast and the artist window its Cast tab opens.</summary>
[Collection("Database")]
public class ArtistWindowTests
{
    // The artist window's save of an artist holding its credits.
    private static async Task StoreArtist(string name, params string[] credits)
    {
        // Get is called for a name that is not stored yet, and Update then stores it. The tests
        // therefore rely on Get returning an artist for a new name.
        var artist = await ArtistServices.Get(name);
        // The credit list is replaced as a whole before Update, so the stored credits are exactly
        // the titles given.
        artist.ArtistCredits = credits.Select(title => new ArtistCredits { Title = title }).ToList();
        await ArtistServices.Update(artist, true);
    }

    // The movie editor: its Cast tab's "Add actor" for each name, then its Save.
    private static async Task<Movie> NewMovie(string title, params string[] actors)
    {
        var movie = new Movie { Title = title };
        foreach (var name in actors)
        {
            var artist = await ArtistServices.Get(name);
            // ??= keeps a job the artist already has and only sets Actor when none is set.
            artist.Job ??= new Job { Name = "Actor" };
            movie.Artists.Add(artist);
        }

        await Save(movie);
        return movie;
    }

    /// <summary>
    /// These are the arguments the editor's save passes: media Shelf and no language, publisher,
    /// genres, links or tags.
    /// </summary>
    private static Task Save(Movie movie) => CommonServices.UpdateAsync(movie, null, "Shelf", null, [], [], null, null, null, [], true);

    private static async Task<Movie> Load(string id) => (Movie)await Util.GetService(EntityType.Movie).GetItem(id, true);

    [Fact]
    public async Task A_movie_with_two_actors_saved_twice_keeps_both_and_all_their_credits()
    {
        using var db = await TestDatabase.CreateAsync();
        await StoreArtist("Jane Example", "Alpha", "Beta");
        await StoreArtist("John Sample", "Alpha", "Gamma");
        var movie = await NewMovie("Alpha", "Jane Example", "John Sample");

        // Loading and then saving without changes is what reopening the editor and pressing Save
        // does. The asserts check that this second save neither drops an actor nor adds credits.
        await Save(await Load(movie.Id));

        var read = await Load(movie.Id);
        Assert.Equal(["Jane Example", "John Sample"], read.Artists.Select(item => item.FulleName).Order());
        Assert.All(read.Artists, artist => Assert.Equal(2, artist.ArtistCredits.Count));
        // Two artists with two credits each give 4 rows in Artist_Credits, so any other count
        // means credits were lost or stored again.
        Assert.Equal(4, db.Count("SELECT COUNT(*) FROM Artist_Credits"));
    }

    [Fact]
    public async Task An_actor_opened_from_the_cast_lists_the_collections_movies_as_owned_and_other_credits_to_buy()
    {
        using var db = await TestDatabase.CreateAsync();
        await StoreArtist("Jane Example", "Alpha", "Beta");
        var movie = await NewMovie("Alpha", "Jane Example");
        var artist = Assert.Single((await Load(movie.Id)).Artists);

        // As the window's Refresh does with the editor's kind; the grid's kind (Artist) lists nothing.
        var owned = await ArtistServices.GetOwned(artist, EntityType.Movie);
        // Only the credit whose title is also a stored movie counts as owned.
        Assert.Equal(["Alpha"], owned);
        // The remaining credits, here the one other title, are what the window lists to buy.
        Assert.Equal(["Beta"], artist.ArtistCredits.Select(item => item.Title).Except(owned));
        Assert.Empty(await ArtistServices.GetOwned(artist, EntityType.Artist));
    }

    [Theory]
    [InlineData(SitesProvider.Tmdb)]
    [InlineData(SitesProvider.Iafd)]
    [InlineData(SitesProvider.AduldtDvdEmpire)]
    public async Task A_portrait_lookup_fills_the_window_and_its_save_keeps_it_with_the_credits(SitesProvider provider)
    {
        using var db = await TestDatabase.CreateAsync();
        await StoreArtist("Jane Example", "Alpha");
        var artist = await ArtistServices.Get("Jane Example");
        // The stored credits are loaded onto the artist so that the save after the fill still has
        // them to keep.
        artist.ArtistCredits = await ArtistServices.GetCredits(artist);

        // The window's search -> parse -> fill (IAFD and Adult DVD Empire search for XXX only), then its save.
        var search = (artist.FirstName + " " + artist.LastName).Trim();
        // The default arm of the switch covers the third provider in the InlineData list.
        Hashtable values = provider switch
        {
            SitesProvider.Tmdb => await TheMovieDbServices.ParsePortrait(Assert.Single(TheMovieDbServices.SearchPortrait(search)).Link),
            SitesProvider.Iafd => await IafdServices.ParsePortrait(Assert.Single(IafdServices.SearchPortrait(search)).Link),
            _ => await AdultdvdempireServices.ParsePortrait(Assert.Single(AdultdvdempireServices.SearchPortrait(search, true)).Link)
        };
        // Fill receives the artist's full name as the name to match, and its return value is kept
        // because the save and the asserts use that instance.
        artist = await ArtistServices.Fill(values, artist, artist.FulleName);
        await ArtistServices.Update(artist, true);

        var read = await ArtistServices.GetById(artist.Id);
        // At least one of Bio or Ethnicity is set whichever provider ran, since IAFD supplies no
        // biography.
        Assert.NotNull(read.Bio ?? read.Ethnicity);
        Assert.Equal((artist.Bio, artist.BirthDay, artist.PlaceBirth, artist.Aka, artist.Ethnicity),
            (read.Bio, read.BirthDay, read.PlaceBirth, read.Aka, read.Ethnicity));
        Assert.NotEmpty(read.Picture);
        // The picture read back must equal the filled one, byte content included, not merely be
        // present.
        Assert.Equal(artist.Picture, read.Picture);
        // The single credit stored before the look-up is still there after the fill and save.
        Assert.Equal("Alpha", Assert.Single(read.ArtistCredits).Title);
    }
}
