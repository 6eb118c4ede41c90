/*
 * Contract for types that write themselves to, and read themselves from, binary streams.
 */
using System.IO;

namespace Pelrifen.Exploration
{
    public interface IBinarySerializable
    {
        void Serialize(BinaryWriter writer);
        void Deserialize(BinaryReader reader);
    }
}
