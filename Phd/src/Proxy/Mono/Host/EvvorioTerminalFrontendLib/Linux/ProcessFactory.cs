/*
 * Launches the prxptyhelper program found beside this assembly, or in the current directory when
 * the assembly location is empty, passing it the pty slave path, target uid and gid, and the user
 * command. Standard output is redirected, the working directory is the user's home, and the
 * started process comes back wrapped with its pid.
 */
using Proxy.Mono.Utility.EvvorioLog;
using System.Reflection;
using System.Diagnostics;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux
{ 
    internal static class ProcessFactory
    {
        internal static Process StartAsUser(
            PseudoConsole pty,
            String command,
            LinuxImpersonation imp)
        {
            // Example: slave /dev/pts/3, uid 1000, gid 1000 and command "bash" give the argument
            // string "/dev/pts/3 1000 1000 bash".
            command = $"{pty.slaveName} {imp.Uid} {imp.Gid} {command}";

            var assembly = Assembly.GetExecutingAssembly().Location;
            // Assembly.Location is empty for single-file published apps, hence the current
            // directory fallback.
            var assemblyPath = !string.IsNullOrEmpty(assembly)
                ? Path.GetDirectoryName(assembly) ?? Environment.CurrentDirectory
                : Environment.CurrentDirectory;

            var linuxPtyProgram = Path.Combine(assemblyPath, "prxptyhelper");

            var startInfo = new ProcessStartInfo(linuxPtyProgram, command)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                WorkingDirectory = imp.Home
            };

            // Start throws if the file can't be run; the null check covers the case where no new
            // process is reported.
            var process = System.Diagnostics.Process.Start(startInfo);
            if (process == null)
            {
                throw new InvalidOperationException("Failed to start prxptyhelper process");
            }

            return new Process(process, process.Id);
        }
    }
}
