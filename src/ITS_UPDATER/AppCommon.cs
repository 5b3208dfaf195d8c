using System.Windows;

namespace ITS_UPDATER
{
    /// <summary>
    /// Paths, popups and log helpers shared by the managers.
    /// </summary>
    internal static class AppCommon
    {
        /// <summary>
        /// Full path of the flash loader's output and of the TM550 identification, in the current
        /// folder.
        /// </summary>
        public static readonly string filePathCmdOutput = Path.Combine(Directory.GetCurrentDirectory(), "cmd_output.txt");

        /// <summary>
        /// Called from worker threads too, so the box is shown through the UI dispatcher.
        /// </summary>
        public static void PopUp(string message, string title, bool isError)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                MessageBox.Show(message, title, MessageBoxButton.OK, isError ? MessageBoxImage.Error : MessageBoxImage.Information);
            });
        }

        /// <summary>
        /// The folder that holds the program, without a trailing separator.
        /// </summary>
        public static string GetBaseFolder()
        {
            return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        }

        public static string GetCurrentTimeForLogs()
        {
            return DateTime.Now.ToString();
        }
    }
}
