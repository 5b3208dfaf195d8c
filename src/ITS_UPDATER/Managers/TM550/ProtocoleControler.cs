/*
 * Talks to a device over a 115200-baud serial link using ASCII text frames: each command is
 * followed by a tab, a four-character hex checksum and CR LF. Replies arrive through the port's
 * DataReceived event. They are split on CR, with any unfinished tail kept for the next read, and
 * dispatched by frame id to the AK and SN handlers. SetTM_ID_cmd and OnAKReceved work as a pair
 * through reNumbering: a confirmed renumbering is followed by a serial number query, and its
 * answer is written to the shared command output file.
 */
using System;
using System.IO.Ports;
using System.Text;
using static System.BitConverter;
using static System.Array;
using static System.Diagnostics.Trace;
using static System.Text.Encoding;

namespace ITS_UPDATER.Managers.TM550;

internal class ProtocoleControler: IDisposable
{
    private const byte CR = 0X0D;
    private const byte LF = 0X0A;
    private const byte TAB = 0X09;
    private const byte SEP = 0X04;

    #region vars

    private SerialPort? serialPort;

    /// <summary>
    /// Holds text received after the last CR until the next read. It starts null, which string
    /// concatenation treats as empty.
    /// </summary>
    private string? memString;

    private readonly byte[] endOfLine = new byte[] { CR, LF };
    public string PortName = "";

    string _filePathCmdOutput = AppCommon.filePathCmdOutput;

    #endregion vars

    #region init
    /// <summary>
    /// Private, so the static Instance is the only object.
    /// </summary>
    private ProtocoleControler()
    {
    }
    #endregion init

    #region METHODS
    public void OpenPort(string? portName)
    {
        if (portName == null) return;
        try
        {
            // Any current port is closed and disposed first, so opening replaces it.
            ClosePort();

            if (serialPort != null) return;

            serialPort = new SerialPort
            {
                PortName = portName,
                BaudRate = 115200,
                Parity = Parity.None,
                DataBits = 8,
                StopBits = StopBits.One,
                Handshake = Handshake.None,
                RtsEnable = false,
                WriteTimeout = 1000
            };

            serialPort.DataReceived += OnDataReceived;

            serialPort.Open();

            // PortName changes only after Open succeeds. A failure is only logged, and isOpen then
            // reports false.
            PortName = portName;
        }
        catch(Exception e)
        {
            WriteLine("ERROR in OpenPort" + e);
        }
    }
    public void ClosePort()
    {
        if (serialPort == null)return;
 
        serialPort.Close();
        serialPort.Dispose();
        serialPort = null;
    }

    public bool isOpen =>( serialPort != null && serialPort.IsOpen);

    #endregion METHODS

    private bool reNumbering = false;

    public void GetTM_ID_cmd()
    {
        Send("#SN");
    }

    public bool SetTM_ID_cmd(string ID)
    {
        if (!isOpen) return false;

        // The flag is raised before sending, so the "C" acknowledgment handled in OnAKReceved
        // triggers a serial number query.
        reNumbering = true;
        Send("#MC 04660 "+ID);
        return true;
    }

    private byte[] ComputeChecksum(byte[] msg)
    {

        // The first byte, which is '#' in both commands sent here, is left out of the sum.
        byte[] data = new byte[msg.Length-1];
        Copy(msg,1, data, 0, data.Length);

        Write("msg to compute msg : ");
        foreach (byte b in data)
        {
            Write(BitConverter.ToString(new byte[] { b }) + ", ");
        }
        Write("\n");

        int sum = 0;

        byte[] check = new byte[4];
        foreach (byte b in data)
        {
            sum += b;
        }
        // The low 16 bits of the sum become four nibbles, most significant first, and each is
        // turned into one uppercase hex character. For "#SN", 'S' (0x53) plus 'N' (0x4E) is 0xA1,
        // giving "00A1"; bits above 16 are dropped.
        check[0] = (byte)((sum >> 12) & 0x0f);
        check[1] = (byte)((sum >> 8) & 0x0f);
        check[2] = (byte)((sum >> 4) & 0x0f);
        check[3] = (byte)((sum) & 0x0f);

        Write("checksum computed : ");
        byte[] ccheck = ConvertToDigit(check);

        foreach (byte ch in ccheck)
        {
            byte[] chr = { ch };
            WriteLine(BitConverter.ToString(chr) + " , " + Encoding.UTF8.GetString(chr, 0, 1));
        }
        return ccheck;
    }
    public byte[] ConvertToDigit(byte[] dataToConvertInDigit)
    {
        ASCIIEncoding enc = new ();
        StringBuilder sb = new(dataToConvertInDigit.Length);
        foreach (byte b in dataToConvertInDigit)
            sb.AppendFormat("{0:X}", b);

        return enc.GetBytes(sb.ToString());
    }

    private byte[] ConstructDataFrame(string msg)
    {
        // An empty command yields an empty frame, which Send treats as nothing to send.
        if (msg == string.Empty) return new byte[0];

        byte[] data = ASCII.GetBytes(msg);
        // Seven bytes on top of the text: one tab, four checksum characters, CR and LF. For
        // example, "#SN" gives the 10-byte frame "#SN", tab, "00A1", CR, LF.
        byte[] dataframe = new byte[data.Length +7];

        byte[] dataCheck = ComputeChecksum(data);

        int i = 0;
        foreach (byte b in data)
        {
            dataframe[i++] = b;
        }
        dataframe[i++] = TAB;

        foreach (byte check in dataCheck)
        {
            dataframe[i++] = check;
        }
        dataframe[i++] = CR;
        dataframe[i++] = LF;
        return dataframe;
    }

