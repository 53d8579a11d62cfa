using System.Configuration;

namespace VD.Core
{
    /// <summary>
    /// Application-scoped settings of the download engine; the defaults apply unless the
    /// program's .config file overrides them.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Attempts before a download or a segment gives up; 0 lets segments retry without end.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("5")]
        public int MaxRetries
        {
            get { return (int)this["MaxRetries"]; }
        }

        /// <summary>
        /// Seconds to wait before a retry.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("5")]
        public int RetryDelay
        {
            get { return (int)this["RetryDelay"]; }
        }

        /// <summary>
        /// Seconds a segment must still need before it is split to start a new one.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("30")]
        public int MinSegmentLeftToStartNewSegment
        {
            get { return (int)this["MinSegmentLeftToStartNewSegment"]; }
        }

        /// <summary>
        /// Bytes below which a range is not split into segments.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("204800")]
        public long MinSegmentSize
        {
            get { return (long)this["MinSegmentSize"]; }
        }
    }
}
