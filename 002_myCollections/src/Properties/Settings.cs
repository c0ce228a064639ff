using System.Configuration;

namespace myCollections.Properties
{
    /// <summary>Per-user program settings (the saved database list and the promotions flag), stored by the configuration system.</summary>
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
    }
}
