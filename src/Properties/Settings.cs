/*
 * Exposes four read-only application-scoped addresses through one synchronized shared instance.
 * Each property reads its value by name from the settings store, which falls back to the
 * DefaultSettingValue when the config file gives none. The assembly attribute lets
 * OneDriveView.Tests use this assembly's internal members.
 */
using System.Configuration;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("OneDriveView.Tests")]

namespace OneDrive.Properties
{
    /// <summary>
    /// The addresses the program calls, from the applicationSettings of OneDriveView.exe.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that access from several threads is locked.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default { get { return defaultInstance; } }

        [ApplicationScopedSetting]
        [DefaultSettingValue("https://api.onedrive.com/v1.0")]
        public string APIbase { get { return (string)this["APIbase"]; } }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string uploadurl { get { return (string)this["uploadurl"]; } }

        [ApplicationScopedSetting]
        [DefaultSettingValue("http://receiver.example/schedule?")]
        public string scheduleurl { get { return (string)this["scheduleurl"]; } }

        [ApplicationScopedSetting]
        [DefaultSettingValue("https://login.live.com/oauth20_token.srf")]
        public string tokenurl { get { return (string)this["tokenurl"]; } }
    }
}
