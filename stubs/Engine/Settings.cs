// Stand-in for the host engine's settings library (Proxy.Mono.Host.PhSettings): the host settings,
// gateway configs, user-mode profiles, protocols and settings contexts, kept as JSON through
// System.Json, and the host status.
using System.Json;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Host.PhServer;
using Proxy.Mono.Transport.EvvorioNetClient.Asf;
using Proxy.Mono.Utility.EvvorioCom;
using EvvorioConfig = Proxy.Mono.Utility.EvvorioConfig;

namespace Proxy.Mono.Host.PhSettings
{
    /// <summary>
    /// IDs raised through Settings.SettingsChangedOccasionally, one for each setting that changed.
    /// </summary>
    public enum SettingsID
    {
        StationName = 1,
        Protocols = 2,
        RequirePermissionToConnect = 3,
        CurrentUserModeProfile = 20,
        UserModeProfiles = 21,
        GatewayConfigInfo = 93,
        GatewayConfigs = 95
    }

    public enum UserModeImageType
    {
        High,
        JPEG,
        JPEG2000,
        RAW,
        PNG,
        RAWCOMPRESSED,
        YUV420_NOTROI
    }

    public class Status
    {
        public static Status Instance { get; } = new Status();

        public HostState State { get; set; } = HostState.NotRunning;
        public string ConnectedContext { get; set; } = "";
        public StatusReportingModuleState StatusReportingState { get; set; } = StatusReportingModuleState.Initializing;
        public string User { get; set; } = "Not-Logged-In";
    }

    public static class EvvorioCertErrorJson
    {
        public static JsonObject SerializeProxyCertError(ProxyCertError certError)
        {
            return new JsonObject { { "action", certError.Action }, { "message", certError.Message } };
        }

        public static ProxyCertError DeserializeProxyCertError(JsonValue json)
        {
            return new ProxyCertError
            {
                Action = json.ContainsKey("action") ? (int)json["action"] : 0,
                Message = json.ContainsKey("message") ? (string)json["message"] : ""
            };
        }
    }

    public class GatewayConfig
    {
        public string Key { get; set; } = "";
        public string StationSpecifier { get; set; } = "";
        public string Protocol { get; set; } = "TCP:2303";
        public bool Enabled { get; set; } = true;
        public ProxyCertError CertError { get; set; }
        public int LastStatus { get; set; }
        public bool IsConnectionActive { get; set; }

        /// <summary>
        /// persistent=true gives what is saved to disk; false adds the runtime status
        /// (lastStatus, isConnectionActive) that SetGatewayConfigInfoInternal copies.
        /// </summary>
        public JsonObject SerializeInternal(bool persistent)
        {
            var json = new JsonObject
            {
                { "key", Key },
                { "stationSpecifier", StationSpecifier },
                { "protocol", Protocol },
                { "enabled", Enabled }
            };
            if (CertError != null)
                json["certError"] = EvvorioCertErrorJson.SerializeProxyCertError(CertError);
            if (!persistent)
            {
                json["lastStatus"] = LastStatus;
                json["isConnectionActive"] = IsConnectionActive;
            }
            return json;
        }

        public static GatewayConfig Deserialize(JsonValue json)
        {
            var config = new GatewayConfig
            {
                Key = (string)json["key"],
                StationSpecifier = json.ContainsKey("stationSpecifier") ? (string)json["stationSpecifier"] : "",
                Protocol = json.ContainsKey("protocol") ? (string)json["protocol"] : "TCP:2303",
                Enabled = !json.ContainsKey("enabled") || (bool)json["enabled"]
            };
            SetGatewayConfigInfoInternal(config, json as JsonObject, false);
            return config;
        }

        /// <summary>
        /// Copies the status part of info (last status, connection state, certificate error) onto
        /// config.
        /// </summary>
        public static void SetGatewayConfigInfoInternal(GatewayConfig config, JsonObject info, bool persistent)
        {
            if (info.ContainsKey("lastStatus"))
                config.LastStatus = (int)info["lastStatus"];
            if (info.ContainsKey("isConnectionActive"))
                config.IsConnectionActive = (bool)info["isConnectionActive"];
            if (info.ContainsKey("certError"))
                config.CertError = EvvorioCertErrorJson.DeserializeProxyCertError(info["certError"]);
        }
    }

