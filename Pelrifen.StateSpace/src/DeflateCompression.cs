/*
 * Wraps streams in Deflate compression, using the level chosen at construction for writing. Both
 * wrappers are created without leaveOpen, so disposing a wrapper also closes the underlying
 * stream.
 */
using System.IO;
using System.IO.Compression;

namespace Pelrifen.StateSpace
{
    public sealed class DeflateCompression : ICompressionAlgorithm
    {
        private readonly CompressionLevel compressionLevel;

        public DeflateCompression(CompressionLevel compressionLevel = CompressionLevel.Optimal)
        {
            this.compressionLevel = compressionLevel;
        }

        /// <summary>
        /// Decompression does not depend on the level that was used to compress the data.
        /// </summary>
        public Stream WrapReadStream(Stream stream)
        {
            return new DeflateStream(stream, CompressionMode.Decompress);
        }

        public Stream WrapWriteStream(Stream stream)
        {
            return new DeflateStream(stream, compressionLevel);
        }
    }
}
