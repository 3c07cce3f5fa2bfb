using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace Phd.Tests;

public class ClipboardTests
{
    /// <summary>
    /// Clipboard format numbers as the agent and the daemon pass them in gRPCFormatEtc.Format.
    /// </summary>
    const int Text = 1;
    const int UnicodeText = 13;
    const int FileContents = 49157;

    [Fact]
    public async Task ViewerAndAgentExchangeClipboardTextAndFiles()
    {
        using var daemon = new Daemon().Started();
        var cla = new ClipboardAgent();
        await using var agent = await TestAgent.Start(daemon, "alice", phcla: cla);
        // alice is a real user, so change events are turned on for her agent.
        Assert.True(cla.WaitFor<BoolValue>("EnableContentsChangedEvents").Value);
        using var viewer = new ClipboardViewer(daemon);

        // The viewer's text is offered to the agent without its data, which RenderData then brings.
        viewer.Send("hello\nviewer");
        // The offer carries the formats with empty data; the bytes come only when RenderData asks
        // for one.
        var offered = cla.WaitFor<gRPCDataObject>("DelayRenderDataObject");
        Assert.Equal(new[] { UnicodeText, Text }, offered.Formats.Select(f => f.Format));
        Assert.All(offered.Formats, f => Assert.True(f.Data.IsEmpty));
        // The viewer's LF becomes CRLF and a NUL ends the UTF-16 text: "hello\nviewer" renders as
        // "hello\r\nviewer\0".
        Assert.Equal("hello\r\nviewer\0", Encoding.Unicode.GetString(Render(daemon, offered.Formats[0])));

        // The agent's clipboard reaches the viewer: its text, then its file read in chunks.
        byte[] contents = new byte[10000];
        // Random bytes make any lost, repeated or reordered chunk change the result.
        Random.Shared.NextBytes(contents);
        string file = Path.Combine(daemon.Home, "clip.bin");
        File.WriteAllBytes(file, contents);
        // Each FileContents format carries the file's path as UTF-16 and its index in the list.
        cla.Clipboard = new[] { UnicodeTextFormat("agent\r\ntext\0"), FileFormat(file, 0) };
        await new PhClsService.PhClsServiceClient(daemon.Channel).ClipboardContentsChangedAsync(new Empty());
        // On the way to the viewer, CRLF becomes LF, the trailing NUL is dropped and the text is
        // sent as UTF-8.
        Assert.Equal("agent\ntext", Encoding.UTF8.GetString(viewer.Receive()));
        // The whole file arrives as one viewer message, however many reads it took.
        Assert.Equal(contents, viewer.Receive());
        var reads = cla.Received<FileStreamReadMessage>("ReadFromFileStream").ToList();
        // 10000 bytes in reads of at most 4096 take at least three reads, so no single read may
        // hold the whole file.
        Assert.True(reads.Count > 1 && reads.All(r => r.BufferSize <= 4096));
        // The stream the reads used is closed once the file has been sent.
        cla.WaitFor<gRPCFileStream>("CloseFileStream", s => s.Id == reads[0].Stream.Id);
    }