    public class GatewayConfigList : List<GatewayConfig>
    {
        public GatewayConfig[] CopyToArray() => ToArray();

        public GatewayConfig ByKey(string key) => Find(c => c.Key == key);

        public void Deserialize(JsonArray json)
        {
            Clear();
            foreach (JsonValue item in json)
                Add(GatewayConfig.Deserialize(item));
        }

        public JsonArray Serialize(bool persistent) => new JsonArray(this.Select(c => (JsonValue)c.SerializeInternal(persistent)));
    }

    public class ProtocolDescriptor
    {
        public string Name { get; set; } = "";
        public bool IsEnabled { get; set; }
        public int Port { get; set; }
    }

    public class ProtocolDescriptorList : List<ProtocolDescriptor>
    {
        public ProtocolDescriptor ByName(string name) => Find(p => p.Name == name);
    }

    public class UserModeProfile
    {
        public UserModeProfile(string description, int imageType, int imageQuality, int foregroundPollingFrequency, int backgroundPollingFrequency, int captureFrequency, int bandwidthLimit, string key)
        {
            Description = description;
            ImageType = imageType;
            ImageQuality = imageQuality;
            ForegroundPollingFrequency = foregroundPollingFrequency;
            BackgroundPollingFrequency = backgroundPollingFrequency;
            CaptureFrequency = captureFrequency;
            BandwidthLimit = bandwidthLimit;
            Key = key;
        }

        public string Key { get; }
        public string Description { get; }
        public int ImageType { get; set; }
        public int ImageQuality { get; }
        public int ForegroundPollingFrequency { get; }
        public int BackgroundPollingFrequency { get; }
        public int CaptureFrequency { get; }
        public int BandwidthLimit { get; }
    }

    public class UserModeProfileList : List<UserModeProfile>
    {
        public UserModeProfile ByKey(string key) => Find(p => p.Key == key) ?? (Count > 0 ? this[0] : null);
    }

    /// <summary>
    /// One set of host settings: the root settings (Instance) or a settings context's.
    /// </summary>
    public class Settings
    {
        public delegate void OnSettingsChanged(int ID);

        public static Settings Instance { get; } = new Settings(null);

        public event OnSettingsChanged SettingsChangedOccasionally;

        readonly SettingsContext context_;

        public Settings(SettingsContext context)
        {
            context_ = context;
            StationName = "%USER%@%HOST%";
            UserModeProfiles.Add(new UserModeProfile("Default", 1, 75, 10, 2, 5, -1, "0"));
            Protocols.Add(new ProtocolDescriptor { Name = "TCP", IsEnabled = true, Port = 2303 });
        }

        string stationName_;

        /// <summary>
        /// The root settings' station name is also the template of the station name the server
        /// reports.
        /// </summary>
        public string StationName
        {
            get => stationName_;
            set
            {
                stationName_ = value;
                if (context_ == null)
                    ServerMgr.Instance.NetworkName.SetTemplate(value);
            }
        }

        public bool RequirePermissionToConnect { get; set; }
        public string CurrentProfileKey { get; set; } = "0";
        public GatewayConfigList GatewayConfigs { get; } = new GatewayConfigList();
        public UserModeProfileList UserModeProfiles { get; } = new UserModeProfileList();
        public ProtocolDescriptorList Protocols { get; } = new ProtocolDescriptorList();

        public string WorkstationID => context_ != null ? context_.WorkstationID : EvvorioConfig.WorkstationConfig.Instance.WorkstationId.ToString();
        public string HostPIN => context_ != null ? context_.HostPIN : EvvorioConfig.WorkstationConfig.Instance.HostPIN;

        /// <summary>
        /// persistent=true gives the JSON saved to disk; false (what agents get) adds the gateway
        /// configs' runtime status, the workstation id and the host PIN.
        /// </summary>
        public string SaveSettingsInternal(string context, bool persistent)
        {
            var json = new JsonObject
            {
                { "stationName", StationName },
                { "requirePermissionToConnect", RequirePermissionToConnect },
                { "currentProfileKey", CurrentProfileKey },
                { "userModeProfiles", ProfilesJson() },
                { "protocols", ProtocolsJson() },
                { "gatewayConfigs", GatewayConfigs.Serialize(persistent) }
            };
            if (!persistent)
            {
                json["workstationID"] = WorkstationID;
                json["hostPIN"] = HostPIN;
            }
            return json.ToString();
        }

