using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System.Collections;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

/// <summary>The items of the Series type are seasons (Series_Season rows).</summary>
internal class SerieServices : ItemServices
{
    protected override EntityType EntityType => EntityType.Series;

    public override async Task<IMyCollectionsData> GetItem(string id, bool getChild = true) =>
        await DalSeries.Get(id, getChild).ConfigureAwait(false);

    /// <summary>Puts the values of a look-up (see CommonServices.Fill) on the season.</summary>
    public static Task Fill(Hashtable values, SeriesSeason entity, bool overwrite) => CommonServices.Fill(values, entity, overwrite);
}
