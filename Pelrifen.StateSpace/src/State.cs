/*
 * Packs exploration records into single 64-bit integers that are serialized as they are. State
 * keeps a 20-bit transition count above a 44-bit transition index. Transition and Branch each hold
 * one long, and Branch splits its target into a 32-bit partition number in the high half and a
 * 32-bit index within that partition in the low half.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Pelrifen.Exploration;

namespace Pelrifen.StateSpace {
	public struct State: IBinarySerializable {		
		private ulong transitionCountAndIndex;

		public State(long transitionCount, long transitionIndex) {
			// Nothing is masked, so the index must lie in 0..2^44-1 and the count in 0..2^20-1.
			// For example, count 3 and index 5 pack to 0x300000000005.
			transitionCountAndIndex = (ulong) (transitionCount << 44 | transitionIndex);
		}

		public readonly void Serialize(BinaryWriter writer) {
			writer.Write(transitionCountAndIndex);
		}

		public void Deserialize(BinaryReader reader) {
			transitionCountAndIndex = reader.ReadUInt64();
		}

		public int TransitionCount {
			readonly get {
				return (int) (transitionCountAndIndex >> 44);
			}
			set {
				// Replaces only the top 20 bits and keeps the low 44 bits of the index.
				transitionCountAndIndex = (ulong) value << 44 | transitionCountAndIndex & 0xFFFFFFFFFFFUL;
			}
		}

		public long TransitionIndex {
			readonly get {
				return (long) (transitionCountAndIndex & 0xFFFFFFFFFFFUL);
			}
			set {
				transitionCountAndIndex = (transitionCountAndIndex & ~0xFFFFFFFFFFFUL) | (ulong) value;
			}
		}
	}
	
	public struct Transition: IBinarySerializable {		
		public long BranchIndex;

		public Transition(long branchIndex) {
			BranchIndex = branchIndex;
		}

		public readonly void Serialize(BinaryWriter writer) {
			writer.Write(BranchIndex);
		}

		public void Deserialize(BinaryReader reader) {
			BranchIndex = reader.ReadInt64();
		}

		public static implicit operator long(Transition t) {
			return t.BranchIndex;
		}

		public static implicit operator Transition(long bi) {
			return new Transition(bi);
		}
	}
	
	public struct Branch: IBinarySerializable {
		public long TargetStateIndex;

		public Branch(long targetStateIndex) {
			TargetStateIndex = targetStateIndex;
		}

		public readonly void Serialize(BinaryWriter writer) {
			writer.Write(TargetStateIndex);
		}

		public void Deserialize(BinaryReader reader) {
			TargetStateIndex = reader.ReadInt64();
		}

		public Branch(int targetStatePartition, int targetStateIndexInPartition) {
			// The uint cast stops a negative index from sign-extending over the partition bits.
			// Partition 2 with index 7 gives 0x0000000200000007.
			TargetStateIndex = (((long) targetStatePartition) << 32) | (uint) targetStateIndexInPartition;
		}

		public int TargetStatePartition {
			readonly get {
				return (int) (TargetStateIndex >> 32);
			}
			set {
				TargetStateIndex = ((long) value << 32) | (TargetStateIndex & 0xffffffff);
			}
		}

		public int TargetStateIndexInPartition {
			readonly get {
				return (int) (TargetStateIndex & 0xffffffff);
			}
			set {
				TargetStateIndex = (TargetStateIndex & ~0xffffffffL) | (uint) value;
			}
		}
	}
}
