/*
 * Presents a series of streams from a provider as one read-only stream, fetching the next stream
 * only when the current one is exhausted and disposing each exhausted stream. Length and seeking
 * are not supported; Position counts the bytes returned so far.
 */
using System;
using System.IO;

namespace Zendedex.Agent.FileInventory.DirectoryHashing
{
    /// <summary>
    /// A read-only, forward-only stream of the streams the provider hands out one after the other,
    /// until it returns null. Each stream is disposed once read to its end.
    /// </summary>
    internal sealed class StreamConcatenator : Stream
    {
        private readonly IConcatenationStreamProvider _provider;
        private Stream _current;
        private bool _done;
        private long _position;

        public StreamConcatenator(IConcatenationStreamProvider provider)
        {
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => _position;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // A zero count returns 0 without asking the provider for a stream.
            while (!_done && count > 0)
            {
                if (_current == null)
                {
                    // Once the provider returns null, _done stays set and later reads return 0
                    // without calling it again.
                    _current = _provider.GetNextStream();
                    if (_current == null)
                    {
                        _done = true;
                        break;
                    }
                }

                // A read never spans two streams: the first non-zero read is returned as is.
                // Example: streams of 3 and 5 bytes read with count 10 return 3, then 5, then 0.
                int read = _current.Read(buffer, offset, count);
                if (read > 0)
                {
                    _position += read;
                    return read;
                }

                // A zero read means the current stream is at its end, so it is disposed and the
                // loop asks for the next.
                _current.Dispose();
                _current = null;
            }
            return 0;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// After disposal _done is set, so a later Read returns 0 and never fetches another stream.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _current?.Dispose();
                _current = null;
                _done = true;
            }
            base.Dispose(disposing);
        }
    }
}
