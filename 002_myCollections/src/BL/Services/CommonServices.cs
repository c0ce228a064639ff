using myCollections.Data;
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils;
using myCollections.Utils.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

/// <summary>A cover for a grid thumb; IsRealCover is false for a generated one.</summary>
internal class CoverInfo
{
    public byte[] Cover { get; set; }
    public bool IsRealCover { get; set; }
}

/// <summary>What every item type shares: saving with relations, counts, covers and grid actions.</summary>
internal static partial class CommonServices
{
    private static readonly HttpClient ImageClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static Task<int> GetItemsNumber(EntityType entityType) => Dal.GetItemsNumber(entityType);

    public static Task<int?> GetLastCollectionNumber(EntityType entityType) => Dal.GetLastCollectionNumber(entityType);

    public static ResourcesType GetRessourceType(string name) => Dal.GetRessourceType(name);

    /// <summary>
    /// The stored cover: the default picture for a big one, else the small cover. With none,
    /// Cover is null and the grid keeps the cover it drew from the name.
    /// </summary>
    public static async Task<CoverInfo> GetRealCover(string id, EntityType entityType, string name, bool useBigCover)
    {
        var cover = useBigCover ? await Dal.GetCover(entityType, id, true).ConfigureAwait(false) : null;
        cover ??= await Dal.GetCover(entityType, id, false).ConfigureAwait(false);
        return cover is { Length: > 0 }
            ? new CoverInfo { Cover = cover, IsRealCover = true }
            : new CoverInfo { IsRealCover = false };
    }

    /// <summary>A file format named after the picture height and the codec, e.g. "1080p H264".</summary>
    public static async Task<FileFormat> GetFormat(string codec, int height, int width)
    {
        var definition = height >= 2160 || width >= 3840 ? "2160p" : height >= 1080 || width >= 1920 ? "1080p" : height >= 720 || width >= 1280 ? "720p" : "SD";
        var name = definition + " " + codec.Trim().ToUpperInvariant();
        return await Dal.GetNamedImage("FileFormat", name).ConfigureAwait(false) ?? new FileFormat { Name = name };
    }

    public static async Task<AspectRatio> GetAspectRatio(string name)
    {
        var item = await Dal.GetNamedImage("AspectRatio", name.Trim()).ConfigureAwait(false);
        return new AspectRatio { Id = item?.Id, Name = item?.Name ?? name.Trim(), Image = item?.Image };
    }

