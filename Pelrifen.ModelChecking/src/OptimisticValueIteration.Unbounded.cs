/*
 * Computes an interval around the initial state's value for an unbounded reachability probability
 * or expected reward. It alternates an iteration phase, which only raises the lower values, with a
 * verification phase, which sweeps the lower values and the guessed upper values together. Both
 * arrays are the state space's "Values" and "UpperValues" buffers, updated in place, so whatever
 * they hold on entry is the starting point. The out parameters report phase, counts, epsilon and
 * the initial state's guess on every return path.
 */
using System.Threading;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking;

/// <summary>
/// The loop of optimistic value iteration: value iteration from below until the values change
/// by less than the current epsilon, then a guess of upper values just above them, which is
/// verified by iterating both: once one step of the Bellman operator no longer increases any
/// upper value, the upper values are a pre-fixed point and thus bound the least fixed point
/// (the property's values) from above. A failed guess halves the epsilon and goes back to
/// iterating.
/// </summary>
internal static partial class OptimisticValueIteration
{
    private static unsafe (Interval, IterationStatus) PerformUnboundedOptimisticValueIteration(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace,
        LocationErrorHandler leh, CancellationToken cancellationToken, bool reportCancellation,
        out bool iterationPhase, out long attemptCount, out long iterationCount, out long verificationCount,
        out double currentVerificationEpsilon, out double currentGuessValue)
    {
        var cfg = GetOptimisticValueIteration(task)!;
        var nd = task.NondeterminismResolution;
        var rewardIndex = task.IsExpectedReward ? task.ExpectedRewardIndex : -1;
        var n = stateSpace.StateCount;
        iterationPhase = true;
        attemptCount = 0;
        iterationCount = 0;
        verificationCount = 0;
        // A non-positive configured epsilon falls back to 1e-6.
        currentVerificationEpsilon = cfg.ConvergenceEpsilon > 0 ? cfg.ConvergenceEpsilon : 1e-6;
        currentGuessValue = double.PositiveInfinity;
        if (n == 0)
            return (Interval.None, IterationStatus.Error);

        using var _1 = stateSpace.GetStates(out var states);
        using var _2 = stateSpace.GetTransitions(out var transitions);
        using var _3 = stateSpace.GetBranches(out var branches);
        using var _4 = stateSpace.GetDoubleProbabilities(out var probabilities);
        using var _5 = stateSpace.GetBitmap(task.AvoidStatesKey, out var avoid);
        using var _6 = stateSpace.GetBitmap(task.TargetStatesKey, out var target);
        using var _7 = stateSpace.GetData<double>("Values", out var values);
        using var _8 = stateSpace.GetData<double>("UpperValues", out var upperValues);
        double* rewards = null;
        // For probability tasks rewards stays null, so each branch contributes reward 0.
        using var _9 = rewardIndex >= 0 ? stateSpace.GetRewardValues(rewardIndex, out rewards) : default;

        // The states whose values are iterated: not target, not avoid, not infinite, with
        // transitions (a state without transitions keeps its initial value).
        var iterated = new bool[n];
        for (long s = 0; s < n; s++)
            iterated[s] = !(target != null && target[s]) && !(avoid != null && avoid[s]) && !double.IsPositiveInfinity(values[s]) && states[s].TransitionCount > 0;
        // State 0 is the state whose value is reported; if it is not iterated, its stored value
        // never changes and is returned as a point interval.
        if (!iterated[0])
            return (new Interval(values[0]), IterationStatus.Finished);

        var verifying = false;
        long verificationBudget = 0;
        long phaseIterations = 0;
        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                if (reportCancellation)
                    leh(string.Empty, "Optimistic value iteration for property \"" + task.PropertyName + "\" was cancelled.", Severity.Warning);
                // Without a guess under verification, the upper bound falls back to 1 for
                // probabilities and to infinity otherwise.
                return (new Interval(values[0], verifying ? upperValues[0] : task.IsProbability ? 1 : double.PositiveInfinity), IterationStatus.Cancelled);
            }
            if (cfg.MaximumIterationCount > 0 && iterationCount >= cfg.MaximumIterationCount)
            {
                if (reportCancellation)
                    leh(string.Empty, "Optimistic value iteration for property \"" + task.PropertyName + "\" stopped after the maximum number of iterations.", Severity.Warning);
                return (new Interval(values[0], verifying ? upperValues[0] : task.IsProbability ? 1 : double.PositiveInfinity), IterationStatus.Stuck);
            }
            iterationCount++;
            phaseIterations++;

