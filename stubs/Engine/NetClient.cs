// Stand-in for the host engine's transport client library (Proxy.Mono.Transport.EvvorioNetClient):
// a remote-control client over the viewer's TCP socket in place of the gateway and viewer wire
// protocol. Both ways the bytes are small tagged records: one tag byte, a 4-byte big-endian length,
// then the payload. The viewer's D records carry its input; its other records are requests, their
// payload ASCII words: Z pause time (flags textAttributes whitespaceAttributes pauseID text...),
// R resume time (pauseID), A autocheckpoint (intervalMs outputBytes), Q screen parameters (override
// imageQuality fgFreq bgFreq captureFreq bandwidthLimit), F FYI control id (a GUID or a number).
// Any other record, or words that do not parse, is a wire-protocol failure.
using System.Buffers.Binary;
using System.IO.Pipelines;
using System.Net.Sockets;
using System.Text;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Transport.EvvorioNetClient.Asf;

namespace Proxy.Mono.Transport.EvvorioNetClient
{
    public class DisconnectedEventArgs : EventArgs
    {
    }

    public class ErrorEventArgs : EventArgs
    {
    }

    public class WireProtocolRequestAutocheckpoint : EventArgs
    {
        public WireProtocolRequestAutocheckpoint(uint intervalMs, ulong outputBytes)
        {
            IntervalMs = intervalMs;
            OutputBytes = outputBytes;
        }

        public uint IntervalMs { get; }
        public ulong OutputBytes { get; }
    }

    public class WireProtocolPauseTime : EventArgs
    {
        public enum PauseFlags
        {
            Paused = 1
        }

        public WireProtocolPauseTime(int flags, byte textAttributes, byte whitespaceAttributes, long pauseID, string message)
        {
            Flags = flags;
            TextAttributes = textAttributes;
            WhitespaceAttributes = whitespaceAttributes;
            PauseID = pauseID;
            Message = message;
        }

        public int Flags { get; }
        public byte TextAttributes { get; }
        public byte WhitespaceAttributes { get; }
        public long PauseID { get; }
        public string Message { get; }
    }

    public class WireProtocolResumeTime : EventArgs
    {
        public WireProtocolResumeTime(long pauseID)
        {
            PauseID = pauseID;
        }

        public long PauseID { get; }
    }

    public class WireProtocolScreenParameters : EventArgs
    {
        public bool OverrideHostSettings { get; set; }
        public int ImageQuality { get; set; }
        public int FgFreq { get; set; }
        public int BgFreq { get; set; }
        public int CaptureFreq { get; set; }
        public int BandwidthLimit { get; set; }
    }

    public class WireProtocolFyiControlIdEventArgs : EventArgs
    {
        public bool IsGuid { get; set; }
        public Guid ControlIdGuid { get; set; }
        public long ControlId { get; set; }
    }

    public class WireProtocolViewerEnteredJointArgs : EventArgs
    {
        public WireProtocolViewerEnteredJointArgs(Guid appId, Guid wksId, Guid processId, int typeFlags, string displayName, string authenticatedName, string protocol, string address)
        {
            AppIdIsGuid = true;
            AppId_Guid = appId;
            WksId = wksId;
            ProcessId = processId;
            TypeFlags = typeFlags;
            DisplayName = displayName;
            AuthenticatedName = authenticatedName;
            Protocol = protocol;
            Address = address;
        }

        public WireProtocolViewerEnteredJointArgs(long appId, int typeFlags, Guid wksId, Guid processId, string displayName, string authenticatedName, string protocol, string address)
            : this(Guid.Empty, wksId, processId, typeFlags, displayName, authenticatedName, protocol, address)
        {
            AppIdIsGuid = false;
            AppId_I64 = appId;
        }

        public bool AppIdIsGuid { get; private set; }
        public Guid AppId_Guid { get; }
        public long AppId_I64 { get; private set; }
        public Guid WksId { get; }
        public Guid ProcessId { get; }
        public int TypeFlags { get; }
        public string DisplayName { get; }
        public string AuthenticatedName { get; }
        public string Protocol { get; }
        public string Address { get; }
    }

    public class WireProtocolViewerLeftJointArgs : WireProtocolViewerEnteredJointArgs
    {
        public WireProtocolViewerLeftJointArgs(WireProtocolViewerEnteredJointArgs viewer)
            : base(viewer.AppId_Guid, viewer.WksId, viewer.ProcessId, viewer.TypeFlags, viewer.DisplayName, viewer.AuthenticatedName, viewer.Protocol, viewer.Address)
        {
        }
    }

