using System.Text.Json;
using Google.Protobuf.WellKnownTypes;

namespace Phd.Tests;

public class SettingsTests
{
    /// <summary>
    /// Matched against the DispID of SettingsChanged messages; each changed setting arrives as its
    /// own message.
    /// </summary>
    const int StationNameID = 1;
    const int GatewayConfigsID = 95;

    /// <summary>
    /// Context names match regardless of case, and "" names Root, as the tests below rely on when
    /// mixing "", "Root", "ctx1" and "CTX1".
    /// </summary>
    static JsonElement Get(Daemon daemon, string context) =>
        JsonDocument.Parse(daemon.Client.GetSettingsJson(new SettingsContextClientMessage { Context = context }).Settings).RootElement;

    /// <summary>
    /// Single throws when no config or more than one has the key, so a duplicated key also fails
    /// the test.
    /// </summary>
    static JsonElement Gateway(JsonElement settings, string key) =>
        settings.GetProperty("gatewayConfigs").EnumerateArray().Single(g => g.GetProperty("key").GetString() == key);

    /// <summary>
    /// The returned flag tells the agent at that socket whether it may stay; false means it must
    /// exit.
    /// </summary>
    static bool Load(Daemon daemon, string context, string json, string socket) =>
        daemon.Client.LoadSettingsContext(new SettingsContextClientMessage { Context = context, Settings = json, Socket = socket }).Value;

    [Fact]
    public async Task PutSettingsRoundTripsReachesAgentsSurvivesRestartAndNamesTheStation()
    {
        string home;
        string workstationID;
        using (var daemon = new Daemon().Started())
        {
            home = daemon.Home;
            await using var agent = await TestAgent.Start(daemon, "alice");
            // The placeholders are stored verbatim; only GetStationNameEvaluated expands them.
            await daemon.Client.PutSettingsJsonAsync(new SettingsContextClientMessage { Context = "",
                Settings = "{\"stationName\":\"%USER%@%HOST% [%ADDR%]\",\"gatewayConfigs\":[{\"key\":\"gw1\",\"stationSpecifier\":\"desk\",\"protocol\":\"TCP:4000\"}]}" });

            var settings = Get(daemon, "Root");
            Assert.Equal("%USER%@%HOST% [%ADDR%]", settings.GetProperty("stationName").GetString());
            Assert.Equal("desk", Gateway(settings, "gw1").GetProperty("stationSpecifier").GetString());
            // The put names no protocols, yet the viewer port is still reported, so a put does not
            // wipe settings it leaves out.
            Assert.Equal(daemon.ViewerPort, settings.GetProperty("protocols")[0].GetProperty("port").GetInt32());
            agent.Pha.WaitFor<SettingsChangedMessage>("SettingsChanged", m => m.DispID == GatewayConfigsID);
            agent.Pha.WaitFor<SettingsChangedMessage>("SettingsChanged", m => m.DispID == StationNameID);

            string station = (await daemon.Client.GetStationNameEvaluatedAsync(new StringValue { Value = "" })).Value;
            Assert.Matches($@"^alice@{Environment.MachineName} \[\d+\.\d+\.\d+\.\d+\]$", station);
            workstationID = settings.GetProperty("workstationID").GetString();
        }

        // Same home directory, so everything below must come from what the first daemon wrote
        // there.
        using (var restarted = new Daemon(null, home).Started())
        {
            var settings = Get(restarted, "");
            Assert.Equal("%USER%@%HOST% [%ADDR%]", settings.GetProperty("stationName").GetString());
            Assert.Equal("TCP:4000", Gateway(settings, "gw1").GetProperty("protocol").GetString());
            var root = await restarted.Client.GetSessionParametersAsync(new SettingsContextClientMessage { Context = "Root" });
            // Session parameters wrap the settings' workstation ID in braces, e.g. "abc" becomes
            // "{abc}".
            Assert.Equal("{" + workstationID + "}", root.WorkstationID);
            Assert.Equal(settings.GetProperty("hostPIN").GetString(), root.HostPIN);
        }
    }

