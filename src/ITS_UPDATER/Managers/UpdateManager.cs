/*
 * Checks the saved update settings, marks an update as running and starts the manager that matches
 * the device id.
 */
using ITS_UPDATER.Managers.Docking;
using ITS_UPDATER.Managers.TM550;
using ITS_UPDATER.Models;
using System.IO.Ports;

using System.Windows;
using System.Windows.Controls;

using static ITS_UPDATER.AppCommon;
namespace ITS_UPDATER.Managers
{
    internal static class UpdateManager
    {
        public static void Update(Button buttonUpdate, TextBox output)
        {
            //first clean device port
            TM550.ProtocoleControler.Instance.ClosePort();

            string? pathToProg = SettingsManager.Instance.Path;
            DropdownData? device = SettingsManager.Instance.Device;
            DropdownData? comPort = SettingsManager.Instance.ComPort;

            // If the path, device or port is missing, this returns with nothing changed and no
            // message.
            if (pathToProg != null && device != null && comPort != null)
            {
                // A missing file shows an error before the button or IsUpdating is touched.
                if (!File.Exists(pathToProg))
                {
                    PopUp("Update file not found !", "Error", true);
                    return;
                }

                //clean temporary file
                if (File.Exists(filePathCmdOutput)) File.Delete(filePathCmdOutput);

                // The button and IsUpdating are reset by the manager that runs the update, or below
                // when no manager runs.
                buttonUpdate.IsEnabled = false;
                // Saved at once, so the flag is in the stored settings while the update runs.
                Settings.Default.IsUpdating = true;
                Settings.Default.Save();
                //launch task
                switch (device.Id)
                {
                    case "TM550":
                        {
                            output.Text += "Update with TM550 protocol.\n";
                            TM550Manager.Instance.init(output, buttonUpdate);
                            TM550Manager.Instance.UpdateProcess(pathToProg, comPort.Id);
                            break;
                        }
                    case "Docking":
                        {
                            output.Text += "Update with Docking protocol.\n";
                            DockingManager.Instance.Init(output, buttonUpdate);
                            // The Docking manager gets the port's Name, while the TM550 manager
                            // gets its Id.
                            DockingManager.Instance.Update(pathToProg, comPort.Name);
                            break;
                        }
                    default:
                        {
                            buttonUpdate.IsEnabled = true;
                            Settings.Default.IsUpdating = false;
                            Settings.Default.Save();
                            break;
                        }
                }
            }
        }
    }
}
