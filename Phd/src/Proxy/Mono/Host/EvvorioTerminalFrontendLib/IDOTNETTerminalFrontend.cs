/*
 * Byte-stream terminal contract for interop callers: Start opens a session for a console user with
 * a terminal size, then Read and Write move raw bytes until Stop; Read's buffer is marshalled as a
 * SAFEARRAY of bytes.
 */
using System.Runtime.InteropServices;
using Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux;

using Proxy.Mono.Utility.EvvorioLog;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib
{
    public interface IDOTNETTerminalFrontend
    {
        void Start(UInt64 consoleUser, Int32 terminalWidth, Int32 terminalHeight, Boolean canBeSystem);
        void Stop();
        Int32 Read([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] ref Byte[] data, Int32 offset, Int32 count);
        void Write(Byte[] data, Int32 offset, Int32 count);
    }
}
