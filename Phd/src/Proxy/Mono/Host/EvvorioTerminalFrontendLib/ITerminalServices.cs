/*
 * Terminal I/O services: read one character asynchronously, write text, and report the terminal's
 * size.
 */
namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib
{
    internal interface ITerminalServices
    {
        Task<char> GetChar();
        Task WriteOutput(string text);
        int TerminalWidth { get; }
        int TerminalHeight { get; }
    }
}
