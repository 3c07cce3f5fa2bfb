// Stand-in for the host engine's terminal channel: pumps a terminal viewer's socket into the
// program's terminal frontend and the frontend's output back, until either side ends.
using System.Net.Sockets;
using Proxy.Mono.Host.EvvorioTerminalFrontendLib;
using Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux;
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
            string user = Status.Instance.User;
            bool loggedIn = user != "Not-Logged-In";
            IDOTNETTerminalFrontend frontend;
            try
            {
                frontend = factory();
                frontend.Start(loggedIn ? ProcessApi.GetUserID(user) : 0, Width, Height, !loggedIn);
            }
            catch (Exception e)
            {
                Proxy.Debug.Log.WriteError("TerminalViewer: no terminal for user {0}", user);
                Proxy.Debug.Log.WriteException(e);
                stream.Dispose();
                return;
            }
            Proxy.Debug.Log.WriteInfo("TerminalViewer: terminal started for user {0}", user);

            // Viewer to shell; the viewer's end stops the shell.
            Task.Run(() =>
            {
                byte[] buffer = new byte[4096];
                try
                {
                    int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                        frontend.Write(buffer, 0, count);
                }
                catch (Exception)
                {
                }
                frontend.Stop();
            });

            // Shell to viewer; the shell's end closes the socket.
            byte[] data = new byte[4096];
            try
            {
                int read;
                while ((read = frontend.Read(ref data, 0, data.Length)) > 0)
                    stream.Write(data, 0, read);
            }
            catch (Exception)
            {
            }
            Proxy.Debug.Log.WriteInfo("TerminalViewer: terminal for user {0} ended", user);
            frontend.Stop();
            stream.Dispose();
        }
    }
}