    [Fact]
    public async Task ContextsKeepTheirOwnValuesAcrossARestartAndInstanceAgentsHearOfThem()
    {
        string home;
        SettingsContextServerMessage added;
        using (var daemon = new Daemon().Started())
        {
            home = daemon.Home;
            await using var agent = await TestAgent.Start(daemon, "alice", "ctx1");
            // Loading from an instance agent's socket creates the context and lets that agent
            // stay.
            Assert.True(Load(daemon, "ctx1", "{\"stationName\":\"ctx-%HOST%\"}", agent.Socket));

            added = agent.Pha.WaitFor<SettingsContextServerMessage>("SettingsContextAdded", m => m.Context == "ctx1");
            var settings = Get(daemon, "CTX1");
            Assert.Equal("ctx-%HOST%", settings.GetProperty("stationName").GetString());
            Assert.Equal(added.WorkstationID, settings.GetProperty("workstationID").GetString());
            Assert.Equal("ctx-" + Environment.MachineName, (await daemon.Client.GetStationNameEvaluatedAsync(new StringValue { Value = "ctx1" })).Value);

            var ctx = await daemon.Client.GetSessionParametersAsync(new SettingsContextClientMessage { Context = "ctx1" });
            var root = await daemon.Client.GetSessionParametersAsync(new SettingsContextClientMessage { Context = "" });
            Assert.Equal("{" + added.WorkstationID + "}", ctx.WorkstationID);
            Assert.Equal(added.HostPIN, ctx.HostPIN);
            Assert.Equal("{" + Get(daemon, "Root").GetProperty("workstationID").GetString() + "}", root.WorkstationID);
            // A context gets its own workstation ID rather than sharing the root's.
            Assert.NotEqual(ctx.WorkstationID, root.WorkstationID);

            // Loading an existing context again changes it, and its instance agent is told.
            Assert.True(Load(daemon, "ctx1", "{\"stationName\":\"ctx-again\"}", agent.Socket));
            agent.Pha.WaitFor<SettingsChangedMessage>("SettingsChanged", m => m.DispID == StationNameID);
            // Loading an existing context again keeps its workstation ID.
            Assert.Equal(added.WorkstationID, Get(daemon, "ctx1").GetProperty("workstationID").GetString());
        }

        using (var restarted = new Daemon(null, home).Started())
        {
            // The context came back from the contexts file; a new instance agent for it is told of it.
            await using var agent = await TestAgent.Start(restarted, "alice", "ctx1");
            var again = agent.Pha.WaitFor<SettingsContextServerMessage>("SettingsContextAdded", m => m.Context == "ctx1");
            // The context's ID and PIN were saved with it and are not generated anew.
            Assert.Equal(added.WorkstationID, again.WorkstationID);
            Assert.Equal(added.HostPIN, again.HostPIN);
            Assert.Equal("ctx-again", Get(restarted, "ctx1").GetProperty("stationName").GetString());

            await restarted.Client.UnloadSettingsContextAsync(new SettingsContextClientMessage { Context = "ctx1" });
            agent.Pha.WaitFor<SettingsContextServerMessage>("SettingsContextDeleted", m => m.Context == "ctx1");
            // An unloaded context reads as empty settings and an empty braced ID, not as an error.
            Assert.Equal("{}", restarted.Client.GetSettingsJson(new SettingsContextClientMessage { Context = "ctx1" }).Settings);
            Assert.Equal("{}", (await restarted.Client.GetSessionParametersAsync(new SettingsContextClientMessage { Context = "ctx1" })).WorkstationID);
        }
    }

