/*
 * Two plain data holders that carry settings and expression indices for a partial-exploration
 * model checker. Mode defaults to simulation, the half width to 0.001, and UnifPlusKappa to 0.1.
 */
using Pelrifen.Automaton;
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Serialization;
using Pelrifen.StateSpace;
using System.IO;
using System.Numerics;

namespace Pelrifen.ModelChecking
{
    internal static class PartialMAModelChecker
    {
        public sealed class Parameters
        {
            public PartialExplorationMode Mode = PartialExplorationMode.Simulation;
            public bool CollectDiagnostics;
            public RewardBoundedTechnique BoundedTechnique;
            public TimeBoundedTechnique TimeBoundedTechnique;
            public PartialExplorationSimulation Simulation;
            public double HalfWidth = 0.001;
            public bool IsRelativeWidth;
            public double UnifPlusKappa = 0.1;
            public int MaximumIterationCount;
            public bool EnableProb0Precomputation;
            public bool EnableProb1Precomputation;
            public bool CollapseEndComponents;
            public bool ReduceToEssentialStates;

            public bool FixDeadlocks;
            public bool UseDtmcSemantics;
            public DirectoryInfo StorageLocation;
            public StorageMode StorageMode;
            public int MaxRunLength;
            public string ImportancePropertyName;
        }

        public sealed class ExpressionsInfo
        {
            public int[] AtomicPropositionExpressions;
            /// <summary>
            /// The default of -1 means no importance expression is set.
            /// </summary>
            public int ImportanceExpressionIndex = -1;
            /// <summary>
            /// Branch and rate reward expressions are kept as separate index arrays, matching the
            /// two reward groups the partial explorer writes.
            /// </summary>
            public int[] BranchRewardExpressions;
            public int[] RateRewardExpressions;
        }
    }
}
