/*
 * Keeps a process-wide registry of user agents, each with a socket, gRPC channel, process id,
 * user, context and active flag. The registry is itself a List, and every method locks on the
 * instance. Monitor locks are reentrant, so RegisterAgent and UnregisterAgent can call
 * GetActiveAgent and GetAgentBySocket while already holding the lock. RegisterAgent,
 * SetActiveAgent and UnregisterAgent aim to keep at most one agent active, and they report each
 * change of the active agent through ActiveAgentChanged. Shutdown disposes every channel and
 * empties the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grpc.Net.Client;

namespace Phd
{
    /// <summary>
    /// Mutable record: Failures starts at 0 in RegisterAgent, and Channel is set to null once it is
    /// disposed.
    /// </summary>
    public class UserAgentRecord
    {
        public string? Socket;
        public GrpcChannel? Channel;
        public int Pid;
        public string? User;
        public bool IsActive;
        public string? Context;
        public int Failures;
    }

    public class UserAgentManager : List<UserAgentRecord> {
        private static UserAgentManager? instance_ = null;
        private static object instanceLock_ = new object();

        public class ActiveAgentChangedEventArgs : EventArgs
        {
            public UserAgentRecord? Agent;
            public ActiveAgentChangedEventArgs(UserAgentRecord? agent)
            {
                Agent = agent;
            }
        }

        public event EventHandler<ActiveAgentChangedEventArgs>? ActiveAgentChanged;

        /// <summary>
        /// Double-checked creation: the unlocked read returns an existing instance quickly, and the
        /// second check inside instanceLock_ stops two threads from both creating one.
        /// </summary>
        public static UserAgentManager Instance
        {
            get
            {
                if (instance_ != null)
                    return instance_;
                lock(instanceLock_)
                {
                    if (instance_ == null)
                        instance_ = new UserAgentManager();
                    return instance_;
                }
            }
        }

        public UserAgentRecord? GetActiveAgent()
        {
            lock(this)
            {
                // Find returns the first match, so if several records are active only the earliest
                // added one is reported.
                return Find(r => r.IsActive);
            }
        }

        public UserAgentRecord? GetAgentBySocket(string Socket)
        {
            lock(this)
            {
                return Find(r => r.Socket == Socket);
            }
        }

        public List<UserAgentRecord> GetInstanceAgents()
        {
            lock(this)
            {
                DumpAgents();
                // Instance agents have a Context that is neither empty nor "Root"; a null Context
                // also lands here, since null equals neither. The result is a new list, so callers
                // may unregister agents while iterating it.
                return this.Where(a => a.Context != "" && a.Context != "Root").ToList();
            }
        }

        public List<UserAgentRecord> GetRootAgents()
        {
            lock(this)
            {
                DumpAgents();
                // Complement of GetInstanceAgents for non-null contexts; an empty Context counts
                // as root.
                return this.Where(a => a.Context == "" || a.Context == "Root").ToList();
            }
        }

        public List<UserAgentRecord> GetAllAgents()
        {
            lock(this)
            {
                DumpAgents();
                return this.ToList();
            }
        }

        public void DumpAgents()
        {
            lock(this)
            {
                Proxy.Debug.Log.WriteInfo("UserAgentManager: {0} agents", Count);
                foreach (var a in this)
                {
                    Proxy.Debug.Log.WriteInfo($"Agent: for {a.User} at {a.Socket} has context:{a.Context}, is {(a.IsActive ? "" : "not ")}active, {a.Failures} failures");
                }
            }
        }

        /// <summary>
        /// Returns false and changes nothing for an unknown socket. Otherwise it clears the first
        /// previously active record, which may be the same one, then marks this record active. The
        /// event fires while the lock is still held, even if the agent was already active.
        /// </summary>
        public bool SetActiveAgent(string Socket)
        {
            Proxy.Debug.Log.WriteInfo("UserAgentManager.SetActiveAgent: Socket {0}", Socket);
            lock(this)
            {
                UserAgentRecord? a = Find(a => a.Socket == Socket);
                if (a == null)
                {
                    Proxy.Debug.Log.WriteError("Error failed to set active UserAgent at {0} : socket not registered", Socket);
                    return false;
                }
                UserAgentRecord? previousAgent = GetActiveAgent();
                if (previousAgent != null)
                {
                    Proxy.Debug.Log.WriteInfo("UserAgentManager.SetActiveAgent: marking UserAgent for {0} at Socket {1} inactive", previousAgent.User, previousAgent.Socket);
                    previousAgent.IsActive = false;
                }
                a.IsActive = true;
                if (ActiveAgentChanged != null)
                {
                    Proxy.Debug.Log.WriteInfo("UserAgentManager.SetActiveAgent: firing ActiveAgentChanged for {0} at Socket {1}", a.User, a.Socket);
                    ActiveAgentChanged?.Invoke(this, new ActiveAgentChangedEventArgs(a));
                }
                return true;
            }
        }

        /// <summary>
        /// Returns null and adds nothing when the socket is already taken, or, for a Root context,
        /// when that user already has a root agent.
        /// </summary>
        public UserAgentRecord? RegisterAgent(string Context, string Socket, GrpcChannel Channel, int Pid, string User, bool IsActive)
        {
            Proxy.Debug.Log.WriteInfo($"UserAgentManager.RegisterAgent Socket:{Socket}, Pid:{Pid}, User:{User}, IsActive:{IsActive}, Context:{Context}");

            UserAgentRecord? uar = null;
            lock(this)
            {
                UserAgentRecord? uar1 = null;

                //////// if there is an agent with that socket already, something is wrong
                if ((uar1 = Find(a => a.Socket == Socket)) != null)
                {
                     Proxy.Debug.Log.WriteError("Error failed to register UserAgent at {0} : socket already registered", Socket);
                     return null;
                }

                //////// there can only be one registered root agent per user
                if (Context == "Root")
                {
                    if ((uar1 = Find(a => a.Context == "Root" && a.User == User)) != null)
                    {
                         Proxy.Debug.Log.WriteError("Error failed to register UserAgent for {0} at {1} : root agent already registered at {2}", User, Socket, uar1.Socket);
                         return null;
                    }
                }

                /////// per host, there should only be one active agent; others should be deactivated; it may already be deactivated
                UserAgentRecord? uarActive = GetActiveAgent();
                // The caller's IsActive only matters when an agent is already active: true takes
                // over from it, and false registers the new agent inactive. With no active agent
                // the new one is forced active, e.g. the first registration is active even when
                // IsActive is false.
                if (uarActive != null)
                {
                    if (IsActive)
                    {
                        Proxy.Debug.Log.WriteError("Warning registering UserAgent for {0} at {1} as active : agent at {2} was previously active", User, Socket, uarActive.Socket);
                        uarActive.IsActive = false;
                    }
                }
                else
                {
                    IsActive = true;
                }
                uar = new UserAgentRecord {
                        Socket = Socket,
                        Channel = Channel,
                        Pid = Pid,
                        User = User,
                        IsActive = IsActive,
                        Context = Context,
                        Failures = 0
                    };
                Add(uar);
            }
            // Fires after the lock is released, with the new record, whenever that record ended up
            // active.
            if (IsActive && ActiveAgentChanged != null)
            {
                Proxy.Debug.Log.WriteInfo("UserAgentManager.RegisterAgent: firing ActiveAgentChanged uar={0}", uar?.Socket ?? "null");
                ActiveAgentChanged?.Invoke(this, new ActiveAgentChangedEventArgs(uar));
            }
            return uar;
        }

        /// <summary>
        /// Returns true only if a record with this socket was found and removed.
        /// </summary>
        public bool UnregisterAgent(string Socket)
        {
            Proxy.Debug.Log.WriteInfo("UserAgentManager.UnregisterAgent called for Socket {0}", Socket);
            bool ret = false;
            bool wasActive = false;
            UserAgentRecord? newActiveAgent = null;
            lock(this)
            {
                UserAgentRecord? uar = GetAgentBySocket(Socket);
                if (uar != null)
                {
                    Proxy.Debug.Log.WriteInfo("UserAgentManager.UnregisterAgent: removing agent for {0} at {1} context:{2}, was {3}active", uar.User, uar.Socket, uar.Context, (uar.IsActive ? "" : "not ") );
                    wasActive = uar.IsActive;
                    // The channel is disposed and cleared before removal, so a removed record
                    // holds no channel.
                    uar.Channel.Dispose();
                    uar.Channel = null;
                    ret = Remove(uar);

                    //////  if there are other agents for the same user, set that agent active
                    if (wasActive)
                    {
                        // Runs after Remove, so the removed record cannot be found again. It takes
                        // the first remaining agent of the same user; if there is none, no agent
                        // stays active even though other users' agents remain.
                        newActiveAgent = Find(a => a.User == uar.User);
                        if (newActiveAgent != null)
                        {
                            newActiveAgent.IsActive = true;
                        }
                    }
                }
            }
            // Fires outside the lock only when the removed agent was active. The event's Agent is
            // the new active record or null.
            if (wasActive && ActiveAgentChanged != null)
            {
                Proxy.Debug.Log.WriteInfo($"UserAgentManager.UnregisterAgent: firing ActiveAgentChanged, next={newActiveAgent?.Socket ?? "null"}");
                ActiveAgentChanged?.Invoke(this, new ActiveAgentChangedEventArgs(newActiveAgent));
            }
            return ret;
        }

        /// <summary>
        /// Disposes every channel and empties the list without raising ActiveAgentChanged.
        /// </summary>
        public void Shutdown()
        {
            Proxy.Debug.Log.WriteInfo("UserAgentManager.Shutdown");
            lock (this)
            {
                ForEach(a => {
                        Proxy.Debug.Log.WriteInfo($"Closing channel for Socket {a.Socket}");
                        a.Channel.Dispose();
                        a.Channel = null;
                        });
                Clear();
            }
        }
    }
}
