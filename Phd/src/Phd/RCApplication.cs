using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.IO;

using Proxy.Mono.Transport.EvvorioNetClient;
using Proxy.Mono.Transport.EvvorioNetClient.Asf;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Utility;
using EvvorioConfig = Proxy.Mono.Utility.EvvorioConfig;
using EvvorioPlatformInfo = Proxy.Mono.Utility.EvvorioPlatformInfo;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Utility.EvvorioLog;

namespace Phd
{
    using JoinedViewers = System.Collections.Generic.List<Proxy.Mono.Transport.EvvorioNetClient.WireProtocolViewerEnteredJointArgs>;
    using RequestPauseTimeRequests = System.Collections.Generic.List<Proxy.Mono.Transport.EvvorioNetClient.WireProtocolPauseTime>;

    public class RCApplication : IHostApplication, IHostRCApplication, IDisposable
    {
        /// <summary>
        /// Timeouts in milliseconds: 30 s for a previous start request, 30 s for threads to stop,
        /// 10 s for data flow to begin.
        /// </summary>
        private const int wait_app_req_start_task_to_finish_ms = 30000;
        private const int wait_capturing_to_stop_ms = 30000;
        private const int wait_for_data_flow_to_start_ms = 10000;

        /// <summary>
        /// Poll interval for RunTimer, once per second.
        /// </summary>
        private int checkAgentInterval = 1000;

        /// <summary>
        /// RCApplication destructor
        /// </summary>
        ~RCApplication()
        {
            Dispose(false);
        }

        bool disposed;

        /// <summary>
        /// Only logs and sets the flag once; event handlers and threads are released in Stop.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                Log.WriteInfo(EvvorioLog.INFORMATION, "RCApplication[{0}] Disposed via {1}", this, (disposing ? "Dispose" : "finalizer"));
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// RCApplication constructor
        /// </summary>
        public RCApplication(ClientApplication ClientApp, IHost Host)
        {
            Log.WriteInfo(EvvorioLog.TRANSPORT, "RCApplication Called");
            clientApp = ClientApp;
            host = Host;

            Id = Guid.NewGuid();

            // Subscribe to client-application events
            clientApp.Disconnected += OnAppDisconnected;
            clientApp.GeneralFailureError += OnAppGeneralFailureError;
            clientApp.MediumStart += OnAppMediumStart;
            clientApp.RequestStart += OnAppRequestStart;
            clientApp.BeginReading += OnAppBeginReading;
            clientApp.MediumHandlerIncomingStopped += OnMediumHandlerIncomingStopped;
            clientApp.ViewerEnteredJoint += OnViewerEnteredJoint;
            clientApp.ViewerLeftJoint += OnViewerLeftJoint;
            clientApp.FyiMedControlId += OnFyiMedControlId;
            clientApp.RequestAutocheckpoint += OnRequestAutocheckpoint;
            clientApp.RequestPauseTime += OnRequestPauseTime;
            clientApp.RequestResumeTime += OnRequestResumeTime;

            // Initial availability is taken before subscribing, so the handler compares later
            // changes against it.
            isAgentActive = UserAgentManager.Instance.GetActiveAgent() != null;

            UserAgentManager.Instance.ActiveAgentChanged += HandleActiveAgentChanged;
        }

        private void HandleActiveAgentChanged(object sender, UserAgentManager.ActiveAgentChangedEventArgs e)
        {
            bool agentActive = UserAgentManager.Instance.GetActiveAgent() != null;
            // Only real availability changes signal, so repeated events with the same result do
            // not restart the current streaming pass.
            if (agentActive != isAgentActive)
            {
                isAgentActive = agentActive;
                // Ends the current text or capture pass so the data thread re-evaluates which
                // screen to send.
                stateChanged.Set();
            }
        }

        /// <summary>
        /// Request to pause time for preview client updates
        /// </summary>
        public void RequestPauseTime(int flags, byte textAttributes, byte whitespaceAttributes, long pauseID, string message)
        {
            // Routed through the wire-event handler so duplicate PauseIDs are ignored on both
            // paths.
            OnRequestPauseTime(this, new WireProtocolPauseTime(flags, textAttributes, whitespaceAttributes, pauseID, message));
        }

        /// <summary>
        /// Request to resume time for preview client updates
        /// </summary>
        public void RequestResumeTime(long pauseID)
        {
            OnRequestResumeTime(this, new WireProtocolResumeTime(pauseID));
        }

        /// <summary>
        /// Event triggered when Application is disconnected
        /// </summary>
        public event EventHandler<AppIdEventArgs> ApplicationDisconnected;

        /// <summary>
        /// Start remote-desktop application
        /// </summary>
        public void Start()
        {
            Log.WriteInfo(EvvorioLog.TRANSPORT, "Start Called");
            lock (thisLock)
            {
                if (state != State.NONE)
                {
                    Log.WriteInfo(EvvorioLog.TRANSPORT, "Start Wrong state: {0}", state);
                }

                // AppRequestStart only proceeds from LOCALSINKATTACHED, so this must be set before
                // the client is told the sink is attached.
                state = State.LOCALSINKATTACHED;
                // Cleared so waits in this session do not see signals left by a previous data
                // thread.
                dataThreadStarted.Reset();
                dataThreadStopped.Reset();
            }
            clientApp.LocalSinkAttached();

            //Append Additional Gateway or host with notfication.
            host.UserNotification("Remote Control Session", string.Format("Session opened by: {0}.", clientApp.CurrentConnection.Peer.DisplayName));
        }