    public enum ImageTypeOnWire
    {
        UMSC_JPEG = 1,
        UMSC_JPEG2000 = 2,
        UMSC_RAWIMAGE = 3,
        UMSC_PNG = 4,
        UMSC_RAWCOMPRESSED = 5,
        UMSC_YUV420_NOTROI = 6
    }

    public enum TransportProtocols
    {
        None,
        TCP
    }

    public static class WireUtilities
    {
        /// <summary>
        /// A 16-bit big-endian word at offset.
        /// </summary>
        public static ushort ReadWordData(byte[] buffer, int offset)
        {
            return (ushort)((buffer[offset] << 8) | buffer[offset + 1]);
        }
    }

    public class ConnectionPeer
    {
        public string DisplayName { get; set; } = "";
    }

    public class ClientConnection
    {
        public ConnectionPeer Peer { get; } = new ConnectionPeer();
        public string Application { get; set; } = "";
        public string Reference { get; set; } = "";
    }

    /// <summary>
    /// Checkpoint parameters a viewer asked for: a checkpoint after IntervalMs, or after
    /// OutputBytes of screen data (0 turns either off).
    /// </summary>
    public class CpParams
    {
        public CpParams(WireProtocolRequestAutocheckpoint request)
        {
            IntervalMs = request.IntervalMs;
            OutputBytes = request.OutputBytes;
        }

        public uint IntervalMs { get; }
        public ulong OutputBytes { get; }
    }

    /// <summary>
    /// Checkpoint and tick accounting: ticks count the hundredths of a second since the last
    /// evaluation, and a checkpoint is due when the viewer's interval or byte count is reached.
    /// </summary>
    public class CpState
    {
        public class CpEvalResults
        {
            public bool GenerateTicks { get; set; }
            public uint TickHundredthsOfSecond { get; set; }
            public bool GenerateTimePaused { get; set; }
            public uint TimePaused { get; set; }
            public bool GenerateTime { get; set; }
            public ulong TimeMilliseconds { get; set; }
            public bool GenerateCheckpoint { get; set; }
        }

        readonly object lock_ = new object();
        CpParams params_;
        DateTime lastTick_ = DateTime.UtcNow;
        DateTime lastCheckpoint_ = DateTime.UtcNow;
        DateTime? pausedSince_;
        ulong bytesSinceCheckpoint_;

        public CpEvalResults Start(CpParams cpParams, bool paused)
        {
            lock (lock_)
            {
                var res = Evaluate(false);
                params_ = cpParams;
                lastCheckpoint_ = DateTime.UtcNow;
                bytesSinceCheckpoint_ = 0;
                if (pausedSince_ != null && !paused)
                {
                    res.GenerateTimePaused = true;
                    res.TimePaused = (uint)(DateTime.UtcNow - pausedSince_.Value).TotalSeconds;
                }
                pausedSince_ = paused ? (pausedSince_ ?? DateTime.UtcNow) : null;
                res.GenerateTime = true;
                res.TimeMilliseconds = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                return res;
            }
        }

        public CpEvalResults Evaluate(bool ticks, bool checkpoint, bool idle)
        {
            lock (lock_)
            {
                var res = Evaluate(checkpoint);
                if (!ticks || idle)
                    res.GenerateTicks = false;
                return res;
            }
        }

        CpEvalResults Evaluate(bool checkpoint)
        {
            var now = DateTime.UtcNow;
            var res = new CpEvalResults();
            uint hundredths = (uint)((now - lastTick_).TotalMilliseconds / 10);
            lastTick_ = lastTick_.AddMilliseconds(hundredths * 10.0);
            res.TickHundredthsOfSecond = hundredths;
            res.GenerateTicks = hundredths > 0;
            if (checkpoint && params_ != null)
            {
                res.GenerateCheckpoint = (params_.IntervalMs != 0 && (now - lastCheckpoint_).TotalMilliseconds >= params_.IntervalMs)
                    || (params_.OutputBytes != 0 && bytesSinceCheckpoint_ >= params_.OutputBytes);
            }
            return res;
        }

