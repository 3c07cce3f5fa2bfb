/*
 * Internal frontend contract: Start runs a configured session asynchronously, Stop ends it, and
 * ClientStream carries its bytes.
 */
using Proxy.Mono.Utility.EvvorioLog;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib
{
    internal interface ITerminalFrontend
    {
        Task Start(TerminalConfiguration config);
        void Stop();

        Stream ClientStream { get; }
    }
}
