/*
 * Owns one pseudo-terminal pair: Create asks PseudoConsoleApi for a master and slave descriptor
 * sized and owned for the given user, throwing with the errno value on failure, and Dispose closes
 * both descriptors.
 */
using Proxy.Mono.Utility.EvvorioLog;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux
{
    internal sealed class PseudoConsole : IDisposable
    {
        public int masterFd { get; }
        public int slaveFd { get; }
        public string slaveName { get; }

        private PseudoConsole(int master, int slave, string name)
        {
            masterFd = master;
            slaveFd = slave;
            slaveName = name;
        }

        internal static PseudoConsole Create(ushort width, ushort height, LinuxImpersonation imp)
        {
            // Note the order: height goes to rows and width to cols, so 80 by 24 becomes rows 24,
            // cols 80.
            int result = PseudoConsoleApi.CreatePtyPair(
                out int masterFd,
                out int slaveFd,
                out string slaveName,
                height,
                width,
                imp.Uid,
                imp.Gid);

            // Any non-zero result is an errno value, and the API has already closed the master on
            // that path.
            if (result != 0)
            {
                throw new InvalidOperationException(
                    "Could not create pseudo console. Error Code " + result.ToString());
            }

            return new PseudoConsole(masterFd, slaveFd, slaveName);
        }

        public void Dispose()
        {
            // Slave closed before master.
            PseudoConsoleApi.close(slaveFd);
            PseudoConsoleApi.close(masterFd);
        }
    }
}