        public void GotScreenComplete()
        {
            lock (lock_)
            {
                lastCheckpoint_ = DateTime.UtcNow;
                bytesSinceCheckpoint_ = 0;
            }
        }

        public void AddOutputBytes(ulong count)
        {
            lock (lock_)
                bytesSinceCheckpoint_ += count;
        }
    }

    /// <summary>
    /// A remote-control client over one viewer socket.
    /// </summary>
    public class ClientApplication
    {
        /// <summary>
        /// Tags of the records the host writes to the viewer.
        /// </summary>
        public enum RecordTag : byte
        {
            Data = (byte)'D',
            ShowMessage = (byte)'M',
            Error = (byte)'E',
            ActualProtocol = (byte)'P',
            MediumStart = (byte)'S',
            MediumStop = (byte)'X',
            ScreenComplete = (byte)'C',
            VersionDetail = (byte)'V',
            ApplicationOptions = (byte)'O',
            Tick = (byte)'T',
            TimePaused = (byte)'Z',
            Time = (byte)'t',
            ScreenParameters = (byte)'Q',
            WaitingForPermission = (byte)'W',
            StartIncoming = (byte)'I'
        }

        readonly Socket socket_;
        readonly NetworkStream stream_;
        readonly object writeLock_ = new object();
        // Unbounded, so the socket is read to its end (and Disconnected raised) even when nobody
        // reads the input any more.
        readonly Pipe input_ = new Pipe(new PipeOptions(pauseWriterThreshold: 0));
        ActiveUserRecord user_;
        WireProtocolViewerEnteredJointArgs viewer_;
        int closed_;
        int reading_;

        public event EventHandler<DisconnectedEventArgs> Disconnected;
        public event EventHandler<ErrorEventArgs> GeneralFailureError;
        public event EventHandler MediumStart;
        public event EventHandler RequestStart;
        public event EventHandler BeginReading;
        public event Action<IAsfMediumHandlerIncoming> MediumHandlerIncomingStopped;
        public event EventHandler<WireProtocolViewerEnteredJointArgs> ViewerEnteredJoint;
        public event EventHandler<WireProtocolViewerLeftJointArgs> ViewerLeftJoint;
        public event EventHandler<WireProtocolFyiControlIdEventArgs> FyiMedControlId;
        public event EventHandler<WireProtocolRequestAutocheckpoint> RequestAutocheckpoint;
        public event EventHandler<WireProtocolPauseTime> RequestPauseTime;
        public event EventHandler<WireProtocolResumeTime> RequestResumeTime;
        public event EventHandler<WireProtocolScreenParameters> RequestScreenParameters;

        public ClientApplication(Socket socket, NetworkStream stream)
        {
            socket_ = socket;
            stream_ = stream;
            CurrentConnection.Peer.DisplayName = socket.RemoteEndPoint?.ToString() ?? "";
            CurrentConnection.Application = "RemoteControl";
            OutgoingStream = new RecordStream(this);
            IncomingStream = input_.Reader.AsStream();
        }

        public ClientConnection CurrentConnection { get; } = new ClientConnection();
        public Stream OutgoingStream { get; private set; }
        public Stream IncomingStream { get; }
        public WireProtocolScreenParameters OverridenScreenParams { get; private set; }
        public int Bandwidth { get; private set; } = -1;

        /// <summary>
        /// The host is ready: the viewer has joined and its start request is raised; from now on
        /// the socket is read, and its end raises ViewerLeftJoint and Disconnected.
        /// </summary>
        public void LocalSinkAttached()
        {
            viewer_ = new WireProtocolViewerEnteredJointArgs(Guid.NewGuid(), Guid.Empty, Guid.NewGuid(), 1,
                CurrentConnection.Peer.DisplayName, CurrentConnection.Peer.DisplayName, "TCP", CurrentConnection.Peer.DisplayName);
            user_ = new ActiveUserRecord
            {
                AppIdIsGuid = true, AppId_Guid = viewer_.AppId_Guid, ProcessId = viewer_.ProcessId, TypeFlags = viewer_.TypeFlags,
                DisplayName = viewer_.DisplayName, AuthenticatedName = viewer_.AuthenticatedName, Protocol = viewer_.Protocol,
                Address = viewer_.Address, Gateway = CurrentConnection.Peer.DisplayName, ActiveServices = ActiveUserRecord.Services.VideoService
            };
            ActiveUsers.Instance.Add(user_);
            ViewerEnteredJoint?.Invoke(this, viewer_);
            Task.Run(ReadLoop);
            RequestStart?.Invoke(this, EventArgs.Empty);
        }