    /// <summary>
    /// Saves an item from its edit window: the names typed there become the item's media,
    /// publisher, language, platform, file format, aspect ratio, genres, links and tags, then
    /// Update stores it all.
    /// </summary>
    public static async Task UpdateAsync(IMyCollectionsData entity, string language, string mediaName, string publisher, string[] genres,
        string[] links, string fileFormat, string aspectRatio, string platform, string[] metadata, bool fastSearch)
    {
        if (!string.IsNullOrWhiteSpace(mediaName))
            entity.Media = await MediaServices.Get(mediaName, true).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(publisher))
            entity.Publisher = await PublisherServices.GetPublisher(publisher, Dal.GetPublisherTable(entity.ObjectType)).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(platform))
            entity.Platform = await GameServices.GetPlatform(platform).ConfigureAwait(false);
        if (entity is MyCollectionsData data)
        {
            if (!string.IsNullOrWhiteSpace(language))
                data.Language = await LanguageServices.GetLanguage(language).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(fileFormat))
                data.FileFormat = await Dal.GetNamedImage(entity.ObjectType == EntityType.Books ? "BookFormat" : "FileFormat", fileFormat.Trim()).ConfigureAwait(false)
                                  ?? new FileFormat { Name = fileFormat.Trim() };
            if (!string.IsNullOrWhiteSpace(aspectRatio))
                data.AspectRatio = await GetAspectRatio(aspectRatio).ConfigureAwait(false);
        }

        // The lists are rebuilt from the window; Update replaces the stored rows with them.
        entity.Genres = new List<Genre>();
        await GenreServices.AddGenres(genres, entity).ConfigureAwait(false);
        entity.Links = (links ?? []).Where(link => !string.IsNullOrWhiteSpace(link)).Select(link => new Links { Path = link.Trim() }).ToList();
        entity.MetaDatas = (metadata ?? []).Select(name => new MetaData(name, entity)).ToList();
        await Update(entity, fastSearch).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores the item with everything it holds: new media, publisher, language and platform, its
    /// artists (fastSearch as ArtistServices.Update), then the item row, and its genres, links,
    /// artists, resources and tags in place of the stored ones.
    /// </summary>
    public static async Task Update(IMyCollectionsData entity, bool fastSearch = true)
    {
        if (entity.Media != null && string.IsNullOrWhiteSpace(entity.Media.Id))
            await MediaServices.Update(entity.Media).ConfigureAwait(false);
        if (entity.Publisher != null && (entity.Publisher.IsNew || string.IsNullOrWhiteSpace(entity.Publisher.Id)))
            await Dal.AddPublisher(Dal.GetPublisherTable(entity.ObjectType), entity.Publisher).ConfigureAwait(false);
        if (entity.Platform != null && string.IsNullOrWhiteSpace(entity.Platform.Id))
            await DalGames.AddPlatform(entity.Platform).ConfigureAwait(false);
        if (entity is MyCollectionsData data)
            Dal.AddLanguage(data.Language);
        foreach (var artist in entity.Artists ?? [])
            await ArtistServices.Update(artist, fastSearch).ConfigureAwait(false);

        switch (entity)
        {
            case Apps apps: await DalApps.AddAsync(apps).ConfigureAwait(false); break;
            case Books books: await DalBooks.Add(books).ConfigureAwait(false); break;
            case Gamez games: await DalGames.AddAsync(games).ConfigureAwait(false); break;
            case Movie movie: await DalMovie.GetInstance.Add(movie).ConfigureAwait(false); break;
            case Music music: await DalMusic.AddAsync(music).ConfigureAwait(false); break;
            case Nds nds: await DalNds.AddAsync(nds).ConfigureAwait(false); break;
            case SeriesSeason season: await DalSeries.AddAsync(season).ConfigureAwait(false); break;
            case XXX xxx: await DalXxx.AddAsync(xxx).ConfigureAwait(false); break;
            default: throw new NotSupportedException(entity.ObjectType + " items are not saved by this version.");
        }

        var owner = GetLinkOwner(entity);
        await Dal.DeleteGenreLinks(entity.ObjectType, owner).ConfigureAwait(false);
        foreach (var genre in entity.Genres ?? [])
            await Dal.LinkGenre(entity.ObjectType, owner, genre).ConfigureAwait(false);
        await Dal.DeleteLinks(entity.ObjectType, owner).ConfigureAwait(false);
        foreach (var link in entity.Links ?? [])
            await Dal.AddLink(entity.ObjectType, owner, link).ConfigureAwait(false);
        await DalArtist.LinkArtists(entity.ObjectType, owner, entity.Artists ?? []).ConfigureAwait(false);
        await RessourcesServices.UpdateRessourcesAsync(entity).ConfigureAwait(false);
        await Dal.DeleteById("Item_MetaData", "Item_Id", entity.Id).ConfigureAwait(false);
        await MetaDataServices.Link(entity, (entity.MetaDatas ?? []).Select(item => item.Name)).ConfigureAwait(false);
    }

    /// <summary>The bytes of a picture at a web address or in a local file; null when it cannot be read.</summary>
    internal static async Task<byte[]> LoadImage(string source)
    {
        try
        {
            return source.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? await ImageClient.GetByteArrayAsync(source).ConfigureAwait(false)
                : await Util.GetLocalImage(source).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            Util.LogException(ex, source, false);
            return null;
        }
    }

    /// <summary>Seasons keep their genres, links and artists on their series.</summary>
    internal static string GetLinkOwner(IMyCollectionsData entity) =>
        entity.ObjectType == EntityType.Series && !string.IsNullOrWhiteSpace(entity.SerieId) ? entity.SerieId : entity.Id;

    /// <summary>
    /// Opens the item's file (or its folder) with the program the system gives it. Returns a
    /// message to show, or an empty string when it opened.
    /// </summary>
    public static async Task<string> OpenFile(ThumbItem item)
    {
        var service = item == null ? null : Util.GetService(item.EType);
        var entity = service == null ? null : await service.GetItem(item.Id, false).ConfigureAwait(false);
        if (entity == null) return string.Empty;
        var path = string.IsNullOrWhiteSpace(entity.FileName) ? entity.FilePath : Path.Combine(entity.FilePath ?? string.Empty, entity.FileName);
        if (string.IsNullOrWhiteSpace(path) || (!File.Exists(path) && !Directory.Exists(path)))
            return "File not found : " + path;
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        return string.Empty;
    }

    /// <summary>Clears the selected items' web information (as GameServices.Clean) and stores them.</summary>
    public static async Task SetClean(IList items, bool fastSearch)
    {
        foreach (var item in items.OfType<ThumbItem>().ToList())
        {
            var entity = await Util.GetService(item.EType).GetItem(item.Id).ConfigureAwait(false);
            if (entity == null) continue;
            Clean(entity);
            await Update(entity, fastSearch).ConfigureAwait(false);
        }
    }

    public static Task SetToBeDeleted(IList items) => SetFlag(items, "ToBeDeleted", true, item => item.ToBeDeleted = true);

    public static Task SetCompleteFalse(IList items) => SetFlag(items, "IsComplete", false, item => item.IsComplete = false);

    public static Task SetToWatch(IList items) => SetFlag(items, "ToWatch", true, item => item.ToWatch = true);

    public static Task SetWatched(IList items) => SetFlag(items, "Watched", true, item => item.Seen = true);

    /// <summary>
    /// Removes an item and the rows that point at it: genres, tags and loans, then books, movies
    /// and adult films through their Dal's Purge (which removes their links and pictures), the
    /// other kinds' links and pictures, a season's episodes and an album's artist links.
    /// </summary>
    public static async Task Delete(ThumbItem item)
    {
        await Dal.DeleteGenreLinks(item.EType, item.Id).ConfigureAwait(false);
        await Dal.DeleteById("Item_MetaData", "Item_Id", item.Id).ConfigureAwait(false);
        await Dal.DeleteById("Loan", "Item_Id", item.Id).ConfigureAwait(false);
        switch (item.EType)
        {
            case EntityType.Books:
                await DalBooks.GetInstance.Purge(await DalBooks.Get(item.Id, false, true).ConfigureAwait(false) ?? new Books { Id = item.Id }).ConfigureAwait(false);
                break;
            case EntityType.Movie:
                await DalMovie.GetInstance.Purge(item.Id).ConfigureAwait(false);
                break;
            case EntityType.XXX:
                await DalXxx.GetInstance.Purge(await DalXxx.Get(item.Id, false).ConfigureAwait(false) ?? new XXX { Id = item.Id }).ConfigureAwait(false);
                break;
            case EntityType.Series:
                await Dal.DeleteById("Episodes", "SeriesSeason_Id", item.Id).ConfigureAwait(false);
                goto default;
            case EntityType.Music:
                await Dal.DeleteById("Music_Artist_Job", "Music_Id", item.Id).ConfigureAwait(false);
                goto default;
            default:
                var (ressources, field) = DalRessources.GetTable(item.EType);
                await Dal.DeleteLinks(item.EType, item.Id).ConfigureAwait(false);
                await Dal.DeleteById(ressources, field, item.Id).ConfigureAwait(false);
                await Dal.DeleteById(Dal.GetItemTable(item.EType), "Id", item.Id).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>Sets one flag on each selected item's row and on its thumb.</summary>
    private static async Task SetFlag(IList items, string column, bool value, Action<ThumbItem> show)
    {
        foreach (var item in items.OfType<ThumbItem>().ToList())
        {
            // Books, movies and XXX keep the seen and to-watch flags under their own names.
            var name = (item.EType, column) switch
            {
                (EntityType.Books, "Watched") => "IsRead",
                (EntityType.Books, "ToWatch") => "ToRead",
                (EntityType.Movie or EntityType.XXX, "Watched") => "Seen",
                _ => column
            };
            await Dal.SetValue(item.EType, name, item.Id, value).ConfigureAwait(false);
            show(item);
        }
    }

    /// <summary>Clears the rating, publisher, platform, language, genres, pictures and links.</summary>
    internal static void Clean(IMyCollectionsData entity)
    {
        entity.MyRating = null;
        entity.Publisher = null;
        entity.Platform = null;
        entity.Genres = new List<Genre>();
        entity.Links = new List<Links>();
        entity.Ressources = new List<Ressource>();
        entity.Cover = null;
        entity.IsComplete = false;
        if (entity is MyCollectionsData data)
        {
            data.Language = null;
            data.RemoveCover = true;
        }
    }

    /// <summary>
    /// Puts the values of a web or NFO look-up on the item, storing nothing (the item's save does);
    /// overwrite false keeps what the item already has. Keys: Title, OriginalTitle, Description, Comments, BarCode, Released, Runtime,
    /// Rating, Editor, Platform, Language, Genres (genres or names), Links, Image and Background
    /// (addresses), TrailerSite, Director and Artist (artists), Format, DisplayAspectRatio,
    /// Audios, Subs.
    /// </summary>
    internal static async Task Fill(Hashtable values, IMyCollectionsData entity, bool overwrite)
    {
        if (values == null || entity == null) return;
        var data = entity as MyCollectionsData;
        bool Empty(object value) => overwrite || value == null || value is string text && string.IsNullOrWhiteSpace(text);
        string Text(string key) => values[key] is string text && !string.IsNullOrWhiteSpace(text) ? text.Trim() : null;

        if (Text("Title") != null && Empty(entity.Title)) entity.Title = Text("Title");
        if (Text("OriginalTitle") != null && Empty(entity.OriginalTitle)) entity.OriginalTitle = Text("OriginalTitle");
        if (Text("Description") != null && Empty(entity.Description)) entity.Description = Text("Description");
        if (Text("Comments") != null && Empty(entity.Comments)) entity.Comments = Text("Comments");
        if (data != null && Text("BarCode") != null && Empty(data.BarCode)) data.BarCode = Text("BarCode");
        if (Empty(entity.ReleaseDate))
            if (values["Released"] is DateTime released) entity.ReleaseDate = released;
            else if (DateTime.TryParse(Text("Released"), out released)) entity.ReleaseDate = released;
        if (Empty(entity.Runtime) && values["Runtime"] is int runtime) entity.Runtime = runtime;
        if (Empty(entity.PublicRating))
            if (values["Rating"] is double rating) entity.PublicRating = rating;
            else if (double.TryParse(Text("Rating"), NumberStyles.Float, CultureInfo.InvariantCulture, out rating)) entity.PublicRating = rating;
        if (Text("Editor") != null && Empty(entity.Publisher))
            entity.Publisher = await PublisherServices.GetPublisher(Text("Editor"), Dal.GetPublisherTable(entity.ObjectType)).ConfigureAwait(false);
        if (Text("Platform") != null && Empty(entity.Platform)) entity.Platform = await GameServices.GetPlatform(Text("Platform")).ConfigureAwait(false);
        if (data != null && Text("Language") != null && Empty(data.Language)) data.Language = await LanguageServices.GetLanguage(Text("Language")).ConfigureAwait(false);
        if (data != null && values["Format"] is FileFormat format && Empty(data.FileFormat)) data.FileFormat = format;
        if (data != null && values["DisplayAspectRatio"] is AspectRatio aspectRatio && Empty(data.AspectRatio)) data.AspectRatio = aspectRatio;

        foreach (var key in new[] { "Genres", "Genre" })
            if (values[key] is IEnumerable genres and not string)
                await GenreServices.AddGenres(genres.Cast<object>().Select(item => (item as Genre)?.DisplayName ?? item as string), entity, false).ConfigureAwait(false);
        if (values["Links"] is string link)
            await LinksServices.AddLinksAsync(link, entity, false).ConfigureAwait(false);
        else if (values["Links"] is IEnumerable<string> links)
            foreach (var item in links) await LinksServices.AddLinksAsync(item, entity, false).ConfigureAwait(false);

        var hasCover = entity.Ressources?.Any(item => item.ResourcesType?.Name == RessourceType.Image.ToString()) == true;
        if (Text(RessourceType.Image.ToString()) != null && (overwrite || !hasCover))
            await RessourcesServices.AddImage(await LoadImage(Text(RessourceType.Image.ToString())).ConfigureAwait(false), entity, true).ConfigureAwait(false);
        if (Text(RessourceType.Background.ToString()) != null)
            await RessourcesServices.AddBackgroundAsync(await LoadImage(Text(RessourceType.Background.ToString())).ConfigureAwait(false), entity).ConfigureAwait(false);
        if (Text("TrailerSite") != null && entity.Ressources?.Any(item => item.Link == Text("TrailerSite")) != true)
            await RessourcesServices.AddTrailerAsync(Text("TrailerSite"), entity).ConfigureAwait(false);

        entity.Artists ??= new List<Artist>();
        foreach (var (key, job) in new[] { ("Director", "Director"), ("Artist", "Actor") })
            if (values[key] is IEnumerable<Artist> artists)
                foreach (var artist in artists.Where(item => item != null && entity.Artists.All(known => known.FulleName != item.FulleName)))
                {
                    artist.Job ??= new Job { Name = job };
                    entity.Artists.Add(artist);
                }

        if (data != null && values["Audios"] is IEnumerable<Audio> audios)
            foreach (var audio in audios) data.Audios.Add(audio);
        if (values["Subs"] is IEnumerable<string> subs)
            await SubTitleServices.AddAsync(subs, entity).ConfigureAwait(false);
    }
}
