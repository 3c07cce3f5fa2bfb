/*
 * Abstracts a user identity that async work can run under; Clone copies it, optionally asking for
 * elevation, and TryToElevate requests raised rights.
 */
using Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib
{
    internal interface ITerminalImpersonation : IDisposable
    {
        ITerminalImpersonation Clone(bool elevated = false);
        Task RunImpersonatedAsync(Func<Task> func);
        Task<T> RunImpersonatedAsync<T>(Func<Task<T>> func);
        bool IsElevated { get; }
        void TryToElevate();
    }
}
