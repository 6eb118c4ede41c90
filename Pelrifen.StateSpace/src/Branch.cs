/*
 * Value type for one probabilistic branch: a probability paired with the index of its target
 * state. Equality compares both fields exactly. Ordering puts higher target indexes first and,
 * among equal targets, higher probabilities first.
 */
using System;

namespace Pelrifen.StateSpace
{
    public struct Branch
        : IEquatable<Branch>,
        IComparable<Branch>
    {
        public double Probability;
        public long TargetStateIndex;

        public Branch(double probability, long targetStateIndex)
        {
            this.Probability = probability;
            this.TargetStateIndex = targetStateIndex;
        }

        public override bool Equals(object obj)
        {
            return obj is Branch && Equals((Branch)obj);
        }

        public bool Equals(Branch other)
        {
            return other.Probability == this.Probability && other.TargetStateIndex == this.TargetStateIndex;
        }

        public override int GetHashCode()
        {
            // Combines the probability's hash with the low 32 bits of the target index, so equal
            // branches hash alike.
            return this.Probability.GetHashCode() * 37 + (int)this.TargetStateIndex;
        }

        public int CompareTo(Branch other)
        {
            if (this.TargetStateIndex != other.TargetStateIndex)
            {
                // The order is reversed: a larger target index sorts earlier, so a branch to 7
                // compared with a branch to 3 gives -1.
                return this.TargetStateIndex > other.TargetStateIndex ? -1 : 1;
            }
            else if (this.Probability > other.Probability)
            {
                return -1;
            }
            else if (this.Probability < other.Probability)
            {
                return 1;
            }

            return 0;
        }
    }
}
