// Stand-in for the host engine's clipboard libraries (Proxy.Mono.Common.EvvorioDataObject,
// EvvorioClipboard, Proxy.Mono.Host.PhProtocol): data objects of clipboard formats, and a clipboard
// message server over a viewer's TCP socket in place of the clipboard protocol. Each message is a
// 4-byte big-endian length and the bytes, both ways: the viewer's clipboard text in, the host's
// clipboard text (or a file's contents) out. The viewer's text is UTF-8 with "\n" line endings; in
// the data objects text is held as the clipboard formats hold it: "\r\n" line endings and a NUL at
// the end.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using Proxy.Mono.Common.EvvorioDataObject;
using Proxy.Mono.Transport.EvvorioNetClient;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Utility.EvvorioLog;
using static Proxy.Mono.Host.PhProtocol.ClipboardService;

namespace Proxy.Mono.Common.EvvorioDataObject
{
    public class FormatEtc
    {
        public uint format_;
        public string name_ = "";
        public uint aspect_;
        public uint tymed_;
        public uint size_;
        public byte[] data_;
        public int index_;
        public bool local_;
    }

    /// <summary>
    /// A drop-files list: UTF-16 file names, each ending in a NUL, the list ending in another.
    /// </summary>
    public class DropFiles
    {
        public string[] names;

        public static DropFiles GetDropFiles(byte[] data)
        {
            return new DropFiles { names = Encoding.Unicode.GetString(data).Split('\0', StringSplitOptions.RemoveEmptyEntries) };
        }
    }

    /// <summary>
    /// A clipboard data object: a list of formats, each with its data or, when delay rendered,
    /// without it until RenderDataViaDataset fetches it from the clipboard message server.
    /// </summary>
    public abstract class ProxyDataObject : IDisposable
    {
        public const uint CF_TEXT = 1;
        public const uint CF_UNICODETEXT = 13;

        protected List<FormatEtc> formats_ = new List<FormatEtc>();
        Proxy.Mono.Common.EvvorioClipboard.ClipboardMessageServer server_;

        protected static string[] ClipboardErrorSchema { get; } = { "message", "hresult" };

        protected static int GetFieldIndex(string[] schema, string fieldName) => Array.IndexOf(schema, fieldName);

        public IReadOnlyList<FormatEtc> Formats => formats_;

        public void AddFormat(FormatEtc fmtetc)
        {
            formats_.RemoveAll(f => f.format_ == fmtetc.format_ && f.index_ == fmtetc.index_);
            formats_.Add(fmtetc);
        }

        public void Dispose()
        {
        }

        FormatEtc Find(FormatEtc fmtetc) => formats_.Find(f => f.format_ == fmtetc.format_ && f.index_ == fmtetc.index_);

        public byte[] RetrieveData(FormatEtc fmtetc) => Find(fmtetc)?.data_;

        /// <summary>
        /// Offers the server's formats, without their data.
        /// </summary>
        public Task DelayRenderDataset(Proxy.Mono.Common.EvvorioClipboard.ClipboardMessageServer server)
        {
            server_ = server;
            foreach (FormatEtc offered in server.Dataset)
                AddFormat(new FormatEtc { format_ = offered.format_, name_ = FormatName(offered.format_), index_ = offered.index_, size_ = offered.size_ });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Fetches one delay-rendered format's data from the server.
        /// </summary>
        public Task RenderDataViaDataset(FormatEtc fmtetc)
        {
            FormatEtc source = server_?.Dataset.Find(f => f.format_ == fmtetc.format_ && f.index_ == fmtetc.index_);
            FormatEtc target = Find(fmtetc);
            if (source != null && target != null)
            {
                target.data_ = source.data_;
                target.size_ = (uint)(source.data_?.Length ?? 0);
            }
            return Task.CompletedTask;
        }

        public virtual InstanceLogger Log { get; } = new InstanceLogger(Proxy.Debug.Log);
        public virtual string FormatName(uint format) => format.ToString();
        public virtual object FormatValue(FormatEtc fmtetc) => fmtetc.data_;
        public virtual uint RegisterFormat(string formatName) => uint.MaxValue;
        public virtual uint FormatFromName(string format) => RegisterFormat(format);
        public abstract byte[] DataFromObject(uint format, object obj);
        public virtual int BeginEnumErrors() => 0;
        public virtual int EnumNextError(out Record record) { record = null; return 1; }
        public virtual int EndEnumErrors() => 0;
        public abstract int BeginEnumData(FormatEtc fmtetc);
        public virtual byte[] EnumNextData(int n) => null;
        public virtual int EndEnumData() => 0;
        protected abstract Stream GetWriteStreamForFile(string filename);
        protected virtual FileSystemInfo GetFileSystemInfo(string filename) => new FileInfo(filename);
        protected virtual Stream GetReadStreamForFile(string filename) => File.OpenRead(filename);
    }
}

namespace Proxy.Mono.Host.PhProtocol
{
    public class ClipboardService
    {
        public delegate void OnContentsChanged();

        /// <summary>
        /// What the clipboard protocol needs of the host.
        /// </summary>
        public interface ClipboardServices
        {
            event OnContentsChanged ContentsChanged;
            void EnableContentsChangedEvents(bool enable);
            bool GetClipboardProtocol(out TransportProtocols protocol, out int port);
            void SignalReverseConnection(string reference);
            ProxyDataObject CreateDataObject();
            Task<ProxyDataObject> CaptureLocalClipboard();
            Task<int> GetClientClipboard(Proxy.Mono.Common.EvvorioClipboard.ClipboardMessageServer server);
            int StopClipboard();
        }
    }
}

namespace Proxy.Mono.Common.EvvorioClipboard
{
    /// <summary>
    /// The clipboard of one viewer connection.
    /// </summary>
    public class ClipboardMessageServer
    {
        const int FileChunkSize = 4096;
        readonly NetworkStream stream_;
        readonly object writeLock_ = new object();

