/*
 * Exposes the Phd gRPC endpoints, each of which writes a timestamped log entry and then forwards
 * the request's fields to the shared PhdHostedService, returning that service's task unchanged.
 * The only state is the hosted service reference given at construction. Program registers a single
 * instance as a singleton, so every call reaches the same service object. Most overrides unpack
 * the message into plain arguments, while a few (PutSettingsJson, LoadSettingsContext,
 * UnloadSettingsContext, TestGateway, TestGatewayInOneShot) pass the whole request on.
 */
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.Hosting;
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Json;
using HostUtilities;
using Phd;
using Proxy.Mono.Common;
using Microsoft.Extensions.Logging;
using Proxy.Mono.Utility.EvvorioCom;
using Proxy.Mono.Utility.EvvorioLog;
using Proxy.Mono.Linux.DebugLogSettings;
using Proxy.Mono.Common.EvvorioClipboard;

namespace Phd
{
    public class PhdServiceImpl : PhdService.PhdServiceBase
    {
        /// <summary>
        /// Target of every forwarded call and source of the Logger used for the per-call entries.
        /// </summary>
        private PhdHostedService _service;

        public PhdServiceImpl(PhdHostedService service)
        {
            _service = service;
        }

        public override Task<Empty> SetLogging(LoggingParameters request, ServerCallContext context)
        {
            // The timestamp is concatenated in front of the template, and only then are the
            // placeholders filled; Flags prints as 16 zero-padded hex digits, so 255 becomes
            // 00000000000000FF.
            _service.Logger.LogInformation(DateTimeOffset.Now.ToString() + " SetLogging Level: {0} Flags: {1:X16}", request.Level, request.Flags);
            return _service.SetLogging(request.Level, request.Flags);
        }
        public override Task<LoggingParameters> GetLogging(Empty request, ServerCallContext context)
        {
            _service.Logger.LogInformation(DateTimeOffset.Now.ToString() + " GetLogging");
            return _service.GetLogging();
        }

        public override Task<HResult> RegisterAgent(AgentRegistration agent, ServerCallContext context)
        {
            _service.Logger.LogInformation(DateTimeOffset.Now.ToString() + " RegisterAgent: {0}", agent.Socket);
            // Only the socket is logged, but all five registration fields are passed on, in this
            // order.
            return _service.RegisterAgent(agent.Context, agent.Socket, agent.Pid, agent.User, agent.Isactive);
        }

        public override Task<HResult> SetActiveAgent(AgentRegistration agent, ServerCallContext context)
        {
            _service.Logger.LogInformation(DateTimeOffset.Now.ToString() + " SetActiveAgent: {0}", agent.Socket);
            // Only the Socket field of the registration identifies the agent here; the other
            // fields are ignored.
            return _service.SetActiveAgent(agent.Socket);
        }

        public override Task<HResult> UnregisterAgent(AgentRegistration agent, ServerCallContext context)
        {
            _service.Logger.LogInformation(DateTimeOffset.Now.ToString() + " UnregisterAgent: {0}", agent.Socket);
            // Unregistering is also keyed by the socket alone.
            return _service.UnregisterAgent(agent.Socket);
        }

        public override Task<SessionParameters> GetSessionParameters(SettingsContextClientMessage request, ServerCallContext context)
        {
            _service.Logger.LogInformation(DateTimeOffset.Now.ToString() + " GetSessionParameters({0})", request.Context);
            return _service.GetSessionParameters(request.Context);
        }

        public override Task<HResult> TerminateConnection(HResult result, ServerCallContext context)
        {
            _service.Logger.LogInformation(DateTimeOffset.Now.ToString() + " TerminateConnection: {0}", result.Scode);
            // The status code carried in the HResult message is passed as the reason for
            // termination.
            return _service.TerminateConnection(result.Scode);
        }

        public override Task<Empty> PermissionToConnectGranted(PermissionToConnectMessage permission, ServerCallContext context)
        {
            _service.Logger.LogInformation(DateTimeOffset.Now.ToString() + " PermissionToConnectGranted: {0}", permission.Granted);
            // Only the granted flag is logged; the application and gateway values travel with it
            // to the service.
            return _service.PermissionToConnectGranted(permission.Granted, permission.Application, permission.Gateway);
        }

