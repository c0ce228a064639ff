using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

internal static class GenreServices
{
    /// <summary>
    /// The type's genre whose display or real name is name, or a new one that is stored when it is
    /// linked. A blank name gives null.
    /// </summary>
    public static async Task<Genre> GetGenre(string name, EntityType entityType)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        name = name.Trim();
        return await Dal.GetGenre(entityType, name).ConfigureAwait(false) ?? new Genre { DisplayName = name, RealName = name };
    }

    /// <summary>
    /// Adds the named genres the item does not have yet. A stored item gets its link rows now
    /// when store is true, so importers can add genres after the first save; a look-up passes
    /// false, and the item's save stores them.
    /// </summary>
    public static async Task<IList<Genre>> AddGenres(IEnumerable<string> names, IMyCollectionsData entity, bool store = true)
    {
        entity.Genres ??= new List<Genre>();
        foreach (var name in names ?? [])
        {
            var genre = await GetGenre(name, entity.ObjectType).ConfigureAwait(false);
            if (genre == null || entity.Genres.Any(item => string.Equals(item.DisplayName, genre.DisplayName, StringComparison.OrdinalIgnoreCase)))
                continue;
            if (store && !string.IsNullOrWhiteSpace(entity.Id))
                await Dal.LinkGenre(entity.ObjectType, CommonServices.GetLinkOwner(entity), genre).ConfigureAwait(false);
            entity.Genres.Add(genre);
        }

        return entity.Genres;
    }
}
