/*
 * Answers IServices for the XXX type: GetItem goes through DalXxx, and GetAll and GetCountByType
 * use DalXxx's own queries in place of the ItemServices read-each-id loop and generic count.
 */
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System.Collections;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

internal class XxxServices : ItemServices
{
    protected override EntityType EntityType => EntityType.XXX;

    public override async Task<IMyCollectionsData> GetItem(string id, bool getChild = true) =>
        await DalXxx.Get(id, getChild).ConfigureAwait(false);

    public override Task<IList> GetAll() => DalXxx.GetInstance.Gets();

    public override Task<int> GetCountByType(string type) => DalXxx.GetInstance.GetCountByType(type);
}