    [Fact]
    public async Task TextFormatsAndLineEndingsBothWays()
    {
        using var daemon = new Daemon().Started();
        var cla = new ClipboardAgent();
        await using var agent = await TestAgent.Start(daemon, "alice", phcla: cla);
        using var viewer = new ClipboardViewer(daemon);
        var phcls = new PhClsService.PhClsServiceClient(daemon.Channel);

        // Viewer text is held with CRLF line endings and a NUL, as UTF-16 and as ASCII.
        viewer.Send("café\r\nb\nc");
        var offered = cla.WaitFor<gRPCDataObject>("DelayRenderDataObject");
        // "b\nc" gains a CR but the existing CRLF is not doubled: 9 characters become 11 with the
        // NUL.
        Assert.Equal("café\r\nb\r\nc\0", Encoding.Unicode.GetString(Render(daemon, offered.Formats.Single(f => f.Format == UnicodeText))));
        // The Text format is ASCII, so 'é' becomes '?' there.
        Assert.Equal("caf?\r\nb\r\nc\0", Encoding.ASCII.GetString(Render(daemon, offered.Formats.Single(f => f.Format == Text))));

        // UnicodeText is preferred over Text; Text alone is ASCII, so other bytes become '?'.
        cla.Clipboard = new[] { UnicodeTextFormat("é one\r\ntwo\0"), new gRPCFormatEtc { Format = Text, Data = ByteString.CopyFrom(Encoding.ASCII.GetBytes("ascii\0")), Local = true } };
        // With both formats offered, only the UnicodeText one is sent; "ascii" never reaches the
        // viewer, or the next Receive would get it.
        await phcls.ClipboardContentsChangedAsync(new Empty());
        Assert.Equal("é one\ntwo", Encoding.UTF8.GetString(viewer.Receive()));
        // Latin1 'é' is the single byte 0xE9, outside ASCII, so it arrives as '?'.
        cla.Clipboard = new[] { new gRPCFormatEtc { Format = Text, Data = ByteString.CopyFrom(Encoding.Latin1.GetBytes("caf\u00e9\r\nx\0")), Local = true } };
        await phcls.ClipboardContentsChangedAsync(new Empty());
        Assert.Equal("caf?\nx", Encoding.UTF8.GetString(viewer.Receive()));

        // The viewer's clipboard ends with its connection.
        viewer.Dispose();
        // Polled because the daemon drops the viewer's offer only once it sees the connection
        // close.
        Daemon.Until(() => phcls.RenderData(offered.Formats[0]).Data.IsEmpty, 10, "RenderData of the closed viewer's text to be empty");
    }

    [Fact]
    public async Task FileContentsAreStreamedInTurnAndAMissingFileIsSkipped()
    {
        using var daemon = new Daemon().Started();
        // Logs at Info so the BeginEnumData failure checked below is written.
        await daemon.Client.SetLoggingAsync(new LoggingParameters { Level = LogLevel.Info });
        var cla = new ClipboardAgent();
        await using var agent = await TestAgent.Start(daemon, "alice", phcla: cla);
        using var viewer = new ClipboardViewer(daemon);
        string first = Path.Combine(daemon.Home, "first.txt"), second = Path.Combine(daemon.Home, "second.txt");
        File.WriteAllText(first, "first file");
        File.WriteAllText(second, "second file");

        // The agent reads at most 4 bytes at a time; only the bytes read are streamed.
        cla.ReadLimit = 4;
        // "first file" is 10 bytes, so with ReadLimit 4 it is read as 4 + 4 + 2; short reads must
        // neither pad nor cut the message.
        cla.Clipboard = new[] { FileFormat(first, 0), FileFormat(Path.Combine(daemon.Home, "missing.txt"), 1), FileFormat(second, 2) };
        await new PhClsService.PhClsServiceClient(daemon.Channel).ClipboardContentsChangedAsync(new Empty());
        Assert.Equal("first file", Encoding.UTF8.GetString(viewer.Receive()));
        Assert.Equal("second file", Encoding.UTF8.GetString(viewer.Receive()));
        // The missing file at index 1 is only logged; the file at index 2 still arrived above.
        Assert.Contains("BeginEnumData failed 0x80070002", File.ReadAllText(daemon.LogFile));
        // Only the two existing files had streams opened, so exactly two closes are expected.
        Daemon.Until(() => cla.Received<gRPCFileStream>("CloseFileStream").Count() == 2, 10, "both streams closed");
    }

