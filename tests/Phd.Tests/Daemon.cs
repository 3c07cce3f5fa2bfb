using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Grpc.Net.Client;
using Phd;

// Each test starts its own daemon; one at a time keeps their timings within reach on a small machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Phd.Tests;

/// <summary>
/// The built daemon, started as its own process with a fresh PHD_HOME and driven over gRPC the way
/// agents drive it. The root settings file is written first, with the viewer port given. Like a
/// service manager, it starts the daemon as the leader of its own session, with no controlling terminal.
/// </summary>
public sealed class Daemon : IDisposable
{
    readonly Process process_;
    readonly StringBuilder output_ = new();

    public string Home { get; }
    public int ViewerPort { get; }
    public int GrpcPort { get; private set; }
    public GrpcChannel Channel { get; private set; }
    public PhdService.PhdServiceClient Client { get; private set; }

    public Daemon(string settingsJson = null, string home = null, params string[] args)
    {
        Home = home ?? Directory.CreateTempSubdirectory("phd").FullName;
        ViewerPort = FreePort();
        Directory.CreateDirectory(Path.Combine(Home, "settings"));
        string settingsFile = Path.Combine(Home, "settings", "root.settings.json");
        if (home == null)
            File.WriteAllText(settingsFile, settingsJson ?? $"{{\"protocols\":[{{\"name\":\"TCP\",\"enabled\":true,\"port\":{ViewerPort}}}]}}");

        var start = new ProcessStartInfo("setsid") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.ArgumentList.Add("dotnet");
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Phd.dll"));
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        start.Environment["PHD_HOME"] = Home;
        process_ = Process.Start(start);
        process_.OutputDataReceived += (s, e) => { lock (output_) output_.AppendLine(e.Data); };
        process_.ErrorDataReceived += (s, e) => { lock (output_) output_.AppendLine(e.Data); };
        process_.BeginOutputReadLine();
        process_.BeginErrorReadLine();
    }

    public string PortFile => Path.Combine(Home, "phd.port");
    public string LogFile => Path.Combine(Home, "logs", "hostservice.log");

    public string Output
    {
        get { lock (output_) return output_.ToString(); }
    }

    public bool HasExited => process_.HasExited;

    /// <summary>
    /// Waits for the shared port file, then connects.
    /// </summary>
    public Daemon Started()
    {
        Until(() => File.Exists(PortFile) && File.ReadAllText(PortFile).Trim() != "", 30);
        GrpcPort = int.Parse(File.ReadAllText(PortFile));
        Channel = GrpcChannel.ForAddress($"http://127.0.0.1:{GrpcPort}");
        Client = new PhdService.PhdServiceClient(Channel);
        return this;
    }

    /// <summary>
    /// True once the process has ended and all its output has been read.
    /// </summary>
    public bool WaitForExit(int seconds)
    {
        if (!process_.WaitForExit(seconds * 1000))
            return false;
        process_.WaitForExit();
        return true;
    }

    public void Signal(string signal) => Process.Start("kill", $"-{signal} {process_.Id}")!.WaitForExit();

    public static void Until(Func<bool> condition, int seconds, string what = "condition")
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"Timed out waiting for {what}");
            Thread.Sleep(100);
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        Channel?.Dispose();
        if (!process_.HasExited)
        {
            Signal("TERM");
            if (!process_.WaitForExit(15000))
                process_.Kill(true);
        }
        process_.Dispose();
    }
}