        public override Task<SettingsJson> GetSettingsJson(SettingsContextClientMessage request, ServerCallContext context)
        {
            // Socket and context are formatted into the message text here, not passed as template
            // arguments.
            _service.Logger.LogInformation(DateTimeOffset.Now.ToString() + " " + string.Format("GetSettingsJson({0}, {1})", request.Socket, request.Context));
            return _service.GetSettingsJson(request.Socket, request.Context);
        }

        public override Task<Empty> PutSettingsJson(SettingsContextClientMessage request, ServerCallContext context)
        {
            _service.Logger.LogInformation(DateTimeOffset.Now.ToString() + " PutSettingsJson");
            // The whole settings message is handed over, so the service decides which fields it
            // reads.
            return _service.PutSettingsJson(request);
        }

        public override Task<BoolValue> LoadSettingsContext(SettingsContextClientMessage request, ServerCallContext context)
        {
            _service.Logger.LogInformation(DateTimeOffset.Now.ToString() + " LoadSettingsContext");
            return _service.LoadSettingsContext(request);
        }

        public override Task<Empty> UnloadSettingsContext(SettingsContextClientMessage request, ServerCallContext context)
        {
            _service.Logger.LogInformation(DateTimeOffset.Now.ToString() + " UnloadSettingsContext");
            return _service.UnloadSettingsContext(request);
        }

        public override Task<StringValue> GetStationNameEvaluated(StringValue request, ServerCallContext context)
        {
            _service.Logger.LogInformation(DateTimeOffset.Now.ToString() + " GetStationNameEvaluated({0})", request.Value);
            return _service.GetStationNameEvaluated(request.Value);
        }

        public override Task<Empty> ResendHostStatusToGateways(Empty request, ServerCallContext context)
        {
            _service.Logger.LogInformation(DateTimeOffset.Now.ToString() + " ResendHostStatusToGateways");
            return _service.ResendHostStatusToGateways();
        }

        public override Task<Empty> SystemSuspend(Empty request, ServerCallContext context)
        {
            _service.Logger.LogInformation(DateTimeOffset.Now.ToString() + " SystemSuspend");
            return _service.SystemSuspend();
        }

        public override Task<Empty> SystemResume(Empty request, ServerCallContext context)
        {
            _service.Logger.LogInformation(DateTimeOffset.Now.ToString() + " SystemResume");
            return _service.SystemResume();
        }

        public override Task<Empty> TestGateway(TestGatewayMessage request, ServerCallContext context)
        {
            _service.Logger.LogInformation(DateTimeOffset.Now.ToString() + " TestGateway");
            return _service.TestGateway(request);
        }

        public override Task<Empty> CancelTestGateway(Empty request, ServerCallContext context)
        {
            _service.Logger.LogInformation(DateTimeOffset.Now.ToString() + " CancelTestGateway");
            return _service.CancelTestGateway();
        }

        public override Task<TestGatewayMessage> TestGatewayInOneShot(TestGatewayMessage request, ServerCallContext context)
        {
            _service.Logger.LogInformation(DateTimeOffset.Now.ToString() + " TestGatewayInOneShot");
            return _service.TestGatewayInOneShot(request);
        }

        public override Task<StatusReportingMessage> LastStatusReportingProgress(SettingsContextClientMessage request, ServerCallContext context)
        {
            // Unlike the other endpoints this one writes no log entry, and it passes context
            // before socket, the reverse of GetSettingsJson.
            return _service.LastStatusReportingProgress(request.Context, request.Socket);
        }

        public override Task<Empty> ExitHost(Empty request, ServerCallContext context)
        {
            _service.Logger.LogInformation(DateTimeOffset.Now.ToString() + " ExitHost");
            // The exit request is logged before it is forwarded, so the entry is written even if
            // the service ends the process.
            return _service.ExitHost();
        }

    }
}
