/*
 * Binds the item services to the Apps type and loads one app by id through DalApps, with its
 * children unless getChild is false.
 */
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

internal class AppServices : ItemServices
{
    protected override EntityType EntityType => EntityType.Apps;

    public override async Task<IMyCollectionsData> GetItem(string id, bool getChild = true) =>
        await DalApps.Get(id, getChild).ConfigureAwait(false);
}
