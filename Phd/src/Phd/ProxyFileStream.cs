/*
 * Read-only, forward-only Stream over a gRPC file stream, reading and closing through
 * ServiceHost.phcls. A critical section serializes Read and Close. Once the handle is cleared, by
 * Close or by a failed read, later reads return 0 and further closes do nothing. Seeking,
 * position, flushing and writing throw NotSupportedException.
 */
using Proxy.Mono.Utility.EvvorioCom;
using System;
using System.IO;

namespace Phd
{
    public class ProxyFileStream : Stream
    {
        private gRPCFileStream? _gRPCFileStream;
        private ServiceHost? _services;
        /// <summary>
        /// Guards _gRPCFileStream so a Read never uses a handle that Close is releasing.
        /// </summary>
        private EvvorioCriticalSection _crit;

        public ProxyFileStream(ServiceHost services, gRPCFileStream stream)
        {
            Proxy.Debug.Log.WriteInfo(2147483648, "ProxyFileStream[{0}]: constructed for stream id {1}", this, stream?.Id);
            _services = services;
            _gRPCFileStream = stream;
            _crit = new EvvorioCriticalSection();
        }

        public override void Close()
        {
            using (SimpleLock lck = new SimpleLock(ref _crit, true))
            {
                if (_gRPCFileStream != null)
                {
                    Proxy.Debug.Log.WriteInfo(2147483648, "ProxyFileStream[{0}]: Closed stream id {1}", this, _gRPCFileStream.Id);
                    _services.phcls.CloseFileStream(_gRPCFileStream);
                    // Clearing the handle makes a second Close a no-op, so the remote stream is
                    // closed only once.
                    _gRPCFileStream = null;
                }
            }
        }

        public override bool CanRead
        {
            get
            {
                return true;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return false;
            }
        }

        public override long Length { get; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Stays 0 when the stream is already closed, which callers treat as end of stream.
            int nResult = 0;
            using (SimpleLock lck = new SimpleLock(ref _crit, true))
            {
                if (_gRPCFileStream != null)
                {
                    // Blocks on the asynchronous read. A negative count signals an error, while 0
                    // or more is the number of bytes placed at buffer[offset].
                    nResult = _services.phcls.ReadFromFileStream(_gRPCFileStream, buffer, offset, count).Result;
                    if (nResult < 0)
                    {
                        Proxy.Debug.Log.WriteInfo(2147483648, "ProxyFileStream[{0}]: Read of stream id {1} returned error", this, _gRPCFileStream?.Id);
                        // The remote stream is closed and the handle cleared before throwing, so
                        // later reads return 0 rather than failing again.
                        _services.phcls.CloseFileStream(_gRPCFileStream);
                        _gRPCFileStream = null;
                        throw new IOException("Read from the agent's file stream failed");
                    }
                }
            }
            return nResult;
        }

        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Flush()
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
