// Stand-in for the host engine's logging library (Proxy.Mono.Utility.EvvorioLog and friends):
// plain logging to one file in the logs directory, filtered by level and debug flags.
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;

namespace Proxy.Mono.Utility.EvvorioLog
{
    /// <summary>
    /// Numbered like the gRPC Phd.LogLevel, which is cast to and from this type.
    /// </summary>
    public enum LogLevel
    {
        NoLogging = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4
    }

    /// <summary>
    /// Debug flag bits for the flagged WriteInfo calls; a flagged line is written only while one of
    /// its bits is set in LogManager.DebugFlags.
    /// </summary>
    public static class EvvorioLog
    {
        public const ulong INFORMATION = 0x1ul;
        public const ulong TRANSPORT = 0x100ul;
        public const ulong Stdout = 0x1000ul;
    }

    public static class LogManager
    {
        public static LogLevel LogLevel { get; set; } = LogLevel.NoLogging;
        public static ulong DebugFlags { get; set; }
        internal static IEvvorioCommonLogger EvvorioLog { get; set; }

        internal static bool Enabled(LogLevel level, ulong flags)
        {
            if (EvvorioLog == null || level > LogLevel)
                return false;
            return flags == 0 || (flags & DebugFlags) != 0;
        }
    }

    public class Logger
    {
        public static class DebugFlags
        {
            public const ulong DebugGrpcUI = 0x400000ul;
        }

        readonly string name_;

        public Logger(string name)
        {
            name_ = name;
        }

        public void WriteInfo(string format, params object[] arguments) { Write(LogLevel.Info, 0, null, format, arguments); }
        public void WriteInfo(ulong flags, string format, params object[] arguments) { Write(LogLevel.Info, flags, null, format, arguments); }
        public void WriteError(string format, params object[] arguments) { Write(LogLevel.Error, 0, null, format, arguments); }
        public void WriteException(Exception ex) { Write(LogLevel.Error, 0, null, "{0}", new object[] { ex }); }

        internal void Write(LogLevel level, ulong flags, object owner, string format, object[] arguments)
        {
            if (!LogManager.Enabled(level, flags))
                return;
            string text = format;
            try
            {
                if (arguments != null && arguments.Length > 0)
                    text = string.Format(format, arguments);
            }
            catch (FormatException)
            {
                text = format + " " + string.Join(", ", arguments);
            }
            string source = owner == null ? name_ : string.Format("{0} {1}[{2:X8}]", name_, owner.GetType().Name, System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(owner));
            var logger = LogManager.EvvorioLog;
            if (level == LogLevel.Error)
                logger?.WriteError("{0}: {1}", source, text);
            else
                logger?.WriteInfo("{0}: {1}", source, text);
        }
    }

    /// <summary>
    /// A Logger bound to the object whose lines it writes.
    /// </summary>
    public class InstanceLogger
    {
        readonly Logger logger_;
        readonly object owner_;

        public InstanceLogger(Logger logger, object owner = null)
        {
            logger_ = logger;
            owner_ = owner;
        }

        public void WriteInfo(string format, params object[] arguments) { logger_.Write(LogLevel.Info, 0, owner_, format, arguments); }
        public void WriteInfo(ulong flags, string format, params object[] arguments) { logger_.Write(LogLevel.Info, flags, owner_, format, arguments); }
        public void WriteError(string format, params object[] arguments) { logger_.Write(LogLevel.Error, 0, owner_, format, arguments); }
        public void WriteError(ulong flags, string format, params object[] arguments) { logger_.Write(LogLevel.Error, 0, owner_, format, arguments); }
        public void WriteException(Exception ex) { logger_.Write(LogLevel.Error, 0, owner_, "{0}", new object[] { ex }); }
        public void WriteException(ulong flags, Exception ex) { logger_.Write(LogLevel.Error, 0, owner_, "{0}", new object[] { ex }); }
    }

    /// <summary>
    /// The common logger interface over one line writer: each call is formatted into a line of the
    /// given level.
    /// </summary>
    public abstract class LineLogger : IEvvorioCommonLogger
    {
        protected abstract void WriteLine(string level, string text);

