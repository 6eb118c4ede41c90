/*
 * Lets an implementation wrap a stream separately for reading and for writing.
 */
using System.IO;

namespace Pelrifen.StateSpace
{
    public interface ICompressionAlgorithm
    {

        Stream WrapReadStream(Stream stream);

        Stream WrapWriteStream(Stream stream);

    }
}
