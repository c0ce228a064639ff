// Stands in for the layout renderer of the TViX media player (a theme's .xml drawn for a device
// into the pictures the player shows). No renderer is rebuilt: a layout is the item's cover and
// a text of its details written into the output folder, its preview is the cover, and the
// themes are the .xml files found in the Themes folder beside the program.
using myCollections.Data.SqlLite;
using myCollections.Utils;
using myCollections.Utils.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

internal static class ThemeServices
{
    public static string ThemesFolder => Path.Combine(AppContext.BaseDirectory, "Themes");

    public static List<string> GetThemes() =>
        Directory.Exists(ThemesFolder) ? Directory.GetFiles(ThemesFolder, "*.xml").Select(Path.GetFileNameWithoutExtension).Order().ToList() : [];

    public static string GetThemeXmlPath(string theme) => string.IsNullOrWhiteSpace(theme) ? null : Path.Combine(ThemesFolder, theme + ".xml");

    /// <summary>The layout's picture: the item's cover whatever the theme and the device.</summary>
    public static byte[] CreateImage(IMyCollectionsData entity, string xmlPath, SupportedDevice device) => GetCover(entity);

    public static async Task<string> CreateFiles(string id, string output, EntityType entityType) =>
        await CreateFiles(await Util.GetService(entityType).GetItem(id, true).ConfigureAwait(false), output).ConfigureAwait(false);

    /// <summary>
    /// Writes "title.jpg" (the cover) and "title.txt" (the details) into output, or with no output
    /// beside the item's file; a file path stands for its folder. Returns the folder, or an empty
    /// string when there is none.
    /// </summary>
    public static async Task<string> CreateFiles(IMyCollectionsData entity, string output)
    {
        if (entity == null) return string.Empty;
        if (string.IsNullOrWhiteSpace(output)) output = entity.FilePath;
        if (File.Exists(output)) output = Path.GetDirectoryName(output);
        if (string.IsNullOrWhiteSpace(output)) return string.Empty;

        var name = string.Concat((string.IsNullOrWhiteSpace(entity.Title) ? entity.Id : entity.Title.Trim()).Split(Path.GetInvalidFileNameChars()));
        var details = new (string Key, object Value)[]
        {
            ("Title", entity.Title), ("Original title", entity.OriginalTitle), ("Released", entity.ReleaseDate?.ToString("yyyy-MM-dd")),
            ("Editor", entity.Publisher?.Name), ("Platform", entity.Platform?.Name), ("Media", entity.Media?.Name),
            ("Genres", string.Join(", ", (entity.Genres ?? []).Select(item => item.DisplayName))), ("Rating", entity.MyRating),
            ("Runtime", entity.Runtime), ("Description", entity.Description)
        };
        await File.WriteAllLinesAsync(Path.Combine(output, name + ".txt"),
            details.Where(item => !string.IsNullOrWhiteSpace(item.Value?.ToString())).Select(item => item.Key + ": " + item.Value)).ConfigureAwait(false);
        var cover = GetCover(entity);
        if (cover != null)
            await File.WriteAllBytesAsync(Path.Combine(output, name + ".jpg"), cover).ConfigureAwait(false);
        return output;
    }

    private static byte[] GetCover(IMyCollectionsData entity) =>
        (entity is MyCollectionsData data ? RessourcesServices.GetDefaultCover(data, out _) : null) ?? entity?.Cover;
}
