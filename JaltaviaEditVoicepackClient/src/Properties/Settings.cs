using System.Configuration;

namespace Jaltavia.EditVoicepack.Client.Properties
{
    /// <summary>
    /// The user settings, kept per user and program version by ApplicationSettingsBase.
    /// Synchronized, so reads, writes and Save may come from any thread.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// True until the settings of the previous version have been copied (Upgrade).
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool MigrateSettingsFromOlderVersion
        {
            get => (bool)this[nameof(this.MigrateSettingsFromOlderVersion)];
            set => this[nameof(this.MigrateSettingsFromOlderVersion)] = value;
        }

        /// <summary>
        /// A TelemetryLevel; 0 (Unknown) until the user has chosen.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int TelemetryLevel
        {
            get => (int)this[nameof(this.TelemetryLevel)];
            set => this[nameof(this.TelemetryLevel)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string TelemetryEvalUserId
        {
            get => (string)this[nameof(this.TelemetryEvalUserId)];
            set => this[nameof(this.TelemetryEvalUserId)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastReportMissingIdentifiersToken
        {
            get => (string)this[nameof(this.LastReportMissingIdentifiersToken)];
            set => this[nameof(this.LastReportMissingIdentifiersToken)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string UploadModificationEmail
        {
            get => (string)this[nameof(this.UploadModificationEmail)];
            set => this[nameof(this.UploadModificationEmail)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastUsedModAuther
        {
            get => (string)this[nameof(this.LastUsedModAuther)];
            set => this[nameof(this.LastUsedModAuther)] = value;
        }

        /// <summary>
        /// The last valid licence key entered; EditVoicepackLicense checks it again at start.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LicenseKey
        {
            get => (string)this[nameof(this.LicenseKey)];
            set => this[nameof(this.LicenseKey)] = value;
        }
    }
}
