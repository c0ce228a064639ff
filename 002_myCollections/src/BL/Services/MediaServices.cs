using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

internal static class MediaServices
{
    /// <summary>
    /// The stored media of that name, or a new one: stored now when create is true, otherwise by
    /// Update or CommonServices.Update. A blank name gives null.
    /// </summary>
    public static async Task<Media> Get(string name, bool create = false)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var media = await Dal.GetInstance.GetMediaByName(name.Trim()).ConfigureAwait(false) ?? new Media { Name = name.Trim() };
        if (create && string.IsNullOrWhiteSpace(media.Id))
            await Update(media).ConfigureAwait(false);
        return media;
    }

    /// <summary>
    /// Adds a media source from the new-media window: its name, folder and media type (a new type
    /// joins the MediaType table, which GetTypes lists) are stored when save is true. The item
    /// type, pattern and options have no column in the Media table, so they are not kept.
    /// </summary>
    public static async Task Get(string name, string mediaType, string path, bool save, EntityType entityType, PatternType patternType,
        params bool[] options)
    {
        var media = await Get(name, false).ConfigureAwait(false);
        if (media == null) return;
        media.Path = path;
        if (save && !string.IsNullOrWhiteSpace(mediaType))
        {
            var type = await Dal.GetNamedImage("MediaType", mediaType.Trim()).ConfigureAwait(false);
            if (type == null)
                await Dal.AddMediaTypeAsync(type = new FileFormat { Name = mediaType.Trim() }).ConfigureAwait(false);
            media.MediaTypeId = type.Id;
        }
        if (save)
            await Update(media).ConfigureAwait(false);
    }

    /// <summary>Inserts the media (no Id yet) or updates its name and path.</summary>
    public static async Task<Media> Update(Media media)
    {
        await Dal.GetInstance.AddMedia(media).ConfigureAwait(false);
        return media;
    }

    /// <summary>The names of the media types (MediaType table).</summary>
    public static Task<List<string>> GetTypes() => Dal.GetInstance.GetMediaTypes();
}
