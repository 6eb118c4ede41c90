/*
 * Treats caller-supplied unmanaged memory as a fixed-length array of bits, packed 64 per ulong,
 * with bit i at position i % 64 of block i / 64. The set never allocates or frees that memory, and
 * SizeOf gives the byte count a buffer needs for a given bit length. The range operations (copy,
 * fill, And, Or, Not, hash, compare, count) share one scheme. The partial first and last blocks
 * are edited through masks from GetFirstBlockPattern and GetLastBlockPattern, and the whole blocks
 * between them are handled a ulong or more at a time. Every range method checks that offset +
 * length fits within Length before touching memory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace Pelrifen.StateSpace
{
    public sealed unsafe class UnsafeBitSet
    {
        private const int Bits = sizeof(ulong) * 8;
        private const ulong AllOnes = 0xFFFFFFFFFFFFFFFF;
        /// <summary>
        /// The caller's buffer reinterpreted as ulongs; block k holds bits 64k through 64k + 63.
        /// </summary>
        private ulong* blocks;
        /// <summary>
        /// Number of valid bits. The buffer may extend past it to the end of the last ulong, but
        /// range checks use this value, not the buffer size.
        /// </summary>
        private long length;

        /// <summary>
        /// Stores the pointer without copying or clearing the buffer, so its existing contents
        /// become the initial bits. The buffer must hold at least SizeOf(length) bytes, because
        /// accesses reach block (length - 1) / 64.
        /// </summary>
        public UnsafeBitSet(byte* blocks, long length) {
            if (blocks == null) {
                throw new ArgumentNullException(nameof(blocks));
            }
            if (length < 0) {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            this.blocks = (ulong*)blocks;
            this.length = length;
        }
        /// <summary>
        /// Fills bits 0 through length - 1 with initialValue; padding bits past length in the last
        /// ulong keep their old contents.
        /// </summary>
        public UnsafeBitSet(byte* blocks, long length, bool initialValue) : this(blocks, length) {
            Clear(initialValue, 0, this.length);
        }

        #region Static Methods

        /// <summary>
        /// Bytes needed for length bits, rounded up to whole ulongs: 65 bits gives (65 + 63) / 64 * 8
        /// = 16 bytes.
        /// </summary>
        public static long SizeOf(long length) {
            return (length + 63) / 64 * 8; // 8 bits per byte, rounded up to nearest 64 bits = 64 bits per ulong
        }

        /// <summary>
        /// Reads one bit straight from a raw buffer with the indexer's layout, without building an
        /// instance and without checking index against any length.
        /// </summary>
        public static bool GetValue(byte* blocks, long index) {
            return (((ulong*)blocks)[index / Bits] & GetPattern(index % Bits)) != 0;
        }

        #endregion

        #region Accessing bits

        /// <summary>
        /// Does no bounds check, so index must lie in 0 through Length - 1. Example: index 70 reads
        /// block 1 with mask 1UL &lt;&lt; 6.
        /// </summary>
        public bool this[long index] {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return (blocks[index / Bits] & GetPattern(index % Bits)) != 0; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set {
                // Setting ORs in the one-bit mask and clearing ANDs with its complement, so the
                // other 63 bits of the block are left untouched.
                long block = index / Bits;
                ulong pattern = GetPattern(index % Bits);
                if (value) {
                    blocks[block] |= pattern; // set 1 bit
                }
                else {
                    blocks[block] &= ~pattern; // reset 1 bit
                }
            }
        }

        #endregion

        /// <summary>
        /// Copies bits offset through offset + length - 1 into the same positions of other, leaving
        /// other's bits outside that range unchanged; both sets must be at least offset + length
        /// bits long.
        /// </summary>
        public void CopyTo(UnsafeBitSet other, long offset, long length) {
            if (other == null) {
                throw new ArgumentNullException(nameof(other));
            }
            if (offset < 0) {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
            if (length < 0) {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            if (this.length < offset + length || other.length < offset + length) {
                throw new IndexOutOfRangeException();
            }
            long block = offset / Bits;
            long endBlock = (offset + length - 1) / Bits;
            if (block == endBlock) {
                ulong pattern = GetFirstBlockPattern(offset) & GetLastBlockPattern(offset, length);
                // Keeps other's bits outside the mask and takes this set's bits inside it.
                other.blocks[block] = (other.blocks[block] & ~pattern) | (blocks[block] & pattern);
            }
            else {
                ulong pattern = GetFirstBlockPattern(offset);
                other.blocks[block] = (other.blocks[block] & ~pattern) | (blocks[block] & pattern);
                block++;
                // Whole blocks strictly between the first and last are copied as raw bytes. When
                // endBlock is the very next block, size is zero and nothing moves here.
                long size = (endBlock - block) * sizeof(ulong);
                Buffer.MemoryCopy(blocks + block, other.blocks + block, size, size);
                pattern = GetLastBlockPattern(offset, length);
                other.blocks[endBlock] = (other.blocks[endBlock] & ~pattern) | (blocks[endBlock] & pattern);
            }
        }

        /// <summary>
        /// Sets every bit in the range to value. Example: offset 3, length 5 stays in block 0; the
        /// first mask keeps bits 3..63, the last mask AllOnes &gt;&gt; 56 keeps bits 0..7, and
        /// their intersection covers exactly bits 3..7.
        /// </summary>
        public void Clear(bool value, long offset, long length) {
            if (offset < 0) {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
            if (length < 0) {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            if (this.length < offset + length) {
                throw new IndexOutOfRangeException();
            }
            // Length zero returns early, since endBlock could otherwise land before block.
            if (length == 0) {
                return;
            }
            long block = offset / Bits;
            long endBlock = (offset + length - 1) / Bits;
            ulong lineValue = value ? 0xFFFFFFFFFFFFFFFF : 0x0000000000000000;
            if (block == endBlock) {
                ulong pattern = GetFirstBlockPattern(offset) & GetLastBlockPattern(offset, length);
                blocks[block] = (blocks[block] & ~pattern) | (lineValue & pattern);
            }
            else {
                ulong pattern = GetFirstBlockPattern(offset);
                blocks[block] = (blocks[block] & ~pattern) | (lineValue & pattern);
                block++;
                long size = (endBlock - block) * sizeof(ulong);
                // InitBlock takes a uint byte count, so a middle region larger than uint.MaxValue
                // bytes is filled in chunks of that size.
                const long blockSize = uint.MaxValue;
                var ptr = blocks + block;
                while (size > blockSize) {
                    // Filling with the low byte of lineValue (0xFF or 0x00) gives each ulong the
                    // same all-ones or all-zero value.
                    Unsafe.InitBlock(ptr, (byte)lineValue, uint.MaxValue);
                    size -= blockSize;
                    // The chunk size is not a multiple of 8, so the pointer advances through a
                    // byte pointer. Later chunks may start partway into a ulong, which a byte fill
                    // handles the same way.
                    ptr = (ulong*)((byte*)ptr + blockSize);
                }
                Unsafe.InitBlock(ptr, (byte)lineValue, (uint)size);
                pattern = GetLastBlockPattern(offset, length);
                blocks[endBlock] = (blocks[endBlock] & ~pattern) | (lineValue & pattern);
            }
        }

        #region Bitwise Boolean Operations

        /// <summary>
        /// Works over this set's full Length, so other must be at least as long.
        /// </summary>
        public void And(UnsafeBitSet other) {
            And(other, 0, length);
        }

        /// <summary>
        /// Intersects this set's range with the same range of other in place; bits outside the
        /// range, and the other set, are unchanged.
        /// </summary>
        public void And(UnsafeBitSet other, long offset, long length) {
            if (offset < 0) {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
            if (length < 0) {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            if (this.length < offset + length) {
                throw new IndexOutOfRangeException();
            }
            if (other.length < offset + length) {
                throw new IndexOutOfRangeException();
            }
            if (length == 0) {
                return;
            }
            long block = offset / Bits;
            long endBlock = (offset + length - 1) / Bits;
            if (block == endBlock) {
                ulong pattern = GetFirstBlockPattern(offset) & GetLastBlockPattern(offset, length);
                // ORing ~pattern into the operand makes it 1 outside the range, so those bits AND
                // with 1 and keep their value.
                blocks[block] &= other.blocks[block] | ~pattern;
            }
            else {
                ulong pattern = GetFirstBlockPattern(offset);
                blocks[block] &= other.blocks[block] | ~pattern;
                block++;
                // left and block advance together, so the pointer into this set and the index into
                // other stay on the same block.
                for (var left = blocks + block; left < blocks + endBlock; left++) {
                    *left &= *(other.blocks + block);
                    block++;
                }
                pattern = GetLastBlockPattern(offset, length);
                blocks[endBlock] &= other.blocks[endBlock] | ~pattern;
            }
        }

        public void Or(UnsafeBitSet other) {
            Or(other, 0, length);
        }

        /// <summary>
        /// Unions the same range of other into this set in place, with the same length checks as
        /// And.
        /// </summary>
        public void Or(UnsafeBitSet other, long offset, long length) {
            if (offset < 0) {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
            if (length < 0) {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            if (this.length < offset + length) {
                throw new IndexOutOfRangeException();
            }
            if (other.length < offset + length) {
                throw new IndexOutOfRangeException();
            }
            if (length == 0) {
                return;
            }
            long block = offset / Bits;
            long endBlock = (offset + length - 1) / Bits;
            if (block == endBlock) {
                ulong pattern = GetFirstBlockPattern(offset) & GetLastBlockPattern(offset, length);
                // Masking the operand with pattern makes it 0 outside the range, so those bits OR
                // with 0 and stay as they were.
                blocks[block] |= other.blocks[block] & pattern;
            }
            else {
                ulong pattern = GetFirstBlockPattern(offset);
                blocks[block] |= other.blocks[block] & pattern;
                block++;
                for (var left = blocks + block; left < blocks + endBlock; left++) {
                    *left |= *(other.blocks + block);
                    block++;
                }
                pattern = GetLastBlockPattern(offset, length);
                blocks[endBlock] |= other.blocks[endBlock] & pattern;
            }
        }

        public void Not() {
            Not(0, length);
        }

        /// <summary>
        /// Inverts the bits of the range in place.
        /// </summary>
        public void Not(long offset, long length) {
            if (offset < 0) {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
            if (length < 0) {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            if (this.length < offset + length) {
                throw new IndexOutOfRangeException();
            }
            if (length == 0) {
                return;
            }
            long block = offset / Bits;
            long endBlock = (offset + length - 1) / Bits;
            if (block == endBlock) {
                ulong pattern = GetFirstBlockPattern(offset) & GetLastBlockPattern(offset, length);
                // XOR with the mask flips only the bits inside the range; the middle blocks are
                // flipped whole with ~.
                blocks[block] ^= pattern;
            }
            else {
                ulong pattern = GetFirstBlockPattern(offset);
                blocks[block] ^= pattern;
                block++;
                for (var left = blocks + block; left < blocks + endBlock; left++) {
                    *left = ~*left;
                    block++;
                }
                pattern = GetLastBlockPattern(offset, length);
                blocks[endBlock] ^= pattern;
            }
        }

        #endregion

        #region Equality

        public override int GetHashCode() {
            return base.GetHashCode();
        }

        /// <summary>
        /// Folds each 64-bit block into 32 bits by XORing its high and low halves, then chains the
        /// blocks with hash = 31 * hash + folded, starting from a fixed seed. Edge blocks are
        /// masked first, so bits outside the range do not affect the result. unchecked lets the
        /// multiply wrap instead of throwing.
        /// </summary>
        public int GetHashCode(long offset, long length) {
            if (offset < 0) {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
            if (length < 0) {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            if (this.length < offset + length) {
                throw new IndexOutOfRangeException();
            }
            int hash = -876114004;
            long block = offset / Bits;
            long endBlock = (offset + length - 1) / Bits;
            if (block == endBlock) {
                ulong pattern = GetFirstBlockPattern(offset) & GetLastBlockPattern(offset, length);
                hash = unchecked(31 * hash + (int)((blocks[block] & pattern) >> 32 ^ (blocks[block] & pattern)));
            }
            else {
                ulong pattern = GetFirstBlockPattern(offset);
                hash = unchecked(31 * hash + (int)((blocks[block] & pattern) >> 32 ^ (blocks[block] & pattern)));
                block++;
                for (var left = blocks + block; left < blocks + endBlock; left++) {
                    hash = unchecked(31 * hash + (int)(*left >> 32 ^ *left));
                    block++;
                }
                pattern = GetLastBlockPattern(offset, length);
                hash = unchecked(31 * hash + (int)((blocks[endBlock] & pattern) >> 32 ^ (blocks[endBlock] & pattern)));
            }
            return hash;
        }

        public override bool Equals(object obj) {
            // A non-UnsafeBitSet becomes null here, and the overload then returns false.
            return Equals(obj as UnsafeBitSet);
        }

        /// <summary>
        /// Two sets of different Length are unequal even if their common bits match, and a null
        /// other gives false.
        /// </summary>
        public bool Equals(UnsafeBitSet other) {
            return other != null && length == other.length && Equals(other, 0, length);
        }

        /// <summary>
        /// Compares only the range, returning false at the first differing block; masks keep bits
        /// outside the range from counting. Unlike the one-argument overload, a null other throws.
        /// </summary>
        public bool Equals(UnsafeBitSet other, long offset, long length) {
            if (other == null) {
                throw new ArgumentNullException(nameof(other));
            }
            if (offset < 0) {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
            if (length < 0) {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            if (this.length < offset + length || other.length < offset + length) {
                throw new IndexOutOfRangeException();
            }
            long block = offset / Bits;
            long endBlock = (offset + length - 1) / Bits;
            if (block == endBlock) {
                ulong pattern = GetFirstBlockPattern(offset) & GetLastBlockPattern(offset, length);
                return (blocks[block] & pattern) == (other.blocks[block] & pattern);
            }
            else {
                ulong pattern = GetFirstBlockPattern(offset);
                if ((blocks[block] & pattern) != (other.blocks[block] & pattern)) {
                    return false;
                }
                block++;
                for (var left = blocks + block; left < blocks + endBlock; left++) {
                    if (*left != *(other.blocks + block)) {
                        return false;
                    }
                    block++;
                }
                pattern = GetLastBlockPattern(offset, length);
                return (blocks[endBlock] & pattern) == (other.blocks[endBlock] & pattern);
            }
        }

        #endregion

        #region Enumerating & Counting

        public long Length { get => length; }

        /// <summary>
        /// Lazily yields, in ascending order, each index whose bit is 0, testing one bit at a time
        /// against the live buffer.
        /// </summary>
        public IEnumerable<long> Zeros {
            get {
                for (long i = 0; i < length; i++) {
                    if (!this[i]) {
                        yield return i;
                    }
                }
            }
        }

        /// <summary>
        /// Yields the indexes of 1 bits in the same way as Zeros.
        /// </summary>
        public IEnumerable<long> Ones {
            get {
                for (long i = 0; i < length; i++) {
                    if (this[i]) {
                        yield return i;
                    }
                }
            }
        }

        public long OnesCount() {
            return OnesCount(0, length);
        }

        /// <summary>
        /// Counts set bits in the range by masking the edge blocks and summing HammingWeight for
        /// each block. Example: offset 60, length 10 takes bits 60..63 of block 0 and bits 0..5 of
        /// block 1, with no middle blocks.
        /// </summary>
        public long OnesCount(long offset, long length) {
            if (offset < 0) {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
            if (length < 0) {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            if (this.length < offset + length) {
                throw new IndexOutOfRangeException();
            }
            if (length == 0) {
                return 0;
            }
            long block = offset / Bits;
            long endBlock = (offset + length - 1) / Bits;
            if (block == endBlock) {
                return HammingWeight(blocks[block] & GetFirstBlockPattern(offset) & GetLastBlockPattern(offset, length));
            }
            else {
                long count = HammingWeight(blocks[block] & GetFirstBlockPattern(offset));
                for (ulong* pointer = blocks + block + 1; pointer < blocks + endBlock; pointer++) {
                    count += HammingWeight(*pointer);
                }
                count += HammingWeight(blocks[endBlock] & GetLastBlockPattern(offset, length));
                return count;
            }
        }

        /// <summary>
        /// Counts bits in parallel. The first step leaves each 2-bit pair holding its own count,
        /// the second sums pairs into 4-bit fields, and the third sums those into bytes.
        /// Multiplying by 0x0101...01 then adds all eight bytes into the top byte, which &gt;&gt;
        /// 56 extracts. Example: 0b1011 gives 3.
        /// </summary>
        private static int HammingWeight(ulong i) {
            i -= (i >> 1) & 0x5555555555555555;
            i = (i & 0x3333333333333333) + ((i >> 2) & 0x3333333333333333);
            return (int)((((i + (i >> 4)) & 0xF0F0F0F0F0F0F0F) * 0x101010101010101) >> 56);
        }

        #endregion

        #region ToString

        /// <summary>
        /// Lists bits from index 0 upward, one character each, with an index label in parentheses
        /// before every group of 8. For example, 10 bits with bits 0 and 9 set render as "(0)
        /// 10000000 (8) 01".
        /// </summary>
        public override string ToString() {
            var builder = new StringBuilder();
            for (long i = 0; i < length; i++) {
                if (i % sizeof(ulong) == 0) {
                    if (i != 0) {
                        builder.Append(' ');
                    }
                    builder.Append("(" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + ") ");
                }
                builder.Append(this[i] ? '1' : '0');
            }
            return builder.ToString();
        }

        #endregion

        #region Patterns

        /// <summary>
        /// Single-bit mask for a position 0..63 within one block.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static ulong GetPattern(long bit) {
            return 1UL << (int)bit;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static ulong GetFirstBlockPattern(long offset) {
            // Keeps bits from offset % 64 up to 63; offset 60 gives only the top four bits.
            return AllOnes << (int)(offset % Bits);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static ulong GetLastBlockPattern(long offset, long length) {
            // Keeps the low (offset + length) % 64 bits of the last block; subtraction binds
            // tighter than the shift. When the end falls on a block boundary the shift count is
            // 64, which C# masks to 0 for ulong, so the whole block is kept: offset 0, length 64
            // gives AllOnes.
            return AllOnes >> Bits - (int)((offset + length) % Bits);
        }

        #endregion
    }
}
