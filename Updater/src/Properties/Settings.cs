using System.Configuration;

namespace Updater.Properties
{
    /// <summary>
    /// User settings, kept in user.config under Updater.Properties.Settings, where
    /// LauncherUserConfigRepair reads them.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// A Languages value; English by default.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public int Lang
        {
            get { return (int)this["Lang"]; }
            set { this["Lang"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SavePath
        {
            get { return (string)this["SavePath"]; }
            set { this["SavePath"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("4")]
        public int DownloadThreadCount
        {
            get { return (int)this["DownloadThreadCount"]; }
            set { this["DownloadThreadCount"] = value; }
        }
    }
}
