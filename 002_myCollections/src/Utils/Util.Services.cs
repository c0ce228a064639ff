using myCollections.BL.Services;
using myCollections.Utils.Enums;
using System;
using System.Diagnostics;

namespace myCollections.Utils
{
    public static partial class Util
    {
        /// <summary>The service of an item type; null for the types that are not items (artists, loans).</summary>
        public static IServices GetService(EntityType entityType)
        {
            switch (entityType)
            {
                case EntityType.Apps: return new AppServices();
                case EntityType.Books: return new BookServices();
                case EntityType.Games: return new GameServices();
                case EntityType.Movie: return new MovieServices();
                case EntityType.Music: return new MusicServices();
                case EntityType.Nds: return new NdsServices();
                case EntityType.Series: return new SerieServices();
                case EntityType.XXX: return new XxxServices();
                default: return null;
            }
        }

        /// <summary>Opens an address in the default browser; false (logged when logError) when it cannot.</summary>
        public static bool TryOpenUrl(string url, bool logError)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                if (logError)
                    LogException(ex, url, false);
                return false;
            }
        }
    }
}
