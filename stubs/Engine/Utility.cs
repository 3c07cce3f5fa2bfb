// Stand-in for the host engine's utility libraries (Proxy.Mono.Utility, EvvorioCom, EvvorioConfig,
// EvvorioPlatformInfo, HostUtilities, LinuxUtils): directories under PHD_HOME, the shared port
// file, a key=value config file, command-line switches and platform facts of this machine.
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace LinuxUtils
{
    /// <summary>
    /// Every directory lives under the base folder named by the environment variable PHD_HOME
    /// (/var/lib/phd when it is not set).
    /// </summary>
    public static class Dirs
    {
        public static string BaseDirectory => Environment.GetEnvironmentVariable("PHD_HOME") is string home && home != "" ? home : "/var/lib/phd";
        public static string SettingsDirectory => Path.Combine(BaseDirectory, "settings");
        public static string ContentRootDirectory => Path.Combine(BaseDirectory, "content");
        public static string UserLogConfigDirectory => SettingsDirectory;
        public static string SystemLogConfigDirectory => Path.Combine(BaseDirectory, "etc");
        public static string LogsDirectory => Path.Combine(BaseDirectory, "logs");

        public static void MakeSureDirectoryExistsAndHasPermissions(string path, string mode)
        {
            Directory.CreateDirectory(path);
            File.SetUnixFileMode(path, (UnixFileMode)Convert.ToInt32(mode, 8));
        }
    }

    /// <summary>
    /// The shared port file tells agents which port the daemon's gRPC server is bound to.
    /// </summary>
    public static class PortSharing
    {
        public static string SharedPortFile => Path.Combine(Dirs.BaseDirectory, "phd.port");

        public static void WriteSharedPort(int port)
        {
            File.WriteAllText(SharedPortFile, port.ToString());
        }

        public static void ClearSharedPort()
        {
            File.Delete(SharedPortFile);
        }
    }
}

namespace HostUtilities
{
    public static class Utilities
    {
        public static bool IsDirectoryWritableNoThrow(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                string probe = Path.Combine(path, Path.GetRandomFileName());
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

namespace Proxy.Mono.Utility
{
    /// <summary>
    /// Switches given as --name value, -name value or --name=value; a switch with no value reads
    /// as "" and an absent one as null.
    /// </summary>
    public class CommandLine
    {
        readonly Dictionary<string, string> switches_ = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CommandLine(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("-"))
                    continue;
                string name = args[i].TrimStart('-');
                string value = "";
                int eq = name.IndexOf('=');
                if (eq >= 0)
                {
                    value = name.Substring(eq + 1);
                    name = name.Substring(0, eq);
                }
                else if (i + 1 < args.Length && !args[i + 1].StartsWith("-"))
                {
                    value = args[++i];
                }
                switches_[name] = value;
            }
        }

        public string this[string name] => switches_.TryGetValue(name, out string value) ? value : null;
    }

    public static class StringExtensions
    {
        public static bool EqualsNoCase(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace Proxy.Mono.Utility.EvvorioCom
{
    public class EvvorioCriticalSection
    {
    }

    /// <summary>
    /// Holds the critical section's monitor from construction (when enter is true) until Dispose.
    /// </summary>
    public sealed class SimpleLock : IDisposable
    {
        readonly EvvorioCriticalSection crit_;
        bool held_;

        public SimpleLock(ref EvvorioCriticalSection crit, bool enter)
        {
            crit_ = crit;
            if (enter)
            {
                Monitor.Enter(crit_);
                held_ = true;
            }
        }

        public void Dispose()
        {
            if (held_)
            {
                held_ = false;
                Monitor.Exit(crit_);
            }
        }
    }

    /// <summary>
    /// A gateway certificate problem and the action the user chose for it.
    /// </summary>
    public class ProxyCertError
    {
        public int Action { get; set; }
        public string Message { get; set; } = "";
    }
}

namespace Proxy.Mono.Utility.EvvorioConfig
{
    public interface IEvvorioConfig
    {
        void GetValue(string name, out string value);
        void SetValue(string name, string value);
    }

    /// <summary>
    /// A key=value file, one pair a line, in the given directory.
    /// </summary>
    public class EvvorioConfigLinuxOnDisk : IEvvorioConfig
    {
        readonly string path_;
        readonly object lock_ = new object();

        public EvvorioConfigLinuxOnDisk(string sharedName, string directory, string settingsDirectory, bool readOnly, int retries)
        {
            path_ = Path.Combine(directory, sharedName);
        }

        Dictionary<string, string> Read()
        {
            var values = new Dictionary<string, string>();
            if (File.Exists(path_))
            {
                foreach (string line in File.ReadAllLines(path_))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                        values[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            }
            return values;
        }

        public void GetValue(string name, out string value)
        {
            lock (lock_)
            {
                Read().TryGetValue(name, out value);
            }
        }

        public void SetValue(string name, string value)
        {
            lock (lock_)
            {
                var values = Read();
                values[name] = value;
                File.WriteAllLines(path_, values.Select(kv => kv.Key + "=" + kv.Value));
            }
        }
    }

    public static class Global
    {
        public static IEvvorioConfig Handler { get; set; }
        public static Version Version { get; set; } = new Version(1, 0, 0, 0);
    }

    /// <summary>
    /// The workstation id and host PIN, made on first use and kept in the config file.
    /// </summary>
    public class WorkstationConfig
    {
        public static WorkstationConfig Instance { get; } = new WorkstationConfig();

        public Guid WorkstationId
        {
            get
            {
                Global.Handler.GetValue("WorkstationId", out string id);
                if (!Guid.TryParse(id, out Guid guid))
                {
                    guid = Guid.NewGuid();
                    Global.Handler.SetValue("WorkstationId", guid.ToString());
                }
                return guid;
            }
        }

        public static string NewHostPIN() => System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");

        public string HostPIN
        {
            get
            {
                Global.Handler.GetValue("HostPIN", out string pin);
                if (string.IsNullOrEmpty(pin))
                {
                    pin = NewHostPIN();
                    Global.Handler.SetValue("HostPIN", pin);
                }
                return pin;
            }
        }
    }
}

namespace Proxy.Mono.Utility.EvvorioPlatformInfo
{
    public interface IEvvorioPlatformInfo
    {
        string SystemUserName { get; }
        string IPv4Address { get; }
        ushort PlatformID { get; }
        string HostName { get; }
        string PlatformVersionAsString { get; }
    }

    public class EvvorioPlatformInfoLinux : IEvvorioPlatformInfo
    {
        public string SystemUserName => "root";

        public string IPv4Address
        {
            get
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;
                    foreach (var address in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                            return address.Address.ToString();
                    }
                }
                return "127.0.0.1";
            }
        }

        public ushort PlatformID => (ushort)Environment.OSVersion.Platform;

        public string HostName => Environment.MachineName;

        public string PlatformVersionAsString { get; set; } = RuntimeInformation.OSDescription;
    }

    public static class Global
    {
        public static IEvvorioPlatformInfo Handler { get; set; }
    }
}
