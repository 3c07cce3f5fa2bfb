using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace Phd.Tests;

public class RemoteControlTests
{
    /// <summary>
    /// Text shown while no agent's screen is there.
    /// </summary>
    const string NotAvailable = "Host desktop screen is not available";
    /// <summary>
    /// HResult of a denied connection, as the viewer receives it.
    /// </summary>
    const int PermissionDenied = unchecked((int)0xC004C020);

    [Fact]
    public async Task ViewerSeesTheAgentScreenAndItsInputReachesTheAgent()
    {
        using var daemon = new Daemon().Started();
        // Data() joins the screen's D records, however many the 40000 bytes take.
        var phs = new ScreenPhs(Screen(40000));
        await using var agent = await TestAgent.Start(daemon, "alice", phs: phs);
        using var viewer = new Viewer(daemon.ViewerPort);

        // The screen's bytes arrive after a checkpoint's start sequence, then screen complete.
        viewer.WaitFor('C');
        Assert.Equal(phs.Screen, viewer.Data());
        // S, the checkpoint's start, comes before the first D.
        Assert.True(viewer.Index('S') < viewer.Index('D'));
        agent.Pha.WaitFor<ViewerJointMessage>("ViewerEnteredJoint");
        agent.Pha.WaitFor<UserNotificationMessage>("UserNotification", n => n.Text.StartsWith("Session opened by"));

        // The session's protocol, station and the viewer's address are the root's session parameters.
        var session = await daemon.Client.GetSessionParametersAsync(new SettingsContextClientMessage { Context = "Root" });
        // The Gateway field holds the viewer's own address and port.
        Assert.Equal(($"TCP:{daemon.ViewerPort}", $"alice@{Environment.MachineName}", viewer.Address), (session.Protocol, session.Station, session.Gateway));

        // Input framing: a message split over two records, then two messages in one record.
        viewer.Send(Message(5, "hello").Take(6).ToArray());
        // Message(5, "hello") is 8 bytes; the first 6 are the type, the length and "hel", and the
        // pause keeps "lo" in a record of its own.
        Thread.Sleep(200);
        viewer.Send(Encoding.ASCII.GetBytes("lo"));
        // The empty message is a 3-byte header with length 0 and must still be passed on.
        viewer.Send(Message(6, "a").Concat(Message(7, "")).ToArray());
        Daemon.Until(() => phs.Input.Count == 3, 10, "three input messages");
        Assert.Equal(new[] { Message(5, "hello"), Message(6, "a"), Message(7, "") }, phs.Input.ToArray());

        viewer.Dispose();
        agent.Pha.WaitFor<ClientApplicationDisconnectedMessage>("ClientApplicationDisconnected");
        agent.Pha.WaitFor<UserNotificationMessage>("UserNotification", n => n.Text == "Session closed.");
        agent.Pha.WaitFor<ViewerJointMessage>("ViewerLeftJoint");
        Daemon.Until(() => phs.Stopped, 10, "StopDisplayCapture");
    }

    [Fact]
    public async Task WithoutAgentTheTextScreenIsSentAndTheAgentsArrivalSwitchesToItsScreenWithTicksIn255s()
    {
        using var daemon = new Daemon().Started();
        using var viewer = new Viewer(daemon.ViewerPort);

        viewer.WaitFor('C');
        byte[] text = viewer.Data();
        // Four bytes of size, 0 80 0 25 for 80 columns by 25 rows, then two bytes per cell: 4 + 2
        // × 2000 = 4004.
        Assert.Equal(4 + 2 * 80 * 25, text.Length);
        Assert.Equal(new byte[] { 0, 80, 0, 25 }, text.Take(4).ToArray());
        Assert.Contains(NotAvailable, Encoding.ASCII.GetString(text));

        // Input is read but dropped while the text screen is shown.
        var phs = new ScreenPhs(Screen(100));
        viewer.Send(Message(1, "dropped"));
        // Three seconds is 300 hundredths, more than one tick of 255 can hold, so at least two T
        // records follow.
        Thread.Sleep(3000);
        // Index of the first record after the text screen.
        int complete = viewer.Records.Count;
        await using var agent = await TestAgent.Start(daemon, "alice", phs: phs);

        // The text pass ends with the time it lasted, in ticks of at most 255 hundredths.
        Daemon.Until(() => viewer.Records.Count(r => r.Tag == 'C') == 2, 15, "the agent's screen");
        var records = viewer.Records.ToList();
        var ticks = records.Skip(complete).TakeWhile(r => r.Tag == 'T').Select(r => (int)r.Payload[0]).ToList();
        Assert.True(ticks.Count >= 2, string.Join(",", ticks));
        // Every tick but the last is full; the last holds the rest.
        Assert.All(ticks.SkipLast(1), t => Assert.Equal(255, t));
        Assert.InRange(ticks.Last(), 1, 255);
        // The ticks add up to at least the 300 hundredths slept, with room for the agent's start.
        Assert.InRange(ticks.Sum(), 300, 2000);
        // X comes right after the last tick, before the agent's screen.
        Assert.Equal('X', records[complete + ticks.Count].Tag);
        Assert.Equal(phs.Screen, viewer.Data(after: complete));
        // Input sent during the text screen never reaches the agent.
        Assert.Empty(phs.Input);
    }

