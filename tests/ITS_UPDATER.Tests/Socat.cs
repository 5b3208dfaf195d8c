using System.Diagnostics;

namespace ITS_UPDATER.Tests;

/// <summary>
/// A pseudo-terminal linked at Port, joined by socat to the device's side: by default a second
/// pseudo-terminal linked at Device, else the socat address given, run in Dir.
/// </summary>
internal sealed class Socat : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory().FullName;
    public readonly Process Process;

    public string Port => Path.Combine(Dir, "port");
    public string Device => Path.Combine(Dir, "device");

    public Socat(string? device = null)
    {
        // socat opens its first address first; a given device starts once Port is opened.
        var args = device == null
            ? new[] { $"PTY,link={Device},raw,echo=0", $"PTY,link={Port},raw,echo=0" }
            : new[] { $"PTY,link={Port},raw,echo=0,wait-slave", device };
        Process = Process.Start(new ProcessStartInfo("socat", args) { WorkingDirectory = Dir })!;
        for (int i = 0; i < 50 && !File.Exists(Port); i++) Thread.Sleep(100);
    }

    public void Dispose()
    {
        if (!Process.HasExited) Process.Kill();
        Process.WaitForExit();
        Directory.Delete(Dir, true);
    }
}
