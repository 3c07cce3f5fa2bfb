/*
 * Proxy data object that gets file information and read streams by blocking on the clipboard
 * services' asynchronous calls. DataFromObject and FormatFromName always throw
 * NotSupportedException.
 */
using System;
using System.IO;
using Google.Protobuf;
using Proxy.Mono.Common.EvvorioClipboard;

namespace Phd
{
    // Adapter that lets the proxy data object read file information and file contents through the clipboard services

    public class ProxyDataObjectForPhd : ProxyDataObjectForMacHost
    {
        ClipboardServicesForPhd _clipboardServices;

        public override byte[] DataFromObject(uint format, object obj)
        {
            throw new NotSupportedException();
        }

        public override uint FormatFromName(string format)
        {
            throw new NotSupportedException();
        }

        public ProxyDataObjectForPhd(ClipboardServicesForPhd services)
        {
            _clipboardServices = services;
        }

        protected override Proxy.Mono.Common.EvvorioClipboard.ProxyFileSystemInfo GetFileSystemInfo(string filename)
        {
            // Blocks on Result. The as cast gives null when the returned object is not a
            // ProxyFileSystemInfo.
            return _clipboardServices.GetFileSystemInfo(filename).Result as Proxy.Mono.Common.EvvorioClipboard.ProxyFileSystemInfo;
        }

        protected override Stream GetReadStreamForFile(string filename)
        {
            // Blocks until the services return the stream, and the caller owns it from then on.
            return _clipboardServices.GetReadStreamForFile(filename).Result;
        }
    }
}
