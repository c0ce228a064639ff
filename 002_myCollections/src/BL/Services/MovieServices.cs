/*
 * Answers IServices for movies: GetItem reads one movie through DalMovie, while GetAll and
 * GetCountByType call DalMovie's own queries instead of the read-each-id loop and generic count of
 * ItemServices.
 */
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System.Collections;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

internal class MovieServices : ItemServices
{
    protected override EntityType EntityType => EntityType.Movie;

    /// <summary>
    /// getChild switches on or off every child read except the fifth argument, which always stays
    /// false.
    /// </summary>
    public override async Task<IMyCollectionsData> GetItem(string id, bool getChild = true) =>
        await DalMovie.Get(id, getChild, getChild, getChild, getChild, false, getChild).ConfigureAwait(false);

    public override Task<IList> GetAll() => DalMovie.GetInstance.Gets();

    public override Task<int> GetCountByType(string type) => DalMovie.GetInstance.GetCountByType(type);

    /// <summary>Puts the values of a look-up (see CommonServices.Fill) on the movie.</summary>
    public static Task Fill(Hashtable values, Movie entity, bool overwrite) => CommonServices.Fill(values, entity, overwrite);
}
