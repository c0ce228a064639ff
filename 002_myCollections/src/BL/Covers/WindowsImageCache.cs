using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using myCollections.Core.Caching;
using myCollections.Data.SqlLite;

namespace myCollections.BL.Covers;

/// <summary>
/// The program's image cache: one file for the bytes and one for the entry's metadata per key, in
/// the "Covers" folder of the cache path set in the preferences (the local application data folder
/// when none is set). Every instance reads the same folder, so the covers one writes another reads.
/// </summary>
public sealed class WindowsImageCache : IImageCache
{
    public async Task<ImageCacheResult?> TryGetAsync(string cacheKey, CancellationToken cancellationToken)
    {
        var path = GetPath(cacheKey);
        if (!File.Exists(path + ".json") || !File.Exists(path))
            return null;

        var entry = JsonSerializer.Deserialize<ImageCacheEntry>(
            await File.ReadAllTextAsync(path + ".json", cancellationToken).ConfigureAwait(false));
        // An expired entry counts as missing.
        if (entry is null || entry.ExpiresOn <= DateTimeOffset.UtcNow)
            return null;

        var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        return new ImageCacheResult
        {
            Content = new MemoryStream(bytes, writable: false),
            ETag = entry.ETag,
            ContentType = entry.ContentType,
            Length = bytes.LongLength
        };
    }

    public async Task SetAsync(ImageCacheEntry entry, Stream content, CancellationToken cancellationToken)
    {
        var path = GetPath(entry.CacheKey);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written to temp files and moved, so a reader never sees half a file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await using (var file = File.Create(temp))
            await content.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
        await File.WriteAllTextAsync(temp + ".json", JsonSerializer.Serialize(entry), cancellationToken).ConfigureAwait(false);
        File.Move(temp, path, true);
        File.Move(temp + ".json", path + ".json", true);
    }

    public Task InvalidateAsync(string cacheKey, CancellationToken cancellationToken)
    {
        var path = GetPath(cacheKey);
        File.Delete(path + ".json");
        File.Delete(path);
        return Task.CompletedTask;
    }

    /// <summary>Keys such as "cover:Books:42" hold characters a file name can't, so the file is named after the key's hash.</summary>
    private static string GetPath(string cacheKey)
    {
        var root = MySettings.CachePath;
        if (string.IsNullOrWhiteSpace(root))
            root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "myCollections", "Cache");
        return Path.Combine(root, "Covers", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cacheKey))));
    }
}
