/*
 * Uploads a file to a docking device over a serial port and shows progress in a WPF text box.
 * Update starts a background task that calls openPort. openPort runs a scripted text exchange,
 * then hands the port to a Ymodem1 upload. That upload's progress and result events come back
 * through handlers that rewrite a progress line and, on success, call endStep, which reads the
 * device's closing lines and sends a start command. All calls go through the single Instance,
 * which holds the output box and button from Init, the file path from Update and the port in _sp.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using Software;

using System.IO.Ports;

using System.Runtime;

namespace ITS_UPDATER.Managers.Docking;

internal class DockingManager
{
    #region vars

    /// <summary>
    /// Set by Init; while it is null, every display method returns at once, but the serial work
    /// still runs.
    /// </summary>
    private TextBox? _output;
    private Button? _buttonUpdate;
    /// <summary>
    /// Set by Update before openPort runs, and read by sendFileToDocking.
    /// </summary>
    private string? updateFilePath;

    /// <summary>
    /// The port opened by openPort, kept here so endStep, reached from the result event, can go on
    /// using it.
    /// </summary>
    private SerialPort? _sp = null;
    #endregion vars

    /// <summary>
    /// Clears the box before storing the button; call this before Update so the progress text has
    /// somewhere to go.
    /// </summary>
    public void Init(TextBox output, Button button)
    {
        Instance._output = output;
        Instance.resetDipslayedText("");
        Instance._buttonUpdate= button;
    }

    private string getDisplayedText()
    {
        if (Instance._output == null) return "";
        return Instance._output.Text;
    }

    private void addDisplayedText(string msg)
    {
        System.Diagnostics.Trace.WriteLine("try change displayed text from docking is null "+(_output==null)+"; msg = "+msg+" ");
        if (Instance._output == null) return;
        // The text change is marshalled to the UI thread, because this is called from the
        // background task started by Update.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            try
            {
                Instance._output.Text += msg + "\n";
                System.Diagnostics.Trace.WriteLine("change displayed text from docking; msg = " + msg + " ");
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("exception in addDisplayedText during try to display = " + msg + " :: " + e);
            }
        });
    }


    private void resetDipslayedText(string resetMsg)
    {
        if (Instance._output == null) return;
        System.Windows.Application.Current.Dispatcher.Invoke(() => { Instance._output.Text = resetMsg; });
    }

    private void sendFileToDocking(SerialPort sp)
    {
        // With no port or no path set, this returns without uploading, and openPort still reports
        // success.
        if (Instance._sp == null || Instance.updateFilePath == null) return;

        Ymodem1 download = new Ymodem1(sp);
        
        // Handlers are attached before the upload call so that events raised during it reach the
        // display.
        download.NowDownloadProgressEvent += DownloadProgresshandler;
        download.DownloadResultEvent += DownloadResultHandler;
        download.YmodemUploadFile(Instance.updateFilePath);
        
    }

    private void DownloadResultHandler(object sender, EventArgs e)
    {
        if (sender == null) return;

        // The event carries its payload in sender, a result string here and a percentage for
        // progress, so a null sender is dropped.
        Instance.resultEventHandler(sender, e);
    }

    private void DownloadProgresshandler(object sender, EventArgs e)
    {
        if (sender == null) return;

        Instance.dowloadStatusEventHandler(sender, e);
    }

    /// <summary>
    /// Runs the whole docking session on a 9600 baud port. Returns false on a read timeout or a port
    /// that fails, so the caller reports failure.
    /// </summary>
    private bool openPort(string port)
    {
        SerialPort sp = new SerialPort(port);
        Instance._sp = sp;
        if (sp.IsOpen)
        {
            sp.Close();
        }
        
        sp.Parity = Parity.None;
        
        // Each ReadLine below waits at most 5000 ms, and a silent device raises TimeoutException.
        sp.ReadTimeout = 5000;
        sp.BaudRate = 9600;
        try
        {
            sp.Open();

            addDisplayedText("initialising ...");


            // Sends "a", then reads and logs exactly eight reply lines; if the device sends fewer,
            // the last read times out and the update fails.
            sp.WriteLine("a");
            System.Diagnostics.Trace.WriteLine("send  a ");
            
            System.Diagnostics.Trace.WriteLine("readed data : " + sp.ReadLine());
            System.Diagnostics.Trace.WriteLine("readed data : " + sp.ReadLine());
            System.Diagnostics.Trace.WriteLine("readed data : " + sp.ReadLine());
            System.Diagnostics.Trace.WriteLine("readed data : " + sp.ReadLine());
            System.Diagnostics.Trace.WriteLine("readed data : " + sp.ReadLine());
            System.Diagnostics.Trace.WriteLine("readed data : " + sp.ReadLine());
            System.Diagnostics.Trace.WriteLine("readed data : " + sp.ReadLine());
            System.Diagnostics.Trace.WriteLine("readed data : " + sp.ReadLine());

            Task.Delay(500).Wait();

            // Second step: sends "1" and consumes two reply lines, with pauses of 500 ms before it
            // and 100 ms after it.
            sp.WriteLine("1");
            System.Diagnostics.Trace.WriteLine("send  1 ");
            
            System.Diagnostics.Trace.WriteLine("readed data : " + sp.ReadLine());
            System.Diagnostics.Trace.WriteLine("readed data : " + sp.ReadLine());

            Task.Delay(100).Wait();

            addDisplayedText("Upload starting..");
            sendFileToDocking(sp);

        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            // Only these three exception types and DockingUnreachableException become false; any
            // other exception leaves openPort after finally has closed the port.
            addDisplayedText("Error : Docking unreachable.");
            System.Diagnostics.Trace.WriteLine(ex.ToString());
            AppCommon.PopUp("Docking unreachable.", "Update Error", true);
            return false;
        }
        catch (DockingUnreachableException ex)
        {
            System.Diagnostics.Trace.WriteLine(ex.ToString());
            AppCommon.PopUp("Docking unreachable.", "Update Error", true);
            return false;
        }
        finally
        {
            // Closes the port on every path, including after a successful upload.
            sp.Close();
        }
        return true;
    }

    public void Update(string pathNewProg, string port)
    {
        // Runs on a thread-pool task so the blocking serial reads do not freeze the UI; Update
        // itself returns at once.
        Task.Run(() =>
        {

            System.Diagnostics.Trace.WriteLine("test DlNewProg");
            Instance.updateFilePath = pathNewProg;

            System.Diagnostics.Trace.WriteLine("test DlNewProg - file exist - port : " + port + " // number :" + port);
            bool success = openPort(port);

            if (success)
            {
                System.Diagnostics.Trace.WriteLine("Update ended");
                addDisplayedText("Update successful !");
                AppCommon.PopUp("Update successful", "Success", false);
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("Update error");
                addDisplayedText("Update failed !");
                AppCommon.PopUp("Update failed", "Error", false);
            }
            // The button and the IsUpdating flag are restored on the UI thread whether the update
            // succeeded or failed.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                if (Instance._buttonUpdate != null) Instance._buttonUpdate.IsEnabled = true;
                Settings.Default.IsUpdating = false;
                Settings.Default.Save();
            });
        });
    }

    //update number of dowload  (sender)
    private void dowloadStatusEventHandler(object sender, EventArgs dlEvent)
    {

        System.Windows.Application.Current.Dispatcher.Invoke(() => {
            // The percentage arrives as the event's sender, boxed as an int.
            int percentage = (int)sender;
            string msg = "Uploading.. " + percentage + "%";
            System.Diagnostics.Trace.WriteLine(msg);

            string textDisplayed = getDisplayedText();
            string[] textSplited = textDisplayed.Split('\n');
            System.Diagnostics.Trace.WriteLine("number of line : "+textSplited.Length);


            // Only the first line containing "Uploading" is rewritten, so repeated events update
            // one line in place. For example, "Upload starting..\nUploading.. 10%\n" with 20
            // becomes "Upload starting..\nUploading.. 20%\n". The empty last piece from the split
            // restores the trailing newline after the join.
            int indexLine = Array.FindIndex(textSplited, e => e.Contains("Uploading"));

            //line not found
            if (indexLine == -1)
            {
                addDisplayedText(msg);
                return;
            }

            textSplited[indexLine] = msg;

            string textWithoutLastLine = String.Join("\n", textSplited);

            resetDipslayedText(textWithoutLastLine);
        
        });
    }

    private void resultEventHandler(object sender, EventArgs dlEvent)
    {
        // Only the exact string "success" goes on to the install step; any other result string is
        // shown as it is.
        string result = (string)sender;

        if (result == "success")
        {
            //end progress display
            result = "Upload is succesful !";
            System.Diagnostics.Trace.WriteLine(result);
            addDisplayedText(result);
            if (Instance._sp != null)
            {

                addDisplayedText("Installing..");
                endStep();
            }
        }
        else
            addDisplayedText(result);
    }

    private void endStep()
    {
        System.Diagnostics.Trace.WriteLine("End step start.");
        if (Instance._sp == null)return;

        SerialPort sp = Instance._sp;

        // Waits one second, then reads five lines. The fifth and the third are shown, in that
        // order, and the rest are discarded.
        Thread.Sleep(1000);
        sp.ReadLine();
        sp.ReadLine();
        string msg1 = sp.ReadLine();
        System.Diagnostics.Trace.WriteLine("msg1 : \n" + msg1);
        sp.ReadLine();
        string msg2 = sp.ReadLine();
        System.Diagnostics.Trace.WriteLine("msg2 : \n" + msg2);

        addDisplayedText(msg2);
        addDisplayedText(msg1);
        System.Diagnostics.Trace.WriteLine("last data : \n" + sp.ReadExisting());

        // Sends "2" only after the remaining input has been drained and logged, then closes the
        // port.
        sp.WriteLine("2");
        addDisplayedText("Starting..");
        System.Diagnostics.Trace.WriteLine("close serialPort");
        sp.Close();
    }

    // Singleton
    public static readonly DockingManager Instance = new DockingManager();

}