        /// <summary>
        /// Stop remote-desktop application
        /// </summary>
        public bool Stop()
        {
            Log.WriteInfo(EvvorioLog.TRANSPORT, "Stop() Called");

            bool needToWaitDataThread = true;
            // Only the first caller runs shutdown. Later calls return false, so disconnect and
            // failure events together raise ApplicationDisconnected at most once.
            lock (stopLock)
            {
                if (stopCalled)
                {
                    Log.WriteInfo(EvvorioLog.TRANSPORT, "Stop Was already called");
                    return false;
                }

                stopCalled = true;
                // A data thread exists only in STARTED or DATAFLOW; in NONE or LOCALSINKATTACHED
                // there is nothing to wait for.
                needToWaitDataThread = (state == State.STARTED || state == State.DATAFLOW);
            }

            if (needToWaitDataThread)
            {
                // A STARTED thread may still be moving to DATAFLOW, so wait up to 10 s. If it
                // never reaches DATAFLOW, it has stopped or is stopping, and the wait below ends
                // once it has.
                if (!WaitForDataflowToStart(wait_for_data_flow_to_start_ms))
                {
                    Log.WriteInfo(EvvorioLog.TRANSPORT, "Stop Data thread already stopped.");
                }

                // Wakes the streaming pass. With stopCalled already set, the loop throws
                // ScreenDataStopException on its next iteration.
                stateChanged.Set();

                if (dataThreadStopped.WaitOne(wait_capturing_to_stop_ms))
                {
                    Log.WriteInfo(EvvorioLog.TRANSPORT, "Stop Data thread successfuly stopped.");
                }
                else
                {
                    Log.WriteError(EvvorioLog.TRANSPORT, "Stop Data thread failed to stop.");
                }
            }

            UserAgentManager.Instance.ActiveAgentChanged -= HandleActiveAgentChanged;

            clientApp.Close(false);

            clientApp.Disconnected -= OnAppDisconnected;
            clientApp.GeneralFailureError -= OnAppGeneralFailureError;
            clientApp.MediumStart -= OnAppMediumStart;
            clientApp.RequestStart -= OnAppRequestStart;
            clientApp.BeginReading -= OnAppBeginReading;
            clientApp.MediumHandlerIncomingStopped -= OnMediumHandlerIncomingStopped;
            clientApp.ViewerEnteredJoint -= OnViewerEnteredJoint;
            clientApp.ViewerLeftJoint -= OnViewerLeftJoint;
            clientApp.FyiMedControlId -= OnFyiMedControlId;
            clientApp.RequestAutocheckpoint -= OnRequestAutocheckpoint;
            clientApp.RequestPauseTime -= OnRequestPauseTime;
            clientApp.RequestResumeTime -= OnRequestResumeTime;

            if (inputDataThread != null)
            {
                // The input thread ends when its read comes up short, so it is joined after Close,
                // for at most 30 s.
                inputDataThread.Join(wait_capturing_to_stop_ms);
            }

            ((IHostEx)host).ClientApplicationDisconnected(HostApplicationType.RC, "", "", Guid.Empty, "");

            // Append host UserNotification back
            host.UserNotification("Remote Control Session", string.Format("Session closed."));

            return true;
        }

        /// <summary>
        /// The Id assigned to this instance.
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// The Application instance name.
        /// </summary>
        public string Application
        {
            get { return clientApp.CurrentConnection.Application; }
        }

        /// <summary>
        /// The underlying clientlib.
        /// </summary>
        public ClientApplication ClientApplicationInstance
        {
            get { return clientApp; }
        }

        /// <summary>
        /// The list of joined viewers.
        /// </summary>
        public JoinedViewers JoinedViewers
        {
            get { return null; }
        }

        /// <summary>
        /// Handles app disconnected event
        /// </summary>
        void OnAppDisconnected(object /*ClientApplication*/ sender, DisconnectedEventArgs e)
        {
            Log.WriteInfo(EvvorioLog.TRANSPORT, "OnAppDisconnected Called");
            // Stop returns false on every call after the first, so only the first event notifies.
            if (Stop())
            {
                NotifyApplicationDisconnected();
            }
        }

        /// <summary>
        /// Handles app general failure error event
        /// </summary>
        void OnAppGeneralFailureError(object /*ClientApplication*/ sender, Proxy.Mono.Transport.EvvorioNetClient.ErrorEventArgs e)
        {
            Log.WriteInfo(EvvorioLog.TRANSPORT, "OnAppGeneralFailureError Called");
            if (Stop())
            {
                NotifyApplicationDisconnected();
            }
        }

        /// <summary>
        /// Handles app start-request event
        /// </summary>
        void OnAppRequestStart(object /*ClientApplication*/ sender, EventArgs e)
        {
            Log.WriteInfo(EvvorioLog.TRANSPORT, "OnAppRequestStart Called");

            // Copied to a local because the running task clears the field when it finishes.
            Task mayBeStartTask = requestStartTask;
            if (mayBeStartTask != null)
            {
                // Waits up to 30 s for the previous request to finish, so start requests are
                // normally handled one at a time.
                mayBeStartTask.Wait(wait_app_req_start_task_to_finish_ms);
            }

            // The request must be processed in another thread
            // due to the PermissionToConnect() call inside
            requestStartTask = new Task(() =>
            {
                AppRequestStart();
                // Cleared so the next OnAppRequestStart does not wait on a finished task.
                requestStartTask = null;
            });
            requestStartTask.Start();
        }

