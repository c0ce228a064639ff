using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace myCollections.BL.Services;

internal class GameServices : ItemServices
{
    protected override EntityType EntityType => EntityType.Games;

    public override async Task<IMyCollectionsData> GetItem(string id, bool getChild = true) =>
        await DalGames.Get(id, getChild).ConfigureAwait(false);

    /// <summary>
    /// The stored platform of that name, or a new one: stored now when create is true, otherwise
    /// by CommonServices.Update. A blank name gives null.
    /// </summary>
    public static async Task<Platform> GetPlatform(string name, bool create = false)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var platform = await DalGames.GetPlatformByName(name.Trim()).ConfigureAwait(false) ?? new Platform { Name = name.Trim() };
        if (create && string.IsNullOrWhiteSpace(platform.Id))
            await DalGames.AddPlatform(platform).ConfigureAwait(false);
        return platform;
    }

    /// <summary>Puts what a web look-up found (TheGamesDb, Amazon) on the game's empty fields.</summary>
    public static Task Fill(Hashtable values, Gamez entity) => CommonServices.Fill(values, entity, false);

    /// <summary>The web look-ups stop once a game has all of these.</summary>
    public static bool IsComplete(Gamez entity)
    {
        return !string.IsNullOrWhiteSpace(entity.Description) && entity.ReleaseDate.HasValue && entity.Platform != null &&
               entity.Publisher != null && entity.Genres is { Count: > 0 } &&
               entity.Ressources != null && entity.Ressources.Any(item => item.ResourcesType?.Name == RessourceType.Image.ToString());
    }

    /// <summary>Clears what the Clean button clears on screen.</summary>
    public static void Clean(Gamez entity) => CommonServices.Clean(entity);

    /// <summary>
    /// Reads the .nfo beside the game file (same name, or the only one in its folder) with the keys
    /// Kodi uses: title, plot, year, genre, publisher/studio, platform. False when there is none.
    /// </summary>
    public static async Task<bool> ParseNfo(Gamez entity)
    {
        if (string.IsNullOrWhiteSpace(entity.FilePath) || !Directory.Exists(entity.FilePath)) return false;
        var nfo = Path.Combine(entity.FilePath, Path.GetFileNameWithoutExtension(entity.FileName ?? string.Empty) + ".nfo");
        if (!File.Exists(nfo))
        {
            var files = Directory.GetFiles(entity.FilePath, "*.nfo");
            if (files.Length != 1) return false;
            nfo = files[0];
        }

        var file = XElement.Load(nfo);
        var values = new Hashtable();
        void Add(string key, object value)
        {
            if (value is string text && string.IsNullOrWhiteSpace(text)) return;
            if (value != null) values[key] = value;
        }

        Add("Title", (string)file.Element("title"));
        Add("Description", (string)file.Element("plot"));
        Add("Editor", (string)file.Element("publisher") ?? (string)file.Element("studio"));
        Add("Platform", (string)file.Element("platform"));
        if (int.TryParse((string)file.Element("year"), out var year) && year > 0) Add("Released", new System.DateTime(year, 1, 1));
        Add("Genres", file.Elements("genre").Select(item => item.Value).Where(item => !string.IsNullOrWhiteSpace(item)).ToList());
        await CommonServices.Fill(values, entity, true).ConfigureAwait(false);
        return true;
    }
}
