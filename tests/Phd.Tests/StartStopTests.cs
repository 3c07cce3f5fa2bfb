using Google.Protobuf.WellKnownTypes;
using Grpc.Reflection.V1Alpha;

namespace Phd.Tests;

public class StartStopTests
{
    [Fact]
    public async Task StartsServesReflectionAndStopsOnSigterm()
    {
        using var daemon = new Daemon().Started();

        // Standard output is read asynchronously, so it may trail the port file a little.
        Daemon.Until(() => daemon.Output.Contains($"Kestrel is listening on address: http://127.0.0.1:{daemon.GrpcPort}"), 10, "the listening line");
        Assert.Matches(@"Phd Version: \S+, Block No: 1025, PID: \d+", daemon.Output);
        Assert.True(File.Exists(daemon.LogFile));

        // A list request asks for every service; its string content is not inspected.
        var reflection = new ServerReflection.ServerReflectionClient(daemon.Channel).ServerReflectionInfo();
        await reflection.RequestStream.WriteAsync(new ServerReflectionRequest { ListServices = "" });
        await reflection.ResponseStream.MoveNext(CancellationToken.None);
        var services = reflection.ResponseStream.Current.ListServicesResponse.Service.Select(s => s.Name).ToList();
        // Completing the request stream lets the server end the call.
        await reflection.RequestStream.CompleteAsync();
        Assert.Contains("phd.PhdService", services);
        Assert.Contains("phd.PhClsService", services);

        daemon.Signal("TERM");
        Assert.True(daemon.WaitForExit(20));
        // A clean exit removes the port file.
        Assert.False(File.Exists(daemon.PortFile));
    }

    [Fact]
    public void ExitHostEndsTheDaemon()
    {
        using var daemon = new Daemon().Started();

        try
        {
            // The deadline keeps a hung call from blocking the test.
            daemon.Client.ExitHost(new Empty(), deadline: DateTime.UtcNow.AddSeconds(10));
        }
        catch (Grpc.Core.RpcException)
        {
            // The server may go away before the answer is sent.
        }

        Assert.True(daemon.WaitForExit(20));
        Assert.False(File.Exists(daemon.PortFile));
    }

    [Fact]
    public void DebugNineTakesTheFailurePath()
    {
        // Not started the usual way, since this daemon must fail before it is ready.
        using var daemon = new Daemon(null, null, "--debug", "9");

        Assert.True(daemon.WaitForExit(30));
        Assert.Contains("Exception in InitializeHost, Host will exit", daemon.Output);
        Assert.False(File.Exists(daemon.PortFile));
    }
}