            // One Gauss-Seidel sweep of the lower values, and in the verification phase of the
            // upper values, too.
            double maxError = 0;
            var allDown = true;
            var crossed = false;
            for (long s = 0; s < n; s++)
            {
                if (!iterated[s])
                    continue;
                var best = double.NaN;
                var bestUpper = double.NaN;
                for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd; t++)
                {
                    double u = 0, uUpper = 0;
                    // A transition's branches run up to the first branch of the next transition,
                    // so this reads one transition entry past the state's last one.
                    for (long b = transitions[t].BranchIndex, bEnd = transitions[t + 1].BranchIndex; b < bEnd; b++)
                    {
                        var p = probabilities[b];
                        var r = rewards != null ? rewards[b] : 0;
                        var ts = branches[b].TargetStateIndex;
                        u += p * (r + values[ts]);
                        if (verifying)
                            uUpper += p * (r + upperValues[ts]);
                    }
                    // NaN marks that no transition has been seen yet; the first value is taken as
                    // is, and later ones replace it only when IsBetter prefers them under the
                    // task's nondeterminism resolution.
                    if (double.IsNaN(best) || IsBetter(nd, u, best))
                        best = u;
                    if (verifying && (double.IsNaN(bestUpper) || IsBetter(nd, uUpper, bestUpper)))
                        bestUpper = uUpper;
                }
                if (task.IsProbability)
                    CheckProbabilityLessThanOne(task, ref best, leh);
                var old = values[s];
                var e = best - old;
                // With a relative epsilon the change is scaled by the new value: old 0.4, new 0.5
                // gives 0.1 absolute, 0.2 relative.
                if (cfg.IsRelativeEpsilon && best != 0)
                    e /= best;
                if (Math.Abs(e) > maxError)
                    maxError = Math.Abs(e);
                // Values from below only increase.
                if (best > old)
                    values[s] = best;
                if (verifying)
                {
                    // An upper value that would rise shows the guess is not yet a pre-fixed point,
                    // so it is left unchanged; otherwise it is lowered to the Bellman value.
                    if (bestUpper > upperValues[s])
                        allDown = false;
                    else
                        upperValues[s] = bestUpper;
                    // Upper below lower means the guess was too low somewhere, and this attempt is
                    // abandoned.
                    if (upperValues[s] < values[s])
                        crossed = true;
                }
            }

            if (!verifying)
            {
                if (maxError < currentVerificationEpsilon)
                {
                    // Guess upper values just above the lower ones.
                    iterationPhase = false;
                    verifying = true;
                    attemptCount++;
                    // Verification may run as many sweeps as the iteration phase took to converge,
                    // at least one.
                    verificationBudget = Math.Max(phaseIterations, 1);
                    phaseIterations = 0;
                    for (long s = 0; s < n; s++)
                    {
                        if (!iterated[s])
                        {
                            // Non-iterated states keep fixed values, so their upper and lower
                            // values coincide.
                            upperValues[s] = values[s];
                            continue;
                        }
                        // With epsilon 0.001 and value 0.3, the guess is 0.301 absolute or 0.3003
                        // relative; a zero value gets epsilon itself in relative mode.
                        var guess = cfg.IsRelativeEpsilon ? (values[s] == 0 ? currentVerificationEpsilon : values[s] * (1 + currentVerificationEpsilon)) : values[s] + currentVerificationEpsilon;
                        upperValues[s] = task.IsProbability ? Math.Min(guess, 1) : guess;
                    }
                    currentGuessValue = upperValues[0];
                }
                continue;
            }

            verificationCount++;
            currentGuessValue = upperValues[0];
            if (allDown)
            {
                // The upper values are a pre-fixed point: the values lie in between.
                var lo = values[0];
                // Max keeps the interval non-empty even if the upper value fell below the lower
                // one.
                var up = Math.Max(upperValues[0], lo);
                var width = up - lo;
                // Relative width divides by the midpoint: lo 0.4, up 0.42 gives 0.02 / 0.41 ≈
                // 0.049, compared against twice HalfWidth.
                if (cfg.IsRelativeWidth && up + lo != 0)
                    width /= (up + lo) * 0.5;
                if (width <= 2 * cfg.HalfWidth)
                    return (new Interval(lo, up), IterationStatus.Finished);
            }
            // A verified guess that is still too wide, crossed bounds, or a spent budget all
            // return to iterating.
            if (allDown || crossed || phaseIterations >= verificationBudget)
            {
                // Back to iterating with a finer epsilon.
                verifying = false;
                iterationPhase = true;
                phaseIterations = 0;
                currentVerificationEpsilon *= 0.5;
                // Repeated halving eventually underflows to zero, after which no finer guess is
                // possible.
                if (currentVerificationEpsilon == 0)
                    return (new Interval(values[0], task.IsProbability ? 1 : double.PositiveInfinity), IterationStatus.Error);
            }
        }
    }
}