    [Fact]
    public async Task WithoutAnActiveAgentNothingBreaksAndTheDaemonLogsWhy()
    {
        using var daemon = new Daemon().Started();
        await daemon.Client.SetLoggingAsync(new LoggingParameters { Level = LogLevel.Info });
        var phcls = new PhClsService.PhClsServiceClient(daemon.Channel);
        using var viewer = new ClipboardViewer(daemon);

        viewer.Send("nobody to paste");
        // Polled: with no agent the offer goes nowhere, and only the log shows it.
        Daemon.Until(() => File.ReadAllText(daemon.LogFile).Contains("DelayRenderDataObject can't create rpc client, no active agent"), 10, "the log of the lost offer");
        await phcls.ClipboardContentsChangedAsync(new Empty());
        Assert.Contains("CaptureLocalClipboard can't create rpc client, no active agent", File.ReadAllText(daemon.LogFile));
        // With nothing offered, RenderData answers with empty data rather than an error.
        Assert.True((await phcls.RenderDataAsync(new gRPCFormatEtc { Format = UnicodeText })).Data.IsEmpty);

        // An agent of the system user is no real user: change events stay off for it.
        var rootCla = new ClipboardAgent();
        await using (var root = await TestAgent.Start(daemon, "root", phcla: rootCla))
        {
            // root is the system user, so its agent is told false.
            Assert.False(rootCla.WaitFor<BoolValue>("EnableContentsChangedEvents").Value);
            await daemon.Client.UnregisterAgentAsync(root.Registration);
        }

        // Once a real agent is there, the same viewer's next text reaches it.
        var cla = new ClipboardAgent();
        await using var agent = await TestAgent.Start(daemon, "alice", phcla: cla);
        // Matches on true, so the text below is sent only once events are on.
        cla.WaitFor<BoolValue>("EnableContentsChangedEvents", e => e.Value);
        viewer.Send("now pasted");
        var offered = cla.WaitFor<gRPCDataObject>("DelayRenderDataObject");
        // Formats[0] is UnicodeText, which the offer lists first.
        Assert.Equal("now pasted\0", Encoding.Unicode.GetString(Render(daemon, offered.Formats[0])));
    }

    static gRPCFormatEtc UnicodeTextFormat(string text) => new() { Format = UnicodeText, Data = ByteString.CopyFrom(Encoding.Unicode.GetBytes(text)), Local = true };

    static gRPCFormatEtc FileFormat(string file, int index) => new() { Format = FileContents, Index = index, Data = ByteString.CopyFrom(Encoding.Unicode.GetBytes(file)), Local = true };

    /// <summary>
    /// Asks the daemon to render an offered format, as a paste does, until its data is there (the
    /// daemon takes the offer only once DelayRenderDataObject has returned).
    /// </summary>
    static byte[] Render(Daemon daemon, gRPCFormatEtc format)
    {
        var phcls = new PhClsService.PhClsServiceClient(daemon.Channel);
        byte[] data = null;
        // data is set inside the condition, so the last, non-empty result is the one returned.
        Daemon.Until(() => (data = phcls.RenderData(format).Data.ToByteArray()).Length > 0, 10, "RenderData");
        return data;
    }
}

/// <summary>
/// A clipboard viewer: opens application 2 and exchanges messages of a 4-byte big-endian length and
/// the bytes.
/// </summary>
sealed class ClipboardViewer : IDisposable
{
    readonly TcpClient client_;
    readonly NetworkStream stream_;

    public ClipboardViewer(Daemon daemon)
    {
        client_ = new TcpClient("127.0.0.1", daemon.ViewerPort);
        stream_ = client_.GetStream();
        // A missing message fails the test after 15 seconds instead of hanging it.
        stream_.ReadTimeout = 15000;
        // The first byte picks the application; 2 is the clipboard.
        stream_.WriteByte(2);
    }

    public void Send(string text)
    {
        byte[] message = Encoding.UTF8.GetBytes(text);
        byte[] header = new byte[4];
        // The length counts UTF-8 bytes, not characters: "café" is 5.
        BinaryPrimitives.WriteInt32BigEndian(header, message.Length);
        stream_.Write(header);
        stream_.Write(message);
    }

    public byte[] Receive()
    {
        byte[] header = new byte[4];
        stream_.ReadExactly(header);
        byte[] message = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
        stream_.ReadExactly(message);
        return message;
    }

    public void Dispose() => client_.Dispose();
}

