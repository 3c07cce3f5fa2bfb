using System.IO.Pipelines;
using System.Runtime.InteropServices;
using Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux;

using Proxy.Mono.Utility.EvvorioLog;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib
{
    /// <summary>
    /// The terminal frontend the host engine creates for a viewer that opens a terminal: the login
    /// shell of the console user on a pseudo-terminal. The bytes given to Write are what the shell
    /// reads; what the shell writes is what Read returns.
    /// </summary>
    public class DOTNETTerminalFrontend : IDOTNETTerminalFrontend
    {
        private readonly LinuxTerminalFrontend frontend = new LinuxTerminalFrontend();
        private InstanceLogger? instanceLogger;

        /// <summary>
        /// Starts the login shell of the user with the uid consoleUser; uid 0 only when canBeSystem
        /// is set.
        /// </summary>
        public void Start(UInt64 consoleUser, Int32 terminalWidth, Int32 terminalHeight, Boolean canBeSystem)
        {
            if (consoleUser == 0 && !canBeSystem)
                throw new UnauthorizedAccessException("The terminal may not run as the system account");

            string user = ProcessApi.GetUserName((uint)consoleUser);
            (var uid, var gid, var home, var shell) = ProcessApi.GetUserInfo(user);
            // As login does, a user without a home directory starts in /.
            if (!Directory.Exists(home))
                home = "/";

            Log.WriteInfo("Start: {0} as {1} ({2}) on {3}x{4}", shell, user, uid, terminalWidth, terminalHeight);
            frontend.Start(new TerminalConfiguration
            {
                CommandLine = shell,
                Width = terminalWidth,
                Height = terminalHeight,
                Impersonation = new LinuxImpersonation(user, uid, gid, home)
            });
        }

        /// <summary>
        /// Ends the shell; Read then returns 0.
        /// </summary>
        public void Stop()
        {
            frontend.Stop();
        }

        /// <summary>
        /// Blocks until the shell has written something or has ended; returns 0 at the end.
        /// </summary>
        public Int32 Read([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] ref Byte[] data, Int32 offset, Int32 count)
        {
            return frontend.Output.Read(data, offset, count);
        }

        public void Write(Byte[] data, Int32 offset, Int32 count)
        {
            frontend.Input.Write(data, offset, count);
        }

        private InstanceLogger Log => instanceLogger ??= new InstanceLogger(Debug.Log, this);
    }

    /// <summary>
    /// Runs a command line on a LinuxTerminal with the client stream joined to two pipes: what is
    /// written to Input the terminal reads from the client stream, and what the terminal writes to
    /// the client stream is read from Output.
    /// </summary>
    internal class LinuxTerminalFrontend : ITerminalFrontend
    {
        private readonly Pipe input = new Pipe();
        private readonly Pipe output = new Pipe();
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private Task? running;
        private InstanceLogger? instanceLogger;

        public LinuxTerminalFrontend()
        {
            ClientStream = new ClientPipeStream(input.Reader.AsStream(), output.Writer.AsStream());
            Input = input.Writer.AsStream();
            Output = output.Reader.AsStream();
        }

        public Stream ClientStream { get; }
        public Stream Input { get; }
        public Stream Output { get; }

        /// <summary>
        /// The returned task ends when the command has ended or Stop was called; Output is then at
        /// its end.
        /// </summary>
        public Task Start(TerminalConfiguration config)
        {
            return running = Task.Run(async () =>
            {
                var procMgr = new ProcessManager();
                procMgr.Initialize();
                try
                {
                    await new LinuxTerminal(procMgr).StartAsUser(
                        config.CommandLine,
                        config.Width,
                        config.Height,
                        ClientStream,
                        config.Impersonation,
                        cancellation.Token);
                }
                catch (Exception e)
                {
                    Log.WriteError("Start: terminal failed:");
                    Log.WriteException(e);
                }
                finally
                {
                    procMgr.Shutdown();
                    input.Reader.Complete();
                    output.Writer.Complete();
                    Log.WriteInfo("Start: terminal ended");
                }
            });
        }

        public void Stop()
        {
            cancellation.Cancel();
            running?.Wait();
        }

        private InstanceLogger Log => instanceLogger ??= new InstanceLogger(Debug.Log, this);

        /// <summary>
        /// The terminal's side of the two pipes: reads the input, writes the output.
        /// </summary>
        private class ClientPipeStream : Stream
        {
            private readonly Stream reader;
            private readonly Stream writer;

            public ClientPipeStream(Stream reader, Stream writer)
            {
                this.reader = reader;
                this.writer = writer;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public override int Read(byte[] buffer, int offset, int count) => reader.Read(buffer, offset, count);
            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => reader.ReadAsync(buffer, offset, count, cancellationToken);
            public override void Write(byte[] buffer, int offset, int count) => writer.Write(buffer, offset, count);
            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => writer.WriteAsync(buffer, offset, count, cancellationToken);
            public override void Flush() => writer.Flush();
            public override Task FlushAsync(CancellationToken cancellationToken) => writer.FlushAsync(cancellationToken);
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
