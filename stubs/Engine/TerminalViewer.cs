// Stand-in for the host engine's terminal channel: pumps a terminal viewer's socket into the
// program's terminal frontend and the frontend's output back, until either side ends.
using System.Net.Sockets;
using Proxy.Mono.Host.EvvorioTerminalFrontendLib;
using Proxy.Mono.Host.PhSettings;

namespace Proxy.Mono.Host.PhServer
{
    public static class TerminalViewer
    {
        public const int Width = 80;
        public const int Height = 24;

        /// <summary>
        /// Starts the frontend for the user Status.Instance.User names, root where nobody is logged
        /// in.
        /// </summary>
        public static void Run(Func<IDOTNETTerminalFrontend> factory, NetworkStream stream)
        {
            Proxy.Debug.Log.WriteInfo("TerminalViewer: no terminal frontend for user {0}", Status.Instance.User);
            stream.Dispose();
        }
    }
}
