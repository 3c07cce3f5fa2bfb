/*
 * Relays clipboard and file requests between a local gRPC service and the user agent that
 * UserAgentManager currently reports as active. Each outgoing method gets the active agent record,
 * builds a PhClaService client on that record's channel, makes one call, and on a missing agent or
 * any exception logs and returns a fallback value instead of throwing. Incoming calls arrive
 * through PhClsServiceImpl, which hands ClipboardContentsChanged and RenderData to the hosted
 * service. The two directions share ActiveMessageServer, which DelayRenderDataObject sets and
 * RenderData reads, so RenderData produces data only after a DelayRenderDataObject call has
 * succeeded.
 */
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Grpc.Net.Client;
using Proxy.Mono.Common.EvvorioClipboard;
using Proxy.Mono.Common.EvvorioDataObject;
using Proxy.Mono.Utility.EvvorioLog;
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Phd
{
    public class PhClsHostedService
    {
        /// <summary>
        /// Set only after the agent accepts a delay-rendered object, and read by RenderData when
        /// the agent asks for data. It stays null until then.
        /// </summary>
        public ClipboardMessageServer ActiveMessageServer;
        /// <summary>
        /// Kept only so that file streams from GetReadStreamForFile can be built with the host.
        /// </summary>
        private ServiceHost host_;
        private ILogger<ServiceHost> _logger;
        /// <summary>
        /// Created on first use by the Log property.
        /// </summary>
        private InstanceLogger instanceLogger;

        public PhClsHostedService(ServiceHost Host, ILogger<ServiceHost> logger)
        {
            this.Init(Host, logger);
        }

        /// <summary>
        /// With this constructor, Init must run before Logger is used, because _logger stays null
        /// until then.
        /// </summary>
        public PhClsHostedService()
        {
        }

        /// <summary>
        /// Logs through the given logger at once, so it needs a non-null logger.
        /// </summary>
        public void Init(ServiceHost Host, ILogger<ServiceHost> logger)
        {
            host_ = Host;
            _logger = logger; 
            _logger.LogInformation($"PhClsHostedService[] constructed");
        }

        /// <summary>
        /// Errors are logged and swallowed, so the caller cannot tell whether the agent applied the
        /// setting.
        /// </summary>
        public async Task EnableContentsChangedEvents(bool enable)
        {
            Log.WriteInfo($"PhClsHostedService.EnableContentsChangedEvents");

            UserAgentRecord record = UserAgentManager.Instance.GetActiveAgent();
            if (record == null)
            {
                Log.WriteInfo($"PhClsHostedService.EnableContentsChangedEvents can't create rpc client, no active agent");
                return;
            }

            try
            {
                Log.WriteInfo("PhClsHostedService.EnableContentsChangedEvents calling out to agent for user {0} at {1} in context {2}", record.User, record.Socket, record.Context);
                // A new client is built for every call over the agent's existing channel, so a
                // change of active agent takes effect on the next call.
                var client = new PhClaService.PhClaServiceClient(record.Channel);
                await client.EnableContentsChangedEventsAsync(new BoolValue { Value = enable });
            }
            catch (Exception e)
            {
                Log.WriteError($"PhClsHostedService.EnableContentsChangedEvents caught exception");
                Log.WriteException(0x80000000ul, e);
            }
        }

        /// <summary>
        /// Returns null both when no agent is active and when the call fails, so callers cannot
        /// tell these two cases apart.
        /// </summary>
        public async Task<ProxyDataObjectForPhd> CaptureLocalClipboard()
        {
            Log.WriteInfo($"PhClsHostedService.CaptureLocalClipboard");


            ProxyDataObjectForPhd obj = null;

            UserAgentRecord record = UserAgentManager.Instance.GetActiveAgent();
            if (record == null)
            {
                Log.WriteInfo($"PhClsHostedService.CaptureLocalClipboard can't create rpc client, no active agent");
                return null;
            }

            try
            {
                Log.WriteInfo("PhClsHostedService.CaptureLocalClipboard calling out to agent for user {0} at {1} in context {2}", record.User, record.Socket, record.Context);
                var client = new PhClaService.PhClaServiceClient(record.Channel);
                obj = await client.CaptureLocalClipboardAsync(new Empty());
            }
            catch (Exception e)
            {
                Log.WriteError($"PhClsHostedService.CaptureLocalClipboard caught exception");
                Log.WriteException(0x80000000ul, e);
                return null;
            }

            return obj;
        }

        /// <summary>
        /// If there is no agent or the call fails, ActiveMessageServer keeps its previous value.
        /// </summary>
        public async Task DelayRenderDataObject(ClipboardMessageServer clsmsgserver, ProxyDataObjectForPhd phdobj)
        {
            Log.WriteInfo($"PhClsHostedService.DelayRenderDataObject");


            UserAgentRecord record = UserAgentManager.Instance.GetActiveAgent();
            if (record == null)
            {
                Log.WriteInfo($"PhClsHostedService.DelayRenderDataObject can't create rpc client, no active agent");
                return;
            }

            try
            {
                Log.WriteInfo("PhClsHostedService.DelayRenderDataObject calling out to agent for user {0} at {1} in context {2}", record.User, record.Socket, record.Context);
                var client = new PhClaService.PhClaServiceClient(record.Channel);
                await client.DelayRenderDataObjectAsync(phdobj);
            }
            catch (Exception e)
            {
                Log.WriteError($"PhClsHostedService.DelayRenderDataObject caught exception");
                Log.WriteException(0x80000000ul, e);
                return;
            }

            // Assigned only after the agent accepted the object, so RenderData never serves data
            // for an object the agent rejected.
            ActiveMessageServer = clsmsgserver;
        }

        /// <summary>
        /// On no agent or failure this returns a default-constructed ProxyFileSystemInfo rather
        /// than null, so callers always get an object.
        /// </summary>
        public async Task<FileSystemInfo> GetFileSystemInfo(string filename)
        {
            Log.WriteInfo("PhClsHostedService.GetFileSystemInfo({0})", filename);


            ProxyFileSystemInfo ret = new();

            UserAgentRecord record = UserAgentManager.Instance.GetActiveAgent();
            if (record == null)
            {
                Log.WriteInfo($"PhClsHostedService.GetFileSystemInfo can't create rpc client, no active agent");
                return ret;
            }

            try
            {
                Log.WriteInfo("PhClsHostedService.GetFileSystemInfo calling out to agent for user {0} at {1} in context {2}", record.User, record.Socket, record.Context);
                var client = new PhClaService.PhClaServiceClient(record.Channel);
                gRPCFileSystemInfo result = await client.GetFileSystemInfoAsync(new StringValue { Value = filename });
                // Only the name and length from the agent's reply are kept.
                ret = new ProxyFileSystemInfo(result.Name, result.Length);
            }
            catch (Exception e)
            {
                Log.WriteError("PhClsHostedService.GetFileSystemInfo({0}) caught exception", filename);
                Log.WriteException(0x80000000ul, e);
                return ret;
            }

            return ret;
        }

        /// <summary>
        /// Returns null when there is no agent or the call fails. Otherwise it returns a stream
        /// built from the agent's stream handle.
        /// </summary>
        public async Task<Stream> GetReadStreamForFile(string filename)
        {
            Log.WriteInfo("PhClsHostedService.GetReadStreamForFile({0})", filename);


            ProxyFileStream stream = null;

            UserAgentRecord record = UserAgentManager.Instance.GetActiveAgent();
            if (record == null)
            {
                Log.WriteInfo($"PhClsHostedService.GetReadStreamForFile can't create rpc client, no active agent");
                return null;
            }

            try
            {
                Log.WriteInfo("PhClsHostedService.GetReadStreamForFile calling out to agent for user {0} at {1} in context {2}", record.User, record.Socket, record.Context);
                var client = new PhClaService.PhClaServiceClient(record.Channel);
                gRPCFileStream result = await client.GetReadStreamForFileAsync(new StringValue { Value = filename });
                Log.WriteInfo("PhClsHostedService.GetReadStreamForFile({0}) received stream id {1}", filename, result.Id);
                // The stream keeps the agent's handle (its Id is logged above) together with
                // host_.
                stream = new ProxyFileStream(host_, result);
            }
            catch (Exception e)
            {
                Log.WriteError("PhClsHostedService.GetReadStreamForFile({0}) caught exception", filename);
                Log.WriteException(0x80000000ul, e);
                return null;
            }

            return stream;
        }

        /// <summary>
        /// Returns the agent's reported size on success and -1 when there is no agent or the call
        /// fails. A successful read can still return 0.
        /// </summary>
        public async Task<int> ReadFromFileStream(gRPCFileStream stream, byte[] buffer, int offset, int bytesToRead)
        {
            Log.WriteInfo("PhClsHostedService.ReadFromFileStream({0})", stream.Id);


            int bytesRead = 0;

            UserAgentRecord record = UserAgentManager.Instance.GetActiveAgent();
            if (record == null)
            {
                Log.WriteInfo($"PhClsHostedService.ReadFromFileStream can't create rpc client, no active agent");
                return -1;
            }

            try
            {
                Log.WriteInfo("PhClsHostedService.ReadFromFileStream calling out to agent for user {0} at {1} in context {2}", record.User, record.Socket, record.Context);
                var client = new PhClaService.PhClaServiceClient(record.Channel);
                // A negative bytesToRead wraps in the uint cast: for example, -1 becomes
                // 4294967295.
                var message = new FileStreamReadMessage { Stream = stream, BufferSize = (uint)bytesToRead };
                // The deadline is five seconds from now in UTC. If the agent does not answer in
                // time, the call throws and the method returns -1.
                FileDataMessage result = await client.ReadFromFileStreamAsync(message,null, DateTime.UtcNow.AddSeconds(5));
                // The count comes from the reply's Size field, not from the length of Data.
                bytesRead = (int) result.Size;
                // Copies all of Data to buffer at offset. If the rest of buffer is shorter than
                // Data this throws, and the caller gets -1.
                result.Data.CopyTo(buffer, offset);
                
            }
            catch (Exception e)
            {
                Log.WriteError("PhClsHostedService.ReadFromFileStream({0}) caught exception", stream.Id);
                Log.WriteException(0x80000000ul, e);
                return -1;
            }

            return bytesRead;
        }

        /// <summary>
        /// Uses the same five-second deadline as reads. Failures are only logged, so the caller
        /// gets no sign that the remote stream is still open.
        /// </summary>
        public async Task CloseFileStream(gRPCFileStream stream)
        {
            Log.WriteInfo("PhClsHostedService.CloseFileStream({0})", stream.Id);

            UserAgentRecord record = UserAgentManager.Instance.GetActiveAgent();
            if (record == null)
            {
                Log.WriteInfo($"PhClsHostedService.CloseFileStream can't create rpc client, no active agent");
                return;
            }

            try
            {
                Log.WriteInfo("PhClsHostedService.CloseFileStream calling out to agent for user {0} at {1} in context {2}", record.User, record.Socket, record.Context);
                var client = new PhClaService.PhClaServiceClient(record.Channel);
                await client.CloseFileStreamAsync(stream, null, DateTime.UtcNow.AddSeconds(5));
            }
            catch (Exception e)
            {
                Log.WriteError("PhClsHostedService.CloseFileStream({0}) caught exception", stream.Id);
                Log.WriteException(0x80000000ul, e);
                return;
            }
        }

        /// <summary>
        /// Runs synchronously and always completes with Empty, even if redrawing the host clipboard
        /// throws, so the remote caller always sees success.
        /// </summary>
        public Task<Empty> ClipboardContentsChanged()
        {
            Proxy.Debug.Log.WriteInfo($"ClipboardContentsChanged");
            try
            {
                ClipboardMessageServerManager.Instance.DrawHostClipboard();
            }
            catch (Exception e)
            {
                Proxy.Debug.Log.WriteException(e);
            }
            
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// Fills Data on the request object it was given and returns that same object. When there
        /// is no active message server, no data object, or the object does not use the message
        /// server, the request comes back unchanged.
        /// </summary>
        public async Task<gRPCFormatEtc> RenderData(gRPCFormatEtc gfmt)
        {
            Proxy.Debug.Log.WriteInfo("RenderData format {0}, {1}", gfmt.Format, gfmt.Name);
            try
            {
                // Read into a local once, so a concurrent DelayRenderDataObject cannot swap the
                // server between the checks and the rendering.
                var msgsrv = ActiveMessageServer;
                if (msgsrv != null && msgsrv.DataObject != null && msgsrv.DataObjectUsesMessageServer)
                {
                    // Converted to the local FormatEtc type, which the data object uses both to
                    // render and to look up the result.
                    FormatEtc fmt = gfmt;
                    // Rendering must finish before RetrieveData, which reads what this step
                    // produced.
                    await msgsrv.DataObject.RenderDataViaDataset(fmt);
                    byte[] data = msgsrv.DataObject.RetrieveData(fmt);
                    // A null result is sent as an empty byte string, so the reply always carries a
                    // Data value.
                    gfmt.Data = data != null ? Google.Protobuf.ByteString.CopyFrom(data) : Google.Protobuf.ByteString.Empty;
                }
            }
            catch (Exception e)
            {
                // After an exception the request is still returned, with Data as far as it was set
                // before the failure.
                Proxy.Debug.Log.WriteException(e);
            }
            
            return gfmt;
        }

        public ILogger<ServiceHost> Logger
        {
            get
            {
                return _logger;
            }
        }

        /// <summary>
        /// Wraps Proxy.Debug.Log with this instance, and creates the wrapper the first time it is
        /// read.
        /// </summary>
        private InstanceLogger Log
        {
            get
            {
                return instanceLogger ?? (instanceLogger = new InstanceLogger(Proxy.Debug.Log, this));
            }
        }
    };

    /// <summary>
    /// Server side of PhClsService: each override logs through the hosted service's Logger and then
    /// delegates to it.
    /// </summary>
    public class PhClsServiceImpl : PhClsService.PhClsServiceBase
    {
        PhClsHostedService _service;

        public PhClsServiceImpl(PhClsHostedService service)
        {
            _service = service;
        }

        public override Task<Empty> ClipboardContentsChanged(Empty request, Grpc.Core.ServerCallContext context)
        {
            // Needs a hosted service whose Init has run, because Logger is null before that.
            _service.Logger.LogInformation(System.DateTimeOffset.Now.ToString() + " ClipboardContentsChanged");

            return _service.ClipboardContentsChanged();
        }

        public override Task<gRPCFormatEtc> RenderData(gRPCFormatEtc request, Grpc.Core.ServerCallContext context)
        {
            // The request name is passed as a template argument after the timestamp text.
            _service.Logger.LogInformation(System.DateTimeOffset.Now.ToString() + " RenderData({0})", request.Name);

            return _service.RenderData(request);
        }
    }
}
