using System;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Threading;
using Grpc.Core;

namespace Phd
{
    public static class PhdService
    {
        static readonly string __ServiceName = "phd.PhdService";

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Marshaller<global::Phd.LoggingParameters> __Marshaller_phd_LoggingParameters = Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Phd.LoggingParameters.Parser));
        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Marshaller<global::Google.Protobuf.WellKnownTypes.Empty> __Marshaller_google_protobuf_Empty = Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Google.Protobuf.WellKnownTypes.Empty.Parser));
        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Marshaller<global::Phd.AgentRegistration> __Marshaller_phd_AgentRegistration = Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Phd.AgentRegistration.Parser));
        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Marshaller<global::Phd.HResult> __Marshaller_phd_HResult = Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Phd.HResult.Parser));
        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Marshaller<global::Phd.SettingsContextClientMessage> __Marshaller_phd_SettingsContextClientMessage = Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Phd.SettingsContextClientMessage.Parser));
        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Marshaller<global::Phd.SessionParameters> __Marshaller_phd_SessionParameters = Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Phd.SessionParameters.Parser));
        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Marshaller<global::Phd.PermissionToConnectMessage> __Marshaller_phd_PermissionToConnectMessage = Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Phd.PermissionToConnectMessage.Parser));
        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Marshaller<global::Phd.SettingsJson> __Marshaller_phd_SettingsJson = Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Phd.SettingsJson.Parser));
        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Marshaller<global::Google.Protobuf.WellKnownTypes.BoolValue> __Marshaller_google_protobuf_BoolValue = Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Google.Protobuf.WellKnownTypes.BoolValue.Parser));
        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Marshaller<global::Google.Protobuf.WellKnownTypes.StringValue> __Marshaller_google_protobuf_StringValue = Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Google.Protobuf.WellKnownTypes.StringValue.Parser));
        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Marshaller<global::Phd.TestGatewayMessage> __Marshaller_phd_TestGatewayMessage = Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Phd.TestGatewayMessage.Parser));
        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Marshaller<global::Phd.StatusReportingMessage> __Marshaller_phd_StatusReportingMessage = Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Phd.StatusReportingMessage.Parser));

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Method<global::Phd.LoggingParameters, global::Google.Protobuf.WellKnownTypes.Empty> __Method_SetLogging = new Method<global::Phd.LoggingParameters, global::Google.Protobuf.WellKnownTypes.Empty>(
            MethodType.Unary,
            __ServiceName,
            "SetLogging",
            __Marshaller_phd_LoggingParameters,
            __Marshaller_google_protobuf_Empty);

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Method<global::Google.Protobuf.WellKnownTypes.Empty, global::Phd.LoggingParameters> __Method_GetLogging = new Method<global::Google.Protobuf.WellKnownTypes.Empty, global::Phd.LoggingParameters>(
            MethodType.Unary,
            __ServiceName,
            "GetLogging",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_phd_LoggingParameters);

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Method<global::Phd.AgentRegistration, global::Phd.HResult> __Method_RegisterAgent = new Method<global::Phd.AgentRegistration, global::Phd.HResult>(
            MethodType.Unary,
            __ServiceName,
            "RegisterAgent",
            __Marshaller_phd_AgentRegistration,
            __Marshaller_phd_HResult);

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Method<global::Phd.AgentRegistration, global::Phd.HResult> __Method_SetActiveAgent = new Method<global::Phd.AgentRegistration, global::Phd.HResult>(
            MethodType.Unary,
            __ServiceName,
            "SetActiveAgent",
            __Marshaller_phd_AgentRegistration,
            __Marshaller_phd_HResult);

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Method<global::Phd.AgentRegistration, global::Phd.HResult> __Method_UnregisterAgent = new Method<global::Phd.AgentRegistration, global::Phd.HResult>(
            MethodType.Unary,
            __ServiceName,
            "UnregisterAgent",
            __Marshaller_phd_AgentRegistration,
            __Marshaller_phd_HResult);

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Method<global::Phd.SettingsContextClientMessage, global::Phd.SessionParameters> __Method_GetSessionParameters = new Method<global::Phd.SettingsContextClientMessage, global::Phd.SessionParameters>(
            MethodType.Unary,
            __ServiceName,
            "GetSessionParameters",
            __Marshaller_phd_SettingsContextClientMessage,
            __Marshaller_phd_SessionParameters);

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Method<global::Phd.HResult, global::Phd.HResult> __Method_TerminateConnection = new Method<global::Phd.HResult, global::Phd.HResult>(
            MethodType.Unary,
            __ServiceName,
            "TerminateConnection",
            __Marshaller_phd_HResult,
            __Marshaller_phd_HResult);

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Method<global::Phd.PermissionToConnectMessage, global::Google.Protobuf.WellKnownTypes.Empty> __Method_PermissionToConnectGranted = new Method<global::Phd.PermissionToConnectMessage, global::Google.Protobuf.WellKnownTypes.Empty>(
            MethodType.Unary,
            __ServiceName,
            "PermissionToConnectGranted",
            __Marshaller_phd_PermissionToConnectMessage,
            __Marshaller_google_protobuf_Empty);

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Method<global::Phd.SettingsContextClientMessage, global::Phd.SettingsJson> __Method_GetSettingsJson = new Method<global::Phd.SettingsContextClientMessage, global::Phd.SettingsJson>(
            MethodType.Unary,
            __ServiceName,
            "GetSettingsJson",
            __Marshaller_phd_SettingsContextClientMessage,
            __Marshaller_phd_SettingsJson);

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Method<global::Phd.SettingsContextClientMessage, global::Google.Protobuf.WellKnownTypes.Empty> __Method_PutSettingsJson = new Method<global::Phd.SettingsContextClientMessage, global::Google.Protobuf.WellKnownTypes.Empty>(
            MethodType.Unary,
            __ServiceName,
            "PutSettingsJson",
            __Marshaller_phd_SettingsContextClientMessage,
            __Marshaller_google_protobuf_Empty);

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Method<global::Phd.SettingsContextClientMessage, global::Google.Protobuf.WellKnownTypes.BoolValue> __Method_LoadSettingsContext = new Method<global::Phd.SettingsContextClientMessage, global::Google.Protobuf.WellKnownTypes.BoolValue>(
            MethodType.Unary,
            __ServiceName,
            "LoadSettingsContext",
            __Marshaller_phd_SettingsContextClientMessage,
            __Marshaller_google_protobuf_BoolValue);

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Method<global::Phd.SettingsContextClientMessage, global::Google.Protobuf.WellKnownTypes.Empty> __Method_UnloadSettingsContext = new Method<global::Phd.SettingsContextClientMessage, global::Google.Protobuf.WellKnownTypes.Empty>(
            MethodType.Unary,
            __ServiceName,
            "UnloadSettingsContext",
            __Marshaller_phd_SettingsContextClientMessage,
            __Marshaller_google_protobuf_Empty);

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Method<global::Google.Protobuf.WellKnownTypes.StringValue, global::Google.Protobuf.WellKnownTypes.StringValue> __Method_GetStationNameEvaluated = new Method<global::Google.Protobuf.WellKnownTypes.StringValue, global::Google.Protobuf.WellKnownTypes.StringValue>(
            MethodType.Unary,
            __ServiceName,
            "GetStationNameEvaluated",
            __Marshaller_google_protobuf_StringValue,
            __Marshaller_google_protobuf_StringValue);

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Method<global::Google.Protobuf.WellKnownTypes.Empty, global::Google.Protobuf.WellKnownTypes.Empty> __Method_ResendHostStatusToGateways = new Method<global::Google.Protobuf.WellKnownTypes.Empty, global::Google.Protobuf.WellKnownTypes.Empty>(
            MethodType.Unary,
            __ServiceName,
            "ResendHostStatusToGateways",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_google_protobuf_Empty);

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Method<global::Google.Protobuf.WellKnownTypes.Empty, global::Google.Protobuf.WellKnownTypes.Empty> __Method_SystemSuspend = new Method<global::Google.Protobuf.WellKnownTypes.Empty, global::Google.Protobuf.WellKnownTypes.Empty>(
            MethodType.Unary,
            __ServiceName,
            "SystemSuspend",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_google_protobuf_Empty);

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Method<global::Google.Protobuf.WellKnownTypes.Empty, global::Google.Protobuf.WellKnownTypes.Empty> __Method_SystemResume = new Method<global::Google.Protobuf.WellKnownTypes.Empty, global::Google.Protobuf.WellKnownTypes.Empty>(
            MethodType.Unary,
            __ServiceName,
            "SystemResume",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_google_protobuf_Empty);

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Method<global::Phd.TestGatewayMessage, global::Google.Protobuf.WellKnownTypes.Empty> __Method_TestGateway = new Method<global::Phd.TestGatewayMessage, global::Google.Protobuf.WellKnownTypes.Empty>(
            MethodType.Unary,
            __ServiceName,
            "TestGateway",
            __Marshaller_phd_TestGatewayMessage,
            __Marshaller_google_protobuf_Empty);

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Method<global::Google.Protobuf.WellKnownTypes.Empty, global::Google.Protobuf.WellKnownTypes.Empty> __Method_CancelTestGateway = new Method<global::Google.Protobuf.WellKnownTypes.Empty, global::Google.Protobuf.WellKnownTypes.Empty>(
            MethodType.Unary,
            __ServiceName,
            "CancelTestGateway",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_google_protobuf_Empty);

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Method<global::Phd.TestGatewayMessage, global::Phd.TestGatewayMessage> __Method_TestGatewayInOneShot = new Method<global::Phd.TestGatewayMessage, global::Phd.TestGatewayMessage>(
            MethodType.Unary,
            __ServiceName,
            "TestGatewayInOneShot",
            __Marshaller_phd_TestGatewayMessage,
            __Marshaller_phd_TestGatewayMessage);

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Method<global::Phd.SettingsContextClientMessage, global::Phd.StatusReportingMessage> __Method_LastStatusReportingProgress = new Method<global::Phd.SettingsContextClientMessage, global::Phd.StatusReportingMessage>(
            MethodType.Unary,
            __ServiceName,
            "LastStatusReportingProgress",
            __Marshaller_phd_SettingsContextClientMessage,
            __Marshaller_phd_StatusReportingMessage);

        [GeneratedCode("grpc_csharp_plugin", null)]
        static readonly Method<global::Google.Protobuf.WellKnownTypes.Empty, global::Google.Protobuf.WellKnownTypes.Empty> __Method_ExitHost = new Method<global::Google.Protobuf.WellKnownTypes.Empty, global::Google.Protobuf.WellKnownTypes.Empty>(
            MethodType.Unary,
            __ServiceName,
            "ExitHost",
            __Marshaller_google_protobuf_Empty,
            __Marshaller_google_protobuf_Empty);

        /// <summary>Service descriptor</summary>
        public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
        {
            get { return global::Phd.PhdReflection.Descriptor.Services[0]; }
        }

        /// <summary>Base class for server-side implementations of PhdService</summary>
        [BindServiceMethod(typeof(PhdService), "BindService")]
        public abstract class PhdServiceBase
        {
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::System.Threading.Tasks.Task<global::Google.Protobuf.WellKnownTypes.Empty> SetLogging(global::Phd.LoggingParameters request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::System.Threading.Tasks.Task<global::Phd.LoggingParameters> GetLogging(global::Google.Protobuf.WellKnownTypes.Empty request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::System.Threading.Tasks.Task<global::Phd.HResult> RegisterAgent(global::Phd.AgentRegistration request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::System.Threading.Tasks.Task<global::Phd.HResult> SetActiveAgent(global::Phd.AgentRegistration request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::System.Threading.Tasks.Task<global::Phd.HResult> UnregisterAgent(global::Phd.AgentRegistration request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::System.Threading.Tasks.Task<global::Phd.SessionParameters> GetSessionParameters(global::Phd.SettingsContextClientMessage request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::System.Threading.Tasks.Task<global::Phd.HResult> TerminateConnection(global::Phd.HResult request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::System.Threading.Tasks.Task<global::Google.Protobuf.WellKnownTypes.Empty> PermissionToConnectGranted(global::Phd.PermissionToConnectMessage request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::System.Threading.Tasks.Task<global::Phd.SettingsJson> GetSettingsJson(global::Phd.SettingsContextClientMessage request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::System.Threading.Tasks.Task<global::Google.Protobuf.WellKnownTypes.Empty> PutSettingsJson(global::Phd.SettingsContextClientMessage request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::System.Threading.Tasks.Task<global::Google.Protobuf.WellKnownTypes.BoolValue> LoadSettingsContext(global::Phd.SettingsContextClientMessage request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::System.Threading.Tasks.Task<global::Google.Protobuf.WellKnownTypes.Empty> UnloadSettingsContext(global::Phd.SettingsContextClientMessage request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::System.Threading.Tasks.Task<global::Google.Protobuf.WellKnownTypes.StringValue> GetStationNameEvaluated(global::Google.Protobuf.WellKnownTypes.StringValue request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::System.Threading.Tasks.Task<global::Google.Protobuf.WellKnownTypes.Empty> ResendHostStatusToGateways(global::Google.Protobuf.WellKnownTypes.Empty request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::System.Threading.Tasks.Task<global::Google.Protobuf.WellKnownTypes.Empty> SystemSuspend(global::Google.Protobuf.WellKnownTypes.Empty request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::System.Threading.Tasks.Task<global::Google.Protobuf.WellKnownTypes.Empty> SystemResume(global::Google.Protobuf.WellKnownTypes.Empty request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::System.Threading.Tasks.Task<global::Google.Protobuf.WellKnownTypes.Empty> TestGateway(global::Phd.TestGatewayMessage request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::System.Threading.Tasks.Task<global::Google.Protobuf.WellKnownTypes.Empty> CancelTestGateway(global::Google.Protobuf.WellKnownTypes.Empty request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::System.Threading.Tasks.Task<global::Phd.TestGatewayMessage> TestGatewayInOneShot(global::Phd.TestGatewayMessage request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::System.Threading.Tasks.Task<global::Phd.StatusReportingMessage> LastStatusReportingProgress(global::Phd.SettingsContextClientMessage request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::System.Threading.Tasks.Task<global::Google.Protobuf.WellKnownTypes.Empty> ExitHost(global::Google.Protobuf.WellKnownTypes.Empty request, ServerCallContext context)
            {
                throw new RpcException(new Status(StatusCode.Unimplemented, ""));
            }

        }

        /// <summary>Client for PhdService</summary>
        public class PhdServiceClient : ClientBase<PhdServiceClient>
        {
            /// <summary>Creates a new client for PhdService</summary>
            /// <param name="channel">The channel to use to make remote calls.</param>
            [GeneratedCode("grpc_csharp_plugin", null)]
            public PhdServiceClient(ChannelBase channel) : base(channel)
            {
            }
            /// <summary>Creates a new client for PhdService that uses a custom <c>CallInvoker</c>.</summary>
            /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
            [GeneratedCode("grpc_csharp_plugin", null)]
            public PhdServiceClient(CallInvoker callInvoker) : base(callInvoker)
            {
            }
            /// <summary>Protected parameterless constructor to allow creation of test doubles.</summary>
            [GeneratedCode("grpc_csharp_plugin", null)]
            protected PhdServiceClient() : base()
            {
            }
            /// <summary>Protected constructor to allow creation of configured clients.</summary>
            /// <param name="configuration">The client configuration.</param>
            [GeneratedCode("grpc_csharp_plugin", null)]
            protected PhdServiceClient(ClientBaseConfiguration configuration) : base(configuration)
            {
            }

            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty SetLogging(global::Phd.LoggingParameters request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return SetLogging(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty SetLogging(global::Phd.LoggingParameters request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_SetLogging, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> SetLoggingAsync(global::Phd.LoggingParameters request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return SetLoggingAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> SetLoggingAsync(global::Phd.LoggingParameters request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_SetLogging, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Phd.LoggingParameters GetLogging(global::Google.Protobuf.WellKnownTypes.Empty request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return GetLogging(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Phd.LoggingParameters GetLogging(global::Google.Protobuf.WellKnownTypes.Empty request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_GetLogging, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Phd.LoggingParameters> GetLoggingAsync(global::Google.Protobuf.WellKnownTypes.Empty request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return GetLoggingAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Phd.LoggingParameters> GetLoggingAsync(global::Google.Protobuf.WellKnownTypes.Empty request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_GetLogging, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Phd.HResult RegisterAgent(global::Phd.AgentRegistration request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return RegisterAgent(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Phd.HResult RegisterAgent(global::Phd.AgentRegistration request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_RegisterAgent, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Phd.HResult> RegisterAgentAsync(global::Phd.AgentRegistration request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return RegisterAgentAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Phd.HResult> RegisterAgentAsync(global::Phd.AgentRegistration request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_RegisterAgent, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Phd.HResult SetActiveAgent(global::Phd.AgentRegistration request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return SetActiveAgent(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Phd.HResult SetActiveAgent(global::Phd.AgentRegistration request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_SetActiveAgent, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Phd.HResult> SetActiveAgentAsync(global::Phd.AgentRegistration request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return SetActiveAgentAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Phd.HResult> SetActiveAgentAsync(global::Phd.AgentRegistration request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_SetActiveAgent, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Phd.HResult UnregisterAgent(global::Phd.AgentRegistration request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return UnregisterAgent(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Phd.HResult UnregisterAgent(global::Phd.AgentRegistration request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_UnregisterAgent, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Phd.HResult> UnregisterAgentAsync(global::Phd.AgentRegistration request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return UnregisterAgentAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Phd.HResult> UnregisterAgentAsync(global::Phd.AgentRegistration request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_UnregisterAgent, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Phd.SessionParameters GetSessionParameters(global::Phd.SettingsContextClientMessage request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return GetSessionParameters(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Phd.SessionParameters GetSessionParameters(global::Phd.SettingsContextClientMessage request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_GetSessionParameters, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Phd.SessionParameters> GetSessionParametersAsync(global::Phd.SettingsContextClientMessage request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return GetSessionParametersAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Phd.SessionParameters> GetSessionParametersAsync(global::Phd.SettingsContextClientMessage request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_GetSessionParameters, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Phd.HResult TerminateConnection(global::Phd.HResult request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return TerminateConnection(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Phd.HResult TerminateConnection(global::Phd.HResult request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_TerminateConnection, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Phd.HResult> TerminateConnectionAsync(global::Phd.HResult request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return TerminateConnectionAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Phd.HResult> TerminateConnectionAsync(global::Phd.HResult request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_TerminateConnection, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty PermissionToConnectGranted(global::Phd.PermissionToConnectMessage request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return PermissionToConnectGranted(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty PermissionToConnectGranted(global::Phd.PermissionToConnectMessage request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_PermissionToConnectGranted, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> PermissionToConnectGrantedAsync(global::Phd.PermissionToConnectMessage request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return PermissionToConnectGrantedAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> PermissionToConnectGrantedAsync(global::Phd.PermissionToConnectMessage request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_PermissionToConnectGranted, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Phd.SettingsJson GetSettingsJson(global::Phd.SettingsContextClientMessage request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return GetSettingsJson(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Phd.SettingsJson GetSettingsJson(global::Phd.SettingsContextClientMessage request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_GetSettingsJson, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Phd.SettingsJson> GetSettingsJsonAsync(global::Phd.SettingsContextClientMessage request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return GetSettingsJsonAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Phd.SettingsJson> GetSettingsJsonAsync(global::Phd.SettingsContextClientMessage request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_GetSettingsJson, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty PutSettingsJson(global::Phd.SettingsContextClientMessage request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return PutSettingsJson(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty PutSettingsJson(global::Phd.SettingsContextClientMessage request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_PutSettingsJson, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> PutSettingsJsonAsync(global::Phd.SettingsContextClientMessage request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return PutSettingsJsonAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> PutSettingsJsonAsync(global::Phd.SettingsContextClientMessage request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_PutSettingsJson, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.BoolValue LoadSettingsContext(global::Phd.SettingsContextClientMessage request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return LoadSettingsContext(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.BoolValue LoadSettingsContext(global::Phd.SettingsContextClientMessage request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_LoadSettingsContext, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.BoolValue> LoadSettingsContextAsync(global::Phd.SettingsContextClientMessage request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return LoadSettingsContextAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.BoolValue> LoadSettingsContextAsync(global::Phd.SettingsContextClientMessage request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_LoadSettingsContext, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty UnloadSettingsContext(global::Phd.SettingsContextClientMessage request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return UnloadSettingsContext(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty UnloadSettingsContext(global::Phd.SettingsContextClientMessage request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_UnloadSettingsContext, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> UnloadSettingsContextAsync(global::Phd.SettingsContextClientMessage request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return UnloadSettingsContextAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> UnloadSettingsContextAsync(global::Phd.SettingsContextClientMessage request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_UnloadSettingsContext, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.StringValue GetStationNameEvaluated(global::Google.Protobuf.WellKnownTypes.StringValue request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return GetStationNameEvaluated(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.StringValue GetStationNameEvaluated(global::Google.Protobuf.WellKnownTypes.StringValue request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_GetStationNameEvaluated, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.StringValue> GetStationNameEvaluatedAsync(global::Google.Protobuf.WellKnownTypes.StringValue request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return GetStationNameEvaluatedAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.StringValue> GetStationNameEvaluatedAsync(global::Google.Protobuf.WellKnownTypes.StringValue request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_GetStationNameEvaluated, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty ResendHostStatusToGateways(global::Google.Protobuf.WellKnownTypes.Empty request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return ResendHostStatusToGateways(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty ResendHostStatusToGateways(global::Google.Protobuf.WellKnownTypes.Empty request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_ResendHostStatusToGateways, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> ResendHostStatusToGatewaysAsync(global::Google.Protobuf.WellKnownTypes.Empty request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return ResendHostStatusToGatewaysAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> ResendHostStatusToGatewaysAsync(global::Google.Protobuf.WellKnownTypes.Empty request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_ResendHostStatusToGateways, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty SystemSuspend(global::Google.Protobuf.WellKnownTypes.Empty request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return SystemSuspend(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty SystemSuspend(global::Google.Protobuf.WellKnownTypes.Empty request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_SystemSuspend, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> SystemSuspendAsync(global::Google.Protobuf.WellKnownTypes.Empty request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return SystemSuspendAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> SystemSuspendAsync(global::Google.Protobuf.WellKnownTypes.Empty request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_SystemSuspend, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty SystemResume(global::Google.Protobuf.WellKnownTypes.Empty request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return SystemResume(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty SystemResume(global::Google.Protobuf.WellKnownTypes.Empty request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_SystemResume, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> SystemResumeAsync(global::Google.Protobuf.WellKnownTypes.Empty request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return SystemResumeAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> SystemResumeAsync(global::Google.Protobuf.WellKnownTypes.Empty request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_SystemResume, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty TestGateway(global::Phd.TestGatewayMessage request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return TestGateway(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty TestGateway(global::Phd.TestGatewayMessage request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_TestGateway, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> TestGatewayAsync(global::Phd.TestGatewayMessage request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return TestGatewayAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> TestGatewayAsync(global::Phd.TestGatewayMessage request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_TestGateway, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty CancelTestGateway(global::Google.Protobuf.WellKnownTypes.Empty request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return CancelTestGateway(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty CancelTestGateway(global::Google.Protobuf.WellKnownTypes.Empty request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_CancelTestGateway, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> CancelTestGatewayAsync(global::Google.Protobuf.WellKnownTypes.Empty request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return CancelTestGatewayAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> CancelTestGatewayAsync(global::Google.Protobuf.WellKnownTypes.Empty request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_CancelTestGateway, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Phd.TestGatewayMessage TestGatewayInOneShot(global::Phd.TestGatewayMessage request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return TestGatewayInOneShot(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Phd.TestGatewayMessage TestGatewayInOneShot(global::Phd.TestGatewayMessage request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_TestGatewayInOneShot, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Phd.TestGatewayMessage> TestGatewayInOneShotAsync(global::Phd.TestGatewayMessage request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return TestGatewayInOneShotAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Phd.TestGatewayMessage> TestGatewayInOneShotAsync(global::Phd.TestGatewayMessage request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_TestGatewayInOneShot, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Phd.StatusReportingMessage LastStatusReportingProgress(global::Phd.SettingsContextClientMessage request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return LastStatusReportingProgress(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Phd.StatusReportingMessage LastStatusReportingProgress(global::Phd.SettingsContextClientMessage request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_LastStatusReportingProgress, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Phd.StatusReportingMessage> LastStatusReportingProgressAsync(global::Phd.SettingsContextClientMessage request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return LastStatusReportingProgressAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Phd.StatusReportingMessage> LastStatusReportingProgressAsync(global::Phd.SettingsContextClientMessage request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_LastStatusReportingProgress, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty ExitHost(global::Google.Protobuf.WellKnownTypes.Empty request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return ExitHost(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual global::Google.Protobuf.WellKnownTypes.Empty ExitHost(global::Google.Protobuf.WellKnownTypes.Empty request, CallOptions options)
            {
                return CallInvoker.BlockingUnaryCall(__Method_ExitHost, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> ExitHostAsync(global::Google.Protobuf.WellKnownTypes.Empty request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken))
            {
                return ExitHostAsync(request, new CallOptions(headers, deadline, cancellationToken));
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            public virtual AsyncUnaryCall<global::Google.Protobuf.WellKnownTypes.Empty> ExitHostAsync(global::Google.Protobuf.WellKnownTypes.Empty request, CallOptions options)
            {
                return CallInvoker.AsyncUnaryCall(__Method_ExitHost, default, options, request);
            }
            [GeneratedCode("grpc_csharp_plugin", null)]
            protected override PhdServiceClient NewInstance(ClientBaseConfiguration configuration)
            {
                return new PhdServiceClient(configuration);
            }
        }

        /// <summary>Creates service definition that can be registered with a server</summary>
        /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
        [GeneratedCode("grpc_csharp_plugin", null)]
        public static ServerServiceDefinition BindService(PhdServiceBase serviceImpl)
        {
            return ServerServiceDefinition.CreateBuilder()
                .AddMethod(__Method_SetLogging, serviceImpl.SetLogging)
                .AddMethod(__Method_GetLogging, serviceImpl.GetLogging)
                .AddMethod(__Method_RegisterAgent, serviceImpl.RegisterAgent)
                .AddMethod(__Method_SetActiveAgent, serviceImpl.SetActiveAgent)
                .AddMethod(__Method_UnregisterAgent, serviceImpl.UnregisterAgent)
                .AddMethod(__Method_GetSessionParameters, serviceImpl.GetSessionParameters)
                .AddMethod(__Method_TerminateConnection, serviceImpl.TerminateConnection)
                .AddMethod(__Method_PermissionToConnectGranted, serviceImpl.PermissionToConnectGranted)
                .AddMethod(__Method_GetSettingsJson, serviceImpl.GetSettingsJson)
                .AddMethod(__Method_PutSettingsJson, serviceImpl.PutSettingsJson)
                .AddMethod(__Method_LoadSettingsContext, serviceImpl.LoadSettingsContext)
                .AddMethod(__Method_UnloadSettingsContext, serviceImpl.UnloadSettingsContext)
                .AddMethod(__Method_GetStationNameEvaluated, serviceImpl.GetStationNameEvaluated)
                .AddMethod(__Method_ResendHostStatusToGateways, serviceImpl.ResendHostStatusToGateways)
                .AddMethod(__Method_SystemSuspend, serviceImpl.SystemSuspend)
                .AddMethod(__Method_SystemResume, serviceImpl.SystemResume)
                .AddMethod(__Method_TestGateway, serviceImpl.TestGateway)
                .AddMethod(__Method_CancelTestGateway, serviceImpl.CancelTestGateway)
                .AddMethod(__Method_TestGatewayInOneShot, serviceImpl.TestGatewayInOneShot)
                .AddMethod(__Method_LastStatusReportingProgress, serviceImpl.LastStatusReportingProgress)
                .AddMethod(__Method_ExitHost, serviceImpl.ExitHost).Build();
        }

        /// <summary>Register service method with a service binder with or without implementation. Useful when customizing the service binding logic.
        /// Note: this method is part of an experimental API that can change or be removed without any prior notice.</summary>
        /// <param name="serviceBinder">Service methods will be bound by calling <c>AddMethod</c> on this object.</param>
        /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
        [GeneratedCode("grpc_csharp_plugin", null)]
        public static void BindService(ServiceBinderBase serviceBinder, PhdServiceBase? serviceImpl)
        {
            serviceBinder.AddMethod(__Method_SetLogging, serviceImpl == null ? null : new UnaryServerMethod<global::Phd.LoggingParameters, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.SetLogging));
            serviceBinder.AddMethod(__Method_GetLogging, serviceImpl == null ? null : new UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::Phd.LoggingParameters>(serviceImpl.GetLogging));
            serviceBinder.AddMethod(__Method_RegisterAgent, serviceImpl == null ? null : new UnaryServerMethod<global::Phd.AgentRegistration, global::Phd.HResult>(serviceImpl.RegisterAgent));
            serviceBinder.AddMethod(__Method_SetActiveAgent, serviceImpl == null ? null : new UnaryServerMethod<global::Phd.AgentRegistration, global::Phd.HResult>(serviceImpl.SetActiveAgent));
            serviceBinder.AddMethod(__Method_UnregisterAgent, serviceImpl == null ? null : new UnaryServerMethod<global::Phd.AgentRegistration, global::Phd.HResult>(serviceImpl.UnregisterAgent));
            serviceBinder.AddMethod(__Method_GetSessionParameters, serviceImpl == null ? null : new UnaryServerMethod<global::Phd.SettingsContextClientMessage, global::Phd.SessionParameters>(serviceImpl.GetSessionParameters));
            serviceBinder.AddMethod(__Method_TerminateConnection, serviceImpl == null ? null : new UnaryServerMethod<global::Phd.HResult, global::Phd.HResult>(serviceImpl.TerminateConnection));
            serviceBinder.AddMethod(__Method_PermissionToConnectGranted, serviceImpl == null ? null : new UnaryServerMethod<global::Phd.PermissionToConnectMessage, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.PermissionToConnectGranted));
            serviceBinder.AddMethod(__Method_GetSettingsJson, serviceImpl == null ? null : new UnaryServerMethod<global::Phd.SettingsContextClientMessage, global::Phd.SettingsJson>(serviceImpl.GetSettingsJson));
            serviceBinder.AddMethod(__Method_PutSettingsJson, serviceImpl == null ? null : new UnaryServerMethod<global::Phd.SettingsContextClientMessage, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.PutSettingsJson));
            serviceBinder.AddMethod(__Method_LoadSettingsContext, serviceImpl == null ? null : new UnaryServerMethod<global::Phd.SettingsContextClientMessage, global::Google.Protobuf.WellKnownTypes.BoolValue>(serviceImpl.LoadSettingsContext));
            serviceBinder.AddMethod(__Method_UnloadSettingsContext, serviceImpl == null ? null : new UnaryServerMethod<global::Phd.SettingsContextClientMessage, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.UnloadSettingsContext));
            serviceBinder.AddMethod(__Method_GetStationNameEvaluated, serviceImpl == null ? null : new UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.StringValue, global::Google.Protobuf.WellKnownTypes.StringValue>(serviceImpl.GetStationNameEvaluated));
            serviceBinder.AddMethod(__Method_ResendHostStatusToGateways, serviceImpl == null ? null : new UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.ResendHostStatusToGateways));
            serviceBinder.AddMethod(__Method_SystemSuspend, serviceImpl == null ? null : new UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.SystemSuspend));
            serviceBinder.AddMethod(__Method_SystemResume, serviceImpl == null ? null : new UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.SystemResume));
            serviceBinder.AddMethod(__Method_TestGateway, serviceImpl == null ? null : new UnaryServerMethod<global::Phd.TestGatewayMessage, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.TestGateway));
            serviceBinder.AddMethod(__Method_CancelTestGateway, serviceImpl == null ? null : new UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.CancelTestGateway));
            serviceBinder.AddMethod(__Method_TestGatewayInOneShot, serviceImpl == null ? null : new UnaryServerMethod<global::Phd.TestGatewayMessage, global::Phd.TestGatewayMessage>(serviceImpl.TestGatewayInOneShot));
            serviceBinder.AddMethod(__Method_LastStatusReportingProgress, serviceImpl == null ? null : new UnaryServerMethod<global::Phd.SettingsContextClientMessage, global::Phd.StatusReportingMessage>(serviceImpl.LastStatusReportingProgress));
            serviceBinder.AddMethod(__Method_ExitHost, serviceImpl == null ? null : new UnaryServerMethod<global::Google.Protobuf.WellKnownTypes.Empty, global::Google.Protobuf.WellKnownTypes.Empty>(serviceImpl.ExitHost));
        }

        [GeneratedCode("grpc_csharp_plugin", null)]
        static void __Helper_SerializeMessage(global::Google.Protobuf.IMessage message, SerializationContext context)
        {
            if (message is global::Google.Protobuf.IBufferMessage)
            {
                context.SetPayloadLength(message.CalculateSize());
                global::Google.Protobuf.MessageExtensions.WriteTo(message, context.GetBufferWriter());
                context.Complete();
                return;
            }
            context.Complete(global::Google.Protobuf.MessageExtensions.ToByteArray(message));
        }

        [GeneratedCode("grpc_csharp_plugin", null)]
        static class __Helper_MessageCache<T>
        {
            public static readonly bool IsBufferMessage = typeof(global::Google.Protobuf.IBufferMessage).IsAssignableFrom(typeof(T));
        }

        [GeneratedCode("grpc_csharp_plugin", null)]
        static T __Helper_DeserializeMessage<T>(DeserializationContext context, global::Google.Protobuf.MessageParser<T> parser) where T : global::Google.Protobuf.IMessage<T>
        {
            if (__Helper_MessageCache<T>.IsBufferMessage)
            {
                return parser.ParseFrom(context.PayloadAsReadOnlySequence());
            }
            return parser.ParseFrom(context.PayloadAsNewBuffer());
        }
    }
}
