/*
 * Decides whether the user holds a paid licence and whether collection features should be locked.
 * IsProVersion reads the stored email, key and IP, reuses a fresh cached paid result for the same
 * credentials, or else asks AzurDal and writes a paid result's credentials back to MySettings. The
 * lock checks combine that status with an entity type's item count, and DoILock first offers the
 * unlock dialog. Lock and cancel events go to AzurDal in background tasks that are never awaited.
 */
using myCollections.Data.Azur;
using myCollections.Data.SqlLite;
using myCollections.Pages;
using myCollections.Utils.Enums;
using System;
using System.Threading.Tasks;

namespace myCollections.BL.Services;

public static class ProVersionServices
{
    /// <summary>
    /// Upper bound on how long a paid result is reused; CacheProVersion shortens it to the licence
    /// expiry when that comes sooner.
    /// </summary>
    private static readonly TimeSpan ProVersionCacheDuration = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Guards _cachedProVersion and _cacheExpiresUtc together so a reader never sees one updated
    /// without the other.
    /// </summary>
    private static readonly object CacheLock = new();
    private static ProVersion _cachedProVersion;
    private static DateTime _cacheExpiresUtc;

    /// <summary>
    /// Without both a non-blank email and key, the call never reaches the cache or AzurDal and
    /// returns Free.
    /// </summary>
    public static async Task<ProVersion> IsProVersion()
    {
        var proVersion = new ProVersion();
        proVersion.Email = MySettings.Email;
        proVersion.Key = MySettings.RegKey;
        proVersion.Ip = MySettings.Ip;
        proVersion.Status = ProVersionStatus.Free;
        if (!string.IsNullOrWhiteSpace(proVersion.Email) && !string.IsNullOrWhiteSpace(proVersion.Key))
            return await IsProVersion(proVersion).ConfigureAwait(false);
        return proVersion;
    }

    public static async Task<ProVersion> IsProVersion(ProVersion proVersion)
    {
        if (proVersion == null) return null;
        // Status is reset to Free first, so a blank email or key yields Free whatever status the
        // caller passed in.
        proVersion.Status = ProVersionStatus.Free;
        if (!string.IsNullOrWhiteSpace(proVersion.Email) && !string.IsNullOrWhiteSpace(proVersion.Key))
        {
            var cachedProVersion = GetCachedProVersion(proVersion);
            if (cachedProVersion != null)
                return cachedProVersion;

            var azurDal = new AzurDal();
            // The returned object replaces the request; its status decides whether settings are
            // updated and whether it is cached.
            proVersion = await azurDal.IsProVersion(proVersion).ConfigureAwait(false);
            switch (proVersion.Status)
            {
                case ProVersionStatus.Pro:
                case ProVersionStatus.SoonExpired:
                    // Only a paid status overwrites stored credentials, so a free result leaves
                    // MySettings unchanged.
                    if (string.IsNullOrWhiteSpace(MySettings.Email) || MySettings.Email != proVersion.Email)
                        MySettings.Email = proVersion.Email;
                    if (MySettings.RegKey != proVersion.Key)
                        MySettings.RegKey = proVersion.Key;
                    break;
                case ProVersionStatus.Free:
                    break;
                default:
                    break;
            }

            CacheProVersion(proVersion);
        }

        return proVersion;
    }

