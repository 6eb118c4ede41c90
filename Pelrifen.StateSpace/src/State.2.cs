/*
 * Packs a state's transition count and first-transition index into one 64-bit word, kept beside
 * its exit rate, which is NaN unless one is given.
 */
namespace Pelrifen.StateSpace
{
    public struct State
    {
        private ulong transitionCountAndIndex;
        public double ExitRate;

        public State(int transitionCount, long transitionIndex, double exitRate = double.NaN)
        {
            // The count takes the top 20 bits and the index the low 44 bits, so count 3 and index
            // 5 give (3 << 44) | 5.
            this.transitionCountAndIndex = (ulong)transitionCount << 44 | (ulong)transitionIndex;
            this.ExitRate = exitRate;
        }

        public int TransitionCount
        {
            get { return (int)(transitionCountAndIndex >> 44); }
            set { transitionCountAndIndex = (ulong)value << 44 | transitionCountAndIndex & 0xFFFFFFFFFFF; }
        }

        public long TransitionIndex
        {
            get { return (long)(transitionCountAndIndex & 0xFFFFFFFFFFF); }
            set { transitionCountAndIndex = transitionCountAndIndex & 0xFFFFF00000000000 | (ulong)value; }
        }
    }
}