        /// <summary>
        /// Runs a separate task to process request start from gateway
        /// </summary>
        void AppRequestStart()
        {
            Log.WriteInfo(EvvorioLog.TRANSPORT, "AppRequestStart Called");
            // PermissionToConnect blocks under thisLock until the local user answers. Pause,
            // resume, begin-reading and checkpoint work that needs thisLock waits until then.
            lock (thisLock)
            {
                if (state == State.LOCALSINKATTACHED)
                {
                    //Check whether host has permission to connect first.
                    if (!PermissionToConnect())
                    {
                        // On denial state stays LOCALSINKATTACHED and the error has already been
                        // sent to the peer.
                        return;
                    }

                    // Must be set before the thread starts, because ScreenDataThreadProc exits
                    // unless it finds STARTED.
                    state = State.STARTED;

                    screenDataThread = new Thread(ScreenDataThreadProc);
                    screenDataThread.Start();

                    clientApp.RequestStartIncoming();
                }
                else if (state == State.DATAFLOW)
                {
                    // Its a warm connect/resume
                    GenerateCheckpoint();
                }
            }
        }

        /// <summary>
        /// Handles app begin-reading event
        /// </summary>
        void OnAppBeginReading(object /*ClientApplication*/ sender, EventArgs e)
        {
            Log.WriteInfo(EvvorioLog.TRANSPORT, "OnAppBeginReading Called");
            lock (thisLock)
            {
                // Only one input thread per instance; repeated begin-reading events are ignored.
                if (inputDataThread == null)
                {
                    inputDataThread = new Thread(InputDataThreadProc);
                    inputDataThread.Start();
                }
            }
        }

        /// <summary>
        /// Handles app medium-start event
        /// </summary>
        void OnAppMediumStart(object /*ClientApplication*/ sender, EventArgs e)
        {
            Log.WriteInfo(EvvorioLog.TRANSPORT, "OnAppMediumStart Called");
        }

        /// <summary>
        /// Handles medium-handler-incoming stopped event
        /// </summary>
        void OnMediumHandlerIncomingStopped(IAsfMediumHandlerIncoming sender)
        {
        }

        /// <summary>
        /// Get viewer's identity string to notify host user about.
        /// </summary>
        string GetViewerIdentityString(WireProtocolViewerEnteredJointArgs Viewer)
        {
            //this string should be localized
            var authenticatedName = (Viewer.AuthenticatedName == Viewer.DisplayName)
                ? Viewer.AuthenticatedName : String.Format("{0} (authenticated as {1})", Viewer.DisplayName, Viewer.AuthenticatedName);

            // Bit 0 of TypeFlags set means a live user viewer; clear means a recording, as the log
            // lines also assume.
            if ((Viewer.TypeFlags & 1) != 0)
                return String.Format("User \"{0}\" at \"{1}\"", authenticatedName, Viewer.Address);
            else
                return String.Format("Recording");
        }

        /// <summary>
        /// Get notification string relevant for action taken with other viewer.
        /// </summary>
        string GetViewerActionString(WireProtocolViewerEnteredJointArgs Viewer, bool joined)
        {
            // Combined with the identity string, for example: User "..." at "..." has joined the
            // Gateway-based connection, or: Recording has started on Gateway-based connection.
            if ((Viewer.TypeFlags & 1) != 0)
            {
                if (!joined)
                    return "has left the";
                else
                    return "has joined the";
            }
            else
            {
                if (!joined)
                    return "has ended on";
                else
                    return "has started on";
            }
        }

        /// <summary>
        /// Handles viewer entered joint event.
        /// </summary>
        void OnViewerEnteredJoint(object /*ClientApplication*/ sender, WireProtocolViewerEnteredJointArgs Viewer)
        {
            Log.WriteInfo(EvvorioLog.TRANSPORT, "OnViewerEnteredJoint Called(Display Name: {0}, Authenticated Name: {1}, Address: {2}, Recording: {3})",
                Viewer.DisplayName, Viewer.AuthenticatedName, Viewer.Address, ((Viewer.TypeFlags & 1) == 0));

            // Used when the sender is not a ClientApplication.
            string gateway = "unknown";
            ClientApplication cliApp = sender as ClientApplication;
            if (cliApp != null)
                gateway = cliApp.CurrentConnection.Peer.DisplayName;

            ((IHostEx)host).ViewerEnteredJoint(Viewer,
                gateway,
                HostApplicationType.RC);

            //Append Additional Gateway or host with notfication.
            host.UserNotification("Remote Control Session",
                string.Format("{0} {1} Gateway-based connection.", GetViewerIdentityString(Viewer), GetViewerActionString(Viewer, true)));
        }

        /// <summary>
        /// Handles viewer left joint event.
        /// </summary>
        void OnViewerLeftJoint(object /*ClientApplication*/ sender, WireProtocolViewerLeftJointArgs Viewer)
        {
            Log.WriteInfo(EvvorioLog.TRANSPORT, "OnViewerLeftJoint Called(Display Name: {0}, Authenticated Name: {1}, Address: {2}, Recording: {3})",
                Viewer.DisplayName, Viewer.AuthenticatedName, Viewer.Address, ((Viewer.TypeFlags & 1) == 0));

            string gateway = "unknown";
            ClientApplication cliApp = sender as ClientApplication;
            if (cliApp != null)
                gateway = cliApp.CurrentConnection.Peer.DisplayName;

            ((IHostEx)host).ViewerLeftJoint(Viewer,
                gateway,
                HostApplicationType.RC);

            //Append Additional Gateway or host with notfication.
            host.UserNotification("Remote Control Session",
                string.Format("{0} {1} Gateway-based connection.", GetViewerIdentityString(Viewer), GetViewerActionString(Viewer, false)));
        }

