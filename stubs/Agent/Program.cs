// Stand-in for the per-user desktop agent: a separate program that finds the daemon through the
// shared port file under PHD_HOME, serves PhaService, PhsService and PhClaService on 127.0.0.1 with
// a port the system picks, registers with RegisterAgent, prints one line for each call it
// receives, and unregisters when it ends (Ctrl-C or SIGTERM).
//
//   Agent [--context CTX] [--user NAME] [--asleep] [--permission yes|no]
//         [--screen FILE] [--clipboard TEXT] [--clipboard-file FILE]
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Phd;

namespace PhdAgent
{
    public static class Agent
    {
        public static Proxy.Mono.Utility.CommandLine Options { get; private set; }
        public static PhdService.PhdServiceClient Daemon { get; private set; }

        public static void Print(string call, object message)
        {
            Console.WriteLine("{0} {1}", call, message);
        }

        public static async Task<int> Main(string[] args)
        {
            Options = new Proxy.Mono.Utility.CommandLine(args);
            string portFile = LinuxUtils.PortSharing.SharedPortFile;
            if (!File.Exists(portFile))
            {
                Console.Error.WriteLine("No daemon: {0} does not exist", portFile);
                return 1;
            }
            var channel = GrpcChannel.ForAddress("http://127.0.0.1:" + File.ReadAllText(portFile).Trim());
            Daemon = new PhdService.PhdServiceClient(channel);

            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, 0, o => o.Protocols = HttpProtocols.Http2));
            builder.Services.AddGrpc();
            var app = builder.Build();
            app.MapGrpcService<PhaServiceImpl>();
            app.MapGrpcService<PhsServiceImpl>();
            app.MapGrpcService<PhClaServiceImpl>();
            await app.StartAsync();

            string address = app.Urls.First();
            var registration = new AgentRegistration
            {
                Socket = address.Substring(address.LastIndexOf('/') + 1),
                Pid = Environment.ProcessId,
                User = Options["user"] ?? Environment.UserName,
                Context = Options["context"] ?? "",
                Isactive = true
            };
            Print("RegisterAgent " + registration, await Daemon.RegisterAgentAsync(registration));

            var stopped = new TaskCompletionSource();
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stopped.TrySetResult(); });
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopped.TrySetResult(); });
            await ClipboardStartup();
            await stopped.Task;

            Print("UnregisterAgent", await Daemon.UnregisterAgentAsync(registration));
            await app.StopAsync();
            return 0;
        }

        static Task ClipboardStartup() => PhClaServiceImpl.AnnounceClipboard();
    }
}