    [Fact]
    public async Task PermissionIsAwaitedFromTheAgentAndTerminateConnectionEndsTheSession()
    {
        int port = Daemon.FreePort();
        using var daemon = new Daemon($"{{\"requirePermissionToConnect\":true,\"protocols\":[{{\"name\":\"TCP\",\"enabled\":true,\"port\":{port}}}]}}").Started();

        // With no agent the request waits, marked as waiting, for an agent to ask.
        using var first = new Viewer(port);
        // M marks the request as waiting for permission.
        first.WaitFor('M');
        var phs = new ScreenPhs(Screen(100));
        // Registered only after PermissionAnswer is set, so the first request is answered true.
        await using var agent = await TestAgent.Start(daemon, "alice", phs: phs, register: false);
        agent.Pha.PermissionAnswer = true;
        await daemon.Client.RegisterAgentAsync(agent.Registration);
        Assert.True(agent.Pha.WaitFor<StatusUpdateMessage>("StatusUpdate").Waiting);
        agent.Pha.WaitFor<PermissionToConnectMessage>("RequestPermissionToConnect");
        first.WaitFor('C');
        Assert.Equal(phs.Screen, first.Data());

        // TerminateConnection ends the running session with its reason.
        await daemon.Client.TerminateConnectionAsync(new HResult { Scode = 0x1234 });
        first.WaitForEnd();
        // The E record holds the reason as eight hex digits.
        Assert.Equal("0x00001234", Encoding.ASCII.GetString(first.Records.Last(r => r.Tag == 'E').Payload));
        agent.Pha.WaitFor<ClientApplicationDisconnectedMessage>("ClientApplicationDisconnected");

        // Denied: the viewer gets the error and the session ends without screen data.
        agent.Pha.PermissionAnswer = false;
        // Counts taken now, so the checks below see only the second viewer.
        int asked = agent.Pha.Received<PermissionToConnectMessage>("RequestPermissionToConnect").Count();
        int closed = agent.Pha.Received<UserNotificationMessage>("UserNotification").Count(n => n.Text == "Session closed.");
        using var second = new Viewer(port);
        second.WaitForEnd();
        Assert.Equal(asked + 1, agent.Pha.Received<PermissionToConnectMessage>("RequestPermissionToConnect").Count());
        Assert.Equal(PermissionDenied, Convert.ToInt32(Encoding.ASCII.GetString(second.Records.Single(r => r.Tag == 'E').Payload), 16));
        Assert.DoesNotContain(second.Records, r => r.Tag == 'D');
        Daemon.Until(() => agent.Pha.Received<UserNotificationMessage>("UserNotification").Count(n => n.Text == "Session closed.") == closed + 1, 10, "Session closed.");
    }

