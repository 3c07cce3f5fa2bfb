using System;
using System.Collections.Generic;
using System.IO;
using System.Json;
using System.Threading;
using System.Threading.Tasks;

using Proxy.Mono.Common.Host;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Transport.EvvorioNetClient;

namespace Phd
{
    /// <summary>
    /// The daemon's host: loads and saves the settings and settings contexts, starts and stops the
    /// engine's server, runs an RCApplication for each remote-control viewer, and answers the
    /// engine's IHost calls through HostUI.
    /// </summary>
    public class Host : IHost, IHostEx
    {
        private const string RootSettingsFile = "root.settings.json";
        private const string ContextsFile = "contexts.json";
        /// <summary>
        /// Used both as the timeout sent to the agent and as how long RequestPermissionToConnect
        /// blocks, so the two stay in step.
        /// </summary>
        private const int PermissionToConnectTimeoutSecs = 30;

        public event EventHandler Started;
        public event EventHandler Stopped;
        public event EventHandler StatusUpdate;
        public event EventHandler ExitInstance;
        public event EventHandler<Server.StopHostEventArgs> StopHostInstance;

        public Host(ServiceHost serviceHost, HostUI hostUI)
        {
            serviceHost_ = serviceHost;
            hostUI_ = hostUI;
        }

        public HostState State { get { return Status.Instance.State; } }

        public HostSharingState SharingState
        {
            get
            {
                // The same lock guards every read and change of applications_. Sharing holds while
                // any session is in the list.
                lock (applications_)
                {
                    return applications_.Count > 0 ? HostSharingState.Sharing : HostSharingState.NotSharing;
                }
            }
        }

        public bool WaitingForPermissionToConnect { get { return permissionParams_ != null; } }

        /// <summary>
        /// Loads the root settings and the settings contexts from the settings directory, and joins
        /// the program's clipboard services and terminal frontend to the engine.
        /// </summary>
        public async Task Initialize()
        {
            string rootFile = Path.Combine(LinuxUtils.Dirs.SettingsDirectory, RootSettingsFile);
            if (File.Exists(rootFile))
            {
                try
                {
                    // A bad root file is logged and skipped, and Initialize goes on with the
                    // settings already in place.
                    Settings.Instance.LoadSettingsInternal("Root", await File.ReadAllTextAsync(rootFile), false);
                }
                catch (Exception ex)
                {
                    Proxy.Debug.Log.WriteError("Host.Initialize failed to load {0}", rootFile);
                    Proxy.Debug.Log.WriteException(ex);
                }
            }

            string contextsFile = Path.Combine(LinuxUtils.Dirs.SettingsDirectory, ContextsFile);
            if (File.Exists(contextsFile))
            {
                try
                {
                    // The cast throws on anything but an array. One bad entry ends the loop, but
                    // contexts loaded before it stay loaded.
                    foreach (JsonValue ctx in (JsonArray)JsonValue.Parse(await File.ReadAllTextAsync(contextsFile)))
                    {
                        // SaveContexts stores settings as a parsed JSON object, so here it is
                        // turned back into text.
                        SettingsContextManager.Instance.LoadSettingsContext((string)ctx["context"], ctx["settings"].ToString(), (string)ctx["workstationID"], (string)ctx["hostPIN"]);
                    }
                }
                catch (Exception ex)
                {
                    Proxy.Debug.Log.WriteError("Host.Initialize failed to load {0}", contextsFile);
                    Proxy.Debug.Log.WriteException(ex);
                }
            }

            // These handlers are attached after the files are loaded, so context events raised
            // during loading reach no HostUI handler. Calling Initialize twice attaches them
            // twice.
            SettingsContextManager.Instance.ContextAdded += (ctx) => hostUI_.SettingsContextAdded(ctx.Context, ctx.WorkstationID, ctx.HostPIN);
            SettingsContextManager.Instance.ContextDeleted += (ctx) => hostUI_.SettingsContextDeleted(ctx.Context);
            SettingsContextManager.Instance.ContextChanged += (ctx, id) => hostUI_.SettingsContextChanged(ctx.Context, id);

            Proxy.Mono.Common.EvvorioClipboard.ClipboardMessageServerManager.Instance.Services = new ClipboardServicesForPhd(serviceHost_);
            Server.Instance.RemoteControlClientConnected += OnRemoteControlClientConnected;
            Server.Instance.TerminalFrontendFactory = () => new Proxy.Mono.Host.EvvorioTerminalFrontendLib.DOTNETTerminalFrontend();
        }