    [Fact]
    public async Task LoadSettingsContextTellsWhichAgentMustExitAndMergesRootGatewaysByKey()
    {
        // TCP disabled on port 0; gateways a and b are there for the merge by key at the end.
        using var daemon = new Daemon("{\"protocols\":[{\"name\":\"TCP\",\"enabled\":false,\"port\":0}]," +
            "\"gatewayConfigs\":[{\"key\":\"a\",\"stationSpecifier\":\"one\"},{\"key\":\"b\",\"stationSpecifier\":\"two\"}]}").Started();
        await using var rootAgent = await TestAgent.Start(daemon, "alice");
        await using var instance = await TestAgent.Start(daemon, "alice", "ctx1");
        await using var bob = await TestAgent.Start(daemon, "bob");

        // An unknown socket, an instance agent loading "" (coerced to Root), and a second instance
        // agent of the same user must exit; the first instance agent and a root agent not.
        Assert.False(Load(daemon, "ctx1", "{}", "127.0.0.1:1"));
        Assert.False(Load(daemon, "", "{}", instance.Socket));
        Assert.True(Load(daemon, "ctx1", "{}", instance.Socket));
        await using (var second = await TestAgent.Start(daemon, "alice", "ctx2"))
        {
            // The second instance agent of one user must exit even though its context is new.
            Assert.False(Load(daemon, "ctx2", "{}", second.Socket));
            // Unregistered so that only the first instance agent, the root agent and bob are left
            // when the notifications below are checked.
            await daemon.Client.UnregisterAgentAsync(second.Registration);
        }
        // A root agent may load a new context and stays.
        Assert.True(Load(daemon, "ctx3", "{}", rootAgent.Socket));

        // Instance agents hear of added and deleted contexts. A root agent hears of an added one
        // only when its user has no instance agent (bob, not alice), and never of a deleted one.
        instance.Pha.WaitFor<SettingsContextServerMessage>("SettingsContextAdded", m => m.Context == "ctx3");
        bob.Pha.WaitFor<SettingsContextServerMessage>("SettingsContextAdded", m => m.Context == "ctx3");
        await daemon.Client.UnloadSettingsContextAsync(new SettingsContextClientMessage { Context = "ctx3" });
        instance.Pha.WaitFor<SettingsContextServerMessage>("SettingsContextDeleted", m => m.Context == "ctx3");
        Assert.Empty(rootAgent.Pha.Received<SettingsContextServerMessage>("SettingsContextAdded"));
        Assert.Empty(bob.Pha.Received<SettingsContextServerMessage>("SettingsContextDeleted"));

        // The root agent's "" load is merged into the root settings: gateway configs by key, in place.
        Assert.True(Load(daemon, "", "{\"stationName\":\"merged\",\"gatewayConfigs\":[{\"key\":\"a\",\"stationSpecifier\":\"uno\"},{\"key\":\"c\",\"stationSpecifier\":\"three\"}]}", rootAgent.Socket));
        var settings = Get(daemon, "");
        Assert.Equal("merged", settings.GetProperty("stationName").GetString());
        // Existing keys keep their place and take the new values, new keys are appended: a becomes
        // uno, b stays two, c is added last.
        Assert.Equal(new[] { "a:uno", "b:two", "c:three" }, settings.GetProperty("gatewayConfigs").EnumerateArray()
            .Select(g => g.GetProperty("key").GetString() + ":" + g.GetProperty("stationSpecifier").GetString()));
        // The merge is also written to the root settings file.
        Assert.Contains("\"uno\"", File.ReadAllText(Path.Combine(daemon.Home, "settings", "root.settings.json")));
    }