        async Task ReadLoop()
        {
            bool failed = false;
            try
            {
                byte[] header = new byte[5];
                while (await stream_.ReadAtLeastAsync(header, header.Length, false) == header.Length)
                {
                    byte[] payload = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1))];
                    await stream_.ReadExactlyAsync(payload);
                    if (header[0] == (byte)RecordTag.Data)
                    {
                        await input_.Writer.WriteAsync(payload);
                        continue;
                    }
                    string words = Encoding.ASCII.GetString(payload);
                    Action request = ParseRequest((char)header[0], words.Split(' '));
                    if (request == null)
                    {
                        Proxy.Debug.Log.WriteError("ClientApplication: wire-protocol failure, record {0} \"{1}\"", (char)header[0], words);
                        failed = true;
                        break;
                    }
                    request();
                }
            }
            catch (Exception)
            {
            }
            // The input ends first, so that a session stopped by the failure can join its reader.
            await input_.Writer.CompleteAsync();
            ActiveUsers.Instance.Remove(user_);
            ViewerLeftJoint?.Invoke(this, new WireProtocolViewerLeftJointArgs(viewer_));
            if (failed)
                GeneralFailureError?.Invoke(this, new ErrorEventArgs());
            Disconnected?.Invoke(this, new DisconnectedEventArgs());
        }

        /// <summary>
        /// The request a viewer's record makes, parsed from its words and raised when called; null
        /// when the tag is unknown or the words do not parse.
        /// </summary>
        Action ParseRequest(char tag, string[] words)
        {
            try
            {
                switch (tag)
                {
                    case 'Z':
                        var pause = new WireProtocolPauseTime(int.Parse(words[0]), byte.Parse(words[1]), byte.Parse(words[2]), long.Parse(words[3]), string.Join(" ", words.Skip(4)));
                        return () => RequestPauseTime?.Invoke(this, pause);
                    case 'R':
                        var resume = new WireProtocolResumeTime(long.Parse(words[0]));
                        return () => RequestResumeTime?.Invoke(this, resume);
                    case 'A':
                        var autocheckpoint = new WireProtocolRequestAutocheckpoint(uint.Parse(words[0]), ulong.Parse(words[1]));
                        return () => RequestAutocheckpoint?.Invoke(this, autocheckpoint);
                    case 'Q':
                        var screen = new WireProtocolScreenParameters { OverrideHostSettings = int.Parse(words[0]) != 0, ImageQuality = int.Parse(words[1]),
                            FgFreq = int.Parse(words[2]), BgFreq = int.Parse(words[3]), CaptureFreq = int.Parse(words[4]), BandwidthLimit = int.Parse(words[5]) };
                        return () =>
                        {
                            OverridenScreenParams = screen;
                            RequestScreenParameters?.Invoke(this, screen);
                        };
                    case 'F':
                        var controlId = new WireProtocolFyiControlIdEventArgs { IsGuid = Guid.TryParse(words[0], out Guid guid), ControlIdGuid = guid };
                        if (!controlId.IsGuid)
                            controlId.ControlId = long.Parse(words[0]);
                        return () => FyiMedControlId?.Invoke(this, controlId);
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
            {
            }
            return null;
        }

        public void Close(bool flag)
        {
            if (Interlocked.Exchange(ref closed_, 1) == 0)
            {
                try
                {
                    socket_.Shutdown(SocketShutdown.Both);
                }
                catch (Exception)
                {
                }
                stream_.Dispose();
            }
        }

        void SendRecord(RecordTag tag, byte[] payload)
        {
            lock (writeLock_)
            {
                byte[] header = new byte[5];
                header[0] = (byte)tag;
                System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1), payload.Length);
                stream_.Write(header);
                stream_.Write(payload);
            }
        }

        static byte[] Words(params ulong[] values) => Encoding.ASCII.GetBytes(string.Join(" ", values));

        /// <summary>
        /// Each start of the incoming medium is told to the viewer; reading the viewer's input
        /// begins with the first.
        /// </summary>
        public void RequestStartIncoming()
        {
            SendRecord(RecordTag.StartIncoming, Array.Empty<byte>());
            if (Interlocked.Exchange(ref reading_, 1) == 0)
                BeginReading?.Invoke(this, EventArgs.Empty);
        }

        public void SetWaitingForPermissionToConnect(bool waiting) => SendRecord(RecordTag.WaitingForPermission, new[] { (byte)(waiting ? 1 : 0) });
        public void SendSysFyiShowMessage(uint messageId, ushort arg, string text) => SendRecord(RecordTag.ShowMessage, Encoding.UTF8.GetBytes(string.Format("{0:X8} {1} {2}", messageId, arg, text)));
        /// <summary>
        /// An error is the host's last word: the connection ends after it.
        /// </summary>
        public void SendError(int error)
        {
            SendRecord(RecordTag.Error, Encoding.ASCII.GetBytes(string.Format("0x{0:X8}", error)));
            Close(false);
        }

        public void SendMediumControlFyiActualProtocol(ushort protocol) => SendRecord(RecordTag.ActualProtocol, Words(protocol));
        public void SendMediumStartSequence() => SendRecord(RecordTag.MediumStart, Array.Empty<byte>());
        public void SendMediumStopSequence() => SendRecord(RecordTag.MediumStop, Array.Empty<byte>());
        public void SendFyiScreenComplete() => SendRecord(RecordTag.ScreenComplete, Array.Empty<byte>());
        public void ResetOutgoingStream() => OutgoingStream = new RecordStream(this);
        public void SendSysFyiVersionDetail(ushort detailType, ushort osPlatformId, ushort[] version) => SendRecord(RecordTag.VersionDetail, Words(new ulong[] { detailType, osPlatformId }.Concat(version.Select(v => (ulong)v)).ToArray()));
        public void SendApplicationOptions(ASF_FYI_APPOPTIONS options) => SendRecord(RecordTag.ApplicationOptions, Encoding.ASCII.GetBytes(string.Join(" ", options.Options.Select(o => o.Option + "=" + o.Value))));
        public void SendTick(byte hundredths) => SendRecord(RecordTag.Tick, new[] { hundredths });
        public void SendSysFyiTimePaused(uint timePaused) => SendRecord(RecordTag.TimePaused, Words(timePaused));
        public void SendTime(ulong milliseconds) => SendRecord(RecordTag.Time, Words(milliseconds));
        public void SetBandwidth(int bandwidth) => Bandwidth = bandwidth;
        public void SendFyiActualScreenParameters(bool flag, uint imageType, uint imageQuality, uint captureFrequency, uint foregroundPollingFrequency, uint backgroundPollingFrequency, uint bandwidthLimit)
            => SendRecord(RecordTag.ScreenParameters, Words(imageType, imageQuality, captureFrequency, foregroundPollingFrequency, backgroundPollingFrequency, bandwidthLimit));

        /// <summary>
        /// Each write becomes one Data record.
        /// </summary>
        class RecordStream : Stream
        {
            readonly ClientApplication app_;

            public RecordStream(ClientApplication app)
            {
                app_ = app;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (count > 0)
                    app_.SendRecord(RecordTag.Data, buffer.AsSpan(offset, count).ToArray());
            }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}