    private static ProVersion GetCachedProVersion(ProVersion proVersion)
    {
        lock (CacheLock)
        {
            if (_cachedProVersion == null || DateTime.UtcNow >= _cacheExpiresUtc)
                return null;
            // Email matches ignoring case while the key must match exactly; a hit returns the
            // shared cached instance itself.
            if (string.Equals(_cachedProVersion.Email, proVersion.Email, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(_cachedProVersion.Key, proVersion.Key, StringComparison.Ordinal))
                return _cachedProVersion;
            return null;
        }
    }

    private static void CacheProVersion(ProVersion proVersion)
    {
        if (proVersion.Status != ProVersionStatus.Pro &&
            proVersion.Status != ProVersionStatus.SoonExpired)
            return;

        lock (CacheLock)
        {
            _cachedProVersion = proVersion;
            _cacheExpiresUtc = DateTime.UtcNow.Add(ProVersionCacheDuration);
            // Example: if the expiration date is ten minutes away when caching, the entry lives
            // ten minutes instead of thirty.
            var proExpiresUtc = proVersion.ExpirationDate.ToUniversalTime();
            if (proExpiresUtc < _cacheExpiresUtc)
                _cacheExpiresUtc = proExpiresUtc;
        }
    }

    public static async Task<bool> IsProVersionBool()
    {
        var proVersion = await IsProVersion().ConfigureAwait(false);
        return proVersion.Status == ProVersionStatus.Pro ||
               proVersion.Status == ProVersionStatus.SoonExpired;
    }

    /// <summary>
    /// Returns true only when status is Free or Expired, the entity type holds 100 or more items
    /// and the unlock dialog is declined; any other status never locks.
    /// </summary>
    public static async Task<bool> DoILock(EntityType entityType)
    {
        if (MySettings.IsProVersion)
            return false;

        var prV = await IsProVersion();
        if (prV.Status == ProVersionStatus.Free || prV.Status == ProVersionStatus.Expired)
        {
            var itemsNumber = await CommonServices.GetItemsNumber(entityType).ConfigureAwait(false);
            if (itemsNumber > 99)
            {
                if (await TryUnlockProVersion(entityType).ConfigureAwait(false))
                    return false;

                // Not awaited, so the lock result returns at once while the event is sent on its
                // own.
                _ = Task.Run(async () =>
                {
                    var azurDal = new AzurDal();
                    await azurDal.NotifyEvent($"GetLocked : {entityType} : {itemsNumber}");
                });
                return true;
            }

            return false;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Same checks as DoILock, but locks at once without offering the unlock dialog.
    /// </summary>
    public static async Task<bool> DoILockWithoutPoupUp(EntityType entityType)
    {
        if (MySettings.IsProVersion)
            return false;

        var prV = await IsProVersion();
        if (prV.Status == ProVersionStatus.Free || prV.Status == ProVersionStatus.Expired)
        {
            var itemsNumber = await CommonServices.GetItemsNumber(entityType);
            if (itemsNumber > 99)
            {
                _ = Task.Run(async () =>
                {
                    var azurDal = new AzurDal();
                    await azurDal.NotifyEvent($"GetLocked : {entityType} : {itemsNumber}");
                });
                return true;
            }

            return false;
        }
        else
        {
            return false;
        }
    }

    public static async Task<bool> TryUnlockProVersion(EntityType entityType)
    {
        if (MySettings.IsProVersion)
            return true;

        bool isUnlocked;
        var app = System.Windows.Application.Current;
        // The WPF dialog must run on the dispatcher thread, so calls from other threads are
        // marshalled; with no application, or already on that thread, it is shown directly.
        if (app?.Dispatcher != null && !app.Dispatcher.CheckAccess())
        {
            isUnlocked = await app.Dispatcher.InvokeAsync(ShowUnlockProVersionDialog);
        }
        else
        {
            isUnlocked = ShowUnlockProVersionDialog();
        }

        if (!isUnlocked)
            _ = Task.Run(async () =>
            {
                var azurDal = new AzurDal();
                await azurDal.NotifyEvent($"UnlockCancelled : {entityType}");
            });

        return isUnlocked;
    }

    private static bool ShowUnlockProVersionDialog()
    {
        var dialog = new UnlockProVersion();
        // A null dialog result counts as false, yet the call still succeeds if the stored setting
        // now reports pro.
        return dialog.ShowDialog().GetValueOrDefault() || MySettings.IsProVersion;
    }
}