        public void Start()
        {
            Proxy.Debug.Log.WriteInfo("Host.Start");
            Server.Instance.Start();
            // Only NotRunning moves to Idle; any other state is left as it is.
            if (Status.Instance.State == HostState.NotRunning)
                Status.Instance.State = HostState.Idle;
            Started?.Invoke(this, EventArgs.Empty);
            StatusUpdate?.Invoke(this, EventArgs.Empty);
        }

        public void Stop()
        {
            Proxy.Debug.Log.WriteInfo("Host.Stop");
            // Reason 0 stops sessions without sending them an error.
            StopApplications(0);
            Server.Instance.Stop();
            Status.Instance.State = HostState.NotRunning;
            Stopped?.Invoke(this, EventArgs.Empty);
        }

        public void SaveSettings()
        {
            File.WriteAllText(Path.Combine(LinuxUtils.Dirs.SettingsDirectory, RootSettingsFile), Settings.Instance.SaveSettingsInternal("Root", true));
        }

        public void SaveContexts()
        {
            JsonArray contexts = new JsonArray();
            foreach (SettingsContext ctx in SettingsContextManager.Instance.GetAllContexts())
            {
                contexts.Add(new JsonObject
                {
                    { "context", ctx.Context },
                    { "workstationID", ctx.WorkstationID },
                    { "hostPIN", ctx.HostPIN },
                    { "settings", JsonValue.Parse(ctx.Settings.SaveSettingsInternal(ctx.Context, true)) }
                });
            }
            File.WriteAllText(Path.Combine(LinuxUtils.Dirs.SettingsDirectory, ContextsFile), contexts.ToString());
        }

        /// <summary>
        /// Ends every remote-control session with the given reason. A session that ran in a
        /// settings context stops that context's host instance.
        /// </summary>
        public void TerminateConnection(int reason)
        {
            // The context is read before the sessions are stopped. Its host instance is stopped
            // only when a session was actually ended and the context is neither empty nor Root.
            string context = Status.Instance.ConnectedContext;
            if (StopApplications(reason) && context != "" && context != "Root")
            {
                StopHostInstance?.Invoke(this, new Server.StopHostEventArgs(context));
            }
        }

        /// <summary>
        /// The parameters of the permission request that no agent has been asked yet; an agent that
        /// registers or becomes active is asked with them, and the request no longer waits for one.
        /// </summary>
        public Tuple<int, int, IHostApplication, string> ResetPermissionToConnectParams()
        {
            // Exchange takes and clears the parameters in one step, so only one caller gets them.
            // The rest get a request with permission 0, the default timeout, no application and an
            // empty gateway.
            return Interlocked.Exchange(ref permissionParams_, null) ?? Tuple.Create(0, PermissionToConnectTimeoutSecs, (IHostApplication)null, "");
        }

        private bool StopApplications(int reason)
        {
            List<IHostApplication> apps;
            lock (applications_)
            {
                // A copy is iterated so Stop and RemoveApplication run outside the lock, and
                // RemoveApplication may change the list meanwhile.
                apps = new List<IHostApplication>(applications_);
            }
            foreach (IHostApplication app in apps)
            {
                if (reason != 0)
                    (app as RCApplication)?.SendError(reason);
                app.Stop();
                // A session that disconnected during Stop may already be removed.
                // RemoveApplication then does nothing, so each session is disposed once.
                RemoveApplication(app);
            }
            return apps.Count > 0;
        }

        private void OnRemoteControlClientConnected(object sender, ClientApplication clientApp)
        {
            RCApplication app = new RCApplication(clientApp, this);
            // The disconnect handler and list entry are set before Start, so a disconnect during
            // Start is removed and SharingState already reports Sharing.
            app.ApplicationDisconnected += (s, e) => RemoveApplication(app);
            lock (applications_)
            {
                applications_.Add(app);
            }
            StatusUpdate?.Invoke(this, EventArgs.Empty);
            app.Start();
        }

