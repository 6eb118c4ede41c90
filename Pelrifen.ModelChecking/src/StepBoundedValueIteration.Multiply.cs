using System.Runtime.CompilerServices;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking
{
    public static partial class StepBoundedValueIteration
    {
        /// <summary>
        /// The expected value of a transition: the sum over its branches of probability times the
        /// value of the target state. The branches run up to the next transition's first branch.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void Multiply(Transition* transitions, long transition, Branch* branches, double* probabilities, double* values, out double value)
        {
            value = 0;
            for (long b = transitions[transition].BranchIndex, bEnd = transitions[transition + 1].BranchIndex; b < bEnd; b++)
                value += probabilities[b] * values[branches[b].TargetStateIndex];
        }
    }
}
