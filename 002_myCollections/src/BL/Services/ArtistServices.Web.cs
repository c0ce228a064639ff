using myCollections.BL.Providers;
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils;
using myCollections.Utils.Enums;
using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

/// <summary>The part of ArtistServices that asks the web look-ups (BL/Providers).</summary>
internal static partial class ArtistServices
{
    /// <summary>
    /// Fills the artist from the provider's first portrait match (TMDb, Adult DVD Empire or IAFD);
    /// save also stores it. Errors are logged: a failed look-up leaves the artist as it was.
    /// </summary>
    public static async Task GetInfoFromWebByProvider(Artist artist, bool save, SitesProvider provider, bool isFast)
    {
        try
        {
            if (artist == null || string.IsNullOrWhiteSpace(artist.FulleName)) return;
            Hashtable values = null;
            switch (provider)
            {
                case SitesProvider.Tmdb:
                    var tmdb = TheMovieDbServices.SearchPortrait(artist.FulleName)?.FirstOrDefault();
                    if (tmdb != null) values = await TheMovieDbServices.ParsePortrait(tmdb.Link).ConfigureAwait(false);
                    break;
                case SitesProvider.AduldtDvdEmpire:
                    var dvdEmpire = AdultdvdempireServices.SearchPortrait(artist.FulleName, !isFast)?.FirstOrDefault();
                    if (dvdEmpire != null) values = await AdultdvdempireServices.ParsePortrait(dvdEmpire.Link).ConfigureAwait(false);
                    break;
                case SitesProvider.Iafd:
                    var iafd = IafdServices.SearchPortrait(artist.FulleName)?.FirstOrDefault();
                    if (iafd != null) values = await IafdServices.ParsePortait(iafd.Link).ConfigureAwait(false);
                    break;
            }

            await Fill(values, artist, artist.FulleName).ConfigureAwait(false);
            if (save)
                await DalArtist.AddArtist(artist).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Util.LogException(ex, artist?.FulleName, true);
        }
    }
}
