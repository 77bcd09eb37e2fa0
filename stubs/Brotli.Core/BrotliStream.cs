// Stand-in for Brotli.NET's BrotliStream: the compression is done by the served BrotliSharpLib.
using System.IO;
using System.IO.Compression;

namespace Brotli
{
    public class BrotliStream : BrotliSharpLib.BrotliStream
    {
        public BrotliStream(Stream baseStream, CompressionMode mode, bool leaveOpen) : base(baseStream, mode, leaveOpen) { }
        public BrotliStream(Stream baseStream, CompressionMode mode) : base(baseStream, mode, false) { }

        /// <summary>Quality 0 (fastest) to 11 (smallest).</summary>
        public void SetQuality(uint quality) { base.SetQuality((int)quality); }
    }
}
