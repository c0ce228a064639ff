/*
 * Keeps an in-memory list of metadata tags, loaded once from the data layer and guarded by one
 * semaphore, and serves lookups, adds, links and deletes from it while writing through to the
 * database. Each public read first calls EnsureCacheLoaded, then takes CacheLock and hands out
 * clones, so callers cannot change cached entries. Add and Delete update the cache before the
 * database call. ApplyChanges replaces the whole cache at once and pushes the difference to the
 * database on a background task. A tag whose Category is "All" is visible to every entity type.
 */
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils;
using myCollections.Utils.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace myCollections.BL.Services
{
    internal class MetaDataServices
    {
        /// <summary>
        /// A count of one makes this a mutual-exclusion lock usable across await. It is not
        /// reentrant, so every method runs EnsureCacheLoaded before its own WaitAsync rather than
        /// while holding the lock.
        /// </summary>
        private static readonly SemaphoreSlim CacheLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Null means not loaded yet. Entries are always clones, never the objects callers pass in.
        /// </summary>
        private static List<MetaData> _metadataCache;

        /// <summary>
        /// Does nothing for a null or blank-named tag. The caller's object is normalized in place,
        /// so the caller can read the assigned Id afterwards, which both Link overloads rely on.
        /// </summary>
        public static async Task Add(MetaData objItem)
        {
            if (objItem == null || string.IsNullOrWhiteSpace(objItem.Name)) return;
            EnsureMetadataIdentity(objItem);
            await AddOrUpdateInCache(objItem).ConfigureAwait(false);
            await Dal.GetInstance.AddMetaData(objItem).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns distinct names of tags whose Category equals the type's name or "All", sorted.
        /// Example: cached Rock/All and Rock with the requested type's name collapse to one "Rock".
        /// </summary>
        public static async Task<IList> Get(EntityType entityType)
        {
            await EnsureCacheLoaded().ConfigureAwait(false);
            await CacheLock.WaitAsync().ConfigureAwait(false);
            try
            {
                return _metadataCache
                    .Where(item => IsVisibleForEntity(item, entityType))
                    .Select(item => item.Name)
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Distinct()
                    .OrderBy(item => item)
                    .ToList();
            }
            finally
            {
                CacheLock.Release();
            }
        }

        /// <summary>
        /// Returns a clone of the first visible tag whose name matches exactly (ordinal, not
        /// trimmed). If there is none, it builds a new MetaData from the name and entity without
        /// caching or saving it. Returns null for a blank name or a null entity.
        /// </summary>
        public static async Task<MetaData> Get(string name, IMyCollectionsData entity)
        {
            if (string.IsNullOrWhiteSpace(name) || entity == null) return null;

            await EnsureCacheLoaded().ConfigureAwait(false);
            await CacheLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var item = _metadataCache.FirstOrDefault(item => IsVisibleForEntity(item, entity.ObjectType) && string.Equals(item.Name, name, StringComparison.Ordinal));
                if (item != null) return Clone(item);
            }
            finally
            {
                CacheLock.Release();
            }

            return new MetaData(name, entity);
        }

        public static async Task<IList<MetaData>> GetAll()
        {
            await EnsureCacheLoaded().ConfigureAwait(false);
            await CacheLock.WaitAsync().ConfigureAwait(false);
            try
            {
                return _metadataCache.Select(Clone).ToList();
            }
            finally
            {
                CacheLock.Release();
            }
        }

        /// <summary>
        /// Treats target as the full desired set. Source defaults to the current cache, and
        /// blank-named targets are dropped. The differences come from List.Contains, so they depend
        /// on MetaData's own Equals: items only in source are deleted and items only in target are
        /// saved.
        /// </summary>
        public static async Task ApplyChanges(IList<MetaData> source, IList<MetaData> target)
        {
            var sourceItems = (source ?? await GetAll().ConfigureAwait(false)).Select(Clone).ToList();
            var targetItems = (target ?? new List<MetaData>()).Where(item => item != null && !string.IsNullOrWhiteSpace(item.Name)).Select(Clone).ToList();
            foreach (var item in targetItems) EnsureMetadataIdentity(item);

            var itemsToDelete = sourceItems.Where(item => !targetItems.Contains(item)).ToList();
            var itemsToSave = targetItems.Where(item => !sourceItems.Contains(item)).ToList();

            await CacheLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // The cache is swapped before any database write, so readers see the new set at
                // once.
                _metadataCache = targetItems.Select(Clone).ToList();
            }
            finally
            {
                CacheLock.Release();
            }

            // The returned task is not awaited, so ApplyChanges completes before the deletes and
            // saves run, and their failures only reach the log.
            SaveChangesInBackground(itemsToDelete, itemsToSave);
        }

        /// <summary>
        /// Trims and de-duplicates the names and resolves each through Get, so existing visible
        /// tags are reused. Afterwards entity.MetaDatas holds exactly the tags linked in this call.
        /// </summary>
        public static async Task Link(IMyCollectionsData entity, IEnumerable<string> names)
        {
            if (entity == null || names == null) return;

            var normalizedMetadatas = names.Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item.Trim()).Distinct();
            var linkedMetaDatas = new List<MetaData>();
            foreach (var metadata in normalizedMetadatas)
            {
                var metadataItem = await Get(metadata, entity).ConfigureAwait(false);
                if (metadataItem == null) continue;

                // A tag newly built by Get can lack an Id; Add assigns one so LinkMetaData gets a
                // real key.
                if (string.IsNullOrWhiteSpace(metadataItem.Id)) await Add(metadataItem).ConfigureAwait(false);
                await Dal.GetInstance.LinkMetaData(entity, metadataItem.Id).ConfigureAwait(false);
                linkedMetaDatas.Add(metadataItem);
            }

            entity.MetaDatas = linkedMetaDatas;
        }

        /// <summary>
        /// Unlike the name-based overload, this matches on exact Name and Category instead of
        /// visibility, and creates the tag when that pair is missing.
        /// </summary>
        public static async Task Link(IMyCollectionsData entity, IEnumerable<MetaData> metadatas)
        {
            if (entity == null || metadatas == null) return;

            var linkedMetaDatas = new List<MetaData>();
            var linkedKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in metadatas.Where(item => item != null && !string.IsNullOrWhiteSpace(item.Name)))
            {
                var name = item.Name.Trim();
                var category = string.IsNullOrWhiteSpace(item.Category) ? EntityType.All.ToString() : item.Category;
                // The NUL separator keeps name and category apart in the key. Example: " Rock "
                // with a null category gives "Rock" and "All", so the key is "Rock\0All". A later
                // "Rock" with a blank category yields the same key and is skipped.
                var key = name + "\0" + category;
                if (!linkedKeys.Add(key)) continue;

                var metadataItem = await GetExact(name, category).ConfigureAwait(false);
                if (metadataItem == null)
                {
                    // Add gives this object its Id before LinkMetaData reads it.
                    metadataItem = new MetaData { Name = name, Category = category };
                    await Add(metadataItem).ConfigureAwait(false);
                }

                await Dal.GetInstance.LinkMetaData(entity, metadataItem.Id).ConfigureAwait(false);
                linkedMetaDatas.Add(metadataItem);
            }

            entity.MetaDatas = linkedMetaDatas;
        }

        /// <summary>
        /// The cache entry is removed by AreSameMetadata matching, then the database row is deleted
        /// by Id.
        /// </summary>
        public static async Task Delete(MetaData item)
        {
            await RemoveFromCache(item).ConfigureAwait(false);
            await Dal.DeleteById("MetaData", "Id", item.Id).ConfigureAwait(false);
        }

        /// <summary>Forgets the tags of the collection in use; the next call reads those of the new one.</summary>
        internal static void ClearCache() => _metadataCache = null;

        private static async Task EnsureCacheLoaded()
        {
            // Unlocked fast path: once the cache is set it is nulled only when the collection
            // changes, so skipping the lock after a load only costs a second check below.
            if (_metadataCache != null) return;

            await CacheLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked again under the lock so that concurrent first callers load from the
                // database only once.
                if (_metadataCache == null)
                {
                    var items = await Dal.GetInstance.GetAllMetaDatas().ConfigureAwait(false);
                    _metadataCache = items.Select(Clone).ToList();
                }
            }
            finally
            {
                CacheLock.Release();
            }
        }

        private static async Task AddOrUpdateInCache(MetaData item)
        {
            await EnsureCacheLoaded().ConfigureAwait(false);
            await CacheLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // An entry with the same identity is replaced rather than appended, so adding an
                // existing tag again leaves one cache entry.
                var index = _metadataCache.FindIndex(cacheItem => AreSameMetadata(cacheItem, item));
                if (index >= 0) _metadataCache[index] = Clone(item);
                else _metadataCache.Add(Clone(item));
            }
            finally
            {
                CacheLock.Release();
            }
        }

        /// <summary>
        /// Unlike Get, this ignores visibility and returns null instead of a new object when no
        /// exact Name and Category pair exists.
        /// </summary>
        private static async Task<MetaData> GetExact(string name, string category)
        {
            await EnsureCacheLoaded().ConfigureAwait(false);
            await CacheLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var item = _metadataCache.FirstOrDefault(cacheItem => string.Equals(cacheItem.Name, name, StringComparison.Ordinal) && string.Equals(cacheItem.Category, category, StringComparison.Ordinal));
                return item == null ? null : Clone(item);
            }
            finally
            {
                CacheLock.Release();
            }
        }

        private static async Task RemoveFromCache(MetaData item)
        {
            if (item == null) return;

            await EnsureCacheLoaded().ConfigureAwait(false);
            await CacheLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Removes every match, not just the first.
                _metadataCache.RemoveAll(cacheItem => AreSameMetadata(cacheItem, item));
            }
            finally
            {
                CacheLock.Release();
            }
        }

        private static Task SaveChangesInBackground(IEnumerable<MetaData> itemsToDelete, IEnumerable<MetaData> itemsToSave)
        {
            // Deletes run before saves. The first exception stops the remaining writes and is
            // logged rather than rethrown.
            return Task.Run(async () =>
            {
                try
                {
                    foreach (var item in itemsToDelete)
                    {
                        await Dal.DeleteById("MetaData", "Id", item.Id).ConfigureAwait(false);
                    }

                    foreach (var item in itemsToSave)
                    {
                        await Dal.GetInstance.AddMetaData(item).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    Util.LogException(ex, string.Empty, true);
                }
            });
        }

        /// <summary>
        /// Changes the given object. Example: an empty Id, Name "  Jazz " and a null Category
        /// become a new GUID string, "Jazz" and "All". An existing Id is kept.
        /// </summary>
        private static void EnsureMetadataIdentity(MetaData item)
        {
            if (string.IsNullOrWhiteSpace(item.Id)) item.Id = Guid.NewGuid().ToString();
            item.Name = item.Name.Trim();
            if (string.IsNullOrWhiteSpace(item.Category)) item.Category = EntityType.All.ToString();
        }

        /// <summary>
        /// The Category string is compared ordinally with the enum member's name.
        /// </summary>
        private static bool IsVisibleForEntity(MetaData item, EntityType entityType)
        {
            return string.Equals(item.Category, entityType.ToString(), StringComparison.Ordinal) || string.Equals(item.Category, EntityType.All.ToString(), StringComparison.Ordinal);
        }

        private static bool AreSameMetadata(MetaData left, MetaData right)
        {
            if (left == null || right == null) return false;
            // Ids decide when both are present; otherwise Name and Category decide. Example: a
            // query with no Id and Rock/All matches a cached entry with Id "a" and Rock/All. A
            // query with Id "b" and Rock/All does not match it.
            if (!string.IsNullOrWhiteSpace(left.Id) && !string.IsNullOrWhiteSpace(right.Id)) return string.Equals(left.Id, right.Id, StringComparison.Ordinal);
            return string.Equals(left.Name, right.Name, StringComparison.Ordinal) && string.Equals(left.Category, right.Category, StringComparison.Ordinal);
        }

        /// <summary>
        /// Copies only these four fields into a fresh object, so the cache and the values it
        /// returns never share instances.
        /// </summary>
        private static MetaData Clone(MetaData item)
        {
            return new MetaData
            {
                Id = item.Id,
                ItemId = item.ItemId,
                Name = item.Name,
                Category = item.Category
            };
        }
    }
}
