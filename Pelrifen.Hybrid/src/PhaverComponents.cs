/*
 * Loads a probabilistic graph abstraction that PHAVer writes as sectioned text into a Pelrifen
 * StateSpace, and registers the plugin that exposes the PHAVer analysis engine. PhaverGraph.Parse
 * collects the initial and unsafe state ids, each branch label's distribution group and
 * probability, and the labelled source-target edges, then at END passes them to BuildStateSpace.
 * BuildStateSpace adds a synthetic start state and explores the PHAVer states reachable from the
 * initial ones in discovery order, numbering each on first sight. For each distribution group,
 * every combination of one target per label becomes one probabilistic transition. Malformed input
 * yields null, usually after a message to the LocationErrorHandler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.Hybrid
{
    using StateSpace = Pelrifen.StateSpace.StateSpace;

    /// <summary>
    /// The plugin for using PHAVer from within Pelrifen.
    /// </summary>
    public sealed class PhaverComponents : IPlugin
    {
        /// <summary>
        /// Private, so Plugin below stays the only instance.
        /// </summary>
        private PhaverComponents()
        {
        }

        /// <summary>
        /// A new Guid is built on each read, but always from the same literal, so the plugin
        /// identity does not change between reads.
        /// </summary>
        public Guid Id { get { return new Guid("C64D10FB-739D-4052-BD6E-645D583C5102"); } }

        /// <summary>
        /// The engine for creating a graph abstraction using PHAVer.
        /// </summary>
        public static readonly Guid PhaverAnalysisEngine = new Guid("444EE051-9309-4644-8758-E5B66D93C436");

        public IEnumerable<IComponent> Components
        {
            get
            {
                // Each enumeration of Components yields a fresh engine instance.
                yield return new PhaverAnalysisEngine();
            }
        }

        /// <summary>
        /// The single instance; the private constructor prevents any other.
        /// </summary>
        public static readonly IPlugin Plugin = new PhaverComponents();
    }

    internal static class PhaverGraph
    {
        /// <summary>
        /// Which section the current input line belongs to. The value stays None until the first
        /// header, and a data line seen while it is None makes Parse return null without a message.
        /// </summary>
        private enum PhaverGraphParseStep
        {
            None,
            InitialStates,
            UnsafeStates,
            Distributions,
            Transitions,
        }

        /// <summary>
        /// Name of the atomic proposition that BuildStateSpace sets on states PHAVer listed as
        /// unsafe.
        /// </summary>
        public const string GoalStatesKey = "Goal";

        /// <summary>
        /// Turns the parsed tables into a StateSpace. It returns null after reporting through leh
        /// if a state lacks a label of a distribution group, or if a transition's probabilities do
        /// not sum to 1 within 1e-5.
        /// </summary>
        private static unsafe StateSpace BuildStateSpace(HashSet<int> allStates, HashSet<int> initialStates, HashSet<int> unsafeStates, Dictionary<string, int> branchDistributions, Dictionary<string, double> branchProbabilities, List<Triple<int, int, string>> branches, LocationErrorHandler leh)
        {
            // Inverts the label-to-group map into group id to all labels of that distribution,
            // which later tells how many labels a complete transition from that group must carry.
            var branchDistributionGroups = new Dictionary<int, List<string>>();

            foreach (var b in branchDistributions)
            {
                var groupKey = b.Value;

                if (!branchDistributionGroups.ContainsKey(groupKey))
                    branchDistributionGroups.Add(groupKey, new List<string>());

                branchDistributionGroups[groupKey].Add(b.Key);
            }

            // Outgoing branches of each PHAVer source state as (target, label) pairs; states
            // absent here get a self-loop below.
            var transitions = new Dictionary<int, List<Pair<int, string>>>();

            foreach (var t in branches)
            {
                if (!transitions.ContainsKey(t.Item1))
                    transitions.Add(t.Item1, new List<Pair<int, string>>());

                transitions[t.Item1].Add(Pair.Create(t.Item2, t.Item3));
            }

            var result = new StateSpace(0);

            result.AddAtomicProposition(GoalStatesKey, true);

            using (var builder = result.StartExpand(true, true))
            {
                // Maps PHAVer id to built state index. allStatesCache is both the inverse, with
                // slot i holding the id mapped to index i+1, and the work queue, where -1 marks
                // the first undiscovered slot.
                var stateCorrespondence = new Dictionary<int, long>();
                var allStatesCache = new int[allStates.Count];
                var goalPropCache = builder.AtomicPropositions[GoalStatesKey];

                // Synthetic start state, the first added to the new space. It gets one transition
                // per PHAVer initial state, each going with probability 1 to the index that state
                // is given in the loop.
                var nextState = builder.AddState(initialStates.Count, result.TransitionCount);

                foreach (var s in initialStates)
                {
                    nextState++;
                    allStatesCache[stateCorrespondence.Count] = s;
                    stateCorrespondence.Add(s, nextState);

                    builder.AddTransition(result.BranchCount);
                    builder.AddBranch(1.0, nextState);
                }

                // With k initial states nextState is k here, so slots k onward are marked
                // undiscovered.
                for (; nextState < allStatesCache.Length; nextState++)
                    allStatesCache[nextState] = -1;

                int cacheIx = 0;

                // Stops at the first -1 slot, so PHAVer states not reachable from an initial state
                // are never added. Each source's AddState index equals its mapped index because
                // states are added in the order they were numbered.
                while (cacheIx < allStatesCache.Length && allStatesCache[cacheIx] != -1)
                {
                    var state = allStatesCache[cacheIx++];
                    var source = builder.AddState(0, result.TransitionCount);

                    // Unsafe states carry the Goal proposition; all others get false.
                    goalPropCache.Value[source] = unsafeStates.Contains(state);

                    if (transitions.TryGetValue(state, out var branchesForState)
                        && branchesForState != null && branchesForState.Count > 0)
                    {
                        // Groups this state's branches by distribution group, then by label,
                        // collecting the targets each label may reach.
                        var branchGroups = new Dictionary<int, Dictionary<string, List<int>>>();

                        foreach (var b in branchesForState)
                        {
                            // Parse only accepted transitions whose label is in
                            // branchDistributions, so this lookup finds every label.
                            var distributionGroup = branchDistributions[b.Item2];

                            if (!branchGroups.ContainsKey(distributionGroup))
                                branchGroups.Add(distributionGroup, new Dictionary<string, List<int>>());

                            var branchGroup = branchGroups[distributionGroup];

                            if (!branchGroup.ContainsKey(b.Item2))
                                branchGroup.Add(b.Item2, new List<int>());

                            branchGroup[b.Item2].Add(b.Item1);
                        }

                        foreach (var currentStateBranchGroupKey in branchGroups.Keys)
                        {
                            var currentStateBranchGroup = branchGroups[currentStateBranchGroupKey];
                            var currentDistributionBranches = branchDistributionGroups[currentStateBranchGroupKey];

                            // The keys here are a subset of the group's labels, so equal counts
                            // mean the state has a branch for every label of the distribution.
                            if (currentStateBranchGroup.Count != currentDistributionBranches.Count)
                            {
                                leh(String.Empty, "Error loading abstraction computed by PHAVer: missing branches on transition.", Severity.Error);
                                return null;
                            }

                            // One index per label picks which of that label's targets is used.
                            // Indices start at 0 and IncrementCombination advances them up to
                            // count-1 per position until it returns false, giving one transition
                            // per combination. For example, label a (0.3) reaching 5 or 6 and
                            // label b (0.7) reaching 7 give {0.3 to 5, 0.7 to 7} and {0.3 to 6,
                            // 0.7 to 7}.
                            var currentStatesIndex = new int[currentStateBranchGroup.Count];

                            do
                            {
                                double remainingProbability = 0;
                                builder.AddTransition(result.BranchCount);

                                for (int i = 0; i < currentStatesIndex.Length; i++)
                                {
                                    // Position i follows the label order of
                                    // branchDistributionGroups, which also fixes the branch order
                                    // within each transition.
                                    var target = currentStateBranchGroup[currentDistributionBranches[i]][currentStatesIndex[i]];

                                    // A target seen for the first time gets the next index and is
                                    // queued in the slot just before that index, keeping the slot
                                    // i to index i+1 rule.
                                    if (stateCorrespondence.TryAdd(target, stateCorrespondence.Count + 1))
                                        allStatesCache[stateCorrespondence.Count - 1] = target;

                                    var actualTarget = stateCorrespondence[target];

                                    double probability = branchProbabilities[currentDistributionBranches[i]];

                                    // Sums slightly above 1 from rounding in the file are
                                    // tolerated up to 1e-5 and then clamped. For example, 0.600004
                                    // plus 0.400003 exceeds 1 by 7e-6, so the second branch
                                    // becomes 0.399996.
                                    if (remainingProbability + probability > 1.00001)
                                    {
                                        leh(String.Empty, "Error loading abstraction computed by PHAVer: found transition with total probability greater than one.", Severity.Error);
                                        return null;
                                    }

                                    if (remainingProbability + probability > 1)
                                        probability = 1 - remainingProbability;

                                    remainingProbability += probability;
                                    builder.AddBranch(probability, actualTarget);
                                }

                                // After clamping, the sum can only fall short of 1; a shortfall
                                // larger than 1e-5 means a label is missing or a probability is
                                // wrong.
                                if (Math.Abs(remainingProbability - 1) > 1e-5)
                                {
                                    leh(String.Empty, "Error loading abstraction computed by PHAVer: found transition with total probability not equal to one.", Severity.Error);
                                    return null;
                                }
                            }
                            while (Utilities.IncrementCombination(currentStatesIndex, i => currentStateBranchGroup[currentDistributionBranches[i]].Count - 1));
                        }
                    }
                    else
                    {
                        // A state with no outgoing branches gets a probability-1 self-loop, so
                        // every state has at least one transition.
                        builder.AddTransition(result.BranchCount);
                        builder.AddBranch(1.0, stateCorrespondence[state]);
                    }
                    // All transitions added since this state's AddState belong to it, so the count
                    // is the distance from its first transition index.
                    builder.States[source].TransitionCount = (int)(result.TransitionCount - builder.States[source].TransitionIndex);
                }

                // The sentinel after the last transition marks where its branches end.
                builder.AddTransition(result.BranchCount);
            }

            return result;
        }

        /// <summary>
        /// Reads the text until END and builds the state space from it. Header lines switch the
        /// section, and every other line is data for the current section.
        /// </summary>
        public static StateSpace Parse(StreamReader reader, LocationErrorHandler leh)
        {
            try
            {
                var allStates = new HashSet<int>();
                var initialStates = new HashSet<int>();
                var unsafeStates = new HashSet<int>();
                var branchDistributions = new Dictionary<string, int>();
                var branchProbabilities = new Dictionary<string, double>();
                var stateBranches = new List<Triple<int, int, string>>();

                string line;
                var parseStep = PhaverGraphParseStep.None;

                // Lines are compared with the headers exactly, so a header with extra spaces is
                // read as data.
                while ((line = reader.ReadLine()) != null)
                {
                    switch (line)
                    {
                        case "INIT":
                            parseStep = PhaverGraphParseStep.InitialStates;
                            continue;

                        case "UNSAFE":
                            parseStep = PhaverGraphParseStep.UnsafeStates;
                            continue;

                        case "DISTRIBUTIONS":
                            parseStep = PhaverGraphParseStep.Distributions;
                            continue;

                        case "TRANSITIONS":
                            parseStep = PhaverGraphParseStep.Transitions;
                            continue;

                        // END triggers the build immediately, so anything after it in the stream
                        // is not read.
                        case "END":
                            if (initialStates.Count == 0)
                            {
                                leh(String.Empty, "Error loading abstraction computed by PHAVer: no initial states.", Severity.Error);
                                return null;
                            }

                            return BuildStateSpace(allStates, initialStates, unsafeStates, branchDistributions, branchProbabilities, stateBranches, leh);
                    }

                    switch (parseStep)
                    {
                        case PhaverGraphParseStep.InitialStates:
                            {
                                // Int32.Parse throws on a non-numeric line; the catch below
                                // reports that failure.
                                var stateId = Int32.Parse(line, CultureInfo.InvariantCulture);

                                allStates.Add(stateId);

                                // An id repeated in INIT is an error, although the same id may
                                // also appear in UNSAFE or TRANSITIONS.
                                if (!initialStates.Add(stateId))
                                {
                                    leh(String.Empty, "Error loading abstraction computed by PHAVer: duplicate initial state.", Severity.Error);
                                    return null;
                                }
                            }
                            continue;

                        case PhaverGraphParseStep.UnsafeStates:
                            {
                                var stateId = Int32.Parse(line, CultureInfo.InvariantCulture);

                                allStates.Add(stateId);

                                if (!unsafeStates.Add(stateId))
                                {
                                    leh(String.Empty, "Error loading abstraction computed by PHAVer: duplicate unsafe state.", Severity.Error);
                                    return null;
                                }
                            }
                            continue;

                        case PhaverGraphParseStep.Distributions:
                            {
                                // A data line has the form "label group probability" with single
                                // spaces. A repeated label makes Dictionary.Add throw, which the
                                // catch reports.
                                var tokens = line.Split(' ');

                                if (tokens.Length != 3)
                                {
                                    leh(String.Empty, "Error loading abstraction computed by PHAVer: invalid distribution.", Severity.Error);
                                    return null;
                                }

                                branchDistributions.Add(tokens[0], Int32.Parse(tokens[1], CultureInfo.InvariantCulture));
                                branchProbabilities.Add(tokens[0], Double.Parse(tokens[2], CultureInfo.InvariantCulture));
                            }
                            continue;

                        case PhaverGraphParseStep.Transitions:
                            {
                                // A data line has the form "source target label". The label must
                                // already be declared, so DISTRIBUTIONS has to precede TRANSITIONS
                                // in the file.
                                var tokens = line.Split(' ');

                                if (tokens.Length != 3)
                                {
                                    leh(String.Empty, "Error loading abstraction computed by PHAVer: invalid transition.", Severity.Error);
                                    return null;
                                }

                                var source = Int32.Parse(tokens[0], CultureInfo.InvariantCulture);
                                allStates.Add(source);

                                var target = Int32.Parse(tokens[1], CultureInfo.InvariantCulture);
                                allStates.Add(target);

                                if (!branchDistributions.ContainsKey(tokens[2]))
                                {
                                    leh(String.Empty, "Error loading abstraction computed by PHAVer: invalid distribution on transition.", Severity.Error);
                                    return null;
                                }

                                // Both endpoints are already in allStates, which sizes the cache
                                // so every reachable state has a slot.
                                stateBranches.Add(Triple.Create(source, target, tokens[2]));
                            }
                            continue;

                        default:
                            // Reached only by data lines before any header.
                            return null;
                    }
                }

                // Input that ends without END yields null without a message.
                return null;
            }
            catch
            {
                // Number format errors and duplicate distribution labels end up here.
                leh(String.Empty, "Error loading abstraction computed by PHAVer.", Severity.Error);
                return null;
            }
        }
    }

    /// <summary>
    /// Options to pass to PHAVer.
    /// </summary>
    public sealed class PhaverOutputConfiguration
    {
        /// <summary>
        /// All four options default to zero or false.
        /// </summary>
        public int WeightPrecision = 0;
        public double TimeBoundPartitioning = 0.0;
        public bool NoPartitionCheckRelevanceDuring = false;
        public bool NoCheapContainReturnOthers = false;
    }
}
