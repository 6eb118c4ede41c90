/*
 * Packs a state index, an SCC-start flag and a mark flag into one ulong. The getters mask the
 * flags off, and the setters keep the flags while changing the index.
 */
using System;
using Pelrifen.StateSpace;
using static System.FormattableString;

namespace Pelrifen.ModelChecking
{
	public static partial class TopologicalSort
	{
		private struct TopoStateEntry
		{
			private const ulong SccStartBit = 1UL << 63; // Bit 63 (most significant)
			private const ulong MarkBit = 1UL << 62; // Bit 62
			private ulong entry; // Bits 61-0 are the state index

			public TopoStateEntry(long stateIndex)
			{
				entry = (ulong)stateIndex;
			}

			public long StateIndex
			{
				readonly get => (long)(entry & ~(SccStartBit | MarkBit));
				set
				{
					// The value is ORed in without masking, so it must be non-negative and below
					// 2^62, or it would set flag bits.
					entry = (entry & (SccStartBit | MarkBit)) | (ulong)value;
				}
			}

			public bool IsSccStart
			{
				readonly get => (entry & SccStartBit) != 0UL;
				set
				{
					if (value) MakeSccStart();
					else entry &= ~SccStartBit;
				}
			}

			public void MakeSccStart()
			{
				entry |= SccStartBit;
			}

			public bool IsMarked
			{
				readonly get => (entry & MarkBit) != 0UL;
				set
				{
					if (value) Mark();
					else entry &= ~MarkBit;
				}
			}

			public void Mark()
			{
				entry |= MarkBit;
			}

			public void Mark(long newStateIndex)
			{
				// Keeps only the SCC-start flag, then sets the mark and replaces the index in one
				// step.
				entry = (entry & SccStartBit) | MarkBit | (ulong)newStateIndex;
			}

			public override readonly string ToString()
			{
				return Invariant($"{(IsSccStart ? 'S' : '-')}{(IsMarked ? 'M' : '-')}{StateIndex}");
			}
		}
	}
}