    private void Send(string msg)
    {
        try
        {
            // The frame is built before the open check, so a command sent to a closed port is
            // dropped without notice.
            byte[] dataframe = ConstructDataFrame(msg);

            if (dataframe.Length == 0) return;
            if (!isOpen)return;

            WriteLine("send msg : "+msg+" = ");

            foreach (byte b in dataframe)
            {
                Write(BitConverter.ToString(new byte[] { b }) + ", ");
            }
            WriteLine("\n");

            serialPort!.Write(dataframe, 0, dataframe.Length);
        }
        catch(Exception e)
        {
            WriteLine("ERROR in Send : "+e);
        }
    }

    /// <summary>
    /// Splits incoming text on CR. Text after the last CR is kept in memString and prefixed to the
    /// next read.
    /// </summary>
    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            SerialPort data = (SerialPort)sender;
            // The separator is CR alone. The LF after each CR lands at the start of the next
            // piece, where Trim in OnReceivedDataTreatment removes it, or it is skipped below when
            // it stands alone.
            string stringSeparator = Encoding.UTF8.GetString(endOfLine,0,1);

            string indata = data.ReadExisting();

            if (memString != string.Empty)
            {
                indata = memString+indata;

            }

            string[] Messages = indata.Split(new string[] { stringSeparator }, StringSplitOptions.RemoveEmptyEntries);
        
            Console.WriteLine("Data Received:" + indata + ":: "+ Messages.Length);

            memString = "";
            foreach (string msg in Messages)
            {
                if (msg.Length == 0 || msg == "\n")
                {
                    continue;
                }
                
                Console.WriteLine("Data parsed :" + msg);
                // The last piece of a buffer that does not end with CR is an unfinished frame.
                if (ReferenceEquals(msg, Messages[^1]) && !indata.EndsWith(stringSeparator))
                {
                    memString = msg;
                    Console.WriteLine("Data memString :" + memString);
                    continue;
                }

                OnReceivedDataTreatment(msg);
            }
        }
        catch (Exception ex)
        {
            WriteLine("ERROR in OnDataReceived : " + ex);
        }

    }

    private void OnReceivedDataTreatment(string indata)
    {
        if (indata.Length == 0) return;
        // Only the text before the first tab is used, and its first space-separated token picks
        // the handler.
        string[] frameWithoutChk = indata.Split('\t');

        WriteLine("data without checksum : " + frameWithoutChk[0]);

     string[] frameWithoutEOL = frameWithoutChk[0].Replace(Encoding.UTF8.GetString(endOfLine,0,1),"").Trim().Split(' ');

        WriteLine("data splitted : " + frameWithoutEOL.Length);

        foreach (String s in frameWithoutEOL)
        {
            WriteLine("data splitted item : " + s);
        }

        string? id = GetIdFrame(frameWithoutEOL[0]).Trim();
        // Tokens shorter than two characters give an empty id, and the frame is dropped here.
        if (id == null || id == string.Empty) return;
        
        switch (id)
        {
            case "AK":
                {
                    OnAKReceved(frameWithoutEOL);
                    break;
                }
            case "SN":
                {
                    OnSerialNumber(frameWithoutEOL);
                    break;
                }
            default:
                {

                    WriteLine("Frame " + id + " not implemented : " + indata);
                    break;
                }
        }

    }

    private void OnAKReceved(string[] frame)
    {

        // frame[1] holds the acknowledgment code. Only "C" acts, and only while a renumbering is
        // pending; it ends the renumbering by asking for the serial number.
        if (frame.Length < 2) return;

        string errorVal = frame[1];

        switch (errorVal)
        {
            case "C":
                {
                    if (reNumbering)
                    {
                        reNumbering = false;
                        GetTM_ID_cmd();
                    }

                    break;
                }
            case "F":
                {
                    
                    break;
                }
            case "R":
                {

                    break;
                }

        }

    }

    /// str[1] = serial number/id
    /// str[3] = version
    private void OnSerialNumber(string[] frame)
    {

        // Needs at least four tokens, with token 1 as the id and token 3 as the version: "SN 1234
        // x 2.1" writes "TM550 N° 1234 V2.1".
        if (frame.Length < 4) return;


        string version = frame[3];
        string id = frame[1];
        string msg = "TM550 N° "+id+" V"+version;
        WriteLine(msg);

        // The file is replaced on each reply, so it holds only the latest answer.
        if (File.Exists(_filePathCmdOutput)) File.Delete(_filePathCmdOutput);
        File.WriteAllText(_filePathCmdOutput,msg);
    }

    private string GetIdFrame(string frame)
    {
        // "#SN" gives "SN" (everything after '#'), "AK" gives "AK", and "SNxyz" gives its first
        // two characters, "SN".
        if (frame.Length < 2)
        {
            return string.Empty;
        }
        else if (frame.StartsWith("#"))
        {
            return frame.Substring(1);
        }
        return frame.Substring(0,2);
    }

    public void Dispose()
    {
        // Does the same as ClosePort.
        if (serialPort == null) return;

        serialPort.Close();
        serialPort.Dispose();
        serialPort = null;
    }
    // Singleton
    public static readonly ProtocoleControler Instance = new ProtocoleControler();
}
