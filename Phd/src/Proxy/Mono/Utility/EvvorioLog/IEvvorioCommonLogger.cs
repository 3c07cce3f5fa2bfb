/*
 * Logging contract with one method per severity, each taking a composite format string and
 * arguments, plus WriteException to record an exception under a context text.
 */
namespace Proxy.Mono.Utility.EvvorioLog
{
    internal interface IEvvorioCommonLogger
    {
        void WriteException(string context, Exception ex);
        void WriteError(string format, params object[] arguments);
        void WriteWarning(string format, params object[] arguments);
        void WriteInfo(string format, params object[] arguments);
        void WriteDebug(string format, params object[] arguments);
        void WriteDebugData(string format, params object[] arguments);
    }
}
