using System;
using System.Threading;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Host.PhSettings;

namespace Phd
{
    /// <summary>
    /// Capture operation codes, numbered as gRPCprxcap_opcode_t.
    /// </summary>
    public enum prxcap_opcode_t
    {
        /// <summary>
        /// RCScreenData converts gRPCprxcap_opcode_t values to this enum by number, so these values
        /// must stay equal to the gRPC ones.
        /// </summary>
        PRXCAP_OP_NONE = 0,
        PRXCAP_OP_ERROR = 1,
        PRXCAP_OP_CHECKPOINT = 2,
        PRXCAP_OP_SCREEN_DATA = 3,
        PRXCAP_OP_SCREEN_COMPLETED = 4
    }

    /// <summary>
    /// Capture errors, numbered as gRPCprxcap_errors.
    /// </summary>
    public enum prxcap_error_t
    {
        PRXCAP_ERR_NONE = 0,
        /// <summary>
        /// LastError casts the agent's result by number, so these values must match
        /// gRPCprxcap_errors; any other number arrives as an unnamed value.
        /// </summary>
        PRXCAP_ERR_SYSTEM = 1001,
        PRXCAP_ERR_CAPTURING = 1002,
        PRXCAP_ERR_CLOSED = 1003,
        PRXCAP_BAD_PARAMS = 1004
    }

    /// <summary>
    /// Screen capture through an agent's PhsService: one member per RPC. Calls that can block on
    /// the agent take cancellationTokenSource_'s token.
    /// </summary>
    public class RCMacNativeCapturing
    {
        /// <summary>
        /// Public and replaceable. Once cancelled, a source stays cancelled, so RCScreenData puts
        /// in a new one before calling StopDisplayCapture after a stop.
        /// </summary>
        public CancellationTokenSource cancellationTokenSource_ = new CancellationTokenSource();

        public RCMacNativeCapturing(int bufferSize, UserAgentRecord agent)
        {
            Agent = agent;
            client_ = new PhsService.PhsServiceClient(agent.Channel);
            // Every instance announces itself to the agent first. If the agent does not answer
            // within 10 seconds, the gRPC call throws and the constructor fails with it.
            client_.OnConstruction(new PhsServiceConstructMessage { ScreenBufferSize = bufferSize }, deadline: DateTime.UtcNow.AddSeconds(10));
        }

        public UserAgentRecord Agent { get; private set; }

        public int ActualProtocol
        {
            get { return client_.ActualProtocol(new Empty(), deadline: DateTime.UtcNow.AddSeconds(10)).Protocol; }
        }

        public CapturingProfile CurrentCapturingProfile
        {
            get { return FromGrpc(client_.CurrentCapturingProfile(new Empty(), deadline: DateTime.UtcNow.AddSeconds(10))); }
        }

        public prxcap_error_t LastError
        {
            get { return (prxcap_error_t)(int)client_.LastError(new Empty(), deadline: DateTime.UtcNow.AddSeconds(10)).Result; }
        }

        public bool BeginDisplayCapture(CapturingProfile profile, bool wakeScreen)
        {
            // Only a status code of 0 counts as started. This call gets 30 seconds instead of 10,
            // and the token can also cut it short.
            return client_.BeginDisplayCapture(new BeginDisplayCaptureMessage { Profile = ToGrpc(profile), WakeScreen = wakeScreen },
                deadline: DateTime.UtcNow.AddSeconds(30), cancellationToken: cancellationTokenSource_.Token).Scode == 0;
        }

        public void RefreshDisplayCapture()
        {
            client_.RefreshDisplayCapture(new Empty(), deadline: DateTime.UtcNow.AddSeconds(10));
        }

        public void RefreshCapturingProfile(CapturingProfile profile)
        {
            client_.RefreshCapturingProfile(ToGrpc(profile), deadline: DateTime.UtcNow.AddSeconds(10));
        }

        public void ProcessMessage(byte[] buffer, int shift, int size, int headerSize)
        {
            // Only the first size bytes of buffer are copied into the message; shift and
            // headerSize are passed through as given.
            client_.ProcessMessage(new ProcessDisplayCaptureMessage { Buffer = ByteString.CopyFrom(buffer, 0, size), Shift = shift, Size = size, HeaderSize = headerSize },
                deadline: DateTime.UtcNow.AddSeconds(10));
        }

        /// <summary>
        /// Blocks until the agent has the next piece of screen data, or until cancelled.
        /// </summary>
        public gRPCprxcap_opcode_t ReadScreenData(byte[] buffer, int offset, int count, out int readSize)
        {
            // No deadline, so only the token ends this wait.
            ScreenDataMessage data = client_.ReadScreenData(new ScreenDataRequest { BufferSize = count }, cancellationToken: cancellationTokenSource_.Token);
            // readSize is the smallest of the size the agent reports, the requested count and the
            // bytes actually received. For example, Size 20000, count 16384 and 16384 bytes
            // received give 16384. offset + count must lie within buffer, or the Span constructor
            // throws.
            readSize = Math.Min(data.Size, Math.Min(count, data.Data.Length));
            data.Data.Span.Slice(0, readSize).CopyTo(new Span<byte>(buffer, offset, readSize));
            return data.Opcode;
        }

        public void StopDisplayCapture()
        {
            client_.StopDisplayCapture(new Empty(), deadline: DateTime.UtcNow.AddSeconds(10), cancellationToken: cancellationTokenSource_.Token);
        }

        private static gRPCCapturingProfile ToGrpc(CapturingProfile profile)
        {
            // ImageType is converted by number, so the two enums must share their numbering. A
            // null nested profile leaves the message's Profile unset.
            gRPCCapturingProfile result = new gRPCCapturingProfile { Key = profile.Key, ImageType = (gRPCUserModeImageType)(int)profile.ImageType, Compression = profile.CompressionRate };
            UserModeProfile p = profile.Profile;
            if (p != null)
            {
                result.Profile = new gRPCUserModeProfile
                {
                    Key = p.Key ?? "", Description = p.Description ?? "", ImageType = p.ImageType, ImageQuality = p.ImageQuality,
                    ForegroundPollingFrequency = p.ForegroundPollingFrequency, BackgroundPollingFrequency = p.BackgroundPollingFrequency,
                    CaptureFrequency = p.CaptureFrequency, BandwidthLimit = p.BandwidthLimit
                };
            }
            return result;
        }

        private static CapturingProfile FromGrpc(gRPCCapturingProfile profile)
        {
            gRPCUserModeProfile p = profile.Profile;
            // Only the nested profile is read back; the outer Key, ImageType and Compression of
            // the message are not used.
            if (p == null)
                return new CapturingProfile((UserModeProfile)null);
            return new CapturingProfile(new UserModeProfile(p.Description, p.ImageType, p.ImageQuality, p.ForegroundPollingFrequency,
                p.BackgroundPollingFrequency, p.CaptureFrequency, p.BandwidthLimit, p.Key));
        }

        private PhsService.PhsServiceClient client_;
    }
}
