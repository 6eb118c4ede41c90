/*
 * Contract for types that write themselves to, and read themselves from, a binary stream.
 */
using System.IO;

namespace Pelrifen.Exploration {
    public interface IBinarySerializable {
        void Serialize(BinaryWriter writer);
        void Deserialize(BinaryReader reader);
    }
}