        private void RemoveApplication(IHostApplication app)
        {
            bool removed;
            lock (applications_)
            {
                removed = applications_.Remove(app);
            }
            if (removed)
            {
                (app as IDisposable)?.Dispose();
                StatusUpdate?.Invoke(this, EventArgs.Empty);
            }
        }

        //
        // IHost implementation
        //

        public void UserNotification(string title, string text)
        {
            hostUI_.UserNotification(title, text);
        }

        public bool GatewayRequiresPermissionToConnect(string gatewayName)
        {
            // gatewayName is not used; one setting covers every gateway.
            return Settings.Instance.RequirePermissionToConnect;
        }

        /// <summary>
        /// Blocks until the active agent answers through PermissionToConnectGranted, or the timeout
        /// passes (denied). With no agent to ask the request is marked by WaitingForPermissionToConnect
        /// until an agent registers or becomes active and is asked.
        /// </summary>
        public bool RequestPermissionToConnect(string gatewayName, IHostApplication application, string displayName)
        {
            if (!GatewayRequiresPermissionToConnect(gatewayName))
                return true;

            bool granted = false;
            using (ManualResetEventSlim answered = new ManualResetEventSlim(false))
            {
                EventHandler<PermissionGrantedEventArgs> handler = (sender, e) =>
                {
                    granted = e.Granted;
                    answered.Set();
                };
                hostUI_.PermissionGrantedEvent += handler;
                try
                {
                    // When no agent could be asked, the request is parked in permissionParams_ for
                    // a later agent, and the wait below still runs its full timeout.
                    if (!hostUI_.RequestPermissionToConnectEx("RemoteControl", 1, PermissionToConnectTimeoutSecs, application, gatewayName))
                    {
                        permissionParams_ = Tuple.Create(1, PermissionToConnectTimeoutSecs, application, gatewayName);
                        StatusUpdate?.Invoke(this, EventArgs.Empty);
                    }
                    // The wait result is not checked, so a timeout leaves granted false.
                    answered.Wait(TimeSpan.FromSeconds(PermissionToConnectTimeoutSecs));
                }
                finally
                {
                    hostUI_.PermissionGrantedEvent -= handler;
                    // Pending parameters are cleared whatever the outcome. A status update follows
                    // only if they were still pending, not already taken by
                    // ResetPermissionToConnectParams.
                    if (Interlocked.Exchange(ref permissionParams_, null) != null)
                        StatusUpdate?.Invoke(this, EventArgs.Empty);
                }
            }
            Proxy.Debug.Log.WriteInfo("Host.RequestPermissionToConnect from {0} via {1}: {2}", displayName, gatewayName, granted ? "granted" : "denied");
            return granted;
        }

        public bool ScreenIsAsleep { get { return hostUI_.ScreenIsAsleep; } }

        //
        // IHostEx implementation
        //

        public void ClientApplicationDisconnected(HostApplicationType applicationType, string authenticatedName, string address, Guid processId, string displayName)
        {
            hostUI_.ClientApplicationDisconnected(applicationType, authenticatedName, address, processId, displayName);
        }

        public void ViewerEnteredJoint(WireProtocolViewerEnteredJointArgs viewer, string gateway, HostApplicationType applicationType)
        {
            hostUI_.ViewerEnteredJoint(viewer, gateway, applicationType);
        }

        public void ViewerLeftJoint(WireProtocolViewerEnteredJointArgs viewer, string gateway, HostApplicationType applicationType)
        {
            hostUI_.ViewerLeftJoint(viewer, gateway, applicationType);
        }

        public void FyiMedControlId(WireProtocolFyiControlIdEventArgs e)
        {
            hostUI_.FyiMedControlId(e);
        }

        private ServiceHost serviceHost_;
        private HostUI hostUI_;
        private readonly List<IHostApplication> applications_ = new List<IHostApplication>();
        private Tuple<int, int, IHostApplication, string> permissionParams_;
    }
}
