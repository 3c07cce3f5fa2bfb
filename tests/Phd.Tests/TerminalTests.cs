using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Proxy.Mono.Host.EvvorioTerminalFrontendLib;

namespace Phd.Tests;

public class TerminalTests
{
    // Commands whose output differs from their echo: "he''llo" prints hello.
    const string Commands = "echo he''llo; id -u; stty size\nexit\n";

    [Fact]
    public void ViewerGetsARootShellWhenNobodyIsLoggedInAndTheConnectionClosesWithIt()
    {
        using var daemon = new Daemon().Started();
        using var viewer = OpenTerminal(daemon);

        viewer.Write(Encoding.ASCII.GetBytes(Commands));
        string output = ReadToEnd(viewer, 20);

        // A "# " prompt shows a root shell.
        Assert.Contains("# ", output);
        // The pty turns each newline into \r\n; stty size prints rows then columns.
        Assert.Matches(@"hello\r\n0\r\n24 80\r\n", output);
    }

    [Fact]
    public async Task ConsoleUserGetsTheirLoginShell()
    {
        using var daemon = new Daemon().Started();
        await using var agent = await TestAgent.Start(daemon, "nobody");
        using var viewer = OpenTerminal(daemon);

        // nobody's login shell is nologin: it says so and ends, and the connection with it.
        string output = ReadToEnd(viewer, 20);

        Assert.Contains("This account is currently not available", output);
    }

    [Fact]
    public void ViewerThatDisconnectsFirstLeavesNoShell()
    {
        using var daemon = new Daemon().Started();
        var viewer = OpenTerminal(daemon);

        // The arithmetic keeps the echoed command line from matching PID=\d+, so only the shell's
        // output does.
        viewer.Write(Encoding.ASCII.GetBytes("echo PID=$(( $$ + 0 ))\n"));
        int pid = int.Parse(ReadUntil(viewer, @"PID=(\d+)\r", 20).Groups[1].Value);
        Assert.True(Directory.Exists($"/proc/{pid}"));
        // Closed while the shell is still running.
        viewer.Dispose();

        Daemon.Until(() => !Directory.Exists($"/proc/{pid}"), 10, "the shell to end");
    }

    [Fact]
    public void FrontendRefusesTheSystemAccountUnlessAllowedAndUnknownUsers()
    {
        // Start takes uid, columns, rows and a flag; uid 0 is refused unless the flag allows it,
        // and a uid with no account is an argument error.
        Assert.Throws<UnauthorizedAccessException>(() => new DOTNETTerminalFrontend().Start(0, 80, 24, false));
        Assert.Throws<ArgumentException>(() => new DOTNETTerminalFrontend().Start(3999999999, 80, 24, true));
    }

    [Fact]
    public async Task FrontendShellHasTheSizeItStartedWithAndItsPtyPairIsClosedAtTheEnd()
    {
        int ptysBefore = OpenPtyMasters();
        var frontend = new DOTNETTerminalFrontend();
        // 132 columns and 43 rows, so stty size must print "43 132".
        frontend.Start(0, 132, 43, true);

        byte[] input = Encoding.ASCII.GetBytes("stty size\nexit\n");
        frontend.Write(input, 0, input.Length);
        var output = new StringBuilder();
        var reading = Task.Run(() =>
        {
            byte[] data = new byte[4096];
            int count;
            while ((count = frontend.Read(ref data, 0, data.Length)) > 0)
                output.Append(Encoding.UTF8.GetString(data, 0, count));
        });

        // Read returns 0 when the shell has ended.
        await reading.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Matches(@"[\r\n]43 132\r\n", output.ToString());
        // Equal counts of pty masters held by this process show the pair was closed.
        Assert.Equal(ptysBefore, OpenPtyMasters());
    }

    static NetworkStream OpenTerminal(Daemon daemon)
    {
        var client = new TcpClient("127.0.0.1", daemon.ViewerPort);
        // The deadline in the readers is checked only after Read returns, so this timeout is what
        // ends a silent connection.
        client.ReceiveTimeout = 20000;
        var stream = client.GetStream();
        stream.WriteByte(3);
        return stream;
    }

    static string ReadToEnd(NetworkStream stream, int seconds)
    {
        var output = new StringBuilder();
        byte[] buffer = new byte[4096];
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        int count;
        while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.Append(Encoding.UTF8.GetString(buffer, 0, count));
            // Checked only after a read returns, so a silent stream is ended by the socket's
            // receive timeout instead.
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The terminal did not end: " + output);
        }
        return output.ToString();
    }

    static Match ReadUntil(NetworkStream stream, string pattern, int seconds)
    {
        var output = new StringBuilder();
        byte[] buffer = new byte[4096];
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        Match match;
        // The whole output so far is searched each time, so a match split across two reads is
        // still found.
        while (!(match = Regex.Match(output.ToString(), pattern)).Success)
        {
            int count = stream.Read(buffer, 0, buffer.Length);
            // A closed connection before a match is a failure too.
            if (count == 0 || DateTime.UtcNow > deadline)
                throw new TimeoutException("No " + pattern + " in: " + output);
            output.Append(Encoding.UTF8.GetString(buffer, 0, count));
        }
        return match;
    }

    static int OpenPtyMasters()
    {
        // Each pty master opened by this process shows up as a descriptor linked to /dev/ptmx.
        return new DirectoryInfo("/proc/self/fd").GetFileSystemInfos().Count(fd => fd.LinkTarget == "/dev/ptmx");
    }
}
