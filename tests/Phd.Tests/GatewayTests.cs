using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Google.Protobuf.WellKnownTypes;

namespace Phd.Tests;

public class GatewayTests
{
    /// <summary>
    /// HResults as the daemon reports them.
    /// </summary>
    const int AgentNoLongerRegistered = unchecked((int)0x8A0F020A);
    const int ConnectionRefused = unchecked((int)0x8007274D);
    /// <summary>
    /// Event codes of StatusReportingMessage.
    /// </summary>
    const int Reporting = 1, Reported = 2, ReportFailed = 3, Suspended = 4, Resumed = 5;

    [Fact]
    public async Task GatewayTestReportsToTheAgentOrInOneShot()
    {
        var gateway = new TcpListener(IPAddress.Loopback, 0);
        gateway.Start();
        // The listener accepts connections, so a test against it succeeds; nothing listens on the
        // closed port, so that test is refused.
        int open = ((IPEndPoint)gateway.LocalEndpoint).Port;
        int closed = Daemon.FreePort();
        using var daemon = new Daemon().Started();
        await using var agent = await TestAgent.Start(daemon);

        // The result goes to the agent named by Socket, not back to this call.
        await daemon.Client.TestGatewayAsync(new TestGatewayMessage { Protocol = $"TCP:{open}", Gateway = "127.0.0.1", Socket = agent.Socket });
        var result = agent.Pha.WaitFor<TestGatewayMessage>("TestGatewayResult");
        Assert.Equal((0, $"TCP:{open}", "127.0.0.1", agent.Socket), (result.HResult, result.Protocol, result.Gateway, result.Socket));

        await daemon.Client.TestGatewayAsync(new TestGatewayMessage { Protocol = $"TCP:{closed}", Gateway = "127.0.0.1", Socket = agent.Socket });
        // Matched on the protocol, since the first result would match as well.
        result = agent.Pha.WaitFor<TestGatewayMessage>("TestGatewayResult", m => m.Protocol == $"TCP:{closed}");
        Assert.Equal(ConnectionRefused, result.HResult);
        Assert.NotEqual("", result.Message);

        var oneShot = await daemon.Client.TestGatewayInOneShotAsync(new TestGatewayMessage { Protocol = $"TCP:{open}", Gateway = "127.0.0.1" });
        Assert.Equal((0, $"TCP:{open}"), (oneShot.HResult, oneShot.Protocol));
        oneShot = await daemon.Client.TestGatewayInOneShotAsync(new TestGatewayMessage { Protocol = $"TCP:{closed}", Gateway = "127.0.0.1" });
        Assert.Equal(ConnectionRefused, oneShot.HResult);

        // A protocol without a readable port fails the test instead of leaving it running.
        oneShot = await daemon.Client.TestGatewayInOneShotAsync(new TestGatewayMessage { Protocol = "TCP:x", Gateway = "127.0.0.1" });
        Assert.NotEqual(0, oneShot.HResult);
        // One-shot results go only to their caller: the agent still has just its two results.
        Assert.Equal(2, agent.Pha.Received<TestGatewayMessage>("TestGatewayResult").Count());
        gateway.Stop();
    }

    [Fact]
    public async Task OneTestRunsAtATimeAndCancelEndsItWithoutAReport()
    {
        // A connection to the silent gateway never completes, so a test against it keeps running
        // until cancelled.
        using var silent = new SilentGateway();
        var gateway = new TcpListener(IPAddress.Loopback, 0);
        gateway.Start();
        int open = ((IPEndPoint)gateway.LocalEndpoint).Port;
        using var daemon = new Daemon().Started();
        await using var agent = await TestAgent.Start(daemon);

        // While a test runs, a one-shot is refused and another test is ignored; cancel ends it.
        await daemon.Client.TestGatewayAsync(new TestGatewayMessage { Protocol = $"TCP:{silent.Port}", Gateway = "127.0.0.1", Socket = agent.Socket });
        // A one-shot is refused while a test runs.
        var refused = await daemon.Client.TestGatewayInOneShotAsync(new TestGatewayMessage { Protocol = $"TCP:{open}", Gateway = "127.0.0.1" });
        Assert.Equal("Already in a gateway test", refused.Message);
        // This second test is ignored; had it run, its result would make the count at the end two.
        await daemon.Client.TestGatewayAsync(new TestGatewayMessage { Protocol = $"TCP:{open}", Gateway = "127.0.0.1", Socket = agent.Socket });
        await daemon.Client.CancelTestGatewayAsync(new Empty());

        // The one-shot that is cancelled answers "Test cancelled" at once.
        var pending = daemon.Client.TestGatewayInOneShotAsync(new TestGatewayMessage { Protocol = $"TCP:{silent.Port}", Gateway = "127.0.0.1" });
        // The one-shot to the silent gateway is still pending after 300 ms.
        await Task.Delay(300);
        Assert.False(pending.ResponseAsync.IsCompleted);
        await daemon.Client.CancelTestGatewayAsync(new Empty());
        var cancelled = await pending.ResponseAsync.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((unchecked((int)0x80004005), "Test cancelled"), (cancelled.HResult, cancelled.Message));

        // After cancel a new test runs, and only its result reaches the agent.
        await daemon.Client.TestGatewayAsync(new TestGatewayMessage { Protocol = $"TCP:{open}", Gateway = "127.0.0.1", Socket = agent.Socket });
        agent.Pha.WaitFor<TestGatewayMessage>("TestGatewayResult", m => m.HResult == 0);
        // Half a second for any late result of the cancelled tests to show up.
        await Task.Delay(500);
        Assert.Single(agent.Pha.Received<TestGatewayMessage>("TestGatewayResult"));
        gateway.Stop();
    }

