using System.Collections.Concurrent;
using System.Net;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Phd.Tests;

/// <summary>
/// A desktop agent inside the test: serves PhaService (recording every call) and, when given,
/// PhsService and PhClaService on 127.0.0.1, and registers with the daemon.
/// </summary>
public sealed class TestAgent : IAsyncDisposable
{
    WebApplication app_;
    Daemon daemon_;

    public RecordingPha Pha { get; } = new();
    public AgentRegistration Registration { get; private set; }
    public HResult RegisterResult { get; private set; }
    public string Socket => Registration.Socket;

    public static async Task<TestAgent> Start(Daemon daemon, string user = "alice", string context = "", PhsService.PhsServiceBase phs = null, PhClaService.PhClaServiceBase phcla = null, bool register = true)
    {
        var agent = new TestAgent { daemon_ = daemon };
        agent.Pha.Daemon = daemon;
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, 0, l => l.Protocols = HttpProtocols.Http2));
        builder.Services.AddGrpc();
        builder.Services.AddSingleton(agent.Pha);
        foreach (object service in new object[] { phs, phcla }.Where(s => s != null))
            builder.Services.AddSingleton(service.GetType(), service);
        agent.app_ = builder.Build();
        agent.app_.MapGrpcService<RecordingPha>();
        foreach (object service in new object[] { phs, phcla }.Where(s => s != null))
            typeof(GrpcEndpointRouteBuilderExtensions).GetMethods().Single(m => m.Name == "MapGrpcService" && m.GetParameters().Length == 1).MakeGenericMethod(service.GetType()).Invoke(null, new object[] { agent.app_ });
        await agent.app_.StartAsync();

        string address = agent.app_.Urls.First();
        agent.Registration = new AgentRegistration { Socket = address.Substring(address.LastIndexOf('/') + 1), Pid = Environment.ProcessId, User = user, Context = context, Isactive = true };
        if (register)
            agent.RegisterResult = await daemon.Client.RegisterAgentAsync(agent.Registration);
        return agent;
    }

    /// <summary>
    /// Stops serving without unregistering, as an agent that died.
    /// </summary>
    public async Task Kill()
    {
        if (app_ != null)
        {
            await app_.StopAsync();
            await app_.DisposeAsync();
            app_ = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Kill();
    }
}

/// <summary>
/// Records every call the daemon makes; answers permission requests with PermissionAnswer.
/// </summary>
public class RecordingPha : PhaService.PhaServiceBase
{
    public Daemon Daemon { get; set; }
    public ConcurrentQueue<(string Call, IMessage Message)> Calls { get; } = new();
    public bool Asleep { get; set; }
    public bool? PermissionAnswer { get; set; }

    Task<Empty> Record(string call, IMessage message)
    {
        Calls.Enqueue((call, message));
        return Task.FromResult(new Empty());
    }

    public IEnumerable<T> Received<T>(string call) where T : IMessage => Calls.Where(c => c.Call == call).Select(c => (T)c.Message);

    public T WaitFor<T>(string call, Func<T, bool> match = null, int seconds = 15) where T : IMessage
    {
        T found = default;
        Daemon.Until(() => (found = Received<T>(call).FirstOrDefault(m => match == null || match(m))) != null, seconds, call);
        return found;
    }

    public override Task<Empty> StatusUpdate(StatusUpdateMessage request, ServerCallContext context) => Record("StatusUpdate", request);
    public override Task<Empty> UserNotification(UserNotificationMessage request, ServerCallContext context) => Record("UserNotification", request);
    public override Task<Empty> ViewerEnteredJoint(ViewerJointMessage request, ServerCallContext context) => Record("ViewerEnteredJoint", request);
    public override Task<Empty> ViewerLeftJoint(ViewerJointMessage request, ServerCallContext context) => Record("ViewerLeftJoint", request);
    public override Task<Empty> FyiMedControlId(FyiMedControlIdMessage request, ServerCallContext context) => Record("FyiMedControlId", request);
    public override Task<Empty> ClientApplicationDisconnected(ClientApplicationDisconnectedMessage request, ServerCallContext context) => Record("ClientApplicationDisconnected", request);
    public override Task<Empty> SettingsChanged(SettingsChangedMessage request, ServerCallContext context) => Record("SettingsChanged", request);
    public override Task<Empty> TestGatewayResult(TestGatewayMessage request, ServerCallContext context) => Record("TestGatewayResult", request);
    public override Task<Empty> StatusReportingProgress(StatusReportingMessage request, ServerCallContext context) => Record("StatusReportingProgress", request);
    public override Task<Empty> SettingsContextAdded(SettingsContextServerMessage request, ServerCallContext context) => Record("SettingsContextAdded", request);
    public override Task<Empty> SettingsContextDeleted(SettingsContextServerMessage request, ServerCallContext context) => Record("SettingsContextDeleted", request);

    public override Task<BoolValue> IsScreenAsleep(Empty request, ServerCallContext context)
    {
        Calls.Enqueue(("IsScreenAsleep", request));
        return Task.FromResult(new BoolValue { Value = Asleep });
    }

    public override Task<PlatformInfoMessage> PlatformInfo(Empty request, ServerCallContext context)
    {
        Calls.Enqueue(("PlatformInfo", request));
        return Task.FromResult(new PlatformInfoMessage { OSVersion = "Test OS 1.0", HostVerMajor = 3, HostVerMinor = 2, HostVerBuild = 150 });
    }

    public override Task<Empty> RequestPermissionToConnect(PermissionToConnectMessage request, ServerCallContext context)
    {
        Calls.Enqueue(("RequestPermissionToConnect", request));
        if (PermissionAnswer is bool granted)
            _ = Task.Run(() => Daemon.Client.PermissionToConnectGrantedAsync(new PermissionToConnectMessage { Granted = granted, Application = request.Application, Gateway = request.Gateway }));
        return Task.FromResult(new Empty());
    }
}
