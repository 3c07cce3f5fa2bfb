/*
 * Wraps a started helper's System.Diagnostics.Process together with its pid, and releases the .NET
 * process object at most once through the dispose pattern, with a finalizer for wrappers that are
 * never disposed.
 */
using Proxy.Mono.Utility.EvvorioLog;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux
{
    internal sealed class Process : IDisposable
    {
        public Process(System.Diagnostics.Process process, int processId)
        {
            DotNetProcess = process;
            ProcessId = processId;
        }
        public int ProcessId { get; }
        public System.Diagnostics.Process DotNetProcess { get; set; }

        /// <summary>
        /// Guard that makes repeated Dispose calls do nothing, so both StartAsUser's using and
        /// ProcessManager.Shutdown may dispose the same wrapper.
        /// </summary>
        private bool disposedValue;
        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                DotNetProcess.Close();
                DotNetProcess.Dispose();
                disposedValue = true;
            }
        }

        ~Process()
        {
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // The object is already released, so the finalizer needn't run.
            GC.SuppressFinalize(this);
        }
    }
}
