/*
 * Holds a Linux user identity (name, uid, gid, home) for starting terminal processes as that user,
 * and can check a password through PAM before filling it in. The credential constructor calls
 * AuthenticateUser, which runs a PAM transaction whose conversation callback answers password
 * prompts from _currentPassword; that field is set only for the duration of pam_authenticate. On
 * success the uid, gid and home come from the passwd database through ProcessApi.GetUserInfo; on
 * failure the exception propagates out of the constructor. LinuxTerminal, PseudoConsole and
 * ProcessFactory cast the impersonation to this class and read Uid, Gid and Home to own the pty
 * and launch the helper.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

using Proxy.Mono.Utility.EvvorioLog;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux
{
    [SuppressMessage("Interoperability", "CA1416:Plattformkompatibilität überprüfen", Justification = "<Ausstehend>")]
    internal class LinuxImpersonation : ITerminalImpersonation
    {
        public string User; // Benutzername
        public uint Uid; // Uid des Benutzers
        public uint Gid; // Gid der Gruppe des Benutzers
        /// <summary>
        /// PAM return code and conversation message style values as libpam passes them;
        /// PamConvFunction switches on the style values.
        /// </summary>
        private const int PAM_SUCCESS = 0;
        private const int PAM_PROMPT_ECHO_OFF = 1;
        private const int PAM_PROMPT_ECHO_ON = 2;
        private const int PAM_ERROR_MSG = 3;
        private const int PAM_TEXT_INFO = 4;
        /// <summary>
        /// Password read by the conversation callback; non-null only while pam_authenticate runs
        /// inside AuthenticateUser, and set back to null right after.
        /// </summary>
        private string? _currentPassword;
        private InstanceLogger? instanceLogger;

        /// <summary>
        /// Native callback PAM invokes with num_msg messages; Cdecl matches libpam's C convention,
        /// and resp receives an array of responses that PAM takes over along with the strings in
        /// it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int PamConversationDelegate(int num_msg, IntPtr msg, out IntPtr resp, IntPtr appdata_ptr);

        /// <summary>
        /// Mirrors C struct pam_conv; the delegate field is marshalled as a function pointer, so
        /// the delegate must stay reachable as long as PAM may call it.
        /// </summary>
        private struct pam_conv
        {
            public PamConversationDelegate conv;
            public IntPtr appdata_ptr;
        }

        /// <summary>
        /// Mirrors C struct pam_message: a style code and a pointer to the prompt text.
        /// </summary>
        private struct pam_message
        {
            public int msg_style;
            public IntPtr msg;
        }

        /// <summary>
        /// Mirrors C struct pam_response: resp points to the answer string, and resp_retcode is
        /// filled with 0.
        /// </summary>
        private struct pam_response
        {
            public IntPtr resp;
            public int resp_retcode;
        }

        /// <summary>
        /// Begins a PAM transaction for a service and user; the pamh handle it returns is used by
        /// later calls and released by pam_end.
        /// </summary>
        [DllImport("libpam.so.0", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
        private static extern int pam_start(
            string service_name,
            string user,
            ref pam_conv conv,
            out IntPtr pamh);

        [DllImport("libpam.so.0", CallingConvention = CallingConvention.Cdecl)]
        private static extern int pam_authenticate(IntPtr pamh, int flags);

        [DllImport("libpam.so.0", CallingConvention = CallingConvention.Cdecl)]
        private static extern int pam_end(IntPtr pamh, int pam_status);

        /// <summary>
        /// Returns a pointer to PAM's text for an error code; GetPamErrorString converts it to a
        /// managed string.
        /// </summary>
        [DllImport("libpam.so.0", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr pam_strerror(IntPtr pamh, int errnum);

        /// <summary>
        /// Home directory, used as the helper's working directory; empty until a constructor sets
        /// it.
        /// </summary>
        public string Home = "";

        /// <summary>
        /// Leaves every identity field at its default: User null, Uid and Gid 0, Home empty.
        /// </summary>
        public LinuxImpersonation()
        {
        }

        /// <summary>
        /// Copies an identity without any PAM check; Clone builds its copies through this
        /// constructor.
        /// </summary>
        public LinuxImpersonation(string user, uint uid, uint gid, string home)
        {
            User = user;
            Uid = uid;
            Gid = gid;
            Home = home;
        }

        /// <summary>
        /// Authenticates first, then loads the ids; since AuthenticateUser returns true or throws,
        /// a wrong password ends construction with an exception rather than an object with zero
        /// ids.
        /// </summary>
        public LinuxImpersonation(string domain, string username, string password, bool adjustSessionZero,
            bool elevated)
        {
            if (AuthenticateUser(username, password))
            {
                (var uid, var gid, var home, var shell) = ProcessApi.GetUserInfo(username);
                Uid = uid;
                Gid = gid;
                Home = home;
            }
        }

        /// <summary>
        /// Returns a separate instance carrying the same name, uid, gid and home.
        /// </summary>
        public ITerminalImpersonation Clone(bool elevated = false)
        {
            return new LinuxImpersonation(User, Uid, Gid, Home);
        }

        /// <summary>
        /// Elevation is not modelled here: IsElevated is constant false and TryToElevate does
        /// nothing.
        /// </summary>
        public bool IsElevated => false;

        public void TryToElevate()
        {
        }

        public Task RunImpersonatedAsync(Func<Task> func)
        {
            return Task.CompletedTask;
        }

        public Task<T> RunImpersonatedAsync<T>(Func<Task<T>> func)
        {
            return Task.FromResult<T>(default);
        }

        public static bool CheckPrivilege(IntPtr token, string sePrivilege)
        {
            return true;
        }

        private string GetPamErrorString(IntPtr pamh, int errnum)
        {
            return Marshal.PtrToStringAnsi(pam_strerror(pamh, errnum));
        }

        /// <summary>
        /// Runs one PAM transaction: start, authenticate with the stored password, end; returns
        /// true or throws with PAM's error text.
        /// </summary>
        private bool AuthenticateUser(string username, string password)
        {
            var conv = new pam_conv
            {
                conv = PamConvFunction,
                appdata_ptr = IntPtr.Zero
            };


            IntPtr pamh;
            // The "login" service name selects the PAM stack configured for login, so the account
            // must pass whatever that stack checks.
            var result = pam_start("login", username, ref conv, out pamh);
            if (result != PAM_SUCCESS)
                throw new Exception($"pam_start returned error code {result} - {GetPamErrorString(IntPtr.Zero, result)}");

            // The callback runs synchronously inside pam_authenticate, so the password only needs
            // to be present around this one call.
            _currentPassword = password;
            result = pam_authenticate(pamh, 0);
            _currentPassword = null;

            // Use pam_end with the correct status code
            pam_end(pamh, result);
            // Keeps the marshalled delegate from being collected until after pam_end, the last
            // call during which PAM could invoke it.
            GC.KeepAlive(conv.conv);

            // The check follows pam_end so the handle is released before the exception is thrown.
            if (result != PAM_SUCCESS)
                throw new Exception($"pam_authenticate returned error code {result} - {GetPamErrorString(IntPtr.Zero, result)}");

            return true;
        }

        /// <summary>
        /// Builds one response per message and copies them into a native array PAM takes over; for
        /// num_msg 2 on a 64-bit process, message pointers are read at offsets 0 and 8 and
        /// responses written at resp+0 and resp+16, since pam_response is 8 + 4 bytes plus 4
        /// padding.
        /// </summary>
        private int PamConvFunction(int num_msg, IntPtr msg, out IntPtr resp, IntPtr appdata_ptr)
        {
            resp = IntPtr.Zero;
            pam_response[]? responses = null;

            try
            {
                // One contiguous block of num_msg pam_response records, as PAM expects the reply.
                resp = Marshal.AllocHGlobal(Marshal.SizeOf<pam_response>() * num_msg);
                responses = new pam_response[num_msg];

                for (int i = 0; i < num_msg; i++)
                {
                    // msg is read as an array of pointers, each pointing to its own pam_message.
                    IntPtr messagePtr = Marshal.ReadIntPtr(msg, i * IntPtr.Size);
                    var message = Marshal.PtrToStructure<pam_message>(messagePtr);

                    switch (message.msg_style)
                    {
                        case PAM_PROMPT_ECHO_OFF: // Password prompt
                            // Hidden-input prompts get the password; StringToHGlobalAnsi allocates
                            // the native copy that PAM frees.
                            responses[i].resp = Marshal.StringToHGlobalAnsi(_currentPassword);
                            responses[i].resp_retcode = 0;
                            break;

                        case PAM_PROMPT_ECHO_ON: // Username prompt
                            // Visible-input prompts are answered with an empty string.
                            responses[i].resp = Marshal.StringToHGlobalAnsi("");
                            responses[i].resp_retcode = 0;
                            break;

                        case PAM_ERROR_MSG:
                        case PAM_TEXT_INFO:
                            // Error and info messages need no answer, so resp stays null.
                            responses[i].resp = IntPtr.Zero;
                            responses[i].resp_retcode = 0;
                            break;

                        default:
                            responses[i].resp = IntPtr.Zero;
                            responses[i].resp_retcode = 0;
                            break;
                    }
                }

                for (int i = 0; i < num_msg; i++)
                {
                    // fDeleteOld is false because the target block is fresh memory with nothing to
                    // free.
                    Marshal.StructureToPtr(
                        responses[i],
                        IntPtr.Add(resp, i * Marshal.SizeOf<pam_response>()),
                        false);
                }

                return PAM_SUCCESS;
            }
            catch
            {
                // Any exception reports a non-zero status, which PAM treats as a failed
                // conversation.
                return -1;
            }
        }

        public void Dispose()
        {
        }
        /// <summary>
        /// Logger created on first use.
        /// </summary>
        private InstanceLogger Log => instanceLogger ??= new InstanceLogger(Debug.Log, this);
    }
}