    [Fact]
    public async Task ContextGatewaysTakeTheRootStatusAndCertErrorsGoBothWays()
    {
        using var daemon = new Daemon().Started();
        await using var agent = await TestAgent.Start(daemon, "alice", "ctx1");
        // Root's gw1 carries the status fields the context's gw1 will not set itself.
        await daemon.Client.PutSettingsJsonAsync(new SettingsContextClientMessage { Context = "Root",
            Settings = "{\"gatewayConfigs\":[{\"key\":\"gw1\",\"stationSpecifier\":\"root\",\"lastStatus\":7,\"isConnectionActive\":true}]}" });
        // gw9 has no root config of its key, so it gets no root status.
        Assert.True(Load(daemon, "ctx1", "{\"gatewayConfigs\":[{\"key\":\"gw1\",\"stationSpecifier\":\"ctx\",\"certError\":{\"action\":1,\"message\":\"expired\"}},{\"key\":\"gw9\"}]}", agent.Socket));

        // The context keeps its own stationSpecifier but takes lastStatus and isConnectionActive
        // from the root config of the same key.
        var gateway = Gateway(Get(daemon, "ctx1"), "gw1");
        Assert.Equal("ctx", gateway.GetProperty("stationSpecifier").GetString());
        Assert.Equal(7, gateway.GetProperty("lastStatus").GetInt32());
        Assert.True(gateway.GetProperty("isConnectionActive").GetBoolean());

        // A context's cert error answer updates the context's config and the root's of the same key.
        await daemon.Client.PutSettingsJsonAsync(new SettingsContextClientMessage { Context = "ctx1",
            Settings = "{\"stationName\":\"ignored\",\"gatewayConfigs\":[{\"key\":\"gw1\",\"certError\":{\"action\":2,\"message\":\"accepted\"}}]}" });
        Assert.Equal(2, Gateway(Get(daemon, "ctx1"), "gw1").GetProperty("certError").GetProperty("action").GetInt32());
        Assert.Equal(2, Gateway(Get(daemon, "Root"), "gw1").GetProperty("certError").GetProperty("action").GetInt32());
        Assert.NotEqual("ignored", Get(daemon, "ctx1").GetProperty("stationName").GetString());
    }

    [Fact]
    public async Task MalformedSettingsAreLoggedAndChangeNothing()
    {
        using var daemon = new Daemon().Started();
        await using var agent = await TestAgent.Start(daemon, "alice", "ctx1");
        // Debug level with every flag set so the parse errors reach the log file.
        await daemon.Client.SetLoggingAsync(new LoggingParameters { Level = LogLevel.Debug, Flags = 0xFFFFFFFF });
        string rootFile = Path.Combine(daemon.Home, "settings", "root.settings.json");
        string before = Get(daemon, "").ToString();
        string saved = File.ReadAllText(rootFile);

        // A truncated document, an array root, and a protocol entry with only a name; each put is
        // rejected whole, so even stationName "x" is not kept.
        foreach (string bad in new[] { "{\"stationName\":\"x\",\"gatewayConfigs\":[{\"key\":", "[\"stationName\"]", "{\"stationName\":\"x\",\"protocols\":[{\"name\":\"TCP\"}]}" })
            await daemon.Client.PutSettingsJsonAsync(new SettingsContextClientMessage { Context = "", Settings = bad });
        // The result is not asserted; only that nothing changed is checked.
        Load(daemon, "ctx1", "{\"stationName\":", agent.Socket);

        Assert.Contains("Incomplete JSON input", File.ReadAllText(daemon.LogFile));
        Assert.Contains("no root object", File.ReadAllText(daemon.LogFile));
        // Gives any late save or notification time to show before the asserts that none happened.
        Thread.Sleep(1000);
        Assert.Equal(before, Get(daemon, "").ToString());
        Assert.Equal(saved, File.ReadAllText(rootFile));
        // The malformed load never created ctx1.
        Assert.Equal("{}", daemon.Client.GetSettingsJson(new SettingsContextClientMessage { Context = "ctx1" }).Settings);
        Assert.Empty(agent.Pha.Received<SettingsChangedMessage>("SettingsChanged"));
        Assert.Empty(agent.Pha.Received<SettingsContextServerMessage>("SettingsContextAdded"));
    }
}
