using System.Configuration;

namespace Jalmebex.Properties
{
    /// <summary>
    /// User settings, kept in the userSettings section "Jalmebex.Properties.jalmeBexLink" of
    /// jalmeBex EXPORT.exe.config (the installer sets LocalMode there).
    /// </summary>
    public sealed class jalmeBexLink : ApplicationSettingsBase
    {
        private static readonly jalmeBexLink defaultInstance = (jalmeBexLink)Synchronized(new jalmeBexLink());

        public static jalmeBexLink Default => defaultInstance;

        /// <summary>
        /// Name of the application, also the event log source.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("jalmeBex EXPORT")]
        public string Application { get => (string)this["Application"]; set => this["Application"] = value; }

        /// <summary>
        /// Interface culture; empty means the system's.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Culture { get => (string)this["Culture"]; set => this["Culture"] = value; }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool RunAtStartup { get => (bool)this["RunAtStartup"]; set => this["RunAtStartup"] = value; }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool StartMinimized { get => (bool)this["StartMinimized"]; set => this["StartMinimized"] = value; }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool MinimizeToTray { get => (bool)this["MinimizeToTray"]; set => this["MinimizeToTray"] = value; }

        /// <summary>
        /// Measurements are kept and saved locally instead of being posted to the cloud.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool LocalMode { get => (bool)this["LocalMode"]; set => this["LocalMode"] = value; }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LocalBackEndToken { get => (string)this["LocalBackEndToken"]; set => this["LocalBackEndToken"] = value; }

        /// <summary>
        /// An absolute URL here makes the service use this backend instead of the device registry.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LocalBackEndApiUrl { get => (string)this["LocalBackEndApiUrl"]; set => this["LocalBackEndApiUrl"] = value; }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LocalBackEndLoginUrl { get => (string)this["LocalBackEndLoginUrl"]; set => this["LocalBackEndLoginUrl"] = value; }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LocalBackEndName { get => (string)this["LocalBackEndName"]; set => this["LocalBackEndName"] = value; }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LocalBackEndClinicName { get => (string)this["LocalBackEndClinicName"]; set => this["LocalBackEndClinicName"] = value; }

        /// <summary>
        /// Address of the device registry that names each registered serial's cloud backend.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("https://deviceregistry.example/rest/")]
        public string DeviceRegistryUrl { get => (string)this["DeviceRegistryUrl"]; set => this["DeviceRegistryUrl"] = value; }
    }
}
