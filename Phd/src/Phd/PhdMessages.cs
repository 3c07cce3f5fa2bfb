using System;
using Google.Protobuf;
using Proxy.Mono.Common.EvvorioClipboard;
using Proxy.Mono.Common.EvvorioDataObject;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Transport.EvvorioNetClient;

//
// Hand-written parts of the messages generated from protos/PhdMessages.proto.
//
namespace Phd
{
    public sealed partial class FyiMedControlIdMessage
    {
        /// <summary>
        /// Each Guid is sent as the 16 bytes from Guid.ToByteArray, copied into a new ByteString.
        /// </summary>
        public FyiMedControlIdMessage(WireProtocolFyiControlIdEventArgs ev) : this()
        {
            ControlId = ev.ControlId;
            ControlIdGuid = ByteString.CopyFrom(ev.ControlIdGuid.ToByteArray());
            IsGuid = ev.IsGuid;
        }
    }

    public sealed partial class ViewerJointMessage
    {
        public ViewerJointMessage(string gateway, WireProtocolViewerEnteredJointArgs viewer, HostApplicationType applicationType) : this()
        {
            // Generated protobuf string setters reject null, so every string that may be null is
            // replaced with "" first.
            Gateway = gateway ?? "";
            AppIdIsGuid = viewer.AppIdIsGuid;
            AppIdI64 = viewer.AppId_I64;
            AppIdGuid = ByteString.CopyFrom(viewer.AppId_Guid.ToByteArray());
            TypeFlags = viewer.TypeFlags;
            WksId = ByteString.CopyFrom(viewer.WksId.ToByteArray());
            ProcessId = ByteString.CopyFrom(viewer.ProcessId.ToByteArray());
            DisplayName = viewer.DisplayName ?? "";
            AuthenticatedName = viewer.AuthenticatedName ?? "";
            Protocol = viewer.Protocol ?? "";
            Address = viewer.Address ?? "";
            AppType = ConvertApplicationType(applicationType);
        }

        /// <summary>
        /// Only RC and RemoteControlClient map to RemoteControl; every other value maps to None.
        /// </summary>
        public static gRPCHostApplicationType ConvertApplicationType(HostApplicationType applicationType)
        {
            switch (applicationType)
            {
                case HostApplicationType.RC:
                case HostApplicationType.RemoteControlClient:
                    return gRPCHostApplicationType.RemoteControl;
                default:
                    return gRPCHostApplicationType.None;
            }
        }
    }

    public sealed partial class gRPCFormatEtc
    {
        /// <summary>
        /// The unsigned fields are carried as signed ints. In an unchecked context the casts keep
        /// the bit pattern, so 0xFFFFFFFF is sent as -1 and comes back as 4294967295. An empty Data
        /// becomes null here.
        /// </summary>
        public static implicit operator FormatEtc(gRPCFormatEtc g)
        {
            return new FormatEtc
            {
                format_ = (uint)g.Format,
                name_ = g.Name,
                aspect_ = (uint)g.Aspect,
                tymed_ = (uint)g.Tymed,
                size_ = (uint)g.Size,
                data_ = g.Data.IsEmpty ? null : g.Data.ToByteArray(),
                index_ = g.Index,
                local_ = g.Local
            };
        }

        /// <summary>
        /// A null name_ or data_ is sent as empty, so a null and an empty byte array both come back
        /// as null.
        /// </summary>
        public static implicit operator gRPCFormatEtc(FormatEtc f)
        {
            return new gRPCFormatEtc
            {
                Format = (int)f.format_,
                Name = f.name_ ?? "",
                Aspect = (int)f.aspect_,
                Tymed = (int)f.tymed_,
                Size = (int)f.size_,
                Data = f.data_ != null ? ByteString.CopyFrom(f.data_) : ByteString.Empty,
                Index = f.index_,
                Local = f.local_
            };
        }
    }

    public sealed partial class gRPCDataObject
    {
        /// <summary>
        /// The data object is made with the clipboard services handed to the engine's clipboard
        /// manager.
        /// </summary>
        public static implicit operator ProxyDataObjectForPhd(gRPCDataObject g)
        {
            // The as-cast passes null when the registered clipboard services are of a different
            // type.
            ProxyDataObjectForPhd d = new ProxyDataObjectForPhd(ClipboardMessageServerManager.Instance.Services as ClipboardServicesForPhd);
            foreach (gRPCFormatEtc f in g.Formats)
                d.AddFormat(f);
            return d;
        }

        /// <summary>
        /// Formats are copied in their existing order.
        /// </summary>
        public static implicit operator gRPCDataObject(ProxyDataObjectForPhd d)
        {
            gRPCDataObject g = new gRPCDataObject();
            foreach (FormatEtc f in d.Formats)
                g.Formats.Add((gRPCFormatEtc)f);
            return g;
        }
    }
}
