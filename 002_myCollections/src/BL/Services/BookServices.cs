/*
 * Gives the shared ItemServices code its book data: one book through DalBooks.Get, and all books
 * and per-type counts through the DalBooks instance.
 */
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System.Collections;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

internal class BookServices : ItemServices
{
    protected override EntityType EntityType => EntityType.Books;

    /// <summary>
    /// getChild is passed on unchanged, and the middle argument is always false.
    /// </summary>
    public override async Task<IMyCollectionsData> GetItem(string id, bool getChild = true) =>
        await DalBooks.Get(id, false, getChild).ConfigureAwait(false);

    public override Task<IList> GetAll() => DalBooks.GetInstance.Gets();

    public override Task<int> GetCountByType(string type) => DalBooks.GetInstance.GetCountByType(type);
}