        /// <summary>
        /// Handles fyi medium control id event.
        /// </summary>
        void OnFyiMedControlId(object sender, WireProtocolFyiControlIdEventArgs e)
        {
            ((IHostEx)host).FyiMedControlId(e);
        }
        /// <summary>
        /// Handle OnRequestAutocheckpoint by storing it in cpParams variable
        /// </summary>
        void OnRequestAutocheckpoint(object sender, WireProtocolRequestAutocheckpoint e)
        {
            lock (cpLock)
            {
                // Replaces any earlier parameters; each DOS pass reads the latest ones through
                // GetCpParams.
                cpParams = new CpParams(e);
            }
        }

        void OnRequestPauseTime(object sender, WireProtocolPauseTime e)
        {
            lock (thisLock)
            {
                // Requests are keyed by PauseID. A duplicate ID is ignored and does not wake the
                // data thread.
                if (pauseTimeRequests.FindIndex((req) => { return req.PauseID == e.PauseID; }) == -1)
                {
                    pauseTimeRequests.Add(e);
                    stateChanged.Set();
                }
            }
        }

        void OnRequestResumeTime(object sender, WireProtocolResumeTime e)
        {
            lock (thisLock)
            {
                // A resume for an unknown PauseID is ignored.
                int index = pauseTimeRequests.FindIndex((req) => { return req.PauseID == e.PauseID; });
                if (index != -1)
                {
                    pauseTimeRequests.RemoveAt(index);
                    stateChanged.Set();
                }
            }
        }

        /// <summary>
        /// Checks if a host has permission to connect to Manager. If host is not configured to
        /// require permission to connect, this function allow connections. Otherwise, a permission
        /// to connect notification will be sent to the host.
        /// </summary>
        bool PermissionToConnect()
        {
            string gatewayName = "";

            string reference = clientApp.CurrentConnection.Reference;
            // Gateway name is the text before the first '|'. "gw1|abc" gives "gw1", text without
            // '|' is used whole, and null or empty gives "".
            if (reference != null && reference.Length > 0)
            {
                gatewayName = reference.Split('|')[0];
            }

            if (host.GatewayRequiresPermissionToConnect(gatewayName))
            {
                // The peer is told to wait only when the gateway requires permission;
                // RequestPermissionToConnect is called in both cases.
                clientApp.SetWaitingForPermissionToConnect(true);

                // Send a message to the gateway that we're waiting for a console response
                clientApp.SendSysFyiShowMessage(0x40000001u, 0, String.Empty);
            }

            // IHost.RequestPermissionToConnect will block until permission
            // to connect is either allowed or denied.
            if (!host.RequestPermissionToConnect(gatewayName, this, clientApp.CurrentConnection.Peer.DisplayName))
            {
                // The waiting flag is cleared on both the denied and the allowed path.
                clientApp.SetWaitingForPermissionToConnect(false);
                Log.WriteError(EvvorioLog.TRANSPORT, "AppRequestStart Permission to connect is denied");
                clientApp.SendError(-1073430496);
                return false;
            }

            clientApp.SetWaitingForPermissionToConnect(false);
            return true;
        }

        /// <summary>
        /// Generate the next checkpoint.
        /// </summary>
        void GenerateCheckpoint()
        {
            if (!WaitForDataflowToStart(wait_for_data_flow_to_start_ms))
            {
                Log.WriteInfo(EvvorioLog.TRANSPORT, "GenerateCheckpoint Data thread is not started.");
                return;
            }

            lock (thisLock)
            {
                if (state != State.DATAFLOW)
                {
                    return;
                }

                // Text mode has no capturer. Ending the current DOS pass makes the data thread
                // resend the text screen with fresh checkpoint data.
                if (streamingType == StreamingType.TEXT)
                {
                    stateChanged.Set();
                    return;
                }

                if (streamingType == StreamingType.SCREEN && rcCapture != null)
                {
                    rcCapture.GenerateCheckpoint();
                }
            }
        }

        /// <summary>
        /// Wait for thread control will be processed in data thread.
        /// </summary>
        bool WaitForDataflowToStart(int millisecondsTimeout = -1)
        {
            // The wait's own result is ignored; the state afterwards decides. The default of -1
            // waits without limit.
            dataThreadStarted.WaitOne(millisecondsTimeout);

            lock (thisLock)
            {
                switch (state)
                {
                    // Only DATAFLOW counts as started; STARTED, with the thread not yet running,
                    // gives false like STOPPED.
                    case State.DATAFLOW:
                        {
                            return true;
                        }
                    case State.STOPPED:
                    default:
                        {
                            return false;
                        }
                }
            }
        }

        private struct PauseTimeResult
        {
            public bool paused;
            public string msg;
            public byte lTextAttr;
            public byte lBackAttr;

            public PauseTimeResult(bool _paused, string _msg = "", byte _lTextAttr = 0, byte _lBackAttr = 0)
            {
                paused = _paused;
                msg = _msg;
                lTextAttr = _lTextAttr;
                lBackAttr = _lBackAttr;
            }