    [Fact]
    public async Task StatusIsReportedToEnabledGatewaysUntilSuspended()
    {
        using var gw1 = new RecordingGateway();
        using var disabled = new RecordingGateway();
        int closed = Daemon.FreePort();
        int viewerPort = Daemon.FreePort();
        // gw1 records its lines, gw2 is disabled, and gw3 points at a closed port and fails.
        string settings = $"{{\"protocols\":[{{\"name\":\"TCP\",\"enabled\":true,\"port\":{viewerPort}}}],\"gatewayConfigs\":[" +
            $"{{\"key\":\"gw1\",\"stationSpecifier\":\"127.0.0.1\",\"protocol\":\"TCP:{gw1.Port}\",\"enabled\":true}}," +
            $"{{\"key\":\"gw2\",\"stationSpecifier\":\"127.0.0.1\",\"protocol\":\"TCP:{disabled.Port}\",\"enabled\":false}}," +
            $"{{\"key\":\"gw3\",\"stationSpecifier\":\"127.0.0.1\",\"protocol\":\"TCP:{closed}\",\"enabled\":true}}]}}";
        using var daemon = new Daemon(settings).Started();

        // Before any agent, the station name's macros are already filled.
        await daemon.Client.ResendHostStatusToGatewaysAsync(new Empty());
        Daemon.Until(() => gw1.Lines.Count > 0, 10, "a status line with no agent");
        // Not-Logged-In fills both the station name and the status while no agent is active.
        Assert.Equal($"STATUS Not-Logged-In@{Environment.MachineName} Idle Not-Logged-In", gw1.Lines.Single());

        await using var agent = await TestAgent.Start(daemon);
        var query = new SettingsContextClientMessage { Context = "", Socket = agent.Socket };

        // The new active agent already caused one report; wait for it before asking for another.
        Daemon.Until(() => daemon.Client.LastStatusReportingProgress(query).EventCode == ReportFailed, 10, "the first report");
        int before = gw1.Lines.Count;
        await daemon.Client.ResendHostStatusToGatewaysAsync(new Empty());
        Daemon.Until(() => gw1.Lines.Count > before, 10, "a status line at the gateway");
        // Skip(1) leaves out the line sent before the agent came.
        Assert.All(gw1.Lines.Skip(1), line => Assert.StartsWith($"STATUS alice@{Environment.MachineName} ", line));
        Assert.Empty(disabled.Lines);
        var last = daemon.Client.LastStatusReportingProgress(query);
        // The last event names the gateway and the HResult as eight hex digits.
        Assert.Equal((ReportFailed, $"127.0.0.1 0x{ConnectionRefused:X8}"), (last.EventCode, last.Info));
        // gw1's success reaches the agent as Reported with HResult 0.
        agent.Pha.WaitFor<StatusReportingMessage>("StatusReportingProgress", m => m.EventCode == Reported && m.Info == "127.0.0.1 0x00000000");
        // A socket that no agent holds answers with AgentNoLongerRegistered as the event code.
        Assert.Equal(AgentNoLongerRegistered, daemon.Client.LastStatusReportingProgress(new SettingsContextClientMessage { Context = "", Socket = "127.0.0.1:1" }).EventCode);

        // Each config keeps its own last status.
        Daemon.Until(() => GatewayStatus(daemon, "gw3").lastStatus == ConnectionRefused, 10, "the settings to show the status");
        Assert.Equal((0, true), GatewayStatus(daemon, "gw1"));
        Assert.False(GatewayStatus(daemon, "gw3").isConnectionActive);

        // Suspended, nothing is reported; resumed, the gateways hear from the host again.
        await daemon.Client.SystemSuspendAsync(new Empty());
        agent.Pha.WaitFor<StatusReportingMessage>("StatusReportingProgress", m => m.EventCode == Suspended);
        before = gw1.Lines.Count;
        int events = agent.Pha.Received<StatusReportingMessage>("StatusReportingProgress").Count();
        await daemon.Client.ResendHostStatusToGatewaysAsync(new Empty());
        // Given a second, any report made despite the suspend would show here.
        await Task.Delay(1000);
        Assert.Equal(before, gw1.Lines.Count);
        Assert.Equal(events, agent.Pha.Received<StatusReportingMessage>("StatusReportingProgress").Count());
        Assert.Equal(Suspended, daemon.Client.LastStatusReportingProgress(query).EventCode);

        await daemon.Client.SystemResumeAsync(new Empty());
        agent.Pha.WaitFor<StatusReportingMessage>("StatusReportingProgress", m => m.EventCode == Resumed);
        Daemon.Until(() => gw1.Lines.Count > before, 10, "a status line after resume");
        // Skip(events) looks only at events after the suspend; the new report begins with
        // Reporting.
        Assert.Contains(agent.Pha.Received<StatusReportingMessage>("StatusReportingProgress").Skip(events), m => m.EventCode == Reporting);
    }