        JsonArray ProfilesJson() => new JsonArray(UserModeProfiles.Select(p => (JsonValue)new JsonObject {
            { "key", p.Key }, { "description", p.Description }, { "imageType", p.ImageType }, { "imageQuality", p.ImageQuality },
            { "foregroundPollingFrequency", p.ForegroundPollingFrequency }, { "backgroundPollingFrequency", p.BackgroundPollingFrequency },
            { "captureFrequency", p.CaptureFrequency }, { "bandwidthLimit", p.BandwidthLimit } }));

        JsonArray ProtocolsJson() => new JsonArray(Protocols.Select(p => (JsonValue)new JsonObject {
            { "name", p.Name }, { "enabled", p.IsEnabled }, { "port", p.Port } }));

        /// <summary>
        /// Replaces the settings with the given JSON; keys it lacks keep their values. The JSON is
        /// parsed whole before anything changes, so malformed JSON throws and changes nothing.
        /// With notify, SettingsChangedOccasionally is raised once for each setting that changed.
        /// </summary>
        public void LoadSettingsInternal(string context, string json, bool notify)
        {
            Apply(json, true, notify);
        }

        /// <summary>
        /// Merges the given JSON in; gateway configs are merged by Key rather than replaced unless
        /// replaceGateways is set.
        /// </summary>
        public void MergeSettings(string json, bool replaceGateways, bool notify)
        {
            Apply(json, replaceGateways, notify);
        }

        void Apply(string text, bool replaceGateways, bool notify)
        {
            var json = JsonValue.Parse(text) as JsonObject;
            if (json == null)
                throw new FormatException("Settings JSON has no root object.");

            // Everything is read into new values first, so a bad value throws before any change.
            string stationName = json.ContainsKey("stationName") ? (string)json["stationName"] : StationName;
            bool requirePermission = json.ContainsKey("requirePermissionToConnect") ? (bool)json["requirePermissionToConnect"] : RequirePermissionToConnect;
            string profileKey = json.ContainsKey("currentProfileKey") ? (string)json["currentProfileKey"] : CurrentProfileKey;
            List<UserModeProfile> profiles = null;
            if (json.ContainsKey("userModeProfiles"))
                profiles = ((JsonArray)json["userModeProfiles"]).Select(p => new UserModeProfile((string)p["description"], (int)p["imageType"],
                    (int)p["imageQuality"], (int)p["foregroundPollingFrequency"], (int)p["backgroundPollingFrequency"], (int)p["captureFrequency"],
                    (int)p["bandwidthLimit"], (string)p["key"])).ToList();
            List<ProtocolDescriptor> protocols = null;
            if (json.ContainsKey("protocols"))
                protocols = ((JsonArray)json["protocols"]).Select(p => new ProtocolDescriptor { Name = (string)p["name"], IsEnabled = (bool)p["enabled"], Port = (int)p["port"] }).ToList();
            GatewayConfigList gateways = null;
            if (json.ContainsKey("gatewayConfigs"))
            {
                gateways = new GatewayConfigList();
                gateways.Deserialize((JsonArray)json["gatewayConfigs"]);
            }

            var changed = new List<SettingsID>();
            if (stationName != StationName)
                changed.Add(SettingsID.StationName);
            if (requirePermission != RequirePermissionToConnect)
                changed.Add(SettingsID.RequirePermissionToConnect);
            if (profileKey != CurrentProfileKey)
                changed.Add(SettingsID.CurrentUserModeProfile);
            StationName = stationName;
            RequirePermissionToConnect = requirePermission;
            CurrentProfileKey = profileKey;
            if (profiles != null)
            {
                string old = ProfilesJson().ToString();
                UserModeProfiles.Clear();
                UserModeProfiles.AddRange(profiles);
                if (old != ProfilesJson().ToString())
                    changed.Add(SettingsID.UserModeProfiles);
            }
            if (protocols != null)
            {
                string old = ProtocolsJson().ToString();
                Protocols.Clear();
                Protocols.AddRange(protocols);
                if (old != ProtocolsJson().ToString())
                    changed.Add(SettingsID.Protocols);
            }
            if (gateways != null)
            {
                string old = GatewayConfigs.Serialize(true).ToString();
                if (replaceGateways)
                    GatewayConfigs.Clear();
                foreach (GatewayConfig config in gateways)
                {
                    int index = GatewayConfigs.FindIndex(c => c.Key == config.Key);
                    if (index >= 0)
                        GatewayConfigs[index] = config;
                    else
                        GatewayConfigs.Add(config);
                }
                if (old != GatewayConfigs.Serialize(true).ToString())
                    changed.Add(SettingsID.GatewayConfigs);
            }

            if (notify)
            {
                foreach (SettingsID id in changed)
                    RaiseSettingsChanged((int)id);
            }
        }

