/*
 * Runs a screen-capture session on a dedicated thread. The thread reads packets from an
 * RCMacNativeCapturing object bound to the active user agent and writes them to the client
 * application's outgoing stream. Start subscribes to settings, screen-parameter and agent-change
 * events, creates the capture when an agent exists and launches the thread; Stop unsubscribes,
 * raises requestStop, signals the thread and waits for it to end. A state value guarded by
 * thisLock moves from STARTED to DATAFLOW once capture begins and back to STOPPED when the thread
 * exits; ProcessMessage, GenerateCheckpoint and profile refreshes wait until DATAFLOW or STOPPED.
 * Three wait handles mark the first capture attempt, wake the thread after a failure, and mark its
 * exit.
 */
using Grpc.Core;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Transport.EvvorioNetClient;
using Proxy.Mono.Utility.EvvorioLog;

using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Phd
{
	public class RCScreenData
	{
		/// <summary>
		/// Size in bytes of both the capture's buffer and the thread's read buffer, so one
		/// ReadScreenData call returns at most this many bytes.
		/// </summary>
		private const int cap_buffer_size = 16384;
		/// <summary>
		/// Stop uses this for each of its two waits, so Stop can block for about 20 seconds in
		/// total.
		/// </summary>
		private const int wait_capturing_to_stop_ms = 10000;

		/// <summary>
		/// Guards state, profile, capture creation and the event subscriptions across caller
		/// threads, event handlers and the data thread.
		/// </summary>
		private object thisLock = new object();

		/// <summary>
		/// Declaration order matters: Start rejects any state greater than STOPPED, so only INIT
		/// and STOPPED allow a new session.
		/// </summary>
		private enum State
		{
			INIT,
			STOPPED,
			STARTED,
			DATAFLOW
		};

		private State state = State.STOPPED;

		private ClientApplication clientApp = null;
		private IHost host = null;
		private RCApplication rcApp = null;
		private CpState cpState = null;
		private CapturingProfile profile = null;
		private Settings settings = null;

		/// <summary>
		/// True while the three handlers attached by Start are subscribed, so Stop detaches them
		/// only once.
		/// </summary>
		private bool needToUnsubscribe = false;
		/// <summary>
		/// Set by Stop, or by a failed agent restart, to end the main loop. The thread's finally
		/// block clears it, and while it is set Start refuses a new session.
		/// </summary>
		private bool requestStop = false;

		/// <summary>
		/// Manual-reset, so every waiter sees it once the thread has made its first capture
		/// attempt, whether that succeeded or failed, or once an agent restart fails. Start resets
		/// it.
		/// </summary>
		private ManualResetEvent dataThreadStarted = new ManualResetEvent(false);
		/// <summary>
		/// Auto-reset: each Set releases one wait in the thread's error path and then re-arms.
		/// </summary>
		private AutoResetEvent dataThreadRequest = new AutoResetEvent(false);
		/// <summary>
		/// Set only in the thread's finally block; Stop waits on it.
		/// </summary>
		private ManualResetEvent dataThreadStopped = new ManualResetEvent(false);
		private Thread screenDataThread = null;

		/// <summary>
		/// Null when no agent was available, when creation threw, or after ProcessMessage dropped
		/// it; most uses go through ?. or a null check.
		/// </summary>
		private RCMacNativeCapturing capture = null;

		/// <summary>
		/// Returned by Stop. The thread sets STOPPED when capture reports a closed stream and ERROR
		/// on other failures.
		/// </summary>
		private RCApplication.DataStreamingResult streamingRes = RCApplication.DataStreamingResult.NONE;
		private InstanceLogger instanceLogger = null;

		#region Public initialization and managing functions

		public RCScreenData ()
		{
		}

		/// <summary>
		/// Get last agent used and return its protocol as an index into our arrays
		/// </summary>
		public int ActualProtocol
		{
			// Yields 0 when there is no capture or when the call throws, so callers always get a
			// value.
			get
			{
				int actualProto = 0;
				try
				{
					actualProto = (capture != null) ? capture.ActualProtocol : 0;
				}
				catch (RpcException e)
				{
					Log.WriteError($"RCScreenData.ActualProtocol caught RpcException");
					Log.WriteException(EvvorioLog.Stdout, e);
				}
				catch (Exception e)
				{
					Log.WriteError($"RCScreenData.ActualProtocol caught Generic Exception");
					Log.WriteException(EvvorioLog.Stdout, e);
				}
				return actualProto;
			}
		}

		/// <summary>
		/// Returns false, doing nothing else, if a stop is still pending or a session is STARTED or
		/// DATAFLOW. Otherwise it keeps the arguments, picks a settings source, subscribes
		/// handlers, tries to create the capture and starts the thread. It returns true even when
		/// no capture was created, because the thread then waits for an agent-change signal.
		/// </summary>
		public bool Start (IHost _host, ClientApplication _clientApp, RCApplication _rcApp)
		{
			Log.WriteInfo(EvvorioLog.Stdout, $"Start Called");
			lock(thisLock)
			{
				if ((requestStop == true) || (state > State.STOPPED))
					return false;

				host = _host;
				clientApp = _clientApp;
				rcApp = _rcApp;

				cpState = rcApp.GetCpState();

				// Connect to settings.
				settings = null;
				{
					// Only a non-empty context other than "Root" selects a named settings context.
					// If there is no such context, or it has no Settings, the global
					// Settings.Instance is used.
					string connectedContext = Proxy.Mono.Host.PhSettings.Status.Instance.ConnectedContext;
					SettingsContext con = null;
					if ((connectedContext != null) && (connectedContext != "") && (connectedContext != "Root"))
						con = SettingsContextManager.Instance.GetContext(connectedContext);

					settings = con?.Settings ?? Settings.Instance;
				}
				settings.SettingsChangedOccasionally += OnSettingsChanged;
				clientApp.RequestScreenParameters += OnRequestScreenParameters;
				UserAgentManager.Instance.ActiveAgentChanged += OnActiveAgentChanged;
				// Set after all three subscriptions so Stop removes exactly these.
				needToUnsubscribe = true;

				// Get an instance of the capture class:
				UserAgentRecord activeAgentRecord = UserAgentManager.Instance.GetActiveAgent();
				if (activeAgentRecord == null)
				{
					Log.WriteError($"RCScreenData.Start can't create rpc client, no active agent, will start thread and weait for an agent");
				}
				else
				{
					try
					{
						Log.WriteInfo($"RCScreenData.Start creating new RCMacNativeCapturing via agent for user {activeAgentRecord.User} at {activeAgentRecord.Socket} in context {activeAgentRecord.Context}");
						capture = new RCMacNativeCapturing(cap_buffer_size, activeAgentRecord);
					}
					catch (Exception e)
					{
						Log.WriteError($"RCScreenData.Start caught exception, will start thread and wait for another agent");
						Log.WriteException(EvvorioLog.Stdout, e);
					}
					// Leave pointer null and wait for agent
				}

				// Initialize state and start thread:
				state = State.STARTED;
				// Both events are reset before the thread exists, so Stop and
				// WaitForDataflowToStart cannot see a signal left over from an earlier session.
				dataThreadStarted.Reset();
				dataThreadStopped.Reset();
				screenDataThread = new Thread(new ThreadStart(ScreenDataThreadProc));
				screenDataThread.Start();
			}
			return true;
		}

		/// <summary>
		/// Runs on whichever thread raises the agent-change event. It replaces the capture with one
		/// bound to the new active agent and begins capture with the current profile. On success,
		/// state becomes DATAFLOW; on a non-RPC failure the session is marked failed (ERROR,
		/// STOPPED, requestStop) and dataThreadStarted is set so waiting callers give up. An
		/// RpcException leaves state unchanged so a later agent can retry. Every path signals
		/// dataThreadRequest so a thread parked in its error handler wakes.
		/// </summary>
		private void OnActiveAgentChanged(object sender, EventArgs e)
		{
			lock (thisLock)
			{
				// Until the thread has built a profile, or once it has stopped, there is nothing to
				// restart with; the signal still wakes the thread so it can re-check requestStop.
				if (state == State.INIT || state == State.STOPPED || profile == null)
				{
					Log.WriteError($"RCScreenData.OnActiveAgentChanged can't restart from state {state} and profile {((profile != null) ? profile.Profile?.Description : "null")}");
					dataThreadRequest.Set();
					return;
				}
				// See if we can get client
				UserAgentRecord activeAgentRecord = UserAgentManager.Instance.GetActiveAgent();
				if (activeAgentRecord == null)
				{
					Log.WriteError($"RCScreenData.OnActiveAgentChanged can't create rpc client, no active agent");
					dataThreadRequest.Set();
					return;
				}
				// Stays false when a generic exception is caught, which sends control to the
				// failure branch below.
				bool success = false;
				try
				{
					Log.WriteInfo($"RCScreenData.OnActiveAgentChanged creating new RCMacNativeCapturing via agent for user {activeAgentRecord.User} at {activeAgentRecord.Socket} in context {activeAgentRecord.Context}");
					capture = new RCMacNativeCapturing(cap_buffer_size, activeAgentRecord);
					Log.WriteInfo($"RCScreenData.OnActiveAgentChanged calling BeginDisplayCapture");
					success = capture.BeginDisplayCapture(profile, true); // Set asleep to true because we will get an update shortly
				}
				catch (RpcException ex)
				{
					Log.WriteError($"RCScreenData.OnActiveAgentChanged caught RpcException, will wait for a new agent");
					Log.WriteException(EvvorioLog.Stdout, ex);
					dataThreadRequest.Set();
					return;
				}
				catch (Exception ex)
				{
					Log.WriteError($"RCScreenData.OnActiveAgentChanged caught Generic Exception");
					Log.WriteException(EvvorioLog.Stdout, ex);
				}
				if (success)
				{
					state = State.DATAFLOW;
					Log.WriteInfo($"OnActiveAgentChanged apparently succeeded to re-start screen-capture.");
				}
				else
				{
					streamingRes = RCApplication.DataStreamingResult.ERROR;
					state = State.STOPPED;
					requestStop = true;
					dataThreadStarted.Set();
					Log.WriteError($"OnActiveAgentChanged Failed to re-start screen-capture.");
				}
				dataThreadRequest.Set();
			}
		}
	
		/// <summary>
		/// Returns ERROR when the thread had already stopped or did not exit within the timeout;
		/// otherwise it returns the thread's streamingRes.
		/// </summary>
		public RCApplication.DataStreamingResult Stop ()
		{
			Log.WriteInfo(EvvorioLog.Stdout, $"Stop Called");

			// Stop waits until the thread has tried to begin capture. A thread still waiting for
			// an agent in STARTED is stopped like one in DATAFLOW.
			dataThreadStarted.WaitOne(wait_capturing_to_stop_ms);

			lock(thisLock)
			{
				if (needToUnsubscribe)
				{
					settings.SettingsChangedOccasionally -= OnSettingsChanged;
					clientApp.RequestScreenParameters -= OnRequestScreenParameters;
					UserAgentManager.Instance.ActiveAgentChanged -= OnActiveAgentChanged;
					needToUnsubscribe = false;
				}

				// The handlers go even when the thread has already stopped.
				if (state == State.STOPPED)
				{
					Log.WriteError(EvvorioLog.Stdout, $"Stop Data-flow is not started. Exiting.");
					return RCApplication.DataStreamingResult.ERROR;
				}

				Log.WriteInfo(EvvorioLog.Stdout, $"Stop setting requestStop and signaling ThreadProc");
				requestStop = true;
				// requestStop is set before the signal, so the woken thread sees it when it
				// re-checks its loop condition. The thread replaces the cancelled token source
				// after waking, before it calls StopDisplayCapture.
				dataThreadRequest.Set();
				capture?.cancellationTokenSource_.Cancel();
			}

			// Wait on event dataThreadStopped for some period of time
			if (dataThreadStopped.WaitOne(wait_capturing_to_stop_ms) == false)
			{
				Log.WriteError(EvvorioLog.Stdout, $"Stop Data-flow stop is failed. Exiting.");
				return RCApplication.DataStreamingResult.ERROR;
			}
			
			Log.WriteInfo(EvvorioLog.Stdout, $"Stop Exiting");
			return streamingRes;
		}

		#endregion // End of the Public initialization and managing functions.

		#region Public commanding functions.

		/// <summary>
		/// Waits for DATAFLOW and returns at once if the session is STOPPED. Exceptions from the
		/// refresh are logged and swallowed.
		/// </summary>
		public void GenerateCheckpoint ()
		{
			Log.WriteInfo(EvvorioLog.Stdout, $"GenerateCheckpoint Called");

			if (!WaitForDataflowToStart())
				return;

			try
			{
				capture?.RefreshDisplayCapture();
			}
			catch (RpcException e)
			{
				Log.WriteError($"RCScreenData.GenerateCheckpoint caught RpcException");
				Log.WriteException(EvvorioLog.Stdout, e);
			}
			catch (Exception e)
			{
				Log.WriteError($"RCScreenData.GenerateCheckpoint caught Generic Exception");
				Log.WriteException(EvvorioLog.Stdout, e);
			}	
		}

		/// <summary>
		/// Forwards a slice of the buffer to the capture. Any exception drops the capture and
		/// increments the agent's Failures. An agent with any failures is then unregistered by its
		/// socket, so a later agent-change event can bring a replacement. Returns false only when
		/// the session stopped before reaching DATAFLOW.
		/// </summary>
		public bool ProcessMessage (byte[] buffer, int shift, int size, int header_size)
		{
			if (!WaitForDataflowToStart())
				return false;

			bool is_sent = true;
			UserAgentRecord agentToTag = null;
			try
			{
				// Read before the call so the agent can still be charged after capture is set to
				// null.
				agentToTag = capture?.Agent;
				capture?.ProcessMessage(buffer, shift, size, header_size);
			}
			catch (RpcException e)
			{
				Log.WriteError($"RCScreenData.ProcessMessage caught RpcException");
				Log.WriteException(EvvorioLog.Stdout, e);
				// Clean pointer so we stop using this capture until agent changes
				capture = null;
				if (agentToTag != null)
					agentToTag.Failures++;
			}
			catch (Exception e)
			{
				Log.WriteError($"RCScreenData.ProcessMessage caught Generic Exception");
				Log.WriteException(EvvorioLog.Stdout, e);
				// Clean pointer so we stop using this capture until agent changes
				capture = null;
				if (agentToTag != null)
					agentToTag.Failures++;
			}
			if ((agentToTag != null) && (agentToTag.Failures > 0))
				UserAgentManager.Instance.UnregisterAgent(agentToTag.Socket);
			return is_sent;
		}

		/// <summary>
		/// Checks state under the lock and returns true for DATAFLOW and false for STOPPED. In
		/// STARTED it keeps waiting, up to 100 ms per pass on dataThreadStarted, for as long as
		/// state stays STARTED.
		/// </summary>
		private bool WaitForDataflowToStart ()
		{
			while (true)
			{
				lock (thisLock)
				{
					if (state == State.DATAFLOW)
						return true;
					if (state == State.STOPPED)
						return false;
				}
				dataThreadStarted.WaitOne(100);
			}
		}

		#endregion // End of the Public commanding functions.

		#region Special commands.

		/// <summary>
		/// Only the two profile-related IDs trigger a refresh; other setting changes are ignored.
		/// </summary>
		private void OnSettingsChanged (int ID)
		{
			SettingsID sid = (SettingsID) ID;
			if ((sid == SettingsID.CurrentUserModeProfile) ||
				(sid == SettingsID.UserModeProfiles))
			{
				RefreshUserModeProfile();
			}
		}

		/// <summary>
		/// Builds the profile the same way the thread does at start. Overridden screen parameters
		/// from the client win when they ask to override host settings; otherwise the current
		/// user-mode profile from settings is used. This runs without taking thisLock, after
		/// waiting for DATAFLOW.
		/// </summary>
		private void RefreshUserModeProfile ()
		{
			Log.WriteInfo(EvvorioLog.Stdout, $"RefreshUserModeProfile Called");

			if (!WaitForDataflowToStart())
				return;

			WireProtocolScreenParameters overridenScreenParams = clientApp.OverridenScreenParams;
			if ((overridenScreenParams != null) && (overridenScreenParams.OverrideHostSettings == true))
				profile = new CapturingProfile(overridenScreenParams);
			else
				profile = new CapturingProfile(settings.UserModeProfiles.ByKey(settings.CurrentProfileKey));

			Log.WriteInfo(EvvorioLog.Stdout, $"RefreshUserModeProfile Compression rate: {profile.CompressionRate}, Refresh rate: {profile.RefreshRate}");
			// Bandwidth reaches the net client before the capture receives the new profile.
			clientApp.SetBandwidth(profile.Bandwidth);

			// Set profile in capture.
			capture?.RefreshCapturingProfile(profile);
		}

		/// <summary>
		/// Happens if we receive a screen-parameters request from the server.
		/// </summary>
		/// <param name="sender">Who asks.</param>
		/// <param name="e">Event additional data.</param>
		private void OnRequestScreenParameters (object sender, WireProtocolScreenParameters e)
		{
			// The parameters in e are not read here; the refresh picks up overrides through
			// clientApp.OverridenScreenParams.
			RefreshUserModeProfile();
		}

		#endregion // Special commands.

		#region Screen Data Thread and help functions.

		/// <summary>
		/// The thread body has two phases. Under the lock it builds the profile, begins capture and
		/// signals dataThreadStarted; then it loops reading packets until requestStop is set. Any
		/// exception inside the loop parks the thread on dataThreadRequest until Stop or an agent
		/// change signals it. The finally block returns state to STOPPED, sets dataThreadStopped
		/// and clears requestStop, so Start can run again.
		/// </summary>
		private void ScreenDataThreadProc ()
		{
			Log.WriteInfo(EvvorioLog.Stdout, $"ScreenDataThreadProc Started");

			try
			{
				// Locking because this code accesses clientApp, host, capture, etc.
				lock (thisLock)
				{
					// Only STARTED, as set by Start, proceeds; the finally block still runs on
					// this early return.
					if (state != State.STARTED)
					{
						Log.WriteError(EvvorioLog.Stdout, $"ScreenDataThreadProc Cannot start the thread, wrong state: {state}.");
						return;
					}

					// Prepare profile and capture.
					// First, if overriden screen-parameters are specified, we will try using it.
					WireProtocolScreenParameters overridenScreenParams = clientApp.OverridenScreenParams;
					if ((overridenScreenParams != null) && (overridenScreenParams.OverrideHostSettings == true))
						profile = new CapturingProfile(overridenScreenParams);
					else
						profile = new CapturingProfile(settings.UserModeProfiles.ByKey(settings.CurrentProfileKey));

					// Set bandwidth in net client
					clientApp.SetBandwidth(profile.Bandwidth);

					bool captureStarted = false;
					try
					{
						// Begin capturing:
						captureStarted = capture.BeginDisplayCapture(profile, host.ScreenIsAsleep);
					}
					catch (RpcException e)
					{
						Log.WriteError($"RCScreenData.ThreadProc caught RpcException");
						Log.WriteException(EvvorioLog.Stdout, e);
					}
					catch (Exception e)
					{
						Log.WriteError($"RCScreenData.ThreadProc caught Generic Exception");
						Log.WriteException(EvvorioLog.Stdout, e);
					}
					if (captureStarted == false)
					{
						Log.WriteError(EvvorioLog.Stdout, $"ScreenDataThreadProc Failed to start screen-capture, will go on and wait for next event");
					}
					else
					{
						// If succeeded, switch it to DATAFLOW state:
						state = State.DATAFLOW;
					}
					// Signal the parent thread that we are started:
					Log.WriteInfo(EvvorioLog.Stdout, $"ScreenDataThreadProc setting dataThreadStarted");
					// Set on failure too, so Stop and waiting callers are not held for the full
					// timeout.
					dataThreadStarted.Set();
				}

				// leaveOpen is true, so discarding this writer does not close clientApp's stream.
				BinaryWriter bw = new BinaryWriter(clientApp.OutgoingStream, Encoding.UTF8, true);

				// Allocate data buffer:
				byte[] buffer = new byte[cap_buffer_size];
				Log.WriteInfo($"RCScreenData.ThreadProc entering main loop");
				// True until the first checkpoint. The first checkpoint keeps the existing stream;
				// each later one resets the outgoing stream, requests incoming start and builds a
				// new writer over the new stream.
				bool timing = true;
				int bytesSent = 0;
				while (!requestStop)
				{
					try
					{
						// Read a next packet of data:
						int read_size = 0;
						// With no capture the read counts as PRXCAP_OP_ERROR, which leads to the
						// wait-for-signal path below.
						prxcap_opcode_t cap_result = (prxcap_opcode_t) ((capture != null) ? (int) capture.ReadScreenData(buffer, 0, cap_buffer_size, out read_size) : (int) prxcap_opcode_t.PRXCAP_OP_ERROR);

						if (cap_result == prxcap_opcode_t.PRXCAP_OP_CHECKPOINT)
						{
							Log.WriteInfo(EvvorioLog.Stdout, $"ScreenDataThreadProc Got checkpoint.");

							// Checkpoint order is: ticks and paused time, optional stream reset,
							// protocol and start sequence, time, version and options, then actual
							// screen parameters. The continue skips the checkpoint evaluation at
							// the bottom of the loop for this packet.
							CpState.CpEvalResults res = cpState.Start(rcApp.GetCpParams(), false);
							rcApp.SendTicks(res);
							rcApp.SendTimePaused(res);

							// We want to delay the launch of the player as late as possible
							// because the heuristic to launch it is "data has flowed", rather than:
							// "host has signalled that it is at the place where it can accept player data".
							if (!timing)
							{
								clientApp.ResetOutgoingStream();
								clientApp.RequestStartIncoming();

								bw = new BinaryWriter(clientApp.OutgoingStream, Encoding.UTF8, true);
							}
							else
							{
								timing = false;
							}

							// Send screen pull-mode data in checkpoint
							clientApp.SendMediumControlFyiActualProtocol((ushort) ((capture != null) ? capture.ActualProtocol : 0));
							clientApp.SendMediumStartSequence();

							rcApp.SendTime(res);

							// These should be the very first CP updates that the player gets
							rcApp.SendVersionDetail();
							rcApp.SendApplicationOptions();

							CapturingProfile currentProfile = capture?.CurrentCapturingProfile;
							if ((currentProfile != null) && (currentProfile.Profile != null))
								clientApp.SendFyiActualScreenParameters(true, (uint)rcApp.MapEncodingFromConfig(currentProfile.ImageType), (uint)currentProfile.Profile.ImageQuality,
									(uint)currentProfile.Profile.CaptureFrequency, (uint)currentProfile.Profile.ForegroundPollingFrequency, (uint)currentProfile.Profile.BackgroundPollingFrequency,
									(uint)currentProfile.Profile.BandwidthLimit);
							continue;
						}
						else if (cap_result == prxcap_opcode_t.PRXCAP_OP_ERROR)
						{
							// A closed stream maps to STOPPED and anything else to ERROR. Either
							// way, the RpcException with a success status only jumps into the
							// catch below, where the thread waits for a signal.
							if ((capture != null) && (capture.LastError == prxcap_error_t.PRXCAP_ERR_CLOSED))
							{
								streamingRes = RCApplication.DataStreamingResult.STOPPED;
								Log.WriteInfo(EvvorioLog.Stdout, $"ScreenDataThreadProc Got PRXCAP_ERR_CLOSED.");
							}
							else
							{
								streamingRes = RCApplication.DataStreamingResult.ERROR;
								Log.WriteError(EvvorioLog.Stdout, $"ScreenDataThreadProc Got PRXCAP_ERR_SYSTEM.");
							}
							throw new RpcException(Grpc.Core.Status.DefaultSuccess);
						}
						else if (cap_result == prxcap_opcode_t.PRXCAP_OP_SCREEN_COMPLETED)
						{
							Log.WriteInfo(EvvorioLog.Stdout, $"ScreenDataThreadProc Got screen-completed.");
							// Flushing at each screen boundary pushes buffered bytes out before
							// the screen-complete notice is sent.
							bw.Flush();
							cpState.GotScreenComplete();
							clientApp.SendFyiScreenComplete();
						}
						else if (cap_result == prxcap_opcode_t.PRXCAP_OP_SCREEN_DATA)
						{
							try
							{
								bw.Write(buffer, 0, read_size);
								cpState.AddOutputBytes((ulong) read_size);
								bytesSent += read_size;
								// Logs about once per MiB. For example, 64 reads of 16384 bytes
								// reach exactly 1048576, which is not greater, so the 65th read
								// logs 1064960 and resets the count to 0.
								if (bytesSent > 1048576)
								{
									Log.WriteInfo("ScreenDataThreadProc wrote another {0} bytes", bytesSent);
									bytesSent = 0;
								}
							}
							catch (Exception e)
							{
								streamingRes = RCApplication.DataStreamingResult.ERROR;
								Log.WriteError(EvvorioLog.Stdout, $"ScreenDataThreadProc Got a socket error");
								Log.WriteException(EvvorioLog.Stdout, e);
								// A write failure leaves the loop instead of waiting, so the
								// thread goes on to StopDisplayCapture and exits.
								break;
							}
						}
						
						// Evaluate checkpoint requirement.
						CpState.CpEvalResults cpEvalRes = cpState.Evaluate(true, true, false);
						rcApp.SendTicks(cpEvalRes);

						if (cpEvalRes.GenerateCheckpoint)
						{
							Log.WriteInfo(EvvorioLog.Stdout, $"ScreenDataThreadProc 'Autocheckpoint' triggers checkpoint.");

							capture?.RefreshDisplayCapture();
						}
					}
					catch (Exception e)
					{
						Log.WriteError($"RCScreenData.ThreadProc caught an Exception");
						Log.WriteException(EvvorioLog.Stdout, e);
						Log.WriteError($"RCScreenData.ThreadProc Waiting for signal...");
						// Wait here to be signalled by our Start...Agent() functions
						dataThreadRequest.WaitOne();
						Log.WriteError($"RCScreenData.ThreadProc ...woke due to signal, requestStop={requestStop}");
						if (requestStop)
						{
							// When woken for a stop, the capture gets a fresh token source in
							// place of the one Stop cancelled.
							capture.cancellationTokenSource_ = new CancellationTokenSource();
						}
					}
				}
				Log.WriteInfo($"RCScreenData.ThreadProc calling StopDisplayCapture");
				// Reached after requestStop ends the loop or a write failure breaks it; skipped if
				// there is no capture.
				capture?.StopDisplayCapture();
			}
			catch (Exception e)
			{
				Log.WriteError(EvvorioLog.Stdout, $"ScreenDataThreadProc caught generic Exception");
				Log.WriteException(EvvorioLog.Stdout, e);
			}
			finally
			{
				lock(thisLock)
				{
					// Done under the lock so handlers and WaitForDataflowToStart see STOPPED
					// together with the stop signal.
					state = State.STOPPED;
					dataThreadStopped.Set();
					requestStop = false;
				}
			}
			Log.WriteInfo(EvvorioLog.Stdout, $"ScreenDataThreadProc Stopped. Result: {streamingRes}");
		}

		#endregion

		/// <summary>
		/// Created on first use and tied to this instance.
		/// </summary>
		private InstanceLogger Log
		{
			get
			{
				if (instanceLogger == null)
					instanceLogger = new InstanceLogger(Proxy.Debug.Log, this);
				return instanceLogger;
			}
		}
	}
}
