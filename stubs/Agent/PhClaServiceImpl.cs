// The agent stand-in's PhClaService: its clipboard is the text given with --clipboard (and the file
// given with --clipboard-file). Clipboard text travels as the clipboard formats hold it: UnicodeText
// (UTF-16) and Text (ASCII), "\r\n" line endings and a NUL at the end; a file is a FileContents entry
// whose data is its UTF-16 name, read through the file stream calls. Offered (delay-rendered) data is
// fetched from the daemon's PhClsService.RenderData as a paste would fetch it.
using System.Collections.Concurrent;
using System.Text;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Grpc.Net.Client;
using Phd;

namespace PhdAgent
{
    public class PhClaServiceImpl : PhClaService.PhClaServiceBase
    {
        const int CF_TEXT = 1;
        const int CF_UNICODETEXT = 13;
        const int FileContents = 49157;

        static readonly ConcurrentDictionary<uint, FileStream> streams_ = new();
        static int nextStream_;
        static PhClsService.PhClsServiceClient daemon_;

        /// <summary>
        /// The daemon's PhClsService, on the same port as its PhdService.
        /// </summary>
        static PhClsService.PhClsServiceClient Daemon
        {
            get
            {
                if (daemon_ == null)
                    daemon_ = new PhClsService.PhClsServiceClient(GrpcChannel.ForAddress("http://127.0.0.1:" + File.ReadAllText(LinuxUtils.PortSharing.SharedPortFile).Trim()));
                return daemon_;
            }
        }

        /// <summary>
        /// Tells the daemon that this agent's clipboard has contents, when it was started with some.
        /// </summary>
        public static async Task AnnounceClipboard()
        {
            if (Agent.Options["clipboard"] == null && Agent.Options["clipboard-file"] == null)
                return;
            Agent.Print("ClipboardContentsChanged", await Daemon.ClipboardContentsChangedAsync(new Empty()));
        }

        public override Task<Empty> EnableContentsChangedEvents(BoolValue request, ServerCallContext context)
        {
            Agent.Print("EnableContentsChangedEvents", request);
            return Task.FromResult(new Empty());
        }

        public override Task<gRPCDataObject> CaptureLocalClipboard(Empty request, ServerCallContext context)
        {
            var data = new gRPCDataObject();
            string text = Agent.Options["clipboard"];
            if (text != null)
            {
                text = text.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\0";
                data.Formats.Add(new gRPCFormatEtc { Format = CF_UNICODETEXT, Name = "UnicodeText", Data = ByteString.CopyFrom(Encoding.Unicode.GetBytes(text)), Local = true });
                data.Formats.Add(new gRPCFormatEtc { Format = CF_TEXT, Name = "Text", Data = ByteString.CopyFrom(Encoding.ASCII.GetBytes(text)), Local = true });
            }
            string file = Agent.Options["clipboard-file"];
            if (file != null)
                data.Formats.Add(new gRPCFormatEtc { Format = FileContents, Name = "FileContents", Data = ByteString.CopyFrom(Encoding.Unicode.GetBytes(Path.GetFullPath(file))), Local = true });
            Agent.Print("CaptureLocalClipboard", data.Formats.Count + " formats");
            return Task.FromResult(data);
        }

        /// <summary>
        /// Prints the offered formats; the text is fetched after this call returns, once the daemon
        /// has taken the offer, as a paste would fetch it.
        /// </summary>
        public override Task<Empty> DelayRenderDataObject(gRPCDataObject request, ServerCallContext context)
        {
            Agent.Print("DelayRenderDataObject", request);
            gRPCFormatEtc text = request.Formats.FirstOrDefault(f => f.Format == CF_UNICODETEXT);
            if (text != null)
            {
                _ = Task.Run(async () =>
                {
                    await Task.Delay(200);
                    gRPCFormatEtc rendered = await Daemon.RenderDataAsync(text);
                    Agent.Print("RenderData", Encoding.Unicode.GetString(rendered.Data.ToByteArray()).TrimEnd('\0').Replace("\r\n", "\n"));
                });
            }
            return Task.FromResult(new Empty());
        }

        public override Task<gRPCFileSystemInfo> GetFileSystemInfo(StringValue request, ServerCallContext context)
        {
            Agent.Print("GetFileSystemInfo", request.Value);
            var info = new FileInfo(request.Value);
            if (!info.Exists)
                throw new RpcException(new Status(StatusCode.NotFound, request.Value + " does not exist"));
            return Task.FromResult(new gRPCFileSystemInfo { Name = info.Name, Length = info.Length });
        }

        public override Task<gRPCFileStream> GetReadStreamForFile(StringValue request, ServerCallContext context)
        {
            var stream = new gRPCFileStream { Id = (uint)Interlocked.Increment(ref nextStream_) };
            streams_[stream.Id] = File.OpenRead(request.Value);
            Agent.Print("GetReadStreamForFile", request.Value + " " + stream);
            return Task.FromResult(stream);
        }

        public override async Task<FileDataMessage> ReadFromFileStream(FileStreamReadMessage request, ServerCallContext context)
        {
            if (!streams_.TryGetValue(request.Stream.Id, out FileStream file))
                throw new RpcException(new Status(StatusCode.NotFound, "no stream " + request.Stream.Id));
            byte[] buffer = new byte[request.BufferSize];
            int read = await file.ReadAsync(buffer);
            Agent.Print("ReadFromFileStream", request + " read " + read);
            return new FileDataMessage { Size = read, Data = ByteString.CopyFrom(buffer, 0, read) };
        }

        public override Task<Empty> CloseFileStream(gRPCFileStream request, ServerCallContext context)
        {
            Agent.Print("CloseFileStream", request);
            if (streams_.TryRemove(request.Id, out FileStream file))
                file.Dispose();
            return Task.FromResult(new Empty());
        }
    }
}
