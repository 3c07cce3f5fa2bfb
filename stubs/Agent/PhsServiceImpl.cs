// The agent stand-in's PhsService: screen capture stands in for a device by serving the bytes of
// the file given with --screen. A capture pass is a checkpoint, the file's bytes in chunks of the
// size the daemon asks for, and screen completed; the next pass starts on RefreshDisplayCapture.
// Viewer input (ProcessMessage) and the capturing profile calls are printed.
using System.Text;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Phd;

namespace PhdAgent
{
    public class PhsServiceImpl : PhsService.PhsServiceBase
    {
        /// <summary>
        /// The protocol number of the screen data, beside the text screen's 1.
        /// </summary>
        const int ScreenProtocol = 2;

        enum Step
        {
            Checkpoint,
            Data,
            Completed,
            Idle
        }

        // gRPC makes a service instance per call, so the capture lives in statics.
        static readonly object lock_ = new object();
        static readonly SemaphoreSlim changed_ = new SemaphoreSlim(0);
        static byte[] screen_ = Array.Empty<byte>();
        static int position_;
        static Step step_ = Step.Idle;
        static bool stopped_ = true;
        static gRPCprxcap_errors lastError_ = gRPCprxcap_errors.PrxcpaErrNone;
        static gRPCCapturingProfile profile_ = new gRPCCapturingProfile();

        static void Signal()
        {
            if (changed_.CurrentCount == 0)
                changed_.Release();
        }

        public override Task<Empty> OnConstruction(PhsServiceConstructMessage request, ServerCallContext context)
        {
            Agent.Print("OnConstruction", request);
            lock (lock_)
            {
                step_ = Step.Idle;
                stopped_ = true;
                lastError_ = gRPCprxcap_errors.PrxcpaErrNone;
            }
            return Task.FromResult(new Empty());
        }

        public override Task<HResult> BeginDisplayCapture(BeginDisplayCaptureMessage request, ServerCallContext context)
        {
            Agent.Print("BeginDisplayCapture", request);
            lock (lock_)
            {
                profile_ = request.Profile ?? new gRPCCapturingProfile();
                stopped_ = false;
                string file = Agent.Options["screen"];
                try
                {
                    screen_ = file != null ? File.ReadAllBytes(file) : throw new FileNotFoundException("no --screen file given");
                    lastError_ = gRPCprxcap_errors.PrxcpaErrNone;
                    position_ = 0;
                    step_ = Step.Checkpoint;
                }
                catch (Exception e)
                {
                    // The capture runs but has nothing to serve: reads report the error.
                    Agent.Print("BeginDisplayCapture", e.Message);
                    lastError_ = gRPCprxcap_errors.PrxcapErrCapturing;
                    step_ = Step.Idle;
                }
                Signal();
            }
            return Task.FromResult(new HResult { Scode = 0 });
        }

        public override Task<gRPCActualProtocol> ActualProtocol(Empty request, ServerCallContext context)
        {
            return Task.FromResult(new gRPCActualProtocol { Protocol = ScreenProtocol });
        }

        public override Task<gRPCProcessMessageResult> ProcessMessage(ProcessDisplayCaptureMessage request, ServerCallContext context)
        {
            byte[] message = request.Buffer.ToByteArray();
            int start = Math.Min(message.Length, request.Shift + request.HeaderSize);
            int end = Math.Min(message.Length, request.Shift + request.Size);
            string header = BitConverter.ToString(message, request.Shift, start - request.Shift);
            string payload = Encoding.UTF8.GetString(message, start, Math.Max(0, end - start));
            Agent.Print("ProcessMessage", string.Format("header {0}, {1} bytes: {2}", header, Math.Max(0, end - start), payload));
            return Task.FromResult(new gRPCProcessMessageResult { Result = gRPCprxcap_errors.PrxcpaErrNone });
        }

        public override Task<Empty> RefreshDisplayCapture(Empty request, ServerCallContext context)
        {
            Agent.Print("RefreshDisplayCapture", request);
            lock (lock_)
            {
                if (!stopped_ && lastError_ == gRPCprxcap_errors.PrxcpaErrNone)
                {
                    position_ = 0;
                    step_ = Step.Checkpoint;
                }
                Signal();
            }
            return Task.FromResult(new Empty());
        }

        public override Task<gRPCCapturingProfile> CurrentCapturingProfile(Empty request, ServerCallContext context)
        {
            lock (lock_)
            {
                Agent.Print("CurrentCapturingProfile", profile_);
                return Task.FromResult(profile_);
            }
        }

        public override Task<Empty> RefreshCapturingProfile(gRPCCapturingProfile request, ServerCallContext context)
        {
            Agent.Print("RefreshCapturingProfile", request);
            lock (lock_)
                profile_ = request;
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// The next piece of the capture pass; after screen completed it waits for
        /// RefreshDisplayCapture or StopDisplayCapture (or the daemon cancelling the call).
        /// </summary>
        public override async Task<ScreenDataMessage> ReadScreenData(ScreenDataRequest request, ServerCallContext context)
        {
            while (true)
            {
                ScreenDataMessage reply = null;
                lock (lock_)
                {
                    if (stopped_ || lastError_ != gRPCprxcap_errors.PrxcpaErrNone)
                    {
                        reply = new ScreenDataMessage { Opcode = gRPCprxcap_opcode_t.PrxcapOpError };
                    }
                    else if (step_ == Step.Checkpoint)
                    {
                        reply = new ScreenDataMessage { Opcode = gRPCprxcap_opcode_t.PrxcapOpCheckpoint };
                        step_ = screen_.Length > 0 ? Step.Data : Step.Completed;
                    }
                    else if (step_ == Step.Data)
                    {
                        int size = Math.Min(Math.Max(1, request.BufferSize), screen_.Length - position_);
                        reply = new ScreenDataMessage { Opcode = gRPCprxcap_opcode_t.PrxcapOpScreenData, Size = size, Data = ByteString.CopyFrom(screen_, position_, size) };
                        position_ += size;
                        if (position_ == screen_.Length)
                            step_ = Step.Completed;
                    }
                    else if (step_ == Step.Completed)
                    {
                        reply = new ScreenDataMessage { Opcode = gRPCprxcap_opcode_t.PrxcapOpScreenCompleted };
                        step_ = Step.Idle;
                    }
                }
                if (reply != null)
                {
                    Agent.Print("ReadScreenData", string.Format("{0} {1}", reply.Opcode, reply.Size));
                    return reply;
                }
                await changed_.WaitAsync(context.CancellationToken);
            }
        }

        public override Task<gRPCProcessMessageResult> LastError(Empty request, ServerCallContext context)
        {
            lock (lock_)
                return Task.FromResult(new gRPCProcessMessageResult { Result = lastError_ });
        }

        public override Task<Empty> StopDisplayCapture(Empty request, ServerCallContext context)
        {
            Agent.Print("StopDisplayCapture", request);
            lock (lock_)
            {
                stopped_ = true;
                step_ = Step.Idle;
                lastError_ = gRPCprxcap_errors.PrxcapErrClosed;
                Signal();
            }
            return Task.FromResult(new Empty());
        }
    }
}
