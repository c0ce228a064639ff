/*
 * Answers IServices for music items: only GetItem is given, through DalMusic, so listing and
 * counts come from the ItemServices defaults.
 */
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

internal class MusicServices : ItemServices
{
    protected override EntityType EntityType => EntityType.Music;

    public override async Task<IMyCollectionsData> GetItem(string id, bool getChild = true) =>
        await DalMusic.Get(id, getChild).ConfigureAwait(false);
}
