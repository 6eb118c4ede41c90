/*
 * Packs a message into an LZ4-compressed byte array and unpacks it again. A message starts with
 * offset bytes that the writer leaves zero for the caller. Next comes the uncompressed length as
 * four bytes in BitConverter's byte order, followed by the LZ4 block. Reading checks this layout
 * before it hands a reader to the callback.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.IO;
using K4os.Compression.LZ4;

namespace Pelrifen.Simulation
{
  internal static class RemoteCommunication
  {
    public static Byte[] WriteCompressedMessage(int offset, Action<BinaryWriter> writeContent)
    {
      // marshall content
      Byte[] content;
      using (var ms = new MemoryStream())
      {
        using (var writer = new BinaryWriter(ms))
        {
          writeContent(writer);
        }
        content = ms.ToArray();
      }
      // compress and encode length of uncompressed output
      int uncompressedLength = content.Length;
      int maximumOutputSize = LZ4Codec.MaximumOutputSize(content.Length);
      // The buffer is sized for the worst case and then trimmed to the real compressed length,
      // e.g. 100 compressed bytes at offset 8 give a 112-byte message.
      var result = new byte[maximumOutputSize + offset + 4];
      int compressedLength = LZ4Codec.Encode(content, 0, content.Length, result, offset + 4, maximumOutputSize, LZ4Level.L00_FAST);
      Array.Copy(BitConverter.GetBytes(uncompressedLength), 0, result, offset, 4);
      Array.Resize(ref result, compressedLength + offset + 4);
      return result;
    }

    public static void ReadCompressedMessage(Byte[] message, int offset, Action<BinaryReader> readContent)
    {
      // Wraps the generic overload with a callback that returns null.
      ReadCompressedMessage<object>(message, offset, reader =>
      {
        readContent(reader);
        return null;
      });
    }

    public static T ReadCompressedMessage<T>(Byte[] message, int offset, Func<BinaryReader, T> readContent)
    {
      // unpack compressed message
      if (message == null)
        throw new ArgumentNullException(nameof(message));
      // The offset must leave room for the four-byte length.
      if (offset < 0 || offset > message.Length - 4)
        throw new InvalidDataException();
      int uncompressedLength = BitConverter.ToInt32(message, offset);
      int compressedLength = message.Length - (offset + 4);
      // an LZ4 block never expands to more than 255 times its compressed size
      if (uncompressedLength < 0 || uncompressedLength > (long)compressedLength * 255)
        throw new InvalidDataException();
      var data = new Byte[uncompressedLength];
      int decodedLength = LZ4Codec.Decode(message, offset + 4, compressedLength, data, 0, uncompressedLength);
      if (decodedLength != uncompressedLength)
        throw new InvalidDataException();
      using (var ms = new MemoryStream(data, false))
      {
        using (var reader = new BinaryReader(ms))
        {
          return readContent(reader);
        }
      }
    }
  }
}
