/*
 * P/Invoke layer for creating and sizing Linux pseudo-terminals. CreatePtyPair opens a master with
 * posix_openpt, grants and unlocks it, resolves the slave path, optionally hands the slave device
 * to a user with chown and mode 0660, opens the slave, and sets the window size on the master. It
 * returns 0 on success or the errno of the failed step; each failure path closes the master and
 * resets it to -1, so the caller holds no open descriptor.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux
{ 
    internal static class PseudoConsoleApi
    {
        public const int O_RDWR = 0x0002;
        public const int O_NOCTTY = 0x0100;
        public const int O_RDONLY = 0x0000;
        public const int O_WRONLY = 0x0001;
        public const int INVALID_FD = -1;

        // File permission constants
        public const uint S_IRUSR = 0x0100; // Owner read
        public const uint S_IWUSR = 0x0080; // Owner write
        public const uint S_IRGRP = 0x0020; // Group read
        public const uint S_IWGRP = 0x0010; // Group write
        public const uint S_IROTH = 0x0004; // Others read
        public const uint S_IWOTH = 0x0002; // Others write

        [DllImport("libc", SetLastError = true)]
        public static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        public static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        public static extern int unlockpt(int fd);

        [DllImport("libc", SetLastError = true)]
        public static extern IntPtr ptsname(int fd);

        /// <summary>
        /// Reentrant form that fills the caller's buffer and returns 0 on success.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        public static extern int ptsname_r(int fd, StringBuilder buf, int buflen);

        [DllImport("libc", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int open(string pathname, int flags);

        [DllImport("libc", SetLastError = true)]
        public static extern int close(int fd);

        [DllImport("libc", SetLastError = true)]
        public static extern int ioctl(int fd, uint request, ref WinSize argp);

        [DllImport("libc", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int chown(string pathname, uint owner, uint group);

        [DllImport("libc", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int chmod(string pathname, uint mode);

        /// <summary>
        /// Address of the calling thread's errno; GetErrno reads the value straight from it.
        /// </summary>
        [DllImport("libc")]
        private static extern IntPtr __errno_location();

        /// <summary>
        /// Tries ptsname_r with a 256-character buffer, then ptsname; returns null if both fail.
        /// </summary>
        public static string? GetSlavePtyName(int masterFd)
        {
            var buffer = new StringBuilder(256);
            if (ptsname_r(masterFd, buffer, buffer.Capacity) == 0)
                return buffer.ToString();

            IntPtr namePtr = ptsname(masterFd);
            return namePtr == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(namePtr);
        }

        private static int GetErrno() => Marshal.ReadInt32(__errno_location());

        public static int CreatePtyPair(
            out int masterFd,
            out int slaveFd,
            out string slaveName,
            ushort rows = 24,
            ushort cols = 80,
            uint uid = 0,
            uint gid = 0)
        {
            masterFd = INVALID_FD;
            slaveFd = INVALID_FD;
            slaveName = null;

            // Create master PTY
            masterFd = posix_openpt(O_RDWR | O_NOCTTY);
            // posix_openpt returns -1 on failure, and errno then holds the reason.
            if (masterFd == INVALID_FD) return GetErrno();

            // Setup master PTY
            if (grantpt(masterFd) != 0)
            {
                int error = GetErrno();
                close(masterFd);
                masterFd = INVALID_FD;
                return error;
            }

            if (unlockpt(masterFd) != 0)
            {
                int error = GetErrno();
                close(masterFd);
                masterFd = INVALID_FD;
                return error;
            }

            // Get slave name     
            slaveName = GetSlavePtyName(masterFd);
            // errno here comes from the failed ptsname lookup.
            if (slaveName == null)
            {
                int error = GetErrno();
                close(masterFd);
                masterFd = INVALID_FD;
                return error;
            }

            // Ownership changes only when uid or gid is non-zero; with 0 and 0 the device keeps
            // its default owner and mode.
            if (uid != 0 || gid != 0)
            {
                if (chown(slaveName, uid, gid) != 0)
                {
                    int error = GetErrno();
                    close(masterFd);
                    masterFd = INVALID_FD;
                    return error;
                }
                // Set permissions rw-rw---- (0660)
                uint mode = S_IRUSR | S_IWUSR | S_IRGRP | S_IWGRP;
                if (chmod(slaveName, mode) != 0)
                {
                    int error = GetErrno();
                    close(masterFd);
                    masterFd = INVALID_FD;
                    return error;
                }
            }

            // Open slave PTY
            slaveFd = open(slaveName, O_RDWR | O_NOCTTY);
            if (slaveFd == INVALID_FD)
            {
                int error = GetErrno();
                close(masterFd);
                masterFd = INVALID_FD;
                return error;
            }

            // Size is set on the master.
            SetPtySize(masterFd, rows, cols);
            return 0;
        }

        /// <summary>
        /// Same layout as C struct winsize: four unsigned shorts, 8 bytes in all; the pixel fields
        /// are left at 0.
        /// </summary>
        public struct WinSize
        {
            public ushort ws_row;
            public ushort ws_col;
            public ushort ws_xpixel;
            public ushort ws_ypixel;

            public WinSize(ushort rows, ushort cols)
            {
                ws_row = rows;
                ws_col = cols;
                ws_xpixel = 0;
                ws_ypixel = 0;
            }
        }

        /// <summary>
        /// Linux ioctl requests to read and set a terminal's window size.
        /// </summary>
        public const uint TIOCGWINSZ = 0x5413;
        public const uint TIOCSWINSZ = 0x5414;

        /// <summary>
        /// Returns true when the ioctl succeeds.
        /// </summary>
        public static bool SetPtySize(int fd, ushort rows, ushort cols)
        {
            var winsize = new WinSize(rows, cols);
            return ioctl(fd, TIOCSWINSZ, ref winsize) == 0;
        }

        /// <summary>
        /// On failure returns false and reports rows and cols as 0 from the default struct.
        /// </summary>
        public static bool GetPtySize(int fd, out ushort rows, out ushort cols)
        {
            var winsize = new WinSize();
            bool result = ioctl(fd, TIOCGWINSZ, ref winsize) == 0;
            rows = winsize.ws_row;
            cols = winsize.ws_col;
            return result;
        }
    }
}
