using System.Threading;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking;

/// <summary>
/// The loop of sound value iteration: for every undecided state, X is the value collected within
/// the first k steps (probability of reaching the target, or reward accumulated before it) and Y
/// the probability of still being undecided after k steps. With l and u bounds on the values of
/// all undecided states, X + Y * l and X + Y * u bound the value of a state; l and u follow from
/// the pairs themselves, so no a-priori bound is needed.
/// </summary>
internal static unsafe partial class SoundValueIteration
{
	/// <summary>
	/// Target states get (0, 0), states outside S1 (and avoid states) an infinite value (+inf, 0),
	/// and all others (0, 1).
	/// </summary>
	private static void PreProcessExpectedRewards(StateSpace.StateSpace stateSpace, string avoidStatesKey, string targetStatesKey, string s1Key,
		OperationState operationState)
	{
		try
		{
			using Disposer avoidDisposer = stateSpace.GetBitmap(avoidStatesKey, out var avoid);
			using Disposer targetDisposer = stateSpace.GetBitmap(targetStatesKey, out var target);
			using Disposer s1Disposer = stateSpace.GetBitmap(s1Key, out var s1);
			using Disposer valuesDisposer = stateSpace.GetData<ValuePair>("ValuePairs", out var valuesArray);

			for (long i = 0; i < stateSpace.StateCount; ++i)
			{
				if (target != null && target[i])
				{
					valuesArray[i] = new ValuePair(0, 0);
				}
				else if (avoid != null && avoid[i] || s1 != null && !s1[i])
				{
					valuesArray[i] = new ValuePair(double.PositiveInfinity, 0);
				}
				else
				{
					valuesArray[i] = new ValuePair(0, 1);
				}
			}

			operationState.Progress = 1.0f;
		}
		finally
		{
			operationState.MarkCompleted();
		}
	}

