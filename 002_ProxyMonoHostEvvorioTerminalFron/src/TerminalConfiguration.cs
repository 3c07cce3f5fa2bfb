using Proxy.Mono.Utility.EvvorioLog;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib
{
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
