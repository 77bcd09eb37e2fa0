/*
 * Wraps a stream and delays each read and write so the total bytes since construction stay within
 * bytesPerSecond times the elapsed time. Every other member passes straight through to the inner
 * stream, and disposing the wrapper disposes the inner stream.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace DraroTra.Logic
{
    /// <summary>
    /// Passes reads and writes through to the inner stream, sleeping as needed so that no more than
    /// the given number of bytes per second go through. A rate of 0 or less means no limit.
    /// </summary>
    public class ThrottledStream : Stream
    {
        private readonly Stream _inner;
        private readonly long _bytesPerSecond;
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private long _bytes;

        public ThrottledStream(Stream inner, int bytesPerSecond)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _bytesPerSecond = bytesPerSecond;
        }

        private void Throttle(int count)
        {
            if (_bytesPerSecond <= 0 || count <= 0)
            {
                return;
            }
            _bytes += count;
            // The budget runs from the stopwatch start, not a sliding window. At 1000 bytes/s,
            // 5000 bytes in total are due at 5000 ms; at 3000 ms elapsed this sleeps 2000 ms. Idle
            // time earlier lets a later burst pass without sleeping.
            long dueMs = _bytes * 1000 / _bytesPerSecond;
            long waitMs = dueMs - _watch.ElapsedMilliseconds;
            if (waitMs > 0)
            {
                Thread.Sleep((int)Math.Min(waitMs, int.MaxValue));
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = _inner.Read(buffer, offset, count);
            // Counted after the read, by bytes actually returned; 0 at end of stream costs no
            // delay.
            Throttle(read);
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Writes wait before the data goes through.
            Throttle(count);
            _inner.Write(buffer, offset, count);
        }

        public override bool CanRead => _inner.CanRead;
        public override bool CanSeek => _inner.CanSeek;
        public override bool CanWrite => _inner.CanWrite;
        public override long Length => _inner.Length;
        public override long Position { get => _inner.Position; set => _inner.Position = value; }
        public override void Flush() => _inner.Flush();
        public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
        public override void SetLength(long value) => _inner.SetLength(value);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