	/// <summary>
	/// Iterates the pairs (Jacobi style) until the bounds of the initial state are at most twice
	/// the half-width apart. X and Y follow the choices that are optimal for X; a second stay
	/// probability, maximal for maximum and minimal for minimum resolution, gives the bound
	/// in the other direction:
	/// maximum: min X/(1-Y) &lt;= V &lt;= max X/(1-Ymax); minimum: min X/(1-Ymin) &lt;= V &lt;= max X/(1-Y).
	/// This needs that no end components remain among the undecided states (the precomputations
	/// and the collapsing of end components ensure it).
	/// </summary>
	private static (Interval, IterationStatus) PerformUnboundedSoundValueIteration(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, LocationErrorHandler leh,
		CancellationToken cancellationToken, bool reportCancellation, out long iterationCount, out double error)
	{
		var cfg = GetSoundValueIteration(task);
		var nd = task.NondeterminismResolution;
		var isMax = nd == NondeterminismResolution.Maximum;
		var rewardIndex = task.IsExpectedReward ? task.ExpectedRewardIndex : -1;
		var n = stateSpace.StateCount;
		iterationCount = 0;
		error = double.PositiveInfinity;

		using Disposer statesDisposer = stateSpace.GetStates(out var states);
		using Disposer transitionsDisposer = stateSpace.GetTransitions(out var transitions);
		using Disposer branchesDisposer = stateSpace.GetBranches(out var branches);
		using Disposer probabilitiesDisposer = stateSpace.GetDoubleProbabilities(out var probabilities);
		using Disposer valuesDisposer = stateSpace.GetData<ValuePair>("ValuePairs", out var pairs);
		double* rewards = null;
		using Disposer rewardsDisposer = rewardIndex >= 0 ? stateSpace.GetRewardValues(rewardIndex, out rewards) : default;

		// Undecided states are those seeded with (0, 1); one without transitions cannot reach the
		// target, so its value is decided as well.
		var unknown = new bool[n];
		for (long s = 0; s < n; s++)
		{
			if (pairs[s].Y != 1)
				continue;
			if (states[s].TransitionCount == 0)
				pairs[s] = new ValuePair(task.IsProbability ? 0 : double.PositiveInfinity, 0);
			else
				unknown[s] = true;
		}
		if (n == 0)
			return (Interval.None, IterationStatus.Error);
		if (!unknown[0])
			return (new Interval(pairs[0].X), IterationStatus.Finished);

		var yOther = new double[n];
		var newPairs = new ValuePair[n];
		var newYOther = new double[n];
		for (long s = 0; s < n; s++)
			yOther[s] = unknown[s] ? 1 : 0;

		// Bounds on the values of all undecided states.
		double lower = 0;
		double upper = task.IsProbability ? 1 : double.PositiveInfinity;
		var stuck = false;

		while (true)
		{
			// Bounds for the initial state.
			var yLower = isMax ? pairs[0].Y : yOther[0];
			var yUpper = isMax ? yOther[0] : pairs[0].Y;
			var lo = pairs[0].X + (yLower == 0 ? 0 : yLower * lower);
			var up = pairs[0].X + (yUpper == 0 ? 0 : yUpper * upper);
			if (task.IsProbability && up > 1)
				up = 1;
			if (lo > up)
				lo = up;
			var width = up - lo;
			if (cfg.IsRelativeWidth && up + lo != 0 && !double.IsInfinity(up))
				width /= (up + lo) * 0.5;
			error = width;
			var result = new Interval(lo, up);
			if (width <= 2 * cfg.HalfWidth)
				return (result, IterationStatus.Finished);
			if (stuck)
				return (result, IterationStatus.Stuck);
			if (cancellationToken.IsCancellationRequested)
			{
				if (reportCancellation)
					leh(string.Empty, "Sound value iteration for property \"" + task.PropertyName + "\" was cancelled.", Severity.Warning);
				return (result, IterationStatus.Cancelled);
			}
			if (cfg.MaximumIterationCount > 0 && iterationCount >= cfg.MaximumIterationCount)
			{
				if (reportCancellation)
					leh(string.Empty, "Sound value iteration for property \"" + task.PropertyName + "\" stopped after the maximum number of iterations.", Severity.Warning);
				return (result, IterationStatus.Stuck);
			}
			iterationCount++;

			for (long s = 0; s < n; s++)
			{
				if (!unknown[s])
					continue;
				double bestX = double.NaN, bestY = double.NaN, bestOther = double.NaN;
				for (long t = states[s].TransitionIndex, tEnd = t + states[s].TransitionCount; t < tEnd; t++)
				{
					double x = 0, y = 0, other = 0;
					for (long b = transitions[t].BranchIndex, bEnd = transitions[t + 1].BranchIndex; b < bEnd; b++)
					{
						var target = branches[b].TargetStateIndex;
						var p = probabilities[b];
						x += p * (rewards != null ? rewards[b] + pairs[target].X : pairs[target].X);
						y += p * pairs[target].Y;
						other += p * yOther[target];
					}
					// Ties in X prefer the choice that leaves the undecided states sooner.
					if (double.IsNaN(bestX) || IsBetter(nd, x, bestX) || x == bestX && y < bestY)
					{
						bestX = x;
						bestY = y;
					}
					if (double.IsNaN(bestOther) || IsBetter(nd, other, bestOther))
						bestOther = other;
				}
				newPairs[s] = new ValuePair(bestX, bestY);
				newYOther[s] = bestOther;
			}

			var changed = false;
			for (long s = 0; s < n; s++)
			{
				if (!unknown[s])
					continue;
				if (newPairs[s] != pairs[s] || newYOther[s] != yOther[s])
					changed = true;
				pairs[s] = newPairs[s];
				yOther[s] = newYOther[s];
			}

			// The bounds l and u, from the states that may attain the minimum or maximum value.
			double newLower = double.PositiveInfinity, newUpper = double.NegativeInfinity;
			for (long s = 0; s < n; s++)
			{
				if (!unknown[s])
					continue;
				var yl = isMax ? pairs[s].Y : yOther[s];
				var yu = isMax ? yOther[s] : pairs[s].Y;
				newLower = yl < 1 ? Math.Min(newLower, pairs[s].X / (1 - yl)) : double.NegativeInfinity;
				newUpper = yu < 1 ? Math.Max(newUpper, pairs[s].X / (1 - yu)) : double.PositiveInfinity;
			}
			if (newLower > lower)
				lower = newLower;
			if (newUpper < upper)
				upper = newUpper;

			// A fixed point that does not decide the bounds (some undecided states are never left)
			// ends the iteration at the next check.
			stuck = !changed;
		}
	}
}
