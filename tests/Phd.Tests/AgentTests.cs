using Google.Protobuf.WellKnownTypes;

namespace Phd.Tests;

public class AgentTests
{
    const int RegistrationRefused = unchecked((int)0xC004C025);
    const int AgentNoLongerRegistered = unchecked((int)0x8A0F020A);

    [Fact]
    public async Task AgentsRegisterHearStatusAndFollowTheActiveAgentRules()
    {
        using var daemon = new Daemon().Started();
        await using var first = await TestAgent.Start(daemon, "alice");
        await using var second = await TestAgent.Start(daemon, "bob");

        Assert.Equal(0, first.RegisterResult.Scode);
        Assert.Equal(0, second.RegisterResult.Scode);
        Assert.Equal(gRPCHostState.StateRunningConnected, first.Pha.WaitFor<StatusUpdateMessage>("StatusUpdate").State);
        first.Pha.WaitFor<Empty>("PlatformInfo");

        // A second root agent for the same user and a registered socket are both refused.
        await using var again = await TestAgent.Start(daemon, "alice");
        Assert.Equal(RegistrationRefused, again.RegisterResult.Scode);
        Assert.Equal(RegistrationRefused, (await daemon.Client.RegisterAgentAsync(second.Registration)).Scode);

        // The active agent moves, and the new one is told the host's status.
        int before = second.Pha.Received<StatusUpdateMessage>("StatusUpdate").Count();
        Assert.Equal(0, (await daemon.Client.SetActiveAgentAsync(second.Registration)).Scode);
        Daemon.Until(() => second.Pha.Received<StatusUpdateMessage>("StatusUpdate").Count() > before, 10, "StatusUpdate to the new active agent");
        Assert.Equal(0, (await daemon.Client.UnregisterAgentAsync(first.Registration)).Scode);
    }

    [Fact]
    public async Task DeadActiveAgentIsDroppedByTheAgentCheck()
    {
        using var daemon = new Daemon().Started();
        await using var dead = await TestAgent.Start(daemon, "alice");
        var query = new SettingsContextClientMessage { Context = "", Socket = dead.Socket };
        Assert.NotEqual(AgentNoLongerRegistered, daemon.Client.LastStatusReportingProgress(query).EventCode);
        await dead.Kill();

        // Within seconds the agent check has dropped it: the daemon answers that it is no longer registered.
        Daemon.Until(() => daemon.Client.LastStatusReportingProgress(query).EventCode == AgentNoLongerRegistered, 15, "the dead agent to be dropped");
    }

    [Fact]
    public async Task SetLoggingIsAppliedToTheLogFile()
    {
        using var daemon = new Daemon().Started();

        await daemon.Client.SetLoggingAsync(new LoggingParameters { Level = LogLevel.Debug, Flags = 0x400000 });
        var logging = await daemon.Client.GetLoggingAsync(new Empty());
        Assert.Equal(LogLevel.Debug, logging.Level);
        Assert.Equal(0x400000ul, logging.Flags);
        await daemon.Client.GetSessionParametersAsync(new SettingsContextClientMessage { Context = "" });
        Assert.Contains("GetSessionParameters", File.ReadAllText(daemon.LogFile));

        await daemon.Client.SetLoggingAsync(new LoggingParameters { Level = LogLevel.LevelNone });
        long quiet = new FileInfo(daemon.LogFile).Length;
        await daemon.Client.GetSessionParametersAsync(new SettingsContextClientMessage { Context = "" });
        Assert.Equal(quiet, new FileInfo(daemon.LogFile).Length);
    }
}
