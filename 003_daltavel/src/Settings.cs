/*
 * Stores per-user string settings through ApplicationSettingsBase, each defaulting to empty.
 */
namespace daltavel {
    /// <summary>
    /// User-scoped settings: the internet and VPN profile used last.
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        /// <summary>
        /// The one shared instance is wrapped by Synchronized, so access from several threads is
        /// serialized.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The indexer key must match the property name. Changed values are written only when Save
        /// is called.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string lastInternetRef {
            get { return ((string)(this["lastInternetRef"])); }
            set { this["lastInternetRef"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string lastVpnRef {
            get { return ((string)(this["lastVpnRef"])); }
            set { this["lastVpnRef"] = value; }
        }
    }
}
