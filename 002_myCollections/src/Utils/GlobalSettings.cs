using System.Collections.Generic;

namespace myCollections.Utils
{
    /// <summary>Settings the screens share while the program runs.</summary>
    public static class GlobalSettings
    {
        public static bool FastSearch { get; set; }
        public static double FontSize { get; set; } = 12;
        /// <summary>The grid's column display indexes, one entry per column.</summary>
        public static List<string> AllColumnOrders { get; set; }
    }
}