    [Fact]
    public async Task InputBeyondThe16KBufferEndsInputButClosingStillEndsTheSession()
    {
        using var daemon = new Daemon().Started();
        var phs = new ScreenPhs(Screen(100));
        await using var agent = await TestAgent.Start(daemon, "alice", phs: phs);
        using var viewer = new Viewer(daemon.ViewerPort);
        viewer.WaitFor('C');

        // 16381 bytes fill the buffer after the header; one more ends input reading.
        viewer.Send(Message(1, new string('a', 16381)));
        // 16381 + 3 header bytes = 16384, the whole buffer, so this message still arrives.
        Daemon.Until(() => phs.Input.Count == 1, 10, "the largest message");
        // 16382 + 3 = 16385 overflows the buffer: input stops here, and neither this message nor
        // anything after it reaches the agent.
        viewer.Send(Message(1, new string('b', 16382)));
        viewer.Send(Message(1, "late"));
        viewer.Send(new byte[100000]);
        Thread.Sleep(1000);
        Assert.Single(phs.Input);

        // Closing still ends the session, though input reading has stopped.
        viewer.Dispose();
        agent.Pha.WaitFor<ClientApplicationDisconnectedMessage>("ClientApplicationDisconnected");
    }

    [Fact]
    public async Task PauseShowsItsTextUntilItsOwnResumeBringsTheScreenBack()
    {
        using var daemon = new Daemon().Started();
        var phs = new ScreenPhs(Screen(3000));
        await using var agent = await TestAgent.Start(daemon, "alice", phs: phs);
        using var viewer = new Viewer(daemon.ViewerPort);
        viewer.WaitFor('C');

        // The fourth number, 7, is the pause's ID, which R must repeat; the words after it are
        // shown.
        viewer.Send('Z', "1 31 31 7 Lunch break");
        Daemon.Until(() => viewer.Records.Count(r => r.Tag == 'C') == 2, 15, "the text screen");
        int paused = viewer.Index('X');
        Assert.Contains("Lunch break", Encoding.ASCII.GetString(viewer.Data(after: paused)));

        // Only the resume of the pause's own ID ends it; the time paused is told with the screen.
        viewer.Send('R', "99");
        // Wrong ID: after 1.5 s no new screen has come.
        Thread.Sleep(1500);
        Assert.Equal(2, viewer.Records.Count(r => r.Tag == 'C'));
        viewer.Send('R', "7");
        Daemon.Until(() => viewer.Records.Count(r => r.Tag == 'C') == 3, 15, "the screen again");
        int resumed = viewer.Records.FindLastIndex(r => r.Tag == 'X');
        Assert.Equal(phs.Screen, viewer.Data(after: resumed));
        // The Z after the resume carries the time paused.
        Assert.Contains(viewer.Records.Skip(resumed), r => r.Tag == 'Z');
    }

    [Fact]
    public async Task ControlIdReachesTheAgentAndAMalformedRecordEndsTheSession()
    {
        using var daemon = new Daemon().Started();
        var phs = new ScreenPhs(Screen(100));
        await using var agent = await TestAgent.Start(daemon, "alice", phs: phs);
        using var viewer = new Viewer(daemon.ViewerPort);
        viewer.WaitFor('C');

        var id = Guid.NewGuid();
        viewer.Send('F', id.ToString());
        // The agent gets the GUID's bytes in .NET's own order, which new Guid(byte[]) reads back.
        agent.Pha.WaitFor<FyiMedControlIdMessage>("FyiMedControlId", m => m.IsGuid && new Guid(m.ControlIdGuid.ToByteArray()) == id);
        // An unknown tag ends the session; the reader sees the connection close.
        viewer.Send('?', "");
        viewer.WaitForEnd();
        agent.Pha.WaitFor<ClientApplicationDisconnectedMessage>("ClientApplicationDisconnected");
        Daemon.Until(() => phs.Stopped, 10, "StopDisplayCapture");
    }

