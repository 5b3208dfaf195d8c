using System.IO.Ports;
using System.Text;
using ITS_UPDATER.Managers.TM550;

namespace ITS_UPDATER.Tests;

/// <summary>
/// The test plays the TM550 on the device's side of the pseudo-terminal pair.
/// </summary>
public class ProtocoleControlerTests : IDisposable
{
    private readonly Socat _socat = new Socat();
    private readonly SerialPort _device;

    public ProtocoleControlerTests()
    {
        // Clears earlier output so WaitForCmdOutput can only find a file this test produced.
        File.Delete(AppCommon.filePathCmdOutput);
        _device = new SerialPort(_socat.Device, 115200) { ReadTimeout = 3000 };
        _device.Open();
        ProtocoleControler.Instance.OpenPort(_socat.Port);
    }

    public void Dispose()
    {
        ProtocoleControler.Instance.ClosePort();
        _device.Close();
        _socat.Dispose();
    }

    private string Receive(int count)
    {
        var buffer = new byte[count];
        // Blocks until exactly count bytes arrive; the 3000 ms ReadTimeout turns a missing frame
        // into a failure instead of a hang.
        _device.BaseStream.ReadExactly(buffer);
        return Encoding.ASCII.GetString(buffer);
    }

    private static string? WaitForCmdOutput()
    {
        // Polls up to 30 × 100 ms = 3 s for the file, then waits 100 ms more so a file still being
        // written is read whole.
        for (int i = 0; i < 30 && !File.Exists(AppCommon.filePathCmdOutput); i++) Thread.Sleep(100);
        Thread.Sleep(100);
        return File.Exists(AppCommon.filePathCmdOutput) ? File.ReadAllText(AppCommon.filePathCmdOutput) : null;
    }

    [Fact]
    public void IdentificationWritesTheAnswerToCmdOutput()
    {
        ProtocoleControler.Instance.GetTM_ID_cmd();
        Assert.Equal("#SN\t00A1\r\n", Receive(10));

        // The reply is cut after an earlier frame's CR LF; shorter pauses reached the port as one piece.
        _device.Write("AK R\t0000\r\nSN 1234 X");
        Thread.Sleep(1500);
        _device.Write(" 2.5\t0000\r");

        Assert.Equal("TM550 N° 1234 V2.5", WaitForCmdOutput());
    }

    [Fact]
    public void RenumberingAsksForTheIdAgainOnceAcknowledged()
    {
        Assert.True(ProtocoleControler.Instance.SetTM_ID_cmd("42"));
        Assert.Equal("#MC 04660 42\t0236\r\n", Receive(19));

        _device.Write("AK C\t0000\r");
        Assert.Equal("#SN\t00A1\r\n", Receive(10));

        ProtocoleControler.Instance.ClosePort();
        Assert.False(ProtocoleControler.Instance.SetTM_ID_cmd("42"));
        // Gives any late write time to reach the device, so zero bytes left to read means the
        // closed port sent nothing.
        Thread.Sleep(300);
        Assert.Equal(0, _device.BytesToRead);
    }
}
