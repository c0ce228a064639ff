using System.Configuration;

namespace myCollections.Properties
{
    /// <summary>Per-user program settings (the saved database list, the promotions flag, FastSearch, the font size and the grid's column order), stored by the configuration system.</summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>The database paths offered by the preferences, joined with ';'.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SavedConnections
        {
            get => (string)this[nameof(SavedConnections)];
            set => this[nameof(SavedConnections)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ShowPromotions
        {
            get => (bool)this[nameof(ShowPromotions)];
            set => this[nameof(ShowPromotions)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool FastSearch
        {
            get => (bool)this[nameof(FastSearch)];
            set => this[nameof(FastSearch)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("12")]
        public double FontSize
        {
            get => (double)this[nameof(FontSize)];
            set => this[nameof(FontSize)] = value;
        }

        /// <summary>GlobalSettings.AllColumnOrders joined with ';'.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ColumnOrders
        {
            get => (string)this[nameof(ColumnOrders)];
            set => this[nameof(ColumnOrders)] = value;
        }
    }
}
