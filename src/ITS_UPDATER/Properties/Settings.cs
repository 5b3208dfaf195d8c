using System.Configuration;

namespace ITS_UPDATER.Properties
{
    /// <summary>
    /// User settings; IsUpdating is true while an update runs.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsUpdating
        {
            get { return (bool)this[nameof(IsUpdating)]; }
            set { this[nameof(IsUpdating)] = value; }
        }
    }
}