            public void SetFromWire(WireProtocolPauseTime wire)
            {
                paused = 0 != (wire.Flags & (int)WireProtocolPauseTime.PauseFlags.Paused);
                msg = wire.Message;
                lTextAttr = wire.TextAttributes;
                lBackAttr = wire.WhitespaceAttributes;
            }

            public bool Paused
            {
                get
                {
                    return paused;
                }
            }

            public bool TextScreen
            {
                get
                {
                    // An unpaused request that carries a message still selects the text screen.
                    return paused || !String.IsNullOrEmpty(msg);
                }
            }
        }

        private PauseTimeResult GetPauseTimeResult()
        {
            PauseTimeResult res = new PauseTimeResult(false);

            lock (thisLock)
            {
                if (pauseTimeRequests.Count != 0)
                {
                    //
                    // Determine if we are responding to an explicit RPauseTime
                    // first, taking into account the current paused setting in
                    // determining which format to send.
                    //
                    res.SetFromWire(pauseTimeRequests.Last());
                    res.paused = pauseTimeRequests.Exists((item) => { return 0 != (item.Flags & (int)WireProtocolPauseTime.PauseFlags.Paused); });
                }
                else if (UserAgentManager.Instance.GetActiveAgent() == null)
                {
                    //
                    // If we're not currently responding to an RPauseTime, see
                    // if there is a cause for a text screen to be sent, such as
                    // the user desktop not being available.
                    //
                    res.lTextAttr = 31;
                    res.lBackAttr = 31;
                    res.msg = "Host desktop screen is not available\n" +
                                "The display will be restored automatically as soon as it becomes available";
                    res.paused = false;
                }
            }

            return res;
        }

        private void StartTimer()
        {
            // Runs until stopCalled is set; each data thread run starts one loop.
            Task.Factory.StartNew(() => RunTimer());
        }

        private async Task RunTimer()
        {
            while (!stopCalled)
            {
                CheckAgentConnectivity();
                await Task.Delay(checkAgentInterval).ConfigureAwait(false);
            }
        }

        private void CheckAgentConnectivity()
        {
            if (checkingAgent)
            {
                return;
            }
            checkingAgent = true;

            // The value is discarded; the property is read only for the work its getter performs.
            _ = host.ScreenIsAsleep;

            checkingAgent = false;
        }

        /// <summary>
        /// <para>
        /// Send DOS data to the preview client.
        /// </para>
        /// The streaming completes when:
        /// - host will change state
        /// - host gateway close connection
        /// </summary>
        private DataStreamingResult SendScreenDataDOS(PauseTimeResult res)
        {
            Log.WriteInfo(EvvorioLog.TRANSPORT, "SendScreenDataDOS Started: Paused: {0}, Message: {1}", res.Paused, res.msg);

            DataStreamingResult status = DataStreamingResult.NONE;

            // leaveOpen is true so the writer never closes OutgoingStream, which is reset between
            // passes rather than closed.
            var streamWriter = new System.IO.BinaryWriter(clientApp.OutgoingStream, Encoding.UTF8, true);

            CpState.CpEvalResults cpRes = GetCpState().Start(GetCpParams(), res.Paused);

            SendTicks(cpRes);

            // The time paused message for CP_SNAPSHOT should be sent before the screen complete message
            // and after ticks expressing the time paused interval. We are confusing matters slightly by
            // doing a CPEvaluate() in the Idling state to generate ticks when not idling, but that is only
            // used to reset backoff data, so it doesn't matter when it's sent.
            SendTimePaused(cpRes);

            // Create the buffer we are going to send. Note: some parameters are preselected in the class constructor
            RCDOSModeData data = new RCDOSModeData();
            data.InitializeDOSMessageBuffer(res.msg, res.lTextAttr, res.lBackAttr);

            // The protocol FYI and the medium start sequence must precede the DOS buffer on the
            // stream.
            clientApp.SendMediumControlFyiActualProtocol((ushort)data.ActualProtocol);
            clientApp.SendMediumStartSequence();

            SendTime(cpRes);

            SendVersionDetail();

            // Write the buffer to the network stream
            data.WriteDOSMessageBuffer(streamWriter);
            streamWriter.Flush();

            // CpState is updated before the screen-complete FYI goes out.
            GetCpState().GotScreenComplete();
            clientApp.SendFyiScreenComplete();

            // Blocks until a pause or resume change, a desktop availability change, a text-mode
            // checkpoint, or Stop.
            stateChanged.WaitOne();

            Log.WriteInfo(EvvorioLog.TRANSPORT, "SendScreenDataDOS State changed. Stopping data stream.");

            // No final ticks while paused.
            if (!res.Paused)
            {
                //
                // Generate any final ticks for all modes except idling.
                // If transitioning to idling, this will drop excess time.
                //
                CpState.CpEvalResults finishRes = GetCpState().Evaluate(true, true, false);
                SendTicks(finishRes);
            }
            //
            // Some final ticks are lost for the CP_SNAPSHOT case due to io
            // latency (~100Ms) combined with the default checkpoint polling
            // frequency(~200Ms) unless timing is special, but that seems less
            // important than the constraint stated.
            //

            status = DataStreamingResult.STOPPED;
            Log.WriteInfo(EvvorioLog.TRANSPORT, "SendScreenDataDOS Stopped with status: {0}", status);
            return status;
        }

