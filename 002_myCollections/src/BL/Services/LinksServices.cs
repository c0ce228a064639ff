using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

internal static class LinksServices
{
    /// <summary>
    /// Adds the link (trimmed) when the item does not have it yet; a stored item gets its row now
    /// when store is true (a look-up passes false: the item's save stores it). Returns the item's links.
    /// </summary>
    public static async Task<IList<Links>> AddLinksAsync(string link, IMyCollectionsData entity, bool store = true)
    {
        entity.Links ??= new List<Links>();
        if (string.IsNullOrWhiteSpace(link) || entity.Links.Any(item => string.Equals(item.Path, link.Trim(), StringComparison.OrdinalIgnoreCase)))
            return entity.Links;
        var links = new Links { Path = link.Trim() };
        if (store && !string.IsNullOrWhiteSpace(entity.Id))
            await Dal.AddLink(entity.ObjectType, CommonServices.GetLinkOwner(entity), links).ConfigureAwait(false);
        entity.Links.Add(links);
        return entity.Links;
    }
}