    [Fact]
    public async Task ACaptureThatFailsToBeginOrRestartEndsWithItsSessionAndLeavesNoAgentCapturing()
    {
        using var daemon = new Daemon().Started();
        // Fails makes BeginDisplayCapture answer a failure, so no screen ever comes.
        var broken = new ScreenPhs(Screen(100)) { Fails = true };
        await using (var agent = await TestAgent.Start(daemon, "alice", phs: broken))
        {
            // The session waits for a working capture, yet closing the viewer still ends it at once.
            using (var viewer = new Viewer(daemon.ViewerPort))
                Daemon.Until(() => broken.Begun, 10, "BeginDisplayCapture");
            // Disposing the viewer ends the session, though no capture is running.
            agent.Pha.WaitFor<ClientApplicationDisconnectedMessage>("ClientApplicationDisconnected");
            Daemon.Until(() => broken.Stopped, 10, "StopDisplayCapture");
            await daemon.Client.UnregisterAgentAsync(agent.Registration);
        }

        // A failed restart on a new active agent ends the capture once the old agent's read ends; a
        // later agent is not made to capture for it.
        await using var bob = await TestAgent.Start(daemon, "bob", phs: new ScreenPhs(Screen(100)));
        using var second = new Viewer(daemon.ViewerPort);
        second.WaitFor('C');
        var failing = new ScreenPhs(Screen(100)) { Fails = true };
        await using var carol = await TestAgent.Start(daemon, "carol", phs: failing);
        // Begun shows the capture was restarted on carol, the new active agent, and that failed.
        Assert.True(failing.Begun);
        await daemon.Client.UnregisterAgentAsync(bob.Registration);
        // The failed capture stops once bob, whose read was still running, is gone.
        Daemon.Until(() => failing.Stopped, 10, "StopDisplayCapture of the failed restart");
        var late = new ScreenPhs(Screen(100));
        await using var dave = await TestAgent.Start(daemon, "dave", phs: late);
        // dave is not made to capture for the ended session.
        Assert.False(late.Begun);
        second.Dispose();
        dave.Pha.WaitFor<ClientApplicationDisconnectedMessage>("ClientApplicationDisconnected");
    }

    static byte[] Screen(int size)
    {
        byte[] screen = new byte[size];
        // Seeded by size, so the same size gives the same bytes every run.
        new Random(size).NextBytes(screen);
        return screen;
    }

