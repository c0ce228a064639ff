using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

/// <summary>
/// What Util.GetService hands out for a collection type: its items (for sync and the grid) and its
/// genre names and counts (for the filters and the charts).
/// </summary>
public interface IServices
{
    Task<IList> GetAll();
    Task<IMyCollectionsData> GetItem(string id, bool getChild = true);
    Task<IList> GetTypesName();
    Task<int> GetCountByType(string type);
}

/// <summary>
/// The members every item type answers the same way from its tables. GetAll reads the items
/// without their children, as DalMovie.Gets does.
/// </summary>
internal abstract class ItemServices : IServices
{
    protected abstract EntityType EntityType { get; }

    public abstract Task<IMyCollectionsData> GetItem(string id, bool getChild = true);

    public virtual async Task<IList> GetAll()
    {
        var items = new List<IMyCollectionsData>();
        foreach (var id in await Dal.GetIds(EntityType).ConfigureAwait(false))
            items.Add(await GetItem(id, false).ConfigureAwait(false));
        return items;
    }

    public Task<IList> GetTypesName() => Dal.GetTypesName(EntityType);

    public virtual Task<int> GetCountByType(string type) => Dal.GetCountByType(EntityType, type);
}
