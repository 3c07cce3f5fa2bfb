/*
 * P/Invoke wrappers over libc's user and group database and waitpid, plus helpers turning names
 * into ids and a home directory. Each lookup calls getpwnam, getpwuid or getgrnam, throws
 * ArgumentException when libc returns a null pointer, and copies the fields it needs out of the
 * record with PtrToStructure. libc returns these records in static storage that the next lookup
 * can overwrite, so fields are copied out at once.
 */
using System.Runtime.InteropServices;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux
{
    public static class ProcessApi
    {
        public const int STDIN_FILENO = 0;
        public const int STDOUT_FILENO = 1;
        public const int STDERR_FILENO = 2;
        public const int SUCCESS = 0;

        // Wait status options
        public const int WNOHANG = 1;
        public const int WUNTRACED = 2;

        /// <summary>
        /// Returns the child's pid, 0 under WNOHANG if it is still running, or -1 with errno set.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        public static extern int waitpid(int pid, out int status, int options);

        [DllImport("libc", SetLastError = true)]
        public static extern IntPtr getpwnam(
            [MarshalAs(UnmanagedType.LPStr)] string name);

        [DllImport("libc", SetLastError = true)]
        public static extern IntPtr getpwuid(uint uid);

        [DllImport("libc", SetLastError = true)]
        public static extern IntPtr getgrnam(
            [MarshalAs(UnmanagedType.LPStr)] string name);

        /// <summary>
        /// Looks up the passwd entry by name and returns its uid.
        /// </summary>
        public static uint GetUserID(string username)
        {
            IntPtr pwd = getpwnam(username);
            if (pwd == IntPtr.Zero)
                throw new ArgumentException($"User '{username}' not found"); 

            var passwd = Marshal.PtrToStructure<passwd>(pwd);
            return passwd.pw_uid;
        }

        /// <summary>
        /// Looks up the passwd entry by uid and returns its name.
        /// </summary>
        public static string GetUserName(uint uid)
        {
            IntPtr pwd = getpwuid(uid);
            if (pwd == IntPtr.Zero)
                throw new ArgumentException($"User with uid {uid} not found");

            var passwd = Marshal.PtrToStructure<passwd>(pwd);
            return Marshal.PtrToStringAnsi(passwd.pw_name);
        }

        /// <summary>
        /// Field order matches the C struct passwd: name, password, uid, gid, gecos, dir, shell; on
        /// 64-bit, pointer 8 + 8 + uid 4 + gid 4 puts pw_gecos at offset 24.
        /// </summary>
        public struct passwd
        {
            public IntPtr pw_name;
            public IntPtr pw_passwd;
            public uint pw_uid;
            public uint pw_gid;
            public IntPtr pw_gecos;
            public IntPtr pw_dir;
            public IntPtr pw_shell;
        }
        /// <summary>
        /// Matches the C struct group; gr_mem points to a null-terminated array of member name
        /// pointers.
        /// </summary>
        public struct group
        {
            public IntPtr gr_name;
            public IntPtr gr_passwd;
            public uint gr_gid;
            public IntPtr gr_mem;
        }
        /// <summary>
        /// Looks up the group entry by name and returns its gid.
        /// </summary>
        public static uint GetGroupID(string groupname)
        {
            IntPtr grp = getgrnam(groupname);
            if (grp == IntPtr.Zero)
                throw new ArgumentException($"Group '{groupname}' not found");

            var group = Marshal.PtrToStructure<group>(grp);
            return group.gr_gid;
        }

        // Helper to build KEY=VALUE environment entries
        private static string[] GetCurrentEnvironment()
        {
            // The array is sized from Count so every variable gets one slot.
            var envVars = Environment.GetEnvironmentVariables();
            string[] env = new string[envVars.Count];
            int i = 0;

            foreach (System.Collections.DictionaryEntry entry in envVars)
            {
                env[i++] = $"{entry.Key}={entry.Value}";
            }

            return env;
        }

        /// <summary>
        /// Returns uid, gid, home and shell from one passwd lookup.
        /// </summary>
        public static (uint uid, uint gid, string home, string shell) GetUserInfo(string username)
        {
            IntPtr pwd = getpwnam(username);
            if (pwd == IntPtr.Zero)
                throw new ArgumentException($"User '{username}' not found");

            var passwd = Marshal.PtrToStructure<passwd>(pwd);

            // Convert null-terminated strings to C# strings
            string home = Marshal.PtrToStringAnsi(passwd.pw_dir) ?? "/";
            // PtrToStringAnsi returns null for a null pointer, so absent fields fall back to "/"
            // and "/bin/sh".
            string shell = Marshal.PtrToStringAnsi(passwd.pw_shell) ?? "/bin/sh";

            return (passwd.pw_uid, passwd.pw_gid, home, shell);
        }
    }
}
