/*
 * Holds application-scoped settings, read through one synchronized shared instance. Each default
 * string parses as a TimeSpan: one minute for remote server requests and thirty seconds for
 * preview tile downloads.
 */
using System;
using System.Configuration;

namespace GeodeWPF.Properties
{
    /// <summary>
    /// The program's settings, with their defaults; App.config may override them.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting]
        [DefaultSettingValue("00:01:00")]
        public TimeSpan RemoteServerTimeout => (TimeSpan)this["RemoteServerTimeout"];

        [ApplicationScopedSetting]
        [DefaultSettingValue("00:00:30")]
        public TimeSpan PreviewTileDownloadTimeout => (TimeSpan)this["PreviewTileDownloadTimeout"];
    }
}
