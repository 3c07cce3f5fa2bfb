using Proxy.Mono.Utility.EvvorioLog;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib
{
    /// <summary>
    /// What a terminal frontend starts: the command line, run as a user on a terminal of the given
    /// size.
    /// </summary>
    internal class TerminalConfiguration
    {
        public string CommandLine { get; set; } = "";
        public int Width { get; set; }
        public int Height { get; set; }
        public ITerminalImpersonation Impersonation { get; set; }
    }

    internal enum CsiResult
    {
        Success,    // Complete valid sequence found
        Incomplete, // More data needed
        Invalid     // Invalid/unknown sequence
    }

    internal enum EntityType
    {
        Symbol, // for things like ? @ =
        Number, // for 12;34 5;6;
    }
}
