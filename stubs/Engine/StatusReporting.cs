// Stand-in for the host engine's status reporting to gateways (Proxy.Mono.Host.PhServer): plain TCP
// stands in for the gateway protocol. A report or a gateway test is a TCP connection to the
// gateway's station and port; a report also sends one line with the host's status.
using System.Net.Sockets;
using System.Text;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Transport.EvvorioNetClient;
using Proxy.Mono.Utility.EvvorioCom;

namespace Proxy.Mono.Host.PhServer
{
    public partial class Server
    {
        const int ReportTimeoutMs = 5000;
        volatile bool suspended_;

        /// <summary>
        /// Reports the host's status to every enabled gateway config of the root settings, one after
        /// another, updating each config's LastStatus and IsConnectionActive.
        /// </summary>
        public void ResendHostStatusToGateways()
        {
            if (suspended_)
            {
                Proxy.Debug.Log.WriteInfo("Server.ResendHostStatusToGateways: suspended, nothing reported");
                return;
            }

            GatewayConfig[] configs = Settings.Instance.GatewayConfigs.CopyToArray().Where(c => c.Enabled).ToArray();
            if (configs.Length == 0)
                return;
            bool allOk = true;
            foreach (GatewayConfig config in configs)
            {
                StatRpt.Instance.Report(ReportingModuleEventCode.Reporting, config.StationSpecifier);
                int hr = 0;
                try
                {
                    var pa = new ProtocolAndPort(config.Protocol);
                    using var client = new TcpClient();
                    if (!client.ConnectAsync(config.StationSpecifier, pa.Port).Wait(ReportTimeoutMs))
                        throw new TimeoutException("Timed out connecting to " + config.StationSpecifier);
                    string line = string.Format("STATUS {0} {1} {2}\n", ServerMgr.Instance.NetworkName, Status.Instance.State, Status.Instance.User);
                    client.GetStream().Write(Encoding.UTF8.GetBytes(line));
                }
                catch (Exception e)
                {
                    hr = StatRpt.HResultOf(e);
                }
                config.LastStatus = hr;
                config.IsConnectionActive = hr == 0;
                allOk &= hr == 0;
                StatRpt.Instance.Report(hr == 0 ? ReportingModuleEventCode.Reported : ReportingModuleEventCode.ReportFailed,
                    string.Format("{0} 0x{1:X8}", config.StationSpecifier, hr));
            }
            Status.Instance.StatusReportingState = allOk ? StatusReportingModuleState.Ok : StatusReportingModuleState.Error;
            Settings.Instance.RaiseSettingsChanged((int)SettingsID.GatewayConfigInfo);
        }

        public void UpdateStatusReportAtInterrupt()
        {
            Task.Run(ResendHostStatusToGateways);
        }

        public void SystemSuspend()
        {
            suspended_ = true;
            StatRpt.Instance.Report(ReportingModuleEventCode.Suspended, "System suspended");
        }

        public void SystemResume()
        {
            suspended_ = false;
            StatRpt.Instance.Report(ReportingModuleEventCode.Resumed, "System resumed");
            ResendHostStatusToGateways();
        }
    }

    public class StatRpt
    {
        public delegate void OnStatusReportingProgress(ReportingModuleEventCode eventCode, string info);

        public static StatRpt Instance { get; } = new StatRpt();

        public event OnStatusReportingProgress StatusReportingProgress;

        public Tuple<ReportingModuleEventCode, string> LastStatusReportingProgress { get; private set; } = Tuple.Create(ReportingModuleEventCode.None, "");

        public void Report(ReportingModuleEventCode eventCode, string info)
        {
            LastStatusReportingProgress = Tuple.Create(eventCode, info);
            StatusReportingProgress?.Invoke(eventCode, info);
        }

        /// <summary>
        /// The HRESULT of a failed connection: a socket error as a Win32 HRESULT (refused gives
        /// 0x8007274D), a timeout as ERROR_TIMEOUT (0x800705B4), anything else its own HResult.
        /// </summary>
        public static int HResultOf(Exception e)
        {
            e = e is AggregateException && e.InnerException != null ? e.InnerException : e;
            if (e is SocketException se)
                return unchecked((int)(0x80070000u | ((uint)se.SocketErrorCode & 0xFFFF)));
            if (e is OperationCanceledException || e is TimeoutException)
                return unchecked((int)0x800705B4);
            return e.HResult;
        }
    }

    /// <summary>
    /// One test of a gateway: a TCP connection to its station and port. The report is raised once,
    /// with 0 on success or the failure's HRESULT; after Cancel nothing is reported.
    /// </summary>
    public class TestStatusReportingClient
    {
        const int TestTimeoutMs = 10000;

        readonly string protocol_;
        readonly int port_;
        readonly string gateway_;
        readonly CancellationTokenSource cancel_ = new CancellationTokenSource();

        public event Action<string, int, string, int, string, ProxyCertError> TestGatewayConnectionReport;

        public TestStatusReportingClient(string protocol, int port, string gateway, object certificateHandler, object proxySettings)
        {
            protocol_ = protocol;
            port_ = port;
            gateway_ = gateway;
        }

        public void TestGatewayConnection(object state)
        {
            Task.Run(async () =>
            {
                int hr = 0;
                string message;
                try
                {
                    using var client = new TcpClient();
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel_.Token);
                    timeout.CancelAfter(TestTimeoutMs);
                    await client.ConnectAsync(gateway_, port_, timeout.Token);
                    message = string.Format("Connected to {0}:{1}", gateway_, port_);
                }
                catch (Exception e)
                {
                    hr = StatRpt.HResultOf(e);
                    message = e.Message;
                }
                if (!cancel_.IsCancellationRequested)
                    TestGatewayConnectionReport?.Invoke(protocol_, port_, gateway_, hr, message, null);
            });
        }

        public void Cancel()
        {
            cancel_.Cancel();
        }
    }
}

namespace Proxy.Mono.Transport.EvvorioNetClient
{
    /// <summary>
    /// A protocol and port written as "TCP:2303". A missing or unreadable port is 0.
    /// </summary>
    public class ProtocolAndPort
    {
        public ProtocolAndPort(string protocolAndPort)
        {
            string[] parts = protocolAndPort.Split(':');
            Protocol = parts[0];
            Port = parts.Length > 1 && int.TryParse(parts[1], out int port) ? port : 0;
        }

        public ProtocolAndPort(string protocol, int port)
        {
            Protocol = protocol;
            Port = port;
        }

        public string Protocol { get; }
        public int Port { get; }

        public override string ToString() => Protocol + ":" + Port;
    }
}
