using System.IO.Ports;
using Software;

namespace ITS_UPDATER.Tests;

public class Ymodem1Tests
{
    private static string MakeFile(int size)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "firmware.bin");
        var data = new byte[size];
        // Seeding with the size gives each file the same content on every run.
        new Random(size).NextBytes(data);
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public void UploadReachesAYmodemReceiver()
    {
        var file = MakeFile(5000);
        using var socat = new Socat("EXEC:rb --ymodem");
        using var sp = new SerialPort(socat.Port, 9600) { ReadTimeout = 5000 };
        sp.Open();
        var ymodem = new Ymodem1(sp);
        int progress = 0;
        string? result = null;
        ymodem.NowDownloadProgressEvent += (sender, e) => progress = (int)sender!;
        ymodem.DownloadResultEvent += (sender, e) => result = (string)sender!;

        ymodem.YmodemUploadFile(file);

        Assert.Equal("success", result);
        Assert.Equal(100, progress);
        // Waiting for rb to exit lets it finish writing the file before the contents are compared.
        Assert.True(socat.Process.WaitForExit(10000), "rb did not end");
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(socat.Dir, "firmware.bin")));
    }

    [Fact]
    public void UploadToASilentPortTimesOut()
    {
        var file = MakeFile(3000);
        using var socat = new Socat();
        // The short ReadTimeout makes the first unanswered read throw quickly; the exception is
        // expected to leave YmodemUploadFile.
        using var sp = new SerialPort(socat.Port, 9600) { ReadTimeout = 300 };
        sp.Open();
        var ymodem = new Ymodem1(sp);
        string? result = null;
        ymodem.DownloadResultEvent += (sender, e) => result = (string)sender!;

        Assert.Throws<TimeoutException>(() => ymodem.YmodemUploadFile(file));
        Assert.NotEqual("success", result);
    }

    [Theory]
    [InlineData(new byte[] { 0x43, 0x15, 0x15, 0x15, 0x15, 0x15, 0x15, 0x15, 0x15, 0x15, 0x15 }, 10)]
    [InlineData(new byte[] { 0x43, 0x15, 0x18 }, 2)]
    public void RefusedOrCancelledUploadThrows(byte[] answers, int headersSent)
    {
        var file = MakeFile(3000);
        using var socat = new Socat();
        using var device = new SerialPort(socat.Device) { ReadTimeout = 3000 };
        using var sp = new SerialPort(socat.Port, 9600) { ReadTimeout = 3000 };
        device.Open();
        sp.Open();
        // All answers are queued before the upload starts, so the sender reads them in order as
        // replies to its successive tries.
        device.Write(answers, 0, answers.Length);
        var ymodem = new Ymodem1(sp);
        string? result = null;
        ymodem.DownloadResultEvent += (sender, e) => result = (string)sender!;

        // A non-null result shows the result event fires before the exception is thrown.
        Assert.Throws<DockingUnreachableException>(() => ymodem.YmodemUploadFile(file));
        Assert.NotNull(result);
        Assert.NotEqual("success", result);
        // Every try resends the same 133-byte block 0, and nothing more.
        var received = new List<byte>();
        // Lets the last resent block arrive before the device side is drained.
        Thread.Sleep(300);
        while (device.BytesToRead > 0) received.Add((byte)device.ReadByte());
        Assert.Equal(133 * headersSent, received.Count);
        Assert.All(received.Chunk(133), block => Assert.Equal(received.Take(133), block));
    }
}