    [Fact]
    public async Task StrayTerminateAndGrantDoNotReachTheNextRequest()
    {
        int viewerPort = Daemon.FreePort();
        using var daemon = new Daemon($"{{\"requirePermissionToConnect\":true,\"protocols\":[{{\"name\":\"TCP\",\"enabled\":true,\"port\":{viewerPort}}}]}}").Started();
        await using var agent = await TestAgent.Start(daemon);

        // With nothing to end or answer, both calls change nothing: the stray grant is not kept
        // for the next request.
        Assert.Equal(0, (await daemon.Client.TerminateConnectionAsync(new HResult { Scode = 5 })).Scode);
        await daemon.Client.PermissionToConnectGrantedAsync(new PermissionToConnectMessage { Granted = true });

        // A viewer's request waits for the agent's answer, and the denial reaches it.
        using var viewer = new TcpClient();
        await viewer.ConnectAsync(IPAddress.Loopback, viewerPort);
        // Byte 1 opens remote control, which requirePermissionToConnect makes wait for the agent.
        viewer.GetStream().WriteByte(1);
        agent.Pha.WaitFor<PermissionToConnectMessage>("RequestPermissionToConnect");
        await daemon.Client.PermissionToConnectGrantedAsync(new PermissionToConnectMessage { Granted = false, Application = "RemoteControl" });
        // The denial reaches the viewer as a hex code before the daemon closes the connection.
        Assert.Contains("0xC004C020", await ReadToEnd(viewer.GetStream()));
    }

    static (int lastStatus, bool isConnectionActive) GatewayStatus(Daemon daemon, string key)
    {
        string json = daemon.Client.GetSettingsJson(new SettingsContextClientMessage { Context = "" }).Settings;
        foreach (JsonElement config in JsonDocument.Parse(json).RootElement.GetProperty("gatewayConfigs").EnumerateArray())
        {
            if (config.GetProperty("key").GetString() == key)
                return (config.GetProperty("lastStatus").GetInt32(), config.GetProperty("isConnectionActive").GetBoolean());
        }
        throw new KeyNotFoundException(key);
    }

    static async Task<string> ReadToEnd(NetworkStream stream)
    {
        var received = new MemoryStream();
        // A 15 s cap, so a connection left open fails the test rather than hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        await stream.CopyToAsync(received, timeout.Token);
        return Encoding.ASCII.GetString(received.ToArray());
    }

    /// <summary>
    /// A gateway that records the lines each connection sends.
    /// </summary>
    sealed class RecordingGateway : IDisposable
    {
        readonly TcpListener listener_ = new(IPAddress.Loopback, 0);

        public List<string> Lines { get; } = new();
        public int Port => ((IPEndPoint)listener_.LocalEndpoint).Port;

        public RecordingGateway()
        {
            listener_.Start();
            // Each connection gives one line and is then closed; Stop makes the pending accept
            // throw, which ends the loop.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using TcpClient client = await listener_.AcceptTcpClientAsync();
                    string line = await new StreamReader(client.GetStream()).ReadLineAsync();
                    lock (Lines)
                        Lines.Add(line);
                }
            });
        }

        public void Dispose() => listener_.Stop();
    }

    /// <summary>
    /// A gateway that never answers: its accept queue is full, so a new connection hangs.
    /// </summary>
    sealed class SilentGateway : IDisposable
    {
        readonly TcpListener listener_ = new(IPAddress.Loopback, 0);
        readonly List<TcpClient> held_ = new();

        public int Port => ((IPEndPoint)listener_.LocalEndpoint).Port;

        public SilentGateway()
        {
            // A backlog of 0 lets the accept queue fill at once, and nothing ever accepts.
            listener_.Start(0);
            while (true)
            {
                var client = new TcpClient();
                // Connects until one can't finish within 300 ms; from there on the queue is full.
                if (!client.ConnectAsync(IPAddress.Loopback, Port).Wait(300))
                {
                    client.Dispose();
                    break;
                }
                // Held open so the queue stays full.
                held_.Add(client);
            }
        }

        public void Dispose()
        {
            held_.ForEach(c => c.Dispose());
            listener_.Stop();
        }
    }
}
