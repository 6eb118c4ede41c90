using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Pelrifen.Exploration
{
	/// <summary>
	/// Implements a simple bit set.
	/// </summary>
	sealed public class BitSet : IEquatable<BitSet>, IBinarySerializable
	{
		private int length;
		private byte[] blocks;

		/// <summary>
		/// Creates a bit set.
		/// </summary>
		/// <param name="length">Initial length.</param>
		public BitSet(int length)
		{
			// A length of zero would make All and None index a block at -1.
			if (length <= 0) throw new ArgumentOutOfRangeException("length");

			this.length = length;
			// Rounds up to whole bytes; e.g. length 9 needs 2 blocks, length 8 needs 1.
			this.blocks = new byte[(length + Bits - 1) / Bits];
		}

		/// <summary>
		/// Creates a bit set.
		/// </summary>
		/// <param name="length">Initial length.</param>
		/// <param name="initialValue">The initial value.</param>
		public BitSet(int length, bool initialValue)
		{
			if (length <= 0) throw new ArgumentOutOfRangeException("length");

			this.length = length;
			this.blocks = new byte[(length + Bits - 1) / Bits];

			if (initialValue)
			{
				for (int i = 0; i < blocks.Length - 1; i++)
				{
					blocks[i] = AllOnes;
				}

				// Only the low bits up to length are set in the last block, so All and None see no
				// stray ones; e.g. length 10 gives (9 % 8 + 1) = 2 bits, 0xFF >> 6 = 0x03.
				blocks[blocks.Length - 1] = (byte)(AllOnes >> (Bits - ((length - 1) % Bits + 1)));
			}
		}

		/// <summary>
		/// Creates a copy of another bit set.
		/// </summary>
		/// <param name="other">The other bit set.</param>
		public BitSet(BitSet other)
		{
			length = other.length;
			blocks = new byte[other.blocks.Length];

			Array.Copy(other.blocks, blocks, other.blocks.Length);
		}

		/// <summary>
		/// Deserializes a bit set.
		/// </summary>
		/// <param name="reader">The reader from which the bit set should be deserialized.</param>
		public BitSet(BinaryReader reader)
		{
			// Length comes before the blocks, matching the order Serialize writes.
			length = reader.ReadInt32();
			blocks = BinarySerializable.DeserializeByteArray(reader);
		}

		/// <summary>
		/// Serializes this instance.
		/// </summary>
		/// <param name="writer">The writer to which this instance should be serialized.</param>
		public void Serialize(BinaryWriter writer)
		{
			writer.Write(length);
			BinarySerializable.Serialize(writer, blocks);
		}

		/// <summary>
		/// Deserializes this instance.
		/// </summary>
		/// <param name="reader">The reader from which this instance should be deserialized.</param>
		public void Deserialize(BinaryReader reader)
		{
			// Instances are read only through the BinaryReader constructor.
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Resizes this instance to the given new length.
		/// </summary>
		/// <param name="newLength">The new length.</param>
		public void Resize(int newLength)
		{
			this.length = newLength;
			// Shrinking keeps old bits beyond the new length inside the last block, and growing
			// adds zero blocks.
			Array.Resize(ref blocks, (length + Bits - 1) / Bits);
		}

		/// <summary>
		/// Sets or gets the value at the given index.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <returns>The value at the index.</returns>
		public bool this[int index]
		{
			get
			{
				int block = index / Bits;
				// Bit i lives in block i / 8 at position i % 8; e.g. index 11 is bit 3 of block 1.
				// Indices up to the end of the last block do not throw, even past length.
				uint offset = 1U << (index % Bits);
				return (blocks[block] & offset) != 0;
			}
			set
			{
				int block = index / Bits;
				byte offset = (byte)(1 << (index % Bits));

				if (value)
				{
					blocks[block] |= offset;
				}
				else
				{
					blocks[block] &= (byte)~offset;
				}
			}
		}

		/// <summary>
		/// Bitwise negation.
		/// </summary>
		public void Not()
		{
			for (int i = 0; i < blocks.Length; i++)
			{
				// Also flips the unused high bits of the last block; they are cleared again below.
				blocks[i] = (byte)~blocks[i];
			}
			if (length % Bits != 0) blocks[blocks.Length - 1] &= (byte)(AllOnes >> (Bits - length % Bits));
		}

		/// <summary>
		/// Bitwise and.
		/// </summary>
		/// <param name="other">The other bit set.</param>
		public void And(BitSet other)
		{
			for (int i = 0; i < blocks.Length; i++)
			{
				// Walks this set's blocks, so other must have at least as many blocks.
				blocks[i] = (byte)(blocks[i] & other.blocks[i]);
			}
		}

		/// <summary>
		/// Bitwise or.
		/// </summary>
		/// <param name="other">The other bit set.</param>
		public void Or(BitSet other)
		{
			for (int i = 0; i < blocks.Length; i++)
			{
				blocks[i] = (byte)(blocks[i] | other.blocks[i]);
			}
		}

		/// <summary>
		/// Clears all bits.
		/// </summary>
		public void Clear()
		{
			Array.Clear(blocks, 0, blocks.Length);
		}

		/// <summary>
		/// Checks that all bits are set.
		/// </summary>
		/// <returns>True if all bits are set.</returns>
		public bool All()
		{
			// Full-range check over indices 0 to length - 1.
			return All(0, length - 1);
		}

		/// <summary>
		/// Checks that all bits between the <paramref name="firstIndex"/> and <paramref name="lastIndex"/> are set.
		/// </summary>
		/// <param name="firstIndex">The first index.</param>
		/// <param name="lastIndex">The last index.</param>
		/// <returns>
		/// True if all bits between the indices are set.
		/// </returns>
		public bool All(int firstIndex, int lastIndex)
		{
			int firstBlock = firstIndex / Bits;
			int lastBlock = lastIndex / Bits;

			if (firstBlock == lastBlock)
			{
				// Both ends in one block: mask is the overlap of bits from firstIndex upward and
				// bits up to lastIndex; e.g. indices 2..5 give 0xFC & 0x3F = 0x3C. Bits outside the
				// range are ignored.
				byte mask = (byte)((AllOnes << (firstIndex % Bits)) & (AllOnes >> (Bits - (lastIndex % Bits + 1))));
				return (blocks[firstBlock] & mask) == mask;
			}
			else
			{
				// Bits of the first block below firstIndex are ignored.
				byte firstMask = (byte)(AllOnes << (firstIndex % Bits));
				if ((blocks[firstBlock] & firstMask) != firstMask) return false;
				firstBlock++;

				for (; firstBlock < lastBlock; firstBlock++)
				{
					if (blocks[firstBlock] != AllOnes) return false;
				}

				// Bits of the last block above lastIndex are ignored.
				byte lastMask = (byte)(AllOnes >> (Bits - (lastIndex % Bits + 1)));
				return (blocks[lastBlock] & lastMask) == lastMask;
			}
		}

		/// <summary>
		/// Checks that no bit is set.
		/// </summary>
		/// <returns>True if no bit is set.</returns>
		public bool None()
		{
			return None(0, length - 1);
		}

		/// <summary>
		/// Checks that no bit between the <paramref name="firstIndex"/> and <paramref name="lastIndex"/> is set.
		/// </summary>
		/// <param name="firstIndex">The first index.</param>
		/// <param name="lastIndex">The last index.</param>
		/// <returns>True if no bit between the indices are set.</returns>
		public bool None(int firstIndex, int lastIndex)
		{
			int firstBlock = firstIndex / Bits;
			int lastBlock = lastIndex / Bits;

			if (firstBlock == lastBlock)
			{
				// Unlike All, only bits inside the mask are tested; bits outside the range are
				// ignored.
				return (blocks[firstBlock] & ((AllOnes << (firstIndex % Bits)) & (AllOnes >> (Bits - (lastIndex % Bits + 1))))) == 0;
			}
			else
			{
				if ((blocks[firstBlock] & (AllOnes << (firstIndex % Bits))) != 0) return false;
				firstBlock++;

				for (; firstBlock < lastBlock; firstBlock++)
				{
					if (blocks[firstBlock] != 0) return false;
				}

				return (blocks[lastBlock] & (AllOnes >> (Bits - (lastIndex % Bits + 1)))) == 0;
			}
		}

		/// <summary>
		/// Gets the length.
		/// </summary>
		public int Length { get { return length; } }

		/// <summary>
		/// Returns an enumerable of the indices of all bits that are not set.
		/// </summary>
		public IEnumerable<int> Zeros
		{
			get
			{
				for (int i = 0; i < length; i++)
				{
					if (!this[i]) yield return i;
				}
			}
		}

		/// <summary>
		/// Returns an enumerable of the indices of all bits that are set.
		/// </summary>
		public IEnumerable<int> Ones
		{
			get
			{
				for (int i = 0; i < length; i++)
				{
					if (this[i]) yield return i;
				}
			}
		}

		/// <summary>
		/// Gets the hash code.
		/// </summary>
		/// <returns>The hash code.</returns>
		public override int GetHashCode()
		{
			int result = length.GetHashCode();

			foreach (byte block in blocks)
			{
				// Length is mixed in first so sets with equal blocks but different lengths tend to
				// hash apart.
				result = result * 31 + block;
			}

			return result;
		}

		/// <summary>
		/// Checks if this instance equals another object.
		/// </summary>
		/// <param name="obj">Another bit set.</param>
		/// <returns>True if both instances are equal.</returns>
		public override bool Equals(object obj)
		{
			return Equals(obj as BitSet);
		}

		/// <summary>
		/// Checks if this instance equals another bit set.
		/// </summary>
		/// <param name="other">Another bit set.</param>
		/// <returns>True if both instances are equal.</returns>
		public bool Equals(BitSet other)
		{
			// Compares length and blocks.
			return other != null && length == other.length && ArrayExtensions.FastEquals(blocks, other.blocks);
		}

		/// <summary>
		/// Returns a string representation of this bit set.
		/// </summary>
		/// <returns>A string representation of this bit set.</returns>
		public override string ToString()
		{
			StringBuilder builder = new StringBuilder("[");

			for (int i = 0; i < length; i++)
			{
				builder.Append(this[i] ? "1" : "0");
			}

			builder.Append("]");

			return builder.ToString();
		}

		/// <summary>
		/// Blocks are bytes, so every index split uses 8 bits per block.
		/// </summary>
		private const int Bits = 8;
		private const byte AllOnes = 0xFF;
	}
}
