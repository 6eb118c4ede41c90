/*
 * A fixed-length set of bits packed eight to a byte, least significant bit first, so index i lives
 * at bit i % 8 of block i / 8. It supports per-bit access, in-place Not, And and Or, range tests
 * with All and None, and enumeration of set or clear indexes. It is written to a BinaryWriter and
 * read back through the BinaryReader constructor. Not, Resize and the filling constructor clear
 * the unused high bits of the last block, so Equals and GetHashCode compare whole bytes.
 */
using Pelrifen.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Pelrifen.Exploration
{
	public sealed class BitSet : IEquatable<BitSet>, IBinarySerializable
	{
		/// <summary>
		/// Bits per block; every index is split into block = index / Bits and bit = index % Bits.
		/// </summary>
		private const int Bits = 8;
		private const byte AllOnes = 0xff;

		private long length;
		/// <summary>
		/// Holds ceil(length / 8) bytes; the high bits of the last block past length are left at
		/// zero by the methods that rewrite it.
		/// </summary>
		private byte[] blocks;

		public BitSet (long length)
		{
			if (length <= 0)
				throw new ArgumentOutOfRangeException ("length");

			this.length = length;
			// Rounds up, so a length of 10 needs (10 + 7) / 8 = 2 blocks.
			blocks = new byte[(length + Bits - 1) / Bits];
		}

		public BitSet (long length, bool initialValue)
		{
			if (length <= 0)
				throw new ArgumentOutOfRangeException ("length");

			this.length = length;
			blocks = new byte[(length + Bits - 1) / Bits];

			if (initialValue) {
				for (long i = 0; i < blocks.Length - 1; ++i)
					blocks [i] = AllOnes;
				// Subtraction binds tighter than the shift, so the mask keeps only the used bits:
				// length 10 gives (9 % 8) + 1 = 2 used bits, and 0xff >> 6 = 0x03.
				blocks [blocks.Length - 1] = (byte)(AllOnes >> Bits - (int)(((length - 1) % Bits) + 1));
			}
		}

		public BitSet (BitSet other)
		{
			length = other.length;
			blocks = new byte[other.blocks.Length];
			Array.Copy (other.blocks, blocks, other.blocks.Length);
		}

		/// <summary>
		/// Reads the layout that Serialize writes: the Int64 length, then the block array.
		/// </summary>
		public BitSet (BinaryReader reader)
		{
			length = reader.ReadInt64 ();
			blocks = BinarySerializable.DeserializeByteArray (reader);
		}

		public void Serialize (BinaryWriter writer)
		{
			writer.Write (length);
			BinarySerializable.Serialize (writer, blocks);
		}

		public void Deserialize (BinaryReader reader)
		{
			throw new InvalidOperationException ();
		}

		public void Resize (long newLength)
		{
			var subHeap = blocks;
			blocks = new byte[(newLength + Bits - 1) / Bits];
			// Copies the overlap; when growing, the added blocks start at zero.
			Array.Copy (subHeap, blocks, Math.Min (subHeap.Length, blocks.Length));
			// When shrinking to 10 bits, 0xff >> (8 - 2) = 0x03 clears the dropped bits of the new
			// last block.
			if (newLength % Bits != 0)
				blocks [blocks.Length - 1] &= (byte)(AllOnes >> (int)(Bits - newLength % Bits));
			length = newLength;
		}

		public bool this [long index] {
			get {
				var blockIndex = index / Bits;
				var bitMask = (1u << (int)(index % Bits));
				return (blocks [blockIndex] & bitMask) != 0;
			}
			set {
				var blockIndex = index / Bits;
				var bitMask = (byte)(1 << (int)(index % Bits));

				if (value)
					blocks [blockIndex] |= bitMask;
				else
					blocks [blockIndex] &= (byte)~bitMask;
			}
		}

		public void Not ()
		{
			for (long i = 0; i < blocks.Length; ++i)
				blocks [i] = (byte)~blocks [i];
			// Inverting also sets the unused high bits, so they are masked back to zero here.
			if (length % Bits != 0)
				blocks [blocks.Length - 1] &= (byte)(AllOnes >> (int)(Bits - length % Bits));
		}

		/// <summary>
		/// Works block by block; other must have at least as many blocks as this set.
		/// </summary>
		public void And (BitSet other)
		{
			for (long i = 0; i < blocks.Length; ++i)
				blocks [i] &= other.blocks [i];
		}

		public void Or (BitSet other)
		{
			for (long i = 0; i < blocks.Length; ++i)
				blocks [i] |= other.blocks [i];
		}

		public void Clear ()
		{
			Array.Clear (blocks, 0, blocks.Length);
		}

		public bool All ()
		{
			return All (0, length - 1);
		}

		/// <summary>
		/// Tests the inclusive range firstIndex..lastIndex, checking partial first and last blocks
		/// with masks and whole blocks in between.
		/// </summary>
		public bool All (long firstIndex, long lastIndex)
		{
			long firstBlock = firstIndex / Bits;
			long lastBlock = lastIndex / Bits;

			if (firstBlock == lastBlock) {
				// For indexes 3 through 5: (0xff << 3) & (0xff >> 2) gives 0x38, bits 3 to 5.
				var mask = (byte)((AllOnes << (int)(firstIndex % Bits)) & (AllOnes >> (Bits - (int)(lastIndex % (Bits) + 1))));
				return (blocks [firstBlock] & mask) == mask;
			}

			var firstMask = (byte)((AllOnes << (int)(firstIndex % Bits)));
			if ((blocks [firstBlock] & firstMask) != firstMask)
				return false;

			++firstBlock;
			for (; firstBlock < lastBlock; ++firstBlock) {
				if (blocks [firstBlock] != AllOnes)
					return false;
			}

			var lastMask = (byte)((AllOnes >> (Bits - (int)(lastIndex % (Bits) + 1))));
			return (blocks [lastBlock] & lastMask) == lastMask;
		}

		public bool None ()
		{
			return None (0, length - 1);
		}

		/// <summary>
		/// Mirror of All: true only if every bit in the inclusive range is clear.
		/// </summary>
		public bool None (long firstIndex, long lastIndex)
		{
			long firstBlock = firstIndex / Bits;
			long lastBlock = lastIndex / Bits;

			if (firstBlock == lastBlock)
				return (byte)(blocks [firstBlock] & ((AllOnes << (int)(firstIndex % Bits)) & (AllOnes >> (Bits - (int)(lastIndex % (Bits) + 1))))) == 0;

			if ((byte)(blocks [firstBlock] & ((AllOnes << (int)(firstIndex % Bits)))) != 0)
				return false;

			++firstBlock;
			for (; firstBlock < lastBlock; ++firstBlock) {
				if (blocks [firstBlock] != 0)
					return false;
			}

			return (byte)(blocks [lastBlock] & ((AllOnes >> (Bits - (int)(lastIndex % (Bits) + 1))))) == 0;
		}

		public long Length {
			get { return length; }
		}

		public IEnumerable<int> Zeros {
			get {
				for (int i = 0; i < length; ++i) {
					if (!this [i])
						yield return i;
				}
			}
		}

		public IEnumerable<int> Ones {
			get {
				for (int i = 0; i < length; ++i) {
					if (this [i])
						yield return i;
				}
			}
		}

		public long Size {
			// Counts 8 bytes for the length plus one byte per block.
			get { return 8 + blocks.Length; }
		}

		public override int GetHashCode ()
		{
			int hash = length.GetHashCode ();

			foreach (var block in blocks)
				hash = hash * 0x1F + block;

			return hash;
		}

		public override bool Equals (object obj)
		{
			return Equals (obj as BitSet);
		}

		public bool Equals (BitSet other)
		{
			if (other == null)
				return false;
			return length == other.length && blocks.FastEquals (other.blocks);
		}

		/// <summary>
		/// Lists bits from index 0 upward, so bits 0 and 1 set in a length-4 set give "[1100]".
		/// </summary>
		public override string ToString ()
		{
			var builder = new StringBuilder ();

			builder.Append ('[');
			for (long i = 0; i < length; ++i)
				builder.Append (this [i] ? '1' : '0');
			builder.Append (']');

			return builder.ToString ();
		}
	}
}