        void Write(string level, string format, object[] arguments) => WriteLine(level, string.Format(format, arguments));

        void IEvvorioCommonLogger.WriteException(string context, Exception ex) { Write("ERROR", "{0}: {1}", new object[] { context, ex }); }
        void IEvvorioCommonLogger.WriteError(string format, params object[] arguments) { Write("ERROR", format, arguments); }
        void IEvvorioCommonLogger.WriteWarning(string format, params object[] arguments) { Write("WARN", format, arguments); }
        void IEvvorioCommonLogger.WriteInfo(string format, params object[] arguments) { Write("INFO", format, arguments); }
        void IEvvorioCommonLogger.WriteDebug(string format, params object[] arguments) { Write("DEBUG", format, arguments); }
        void IEvvorioCommonLogger.WriteDebugData(string format, params object[] arguments) { Write("DEBUG", format, arguments); }
    }

    /// <summary>
    /// Writes to LOGDIR/BASENAME.log; Setup opens the file, Shutdown closes it.
    /// </summary>
    public class LinuxFileLogger : LineLogger
    {
        static readonly object lock_ = new object();
        static StreamWriter writer_;
        readonly string name_;

        public LinuxFileLogger(string name)
        {
            name_ = name;
        }

        public static void Setup(string logDirectory, string logBaseName, LogLevel level)
        {
            lock (lock_)
            {
                writer_?.Dispose();
                string path = Path.Combine(logDirectory, logBaseName + ".log");
                writer_ = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8) { AutoFlush = true };
                LogManager.LogLevel = level;
            }
        }

        public static void Shutdown()
        {
            lock (lock_)
            {
                writer_?.Dispose();
                writer_ = null;
            }
        }

        [DllImport("libc")]
        static extern void syslog(int priority, string format, string message);

        public static void WriteErrorToSyslog(string message)
        {
            try
            {
                syslog(3 /* LOG_ERR */, "%s", message);
            }
            catch (Exception)
            {
                Console.Error.WriteLine(message);
            }
        }

        protected override void WriteLine(string level, string text)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}:{2}] {3} {4}", DateTime.Now, Environment.ProcessId,
                Environment.CurrentManagedThreadId, level, text);
            lock (lock_)
            {
                writer_?.WriteLine(line);
            }
        }

    }

    /// <summary>
    /// The fallback logger when no log directory can be written: lines go to stderr.
    /// </summary>
    public class SystemDiagnosticsLogger : LineLogger
    {
        protected override void WriteLine(string level, string text)
        {
            Console.Error.WriteLine("{0} {1}", level, text);
        }

    }
}

namespace Proxy.Mono.Linux.DebugLogSettings
{
    using Proxy.Mono.Utility.EvvorioLog;

    /// <summary>
    /// Reads the log settings plist: a dict with the integer keys LogLevel and DebugFlags.
    /// </summary>
    public class DebugLogSettings
    {
        public void LoadLogSettings(string path)
        {
            XElement dict = XDocument.Load(path).Root?.Element("dict");
            if (dict == null)
                return;
            var items = dict.Elements().ToList();
            for (int i = 0; i + 1 < items.Count; i++)
            {
                if (items[i].Name != "key")
                    continue;
                string value = items[i + 1].Value.Trim();
                if (items[i].Value == "LogLevel")
                    LogManager.LogLevel = (LogLevel)int.Parse(value);
                else if (items[i].Value == "DebugFlags")
                    LogManager.DebugFlags = value.StartsWith("0x") ? Convert.ToUInt64(value, 16) : ulong.Parse(value);
            }
        }
    }
}

namespace ProxyPortLog
{
    public static class Log
    {
        public static Proxy.Mono.Utility.EvvorioLog.Logger Logger => Proxy.Debug.Log;

        public static void WriteError(string format, params object[] arguments)
        {
            Proxy.Debug.Log.WriteError(format, arguments);
        }
    }
}
