/*
 * Provides one Compressor subclass per HTTP content coding (gzip, deflate, br and zstd), each
 * returning its token through EncodingType and building wrapper streams for compression and
 * decompression. CompressionHandler matches the token against Accept-Encoding entries and writes
 * it into Content-Encoding. Every compression stream here leaves its output stream open, so
 * disposing the wrapper, which writes the final block, does not close the buffer that the caller
 * reads afterwards.
 */
using System.IO;
using System.IO.Compression;
using Brotli;
using ZstdSharp;

namespace DraroTra.Logic
{
    public class GZipCompressor : Compressor
    {
        private const string GZipEncoding = "gzip";

        public override string EncodingType
        {
            get
            {
                return GZipCompressor.GZipEncoding;
            }
        }

        public override Stream CreateCompressionStream(Stream output)
        {
            return new GZipStream(
                output,
                CompressionMode.Compress,
                true);
        }

        /// <summary>
        /// Passing false for leaveOpen means disposing the returned stream also closes the input.
        /// </summary>
        public override Stream CreateDecompressionStream(Stream input)
        {
            return new GZipStream(
                input,
                CompressionMode.Decompress,
                false);
        }
    }

    public class DeflateCompressor : Compressor
    {
        private const string DeflateEncoding = "deflate";

        public override string EncodingType
        {
            get
            {
                return DeflateCompressor.DeflateEncoding;
            }
        }

        public override Stream CreateCompressionStream(Stream output)
        {
            return new DeflateStream(
                output,
                CompressionMode.Compress,
                true);
        }

        public override Stream CreateDecompressionStream(Stream input)
        {
            return new DeflateStream(
                input,
                CompressionMode.Decompress,
                false);
        }
    }

    public class BrotliCompressor : Compressor
    {
        private const string BrotliEncoding = "br";

        public override string EncodingType
        {
            get
            {
                return BrotliCompressor.BrotliEncoding;
            }
        }

        public override Stream CreateCompressionStream(Stream output)
        {
            // This BrotliStream comes from the Brotli namespace imported above, which exposes
            // SetQuality; Brotli quality runs from 0 to 11.
            var stream = new BrotliStream(output, CompressionMode.Compress, true);
            // Lower for performance at the expense of compression quality
            stream.SetQuality(4);
            return stream;
        }

        public override Stream CreateDecompressionStream(Stream input)
        {
            return new BrotliStream(
                input,
                CompressionMode.Decompress,
                false);
        }
    }

    public class ZstdCompressor : Compressor
    {
        private const string ZstdEncoding = "zstd";
        public override string EncodingType => ZstdEncoding;

        public override Stream CreateCompressionStream(Stream output)
        {
            // Default compression level.
            int compressionLevel = 3;

            // Size of the internal buffer in bytes; the decompression stream below uses the same
            // 4096.
            int bufferSize = 4096;

            return new ZstdSharp.CompressionStream(output, compressionLevel, bufferSize, true);
        }

        public override Stream CreateDecompressionStream(Stream input)
        {
            return new ZstdSharp.DecompressionStream(input, 4096, true, false);
        }
    }
}
