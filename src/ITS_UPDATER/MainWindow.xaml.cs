using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using ITS_UPDATER.Managers;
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
        public MainWindow()
        {
            InitializeComponent();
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
        }

        private void ComboPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SettingsManager.Instance.ComPort = comboPort.SelectedItem as DropdownData;
        }

        private void ButtonUpdate_Click(object sender, RoutedEventArgs e)
        {
            UpdateManager.Update(buttonUpdate, output);
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            TM550Manager.Instance.dispose();
        }
    }
}
