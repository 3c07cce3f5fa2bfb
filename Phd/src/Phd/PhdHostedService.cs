/*
 * Serves the requests that per-user agents make over RPC: getting and setting log levels,
 * registering and unregistering agents, exchanging settings and settings contexts as JSON,
 * reporting session parameters and status, forwarding suspend and resume, and running gateway
 * connection tests. Each method works against a ServiceHost supplied through the constructor or
 * Init, and against singleton managers for agents, settings contexts, settings, status and the
 * server. RegisterAgent probes the agents already known and drops any that fail. It then pushes
 * the host status, the settings contexts and the active users to the new agent. Gateway tests
 * share a set of fields guarded by lock(this), so only one test runs at a time, and either the
 * report handler or CancelTestGateway clears that state. Settings writes set ServiceHost.Loading
 * to true for the duration of the change and back to false afterwards.
 */
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Transport.EvvorioNetClient;
using Proxy.Mono.Utility;
using Proxy.Mono.Utility.EvvorioPlatformInfo;
using System;
using System.Collections.Generic;
using System.Json;
using System.Threading.Tasks;
using Debug = Proxy.Debug;
using PhSettings = Proxy.Mono.Host.PhSettings;
using EvvorioConfig = Proxy.Mono.Utility.EvvorioConfig;
using EvvorioLog = Proxy.Mono.Utility.EvvorioLog;
using EvvorioPlatformInfo = Proxy.Mono.Utility.EvvorioPlatformInfo;

namespace Phd
{
    /// <summary>
    /// Has no state of its own beyond the host, the logger, the gateway-test fields and the GC dump
    /// timestamp. Every other piece of data comes from the singleton managers.
    /// </summary>
    public class PhdHostedService
    {
        /// <summary>
        /// Host whose ProxyHost and ProxyHostUI receive the forwarded calls. It stays null until
        /// Init runs, so any method that touches it fails before then.
        /// </summary>
        ServiceHost _serviceHost = null;
        /// <summary>
        /// Logger supplied through Init and exposed through the Logger property. After Init, the
        /// code itself uses only Debug.Log.
        /// </summary>
        Microsoft.Extensions.Logging.ILogger<ServiceHost> _logger = null;
        /// <summary>
        /// Status-reporting client for the gateway test in progress. It is non-null only between
        /// the start of a test and its report or cancellation.
        /// </summary>
        Proxy.Mono.Host.PhServer.TestStatusReportingClient testClient = null;
        /// <summary>
        /// True from the start of a gateway test until a report handler or CancelTestGateway clears
        /// it. While it is set, TestGateway ignores new requests and TestGatewayInOneShot refuses
        /// them.
        /// </summary>
        bool inGatewayTest = false;
        /// <summary>
        /// Socket of the agent that started a normal (non-one-shot) test.
        /// OnTestGatewayConnectionReport uses it to find the agent's channel for sending back the
        /// result.
        /// </summary>
        string gatewayTestSocket;

        // One-Shot Helper:
        bool inGatewayTestOneShot = false;
        /// <summary>
        /// Completion source whose Task is returned by TestGatewayInOneShot. It is completed by
        /// OnTestGatewayConnectionReportOneShot, or by CancelTestGateway with a "Test cancelled"
        /// failure.
        /// </summary>
        TaskCompletionSource<TestGatewayMessage> tcsGatewayTestComplete = null;

        /// <summary>
        /// Starts at MinValue, so the first LastStatusReportingProgress call always writes a GC
        /// dump.
        /// </summary>
        DateTime lastGCDump_ = DateTime.MinValue;

        /// <summary>
        /// Convenience constructor that runs Init straight away.
        /// </summary>
        public PhdHostedService(ServiceHost host, Microsoft.Extensions.Logging.ILogger<ServiceHost> logger)
        {
            Init(host, logger);
        }
        /// <summary>
        /// Leaves the host and logger null. Init must be called before any method that uses
        /// _serviceHost or logs through _logger.
        /// </summary>
        public PhdHostedService()
        {
        }
        /// <summary>
        /// Stores the host and logger and logs once through the supplied logger. That logger must
        /// therefore not be null.
        /// </summary>
        public void Init(ServiceHost host, Microsoft.Extensions.Logging.ILogger<ServiceHost> logger)
        {
            _serviceHost = host;
            _logger = logger;
            _logger.LogInformation("PhdHostedService[] initialized");
        }

        /// <summary>
        /// Converts the wire log level into the utility log level by its numeric value, so both
        /// enums must keep matching numbers. The level and the debug flags are applied globally,
        /// and the level is also applied to file logging. Failures are only logged, and the caller
        /// always gets Empty.
        /// </summary>
        public async Task<Empty> SetLogging(Phd.LogLevel Level, UInt64 Flags)
        {
            Debug.Log.WriteInfo("Phd.SetLogging: Level:{0}, Flags:0x{1:X16}", Level, Flags);
            try
            {
                // A plain numeric cast. A Phd.LogLevel value with no counterpart passes through
                // unchecked as an undefined EvvorioLog.LogLevel.
                var lvl = (EvvorioLog.LogLevel)Level;
                EvvorioLog.LogManager.LogLevel = lvl;
                EvvorioLog.LogManager.DebugFlags = Flags;
                // Applied after the global LogManager values, so file logging follows the same
                // level that was just set.
                Program.ApplyFileLogLevel(lvl);
                Debug.Log.WriteInfo("Phd.SetLogging: applied Level:{0}, Flags:0x{1:X16}", lvl, Flags);
            }
            catch (Exception ex)
            {
                Debug.Log.WriteException(ex);
            }
            // Task.FromResult is already complete, so this await returns at once without yielding.
            return await Task.FromResult(new Empty());
        }
        /// <summary>
        /// The reverse of SetLogging's cast. If reading fails, the response still goes out with its
        /// default Level and Flags.
        /// </summary>
        public async Task<LoggingParameters> GetLogging()
        {
            LoggingParameters response = new LoggingParameters();
            try
            {
                response.Level = (Phd.LogLevel)EvvorioLog.LogManager.LogLevel;
                response.Flags = EvvorioLog.LogManager.DebugFlags;
                Debug.Log.WriteInfo("Phd.GetLogging: Level:{0}, Flags:0x{1:X16}", response.Level, response.Flags);
            }
            catch (Exception ex)
            {
                Debug.Log.WriteException(ex);
            }
            return await Task.FromResult(response);
        }