        /// <summary>
        /// Send UMSC data to the preview client.
        /// The streaming completes when:
        /// - host will change state
        /// - host gateway close connection
        /// Note: method locks to protect rcCapture reference
        /// </summary>
        private DataStreamingResult SendScreenDataUMSC()
        {
            Log.WriteInfo(EvvorioLog.TRANSPORT, "ScreenDataUMSC Started");

            // Created under thisLock because the input thread and GenerateCheckpoint read
            // rcCapture under the same lock.
            lock (thisLock)
            {
                rcCapture = new RCScreenData();
                if (!rcCapture.Start(host, clientApp, this))
                {
                    Log.WriteInfo(EvvorioLog.TRANSPORT, "ScreenDataUMSC RCScreenCapturing.Start() failed.");
                    // ERROR makes ScreenDataThreadProc leave its streaming loop.
                    return DataStreamingResult.ERROR;
                }
            }

            stateChanged.WaitOne();
            Log.WriteInfo(EvvorioLog.TRANSPORT, "ScreenDataUMSC State changed. Stopping data stream.");

            DataStreamingResult status = DataStreamingResult.NONE;
            lock (thisLock)
            {
                // The capturer's own stop status becomes the result, so an ERROR here also ends
                // the loop.
                status = rcCapture.Stop();
                rcCapture = null;
            }

            Log.WriteInfo(EvvorioLog.TRANSPORT, "ScreenDataUMSC Stopped with status: {0}", status);
            return status;
        }

        /// <summary>
        /// The entry point into host screen data streaming.
        /// </summary>
        private void ScreenDataThreadProc()
        {
            Log.WriteInfo(EvvorioLog.TRANSPORT, "ScreenDataThreadProc Started");

            try
            {
                lock (thisLock)
                {
                    // Stop may have run between AppRequestStart and this thread starting.
                    if (stopCalled || state != State.STARTED)
                    {
                        Log.WriteInfo(EvvorioLog.TRANSPORT, "ScreenDataThreadProc in a 'stopping' state or not 'started' (stopCalled: {0}, state: {1}). Exiting.", stopCalled, state);
                        // Signalled even on early exit so WaitForDataflowToStart does not sit out
                        // its full timeout.
                        dataThreadStarted.Set();
                        // Jumps to the common exit, which sets STOPPED and signals
                        // dataThreadStopped.
                        throw new ScreenDataStopException();
                    }

                    state = State.DATAFLOW;
                    dataThreadStarted.Set();
                }

                StartTimer();

                bool needReconfigOutStream = false;

                while (true)
                {
                    PauseTimeResult res;
                    lock (thisLock)
                    {
                        // Resetting under the same lock that guards stopCalled and the pause list
                        // means a Set issued after this point is never lost; it will end the next
                        // WaitOne in the streaming pass.
                        stateChanged.Reset();

                        if (stopCalled)
                        {
                            Log.WriteInfo(EvvorioLog.TRANSPORT, "ScreenDataThreadProc in a 'stopping' state. Exiting.");
                            throw new ScreenDataStopException();
                        }

                        res = GetPauseTimeResult();
                        // Updated under the same lock the input thread and GenerateCheckpoint use,
                        // so they see the mode of the pass about to run.
                        streamingType = res.TextScreen ? StreamingType.TEXT : StreamingType.SCREEN;
                    }

                    Log.WriteInfo(EvvorioLog.TRANSPORT, "ScreenDataThreadProc New state: {0}", res.TextScreen ? "TextScreen" : "ScreenCapturing");

                    // The first pass uses the stream prepared by RequestStartIncoming in
                    // AppRequestStart; every later pass switches mode on a fresh stream.
                    if (needReconfigOutStream)
                    {
                        // Note: this command should be sent before sending medium start sequence
                        ResetOutgoingStream();
                        clientApp.RequestStartIncoming();
                    }

                    DataStreamingResult status;
                    if (res.TextScreen)
                    {
                        status = SendScreenDataDOS(res);
                    }
                    else
                    {
                        status = SendScreenDataUMSC();
                    }

                    if (status == DataStreamingResult.ERROR)
                    {
                        throw new ScreenDataErrorException();
                    }

                    needReconfigOutStream = true;
                }
            }
            catch (ScreenDataStopException)
            {
                Log.WriteInfo(EvvorioLog.TRANSPORT, "ScreenDataThreadProc Got ScreenDataStopException. Exiting.");
            }
            catch (ScreenDataErrorException)
            {
                Log.WriteInfo(EvvorioLog.TRANSPORT, "ScreenDataThreadProc Got ScreenDataErrorException. Exiting.");
            }
            catch (Exception ex)
            {
                Log.WriteException(EvvorioLog.TRANSPORT, ex);
            }

            // Always reached, whatever ended the loop, so Stop's wait on dataThreadStopped can
            // complete.
            lock (thisLock)
            {
                state = State.STOPPED;
                dataThreadStopped.Set();
            }

            Log.WriteInfo(EvvorioLog.TRANSPORT, "ScreenDataThreadProc Stopped");
        }

