/*
 * Forwards host-level events from the host to per-user agent processes, making one gRPC call per
 * target through a new PhaService client built on that agent's Channel. Each call has a deadline
 * of 5 or 10 seconds from now. Methods pick their targets in different ways: the single active
 * agent, one agent passed in, every agent, instance agents only, or root agents whose user has no
 * instance agent. The connected context from PhSettings either turns a Sharing state into
 * NotSharing or filters viewer and control-id events. Most broadcasts count a failed call on the
 * agent record and then unregister any agent whose failure count is above zero. The single-agent
 * calls mostly just log the error.
 */
using System;
using Google.Protobuf.WellKnownTypes;
using System.Threading.Tasks;
using System.Collections.Generic;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Utility.EvvorioLog;
using Proxy.Mono.Host;
using PhSettings = Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Utility;
using Proxy.Mono.Transport.EvvorioNetClient;
using Google.Protobuf;

namespace Phd {

  //
  // Class HostUI:
  //
  // This is a HostUI-lite class, which is used by the HostAppenvironment to provide notification of
  // host-level events to the UI. The events target an agent in relation to a host-level
  // event
  public class HostUI : IHostUI, IHostUIEx {
    /// <summary>
    /// Only the active agent is asked. Failure leaves the agent registered and its Failures count
    /// unchanged. A reply of OSVersion "x", major 3, minor 1, build 7 yields HostVersion 3.1.7 and
    /// true.
    /// </summary>
    public bool PlatformInfo(out string OSVersion, out Version HostVersion) {
      Log.WriteInfo("HostUI.PlatformInfo");
      // C# requires out parameters to be set on every return path, so these empty values are what
      // callers see whenever false is returned before the call.
      OSVersion = "";
      HostVersion = null;

      UserAgentRecord agent = UserAgentManager.Instance.GetActiveAgent();
      if (agent == null) {
        Log.WriteInfo("HostUI.PlatformInfo can't create rpc client, no active agent");
        return false;
      }

      try {
        Log.WriteInfo("HostUI.PlatformInfo calling out to Agent for {0} at {1}", agent.User, agent.Socket);
        // An elapsed deadline or an unreachable agent surfaces as an exception. The catch turns it
        // into false.
        var res = new PhaService.PhaServiceClient(agent.Channel).PlatformInfo(new Empty(), deadline: DateTime.UtcNow.AddSeconds(5));
        OSVersion = res.OSVersion;
        // OSVersion is assigned before this line. If Version rejects a negative component, the
        // caller gets false with OSVersion already filled in.
        HostVersion = new Version(res.HostVerMajor, res.HostVerMinor, res.HostVerBuild);
      } catch (Exception ex) {
        Log.WriteError("HostUI.PlatformInfo caught exception {0}", ex.Message);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Sends to the given agent only, and awaits the reply. A failure is logged, but Failures is
    /// not counted and the agent is not unregistered. Example: with connected context "A", an agent
    /// in context "B" that is told Sharing receives NotSharing instead. An empty connected context
    /// never causes this change.
    /// </summary>
    public async Task NewAgentStatusUpdate(UserAgentRecord Agent, HostState State, HostSharingState Sharing, bool Waiting, StatusReportingModuleState Reporting) {
      Log.WriteInfo("HostUI.NewAgentStatusUpdate: State:{0}, Sharing:{1}, Waiting:{2}, Reporting:{3} calling to agent for {4} at {5}", State, Sharing, Waiting, Reporting, Agent.User, Agent.Socket);
      try {
        if (Sharing == HostSharingState.Sharing) {
          string context = PhSettings.Status.Instance.ConnectedContext;
          if (context != "" && !context.EqualsNoCase(Agent.Context)) {
            Log.WriteInfo("HostUI.NewAgentStatusUpdate: Agent context {0} does not match sharing context {1}, reporting not sharing", Agent.Context, context);
            Sharing = HostSharingState.NotSharing;
          }
        }
        // These enum casts convert by underlying number. The host enums and the gRPC enums must
        // therefore keep the same numbering.
        await new PhaService.PhaServiceClient(Agent.Channel).StatusUpdateAsync(new StatusUpdateMessage() { State = (gRPCHostState)State, Sharing = (gRPCSharingState)Sharing, Reporting = (gRPCStatusReportingState)Reporting, Waiting = Waiting }, deadline: DateTime.UtcNow.AddSeconds(10));
      } catch (Exception ex) {
        Log.WriteError("HostUI.NewAgentStatusUpdate caught exception {0}", ex.Message);
      }
    }

    /// <summary>
    /// Broadcasts to every agent, adjusting the sharing state for each one. A null agent list ends
    /// the call. An empty list simply sends nothing.
    /// </summary>
    public void StatusUpdate(HostState State, HostSharingState Sharing, bool Waiting, StatusReportingModuleState Reporting) {
      Log.WriteInfo("HostUI.StatusUpdate: State:{0}, Sharing:{1}, Waiting:{2}, Reporting:{3}", State, Sharing, Waiting, Reporting);
      List<UserAgentRecord> agents = UserAgentManager.Instance.GetAllAgents();
      if (agents == null) {
        Log.WriteInfo("HostUI.StatusUpdate can't create rpc client, no active agent");
        return;
      }

      // Read once before the loop, so every agent is compared against the same context value.
      string context = PhSettings.Status.Instance.ConnectedContext;
      foreach (var agent in agents) {
        try {
          var client = new PhaService.PhaServiceClient(agent.Channel);
          // A per-agent copy: turning it to NotSharing for one agent does not carry over into the
          // next iteration.
          var sharing = Sharing;
          // As in NewAgentStatusUpdate, the match ignores case.
          if (sharing == HostSharingState.Sharing && context != "" && !context.EqualsNoCase(agent.Context)) {
            sharing = HostSharingState.NotSharing;
          }
          Log.WriteInfo("HostUI.StatusUpdate calling out to Agent for {0} at {1}", agent.User, agent.Socket);
          client.StatusUpdate(new StatusUpdateMessage() { State = (gRPCHostState)State, Sharing = (gRPCSharingState)sharing, Reporting = (gRPCStatusReportingState)Reporting, Waiting = Waiting }, deadline: DateTime.UtcNow.AddSeconds(10));
        } catch (Exception ex) {
          // The failure count lives on the shared agent record, so it persists across calls and
          // across the methods below.
          agent.Failures++;
          Log.WriteError("HostUI.StatusUpdate caught exception calling to agent for {0} at {1}, failures now at {2}", agent.User, agent.Socket, agent.Failures);
          Log.WriteException(Logger.DebugFlags.DebugGrpcUI, ex);
        }
        // This check runs whether or not this call failed. An agent with any recorded failure,
        // from now or from before, is unregistered by its Socket.
        if (agent.Failures > 0) {
          UserAgentManager.Instance.UnregisterAgent(agent.Socket);
        }
      }
    }

    /// <summary>
    /// Sends the display ID to every agent with no context filter. Failure handling and
    /// unregistering follow the same pattern as StatusUpdate.
    /// </summary>
    public void SettingsChanged(int ID) {
      Log.WriteInfo("HostUI.SettingsChanged: DispID:{0}", ID);
      List<UserAgentRecord> agents = UserAgentManager.Instance.GetAllAgents();
      if (agents == null) {
        Log.WriteInfo("HostUI.SettingsChanged can't create rpc client, no active agent");
        return;
      }

      foreach (var agent in agents) {
        try {
          Log.WriteInfo("HostUI.SettingsChanged calling out to agent for {0} at {1}", agent.User, agent.Socket);
          new PhaService.PhaServiceClient(agent.Channel).SettingsChanged(new SettingsChangedMessage() { DispID = ID }, deadline: DateTime.UtcNow.AddSeconds(10));
        } catch (Exception ex) {
          agent.Failures++;
          Log.WriteError("HostUI.SettingsChanged caught exception calling to agent for {0} at {1}", agent.User, agent.Socket);
          Log.WriteException(Logger.DebugFlags.DebugGrpcUI, ex);
        }
        if (agent.Failures > 0) {
          UserAgentManager.Instance.UnregisterAgent(agent.Socket);
        }
      }
    }

    /// <summary>
    /// The event code is sent as its integer value. The info string is passed through unchanged.
    /// </summary>
    public void StatusReportingProgress(ReportingModuleEventCode eventCode, string wszInfo) {
      Log.WriteInfo("HostUI.StatusReportingProgress: EventCode:{0}, Info:{1}", eventCode, wszInfo);
      List<UserAgentRecord> agents = UserAgentManager.Instance.GetAllAgents();
      if (agents == null) {
        Log.WriteInfo("HostUI.StatusReportingProgress can't create rpc client, no active agent");
        return;
      }

      foreach (var agent in agents) {
        try {
          Log.WriteInfo("HostUI.StatusReportingProgress calling out to agent for {0} at {1}", agent.User, agent.Socket);
          new PhaService.PhaServiceClient(agent.Channel).StatusReportingProgress(new StatusReportingMessage() {
            EventCode = (int)eventCode,
            Info = wszInfo
          }, deadline: DateTime.UtcNow.AddSeconds(10));
        } catch (Exception ex) {
          agent.Failures++;
          Log.WriteError("HostUI.StatusReportingProgress caught exception calling to agent for {0} at {1}", agent.User, agent.Socket);
          Log.WriteException(Logger.DebugFlags.DebugGrpcUI, ex);
        }
        if (agent.Failures > 0) {
          UserAgentManager.Instance.UnregisterAgent(agent.Socket);
        }
      }
    }

    /// <summary>
    /// Only logs. The request is neither forwarded to an agent nor answered here, and the
    /// parameters are ignored.
    /// </summary>
    public void RequestPermissionToConnect(string Application, IHostApplication AppInstance, string Gateway) {
      Log.WriteInfo("HostUI.RequestPermissionToConnect: obsolete!");
    }

    /// <summary>
    /// Raised only by NotifyPermissionToConnectGranted. Only the Granted flag reaches subscribers;
    /// Application and Gateway are dropped.
    /// </summary>
    public event EventHandler<PermissionGrantedEventArgs> PermissionGrantedEvent;
    public void NotifyPermissionToConnectGranted(bool Granted, string Application, string Gateway) {
      Log.WriteInfo("HostUI.NotifyPermissionToConnectGranted: {0}", Granted);
      // With no subscribers, the null-conditional invoke does nothing.
      PermissionGrantedEvent?.Invoke(this, new PermissionGrantedEventArgs(Granted));
    }

    /// <summary>
    /// Targets one given agent asynchronously, and errors are only logged. The log line leaves out
    /// HostPIN, which is placed only in the message.
    /// </summary>
    public async Task NewAgentSettingsContextAdded(UserAgentRecord Agent, string Context, string WorkstationID, string HostPIN) {
      Log.WriteInfo("HostUI.NewAgentSettingsContextAdded: Context:{0} WorkstationID:{1} calling to agent for {2} at {3}", Context, WorkstationID, Agent.User, Agent.Socket);
      try {
        await new PhaService.PhaServiceClient(Agent.Channel).SettingsContextAddedAsync(new SettingsContextServerMessage() {
          Context = Context,
          WorkstationID = WorkstationID,
          HostPIN = HostPIN
        }, deadline: DateTime.UtcNow.AddSeconds(10));
      } catch (Exception ex) {
        Log.WriteError("HostUI.NewAgentSettingsContextAdded caught exception {0}", ex.Message);
      }
    }

    /// <summary>
    /// Targets one given agent and skips it when its context differs from a non-empty connected
    /// context. When the connected context is empty, the agent is always called.
    /// </summary>
    public async Task NewAgentViewerEnteredJoint(UserAgentRecord Agent, WireProtocolViewerEnteredJointArgs Viewer, string Gateway, HostApplicationType ApplicationType) {
      Log.WriteInfo("HostUI.NewAgentViewerEnteredJoint: {0}, checking agent for {1} at {2}", Viewer.DisplayName, Agent.User, Agent.Socket);
      try {
        string context = PhSettings.Status.Instance.ConnectedContext;
        // This check ignores case, and it skips the call only when a non-empty connected context
        // differs from the agent's context. The early return is inside the try, so nothing is
        // logged as an error.
        if (context != "" && !context.EqualsNoCase(Agent.Context)) {
          Log.WriteInfo("HostUI.NewAgentViewerEnteredJoint: Agent at {0} is not in current sharing context", Agent.Socket);
          return;
        }
        await new PhaService.PhaServiceClient(Agent.Channel).ViewerEnteredJointAsync(new ViewerJointMessage(Gateway, Viewer, ApplicationType), deadline: DateTime.UtcNow.AddSeconds(10));
      } catch (Exception ex) {
        Log.WriteError("HostUI.NewAgentViewerEnteredJoint caught exception {0}", ex.Message);
      }
    }

    /// <summary>
    /// Notifies instance agents first, then any root agent whose User has no instance agent in that
    /// same list. Example: instance agents exist for user A; root agents exist for A and B. Only
    /// B's root agent gets the second call. A null instance list skips the first loop.
    /// </summary>
    public void SettingsContextAdded(string Context, string WorkstationID, string HostPIN) {
      Log.WriteInfo("HostUI.SettingsContextAdded: Context:{0} WorkstationID:{1}", Context, WorkstationID);
      List<UserAgentRecord> agents = UserAgentManager.Instance.GetInstanceAgents();
      if (agents != null) {
        foreach (var agent in agents) {
          try {
            Log.WriteInfo("HostUI.SettingsContextAdded: calling out to instance agent for {0} at {1}", agent.User, agent.Socket);
            new PhaService.PhaServiceClient(agent.Channel).SettingsContextAdded(new SettingsContextServerMessage() {
              Context = Context,
              WorkstationID = WorkstationID,
              HostPIN = HostPIN
            }, deadline: DateTime.UtcNow.AddSeconds(10));
          } catch (Exception ex) {
            agent.Failures++;
            Log.WriteError("HostUI.SettingsContextAdded caught exception calling out to {0} at {1}", agent.User, agent.Socket);
            Log.WriteException(Logger.DebugFlags.DebugGrpcUI, ex);
          }
          if (agent.Failures > 0) {
            UserAgentManager.Instance.UnregisterAgent(agent.Socket);
          }
        }
      }

      // Root agents are handled even when there are no instance agents. An empty or null root list
      // ends the method.
      var rootAgents = UserAgentManager.Instance.GetRootAgents();
      if (rootAgents != null && rootAgents.Count > 0) {
        foreach (var rootAgent in rootAgents) {
          Log.WriteInfo("HostUI.SettingsContextAdded: checking root agent {0} at {1} for instance agents", rootAgent.User, rootAgent.Socket);
          // When agents is null, the null-conditional makes instance null, so every root agent is
          // called. The match on User is exact, not case-insensitive.
          var instance = agents?.Find((a) => a.User == rootAgent.User);
          if (instance == null) {
            try {
              Log.WriteInfo("HostUI.SettingsContextAdded: calling out to root agent for {0} at {1}", rootAgent.User, rootAgent.Socket);
              new PhaService.PhaServiceClient(rootAgent.Channel).SettingsContextAdded(new SettingsContextServerMessage() {
                Context = Context,
                WorkstationID = WorkstationID,
                HostPIN = HostPIN
              }, deadline: DateTime.UtcNow.AddSeconds(10));
            } catch (Exception ex) {
              // Root agent failures are counted and unregistered the same way as instance agents.
              rootAgent.Failures++;
              Log.WriteError("HostUI.SettingsContextAdded caught exception calling out to {0}", rootAgent.User);
              Log.WriteException(Logger.DebugFlags.DebugGrpcUI, ex);
            }
            if (rootAgent.Failures > 0) {
              UserAgentManager.Instance.UnregisterAgent(rootAgent.Socket);
            }
          }
        }
      }
    }

    /// <summary>
    /// Only instance agents are told; root agents get no call here. WorkstationID and HostPIN are
    /// sent as empty strings because only the context name matters for a deletion.
    /// </summary>
    public void SettingsContextDeleted(string Context) {
      Log.WriteInfo("HostUI.SettingsContextDeleted: Context:{0}", Context);
      List<UserAgentRecord> agents = UserAgentManager.Instance.GetInstanceAgents();
      // An empty list returns early here, unlike the all-agent broadcasts that stop only on null.
      // The outcome is the same, since there is nothing to send.
      if (agents == null || agents.Count == 0) {
        Log.WriteInfo("HostUI.SettingsContextDeleted can't create rpc client, no instance agents");
        return;
      }

      foreach (var agent in agents) {
        try {
          Log.WriteInfo("HostUI.SettingsContextDeleted: calling out to instance agent for {0} at {1}", agent.User, agent.Socket);
          new PhaService.PhaServiceClient(agent.Channel).SettingsContextDeleted(new SettingsContextServerMessage() {
            Context = Context,
            WorkstationID = "",
            HostPIN = ""
          }, deadline: DateTime.UtcNow.AddSeconds(10));
        }
        catch (Exception ex) {
          agent.Failures++;
          Log.WriteError("HostUI.SettingsContextDeleted caught exception calling out to {0} at {1}", agent.User, agent.Socket);
          Log.WriteException(Logger.DebugFlags.DebugGrpcUI, ex);
        }
        if (agent.Failures > 0) {
          UserAgentManager.Instance.UnregisterAgent(agent.Socket);
        }
      }
    }

    /// <summary>
    /// Reuses the SettingsChanged RPC, carrying the ID as DispID, but only for instance agents
    /// whose context matches the one passed in.
    /// </summary>
    public void SettingsContextChanged(string Context, int ID) {
      Log.WriteInfo("HostUI.SettingsContextChanged: Context:{0}, ID:{1}", Context, ID);
      List<UserAgentRecord> agents = UserAgentManager.Instance.GetInstanceAgents();
      if (agents == null || agents.Count == 0) {
        Log.WriteInfo("HostUI.SettingsContextChanged can't create rpc client, no instance agents");
        return;
      }

      foreach (var agent in agents) {
        // The failure check sits inside this match. An agent in another context is neither called
        // nor unregistered here, even if it already has recorded failures.
        if (agent.Context.EqualsNoCase(Context)) {
          try {
            Log.WriteInfo("HostUI.SettingsContextChanged: calling out to instance agent for {0} at {1}", agent.User, agent.Socket);
            new PhaService.PhaServiceClient(agent.Channel).SettingsChanged(new SettingsChangedMessage() { DispID = ID }, deadline: DateTime.UtcNow.AddSeconds(10));
          } catch (Exception ex) {
            agent.Failures++;
            Log.WriteError("HostUI.SettingsContextChanged caught exception calling out to {0} at {1}", agent.User, agent.Socket);
            Log.WriteException(Logger.DebugFlags.DebugGrpcUI, ex);
          }
          if (agent.Failures > 0) {
            UserAgentManager.Instance.UnregisterAgent(agent.Socket);
          }
        }
      }
    }

    /// <summary>
    /// Only the active agent receives the notification, with a 5-second deadline. A failure is
    /// logged but not counted.
    /// </summary>
    public void UserNotification(string Title, string Text) {
      Log.WriteInfo("HostUI.UserNotification: {0} - {1}", Title, Text);
      UserAgentRecord agent = UserAgentManager.Instance.GetActiveAgent();
      if (agent == null) {
        Log.WriteInfo("HostUI.UserNotification can't create rpc client, no active agent");
        return;
      }

      try {
        Log.WriteInfo("HostUI.UserNotification calling out to agent for {0} at {1}", agent.User, agent.Socket);
        new PhaService.PhaServiceClient(agent.Channel).UserNotification(new UserNotificationMessage() { Title = Title, Text = Text }, deadline: DateTime.UtcNow.AddSeconds(5));
      } catch (Exception ex) {
        Log.WriteError("HostUI.UserNotification caught exception {0}", ex.Message);
      }
    }

    //
    // IHostUIEx implementation
    //

    public bool ScreenIsAsleep {
      // Returns false when there is no active agent or the call fails, so callers cannot tell
      // "awake" apart from "unknown". Unlike the other single-agent calls, a failure here is
      // counted, and the active agent is unregistered.
      get {
        bool fAsleep = false;
        UserAgentRecord agent = UserAgentManager.Instance.GetActiveAgent();
        if (agent == null) {
          Log.WriteInfo("HostUI.ScreenIsAsleep can't create rpc client, no active agent");
          return false;
        }

        try {
          Log.WriteInfo("HostUI.ScreenIsAsleep calling out to agent for {0} at {1} in context {2}", agent.User, agent.Socket, agent.Context);
          // The reply's Value is the boolean result. If the call throws, fAsleep keeps its default
          // of false.
          fAsleep = new PhaService.PhaServiceClient(agent.Channel).IsScreenAsleep(new Empty(), deadline: DateTime.UtcNow.AddSeconds(5)).Value;
        } catch (Exception ex) {
          agent.Failures++;
          Log.WriteError("HostUI.ScreenIsAsleep caught exception");
          Log.WriteException(Logger.DebugFlags.DebugGrpcUI, ex);
        }
        if (agent.Failures > 0) {
          UserAgentManager.Instance.UnregisterAgent(agent.Socket);
        }
        Log.WriteInfo("HostUI.ScreenIsAsleep? returning {0}", fAsleep);
        return fAsleep;
      }
    }

    /// <summary>
    /// True means only that the call to the active agent returned without an exception. The reply
    /// is not read, so the result does not say whether permission was given.
    /// </summary>
    public bool RequestPermissionToConnectEx(string Application, int Permission, int TimeoutSecs, IHostApplication AppInstance, string Gateway) {
      Log.WriteInfo("HostUI.RequestPermissionToConnectEx: {0}", Gateway);
      UserAgentRecord agent = UserAgentManager.Instance.GetActiveAgent();
      if (agent == null) {
        Log.WriteInfo("HostUI.RequestPermissionToConnectEx can't create rpc client, no active agent");
        return false;
      }

      try {
        Log.WriteInfo("HostUI.RequestPermissionToConnectEx calling out to agent for {0} at {1} in context {2}", agent.User, agent.Socket, agent.Context);
        new PhaService.PhaServiceClient(agent.Channel).RequestPermissionToConnect(new PermissionToConnectMessage() {
          Application = Application,
          Gateway = Gateway,
          Permission = Permission,
          Timeoutsecs = TimeoutSecs
        }, deadline: DateTime.UtcNow.AddSeconds(10));
      } catch (Exception ex) {
        Log.WriteError("HostUI.RequestPermissionToConnectEx caught exception {0}", ex.Message);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Sends only to agents whose context matches the connected context. There is no exception for
    /// an empty context here, unlike NewAgentViewerEnteredJoint.
    /// </summary>
    public void ViewerEnteredJoint(WireProtocolViewerEnteredJointArgs Viewer, string Gateway, HostApplicationType ApplicationType) {
      Log.WriteInfo("HostUI.ViewerEnteredJoint: {0} via {1}", Viewer.DisplayName, Gateway);
      List<UserAgentRecord> agents = UserAgentManager.Instance.GetAllAgents();
      if (agents == null) {
        Log.WriteInfo("HostUI.ViewerEnteredJoint can't create rpc client, no active agent");
        return;
      }

      string context = PhSettings.Status.Instance.ConnectedContext;
      foreach (var agent in agents) {
        try {
          // The failure check below sits outside this match. An agent skipped for its context is
          // still unregistered if it has failures left over from earlier calls.
          if (context.EqualsNoCase(agent.Context)) {
            Log.WriteInfo("HostUI.ViewerEnteredJoint calling out to agent for {0} at {1}", agent.User, agent.Socket);
            new PhaService.PhaServiceClient(agent.Channel).ViewerEnteredJoint(new ViewerJointMessage(Gateway, Viewer, ApplicationType), deadline: DateTime.UtcNow.AddSeconds(10));
          }

        } catch (Exception ex) {
          agent.Failures++;
          Log.WriteError("HostUI.ViewerEnteredJoint caught exception calling to Agent for {0} at {1}", agent.User, agent.Socket);
          Log.WriteException(Logger.DebugFlags.DebugGrpcUI, ex);
        }
        if (agent.Failures > 0) {
          UserAgentManager.Instance.UnregisterAgent(agent.Socket);
        }
      }
    }

    /// <summary>
    /// Same filtering and failure handling as ViewerEnteredJoint. It uses the ViewerLeftJoint RPC
    /// with the same message type.
    /// </summary>
    public void ViewerLeftJoint(WireProtocolViewerEnteredJointArgs Viewer, string Gateway, HostApplicationType ApplicationType) {
      Log.WriteInfo("HostUI.ViewerLeftJoint: {0}", Viewer.DisplayName);

      List<UserAgentRecord> agents = UserAgentManager.Instance.GetAllAgents();
      if (agents == null) {
        Log.WriteInfo("HostUI.ViewerLeftJoint can't create rpc client, no active agent");
        return;
      }

      string context = PhSettings.Status.Instance.ConnectedContext;
      foreach (var agent in agents) {
        try {
          if (context.EqualsNoCase(agent.Context)) {
            Log.WriteInfo("HostUI.ViewerLeftJoint calling out to agent for {0} at {1}", agent.User, agent.Socket);
            new PhaService.PhaServiceClient(agent.Channel).ViewerLeftJoint(new ViewerJointMessage(Gateway, Viewer, ApplicationType), deadline: DateTime.UtcNow.AddSeconds(10));
          }
        } catch (Exception ex) {
          agent.Failures++;
          Log.WriteError("HostUI.ViewerLeftJoint caught exception calling to Agent for {0} at {1}", agent.User, agent.Socket);
          Log.WriteException(Logger.DebugFlags.DebugGrpcUI, ex);
        }
        if (agent.Failures > 0) {
          UserAgentManager.Instance.UnregisterAgent(agent.Socket);
        }
      }
    }

    public void FyiMedControlId(WireProtocolFyiControlIdEventArgs ev) {
      // The log shows the GUID form when IsGuid is set, and the numeric control ID otherwise. Both
      // forms are carried in the message built from ev.
      Log.WriteInfo("HostUI.FyiMedControlId: {0}", ev.IsGuid ? ev.ControlIdGuid.ToString() : ev.ControlId.ToString());
      List<UserAgentRecord> agents = UserAgentManager.Instance.GetAllAgents();
      if (agents == null) {
        Log.WriteInfo("HostUI.FyiMedControlId can't create rpc client, no active agent");
        return;
      }

      string context = PhSettings.Status.Instance.ConnectedContext;
      foreach (var agent in agents) {
        try {
          // As in the viewer methods, only agents matching the connected context are called. The
          // failure check still applies to every agent.
          if (context.EqualsNoCase(agent.Context)) {
            Log.WriteInfo("HostUI.FyiMedControlId calling out to agent for {0} at {1}", agent.User, agent.Socket);
            new PhaService.PhaServiceClient(agent.Channel).FyiMedControlId(new FyiMedControlIdMessage(ev), deadline: DateTime.UtcNow.AddSeconds(10));
          }
        } catch (Exception ex) {
          agent.Failures++;
          Log.WriteError("HostUI.FyiMedControlId caught exception calling to Agent for {0} at {1}", agent.User, agent.Socket);
          Log.WriteException(Logger.DebugFlags.DebugGrpcUI, ex);
        }
        if (agent.Failures > 0) {
          UserAgentManager.Instance.UnregisterAgent(agent.Socket);
        }
      }
    }

    /// <summary>
    /// Builds one message and sends the same instance to every agent, with no context filter.
    /// </summary>
    public void ClientApplicationDisconnected(HostApplicationType ApplicationType, string AuthenticatedName, string Address, Guid ProcessId, string DisplayName) {
      Log.WriteInfo("HostUI.ClientApplicationDisconnected ApplicationType={0}, ProcessId={1}, DisplayName={2}", ApplicationType, ProcessId, DisplayName);
      List<UserAgentRecord> agents = UserAgentManager.Instance.GetAllAgents();
      if (agents == null) {
        Log.WriteInfo("HostUI.ClientApplicationDisconnected can't create rpc client, no active agent");
        return;
      }

      // Protobuf-generated string setters reject null, so each nullable string is replaced with ""
      // before it is assigned.
      var viewer = new ClientApplicationDisconnectedMessage {
        AppType = ViewerJointMessage.ConvertApplicationType(ApplicationType),
        AuthenticatedName = AuthenticatedName ?? "",
        Address = Address ?? "",
        ProcessId = ByteString.CopyFrom(ProcessId.ToByteArray()),
        DisplayName = DisplayName ?? ""
      };

      foreach (var agent in agents) {
        try {
          Log.WriteInfo("HostUI.ClientApplicationDisconnected calling out to Agent for {0} at {1}", agent.User, agent.Socket);
          new PhaService.PhaServiceClient(agent.Channel).ClientApplicationDisconnected(viewer, deadline: DateTime.UtcNow.AddSeconds(10));
        } catch (Exception ex) {
          agent.Failures++;
          Log.WriteError("HostUI.ClientApplicationDisconnected caught exception calling to Agent for {0} at {1}", agent.User, agent.Socket);
          Log.WriteException(Logger.DebugFlags.DebugGrpcUI, ex);
        }
        if (agent.Failures > 0) {
          UserAgentManager.Instance.UnregisterAgent(agent.Socket);
        }
      }
    }

    /// <summary>
    /// Backing field for Log. It stays null until the first log call.
    /// </summary>
    private Proxy.Mono.Utility.EvvorioLog.InstanceLogger instanceLogger;
    /// <summary>
    /// Created on first use and bound to this instance. Every method's logging goes through this
    /// property, including the first line of each method.
    /// </summary>
    private Proxy.Mono.Utility.EvvorioLog.InstanceLogger Log => instanceLogger ??= new Proxy.Mono.Utility.EvvorioLog.InstanceLogger(Proxy.Debug.Log, this);
  }

  /// <summary>
  /// Carries one optional notification string. It stays null when built with the parameterless
  /// constructor.
  /// </summary>
  public class NotificationEventArgs : EventArgs {
    public NotificationEventArgs() {
      Notification = null;
    }
    public NotificationEventArgs(string notification) {
      Notification = notification;
    }
    /// <summary>
    /// The private setter means the value is fixed once the constructor has run.
    /// </summary>
    public string Notification { get; private set; }
  }

  /// <summary>
  /// The message constructor passes its text to the base Exception; the parameterless constructor
  /// leaves the default message.
  /// </summary>
  public class FailedLoadSettingsException : Exception {
    public FailedLoadSettingsException() {}
    public FailedLoadSettingsException(string s) : base(s) {}
  }
}
