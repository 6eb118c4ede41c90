/*
 * Wraps streams in LZ4 frame compression and decompression. The constructor flag selects
 * high-compression level L09_HC or the fast level L00_FAST for writing. Decoding reads data
 * written at either level.
 */
using K4os.Compression.LZ4.Streams;
using System.IO;

namespace Pelrifen.StateSpace
{
    public sealed class LZ4Compression : ICompressionAlgorithm
    {
        private readonly bool highCompression;

        public LZ4Compression(bool highCompression = false)
        {
            this.highCompression = highCompression;
        }

        public Stream WrapReadStream(Stream stream)
        {
            return LZ4Stream.Decode(stream);
        }

        public Stream WrapWriteStream(Stream stream)
        {
            return LZ4Stream.Encode(stream, new LZ4EncoderSettings { CompressionLevel = highCompression ? K4os.Compression.LZ4.LZ4Level.L09_HC : K4os.Compression.LZ4.LZ4Level.L00_FAST });
        }
    }
}
