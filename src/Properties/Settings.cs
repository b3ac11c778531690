/*
 * Exposes the service's application-scoped settings through ApplicationSettingsBase. Each property
 * reads its value from the base indexer by its own name, so renaming a property also renames the
 * setting it reads from App.config. Values are read-only here, and the DefaultSettingValue
 * attributes supply the defaults.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace VirtFsService.Properties
{
    /// <summary>
    /// Application settings; the defaults below are also written in App.config, where a deployment
    /// changes them.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// One shared instance; Synchronized wraps it so threads can read settings concurrently.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting]
        [DefaultSettingValue("http://127.0.0.1:8732/")]
        public string SiteUrl => (string)this[nameof(SiteUrl)];

        /// <summary>
        /// Read once when NinjectLoader builds the kernel, to seed the shared ConfigModel.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool AppstreamMode => (bool)this[nameof(AppstreamMode)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("200")]
        public int AppstreamWaitIntervalBaseMs => (int)this[nameof(AppstreamWaitIntervalBaseMs)];

        /// <summary>
        /// 1048576 is 1 MiB (2^20 bytes); the sentinel helper returns this number as text for its
        /// "blocksize" request.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("1048576")]
        public int DiskShadowBlockSizeBytes => (int)this[nameof(DiskShadowBlockSizeBytes)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("7")]
        public int DiskShadowCacheExpirationDays => (int)this[nameof(DiskShadowCacheExpirationDays)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("DiskShadowCache")]
        public string DiskShadowCachePath => (string)this[nameof(DiskShadowCachePath)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("4")]
        public int DisksPerSentinel => (int)this[nameof(DisksPerSentinel)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("True")]
        public bool HandleBrowserData => (bool)this[nameof(HandleBrowserData)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool PersistUserSettings => (bool)this[nameof(PersistUserSettings)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("500")]
        public int RefreshWaitIntervalMs => (int)this[nameof(RefreshWaitIntervalMs)];

        /// <summary>
        /// Has no DefaultSettingValue, so its value comes only from App.config.
        /// </summary>
        [ApplicationScopedSetting]
        public StringCollection SecuredRegKeys => (StringCollection)this[nameof(SecuredRegKeys)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("UserData")]
        public string UserDataDirectory => (string)this[nameof(UserDataDirectory)];
    }
}