        /// <summary>
        /// The entry point into host input data reading.
        /// </summary>
        private void InputDataThreadProc()
        {
            Log.WriteInfo(EvvorioLog.TRANSPORT, "InputDataThreadProc Started");

            BinaryReader inputReader = new BinaryReader(clientApp.IncomingStream, Encoding.UTF8, true);

            if (inputReader == null)
            {
                Log.WriteError(EvvorioLog.TRANSPORT, "InputDataThreadProc Cannot attach to the input stream.");
                return;
            }

            byte[] buff = new byte[input_buffer_size];
            try
            {
                while (true)
                {
                    if (ReadExactCount(inputReader, buff, 0, input_msg_header_size) < input_msg_header_size)
                    {
                        Log.WriteInfo(EvvorioLog.TRANSPORT, "InputDataThreadProc Read less data than expected.");
                        return;
                    }

                    // Header is three bytes: byte 0 is not used for length, bytes 1 and 2 hold the
                    // payload size as a 16-bit word.
                    int packetDataSize = ExpectingPacketDataSize(buff, 0, input_msg_header_size);

                    // The payload must fit after the header in the 16 KB buffer, so at most 16384
                    // - 3 = 16381 bytes; anything larger ends the input thread.
                    if (packetDataSize < 0 || packetDataSize > buff.Length - input_msg_header_size)
                    {
                        Log.WriteError(EvvorioLog.TRANSPORT, "InputDataThreadProc Input message size {0} exceeds the input buffer.", packetDataSize);
                        return;
                    }

                    if (ReadExactCount(inputReader, buff, input_msg_header_size, packetDataSize) < packetDataSize)
                    {
                        Log.WriteInfo(EvvorioLog.TRANSPORT, "InputDataThreadProc Read less data than expected.");
                        return;
                    }

                    RCScreenData rcScreenCapturer = null;
                    lock (thisLock)
                    {
                        // Input is forwarded only while screen capture runs. Before DATAFLOW, and
                        // during text-screen passes, messages are still read off the stream so
                        // framing stays aligned, but they are discarded.
                        if (state == State.DATAFLOW && streamingType == StreamingType.SCREEN)
                        {
                            rcScreenCapturer = rcCapture;
                        }
                    }

                    // The whole message (header plus payload) is passed with the header size as
                    // the payload offset. A false result ends input reading; a null capturer means
                    // the message is read and dropped.
                    if (rcScreenCapturer == null || rcScreenCapturer.ProcessMessage(buff, 0, input_msg_header_size + packetDataSize, input_msg_header_size))
                    {
                        continue;
                    }

                    Log.WriteInfo(EvvorioLog.TRANSPORT, "InputDataThreadProc Error processing input message.");
                    return;
                }
            }
            finally 
            {
                Log.WriteInfo(EvvorioLog.TRANSPORT, "InputDataThreadProc Stopped");
            }
        }

        /// <summary>
        /// Gets number of bytes that we are expecting from the remote peer.
        /// </summary>
        private int ExpectingPacketDataSize(byte[] buffer, int shift, int size)
        {
            // Fewer than three bytes cannot hold a header, so no payload is expected.
            if (size - shift < 3)
            {
                return 0;
            }

            return WireUtilities.ReadWordData(buffer, shift + 1);
        }

        /// <summary>
        /// Read exact number of bytes from the specified buffer.
        /// </summary>
        private int ReadExactCount(BinaryReader reader, byte[] buffer, int index, int count)
        {
            try
            {
                int totalBytes = 0;
                while (totalBytes < count)
                {
                    // Read may return fewer bytes than asked, so it is retried until count is
                    // reached. A zero read means end of stream and yields a short total, which
                    // callers treat as the end of input.
                    int read = reader.Read(buffer, index + totalBytes, count - totalBytes);

                    if (read == 0)
                    {
                        // End of stream
                        break;
                    }
                    totalBytes += read;
                }

                return totalBytes;
            }
            catch (ObjectDisposedException)
            {
                // A disposed stream is reported as zero bytes read, so the caller stops like on
                // end of stream.
                return 0;
            }
        }

        /// <summary>
        /// Notify disconnected.
        /// </summary>
        void NotifyApplicationDisconnected()
        {
            Log.WriteInfo(EvvorioLog.TRANSPORT, "NotifyApplicationDisconnected Called");

            if (ApplicationDisconnected != null)
                ApplicationDisconnected(this, new AppIdEventArgs(Id));
        }

        /// <summary>
        /// Recreate the outgoing stream between streaming modes.
        /// </summary>
        void ResetOutgoingStream()
        {
            clientApp.ResetOutgoingStream();

            // wire protocol will create new output stream after stop sequence is sent
            clientApp.SendMediumStopSequence();
        }

        public void SendError(int error)
        {
            Log.WriteInfo(EvvorioLog.TRANSPORT, "SendError(error: 0x{0:x8}) Called", error);
            clientApp.SendError(error);
        }

        /// <summary>
        /// Send version details on wire.
        /// </summary>
        public void SendVersionDetail()
        {
            Version ver = EvvorioConfig.Global.Version;
            // Version parts are cast to ushort, so an unset Build or Revision (-1) is sent as
            // 65535.
            ushort[] verInfo = new ushort[]{ (ushort)ver.Major,
                                                (ushort)ver.Minor,
                                                (ushort)ver.Build,
                                                (ushort)ver.Revision};

            ushort osPlatformId = EvvorioPlatformInfo.Global.Handler.PlatformID;
            clientApp.SendSysFyiVersionDetail(1, //Host OS details
                                                        osPlatformId,
                                                        verInfo);
        }

        /// <summary>
        /// Send application options on wire.
        /// </summary>
        public void SendApplicationOptions()
        {
            APPOPTION[] opts = Settings.Instance.GetApplicationOptions();
            ASF_FYI_APPOPTIONS options = new ASF_FYI_APPOPTIONS(opts);

            clientApp.SendApplicationOptions(options);
        }

