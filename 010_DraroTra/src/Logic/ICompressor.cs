using System.IO;
using System.Threading.Tasks;

namespace DraroTra.Logic
{
    public interface ICompressor
    {
        string EncodingType { get; }
        Task Compress(Stream source, Stream destination);
        Task Decompress(Stream source, Stream destination);
    }

    /// <summary>
    /// Base of the compressors: a subclass names its encoding token and makes the streams; copying
    /// through them is done here.
    /// </summary>
    public abstract class Compressor : ICompressor
    {
        public abstract string EncodingType { get; }
        public abstract Stream CreateCompressionStream(Stream output);
        public abstract Stream CreateDecompressionStream(Stream input);

        public async Task Compress(Stream source, Stream destination)
        {
            using (Stream compressed = CreateCompressionStream(destination))
            {
                await source.CopyToAsync(compressed);
            }
        }

        public async Task Decompress(Stream source, Stream destination)
        {
            using (Stream decompressed = CreateDecompressionStream(source))
            {
                await decompressed.CopyToAsync(destination);
            }
        }
    }
}