/// <summary>
/// The agent's clipboard side: records every call, serves Clipboard as its clipboard and reads real
/// files for FileContents.
/// </summary>
public class ClipboardAgent : PhClaService.PhClaServiceBase
{
    /// <summary>
    /// Open files by stream id, from GetReadStreamForFile until CloseFileStream.
    /// </summary>
    readonly ConcurrentDictionary<uint, FileStream> streams_ = new();
    int nextStream_;

    public ConcurrentQueue<(string Call, IMessage Message)> Calls { get; } = new();
    public gRPCFormatEtc[] Clipboard { get; set; } = Array.Empty<gRPCFormatEtc>();
    /// <summary>
    /// uint.MaxValue leaves the request's BufferSize as the only limit.
    /// </summary>
    public uint ReadLimit { get; set; } = uint.MaxValue;

    /// <summary>
    /// Casts to T, so T must be the message type recorded for that call.
    /// </summary>
    public IEnumerable<T> Received<T>(string call) where T : IMessage => Calls.Where(c => c.Call == call).Select(c => (T)c.Message);

    public T WaitFor<T>(string call, Func<T, bool> match = null, int seconds = 15) where T : IMessage
    {
        T found = default;
        // Searches every call recorded so far, so one made before WaitFor still matches; pass
        // match to wait for a later one.
        Daemon.Until(() => (found = Received<T>(call).FirstOrDefault(m => match == null || match(m))) != null, seconds, call);
        return found;
    }

    public override Task<Empty> EnableContentsChangedEvents(BoolValue request, ServerCallContext context)
    {
        Calls.Enqueue(("EnableContentsChangedEvents", request));
        return Task.FromResult(new Empty());
    }

    public override Task<gRPCDataObject> CaptureLocalClipboard(Empty request, ServerCallContext context)
    {
        Calls.Enqueue(("CaptureLocalClipboard", request));
        var data = new gRPCDataObject();
        data.Formats.Add(Clipboard);
        return Task.FromResult(data);
    }

    public override Task<Empty> DelayRenderDataObject(gRPCDataObject request, ServerCallContext context)
    {
        Calls.Enqueue(("DelayRenderDataObject", request));
        return Task.FromResult(new Empty());
    }

    public override Task<gRPCFileSystemInfo> GetFileSystemInfo(StringValue request, ServerCallContext context)
    {
        Calls.Enqueue(("GetFileSystemInfo", request));
        var info = new FileInfo(request.Value);
        if (!info.Exists)
            throw new RpcException(new Status(StatusCode.NotFound, request.Value));
        return Task.FromResult(new gRPCFileSystemInfo { Name = info.Name, Length = info.Length });
    }

    public override Task<gRPCFileStream> GetReadStreamForFile(StringValue request, ServerCallContext context)
    {
        Calls.Enqueue(("GetReadStreamForFile", request));
        // Ids start at 1 and are never reused.
        var stream = new gRPCFileStream { Id = (uint)Interlocked.Increment(ref nextStream_) };
        // OpenRead throws for a missing file, which fails the call.
        streams_[stream.Id] = File.OpenRead(request.Value);
        return Task.FromResult(stream);
    }

    public override async Task<FileDataMessage> ReadFromFileStream(FileStreamReadMessage request, ServerCallContext context)
    {
        Calls.Enqueue(("ReadFromFileStream", request));
        byte[] buffer = new byte[Math.Min(request.BufferSize, ReadLimit)];
        // May return fewer bytes than asked, and 0 at the end of the file.
        int read = await streams_[request.Stream.Id].ReadAsync(buffer);
        return new FileDataMessage { Size = read, Data = ByteString.CopyFrom(buffer, 0, read) };
    }

    public override Task<Empty> CloseFileStream(gRPCFileStream request, ServerCallContext context)
    {
        Calls.Enqueue(("CloseFileStream", request));
        // TryRemove makes a repeated or unknown close a no-op.
        if (streams_.TryRemove(request.Id, out FileStream file))
            file.Dispose();
        return Task.FromResult(new Empty());
    }
}