        public void SendTicks(CpState.CpEvalResults cpRes)
        {
            if (!cpRes.GenerateTicks)
            {
                return;
            }

            uint ticks = cpRes.TickHundredthsOfSecond;
            while (ticks != 0)
            {
                // Ticks go out in chunks of at most 255 hundredths. For example, 600 is sent as
                // 255, 255, 90; zero sends nothing.
                byte tickToSend = (byte)(Math.Min(ticks, (uint)byte.MaxValue));
                clientApp.SendTick(tickToSend);
                ticks -= tickToSend;
            }
        }

        public void SendTimePaused(CpState.CpEvalResults cpRes)
        {
             // The time paused message for CP_SNAPSHOT should be sent before the screen complete message
             // and after the ticks expressing the time paused interval
             if (cpRes.GenerateTimePaused)
             {
                 clientApp.SendSysFyiTimePaused(cpRes.TimePaused);
             }
        }

        public void SendTime(CpState.CpEvalResults cpRes)
        {
            if (cpRes.GenerateTime)
            {
                clientApp.SendTime(cpRes.TimeMilliseconds);
            }
        }

        public ImageTypeOnWire MapEncodingFromConfig(UserModeImageType configType)
        {
            switch (configType)
            {
                case UserModeImageType.JPEG:
                    return ImageTypeOnWire.UMSC_JPEG;
                case UserModeImageType.JPEG2000:
                    return ImageTypeOnWire.UMSC_JPEG2000;
                case UserModeImageType.RAW:
                    return ImageTypeOnWire.UMSC_RAWIMAGE;
                case UserModeImageType.PNG:
                    return ImageTypeOnWire.UMSC_PNG;
                case UserModeImageType.RAWCOMPRESSED:
                    return ImageTypeOnWire.UMSC_RAWCOMPRESSED;
                case UserModeImageType.YUV420_NOTROI:
                    return ImageTypeOnWire.UMSC_YUV420_NOTROI;
                default:
                    // Unrecognized configuration types fall back to JPEG.
                    return ImageTypeOnWire.UMSC_JPEG;
            }
        }

        public CpState GetCpState()
        {
            return cpState;
        }

        public CpParams GetCpParams()
        {
            lock (cpLock)
            {
                // Null until the first autocheckpoint request arrives.
                return cpParams;
            }
        }

        private InstanceLogger Log
        {
            get
            {
                // Created on first use so every log line carries this instance.
                if (instanceLogger == null)
                {
                    instanceLogger = new InstanceLogger(Proxy.Debug.Log, this);
                }

                return instanceLogger;
            }
        }

        /// <summary>
        /// Represents the state of the host.
        /// </summary>
        enum State
        {
            /// <summary>
            /// Forward order: Start sets LOCALSINKATTACHED, granted permission sets STARTED, the
            /// running data thread sets DATAFLOW, and its exit sets STOPPED.
            /// </summary>
            NONE = 0,
            LOCALSINKATTACHED,
            STARTED,
            DATAFLOW,
            STOPPED
        };

        /// <summary>
        /// TEXT is a DOS text-screen pass, SCREEN a UMSC capture pass.
        /// </summary>
        enum StreamingType
        {
            NONE = 0,
            SCREEN,
            TEXT
        }

        public enum DataStreamingResult
        {
            NONE = 0,
            STOPPED,
            ERROR
        }

        /// <summary>
        /// To provide an additional verification
        /// that host is being stopped when
        /// the data streming mode should be changed.
        /// </summary>
        public class ScreenDataStopException : Exception
        {
            /// <summary>
            /// Thrown only to leave the streaming loop; it is caught and logged, not treated as an
            /// error.
            /// </summary>
            public ScreenDataStopException() : base("Stop was called")
            {
            }
        }

        public class ScreenDataErrorException : Exception
        {
            public ScreenDataErrorException() : base("There was an error in screen-data streaming")
            {
            }
        }

        /// <summary>
        /// Input header length; the buffer bounds a header plus payload at 16 KB.
        /// </summary>
        const int input_msg_header_size = 3;
        const int input_buffer_size = 16 * 1024;

        bool isAgentActive;
        int checkAgentFailedCount;
        bool checkingAgent;

        ClientApplication clientApp;
        IHost host;

        State state;

        readonly object thisLock = new object();

        readonly object stopLock = new object();

        /// <summary>
        /// Volatile because RunTimer and the data thread read it without taking stopLock.
        /// </summary>
        volatile bool stopCalled;

        /// <summary>
        /// Manual reset: stays set until the data thread resets it at the top of its loop.
        /// </summary>
        readonly ManualResetEvent stateChanged = new ManualResetEvent(false);
        readonly ManualResetEvent dataThreadStarted = new ManualResetEvent(false);
        readonly ManualResetEvent dataThreadStopped = new ManualResetEvent(false);

        Task requestStartTask;
        Thread screenDataThread;
        Thread inputDataThread;

        CpState cpState = new CpState();

        readonly object cpLock = new object();
        
        CpParams cpParams;

        readonly RequestPauseTimeRequests pauseTimeRequests = new RequestPauseTimeRequests();

        StreamingType streamingType = StreamingType.NONE;

        RCScreenData rcCapture = null;

        InstanceLogger instanceLogger;
    }

}
