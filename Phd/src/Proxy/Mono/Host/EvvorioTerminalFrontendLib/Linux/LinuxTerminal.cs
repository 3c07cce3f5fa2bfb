/*
 * Runs a command as a Linux user on a new pseudo-terminal and bridges the pty master to a client
 * stream. StartAsUser creates the PseudoConsole, launches the helper through ProcessFactory,
 * registers it with the ProcessManager, then runs three tasks: pty-to-client copy, client-to-pty
 * copy, and a wait for the process to exit. When one finishes, the output copy gets up to 100 ms
 * more, both copy loops are cancelled through one token source tied to the caller's token, and a
 * process still running is asked to close and killed after one second. The pty's descriptors are
 * closed in finally whatever the outcome.
 */
using System.Runtime.InteropServices;
using Proxy.Mono.Utility.EvvorioLog;
using Microsoft.Win32.SafeHandles;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux
{
    internal class LinuxTerminal
    {
        /// <summary>
        /// Shared process registry; Initialize must have run on it before StartAsUser, since
        /// AddProcess adds to a list created there.
        /// </summary>
        private ProcessManager ProcMgr;
        private InstanceLogger? instanceLogger;

        public LinuxTerminal(ProcessManager procMgr)
        {
            ProcMgr = procMgr;
        }
        /// <summary>
        /// impersonation must be a LinuxImpersonation or the casts throw InvalidCastException;
        /// width and height are cast to ushort, so 65616 wraps to 80.
        /// </summary>
        public async Task StartAsUser(
            string commandLine,
            int width,
            int height,
            Stream clientStream,
            ITerminalImpersonation impersonation,
            CancellationToken cancellationToken)
        {
            var pseudoConsole = PseudoConsole.Create((ushort)width, (ushort)height, (LinuxImpersonation)impersonation);
            try
            {
                // The using disposes the process wrapper when the try block ends, before finally
                // closes the pty.
                using var process = ProcessFactory.StartAsUser(
                    pseudoConsole,
                    commandLine,
                    (LinuxImpersonation)impersonation);

                // AddProcess skips a process that has already exited.
                ProcMgr.AddProcess(process);

                // The caller's cancellation is forwarded into this source, so one Cancel stops
                // both copy loops whether the caller or this method ends the session.
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                cancellationToken.Register(() => cancellationTokenSource.Cancel());

                // Create dedicated task for pipeToOutput to ensure we read everything
                var pipeToOutputTask = Task.Run(async () => await CopyFdToOutput(
                    pseudoConsole.masterFd,
                    clientStream,
                    cancellationTokenSource.Token));

                // Client-to-pty copy on its own task; it ends when the client stream returns 0
                // bytes or the token is cancelled.
                var pipeToPtyTask = Task.Run(async () => await CopyInputToFd(
                    clientStream,
                    pseudoConsole.masterFd,
                    cancellationTokenSource.Token));

                // WaitForExit blocks a thread, so it runs on the pool to be awaitable next to the
                // copy tasks.
                var processWaitTask = Task.Run(() => {
                    try {
                        process.DotNetProcess.WaitForExit();
                    }
                    catch (Exception e) {
                        Log.WriteError("Process wait for exit exception:");
                        Log.WriteException(e);
                    }
                });

                // Whichever ends first decides the session end: process exit, end or error on the
                // pty, or end of client input.
                var firstTask = await Task.WhenAny(pipeToOutputTask, pipeToPtyTask, processWaitTask);

                // Give output task a chance to finish reading
                try
                {
                    // The delay shares the token, so a cancellation during the grace period throws
                    // TaskCanceledException, which is caught below.
                    await Task.WhenAny(pipeToOutputTask, Task.Delay(TimeSpan.FromMilliseconds(100), cancellationTokenSource.Token));
                }
                catch (TaskCanceledException) { }

                // Now cancel other tasks
                cancellationTokenSource.Cancel();

                // Ensure process exit handling
                if (!process.DotNetProcess.HasExited)
                {
                    try
                    {
                        process.DotNetProcess.CloseMainWindow();
                        // One second for an orderly exit before Kill.
                        if (!process.DotNetProcess.WaitForExit(1000))
                        {
                            // Force kill if it doesn't exit gracefully
                            process.DotNetProcess.Kill();
                            // After Kill the wait has no timeout.
                            process.DotNetProcess.WaitForExit();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteError("Process exit exception:");
                        Log.WriteException(e);
                    }
                }

                // Process exit code handling
                if (process.DotNetProcess.HasExited)
                {
                    var exitCode = process.DotNetProcess.ExitCode;
                }
            }
            finally
            {
                // Closes the slave and master descriptors.
                pseudoConsole?.Dispose();
            }
        }

        /// <summary>
        /// Thin P/Invoke bindings to read, write and poll on raw descriptors; SetLastError keeps
        /// errno available through GetLastPInvokeError.
        /// </summary>
        private static class LibC
        {
            [DllImport("libc", SetLastError = true)]
            public static extern int read(int fd, byte[] buf, int count); // Buffer parameter
            /// <summary>
            /// Taking a ref to one byte lets callers pass buffer[offset] and write from the middle
            /// of an array without copying.
            /// </summary>
            [DllImport("libc", SetLastError = true)]
            public static extern int write(int fd, ref byte buf, int count);

            [DllImport("libc", SetLastError = true)]
            public static extern int poll(ref PollFd fds, uint nfds, int timeout);

            /// <summary>
            /// Same layout as C struct pollfd: an int descriptor followed by two shorts.
            /// </summary>
            public struct PollFd
            {
                public int fd;
                public short events;
                public short revents;
            }

            public const short POLLIN = 0x0001; // There is data to read
            public const short POLLERR = 0x0008; // Error condition
            public const short POLLHUP = 0x0010; // Hang up (connection closed)
            public const short POLLNVAL = 0x0020; // Invalid fd
            public const int EINTR = 4;                 // Interrupted system call
            public const int EAGAIN = 11;               // Resource temporarily unavailable
            public const int EWOULDBLOCK = EAGAIN;  // Would block
        }

        /// <summary>
        /// Loop: wait until fd is readable, read up to 4096 bytes, write and flush them to the
        /// client; ends on EOF, a non-readable poll result, an unrecoverable read error or
        /// cancellation.
        /// </summary>
        public async Task CopyFdToOutput(int fd, Stream clientStream, CancellationToken cancellationToken = default)
        {
            try
            {
                byte[] buffer = new byte[4096];
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Check for data availability with timeout
                    if (!await WaitForReadableAsync(fd, cancellationToken))
                        break;

                    // Read available data
                    int bytesRead = LibC.read(fd, buffer, 4096);

                    // Handle read results
                    if (bytesRead == 0) // EOF
                        break;

                    // EINTR and EAGAIN retry the loop; on Linux EWOULDBLOCK is the same value as
                    // EAGAIN.
                    if (bytesRead < 0)
                    {
                        var error = Marshal.GetLastPInvokeError();
                        // Common recoverable errors
                        if (error == LibC.EINTR || error == LibC.EAGAIN || error == LibC.EWOULDBLOCK)
                            continue;

                        break;
                    }

                    // Write directly from the buffer with actual bytes read
                    await clientStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                    // Flushing each chunk passes interactive output on at once rather than when a
                    // buffer fills.
                    await clientStream.FlushAsync(cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Normal cancellation
            }
            catch (Exception e)
            {
                Log.WriteError("CopyFdToOutput exception:");
                Log.WriteException(e);
            }
        }
        /// <summary>
        /// Polls on a pool thread in 100 ms slices, so cancellation is noticed within about 100 ms;
        /// if the token is already cancelled, Task.Run throws TaskCanceledException, which
        /// CopyFdToOutput's OperationCanceledException handler catches.
        /// </summary>
        private async Task<bool> WaitForReadableAsync(int fd, CancellationToken cancellationToken)
        {
            return await Task.Run(() => {
                // Set up poll parameters
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Rebuilt each pass so revents starts cleared.
                    var pollfd = new LibC.PollFd
                    {
                        fd = fd,
                        events = LibC.POLLIN,
                        revents = 0
                    };

                    // Poll with 100ms timeout for responsive cancellation
                    int pollResult = LibC.poll(ref pollfd, 1, 100); // 1 fd, 100ms timeout

                    // POLLIN is tested before the error bits, so when POLLIN and POLLHUP arrive
                    // together the remaining data is read first.
                    if (pollResult > 0)
                    {
                        // Check for readable data or error conditions
                        if ((pollfd.revents & LibC.POLLIN) != 0)
                            return true;  // Data available to read

                        // A positive result with neither POLLIN nor an error bit set falls through
                        // and polls again.
                        if ((pollfd.revents & (LibC.POLLERR | LibC.POLLHUP | LibC.POLLNVAL)) != 0)
                            return false; // Error or closed connection
                    }
                    else if (pollResult == 0)
                    {
                        // Timeout - continue loop to check cancellation
                        continue;
                    }
                    else // Error
                    {
                        // EINTR repeats the poll; any other errno ends the wait with false.
                        var error = Marshal.GetLastPInvokeError();
                        if (error == LibC.EINTR) // Interrupted system call
                            continue;

                        return false; // Other error
                    }
                }

                return false; // Cancelled
            }, cancellationToken);
        }

        /// <summary>
        /// Reads chunks from the client until it returns 0 and writes each fully to fd;
        /// cancellation of ReadAsync surfaces as OperationCanceledException, which the catch below
        /// logs.
        /// </summary>
        public async Task CopyInputToFd(Stream clientStream, int fd, CancellationToken cancellationToken = default)
        {
            try
            {
                byte[] buffer = new byte[4096];

                while (true)
                {
                    int bytesRead = await clientStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                    if (bytesRead == 0)
                        break;

                    // Write complete buffer, handle partial writes
                    int totalWritten = 0;
                    while (totalWritten < bytesRead)
                    {
                        // Writes from buffer[totalWritten]: if 100 bytes were read and write
                        // returns 60, the next call starts at buffer[60] with count 40.
                        int written = LibC.write(fd, ref buffer[totalWritten], bytesRead - totalWritten);
                        if (written < 0)
                        {
                            var error = Marshal.GetLastPInvokeError();
                            if (error == LibC.EINTR) // Interrupted system call
                                continue;

                            // Errors other than EINTR leave only the inner loop; the outer loop
                            // then reads the next chunk from the client.
                            break;
                        }

                        totalWritten += written;
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteError("CopyInputToFd exception:");
                Log.WriteException(e);
            }
        }

        private static AutoResetEvent WaitForExit(Process process)
        {
            return new AutoResetEvent(false)
            {
                SafeWaitHandle = new SafeWaitHandle(process.ProcessId, false)
            };
        }
        /// <summary>
        /// Logger created on first use.
        /// </summary>
        private InstanceLogger Log => instanceLogger ??= new InstanceLogger(Debug.Log, this);
    }
}
