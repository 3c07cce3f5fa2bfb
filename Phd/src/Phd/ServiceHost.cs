/*
 * Runs the Linux proxy host as a background service. ExecuteAsync reads the command line into a
 * HostModuleState and calls InitializeHost. It then stores the bound port in config and also
 * writes it through LinuxUtils.PortSharing. InitializeHost installs the on-disk config and
 * platform-info handlers, builds HostUI and Host, wires the Host events to handlers that forward
 * to HostUI, and starts the host unless its Started event already fired during Initialize. After
 * the host starts, a background loop polls HostUI every checkAgentInterval milliseconds until
 * StopAsync sets stopCalled. The closing and loading flags gate the event handlers, and
 * active-agent changes from UserAgentManager update the reported user and clipboard events.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Json;

using Proxy.Mono.Utility;
using EvvorioConfig = Proxy.Mono.Utility.EvvorioConfig;
using EvvorioPlatformInfo = Proxy.Mono.Utility.EvvorioPlatformInfo;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Transport.EvvorioNetClient;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;


using Grpc.Net.Client;
using Grpc.Core;


namespace Phd
{
    /// <summary>
    /// There are two ways to construct this. The logger constructor passes this instance and the
    /// logger to both hosted services. The parameterless one relies on a later Init call to supply
    /// a logger.
    /// </summary>
    public class ServiceHost : BackgroundService
    {
        private const string Host_ = "localhost";
        /// <summary>
        /// Set only by Execute and read by ExecuteAsync after InitializeHost, so when ExecuteAsync
        /// runs without Execute the published port is 0.
        /// </summary>
        private int Port_;
        /// <summary>
        /// File name passed to the on-disk config handler created in InitializeHost.
        /// </summary>
        private const string configSharedName = "hostservice.settings.config";
        /// <summary>
        /// Set by StopAsync and never cleared; RunTimer checks it before each poll.
        /// </summary>
        bool stopCalled = false;

        /// <summary>
        /// Guard that makes CheckAgentConnectivity return at once if a check is still in progress.
        /// </summary>
        bool checkingAgent = false;

        /// <summary>
        /// Delay in milliseconds between polls in RunTimer.
        /// </summary>
        int checkAgentInterval = 1000;
        int checkAgentFailedCount = 0;

        public PhdHostedService phd;
        public PhClsHostedService phcls;

        public ServiceHost(ILogger<ServiceHost> logger)
        {
            _logger = logger;
            _logger.LogInformation($"{DateTimeOffset.Now}" + " ServiceHost[] constructed");
            phd = new PhdHostedService(this, logger);
            phcls = new PhClsHostedService(this, logger);
        }

        /// <summary>
        /// Leaves _logger null, so Init must run before ExecuteAsync or any handler that logs.
        /// </summary>
        public ServiceHost()
        {
            phd = new PhdHostedService();
            phcls = new PhClsHostedService();
        }

        /// <summary>
        /// Wraps the plain ILogger in ServiceHostLogger so it fits the typed _logger field, then
        /// gives that same wrapper to both hosted services.
        /// </summary>
        public void Init(ILogger logger)
        {
            ServiceHostLogger l = new ServiceHostLogger(logger);
            _logger = l;
            _logger.LogInformation($"{DateTimeOffset.Now}" + " ServiceHost[] initialized");
            phd.Init(this, l);
            phcls.Init(this, l);
        }

        /// <summary>
        /// Synchronous entry point: it stores the port for ExecuteAsync and blocks on its result,
        /// which is false when initialization threw.
        /// </summary>
        public bool Execute(int port, CancellationToken stoppingToken)
        {
            Port_ = port;
            return ExecuteAsync(stoppingToken).Result;
        }

        /// <summary>
        /// Returns true after the host is initialized and the port is published. Any exception is
        /// logged, triggers Close and yields false.
        /// </summary>
        protected override async Task<bool> ExecuteAsync(CancellationToken stoppingToken)
        {
            string logmsg = $"ServiceHost[] ExecuteAsync()";
            try
            {
                // Starts from a Linux, instance-mode state; InitializeHost copies it into the
                // shared HostModuleState.Instance, so this must be set first.
                initialState = new HostModuleState(HostServerPlatform.linux, HostServerMode.instance);

                string[] args = System.Environment.GetCommandLineArgs();
                Proxy.Mono.Utility.CommandLine commandline = new Proxy.Mono.Utility.CommandLine(args); 
                // Each argument is followed by one space, e.g. the arguments phd and --debug give
                // "phd --debug " in the log line.
                StringBuilder sb = new StringBuilder();
                foreach (string arg in args)
                    sb.AppendFormat("{0} ", arg);
                Proxy.Debug.Log.WriteInfo(2097152ul, "ExecuteAsync Called, with command line {0}", sb.ToString());

                // DebugMode is true whenever the debug option lookup returns non-null; DebugValue
                // keeps that raw value.
                initialState.DebugMode = commandline["debug"] != null;
                initialState.DebugValue = commandline["debug"];

                _logger.LogInformation($"{DateTimeOffset.Now}" + $" {logmsg}");
                Proxy.Debug.Log.WriteInfo(logmsg);

                // A debug value of "9" throws on purpose, which sends control to the catch block
                // below: logging, Close and a false result.
                if (initialState.DebugMode && initialState.DebugValue == "9")
                {
                    throw new Exception(String.Format("ExecuteAsync: found DebugValue {0}, throwing...", initialState.DebugValue));
                }

                string home = System.Environment.GetEnvironmentVariable("HOME");
                logmsg = $"HOME={home}";
                _logger.LogInformation(logmsg);
                Proxy.Debug.Log.WriteInfo(logmsg);

                await InitializeHost();

                // The port is stored in config only after InitializeHost, because InitializeHost
                // replaces EvvorioConfig.Global.Handler; a value written earlier would go to the old
                // handler.
                int port = Port_;
                EvvorioConfig.Global.Handler.SetValue("PhdBoundPort", String.Format("{0}", port));
                logmsg = $"PhdBoundPort={port}";
                _logger.LogInformation(logmsg);
                Proxy.Debug.Log.WriteInfo(logmsg);
                // Publishes the same port a second way, beside the PhdBoundPort config value.
                LinuxUtils.PortSharing.WriteSharedPort(port);

                logmsg = $"ServiceHost[] Worker running at: {DateTimeOffset.Now}";
                _logger.LogInformation(logmsg);
                Proxy.Debug.Log.WriteInfo(logmsg);
            }
            catch (Exception ex)
            {
                logmsg = $"Exception in InitializeHost, Host will exit: {ex.Message}";
                _logger.LogInformation(logmsg);
                // Logging is set up again with true before the failure is written to the debug
                // log.
                Program.SetupLogging(true);
                Proxy.Debug.Log.WriteInfo(logmsg);

                Proxy.Debug.Log.WriteException(ex);
                // Close stops and disposes Program._mshost; this method then reports failure to
                // its caller.
                Close();
                return false;
            }
            return true;
        }

        /// <summary>
        /// The lambda drops the Task returned by RunTimer, so StartNew completes at the loop's
        /// first await and the loop carries on unobserved.
        /// </summary>
        void StartTimer()
        {
            Task.Factory.StartNew(() => { RunTimer(); });
        }

        /// <summary>
        /// A stop requested during the delay takes effect only once that delay ends, so the loop
        /// can run one more interval after StopAsync.
        /// </summary>
        async Task RunTimer()
        {
            while (!stopCalled)
            {
                CheckAgentConnectivity();
                await Task.Delay(checkAgentInterval);
            }
        }

        /// <summary>
        /// The value of ScreenIsAsleep is discarded. If a call arrives while a read is still in
        /// progress, the flag makes it return without reading.
        /// </summary>
        void CheckAgentConnectivity()
        {
            if (checkingAgent)
            {
                return;
            }

            checkingAgent = true;
            _ = hostUI_.ScreenIsAsleep;
            checkingAgent = false;
        }

        /// <summary>
        /// Sets the loop flag first. It then stops the Host if InitializeHost created one, and
        /// finally disposes all agent channels and clears the registry through
        /// UserAgentManager.Shutdown.
        /// </summary>
        public override async Task StopAsync(CancellationToken stoppingToken)
        {
            stopCalled = true;
            string logmsg = $"ServiceHost[] StopAsync() called at: {DateTimeOffset.Now}";
            _logger.LogInformation(logmsg);
            Proxy.Debug.Log.WriteInfo(logmsg);


            if (_host != null)
                _host.Stop();

            UserAgentManager.Instance.Shutdown();

            logmsg = $"ServiceHost[] StopAsync() exiting at: {DateTimeOffset.Now}";
            _logger.LogInformation(logmsg);
            Proxy.Debug.Log.WriteInfo(logmsg);
        }

        /////////////////////////////////////////////////////////////////////////
        // awaitable function initialization
        public async Task InitializeHost()
        {
            _logger.LogInformation($"{DateTimeOffset.Now}" + " InitializeHost Called");

            // Relies on ExecuteAsync having built initialState before this call.
            Proxy.Mono.Common.Host.HostModuleState.Instance.CopyFrom(initialState); 
            string settingsDir = "";

            // The config handler is replaced before anything reads settings. The version comes
            // from the assembly's file version attribute and is left unchanged when that attribute
            // is missing.
            EvvorioConfig.Global.Handler = new Proxy.Mono.Utility.EvvorioConfig.EvvorioConfigLinuxOnDisk(configSharedName, LinuxUtils.Dirs.SettingsDirectory, settingsDir, false, 10);
            AssemblyFileVersionAttribute a = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>();
            if (a != null) EvvorioConfig.Global.Version = new Version(a.Version);

            EvvorioPlatformInfo.Global.Handler = new Proxy.Mono.Utility.EvvorioPlatformInfo.EvvorioPlatformInfoLinux();

            // HostUI is created first because Host is built around it and every status handler
            // forwards to it.
            hostUI_ = new HostUI();
            _host = new Host(this, hostUI_);

            // Handlers are attached before Initialize, so a start raised inside Initialize is
            // seen: it sets running and launches the polling loop.
            _host.Started += (sender, e) => {
                running = true;
                StartTimer();
            };

            _host.Stopped += (sender, e) => {
                running = false;
            };

            _host.StatusUpdate += HandleStatusUpdate;
            _host.ExitInstance += HandleExitInstance;
            _host.StopHostInstance += HandleStopHostInstance;

            await _host.Initialize();

            // If Initialize already started the host, it is not started a second time.
            if (!running)
                _host.Start();


            // These subscriptions are made only after the host is started, so settings and
            // reporting events raised during start-up do not reach HostUI through them.
            Settings.Instance.SettingsChangedOccasionally += new Settings.OnSettingsChanged(HandleSettingsChanged);
            StatRpt.Instance.StatusReportingProgress += new StatRpt.OnStatusReportingProgress(HandleStatusReportingProgress);

            UserAgentManager.Instance.ActiveAgentChanged += HandleActiveAgentChanged;
        }

        /////////////////////////////////////////////////////////////////////////
        // agent
        private void HandleActiveAgentChanged(object? sender, UserAgentManager.ActiveAgentChangedEventArgs? e)
        {
            // A null agent (none left active) and the system account both count as no user and
            // show as Not-Logged-In.
            string user = e?.Agent?.User ?? "Not-Logged-In";
            if (user == EvvorioPlatformInfo.Global.Handler.SystemUserName)
                user = "Not-Logged-In";

            Proxy.Debug.Log.WriteInfo("ServiceHost setting Status.Instance.User to {0}", user);
            Proxy.Mono.Host.PhSettings.Status.Instance.User = user;

            // Both the USER and USERNAME macros of the network name receive the same value.
            ServerMgr.Instance.NetworkName.SetMacroSubstitution("USER", user);
            ServerMgr.Instance.NetworkName.SetMacroSubstitution("USERNAME", user);

            // Clipboard change events stay on only while a real user is logged in.
            Proxy.Mono.Common.EvvorioClipboard.ClipboardMessageServerManager.Instance.EnableContentsChangedEvents(user != "Not-Logged-In");

            // Asks the server for a status report so the new user is reported.
            Server.Instance.UpdateStatusReportAtInterrupt();
        }

        /////////////////////////////////////////////////////////////////////////
        // hostUI

        void HandleSettingsChanged(int ID)
        {
            // Ignored while closing or while the Loading property is true.
            if (IsClosing || loading)
                return;

            Proxy.Debug.Log.WriteInfo("Phd.ServiceHost.HandleSettingsChanged(dispid:{0})", ID);
            // Only gateway changes are copied into contexts. Each context gateway whose Key
            // matches a root gateway receives the root's serialized info, and unmatched ones are
            // logged and left as they are. Every ID, gateway-related or not, is then passed to
            // HostUI.
            if (ID == (int)SettingsID.GatewayConfigs || ID == (int)SettingsID.GatewayConfigInfo)
            {
                // Snapshot of the root gateways, searched by Key for each context gateway.
                GatewayConfig[] rootgateways = Settings.Instance.GatewayConfigs.CopyToArray();
                foreach (SettingsContext ctx in SettingsContextManager.Instance.GetAllContexts())
                {
                    Proxy.Debug.Log.WriteInfo($"ServiceHost.HandleSettingsChanged: Context {ctx.Context} has {ctx.Settings.GatewayConfigs.Count} gateway configs");
                    GatewayConfig[]  ctxgateways = ctx.Settings.GatewayConfigs.CopyToArray();
                    for (int i = 0; i < ctxgateways.Length; ++i)
                    {
                        GatewayConfig ctxgateway = ctxgateways[i];
                        GatewayConfig rootgateway = Array.Find(rootgateways, rootgateway => rootgateway.Key == ctxgateway.Key);
                        if (rootgateway != null)
                        {
                            // Status and connection flag are captured before the copy so the log
                            // line shows each value before and after.
                            JsonObject info = rootgateway.SerializeInternal(false);
                            int stat = ctxgateway.LastStatus;
                            bool con = ctxgateway.IsConnectionActive;
                            GatewayConfig.SetGatewayConfigInfoInternal(ctxgateway, info, false);
                            Proxy.Debug.Log.WriteInfo($"ServiceHost.HandleSettingsChanged: matched config Key:{ctxgateway.Key}, Station:{ctxgateway.StationSpecifier}, Status:{stat}=>{ctxgateway.LastStatus}, IsConnectionActive:{con}=>{ctxgateway.IsConnectionActive}");
                        }
                        else
                        {
                            Proxy.Debug.Log.WriteError("ServiceHost.HandleSettingsChanged: could not match Config Key:{0}, Station:{1} in context {2}", ctxgateway.Key, ctxgateway.StationSpecifier, ctx.Context);
                        }
                    }
                }
            }

            hostUI_.SettingsChanged(ID);
        }

        void HandleStatusReportingProgress(ReportingModuleEventCode eventCode, String info)
        {
           // Reporting progress is dropped once Close has been called.
           if (IsClosing) return;

           hostUI_.StatusReportingProgress(eventCode, info);
        }

        /// <summary>
        /// Stopping runs on a worker task, on the host as it was when Close was called, and its
        /// exceptions are swallowed. Dispose and the null assignment run right away, without
        /// waiting for that stop to finish.
        /// </summary>
        public void Close()
        {
            Proxy.Debug.Log.WriteInfo("Phd.ServiceHost.Close() about to call Program._mshost.StopAsync()");
            closing = true;

            // Captured in a local so the background stop still has the host after Program._mshost
            // is set to null below.
            var mshost = Program._mshost;
            Task.Run(async () => {
                try
                {
                    await mshost.StopAsync();
                }
                catch (Exception)
                {
                }
            });

            Program._mshost.Dispose();

            Program._mshost = null;
        }

        public bool IsClosing { get { return closing; } }

        /// <summary>
        /// On each status event, unless closing, pushes the host state, sharing state, permission
        /// wait and reporting state to HostUI.
        /// </summary>
        private void HandleStatusUpdate(object sender, EventArgs e)
        {
           if (closing) return;
           hostUI_.StatusUpdate(_host.State, _host.SharingState, _host.WaitingForPermissionToConnect, Proxy.Mono.Host.PhSettings.Status.Instance.StatusReportingState);
        }

        private void HandleExitInstance(object sender, EventArgs e)
        {
            // The linux host will not exit
        }

        private void HandleStopHostInstance(Object? sender, Proxy.Mono.Host.PhServer.Server.StopHostEventArgs e)
        {
            // Unloads the settings context named in the event, then unregisters every instance
            // agent in that context. Root agents never appear in GetInstanceAgents, so they stay
            // registered. The list is a copy, so unregistering while iterating is allowed.
            if (closing) return;
            if (phd != null)
            {
                phd.UnloadSettingsContext(new SettingsContextClientMessage { Context = e.Context, Settings = "", Socket = "" });
            }

            List<UserAgentRecord> inst = UserAgentManager.Instance.GetInstanceAgents();
            foreach(var agent in inst)
            {
                if (agent.Context == e.Context)
                    UserAgentManager.Instance.UnregisterAgent(agent.Socket);
            }
        }

        /// <summary>
        /// Adapter that forwards each logging call unchanged to a plain ILogger, so Init can store
        /// any ILogger in the typed field.
        /// </summary>
        private class ServiceHostLogger : ILogger<ServiceHost>
        {
            ILogger loggerimp;
            public ServiceHostLogger(ILogger logger)
            {
                loggerimp = logger;
            }
            public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                loggerimp.Log<TState>(logLevel, eventId, state, exception, formatter);
            }

            public Boolean IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
            {
                return loggerimp.IsEnabled(logLevel);
            }

            public IDisposable? BeginScope<TState>(TState state) where TState : notnull
            {
                return loggerimp.BeginScope<TState>(state);
            }
        }

        public ILogger<ServiceHost> Logger { get { return _logger; } }

        public Host ProxyHost { get { return _host; } }
        public HostUI ProxyHostUI { get { return hostUI_; } }
        /// <summary>
        /// Set from outside; while true, HandleSettingsChanged returns at once.
        /// </summary>
        public bool Loading { get { return loading; } set {loading = value; } }

        private ILogger<ServiceHost> _logger;
        private HostModuleState initialState;
        private Host _host;
        private HostUI hostUI_;
        /// <summary>
        /// Set and cleared by the Host Started and Stopped events; InitializeHost checks it to
        /// avoid a second Start.
        /// </summary>
        private bool running = false;
        /// <summary>
        /// Set once by Close and never cleared; the event handlers check it and return early.
        /// </summary>
        private bool closing = false;
        private bool loading = false;
        private Proxy.Mono.Host.PhServer.TestStatusReportingClient? testClient = null;
        private bool inGatewayTest = false;
        private string gatewayTestSocket = "";

    }
}
