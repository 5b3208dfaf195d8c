using ITS_UPDATER.Models;

namespace ITS_UPDATER.Managers
{
    /// <summary>
    /// What the user chose in the main window; UpdateManager reads it.
    /// </summary>
    internal class SettingsManager
    {
        public string? Path { get; set; }
        public DropdownData? Device { get; set; }
        public DropdownData? ComPort { get; set; }

        // Singleton
        public static readonly SettingsManager Instance = new SettingsManager();
    }
}
