// Stand-in for the host engine's server (Proxy.Mono.Host.PhServer): a plain TCP listener on the
// enabled "TCP" protocol's port, bound to 127.0.0.1, in place of the gateway connections. A viewer
// connects and sends one byte naming the application it opens (numbered as
// gRPCHostApplicationType): 1 remote control, 2 clipboard, 3 terminal.
using System.Net;
using System.Net.Sockets;
using Proxy.Mono.Common.EvvorioClipboard;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Host.EvvorioTerminalFrontendLib;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Transport.EvvorioNetClient;
using Proxy.Mono.Utility.EvvorioPlatformInfo;
using EvvorioConfig = Proxy.Mono.Utility.EvvorioConfig;
using EvvorioPlatformInfo = Proxy.Mono.Utility.EvvorioPlatformInfo;

namespace Proxy.Mono.Host.PhServer
{
    public partial class Server
    {
        public class StopHostEventArgs : EventArgs
        {
            public StopHostEventArgs(string context)
            {
                Context = context;
            }

            public string Context { get; }
        }

        public static Server Instance { get; } = new Server();

        /// <summary>
        /// Raised for each viewer that opens remote control, with the client over its socket.
        /// </summary>
        public event EventHandler<ClientApplication> RemoteControlClientConnected;

        /// <summary>
        /// Makes the terminal frontend for a viewer that opens a terminal; set by the program.
        /// </summary>
        public Func<IDOTNETTerminalFrontend> TerminalFrontendFactory { get; set; }

        TcpListener listener_;

        public void Start()
        {
            // The reported station name's macros are filled as the server starts, as the engine does.
            InitializeMacroSubstitutionMappings(ServerMgr.Instance.NetworkName, EvvorioPlatformInfo.Global.Handler, Settings.Instance, Status.Instance);
            ProtocolDescriptor tcp = Settings.Instance.Protocols.ByName("TCP");
            if (tcp == null || !tcp.IsEnabled)
            {
                Proxy.Debug.Log.WriteInfo("Server.Start: protocol TCP is not enabled, not listening");
                return;
            }
            listener_ = new TcpListener(IPAddress.Loopback, tcp.Port);
            listener_.Start();
            Proxy.Debug.Log.WriteInfo("Server.Start: listening on {0}", listener_.LocalEndpoint);
            Task.Run(() => AcceptLoop(listener_));
        }

        public void Stop()
        {
            listener_?.Stop();
            listener_ = null;
        }

        async Task AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = await listener.AcceptSocketAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Dispatch(socket));
            }
        }

        void Dispatch(Socket socket)
        {
            try
            {
                var stream = new NetworkStream(socket, true);
                int application = stream.ReadByte();
                Proxy.Debug.Log.WriteInfo("Server: viewer at {0} opens application {1}", socket.RemoteEndPoint, application);
                switch (application)
                {
                    case 1:
                        // This server is the root settings' listener, so its sessions run in the
                        // root context (root agents are registered with context "Root").
                        Status.Instance.ConnectedContext = "Root";
                        var client = new ClientApplication(socket, stream);
                        // The session's parameters, read back by GetSessionParameters.
                        EvvorioConfig.Global.Handler.SetValue("ProxySharedMemoryBlock_protocol", new ProtocolAndPort("TCP", ((IPEndPoint)socket.LocalEndPoint).Port).ToString());
                        EvvorioConfig.Global.Handler.SetValue("ProxySharedMemoryBlock_station", ServerMgr.Instance.NetworkName.ToString());
                        EvvorioConfig.Global.Handler.SetValue("ProxySharedMemoryBlock_gateway", client.CurrentConnection.Peer.DisplayName);
                        RemoteControlClientConnected?.Invoke(this, client);
                        break;
                    case 2:
                        ClipboardMessageServerManager.Instance.Serve(stream);
                        break;
                    case 3:
                        TerminalViewer.Run(TerminalFrontendFactory, stream);
                        break;
                    default:
                        stream.Dispose();
                        break;
                }
            }
            catch (Exception e)
            {
                Proxy.Debug.Log.WriteException(e);
                socket.Dispose();
            }
        }

        /// <summary>
        /// Fills the macros of a station name template from the platform, the settings and the
        /// status.
        /// </summary>
        public static void InitializeMacroSubstitutionMappings(NetworkName networkName, IEvvorioPlatformInfo platformInfo, Settings settings, Status status)
        {
            networkName.SetMacroSubstitution("USER", status.User);
            networkName.SetMacroSubstitution("USERNAME", status.User);
            networkName.SetMacroSubstitution("HOST", platformInfo.HostName);
            networkName.SetMacroSubstitution("COMPUTERNAME", platformInfo.HostName);
            networkName.SetMacroSubstitution("ADDR", platformInfo.IPv4Address);
            networkName.SetMacroSubstitution("OS", platformInfo.PlatformVersionAsString);
            networkName.SetMacroSubstitution("WKSID", settings.WorkstationID);
        }

        public void SignalReverseConnection(string reference)
        {
            Proxy.Debug.Log.WriteInfo("Server.SignalReverseConnection({0}): reverse connections are not made by this server", reference);
        }
    }

    public class ServerMgr
    {
        public static ServerMgr Instance { get; } = new ServerMgr();

        public NetworkName NetworkName { get; } = new NetworkName();
    }

    /// <summary>
    /// A station name template whose %MACRO% parts are replaced by their values.
    /// </summary>
    public class NetworkName
    {
        string template_ = "";
        readonly Dictionary<string, string> macros_ = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void SetTemplate(string template)
        {
            template_ = template ?? "";
        }

        public void SetMacroSubstitution(string macro, string value)
        {
            lock (macros_)
                macros_[macro] = value ?? "";
        }

        public override string ToString()
        {
            lock (macros_)
                return System.Text.RegularExpressions.Regex.Replace(template_, "%([A-Za-z0-9_]+)%",
                    m => macros_.TryGetValue(m.Groups[1].Value, out string value) ? value : m.Value);
        }
    }

    public class ActiveUserRecord
    {
        [Flags]
        public enum Services
        {
            AudioService = 1,
            VideoService = 2,
            CollaborationService = 4,
            FileTransferService = 8
        }

        public bool AppIdIsGuid { get; set; }
        public Guid AppId_Guid { get; set; }
        public long AppId_I64 { get; set; }
        public Guid WksId { get; set; }
        public Guid ProcessId { get; set; }
        public int TypeFlags { get; set; }
        public string DisplayName { get; set; } = "";
        public string AuthenticatedName { get; set; } = "";
        public string Protocol { get; set; } = "";
        public string Address { get; set; } = "";
        public string Gateway { get; set; } = "";
        public Services ActiveServices { get; set; }
    }

    /// <summary>
    /// The viewers connected to this host now.
    /// </summary>
    public class ActiveUsers
    {
        public static ActiveUsers Instance { get; } = new ActiveUsers();

        readonly List<ActiveUserRecord> records_ = new List<ActiveUserRecord>();

        public IEnumerable<ActiveUserRecord> Records
        {
            get
            {
                lock (records_)
                    return records_.ToList();
            }
        }

        public void Add(ActiveUserRecord record)
        {
            lock (records_)
                records_.Add(record);
        }

        public void Remove(ActiveUserRecord record)
        {
            lock (records_)
                records_.Remove(record);
        }
    }
}