        /// <summary>
        /// The IsActive argument is never used as passed; it is recomputed from the context further
        /// down. Returns 0 on success, a specific error code when the manager refuses the
        /// registration, and E_FAIL on any exception.
        /// </summary>
        public async Task<HResult> RegisterAgent(string Context, string Socket, Int32 Pid, string User, bool IsActive)
        {
            // An empty context is treated as "Root" for the rest of the method, including the
            // activity decision and UpdateContexts.
            if (Context == "")
            {
                Debug.Log.WriteInfo("Phd.RegisterAgent: Socket:{1}, Pid:{2}, User:{3}, IsActive{4}, Context coerced from \"\" to \"Root\"",
                    Context, Socket, Pid, User, IsActive);
                Context = "Root";
            }
            else
            {
                Debug.Log.WriteInfo("Phd.RegisterAgent: Socket:{1}, Pid:{2}, User:{3}, IsActive{4}, Context:{0}",
                    Context, Socket, Pid, User, IsActive);
            }

            // The first agent registration moves an idle host to Active. Any other state is left
            // alone.
            PhSettings.Status status = PhSettings.Status.Instance;
            if (status.State == Proxy.Mono.Common.Host.HostState.Idle)
            {
                status.State = Proxy.Mono.Common.Host.HostState.Active;
            }

            try
            {
                // Test existing agents
                var recordlist = UserAgentManager.Instance.GetAllAgents();
                // Every known agent is probed before the new one is added, and a record whose
                // Failures count is above zero is unregistered. That includes a record that failed
                // in an earlier registration but answered this time.
                foreach (UserAgentRecord record in recordlist)
                {
                    try
                    {
                        Debug.Log.WriteInfo("Phd.RegisterAgent: testing agent for {0} at {1} in context {2} via ScreenIsAsleep", record.User, record.Socket, record.Context);
                        var c = new PhaService.PhaServiceClient(record.Channel);
                        Google.Protobuf.WellKnownTypes.Empty emptyRequest = new Google.Protobuf.WellKnownTypes.Empty();
                        // The call carries a deadline five seconds after the current UTC time. The
                        // result is discarded, because only whether the call throws matters.
                        c.IsScreenAsleep(emptyRequest, null, System.DateTime.UtcNow.AddSeconds(5));
                    }
                    catch (Exception ex)
                    {
                        record.Failures++;
                        Debug.Log.WriteError("Phd.RegisterAgent: ScreenIsAsleep test caught exception");
                        Debug.Log.WriteException(ex);
                    }

                    if (record.Failures > 0)
                    {
                        UserAgentManager.Instance.UnregisterAgent(record.Socket);
                    }
                }

                var ch = Grpc.Net.Client.GrpcChannel.ForAddress("http://" + Socket);

                // Root agents are always active. A context agent is active only when its context
                // matches the connected context, ignoring case; for example, with ConnectedContext
                // "Sales", "sales" is active and "Lab" is not. The "" test can no longer match
                // here because of the coercion above.
                if (Context == "" || Context == "Root" || Context.EqualsNoCase(status.ConnectedContext))
                {
                    IsActive = true;
                }
                else
                {
                    IsActive = false;
                }
                UserAgentRecord agent = UserAgentManager.Instance.RegisterAgent(Context, Socket, ch, Pid, User, IsActive);
                // A null record means the manager refused the registration. The channel is
                // disposed, nothing is pushed to the agent, and the fixed error code is returned.
                if (agent == null)
                {
                    Debug.Log.WriteInfo("Phd.RegisterAgent: Socket:{0} failed!", Socket);
                    ch.Dispose();
                    return new HResult { Scode = unchecked((int)0xC004C025) };
                }

                Debug.Log.WriteInfo("Phd.RegisterAgent: agent for {0} at {1} context:{2}, is {3}active",
                    User, Socket, agent.Context, (agent.IsActive ? "" : "not "));

                //
                // Note: a version of IHostApplication.PlatformInfo() also exists on PROXYHost, but Phd and other API-like
                //   layers are often not coupled to that library so IEvvorioPlatformInfo items often set the MainWindow Title
                //   or platform-specific preferences like sound system, etc., using the information gathered here.
                //
                String name;
                Version version;
                // The platform name and version come from the host UI. The cast on the next line
                // assumes a Linux platform handler; any other handler type throws
                // InvalidCastException, which the outer catch turns into E_FAIL.
                _serviceHost.ProxyHostUI.PlatformInfo(out name, out version);
                ((EvvorioPlatformInfoLinux)EvvorioPlatformInfo.Global.Handler).PlatformVersionAsString = name;
                EvvorioConfig.Global.Version = version;

                // Rebuilds the macro substitution mappings from the network name, platform
                // handler, global settings and status, after the platform version string above has
                // been updated.
                Server.InitializeMacroSubstitutionMappings(
                    ServerMgr.Instance.NetworkName,
                    EvvorioPlatformInfo.Global.Handler,
                    PhSettings.Settings.Instance,
                    PhSettings.Status.Instance);

                //
                // Now call back to the app to notify connect to server succeeded, application can then send status crap
                await _serviceHost.ProxyHostUI.NewAgentStatusUpdate(
                    agent,
                    _serviceHost.ProxyHost.State,
                    _serviceHost.ProxyHost.SharingState,
                    _serviceHost.ProxyHost.WaitingForPermissionToConnect,
                    PhSettings.Status.Instance.StatusReportingState
                    );

                // At this point, it'd be nice to send Context, Config, User data to the agent before
                //    starting to process user events; otherwise, HostApplication->StartSharingBegin()
                //    can be invoked by client messages like StatusReporting, etc., which use the user
                //    agent's gateway configs.
                await UpdateContexts(agent);

                // Runs after UpdateContexts, so the agent already knows its contexts and gateway
                // configs before it is told about viewers that are already connected.
                await UpdateUsers(agent);

                // This is only ever true on the initial login of a windows user... after this, the
                //    phasrvr knows the user has joined the main window session and will reject
                //    connections regardless of the level of the GPO permits.
                if (_serviceHost.ProxyHost.WaitingForPermissionToConnect)
                {
                    // The four stored parameters go unchanged to the newly registered agent's UI,
                    // under the fixed application name "RemoteControl".
                    var p = _serviceHost.ProxyHost.ResetPermissionToConnectParams();
                    _serviceHost.ProxyHostUI.RequestPermissionToConnectEx(
                        "RemoteControl",
                        p.Item1, p.Item2, p.Item3, p.Item4);
                }

                // Success also covers agents whose status, context or user callbacks found nothing
                // to send.
                return new HResult
                {
                    Scode = 0
                };
            }
            catch (Exception ex)
            {
                Debug.Log.WriteException(ex);
                // An exception thrown after the manager's RegisterAgent call leaves the agent
                // registered even though the caller receives E_FAIL.
                return new HResult {  Scode = unchecked((int)0x80004005) };   // E_FAIL
            }
        }
        /// <summary>
        /// Decides, for each loaded settings context, what the registering agent must hear. A root
        /// agent is told about contexts for which its user has no instance agent yet. An instance
        /// agent whose own context matches first has that context's gateway configs refreshed from
        /// the root copies, and is then told about it. Other contexts are skipped. A null context
        /// list sends nothing.
        /// </summary>
        private async Task UpdateContexts(UserAgentRecord agent)
        {
            // This could and probably should be simplified, but.... later.
            List<SettingsContext> contexts = SettingsContextManager.Instance.GetAllContexts();
            Debug.Log.WriteInfo("Phd.RegisterAgent.UpdateContexts: Agent for {0} at {1} found {2} context(s)",
                agent.User, agent.Socket, contexts?.Count ?? 0);
            if (contexts != null)
            {
                // The root gateway configs are copied once, before the loop, and each context's
                // gateways are matched against that snapshot.
                GatewayConfig[] rootgateways = Settings.Instance.GatewayConfigs.CopyToArray();
                foreach (var ctx in contexts)
                {
                    Debug.Log.WriteInfo("Phd.RegisterAgent.UpdateContexts: processing context {0}...", ctx.Context);
                    // An exact, case-sensitive comparison. RegisterAgent has already turned ""
                    // into "Root", so that case lands here.
                    if (agent.Context == "Root")
                    {
                        // Root agent is being registered > for a context agent that has already connected,
                        //   we want the ROOT agent's (phagent.exe running in the user's session) list of
                        //   contexts so that if the context agent(s) go away while the user is still logged
                        //   on, root agents can still spawn context agents for the same user in the same
                        //   context as needed, no matter which context it is.
                        // So the context agents for this PID/User should not know about the root agent
                        //   who's just registered here; this root agent will not be contacted for synch requests
                        //   but it will still be used to spawn context agents upon request.
                        UserAgentRecord contextagent = UserAgentManager.Instance.GetInstanceAgents().Find(
                            (a) => a.Context.EqualsNoCase(ctx.Context) && (a.User == agent.User));
                        // A root agent is told about a context only when no instance agent of the
                        // same user, found by case-insensitive context match, exists yet.
                        if (contextagent == null)
                        {
                            Debug.Log.WriteInfo("Phd.RegisterAgent.UpdateContexts: found no instance agent for this context, calling NewAgentSettingsContextAdded back to root agent for {0} at {1}",
                                agent.User, agent.Socket);
                            await _serviceHost.ProxyHostUI.NewAgentSettingsContextAdded(
                                agent,
                                ctx.Context,
                                ctx.Settings.WorkstationID,
                                ctx.Settings.HostPIN
                                );
                        }
                        else
                        {
                            Debug.Log.WriteInfo("Phd.RegisterAgent.UpdateContexts: found existing agent for this context for user {0} at {1}", contextagent.User, contextagent.Context);
                        }
                    }
                    else if (agent.Context.EqualsNoCase(ctx.Context))
                    {
                        // This is the first time the instance agent is coming online for this context,
                        //   load this context with the current up-to-date GPO config if found.
                        // Need to populate this agent's context-specific gateway config "connect ok"
                        //    and "connect error" properties with the values from root.settings
                        Debug.Log.WriteInfo("Phd.RegisterAgent.UpdateContexts: Context {0} has {1} gateway configs",
                            ctx.Context, ctx.Settings.GatewayConfigs.Count);
                        // Copies the context's gateway list so the loop works on a stable array
                        // while the configs themselves are updated.
                        GatewayConfig[] gateways = ctx.Settings.GatewayConfigs.CopyToArray();
                        foreach (GatewayConfig ctxgateway in gateways)
                        {
                            // Gateways are paired with root entries by Key, using the first match.
                            // A context gateway whose key is absent from root is logged and left
                            // as it is.
                            GatewayConfig rootgateway = Array.Find(rootgateways, (rootgateway) => { return rootgateway.Key == ctxgateway.Key; });
                            if (rootgateway != null)
                            {
                                // The root config is serialized and written onto the context
                                // config in place. The log records LastStatus and
                                // IsConnectionActive before and after the copy.
                                var data = rootgateway.SerializeInternal(false);
                                var oldstatus = ctxgateway.LastStatus;
                                var oldconnstatus = ctxgateway.IsConnectionActive;
                                GatewayConfig.SetGatewayConfigInfoInternal(ctxgateway, data, false);
                                Debug.Log.WriteInfo("Phd.RegisterAgent.UpdateContexts: matched config Key:{0}, Station:{1}, Status:{2}=>{3}, IsConnectionActive:{4}=>{5}",
                                    ctxgateway.Key, ctxgateway.StationSpecifier, oldstatus, ctxgateway.LastStatus, oldconnstatus, ctxgateway.IsConnectionActive);
                            }
                            else
                            {
                                // An unmatched config stays in the context with its own values and
                                // is still sent with the context below.
                                Debug.Log.WriteError("Phd.RegisterAgent.UpdateContexts: could not match Config Key:{0}, Station:{1} in context {2}",
                                    ctxgateway.Key, ctxgateway.StationSpecifier, ctx.Context);
                            }
                        }


                        Debug.Log.WriteInfo("Phd.RegisterAgent.UpdateContexts: calling NewAgentSettingsContextAdded back to instance agent for {0} at {1}",
                            agent.User, agent.Socket);
                        // Sent once, after all of the context's gateway configs have been
                        // refreshed, along with the context's workstation ID and PIN.
                        await _serviceHost.ProxyHostUI.NewAgentSettingsContextAdded(
                            agent,
                            ctx.Context,
                            ctx.Settings.WorkstationID,
                            ctx.Settings.HostPIN
                            );
                    }
                    else
                    {
                        // A context belonging to some other instance agent produces nothing for
                        // this agent.
                        Debug.Log.WriteInfo("Phd.RegisterAgent.UpdateContexts: context {0} does not match registering agent", ctx.Context);
                    }
                }
            }
        }
        /// <summary>
        /// Replays every active user record to the newly registered agent as a viewer-entered
        /// event. No users means no callbacks.
        /// </summary>
        private async Task UpdateUsers(UserAgentRecord agent)
        {
            //
            // All current users connected to this server are "new" to this agent being registered
            //
            foreach (ActiveUserRecord user in ActiveUsers.Instance.Records)
            {
                WireProtocolViewerEnteredJointArgs args;
                // The two constructor overloads differ in parameter order as well as in the AppId
                // type. The Guid form takes WksId and ProcessId before TypeFlags, while the Int64
                // form takes TypeFlags first, so arguments must not be swapped between the
                // branches.
                if (user.AppIdIsGuid)
                {
                    args = new WireProtocolViewerEnteredJointArgs(
                        user.AppId_Guid,
                        user.WksId,
                        user.ProcessId,
                        user.TypeFlags,
                        user.DisplayName,
                        user.AuthenticatedName,
                        user.Protocol,
                        user.Address
                        );
                }
                else
                {
                    args = new WireProtocolViewerEnteredJointArgs(
                        user.AppId_I64,
                        user.TypeFlags,
                        user.WksId,
                        user.ProcessId,
                        user.DisplayName,
                        user.AuthenticatedName,
                        user.Protocol,
                        user.Address
                        );
                }
                Debug.Log.WriteInfo("RegisterAgent: calling NewAgentViewerEnteredJoint back to agent for {0} at {1}", agent.User, agent.Socket);
                // The services bit set is reduced to one application type, and that type is sent
                // with the user's gateway.
                var type = ConvertServicesToApplicationType(user.ActiveServices);
                await _serviceHost.ProxyHostUI.NewAgentViewerEnteredJoint(
                    agent, args, user.Gateway, type);
            }
        }
        /// <summary>
        /// Checks the bits in a fixed priority order. For example, Collaboration|Audio gives
        /// CollaborationClient, FileTransfer|Video gives FileTransferClient, Audio alone or Video
        /// alone gives RemoteControlClient, and no recognised bit gives Unknown.
        /// </summary>
        private static Proxy.Mono.Common.Host.HostApplicationType ConvertServicesToApplicationType(ActiveUserRecord.Services services)
        {
            if ((services & ActiveUserRecord.Services.CollaborationService) != 0)
                return Proxy.Mono.Common.Host.HostApplicationType.CollaborationClient;
            if ((services & ActiveUserRecord.Services.FileTransferService) != 0)
                return Proxy.Mono.Common.Host.HostApplicationType.FileTransferClient;
            if ((services & (ActiveUserRecord.Services.AudioService | ActiveUserRecord.Services.VideoService)) != 0)
                return Proxy.Mono.Common.Host.HostApplicationType.RemoteControlClient;
            return Proxy.Mono.Common.Host.HostApplicationType.Unknown;
        }
        /// <summary>
        /// Marks the agent at Socket as active. It then either repeats a pending permission request
        /// or pushes the current host status to whichever agent the manager now reports as active.
        /// Any exception gives E_FAIL.
        /// </summary>
        public Task<HResult> SetActiveAgent(string Socket)
        {
            Debug.Log.WriteInfo("Phd.SetActiveAgent: Socket:{0}", Socket);
            try
            {
                UserAgentManager.Instance.SetActiveAgent(Socket);

                // Only one of the two callbacks is made: a pending permission request takes the
                // place of the status update.
                if (_serviceHost.ProxyHost.WaitingForPermissionToConnect)
                {
                    // This is only ever true on the initial login of a windows user... after this, the
                    //    phasrvr knows the user has joined the main window session and will reject
                    //    connections regardless of the level of the GPO permits.
                    var p = _serviceHost.ProxyHost.ResetPermissionToConnectParams();
                    // Uses the same "RemoteControl" request and stored parameters as
                    // RegisterAgent.
                    _serviceHost.ProxyHostUI.RequestPermissionToConnectEx(
                        "RemoteControl",
                        p.Item1, p.Item2, p.Item3, p.Item4);
                }
                else
                {
                    // Now call back to the app to notify connect to server succeeded, application can then send status crap
                    _serviceHost.ProxyHostUI.NewAgentStatusUpdate(
                        UserAgentManager.Instance.GetActiveAgent(),
                        _serviceHost.ProxyHost.State,
                        _serviceHost.ProxyHost.SharingState,
                        _serviceHost.ProxyHost.WaitingForPermissionToConnect,
                        PhSettings.Status.Instance.StatusReportingState
                        );
                }
            }
            catch (Exception ex)
            {
                Debug.Log.WriteException(ex);
                return Task.FromResult(new HResult
                {
                    Scode = unchecked((int)0x80004005)   // E_FAIL
                });
            }
            return Task.FromResult(new HResult
            {
                Scode = 0
            });
        }
        /// <summary>
        /// Removes the agent registered at Socket through the manager. An exception from the
        /// manager gives E_FAIL; otherwise 0 is returned.
        /// </summary>
        public Task<HResult> UnregisterAgent(string Socket)
        {
            Debug.Log.WriteInfo("Phd.UnregisterAgent: Socket:{0}", Socket);
            try
            {
                UserAgentManager.Instance.UnregisterAgent(Socket);
            }
            catch (Exception ex)
            {
                Debug.Log.WriteException(ex);
                return Task.FromResult(new HResult
                {
                    Scode = unchecked((int)0x80004005)   // E_FAIL
                });
            }
            return Task.FromResult(new HResult
            {
                Scode = 0
            });
        }
        /// <summary>
        /// Forwards the agent's permission answer to the host UI. Failures are only logged, and the
        /// caller always receives Empty.
        /// </summary>
        public Task<Empty> PermissionToConnectGranted(bool Granted, string Application, string Gateway)
        {
            Debug.Log.WriteInfo("PermissionToConnectGranted: Granted:{0}, Application:{1}, Gateway:{2}", Granted, Application, Gateway);
            try
            {
                _serviceHost.ProxyHostUI.NotifyPermissionToConnectGranted(Granted, Application, Gateway);
            }
            catch (Exception ex)
            {
                Debug.Log.WriteException(ex);
            }
            return Task.FromResult(new Empty());
        }
        /// <summary>
        /// Hands the reason code straight to the host, logging it in hex first. An exception gives
        /// E_FAIL.
        /// </summary>
        public Task<HResult> TerminateConnection(int Reason)
        {
            Debug.Log.WriteInfo("TerminateConnection: Reason:0x{0:X}", Reason);
            try
            {
                _serviceHost.ProxyHost.TerminateConnection(Reason);
            }
            catch(Exception ex)
            {
                Debug.Log.WriteException(ex);
                return Task.FromResult(new HResult
                {
                    Scode = unchecked((int)0x80004005)   // E_FAIL
                });
            }
            return Task.FromResult(new HResult
            {
                Scode = 0
            });
        }
        /// <summary>
        /// Three values come from global config keys. The workstation ID and PIN come from the
        /// named context, or from the workstation config for "Root" and "". An unknown context
        /// yields empty strings. Exceptions are logged, and whatever was gathered is still
        /// returned.
        /// </summary>
        public Task<SessionParameters> GetSessionParameters(string Context)
        {
            SessionParameters response = new SessionParameters();
            string protocol = "";
            string station = "";
            string gateway = "";
            string workstationId = "";
            string hostpin = "";
            string workstationIdGuid = "";
            try
            {
                // GetValue may leave these values null, which is why each one is coalesced to ""
                // when the response is filled.
                EvvorioConfig.Global.Handler.GetValue("ProxySharedMemoryBlock_protocol", out protocol);
                EvvorioConfig.Global.Handler.GetValue("ProxySharedMemoryBlock_station", out station);
                EvvorioConfig.Global.Handler.GetValue("ProxySharedMemoryBlock_gateway", out gateway);
                // Both "" and "Root" select the workstation-wide values in the else branch.
                if (Context != "" && Context != "Root")
                {
                    var context = SettingsContextManager.Instance.GetContext(Context);
                    workstationId = context?.WorkstationID ?? "";
                    hostpin = context?.HostPIN ?? "";
                }
                else
                {
                    // Root
                    workstationId = EvvorioConfig.WorkstationConfig.Instance.WorkstationId.ToString();
                    // In the root branch the ID is turned into a string by ToString on the
                    // workstation ID.
                    hostpin = EvvorioConfig.WorkstationConfig.Instance.HostPIN;
                }
                // Wraps the ID in braces; for example, "abc" becomes "{abc}" and an unknown
                // context gives "{}". If an exception fires before this line, the response carries
                // "" instead.
                workstationIdGuid = "{" + workstationId + "}";
            }
            catch (Exception ex)
            {
                Debug.Log.WriteException(ex);
            }
            // Null config values become "", so the response fields are never set to null here.
            response.Protocol = protocol ?? "";
            response.Station = station ?? "";
            response.Gateway = gateway ?? "";
            response.WorkstationID = workstationIdGuid;
            response.HostPIN = hostpin;
            Debug.Log.WriteInfo("GetSessionParameters({3}): Protocol:{0}, Station:{1}, Gateway:{2}",
                response.Protocol,
                response.Station,
                response.Gateway,
                Context);

            return Task.FromResult(response);
        }
        /// <summary>
        /// Starts from "{}", which is what the caller receives for an unknown context, a context
        /// with no settings, or an exception. For a named context, every gateway config that
        /// matches a root config by Key is overwritten from root before the context is serialized,
        /// so the JSON carries root's current values.
        /// </summary>
        public Task<SettingsJson> GetSettingsJson(string Socket, string Context)
        {
            Debug.Log.WriteInfo("GetSettingsJson({0}, {1})", Socket, Context);
            SettingsJson response = new SettingsJson();
            response.Settings = "{}";
            try
            {
                if (Context != "" && Context != "Root")
                {
                    var context = SettingsContextManager.Instance.GetContext(Context);
                    if (context != null && context.Settings != null)
                    {
                        // Both lists are copied before matching, as in UpdateContexts, and the
                        // same Key pairing rules apply.
                        GatewayConfig[] gateways = context.Settings.GatewayConfigs.CopyToArray();
                        GatewayConfig[] rootgateways = Settings.Instance.GatewayConfigs.CopyToArray();
                        Debug.Log.WriteInfo("GetSettingsJson: Context {0} has {1} gateway configs",
                            context.Context, context.Settings.GatewayConfigs.Count);
                        foreach (GatewayConfig ctxgateway in gateways)
                        {
                            GatewayConfig rootgateway = Array.Find(rootgateways, (rootgateway) => { return rootgateway.Key == ctxgateway.Key; });
                            if (rootgateway != null)
                            {
                                var data = rootgateway.SerializeInternal(false);
                                var oldstatus = ctxgateway.LastStatus;
                                var oldconnstatus = ctxgateway.IsConnectionActive;
                                // Updates the context's live config object, not just the copy, so
                                // the refreshed values remain in the context after this call.
                                GatewayConfig.SetGatewayConfigInfoInternal(ctxgateway, data, false);
                                Debug.Log.WriteInfo("GetSettingsJson: matched config Key:{0}, Station:{1}, Status:{2}=>{3}, IsConnectionActive:{4}=>{5}",
                                    ctxgateway.Key, ctxgateway.StationSpecifier, oldstatus, ctxgateway.LastStatus, oldconnstatus, ctxgateway.IsConnectionActive);
                            }
                            else
                            {
                                Debug.Log.WriteError("GetSettingsJson: could not match Config Key:{0}, Station:{1} in context {2}",
                                    ctxgateway.Key, ctxgateway.StationSpecifier, context.Context);
                            }
                        }
                        // The context's settings are serialized under the requested context name.
                        response.Settings = context.Settings.SaveSettingsInternal(Context, false);
                    }
                }
                else
                {
                    // "" and "Root" both serialize the global settings, passing the context string
                    // through unchanged.
                    response.Settings = Settings.Instance.SaveSettingsInternal(Context, false);
                }
            }
            catch (Exception ex)
            {
                Debug.Log.WriteException(ex);
            }

            return Task.FromResult(response);
        }
        /// <summary>
        /// For a named context, only the CertError of gateway configs already in that context is
        /// taken from the incoming JSON; everything else in it is ignored. For "" or "Root", the
        /// whole JSON is loaded into global settings and saved. Loading stays true while this runs,
        /// and any exception is logged.
        /// </summary>
        public Task<Empty> PutSettingsJson(SettingsContextClientMessage msg)
        {
            Debug.Log.WriteInfo("PutSettingsJson({0}, {1})", msg.Socket, msg.Context);
            _serviceHost.Loading = true;

            try
            {
                if (msg.Context != "" && msg.Context != "Root")
                {
                    // First Merge GatewayConfigs into the context, then serialize for SetSettings...

                    //
                    // We do not support changing anything about a context-based agent in context-based settings.
                    //

                    //
                    // Until/Unless we start reading/persisting gateway config stuff in per-context based
                    //    settings files (maybe restrict InitGatewayConfig to all vs Root, 3.2.0?)....
                    //    ... settings context will only update gateway configs with cert error info if
                    //    the currently-connected agent has issues with connecting in the context of gateways
                    //    configured only in the GPO.
                    //
                    var json = JsonValue.Parse(msg.Settings); // Not Hoisted: or SettingsContextClientMessage.Settings is deserialized by protobuf already!!!!
                    // A top-level array or scalar throws here. The catch logs it, and Loading is
                    // still reset afterwards.
                    if (json.JsonType != JsonType.Object)
                    {
                        throw new Exception("PutSettingsJson: No root object.");
                    }

                    var root = (JsonObject)json;
                    // JSON without "gatewayConfigs" leaves the named context untouched.
                    if (root.ContainsKey("gatewayConfigs"))
                    {
                        // Becomes null for an unknown context or one with no settings, in which
                        // case nothing is applied.
                        GatewayConfig[] gateways = SettingsContextManager.Instance
                            .GetContext(msg.Context)?.Settings?.GatewayConfigs.CopyToArray();

                        // get gatewayconfigs from new settings json
                        if (gateways != null)
                        {
                            GatewayConfigList newgateways = new GatewayConfigList();
                            // The cast throws if "gatewayConfigs" is not a JSON array, and that
                            // exception is caught below like any other.
                            newgateways.Deserialize((JsonArray)root["gatewayConfigs"]);
                            root.Remove("gatewayConfigs");

                            foreach (var newcfg in newgateways)
                            {
                                // Incoming configs are matched to context configs by Key. An
                                // incoming key with no match in the context is logged and skipped.
                                GatewayConfig ctxgatewayconfig = Array.Find(gateways, (ctxgateway) => { return ctxgateway.Key == newcfg.Key; });
                                if (ctxgatewayconfig != null)
                                {
                                    // Only these settings will only update the context versions of a gateway
                                    //    config in a settings context; setting any gatewayconfig property will be
                                    //    maintained in the settings context
                                    if (ctxgatewayconfig.CertError != null && newcfg.CertError != null)
                                    {
                                        // Both sides must already have a CertError. A context
                                        // config without one never gains one through this path.
                                        Debug.Log.WriteInfo("PutSettingsJson: matched config Key:{0}, Station:{1}, CertError.Action:{2}=>{3}",
                                            ctxgatewayconfig.Key, ctxgatewayconfig.StationSpecifier, ctxgatewayconfig.CertError.Action, newcfg.CertError.Action);
                                        // The same CertError object is assigned to the context
                                        // config here and to the root config below, so both hold
                                        // one reference.
                                        ctxgatewayconfig.CertError = newcfg.CertError;

                                        // And make sure it's updated in root as well...
                                        GatewayConfig rootgatewayconfig = Settings.Instance.GatewayConfigs.ByKey(newcfg.Key);
                                        // Root is looked up by the same key. If the key is missing
                                        // from root, only the context copy changes.
                                        if (rootgatewayconfig != null)
                                        {
                                            Debug.Log.WriteInfo("PutSettingsJson: and updated root config Key:{0}, Station:{1}, CertError.Action:{2}=>{3}",
                                                rootgatewayconfig.Key, rootgatewayconfig.StationSpecifier, rootgatewayconfig.CertError?.Action, newcfg.CertError.Action);
                                            rootgatewayconfig.CertError = newcfg.CertError;
                                        }
                                    }
                                    else
                                    {
                                        Debug.Log.WriteInfo("PutSettingsJson: matched config Key:{0}, Station:{1} but these configs do not contain CertErrors",
                                            ctxgatewayconfig.Key, ctxgatewayconfig.StationSpecifier);
                                    }
                                }
                                else
                                {
                                    Debug.Log.WriteError("PutSettingsJson: could not match Config Key:{0}, Station:{1} in context {2}",
                                        newcfg.Key, newcfg.StationSpecifier, msg.Context);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The root path loads the whole JSON as "Root" settings and then persists it
                    // through the host.
                    Settings.Instance.LoadSettingsInternal("Root", msg.Settings, true);

                    _serviceHost.ProxyHost.SaveSettings();
                }
            }
            catch (Exception ex)
            {
                Debug.Log.WriteException(ex);
            }

            // Reached after both success and a logged exception, so Loading never stays set from
            // this method.
            _serviceHost.Loading = false;
            return Task.FromResult(new Empty());
        }
        /// <summary>
        /// Returns false when the calling agent should exit: either its socket is unknown, or
        /// another agent of the same user already owns a non-root context. In most paths the
        /// settings are still loaded and saved before the answer goes back.
        /// </summary>
        public Task<BoolValue> LoadSettingsContext(SettingsContextClientMessage msg)
        {
            // Mutates the incoming message, so every later check sees "Root".
            if (msg.Context == "")
            {
                Debug.Log.WriteInfo("PhdHostedService.LoadSettingsContext coercing \"\" to \"Root\"");
                msg.Context = "Root";
            }
            else
            {
                Debug.Log.WriteInfo("PhdHostedService.LoadSettingsContext {0}", msg.Context);
            }

            // Every early return after this point must reset Loading itself, as the unknown-agent
            // branch does.
            _serviceHost.Loading = true;

            bool agentMayContinue = true;
            try
            {
                UserAgentRecord thisagent = UserAgentManager.Instance.GetAgentBySocket(msg.Socket);
                if (thisagent == null)
                {
                    Debug.Log.WriteError("PhdHostedService.LoadSettingsContext {0} unable to locate agent at {1}, instance should exit",
                        msg.Context, msg.Socket);
                    _serviceHost.Loading = false;
                    // An unregistered caller is told to exit without any settings being touched.
                    return Task.FromResult(new BoolValue { Value = false });
                }

                // Finds the first non-root agent of the same user on a different socket; null
                // means this caller has no competitor.
                UserAgentRecord otheragent = UserAgentManager.Instance.GetAllAgents().Find(
                    (a) => a.Context != "Root" && (a.User == thisagent.User) && a.Socket != msg.Socket);
                // Decision table for a named context. With no competitor, a non-root caller takes
                // the requested context and a root caller is left as it is. With a competitor, a
                // non-root caller is told to exit, and a root caller relabels the competitor to
                // the requested context.
                if (msg.Context != "Root")
                {
                    //
                    // Validate calling agent; if active agent (this instance) exists, it takes precedence
                    //   over this agent; this agent needs to exit...
                    //
                    if (otheragent == null)
                    {
                        if (thisagent.Context != "Root")
                        {
                            if (thisagent.Context.EqualsNoCase(msg.Context))
                            {
                                Debug.Log.WriteInfo("PhdHostedService.LoadSettingsContext {0} agent for {1} at {2} is already marked for this context",
                                    msg.Context, thisagent.User, thisagent.Socket);
                            }
                            else
                            {
                                Debug.Log.WriteInfo("PhdHostedService.LoadSettingsContext {0} marking agent for {1} at {2}, previous context {3}",
                                    msg.Context, thisagent.User, thisagent.Socket, thisagent.Context);
                                thisagent.Context = msg.Context;
                            }
                        }
                        else
                        {
                            Debug.Log.WriteInfo("PhdHostedService.LoadSettingsContext {0} agent for {1} at {2} is a root agent", msg.Context, thisagent.User, thisagent.Socket);
                        }
                    }
                    else
                    {
                        if (thisagent.Context != "Root")
                        {
                            Debug.Log.WriteInfo("PhdHostedService.LoadSettingsContext {0} NOT marking agent for {1} at {2}, instance should exit",
                                msg.Context, thisagent.User, thisagent.Socket);
                            // Cause this agent to close itself (this request might have already been in flight)
                            agentMayContinue = false;
                        }
                        else
                        {
                            Debug.Log.WriteInfo("PhdHostedService.LoadSettingsContext {0} agent for {1} at {2} is a root agent", msg.Context, thisagent.User, thisagent.Socket);
                            Debug.Log.WriteInfo("PhdHostedService.LoadSettingsContext {0} marking alter agent for {1} at {2}, previous context {3}",
                                msg.Context, otheragent.User, otheragent.Socket, otheragent.Context);
                            otheragent.Context = msg.Context;
                        }
                    }

                    // Runs whatever the decision above was, including when the caller has been
                    // told to exit, so the context settings are always loaded from the message.
                    SettingsContext context = SettingsContextManager.Instance.LoadSettingsContext(msg.Context, msg.Settings, null, null);
                    // The ImageType line below requires UserModeProfiles to have at least one
                    // entry. An empty list throws, and the catch then skips SaveContexts.
                    if (context != null && context.Settings != null)
                    {
                        // PhdHostedService.LoadSettingsContext is called to force a toolbar icon type for a context,
                        //   which always starts the launcher-launched ProxyHost instance to image type "preview"
                        context.Settings.UserModeProfiles[0].ImageType = 1;
                    }

                    // Contexts are saved only in the named-context branch; the root branch saves
                    // settings instead.
                    _serviceHost.ProxyHost.SaveContexts();
                }
                else
                {
                    //
                    // Previously, LoadSettingsContext was only called from ProxyHostApp after receiving
                    // settings json for non-root contexts; this will change for root/3.4.0 to allow root
                    // agents to send down the current settings in place of server setting the json without
                    // regard for server settings context status..
                    //
                    // In the mean time, always reload for a root/empty context.
                    // Validate calling agent; if active agent (this instance) exists, it takes precedence
                    //   over this agent; this agent needs to exit...
                    //
                    if (thisagent.Context != "Root")
                    {
                        // A caller that already owns a non-root context is told to exit. Its
                        // settings are still merged below.
                        Debug.Log.WriteInfo("PhdHostedService.LoadSettingsContext {0} NOT marking agent for {1} at {2}, existing context {3}",
                            msg.Context, thisagent.User, thisagent.Socket, thisagent.Context);
                        // Cause this agent to close itself (this request might have already been in flight)
                        agentMayContinue = false;
                    }
                    else
                    {
                        // Root callers keep running and have their settings merged.
                        Debug.Log.WriteInfo("PhdHostedService.LoadSettingsContext {0} agent for {1} at {2} is a root agent", msg.Context, thisagent.User, thisagent.Socket);
                    }
                    // The second argument is true only when the calling agent's context is "file",
                    // compared without regard to case.
                    PhSettings.Settings.Instance.MergeSettings(msg.Settings, thisagent.Context.EqualsNoCase("file"), false);
                    // Like the context branch, this assumes at least one user-mode profile and
                    // sets the first one's ImageType to 1 before saving.
                    PhSettings.Settings.Instance.UserModeProfiles[0].ImageType = 1;
                    // Persists the merged global settings through the host.
                    _serviceHost.ProxyHost.SaveSettings();
                }
            }
            catch (Exception ex)
            {
                Debug.Log.WriteException(ex);
            }

            _serviceHost.Loading = false;
            return Task.FromResult(new BoolValue { Value = agentMayContinue });
        }
        /// <summary>
        /// Unloads the named context and saves the remaining contexts, with Loading set for the
        /// duration. Failures are only logged.
        /// </summary>
        public Task<Empty> UnloadSettingsContext(SettingsContextClientMessage msg)
        {
            Debug.Log.WriteInfo("PhdHostedService.UnloadSettingsContext {0}", msg.Context);
            _serviceHost.Loading = true;

            try
            {
                SettingsContextManager.Instance.UnloadSettingsContext(msg.Context);

                _serviceHost.ProxyHost.SaveContexts();
            }
            catch (Exception ex)
            {
                Debug.Log.WriteException(ex);
            }

            _serviceHost.Loading = false;
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// Evaluates a context's station name template. It uses the context's settings when the
        /// context exists and the global settings otherwise, so an unknown context quietly falls
        /// back to the global name. An exception gives "".
        /// </summary>
        public Task<StringValue> GetStationNameEvaluated(string Context)
        {
            Debug.Log.WriteInfo("GetStationNameEvaluated({0})", Context);
            StringValue response = new StringValue();
            response.Value = "";

            try
            {
                // The null-conditional chain also falls back to the global settings when the
                // context exists but has no settings.
                PhSettings.Settings settings = SettingsContextManager.Instance.GetContext(Context)?.Settings ?? PhSettings.Settings.Instance;

                NetworkName networkname = new NetworkName();
                networkname.SetTemplate(settings.StationName);
                // A fresh NetworkName is built for each call, so the shared server network name is
                // not modified.
                Server.InitializeMacroSubstitutionMappings(networkname, EvvorioPlatformInfo.Global.Handler, settings, PhSettings.Status.Instance);

                // Need to figure out how this will work outside the drilled up tree:
                string ipv4 = EvvorioPlatformInfo.Global.Handler.IPv4Address;
                // ADDR is set after the mappings from InitializeMacroSubstitutionMappings, using
                // the platform's current IPv4 address.
                networkname.SetMacroSubstitution("ADDR", ipv4);

                // ToString produces the template with its macros substituted.
                response.Value = networkname.ToString();
            }
            catch (Exception ex)
            {
                Debug.Log.WriteException(ex);
            }

            return Task.FromResult(response);
        }
        /// <summary>
        /// Asks the server to resend host status to its gateways. Failures are only logged.
        /// </summary>
        public Task<Empty> ResendHostStatusToGateways()
        {
            Debug.Log.WriteInfo("ResendHostStatusToGateways");
            try
            {
                Server.Instance.ResendHostStatusToGateways();
            }
            catch (Exception ex)
            {
                Debug.Log.WriteException(ex);
            }
            return Task.FromResult(new Empty());
        }
        /// <summary>
        /// Writes one log line of GC figures, all in bytes except the server-GC flag.
        /// GetTotalMemory(false) reads the current allocation without forcing a collection.
        /// </summary>
        public void GCDump(string Header)
        {
            // A snapshot taken from the runtime's most recent collection.
            GCMemoryInfo memoryInfo = GC.GetGCMemoryInfo();

            Debug.Log.WriteInfo(Header + " : " +
                "HeapSize {0}, " +
                "PhysicalMemoryLoad {1}, " +
                "TotalAvail {2}, " +
                "TotalCommitted {3}, " +
                "TotalAllocatedCurrent {4}, " +
                "TotalAllocatedLifetime {5}, " +
                "IsServerGC {6}",
                memoryInfo.HeapSizeBytes,
                memoryInfo.MemoryLoadBytes,
                memoryInfo.TotalAvailableMemoryBytes,
                memoryInfo.TotalCommittedBytes,
                GC.GetTotalMemory(false),
                GC.GetTotalAllocatedBytes(false),
                System.Runtime.GCSettings.IsServerGC);
        }
        /// <summary>
        /// Returns Empty as soon as the work is queued. The suspend itself, with a GC dump before
        /// and after, runs later on the thread pool, so the caller does not wait for the server to
        /// suspend.
        /// </summary>
        public Task<Empty> SystemSuspend()
        {
            Debug.Log.WriteInfo("SystemSuspend");

            // The task is neither awaited nor stored. Exceptions from the server call are caught
            // and logged inside it.
            Task.Run(() => {

                GCDump("SystemSuspend GC(0) Before Server Suspend");

                try
                {
                    Server.Instance.SystemSuspend();
                }
                catch (Exception ex)
                {
                    Debug.Log.WriteException(ex);
                }

                GCDump("SystemSuspend GC(1) After Server Suspend");

            });

            Debug.Log.WriteInfo("SystemSuspend exiting");
            return Task.FromResult(new Empty());
        }
        /// <summary>
        /// Like SystemSuspend, this returns at once while a pool task does the work: a GC dump, a
        /// forced collection, another dump, the server resume, and a final dump.
        /// </summary>
        public Task<Empty> SystemResume()
        {
            Debug.Log.WriteInfo("SystemResume");

            Task.Run(() => {

                GCDump("SystemResume GC(2) Before Collect");

                // The forced collection runs before the server resumes, and the dumps on either
                // side of it show how much it reclaimed.
                GC.Collect(3, GCCollectionMode.Forced);

                GCDump("SystemResume GC(3) After Collect/Before Server Resume");

                try
                {
                    Server.Instance.SystemResume();
                }
                catch (Exception ex)
                {
                    Debug.Log.WriteException(ex);
                }
                
                GCDump("SystemResume GC(4) After Server Resume");

            });

            Debug.Log.WriteInfo("SystemResume exiting");
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// Starts a gateway test only when none is running. A request made while a test is in
        /// progress is ignored, and the caller still gets Empty. The result reaches the agent
        /// later, through OnTestGatewayConnectionReport.
        /// </summary>
        public Task<Empty> TestGateway(TestGatewayMessage request)
        {
            Debug.Log.WriteInfo("TestGateway");

            // The same lock guards CancelTestGateway and both report handlers, so test state
            // changes one at a time.
            lock (this)
            {
                try
                {
                    if (!inGatewayTest)
                    {
                        inGatewayTest = true;
                        // Saved so the report handler can find the requesting agent's channel
                        // later.
                        gatewayTestSocket = request.Socket;
                        // So we have to do this for now to get it back out.......
                        ProtocolAndPort pa = new ProtocolAndPort(request.Protocol);

                        // The client is built from the protocol and port parsed out of the
                        // request's Protocol string, together with the gateway.
                        testClient = new Proxy.Mono.Host.PhServer.TestStatusReportingClient(
                            pa.Protocol, pa.Port, request.Gateway, null, null);
                        // Subscribed before the test starts, so an early report is not missed.
                        testClient.TestGatewayConnectionReport += OnTestGatewayConnectionReport;
                        // Starts the test. The report arrives through the event subscribed on the
                        // previous line.
                        testClient.TestGatewayConnection(null);
                    }
                }
                catch (Exception ex)
                {
                    Debug.Log.WriteException(ex);
                }
            }
            return Task.FromResult(new Empty());
        }
        /// <summary>
        /// Stops the test in progress and detaches whichever handler matches the current mode. In
        /// one-shot mode it also completes the waiting task with a "Test cancelled" failure. With
        /// no test running, nothing changes.
        /// </summary>
        public Task<Empty> CancelTestGateway()
        {
            Debug.Log.WriteInfo("CancelTestGateway");

            lock (this)
            {
                try
                {
                    if (inGatewayTest && (testClient != null))
                    {
                        inGatewayTest = false;
                        // The handler removed must match the mode the test started in, which is
                        // why inGatewayTestOneShot is read before it is cleared below.
                        testClient.TestGatewayConnectionReport -= inGatewayTestOneShot ?
                            OnTestGatewayConnectionReportOneShot : OnTestGatewayConnectionReport;
                        testClient.Cancel();
                        testClient = null;
                        gatewayTestSocket = "";

                        // Completing the task here releases the caller awaiting
                        // TestGatewayInOneShot.
                        if (inGatewayTestOneShot)
                        {
                            inGatewayTestOneShot = false;
                            tcsGatewayTestComplete.SetResult(new TestGatewayMessage
                            {
                                Protocol = "",
                                Gateway = "",
                                HResult = unchecked((int)0x80004005), // E_FAIL
                                Message = "Test cancelled",
                                CertErrorJson = "",
                                Socket = ""
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.Log.WriteException(ex);
                }
            }
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// Handles the report of a normal test. It clears the test state first, then sends the
        /// result to the agent that started the test, looked up by the saved socket. If that agent
        /// is gone, the result is dropped.
        /// </summary>
        void OnTestGatewayConnectionReport(string Protocol, int Port, string Station, int hResult, string Message, Proxy.Mono.Utility.EvvorioCom.ProxyCertError CertError)
        {
            lock (this)
            {
                // A report that arrives after cancellation, or during a one-shot test, finds this
                // condition false and does nothing.
                if (inGatewayTest && testClient != null)
                {
                    inGatewayTest = false;
                    testClient.TestGatewayConnectionReport -= OnTestGatewayConnectionReport;
                    // force cancellation of any timers still queued up
                    testClient.Cancel();
                    testClient = null;

                    Debug.Log.WriteInfo("OnTestGatewayConnectionReport: Station:{0}, hResult:{1}",
                        Station, hResult);

                    // The agent may have unregistered during the test. In that case the result is
                    // logged and discarded after the state has already been cleared.
                    var channel = UserAgentManager.Instance.GetAgentBySocket(gatewayTestSocket)?.Channel;
                    if (channel == null)
                    {
                        Debug.Log.WriteInfo("OnTestGatewayConnectionReport can't create rpc client, no agent for socket {0}",
                            gatewayTestSocket);
                        return;
                    }

                    try
                    {
                        // A missing cert error becomes "", otherwise it is sent as serialized JSON
                        // text.
                        string certerror = (CertError == null) ? "" : PhSettings.EvvorioCertErrorJson
                            .SerializeProxyCertError(CertError).ToString();

                        // So we have to do this for now to get it back out.......
                        ProtocolAndPort pa = new ProtocolAndPort(Protocol, Port);

                        // The protocol and port are recombined into a single string, and the
                        // original socket is echoed back.
                        TestGatewayMessage msg = new TestGatewayMessage
                        {
                            Protocol = pa.ToString(),
                            Gateway = Station,
                            HResult = hResult,
                            Message = Message ?? "",
                            CertErrorJson = certerror,
                            Socket = gatewayTestSocket
                        };

                        // Note this is synchronous even though the gRPC call is async and returns a promise...
                        var client = new PhaService.PhaServiceClient(channel);
                        // A blocking gRPC call made while the lock is held, so other test calls
                        // wait until it returns. Failures are logged with their message only.
                        client.TestGatewayResult(msg);
                    }
                    catch (Exception ex)
                    {
                        Debug.Log.WriteError("OnTestGatewayConnectionReport caught exception {0}", ex.Message);
                    }
                }
            }
        }

        // One-Shot Version: This is called any time a client needs to make a request from the de/configuration UI and
        //   doesn't know/care about synchronizing with other instances of the UI running with different
        //   configurations here, with server state changes happening mid-test, etc.
        public Task<TestGatewayMessage> TestGatewayInOneShot(TestGatewayMessage request)
        {
            // Returns a task that completes when the test reports or is cancelled. If a test of
            // either kind is already running, it returns an E_FAIL result at once.
            Debug.Log.WriteInfo("TestGatewayInOneShot");

            lock (this)
            {
                try
                {
                    // Refuses immediately rather than queueing, leaving the running test as it is.
                    if (inGatewayTest)
                    {
                        // E_FAIL - not really a failure, this agent should be shut down
                        Debug.Log.WriteInfo("TestGatewayInOneShot: already in a gateway test, exiting");
                        return Task.FromResult(new TestGatewayMessage
                        {
                            Protocol = request.Protocol,
                            Gateway = request.Gateway,
                            HResult = unchecked((int)0x80004005), // E_FAIL
                            Message = "Already in a gateway test",
                            CertErrorJson = "",
                            Socket = ""
                        });
                    }
                    // The completion source and both flags are set under the first lock, and the
                    // client is created under the second. Between the two locks, inGatewayTest is
                    // true while testClient is still null, so a CancelTestGateway arriving in that
                    // gap finds nothing to cancel.
                    tcsGatewayTestComplete = new TaskCompletionSource<TestGatewayMessage>();
                    inGatewayTest = true;
                    inGatewayTestOneShot = true;
                }
                catch (Exception ex)
                {
                    Debug.Log.WriteException(ex);
                }
            }

            // So we have to do this for now to get it back out.......
            ProtocolAndPort pa = new ProtocolAndPort(request.Protocol);

            lock (this)
            {
                // Built from the parsed protocol and port, like TestGateway, but reporting to the
                // one-shot handler.
                testClient = new Proxy.Mono.Host.PhServer.TestStatusReportingClient(
                    pa.Protocol, pa.Port, request.Gateway, null, null);
                // Subscribed before the test starts, so the report cannot be missed.
                testClient.TestGatewayConnectionReport += OnTestGatewayConnectionReportOneShot;
                testClient.TestGatewayConnection(null);
            }

            // The caller awaits this task instead of receiving a pushed result.
            return tcsGatewayTestComplete.Task;
        }
        /// <summary>
        /// Completes the one-shot task with the test result. The task is also completed when
        /// building the message fails, so the caller awaiting TestGatewayInOneShot is never left
        /// waiting once a report arrives.
        /// </summary>
        void OnTestGatewayConnectionReportOneShot(string Protocol, int Port, string Station, int hResult, string Message, Proxy.Mono.Utility.EvvorioCom.ProxyCertError CertError)
        {
            lock (this)
            {
                // Requires the one-shot flag, so a report from a normal test never completes this
                // task.
                if (inGatewayTest && inGatewayTestOneShot && testClient != null)
                {
                    inGatewayTest = false;
                    inGatewayTestOneShot = false;
                    testClient.TestGatewayConnectionReport -= OnTestGatewayConnectionReportOneShot;
                    // force cancellation of any timers still queued up
                    testClient.Cancel();
                    testClient = null;

                    Debug.Log.WriteInfo("OnTestGatewayConnectionReportOneShot: Station:{0}, hResult:{1}",
                        Station, hResult);

                    try
                    {
                        var certerror = (CertError == null) ? "" : PhSettings.EvvorioCertErrorJson
                            .SerializeProxyCertError(CertError).ToString();

                        // So we have to do this for now to get it back out.......
                        ProtocolAndPort pa = new ProtocolAndPort(Protocol, Port);

                        TestGatewayMessage msg = new TestGatewayMessage
                        {
                            Protocol = pa.ToString(),
                            Gateway = Station,
                            HResult = hResult,
                            Message = Message ?? "",
                            CertErrorJson = certerror,
                            Socket = ""
                        };
                        // Socket is left empty, because the result goes back through the returned
                        // task rather than to an agent.
                        tcsGatewayTestComplete.SetResult(msg);
                    }
                    catch (Exception ex)
                    {
                        Debug.Log.WriteError("OnTestGatewayConnectionReport caught exception {0}", ex.Message);
                        // Carries the exception message in place of the test result, with E_FAIL
                        // as the code.
                        TestGatewayMessage msg = new TestGatewayMessage
                        {
                            Protocol = "",
                            Gateway = "",
                            HResult = unchecked((int)0x80004005), // E_FAIL
                            Message = ex.Message,
                            CertErrorJson = "",
                            Socket = ""
                        };
                        tcsGatewayTestComplete.SetResult(msg);
                    }
                }
            }
        }
        /// <summary>
        /// Returns the latest status-reporting event code and text. It also writes a GC dump at
        /// most once an hour, and tells an unregistered caller to exit by overriding the code.
        /// </summary>
        public Task<StatusReportingMessage> LastStatusReportingProgress(string Context, string Socket)
        {
            // Uses local time. The first call always dumps, because of MinValue; after that, a
            // dump is written only once more than one hour has passed since the previous one.
            if (DateTime.Now - lastGCDump_ > new TimeSpan(1, 0, 0))
            {
                GCDump("LastStatusReportingProgress GC(7) Hourly Report");
                lastGCDump_ = DateTime.Now;
            }

            Int32 eventcode = 0;
            string info = "";
            try
            {
                // A pair of event code and info text. The code is cast to Int32 for the response.
                var status = StatRpt.Instance.LastStatusReportingProgress;
                eventcode = (Int32)status.Item1;
                info = status.Item2;

                // Tell the remote agent (for our entire user, not just Context) to exit
                if (UserAgentManager.Instance.GetAgentBySocket(Socket) == null)
                {
                    // This fixed code and text replace whatever status was just read, but only
                    // when the socket has no registered agent.
                    eventcode = unchecked((int)0x8A0F020A);
                    info = "Agent is no longer registered and will exit.";
                }
            }
            catch (Exception ex)
            {
                Debug.Log.WriteException(ex);
                // If reading the status fails, the exception's HResult and message become the
                // event code and info.
                eventcode = ex.HResult;
                info = ex.Message;
            }

            return Task.FromResult(new StatusReportingMessage
            {
                EventCode = eventcode,
                Info = info
            });
        }

        /// <summary>
        /// Closes the service host. Failures are only logged, and the caller still receives Empty.
        /// </summary>
        public Task<Empty> ExitHost()
        {
            Debug.Log.WriteInfo("ExitHost");
            try
            {
                _serviceHost.Close();
            }
            catch (Exception ex)
            {
                Debug.Log.WriteException(ex);
            }
            return Task.FromResult(new Empty());
        }

        /// <summary>
        /// Returns the logger given to Init, or null if Init has not run.
        /// </summary>
        public Microsoft.Extensions.Logging.ILogger<ServiceHost> Logger
        {
            get { return _logger; }
        }
    }

}
