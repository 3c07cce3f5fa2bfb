// The agent stand-in's PhaService: prints each call the daemon makes; answers IsScreenAsleep
// (--asleep), PlatformInfo (this machine's OS and the agent's version) and permission requests
// (--permission yes|no, by calling PermissionToConnectGranted).
using System.Runtime.InteropServices;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Phd;

namespace PhdAgent
{
    public class PhaServiceImpl : PhaService.PhaServiceBase
    {
        static Task<Empty> Printed(string call, object message)
        {
            Agent.Print(call, message);
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> StatusUpdate(StatusUpdateMessage request, ServerCallContext context) => Printed("StatusUpdate", request);
        public override Task<Empty> UserNotification(UserNotificationMessage request, ServerCallContext context) => Printed("UserNotification", request);
        public override Task<Empty> ViewerEnteredJoint(ViewerJointMessage request, ServerCallContext context) => Printed("ViewerEnteredJoint", request);
        public override Task<Empty> ViewerLeftJoint(ViewerJointMessage request, ServerCallContext context) => Printed("ViewerLeftJoint", request);
        public override Task<Empty> FyiMedControlId(FyiMedControlIdMessage request, ServerCallContext context) => Printed("FyiMedControlId", request);
        public override Task<Empty> ClientApplicationDisconnected(ClientApplicationDisconnectedMessage request, ServerCallContext context) => Printed("ClientApplicationDisconnected", request);
        public override Task<Empty> SettingsChanged(SettingsChangedMessage request, ServerCallContext context) => Printed("SettingsChanged", request);
        public override Task<Empty> TestGatewayResult(TestGatewayMessage request, ServerCallContext context) => Printed("TestGatewayResult", request);
        public override Task<Empty> StatusReportingProgress(StatusReportingMessage request, ServerCallContext context) => Printed("StatusReportingProgress", request);
        public override Task<Empty> SettingsContextAdded(SettingsContextServerMessage request, ServerCallContext context) => Printed("SettingsContextAdded", request);
        public override Task<Empty> SettingsContextDeleted(SettingsContextServerMessage request, ServerCallContext context) => Printed("SettingsContextDeleted", request);

        public override Task<BoolValue> IsScreenAsleep(Empty request, ServerCallContext context)
        {
            var asleep = new BoolValue { Value = Agent.Options["asleep"] != null };
            Agent.Print("IsScreenAsleep", asleep);
            return Task.FromResult(asleep);
        }

        public override Task<PlatformInfoMessage> PlatformInfo(Empty request, ServerCallContext context)
        {
            Version version = typeof(PhaServiceImpl).Assembly.GetName().Version;
            var info = new PlatformInfoMessage { OSVersion = RuntimeInformation.OSDescription, HostVerMajor = version.Major, HostVerMinor = version.Minor, HostVerBuild = version.Build };
            Agent.Print("PlatformInfo", info);
            return Task.FromResult(info);
        }

        /// <summary>
        /// The answer goes back after this call returns, as a person would answer a prompt.
        /// </summary>
        public override Task<Empty> RequestPermissionToConnect(PermissionToConnectMessage request, ServerCallContext context)
        {
            Agent.Print("RequestPermissionToConnect", request);
            string answer = Agent.Options["permission"];
            if (answer != null)
            {
                var granted = new PermissionToConnectMessage { Granted = answer == "yes", Application = request.Application, Gateway = request.Gateway };
                _ = Task.Run(async () =>
                {
                    await Agent.Daemon.PermissionToConnectGrantedAsync(granted);
                    Agent.Print("PermissionToConnectGranted", granted);
                });
            }
            return Task.FromResult(new Empty());
        }
    }
}