namespace Proxy.Mono.Transport.EvvorioNetClient.Asf
{
    public struct APPOPTION
    {
        public APPOPTION(ushort option, uint value)
        {
            Option = option;
            Value = value;
        }

        public ushort Option;
        public uint Value;
    }

    public class ASF_FYI_APPOPTIONS
    {
        public ASF_FYI_APPOPTIONS(APPOPTION[] options)
        {
            Options = options;
        }

        public APPOPTION[] Options { get; }
    }

    public interface IAsfMediumHandlerIncoming
    {
    }
}

namespace Proxy.Mono.Transport.MsgServer
{
    /// <summary>
    /// One message record: fields by index.
    /// </summary>
    public class Record
    {
        public Dictionary<int, object> Fields { get; } = new Dictionary<int, object>();

        public void AddField(int fieldIndex, object value)
        {
            Fields[fieldIndex] = value;
        }
    }
}

namespace Proxy.Mono.Transport.Security
{
    public interface IDiffieHellmanEvvorio : IDisposable
    {
        bool Init(byte[] p, byte[] g, int l);
        byte[] CreateKeyExchange();
        byte[] DecryptKeyExchange(byte[] keyEx);
    }

    public interface IDiffieHellmanEvvorioFactory
    {
        IDiffieHellmanEvvorio Create();
    }
}
