using System.Collections.Generic;
using System.Linq;

namespace myCollections.Utils
{
    /// <summary>Settings the screens share; kept in the user's settings.</summary>
    public static class GlobalSettings
    {
        public static bool FastSearch { get => Properties.Settings.Default.FastSearch; set => Properties.Settings.Default.FastSearch = value; }
        public static double FontSize { get => Properties.Settings.Default.FontSize; set => Properties.Settings.Default.FontSize = value; }
        /// <summary>The grid's column display indexes, one entry per column, kept for the next start.</summary>
        public static List<string> AllColumnOrders
        {
            get => string.IsNullOrEmpty(Properties.Settings.Default.ColumnOrders) ? null : Properties.Settings.Default.ColumnOrders.Split(';').ToList();
            set
            {
                Properties.Settings.Default.ColumnOrders = string.Join(";", value);
                Properties.Settings.Default.Save();
            }
        }
    }
}
