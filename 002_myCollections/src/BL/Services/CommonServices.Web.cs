using myCollections.BL.Providers;
using myCollections.Data;
using myCollections.Data.SqlLite;
using myCollections.Utils;
using myCollections.Utils.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

/// <summary>The part of CommonServices that asks the web look-ups (BL/Providers).</summary>
internal static partial class CommonServices
{
    /// <summary>
    /// Looks the selected games up on TheGamesDb (first match) and stores what was missing. The
    /// other types have no look-up here. Errors are logged per item.
    /// </summary>
    public static async Task UpdateFromWeb(List<ThumbItem> items, bool fastSearch)
    {
        foreach (var item in items.Where(item => item.EType == EntityType.Games))
        {
            try
            {
                if (await new GameServices().GetItem(item.Id).ConfigureAwait(false) is not Gamez game || GameServices.IsComplete(game)) continue;
                // Search waits on an await that needs a free context, so not on the grid's UI thread.
                var match = (await Task.Run(() => TheGamesDbServices.Search(game.Title, GamesPlateform.All)).ConfigureAwait(false))?.FirstOrDefault();
                if (match == null) continue;
                await GameServices.Fill(await TheGamesDbServices.Parse(match.Link).ConfigureAwait(false), game).ConfigureAwait(false);
                await Update(game, fastSearch).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Util.LogException(ex, item.Name, true);
            }
        }
    }
}
