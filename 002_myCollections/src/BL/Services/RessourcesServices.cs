using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

/// <summary>
/// The pictures (covers, backgrounds) and trailer links of an item. They are kept on the item and
/// stored with it (UpdateRessourcesAsync, CommonServices.Update).
/// </summary>
internal static class RessourcesServices
{
    /// <summary>
    /// Adds a cover. The new cover becomes the default when isDefault is true or the item has no
    /// default cover yet; the default also gives the item its small cover.
    /// </summary>
    public static Task<Ressource> AddImage(byte[] data, IMyCollectionsData entity, bool isDefault = false)
    {
        if (data == null || data.Length == 0) return Task.FromResult<Ressource>(null);
        entity.Ressources ??= new List<Ressource>();
        var ressource = Add(entity, RessourceType.Image, data, null);
        if (isDefault || !GetCovers(entity).Any(item => item.IsDefault))
            SetDefault(entity, ressource);
        return Task.FromResult(ressource);
    }

    public static Task<Ressource> AddBackgroundAsync(byte[] data, IMyCollectionsData entity)
    {
        return Task.FromResult(data == null || data.Length == 0 ? null : Add(entity, RessourceType.Background, data, null));
    }

    public static Task<Ressource> AddTrailerAsync(string link, IMyCollectionsData entity)
    {
        return Task.FromResult(string.IsNullOrWhiteSpace(link) ? null : Add(entity, RessourceType.Trailer, null, link.Trim()));
    }

    /// <summary>Stores the item's resources as they are now; the item must be stored.</summary>
    public static Task UpdateRessourcesAsync(IMyCollectionsData entity) => DalRessources.SaveAsync(Dal.ConnectionString, entity);

    public static Task DeleteRessource(Ressource ressource, EntityType entityType) =>
        Dal.DeleteById(DalRessources.GetTable(entityType).Table, "Id", ressource.Id);

    /// <summary>
    /// The default cover's bytes and its place among the covers (what GameUpdate pages through);
    /// with no default, the first cover; with none, null and 0.
    /// </summary>
    public static byte[] GetDefaultCover(MyCollectionsData entity, out int index)
    {
        var covers = GetCovers(entity);
        index = covers.FindIndex(item => item.IsDefault);
        if (index < 0) index = 0;
        return covers.Count == 0 ? null : covers[index].Value;
    }

    public static void SetDefaultCover(int index, MyCollectionsData entity)
    {
        var covers = GetCovers(entity);
        if (index < 0 || index >= covers.Count) return;
        SetDefault(entity, covers[index]);
        entity.RemoveCover = false;
    }

    /// <summary>Turns the picture at index into the item's background.</summary>
    public static void SetBackground(int index, MyCollectionsData entity)
    {
        var covers = GetCovers(entity);
        if (index < 0 || index >= covers.Count) return;
        covers[index].ResourcesType = CommonServices.GetRessourceType(RessourceType.Background.ToString());
        covers[index].IsDefault = false;
    }

    /// <summary>Sends the picture at index to the default printer through the shell.</summary>
    public static void Print(int index, MyCollectionsData entity)
    {
        var covers = GetCovers(entity);
        if (index < 0 || index >= covers.Count || covers[index].Value == null) return;
        var file = Path.Combine(Path.GetTempPath(), (entity.Id ?? "cover") + "_" + index + ".jpg");
        File.WriteAllBytes(file, covers[index].Value);
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true, Verb = "print" });
    }

    /// <summary>The pictures, in order, without trailers and replaced ones (as GameUpdate lists them).</summary>
    private static List<Ressource> GetCovers(IMyCollectionsData entity) =>
        (entity.Ressources ?? []).Where(item => item.ResourcesType?.Name != RessourceType.Trailer.ToString() && !item.IsOld).ToList();

    private static Ressource Add(IMyCollectionsData entity, RessourceType type, byte[] data, string link)
    {
        entity.Ressources ??= new List<Ressource>();
        var ressource = new Ressource { ItemId = entity.Id, ResourcesType = CommonServices.GetRessourceType(type.ToString()), Value = data, Link = link };
        entity.Ressources.Add(ressource);
        return ressource;
    }

    private static void SetDefault(IMyCollectionsData entity, Ressource ressource)
    {
        foreach (var item in entity.Ressources) item.IsDefault = item == ressource;
        entity.Cover = ressource.Value;
    }
}
