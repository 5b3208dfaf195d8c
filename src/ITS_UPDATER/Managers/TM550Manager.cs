/*
 * Runs a firmware update for a TM550 by launching the STM flash loader as a hidden child process
 * and showing its progress in a WPF text box. init must run first: it stores the text box and
 * button and watches the current directory for text-file changes. UpdateProcess starts the loader,
 * and ProcessOutput appends each stdout line to the command-output file. Each change to that file
 * makes ReadOutputCmd reread it, kill the loader on "[KO]", and redraw the text with a percentage.
 * When the loader exits, ProcessEnd reports success or failure and re-enables the button.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Controls.Primitives;
using System.Globalization;
using ITS_UPDATER.Managers.TM550;
using System.Windows.Controls;

namespace ITS_UPDATER.Managers
{
    class TM550Manager
    {
        /// <summary>
        /// Shared single instance; UpdateProcess writes the file size and name through Instance,
        /// ProcessPercent reads the size from it, and ProcessEnd reads the success flag from it.
        /// </summary>
        public static readonly TM550Manager Instance = new TM550Manager();
        private FileSystemWatcher? _watcher = null;
        /// <summary>
        /// Set by ReadOutputCmd on each read of the output file; ProcessEnd shows success only if
        /// this is true and the exit code is 0.
        /// </summary>
        private bool _showSuccess = false; 
        private string updateFileName = "";
        /// <summary>
        /// Divisor of the progress percentage in ProcessPercent; init resets it to 0 and
        /// UpdateProcess sets it from the update file.
        /// </summary>
        private long updateFileSizeinBytes = 0;
        private Process? _process;
        private TextBox? _output;
        private Button? _button;

        /// <summary>
        /// Can be called again for a new session: the earlier watcher is disposed, and the file
        /// name, size and success flag are cleared.
        /// </summary>
        public void init(TextBox output, Button buttonUpdate)
        {
            _button = buttonUpdate;
            _output = output;
            _output.Text = "";
            _watcher?.Dispose();
            // Only the current directory is watched, not its subfolders, so the command-output
            // file is only seen if it lies there.
            _watcher = new FileSystemWatcher(Directory.GetCurrentDirectory());
            _watcher.Changed += ReadOutputCmd;
            _watcher.Filter = "*.txt";
            _watcher.EnableRaisingEvents = true;
            updateFileName = "";
            updateFileSizeinBytes = 0;
            _showSuccess = false;
        }

        public void dispose()
        {
         
          if (_watcher != null)
          {
                _watcher.Dispose();
                _watcher = null;
            }
            // Also disposes the shared ProtocoleControler instance along with the watcher.
            ProtocoleControler.Instance.Dispose();
        }

        public void UpdateProcess(string path, string comPort)
        {
            try
            {
                // Deleting the previous output file makes later reads show only this run's lines.
                if (File.Exists(AppCommon.filePathCmdOutput))
                    File.Delete(AppCommon.filePathCmdOutput);
                Trace.WriteLine($"start update process");                                   
                // FileInfo.Length throws if the file is missing, which lands in the catch below
                // like a failed launch.
                FileInfo fi = new FileInfo(path);
                Instance.updateFileSizeinBytes = fi.Length;
                Instance.updateFileName = fi.Name;                
                _process?.Dispose();
                _process = new Process();
                _process.StartInfo.UseShellExecute = false;
                _process.StartInfo.RedirectStandardOutput = true;
                _process.StartInfo.RedirectStandardError = true;
                _process.StartInfo.RedirectStandardInput = true;
                _process.StartInfo.CreateNoWindow = true;
                _process.EnableRaisingEvents = true;
                _process.Exited += ProcessEnd;
                _process.ErrorDataReceived += ProcessError;
                _process.OutputDataReceived += ProcessOutput;
                var processName = "./FlashLoader/STM/STMFlashLoader.exe";
                // Passes the COM port and the quoted update file path, with a fixed baud rate of
                // 115200.
                var processArgs = $"-c --pn {comPort} --br 115200 -i STM32F767_2048K -e --sec 7 0 1 2 3 4 5 6 -d --fn \"{path}\" --a 8000000 --o";
                _process.StartInfo.Arguments = processArgs;
                _process.StartInfo.FileName = processName;
                _process.Start();
                // Each line on standard error raises a popup in ProcessError; each line on standard
                // output is appended to the output file by ProcessOutput.
                _process.BeginErrorReadLine();
                _process.BeginOutputReadLine();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ERROR in UpdateProcess" + ex);
                AppCommon.PopUp("Fail to launch update process.", "Error", true);
                // No loader runs, so ProcessEnd will not give the button back.
                if (_button != null) _button.IsEnabled = true;
                // Clears the saved updating flag here because ProcessEnd will not run.
                Properties.Settings.Default.IsUpdating = false;
                Properties.Settings.Default.Save();
                try
                {
                    var folder = AppCommon.GetBaseFolder();
                    var logFilePath = folder + "\\logs.txt";
                    var time = AppCommon.GetCurrentTimeForLogs();
                    // A failed log write is only traced, so the popup above is still the user's
                    // only notice.
                    File.AppendAllText(logFilePath, $"{time} - ERROR launching update process :\n {ex}");
                }
                catch (Exception ex2)
                {
                    Trace.WriteLine("ERROR in write log" + ex2);
                }
            }
        }

        private void ReadOutputCmd(object sender, FileSystemEventArgs e)
        {
            Console.WriteLine(e.FullPath);
            // The watcher reports every *.txt in the directory; only Changed events on the exact
            // command-output path go on.
            if (e.ChangeType != WatcherChangeTypes.Changed || e.FullPath != AppCommon.filePathCmdOutput)
                return;
            try
            {
                // Events before the first UpdateProcess have no loader to act on.
                if (_process == null)
                    return;
                if (!File.Exists(AppCommon.filePathCmdOutput))
                {
                    Trace.WriteLine("file cmd_output not found");
                    return;
                }
                var fileTxt = File.ReadAllText(AppCommon.filePathCmdOutput);

                if (fileTxt.Contains("[KO]"))
                {
                    _showSuccess = false;
                    Trace.WriteLine("process try to end process");
                    // On "[KO]", two lines go to the loader's standard input, then the process is
                    // killed; its exit then reaches ProcessEnd with the success flag already
                    // false.
                    _process.StandardInput.WriteLine("^c");
                    _process.StandardInput.WriteLine("o");
                    _process?.Kill();
                }
                else
                {
                    // Any read without "[KO]" sets success, so the result reported at exit comes
                    // from the last read of the output file, and from the loader's exit code.
                    _showSuccess = true;
                }
                // The text is shown even after a kill, so the user sees the lines that held
                // "[KO]".
                ProcessMsg(fileTxt);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"ERROR in ReadOutputCmd" + ex.ToString());
            }
        }      

        private void ProcessEnd(object? sender, EventArgs e)
        {
            // 111 is only the fallback for when no process object is held.
            var exitCode = _process?.ExitCode ?? 111;
            if (Instance._showSuccess && exitCode == 0)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {                    
                    if (_output != null)
                    {
                        var txt = _output.Text;
                        var regex = @"\d+%";
                        // Every "N%" in the shown text becomes "100%", so a last progress reading
                        // such as "Downloading 97%" ends at 100% on success.
                        _output.Text = Regex.Replace(txt, regex, "100%");
                        _output.Text += "Update successful, please restart your TM550 to apply the update.";
                    }
                }));
                AppCommon.PopUp($"Update successful, please restart the TM550 to apply the update.", "Success", false);
            }
            else
            {
                // A kill after "[KO]", a nonzero exit code or a read that never happened all lead
                // here.
                AppCommon.PopUp($"An error has occurred, please check the TM550 update menu and accept for turn on the update mode.\nIf the error still occurs reboot the TM550 and repeat the update process.\n\tError code : {exitCode}", "Error", true);
                try
                {
                    var folder = AppCommon.GetBaseFolder();
                    var logFilePath = folder + "\\logs.txt";
                    var time = AppCommon.GetCurrentTimeForLogs();
                    File.AppendAllText(logFilePath, $"{time} - Exit with update failed - exit code : {exitCode}\n");
                    
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("ERROR in write log" + ex);
                }
            }
            // Exited is raised off the UI thread, so the button and settings are changed through
            // the dispatcher; they stay unchanged if init never gave a button.
            System.Windows.Application.Current?.Dispatcher.Invoke(new Action(() =>
            {
                if (_button != null)
                {                    
                    _button.IsEnabled = true;
                    Properties.Settings.Default.IsUpdating = false;
                    Properties.Settings.Default.Save();
                }
            }));
        }

        private void ProcessError(object sender, DataReceivedEventArgs e)
        {
            // Null data marks the end of the stream, not an error line.
            if (e.Data == null) return;
            var errorMessage = e.Data;
            // Each stderr line opens its own popup, so several error lines give several popups.
            AppCommon.PopUp($"Error during update process. Please retry." +
                    $"\n error : {errorMessage}", "Error", true);
        }

        private void ProcessOutput(object sender, DataReceivedEventArgs e)
        {
            // ReadOutputCmd rereads the whole file on every change.
            if (e.Data == null) return;
            try
            {
                // Each append changes the file and wakes ReadOutputCmd through the watcher; a
                // failed append is only traced, and that line never reaches the display.
                File.AppendAllText(AppCommon.filePathCmdOutput, e.Data + "\n");
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ERROR in ProcessOutput" + ex);
            }
        }

        /// <summary>
        /// Replaces the whole display each time with a header, the full output file and a progress
        /// line, so earlier text is never kept apart from the file.
        /// </summary>
        private void ProcessMsg(String fileTxt)
        {
            var msg = "";
            msg +=  "Update with TM550 protocol.\n";
            msg += fileTxt;
            msg += ProcessPercent(fileTxt);

            if (_output != null)
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Trace.WriteLine($"change displayed text from TM550; msg = {msg} ");
                    _output.Text = msg;
                }));
        }

        private string ProcessPercent(String fileTxt)
        {
            try
            {
                // Every decimal number in the whole output, not just the latest, is added into the
                // total.
                var regex = @"\d+\.\d+";
                Regex rg = new Regex(regex, RegexOptions.IgnoreCase);
                MatchCollection matches = rg.Matches(fileTxt);
                if (matches.Count == 0)
                {
                    return "";
                }
                double totalBytesSent = 0;
                foreach (Match match in matches)
                {
                    var matchValue = match.Value;
                    var matchValueDouble = double.Parse(matchValue, CultureInfo.InvariantCulture);
                    Trace.WriteLine($"match value : {matchValue} = {matchValueDouble}");
                    totalBytesSent += matchValueDouble;
                }
                // For example, the numbers 12.5 and 12.5 sum to 25, which times 1000 gives 25000;
                // divided by a 100000-byte file this is 0.25, and times 100 it is 25, giving
                // "Downloading 25%..".
                var percentCalcul = (totalBytesSent * 1000) / Instance.updateFileSizeinBytes * 100;
                Trace.WriteLine($"calcul : {totalBytesSent * 1000} / {Instance.updateFileSizeinBytes} = {percentCalcul}");
                var msg = $"Downloading {Math.Round(percentCalcul)}%.. \n";
                return msg;
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"Error: {ex}");
                // A parse failure drops the progress line instead of stopping the display update.
                return "";
            }
        }
    }
}
