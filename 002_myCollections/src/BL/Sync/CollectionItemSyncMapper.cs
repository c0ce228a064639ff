/*
 * Converts an IMyCollectionsData record into a CollectionItem and, from that, into a lighter
 * CatalogItemLite. MapAsync normalizes genres and creators, packs loose values into a Fields
 * dictionary and, when the record holds cover bytes, writes them to the image cache before
 * returning a MediaAsset for that cover. MapCatalogAsync chains MapAsync into ToCatalogItem using
 * one timestamp. The cache key from GetCoverCacheKey links the cached bytes to the returned asset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using myCollections.BL.Covers;
using myCollections.Core.Caching;
using myCollections.Core.Catalog;
using myCollections.Core.Domain;
using myCollections.Data.SqlLite;
using myCollections.Utils.Enums;

namespace myCollections.BL.Sync;

public sealed class CollectionItemSyncMapper
{
    /// <summary>
    /// Receives every cover written during mapping and is shared by all calls on this instance.
    /// </summary>
    private readonly IImageCache _imageCache;

    public CollectionItemSyncMapper(IImageCache imageCache = null)
    {
        // Falls back to a WindowsImageCache when none is injected, so mapping always has a cache
        // to write covers into.
        _imageCache = imageCache ?? new WindowsImageCache();
    }

    public async Task<CollectionItem> MapAsync(
        IMyCollectionsData data,
        CancellationToken cancellationToken)
    {
        // Stamps the item with the current UTC time as its modification time.
        return await MapAsync(data, DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);
    }

    public async Task<CollectionItem> MapAsync(
        IMyCollectionsData data,
        DateTimeOffset modifiedAt,
        CancellationToken cancellationToken)
    {
        // Only data itself is checked; nested collections may be null, and each one falls back to
        // an empty array or null below.
        ArgumentNullException.ThrowIfNull(data);

        // Genre names prefer DisplayName over RealName. They are trimmed and deduplicated ignoring
        // case under the current culture, keeping the first spelling seen; for example " Rock",
        // "rock" and null give ["Rock"]. A null Genres list yields an empty array, never null.
        string[] genres = data.Genres?
            .Select(genre => genre?.DisplayName ?? genre?.RealName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToArray() ?? [];

        Artist[] artists = data.Artists?
            .Where(artist => artist != null)
            .ToArray() ?? [];
        // Authors are the artists whose job name is "Author", compared without regard to case.
        Artist[] authors = artists
            .Where(artist => string.Equals(
                artist.Job?.Name,
                "Author",
                StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // For books, authors are used, and all artists are used only when none is an author; other
        // kinds always use all artists. Names are trimmed and deduplicated ordinally, ignoring
        // case.
        string[] creatorNames = (data.ObjectType == EntityType.Books && authors.Length > 0 ? authors : artists)
            .Select(artist => artist.FulleName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Books list every creator sorted and comma-joined, so authors B and A become "A, B";
        // other kinds keep only the first name in source order. With no names this is an empty
        // string for books or null otherwise, and NullIfWhiteSpace later turns both into null.
        string creator = data.ObjectType == EntityType.Books
            ? string.Join(", ", creatorNames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
            : creatorNames.FirstOrDefault();

        // Fields keeps raw values by name, including nulls. Languages comes from Subtitles and,
        // unlike Genres, is neither trimmed nor deduplicated, and it stays null when Subtitles is
        // null. MetaData keeps only name and category, as anonymous objects.
        var fields = new Dictionary<string, object>
        {
            ["Description"] = data.Description,
            ["Comments"] = data.Comments,
            ["Genres"] = genres,
            ["Languages"] = data.Subtitles?
                .Select(l => l?.DisplayName ?? l?.LongName ?? l?.ShortName)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToArray(),
            ["Publisher"] = data.Publisher?.Name,
            ["MyRating"] = data.MyRating,
            ["PublicRating"] = data.PublicRating,
            ["Runtime"] = data.Runtime,
            ["MediaName"] = data.Media?.Name,
            ["Platform"] = data.Platform?.Name,
            ["FilePath"] = data.FilePath,
            ["FileName"] = data.FileName,
            ["MetaData"] = data.MetaDatas?
                .Select(m => new { m.Name, m.Category })
                .ToArray()
        };

        // A DateTime of Kind Utc gets offset zero, while Local or Unspecified values get the
        // machine's local offset. The same value also becomes the cover's UpdatedAt.
        DateTimeOffset? addedAt = data.AddedDate.HasValue
            ? new DateTimeOffset(data.AddedDate.Value)
            : null;

        // Awaited before the item is built, so the cover is already in the image cache when the
        // item is returned; a cache failure propagates and no item is produced.
        MediaAsset primaryImage = await TryBuildPrimaryImageAsync(
            data,
            addedAt,
            cancellationToken).ConfigureAwait(false);

        // Genre takes the first normalized genre, and Summary and Description both carry the raw
        // description. ExternalId is set only for a positive NumId, so zero or a missing number
        // gives null.
        return new CollectionItem
        {
            Id = data.Id,
            Kind = MapEntityType(data.ObjectType),
            Title = data.Title,
            Subtitle = data.OriginalTitle,
            AddedDate = addedAt,
            IsComplete = data.IsComplete,
            ModifiedAt = modifiedAt,
            Fields = fields,
            Summary = data.Description,
            Genre = genres.FirstOrDefault(),
            Genres = genres,
            AuthorOrArtist = NullIfWhiteSpace(creator),
            SeriesTitle = NullIfWhiteSpace(data.SerieTitle),
            SeriesNumber = data.SerieNumber,
            StudioOrPublisher = data.Publisher?.Name,
            ReleaseDate = data.ReleaseDate.HasValue
                ? (DateTimeOffset?)data.ReleaseDate.Value
                : null,
            Platform = data.Platform?.Name,
            RuntimeMinutes = data.Runtime,
            UserRating = data.MyRating.HasValue ? data.MyRating.Value : null,
            PublicRating = data.PublicRating,
            IsWanted = data.IsWhish,
            IsWatched = data.Watched,
            IsToWatch = data.ToWatch,
            ExternalId = data.NumId is > 0 ? data.NumId.ToString() : null,
            PrimaryImage = primaryImage
        };
    }

    public async Task<CatalogItemLite> MapCatalogAsync(
        IMyCollectionsData data,
        DateTimeOffset updatedAt,
        CancellationToken cancellationToken)
    {
        // The same updatedAt becomes both the item's ModifiedAt and the catalog's UpdatedAt.
        CollectionItem item = await MapAsync(data, updatedAt, cancellationToken).ConfigureAwait(false);
        return ToCatalogItem(item, updatedAt);
    }

    public static CatalogItemLite ToCatalogItem(
        CollectionItem item,
        DateTimeOffset? updatedAt = null)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Missing cover metadata is filled with defaults: a generic binary content type, an empty
        // hash and a length of 0.
        CatalogCover cover = item.PrimaryImage == null
            ? null
            : new CatalogCover
            {
                MediaId = item.PrimaryImage.MediaId,
                ContentType = item.PrimaryImage.ContentType ?? "application/octet-stream",
                Hash = item.PrimaryImage.Hash ?? string.Empty,
                Length = item.PrimaryImage.Length ?? 0L
            };

        // Title falls back from Title to Subtitle to the item Id, trimming the first non-blank
        // one. CollectionNumber parses ExternalId back using invariant culture and keeps only
        // positive values, so a null or non-numeric ExternalId gives null. UpdatedAt uses the
        // argument when given, otherwise ModifiedAt.
        return new CatalogItemLite
        {
            SourceItemId = item.Id,
            Kind = item.Kind,
            Title = !string.IsNullOrWhiteSpace(item.Title)
                ? item.Title.Trim()
                : !string.IsNullOrWhiteSpace(item.Subtitle)
                    ? item.Subtitle.Trim()
                    : item.Id,
            OriginalTitle = NullIfWhiteSpace(item.Subtitle),
            Description = NullIfWhiteSpace(item.Summary),
            Genres = item.Genres,
            AddedAt = item.AddedDate,
            CollectionNumber = int.TryParse(item.ExternalId, NumberStyles.Integer, CultureInfo.InvariantCulture, out int externalNumber) && externalNumber > 0
                ? externalNumber
                : null,
            ReleaseDate = item.ReleaseDate,
            PrimaryCreator = NullIfWhiteSpace(item.AuthorOrArtist),
            SeriesTitle = NullIfWhiteSpace(item.SeriesTitle),
            SeriesNumber = item.SeriesNumber,
            StudioOrPublisher = NullIfWhiteSpace(item.StudioOrPublisher),
            RuntimeMinutes = item.RuntimeMinutes,
            PersonalRating = item.UserRating,
            PublicRating = item.PublicRating,
            IsComplete = item.IsComplete,
            IsWanted = item.IsWanted,
            IsWatched = item.IsWatched,
            IsToWatch = item.IsToWatch,
            UpdatedAt = updatedAt ?? item.ModifiedAt,
            Cover = cover
        };
    }

    /// <summary>
    /// Reverses MapEntityType for the eight known kinds; Movies maps to EntityType.Movie and Xxx to
    /// EntityType.XXX.
    /// </summary>
    public static bool TryMapEntityType(
        CollectionEntityKind kind,
        out EntityType entityType)
    {
        switch (kind)
        {
            case CollectionEntityKind.Apps:
                entityType = EntityType.Apps;
                return true;

            case CollectionEntityKind.Books:
                entityType = EntityType.Books;
                return true;

            case CollectionEntityKind.Games:
                entityType = EntityType.Games;
                return true;

            case CollectionEntityKind.Movies:
                entityType = EntityType.Movie;
                return true;

            case CollectionEntityKind.Music:
                entityType = EntityType.Music;
                return true;

            case CollectionEntityKind.Nds:
                entityType = EntityType.Nds;
                return true;

            case CollectionEntityKind.Series:
                entityType = EntityType.Series;
                return true;

            case CollectionEntityKind.Xxx:
                entityType = EntityType.XXX;
                return true;

            // Unknown and any other kind return false, with entityType set to Apps only because an
            // out value must be assigned, so callers must check the result before using it.
            default:
                entityType = EntityType.Apps;
                return false;
        }
    }

    /// <summary>
    /// Any EntityType outside the eight listed maps to Unknown rather than throwing.
    /// </summary>
    private static CollectionEntityKind MapEntityType(EntityType entityType)
    {
        return entityType switch
        {
            EntityType.Apps => CollectionEntityKind.Apps,
            EntityType.Books => CollectionEntityKind.Books,
            EntityType.Games => CollectionEntityKind.Games,
            EntityType.Movie => CollectionEntityKind.Movies,
            EntityType.Music => CollectionEntityKind.Music,
            EntityType.Nds => CollectionEntityKind.Nds,
            EntityType.Series => CollectionEntityKind.Series,
            EntityType.XXX => CollectionEntityKind.Xxx,
            _ => CollectionEntityKind.Unknown
        };
    }

    private async Task<MediaAsset> TryBuildPrimaryImageAsync(
        IMyCollectionsData data,
        DateTimeOffset? addedDate,
        CancellationToken cancellationToken)
    {
        byte[] payload = data.Cover;
        // With no cover bytes, nothing is cached and PrimaryImage stays null.
        if (payload == null || payload.Length == 0)
        {
            return null;
        }

        string contentType = GetContentType(payload, out string extension);
        string hash = ComputeHash(payload);
        CollectionEntityKind kind = MapEntityType(data.ObjectType);
        // The cache key, media id and blob name all derive from kind and Id; for example, Books
        // with Id "42" gives "cover:Books:42", "Books:42" and "Books/42.png" for a PNG.
        string cacheKey = GetCoverCacheKey(kind, data.Id);
        string mediaId = $"{kind}:{data.Id}";
        string blobName = $"{kind}/{data.Id}{extension}";
        // Without an added date, the asset is stamped with the current time.
        DateTimeOffset updatedAt = addedDate ?? DateTimeOffset.UtcNow;

        // The SHA-256 hex hash doubles as the ETag, and ExpiresOn is left null.
        var cacheEntry = new ImageCacheEntry
        {
            CacheKey = cacheKey,
            ContentType = contentType,
            ETag = hash,
            ExpiresOn = null,
            Length = payload.LongLength
        };

        // The stream wraps the payload read-only without copying it and is disposed once SetAsync
        // completes.
        using var stream = new MemoryStream(payload, writable: false);
        await _imageCache.SetAsync(cacheEntry, stream, cancellationToken).ConfigureAwait(false);

        // UploadPending is always true here, because at this point the cover has only been written
        // to the image cache.
        return new MediaAsset
        {
            MediaId = mediaId,
            CacheKey = cacheKey,
            BlobName = blobName,
            ContentType = contentType,
            Hash = hash,
            Length = payload.LongLength,
            UpdatedAt = updatedAt,
            UploadPending = true
        };
    }

    private static string GetContentType(
        byte[] payload,
        out string extension)
    {
        // Checks the first four bytes of the PNG file signature.
        if (payload.Length >= 4 && payload[0] == 0x89 && payload[1] == 0x50 && payload[2] == 0x4E && payload[3] == 0x47)
        {
            extension = ".png";
            return "image/png";
        }

        // Checks the JPEG start-of-image marker.
        if (payload.Length >= 3 && payload[0] == 0xFF && payload[1] == 0xD8 && payload[2] == 0xFF)
        {
            extension = ".jpg";
            return "image/jpeg";
        }

        // Any other or too-short payload is still labeled JPEG with a .jpg extension.
        extension = ".jpg";
        return "image/jpeg";
    }

    private static string ComputeHash(byte[] payload)
    {
        using var sha256 = SHA256.Create();
        byte[] hashBytes = sha256.ComputeHash(payload);
        // Yields 64 uppercase hex characters, since Convert.ToHexString emits uppercase.
        return Convert.ToHexString(hashBytes);
    }

    /// <summary>
    /// Public so callers can rebuild the key of a cover cached during mapping without mapping the
    /// item again.
    /// </summary>
    public static string GetCoverCacheKey(CollectionEntityKind kind, string sourceItemId)
    {
        return $"cover:{kind}:{sourceItemId}";
    }

    private static string NullIfWhiteSpace(string value)
    {
        // Trims non-blank values; null, empty and whitespace-only values all become null.
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();
    }
}