        const int NotifyDelayMs = 500;
        readonly HashSet<int> pendingChanges_ = new HashSet<int>();
        Timer notifyTimer_;

        /// <summary>
        /// Changes are raised occasionally: collected, and raised together once no change has come
        /// for NotifyDelayMs, after the load that made them has finished.
        /// </summary>
        public void RaiseSettingsChanged(int id)
        {
            lock (pendingChanges_)
            {
                pendingChanges_.Add(id);
                notifyTimer_ ??= new Timer(_ => RaisePendingChanges());
                notifyTimer_.Change(NotifyDelayMs, Timeout.Infinite);
            }
        }

        void RaisePendingChanges()
        {
            int[] ids;
            lock (pendingChanges_)
            {
                ids = pendingChanges_.OrderBy(id => id).ToArray();
                pendingChanges_.Clear();
            }
            foreach (int id in ids)
                SettingsChangedOccasionally?.Invoke(id);
        }

        /// <summary>
        /// The application options sent to viewers: option 1 is whether permission to connect is
        /// required.
        /// </summary>
        public APPOPTION[] GetApplicationOptions()
        {
            return new[] { new APPOPTION(1, RequirePermissionToConnect ? 1u : 0u) };
        }
    }

    public class SettingsContext
    {
        public SettingsContext(string context, string workstationID, string hostPIN)
        {
            Context = context;
            WorkstationID = workstationID;
            HostPIN = hostPIN;
            Settings = new Settings(this);
        }

        public string Context { get; }
        public Settings Settings { get; }
        public string WorkstationID { get; }
        public string HostPIN { get; }
    }

    /// <summary>
    /// The loaded settings contexts; each gets its own workstation id and host PIN when first
    /// loaded.
    /// </summary>
    public class SettingsContextManager
    {
        public static SettingsContextManager Instance { get; } = new SettingsContextManager();

        readonly List<SettingsContext> contexts_ = new List<SettingsContext>();

        public event Action<SettingsContext> ContextAdded;
        public event Action<SettingsContext> ContextDeleted;
        public event Action<SettingsContext, int> ContextChanged;

        public List<SettingsContext> GetAllContexts()
        {
            lock (contexts_)
                return contexts_.ToList();
        }

        public SettingsContext GetContext(string context)
        {
            lock (contexts_)
                return contexts_.Find(c => string.Equals(c.Context, context, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Loads json into the named context, creating the context when it is new. workstationID and
        /// hostPIN (strings, or null) are used for a new context; null makes fresh ones.
        /// </summary>
        public SettingsContext LoadSettingsContext(string context, string json, object workstationID, object hostPIN)
        {
            SettingsContext ctx = GetContext(context);
            bool added = ctx == null;
            if (added)
                ctx = new SettingsContext(context, workstationID as string ?? Guid.NewGuid().ToString(),
                    hostPIN as string ?? EvvorioConfig.WorkstationConfig.NewHostPIN());

            ctx.Settings.LoadSettingsInternal(context, json, !added);
            if (added)
            {
                ctx.Settings.SettingsChangedOccasionally += (id) => ContextChanged?.Invoke(ctx, id);
                lock (contexts_)
                    contexts_.Add(ctx);
                ContextAdded?.Invoke(ctx);
            }
            return ctx;
        }

        public void UnloadSettingsContext(string context)
        {
            SettingsContext ctx = GetContext(context);
            if (ctx == null)
                return;
            lock (contexts_)
                contexts_.Remove(ctx);
            ContextDeleted?.Invoke(ctx);
        }
    }
}
