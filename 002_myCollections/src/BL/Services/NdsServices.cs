/*
 * Answers IServices for the Nds type: only GetItem is given, through DalNds, so listing and counts
 * come from the ItemServices defaults.
 */
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

internal class NdsServices : ItemServices
{
    protected override EntityType EntityType => EntityType.Nds;

    public override async Task<IMyCollectionsData> GetItem(string id, bool getChild = true) =>
        await DalNds.Get(id, getChild).ConfigureAwait(false);
}
