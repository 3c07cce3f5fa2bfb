// Stand-in for the host engine's common host types (Proxy.Mono.Common.Host): the states the host
// reports, the host and application interfaces the engine talks through, and module state.
using Proxy.Mono.Transport.EvvorioNetClient;

namespace Proxy.Mono.Common.Host
{
    public enum HostServerPlatform { linux }

    public enum HostServerMode { instance }

    /// <summary>
    /// Numbered like gRPCHostState: not running, running disabled, idle (running, not connected),
    /// active (running, connected).
    /// </summary>
    public enum HostState
    {
        NotRunning = 0,
        Disabled = 1,
        Idle = 2,
        Active = 3
    }

    public enum HostSharingState
    {
        NotSharing = 0,
        Sharing = 1
    }

    /// <summary>
    /// Numbered like gRPCStatusReportingState.
    /// </summary>
    public enum StatusReportingModuleState
    {
        Error = -1,
        Initializing = 0,
        Ok = 1
    }

    public enum ReportingModuleEventCode
    {
        None = 0,
        Reporting = 1,
        Reported = 2,
        ReportFailed = 3,
        Suspended = 4,
        Resumed = 5
    }

    public enum HostApplicationType
    {
        Unknown,
        RC,
        RemoteControlClient,
        CollaborationClient,
        FileTransferClient
    }

    public class HostModuleState
    {
        public static HostModuleState Instance { get; } = new HostModuleState(HostServerPlatform.linux, HostServerMode.instance);

        public HostModuleState(HostServerPlatform platform, HostServerMode mode)
        {
            Platform = platform;
            Mode = mode;
        }

        public HostServerPlatform Platform { get; private set; }
        public HostServerMode Mode { get; private set; }
        public bool DebugMode { get; set; }
        public string DebugValue { get; set; }

        public void CopyFrom(HostModuleState other)
        {
            Platform = other.Platform;
            Mode = other.Mode;
            DebugMode = other.DebugMode;
            DebugValue = other.DebugValue;
        }
    }

    public class AppIdEventArgs : EventArgs
    {
        public AppIdEventArgs(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }
    }

    public class PermissionGrantedEventArgs : EventArgs
    {
        public PermissionGrantedEventArgs(bool granted)
        {
            Granted = granted;
        }

        public bool Granted { get; }
    }

    /// <summary>
    /// What the engine asks of the hosting program.
    /// </summary>
    public interface IHost
    {
        void UserNotification(string title, string text);
        bool GatewayRequiresPermissionToConnect(string gatewayName);
        bool RequestPermissionToConnect(string gatewayName, IHostApplication application, string displayName);
        bool ScreenIsAsleep { get; }
    }

    public interface IHostEx
    {
        void ClientApplicationDisconnected(HostApplicationType applicationType, string authenticatedName, string address, Guid processId, string displayName);
        void ViewerEnteredJoint(WireProtocolViewerEnteredJointArgs viewer, string gateway, HostApplicationType applicationType);
        void ViewerLeftJoint(WireProtocolViewerEnteredJointArgs viewer, string gateway, HostApplicationType applicationType);
        void FyiMedControlId(WireProtocolFyiControlIdEventArgs e);
    }

    /// <summary>
    /// An application the host runs for one viewer connection.
    /// </summary>
    public interface IHostApplication
    {
        Guid Id { get; }
        void Start();
        bool Stop();
        event EventHandler<AppIdEventArgs> ApplicationDisconnected;
    }

    public interface IHostRCApplication
    {
    }

    public interface IHostUI
    {
    }

    public interface IHostUIEx
    {
    }
}
