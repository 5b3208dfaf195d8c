using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using ITS_UPDATER.Managers;
using ITS_UPDATER.Managers.TM550;
using ITS_UPDATER.Models;
using Microsoft.Win32;

namespace ITS_UPDATER
{
    /// <summary>
    /// Firmware file, device and port choices go into SettingsManager; Update hands over to
    /// UpdateManager.
    /// </summary>
    public partial class MainWindow : Window
    {
        // ProtocoleControler writes the TM550's identification to this file.
        private readonly FileSystemWatcher _watcher = new FileSystemWatcher(Directory.GetCurrentDirectory(), Path.GetFileName(AppCommon.filePathCmdOutput));

        public MainWindow()
        {
            InitializeComponent();
            _watcher.Changed += ShowTM550Id;
            _watcher.EnableRaisingEvents = true;
            comboDevice.ItemsSource = new[]
            {
                new DropdownData { Id = "TM550", Name = "TM550" },
                new DropdownData { Id = "Docking", Name = "Docking" },
            };
            // The flash loader's --pn takes the port number, the docking station the port name.
            comboPort.ItemsSource = SerialPort.GetPortNames()
                .Select(name => new DropdownData { Id = name.Replace("COM", ""), Name = name })
                .ToArray();
        }

        private void ButtonBrowse_Click(object sender, RoutedEventArgs e)
        {
            // The flash loader and cmd_output.txt are found from the current folder, so the dialog
            // must not change it.
            var dialog = new OpenFileDialog { RestoreDirectory = true };
            if (dialog.ShowDialog(this) != true) return;
            textPath.Text = dialog.FileName;
            SettingsManager.Instance.Path = dialog.FileName;
        }

        private void ComboDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SettingsManager.Instance.Device = comboDevice.SelectedItem as DropdownData;
            IdentifyTM550();
        }

        private void ComboPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SettingsManager.Instance.ComPort = comboPort.SelectedItem as DropdownData;
            IdentifyTM550();
        }

        /// <summary>
        /// Once a TM550 and its port are chosen, asks for its ID; UpdateManager closes the port
        /// before an update.
        /// </summary>
        private void IdentifyTM550()
        {
            if (SettingsManager.Instance.Device?.Id != "TM550" || SettingsManager.Instance.ComPort == null) return;
            ProtocoleControler.Instance.OpenPort(SettingsManager.Instance.ComPort.Name);
            ProtocoleControler.Instance.GetTM_ID_cmd();
        }

        /// <summary>
        /// While an update runs (the button is disabled) the managers own the output box.
        /// </summary>
        private void ShowTM550Id(object sender, FileSystemEventArgs e)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    if (buttonUpdate.IsEnabled) output.Text = File.ReadAllText(AppCommon.filePathCmdOutput);
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("ERROR in ShowTM550Id" + ex);
            }
        }

        private void ButtonSetId_Click(object sender, RoutedEventArgs e)
        {
            if (!ProtocoleControler.Instance.SetTM_ID_cmd(textNewId.Text))
                AppCommon.PopUp("The TM550 port is not open.", "Error", true);
        }

        private void ButtonUpdate_Click(object sender, RoutedEventArgs e)
        {
            UpdateManager.Update(buttonUpdate, output);
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            _watcher.Dispose();
            TM550Manager.Instance.dispose();
        }
    }
}
