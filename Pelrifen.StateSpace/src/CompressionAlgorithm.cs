/*
 * Provides a pass-through compression algorithm as the shared Uncompressed instance. Both wrap
 * methods return the given stream itself, so disposing the wrapper disposes the underlying stream.
 */
using System.IO;
using System.IO.Compression;

namespace Pelrifen.StateSpace
{
    public static class CompressionAlgorithm
    {
        private sealed class NoCompression : ICompressionAlgorithm
        {
            public Stream WrapReadStream(Stream stream)
            {
                return stream;
            }

            public Stream WrapWriteStream(Stream stream)
            {
                return stream;
            }
        }

        public static readonly ICompressionAlgorithm Uncompressed = new NoCompression();
    }
}
