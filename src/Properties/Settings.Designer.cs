namespace SetupTool.Properties
{
    /// <summary>
    /// The application's settings (see Settings.settings); user-scoped values are saved per user.
    /// </summary>
    internal sealed partial class Settings : System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("True")]
        public bool UpgradeRequired
        {
            get { return (bool)this["UpgradeRequired"]; }
            set { this["UpgradeRequired"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("en-US")]
        public string ApplicationLanguage
        {
            get { return (string)this["ApplicationLanguage"]; }
            set { this["ApplicationLanguage"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("Hour_24")]
        public string UpdatesCheckInterval
        {
            get { return (string)this["UpdatesCheckInterval"]; }
            set { this["UpdatesCheckInterval"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("http://127.0.0.1:8765/")]
        public string UpdateServerUrl
        {
            get { return (string)this["UpdateServerUrl"]; }
            set { this["UpdateServerUrl"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string SelectedDeviceSerialKey
        {
            get { return (string)this["SelectedDeviceSerialKey"]; }
            set { this["SelectedDeviceSerialKey"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string UpdateServerConfigsByID
        {
            get { return (string)this["UpdateServerConfigsByID"]; }
            set { this["UpdateServerConfigsByID"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        public System.Collections.Specialized.StringCollection DisabledSoftphones
        {
            get { return (System.Collections.Specialized.StringCollection)this["DisabledSoftphones"]; }
            set { this["DisabledSoftphones"] = value; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("logfile,callControlFile")]
        public string AllowArchiveOnStartupNLogFileTargets
        {
            get { return (string)this["AllowArchiveOnStartupNLogFileTargets"]; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("callControlFile")]
        public string ExcludedNLogTargets
        {
            get { return (string)this["ExcludedNLogTargets"]; }
        }
    }
}