    static byte[] Message(byte type, string payload)
    {
        byte[] data = Encoding.ASCII.GetBytes(payload);
        // A 3-byte header: the type, then the payload length as big-endian 16 bits.
        byte[] message = new byte[3 + data.Length];
        message[0] = type;
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(1), (ushort)data.Length);
        data.CopyTo(message, 3);
        return message;
    }

    /// <summary>
    /// A viewer over the socket: opens remote control, sends tagged records and collects the host's.
    /// </summary>
    sealed class Viewer : IDisposable
    {
        readonly TcpClient client_;
        readonly NetworkStream stream_;
        readonly List<(char Tag, byte[] Payload)> records_ = new();
        /// <summary>
        /// Set by the reader thread and read by WaitForEnd on the test's thread.
        /// </summary>
        volatile bool ended_;

        public Viewer(int port)
        {
            client_ = new TcpClient("127.0.0.1", port);
            stream_ = client_.GetStream();
            stream_.WriteByte(1);
            // A background thread, so a reader blocked on the socket does not keep the test run
            // alive.
            new Thread(Read) { IsBackground = true }.Start();
        }

        public List<(char Tag, byte[] Payload)> Records
        {
            get { lock (records_) return records_.ToList(); }
        }

        void Read()
        {
            try
            {
                byte[] header = new byte[5];
                while (true)
                {
                    stream_.ReadExactly(header);
                    // A 5-byte header: the tag, then the payload length as big-endian 32 bits.
                    byte[] payload = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1))];
                    stream_.ReadExactly(payload);
                    lock (records_)
                        records_.Add(((char)header[0], payload));
                }
            }
            catch (Exception)
            {
            }
            // Any read error, the host closing the connection included, ends reading and marks the
            // end.
            ended_ = true;
        }

        public void WaitFor(char tag) => Daemon.Until(() => Records.Any(r => r.Tag == tag), 15, $"record {tag}");

        public void WaitForEnd() => Daemon.Until(() => ended_, 15, "the end of the connection");

        public int Index(char tag) => Records.FindIndex(r => r.Tag == tag);

        /// <summary>
        /// The data of the first screen after record index <paramref name="after"/>.
        /// </summary>
        public byte[] Data(int after = 0) => Records.Skip(after).SkipWhile(r => r.Tag != 'D').TakeWhile(r => r.Tag != 'C')
            .Where(r => r.Tag == 'D').SelectMany(r => r.Payload).ToArray();

        public string Address => "127.0.0.1:" + ((System.Net.IPEndPoint)client_.Client.LocalEndPoint).Port;

        /// <summary>
        /// Sends input as a D record.
        /// </summary>
        public void Send(byte[] data) => Send('D', data);

        public void Send(char tag, string words) => Send(tag, Encoding.ASCII.GetBytes(words));

        void Send(char tag, byte[] payload)
        {
            byte[] header = new byte[5];
            header[0] = (byte)tag;
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1), payload.Length);
            stream_.Write(header.Concat(payload).ToArray());
        }

        public void Dispose() => client_.Dispose();
    }

    /// <summary>
    /// The agent's screen capture: a checkpoint, the screen in chunks of the asked size, screen
    /// complete, then nothing until a refresh; records the viewer input it is given.
    /// </summary>
    sealed class ScreenPhs : PhsService.PhsServiceBase
    {
        /// <summary>
        /// Released by BeginDisplayCapture and by each refresh; each release lets one screen be
        /// read.
        /// </summary>
        readonly SemaphoreSlim refreshed_ = new(0);
        /// <summary>
        /// -1 means no screen is being sent and the next read waits for a release.
        /// </summary>
        int position_ = -1;

        public ScreenPhs(byte[] screen)
        {
            Screen = screen;
        }

        public byte[] Screen { get; }
        public System.Collections.Concurrent.ConcurrentQueue<byte[]> Input { get; } = new();
        public bool Stopped { get; private set; }
        public bool Fails { get; init; }
        public bool Begun { get; private set; }

        public override Task<Empty> OnConstruction(PhsServiceConstructMessage request, ServerCallContext context) => Task.FromResult(new Empty());
        public override Task<gRPCActualProtocol> ActualProtocol(Empty request, ServerCallContext context) => Task.FromResult(new gRPCActualProtocol { Protocol = 2 });
        public override Task<gRPCCapturingProfile> CurrentCapturingProfile(Empty request, ServerCallContext context) => Task.FromResult(new gRPCCapturingProfile());
        public override Task<gRPCProcessMessageResult> LastError(Empty request, ServerCallContext context) => Task.FromResult(new gRPCProcessMessageResult { Result = gRPCprxcap_errors.PrxcapErrClosed });

        public override Task<HResult> BeginDisplayCapture(BeginDisplayCaptureMessage request, ServerCallContext context)
        {
            Begun = true;
            if (Fails)
                return Task.FromResult(new HResult { Scode = unchecked((int)0x80004005) });
            // A failed begin releases nothing, so ReadScreenData waits until its call is
            // cancelled.
            refreshed_.Release();
            return Task.FromResult(new HResult());
        }

        public override Task<Empty> RefreshDisplayCapture(Empty request, ServerCallContext context)
        {
            refreshed_.Release();
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> StopDisplayCapture(Empty request, ServerCallContext context)
        {
            Stopped = true;
            return Task.FromResult(new Empty());
        }

        public override Task<gRPCProcessMessageResult> ProcessMessage(ProcessDisplayCaptureMessage request, ServerCallContext context)
        {
            // Only Size bytes from Shift make the message; the rest of the buffer is not kept.
            Input.Enqueue(request.Buffer.Span.Slice(request.Shift, request.Size).ToArray());
            return Task.FromResult(new gRPCProcessMessageResult());
        }

        public override async Task<ScreenDataMessage> ReadScreenData(ScreenDataRequest request, ServerCallContext context)
        {
            if (position_ < 0)
            {
                // Cancelled with the call, so a waiting read ends when the daemon gives it up.
                await refreshed_.WaitAsync(context.CancellationToken);
                position_ = 0;
                return new ScreenDataMessage { Opcode = gRPCprxcap_opcode_t.PrxcapOpCheckpoint };
            }
            if (position_ == Screen.Length)
            {
                position_ = -1;
                return new ScreenDataMessage { Opcode = gRPCprxcap_opcode_t.PrxcapOpScreenCompleted };
            }
            // Each chunk is at most the BufferSize asked for; the last holds the rest.
            int size = Math.Min(request.BufferSize, Screen.Length - position_);
            var data = new ScreenDataMessage { Opcode = gRPCprxcap_opcode_t.PrxcapOpScreenData, Size = size, Data = ByteString.CopyFrom(Screen, position_, size) };
            position_ += size;
            return data;
        }
    }
}
