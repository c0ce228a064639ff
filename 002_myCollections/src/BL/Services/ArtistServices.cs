using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils;
using myCollections.Utils.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

internal static partial class ArtistServices
{
    public static Task<List<string>> GetFullNames() => DalArtist.GetFullNames();

    /// <summary>
    /// The stored artist of that full name, or a new unsaved one with first and last name split
    /// at the first space. A blank name gives null. Nothing is looked up here: getInfoFromWeb and
    /// provider only keep the callers' form.
    /// </summary>
    public static async Task<Artist> Get(string fullName, bool getInfoFromWeb = false, SitesProvider? provider = null)
    {
        if (string.IsNullOrWhiteSpace(fullName)) return null;
        fullName = fullName.Trim();
        var artist = await DalArtist.GetArtistByName(fullName).ConfigureAwait(false);
        if (artist == null)
        {
            var space = fullName.IndexOf(' ');
            artist = new Artist
            {
                FulleName = fullName,
                FirstName = space > 0 ? fullName[..space] : fullName,
                LastName = space > 0 ? fullName[(space + 1)..] : string.Empty
            };
        }

        return artist;
    }

    public static Task<Artist> GetById(string id) => DalArtist.GetArtistById(id);

    /// <summary>
    /// Puts what a portrait look-up found on the artist's empty fields (keys of FillObject, plus
    /// Aka, Ethnicity, Breast, WebSite and Image, a picture address).
    /// </summary>
    public static async Task<Artist> Fill(Hashtable values, Artist artist, string name)
    {
        if (values == null) return artist;
        artist ??= new Artist { FulleName = name };
        string Text(string key) => values[key] as string;
        if (string.IsNullOrWhiteSpace(artist.FulleName)) artist.FulleName = Text(FillObject.FullName) ?? name;
        if (string.IsNullOrWhiteSpace(artist.Bio)) artist.Bio = Text(FillObject.Bio);
        if (string.IsNullOrWhiteSpace(artist.PlaceBirth)) artist.PlaceBirth = Text(FillObject.Birthplace);
        if (string.IsNullOrWhiteSpace(artist.Aka)) artist.Aka = Text("Aka");
        if (string.IsNullOrWhiteSpace(artist.Ethnicity)) artist.Ethnicity = Text("Ethnicity");
        if (string.IsNullOrWhiteSpace(artist.Breast)) artist.Breast = Text("Breast");
        if (string.IsNullOrWhiteSpace(artist.WebSite)) artist.WebSite = Text("WebSite");
        if (!artist.BirthDay.HasValue && values[FillObject.Birthday] is DateTime birthday) artist.BirthDay = birthday;
        if ((artist.Picture == null || artist.Picture.Length == 0) && !string.IsNullOrWhiteSpace(Text(FillObject.Image)))
            artist.Picture = await CommonServices.LoadImage(Text(FillObject.Image)).ConfigureAwait(false);
        if (values[FillObject.Credits] is IEnumerable<ArtistCredits> credits)
        {
            // Credits not loaded yet are read first, so the save adds to the stored ones.
            artist.ArtistCredits ??= await DalArtist.GetArtistCreditbyId(artist.Id).ConfigureAwait(false);
            foreach (var credit in credits.Where(credit => artist.ArtistCredits.All(item => item.Title != credit.Title)))
                artist.ArtistCredits.Add(credit);
        }
        return artist;
    }

    /// <summary>Stores the artist and its credits (fastSearch keeps the caller's form: nothing is looked up here).</summary>
    public static async Task Update(Artist artist, bool fastSearch)
    {
        if (artist != null)
            await DalArtist.AddArtist(artist).ConfigureAwait(false);
    }

    /// <summary>The portrait look-ups stop once an artist has all of these.</summary>
    public static bool IsComplete(Artist artist)
    {
        return artist != null && !string.IsNullOrWhiteSpace(artist.Bio) && artist.BirthDay.HasValue &&
               !string.IsNullOrWhiteSpace(artist.PlaceBirth) && artist.Picture is { Length: > 0 };
    }

    public static async Task<IList<ArtistCredits>> GetCredits(Artist artist) =>
        await DalArtist.GetArtistCreditbyId(artist.Id).ConfigureAwait(false);

    /// <summary>The titles of the items of that type the artist is credited on.</summary>
    public static async Task<IList<string>> GetOwned(Artist artist, EntityType entityType) =>
        artist == null ? null : await DalArtist.GetOwned(artist.Id, entityType).ConfigureAwait(false);

    public static async Task DeleteCredits(Artist artist)
    {
        artist.ArtistCredits?.Clear();
        await Dal.DeleteById("Artist_Credits", "Artist_Id", artist.Id).ConfigureAwait(false);
    }
}
