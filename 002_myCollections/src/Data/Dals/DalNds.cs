/*
 * Saves and loads Nds items through the shared Dal row helpers: a save adds the publisher id as
 * Editor_Id, the language id and Rated, and a load reads ordinal 6 back into Rated.
 */
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System.Threading.Tasks;

namespace myCollections.Data.Dals
{
    internal static class DalNds
    {
        public static Task<string> AddAsync(Nds entity) =>
            Dal.SaveItemRow("Nds", entity, ("Editor_Id", entity.Publisher?.Id), ("Language_Id", entity.Language?.Id), ("Rated", entity.Rated));

        public static Task<Nds> Get(string id, bool getChild) =>
            Dal.GetItemRow<Nds>(EntityType.Nds, "Rated", id, getChild, (item, reader) => item.Rated = reader.GetInt32(6));
    }
}
