/*
 * Packs a transition's branch count into the top 20 bits and the index of its first branch into
 * the low 44 bits of one 64-bit word, the same layout State uses.
 */
namespace Pelrifen.StateSpace
{
    public struct Transition
    {
        private ulong branchCountAndIndex;

        public Transition(int branchCount, long branchIndex)
        {
            this.branchCountAndIndex = (ulong)branchCount << 44 | (ulong)branchIndex;
        }

        public int BranchCount
        {
            get { return (int)(branchCountAndIndex >> 44); }
            set { branchCountAndIndex = (ulong)value << 44 | branchCountAndIndex & 0xFFFFFFFFFFF; }
        }

        public long BranchIndex
        {
            get { return (long)(branchCountAndIndex & 0xFFFFFFFFFFF); }
            // Setting the index keeps the count bits, so the value must fit in 44 bits, below
            // 2^44.
            set { branchCountAndIndex = branchCountAndIndex & 0xFFFFF00000000000 | (ulong)value; }
        }
    }
}