        public ClipboardMessageServer(NetworkStream stream)
        {
            stream_ = stream;
        }

        public ProxyDataObject DataObject { get; set; }
        public bool DataObjectUsesMessageServer { get; set; }

        /// <summary>
        /// The formats of the viewer's last clipboard, with their data.
        /// </summary>
        public List<FormatEtc> Dataset { get; } = new List<FormatEtc>();

        internal async Task RunAsync(ClipboardServices services)
        {
            byte[] header = new byte[4];
            while (await stream_.ReadAtLeastAsync(header, 4, false) == 4)
            {
                byte[] message = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
                if (await stream_.ReadAtLeastAsync(message, message.Length, false) < message.Length)
                    break;
                string text = Encoding.UTF8.GetString(message).Replace("\r\n", "\n").Replace("\n", "\r\n") + "\0";
                Proxy.Debug.Log.WriteInfo("ClipboardMessageServer: viewer clipboard of {0} characters", text.Length);
                Dataset.Clear();
                foreach (var (format, encoding) in new[] { (ProxyDataObject.CF_UNICODETEXT, Encoding.Unicode), (ProxyDataObject.CF_TEXT, Encoding.ASCII) })
                {
                    byte[] data = encoding.GetBytes(text);
                    Dataset.Add(new FormatEtc { format_ = format, data_ = data, size_ = (uint)data.Length });
                }
                await services.GetClientClipboard(this);
            }
        }

        internal void Send(byte[] message)
        {
            lock (writeLock_)
            {
                byte[] header = new byte[4];
                BinaryPrimitives.WriteInt32BigEndian(header, message.Length);
                stream_.Write(header);
                stream_.Write(message);
            }
        }

        /// <summary>
        /// Sends the host clipboard's text, or the contents of its file, to the viewer.
        /// </summary>
        internal void DrawHostClipboard(ProxyDataObject data)
        {
            FormatEtc text = data.Formats.FirstOrDefault(f => f.format_ == ProxyDataObject.CF_UNICODETEXT)
                ?? data.Formats.FirstOrDefault(f => f.format_ == ProxyDataObject.CF_TEXT);
            if (text?.data_ != null)
                Send(Encoding.UTF8.GetBytes(((string)data.FormatValue(text)).TrimEnd('\0').Replace("\r\n", "\n")));

            foreach (FormatEtc file in data.Formats.Where(f => data.FormatName(f.format_) == "FileContents").ToList())
            {
                int hr = data.BeginEnumData(file);
                if (hr != 0)
                {
                    Proxy.Debug.Log.WriteError("ClipboardMessageServer: BeginEnumData failed 0x{0:X8}", hr);
                    continue;
                }
                using (var contents = new MemoryStream())
                {
                    while (contents.Length < file.size_)
                    {
                        byte[] chunk = data.EnumNextData((int)Math.Min(FileChunkSize, file.size_ - contents.Length));
                        if (chunk == null || chunk.Length == 0)
                            break;
                        contents.Write(chunk);
                    }
                    data.EndEnumData();
                    Send(contents.ToArray());
                }
            }

            data.BeginEnumErrors();
            while (data.EnumNextError(out Record error) == 0)
                Proxy.Debug.Log.WriteError("ClipboardMessageServer: host clipboard error {0}", string.Join(", ", error.Fields.Values));
            data.EndEnumErrors();
        }
    }

    /// <summary>
    /// The clipboard servers of the connected viewers, and the host's clipboard services.
    /// </summary>
    public class ClipboardMessageServerManager
    {
        public static ClipboardMessageServerManager Instance { get; } = new ClipboardMessageServerManager();

        readonly List<ClipboardMessageServer> servers_ = new List<ClipboardMessageServer>();

        /// <summary>
        /// Handed in by the program at start.
        /// </summary>
        public ClipboardServices Services { get; set; }

        public void EnableContentsChangedEvents(bool enable)
        {
            Services?.EnableContentsChangedEvents(enable);
        }

        public void Serve(NetworkStream stream)
        {
            var server = new ClipboardMessageServer(stream);
            lock (servers_)
                servers_.Add(server);
            Task.Run(async () =>
            {
                try
                {
                    await server.RunAsync(Services);
                }
                catch (Exception e)
                {
                    Proxy.Debug.Log.WriteException(e);
                }
                lock (servers_)
                    servers_.Remove(server);
                stream.Dispose();
                // The viewer's clipboard ends with its connection.
                Services?.StopClipboard();
            });
        }

        /// <summary>
        /// Captures the host clipboard and draws it on every connected viewer.
        /// </summary>
        public void DrawHostClipboard()
        {
            ProxyDataObject data = Services?.CaptureLocalClipboard().Result;
            if (data == null)
            {
                Proxy.Debug.Log.WriteInfo("ClipboardMessageServerManager.DrawHostClipboard: no host clipboard to draw");
                return;
            }
            List<ClipboardMessageServer> servers;
            lock (servers_)
                servers = servers_.ToList();
            foreach (var server in servers)
                server.DrawHostClipboard(data);
        }
    }
}
