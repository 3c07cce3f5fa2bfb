using Grpc.Core;
using Proxy.Mono.Common.EvvorioClipboard;
using Proxy.Mono.Common.EvvorioDataObject;
using Proxy.Mono.Host.PhProtocol;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.EvvorioNetClient;
using Proxy.Mono.Utility.EvvorioCom;
using Proxy.Mono.Utility.EvvorioLog;
using System;
using System.IO;
using System.Threading.Tasks;

using static Proxy.Mono.Host.PhProtocol.ClipboardService;

namespace Phd
{
    /// <summary>
    /// Host Interface required by protocol for clipboard events
    /// Implementation for phd clipboard based on grpc client
    /// </summary>
    public class ClipboardServicesForPhd : ClipboardServices
    {
        private ServiceHost _serviceHost;

        public ClipboardServicesForPhd(ServiceHost services)
        {
            _serviceHost = services;

            critsec_ = new EvvorioCriticalSection();
        }

        public Task<int> DelayRenderDataObject(ProxyDataObject dobj)
        {
            throw new NotImplementedException();
        }

        public event OnContentsChanged ContentsChanged;

        /// <summary>
        /// This is async void, so callers cannot wait for the agent to apply the change and never
        /// see a failure from it.
        /// </summary>
        public async void EnableContentsChangedEvents(bool enable)
        {
          Log.WriteInfo(0x80000000ul, "EnableContentsChangedEvents({0})", enable);

            await _serviceHost.phcls.EnableContentsChangedEvents(enable);
        }

        /// <summary>
        /// Nothing happens when no handler is subscribed. Handlers run synchronously on the thread
        /// that delivered the notification.
        /// </summary>
        private void HandleChangeCount()
        {
            if (ContentsChanged is not null)
            {
                Log.WriteInfo(0x80000000ul, "ClipboardServicesForPhd received change notifcation from agent");

                ContentsChanged?.Invoke();
            }
        }

        /// <summary>
        /// Clipboard always uses TCP, whatever other protocols are enabled. If TCP is absent or
        /// disabled, this returns false with None and port -1.
        /// </summary>
        public bool GetClipboardProtocol(out TransportProtocols protocol, out int port)
        {
            protocol = TransportProtocols.None;
            port = -1;

            bool result = false;

            // Forcing TCP for Clipboard
            ProtocolDescriptor tcp = Settings.Instance.Protocols.ByName("TCP");
            if (tcp is not null && tcp.IsEnabled == true)
            {
                protocol = TransportProtocols.TCP;
                port = tcp.Port;
                result = true;
            }

            return result;
        }

        public void SignalReverseConnection(string reference)
        {
            Proxy.Mono.Host.PhServer.Server.Instance.SignalReverseConnection(reference);
        }

        /// <summary>
        /// Return a ph clipboard implementation
        /// </summary>
        /// <returns></returns>
        public ProxyDataObject CreateDataObject()
        {
            return new ProxyDataObjectForPhd(this);
        }

        /// <summary>
        /// Used for caching the local clipboard contents
        /// </summary>
        /// <returns></returns>
        public async Task<ProxyDataObject> CaptureLocalClipboard()
        {
            Log.WriteInfo(0x80000000ul, "CaptureLocalClipboard caching local contents");

            return await _serviceHost.phcls.CaptureLocalClipboard().ConfigureAwait(false);
        }

        /// <summary>
        /// Triggered when the guestagent has changed and has a non local clipboard
        /// cache the clipboard right away so that we can actually display the contents
        /// </summary>
        /// <param name="clsmsgserver"></param>
        /// <returns></returns>
        public async Task<int> GetClientClipboard(ClipboardMessageServer clsmsgserver)
        {
            Log.WriteInfo(0x80000000ul, "GetClientClipboard about to retrieve remote formats");

            ProxyDataObjectForPhd phdobj = new(this);

            await phdobj.DelayRenderDataset(clsmsgserver).ConfigureAwait(false);

            // Setup the delay rendering to replace the ProxyDataObject with the actual connection
            await _serviceHost.phcls.DelayRenderDataObject(clsmsgserver, phdobj).ConfigureAwait(false);

            clsmsgserver.DataObject = phdobj;
            clsmsgserver.DataObjectUsesMessageServer = true;

            return 0;
        }

        /// <summary>
        /// Free resources 
        /// </summary>
        /// <returns></returns>
        public int StopClipboard()
        {
          _serviceHost.phcls.ActiveMessageServer = null;

          return 0;
        }

		public async Task<System.IO.FileSystemInfo> GetFileSystemInfo(string filename)
		{
			return await _serviceHost.phcls.GetFileSystemInfo(filename);
		}

		public async Task<Stream> GetReadStreamForFile(string filename)
		{
			return await _serviceHost.phcls.GetReadStreamForFile(filename);
		}

		InstanceLogger instanceLogger;
		private EvvorioCriticalSection critsec_;

		/// <summary>
		/// Created on first use and bound to this instance.
		/// </summary>
		private InstanceLogger Log
		{
			get
			{
				if (instanceLogger is null)
					instanceLogger = new InstanceLogger(Proxy.Debug.Log, this);

				return instanceLogger;
			}
		}
    }
}
