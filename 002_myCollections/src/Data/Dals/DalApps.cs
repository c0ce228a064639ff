/*
 * Saves app rows through Dal.SaveItemRow with the publisher id, language id and version as extra
 * columns, and reads them back through Dal.GetItemRow, taking Version from column 6.
 */
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System.Threading.Tasks;

namespace myCollections.Data.Dals
{
    internal static class DalApps
    {
        public static Task<string> AddAsync(Apps entity) =>
            Dal.SaveItemRow("Apps", entity, ("Editor_Id", entity.Publisher?.Id), ("Language_Id", entity.Language?.Id), ("Version", entity.Version));

        public static Task<Apps> Get(string id, bool getChild) =>
            Dal.GetItemRow<Apps>(EntityType.Apps, "Version", id, getChild, (item, reader) => item.Version = reader.GetString(6));
    }
}
