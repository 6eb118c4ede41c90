/*
 * Decides which preparatory stages of an analysis run for one property, based on its type, its
 * kind of bound, the chosen numeric technique and the caller's requests. ConfigureStages builds a
 * Stages instance and sets DoPrecompMax and DoEssentialStates first, because later branches read
 * them. It then branches on property type, bound kind and technique, turning each request on or
 * off. When leh is not null, each dropped topological, scheduler or step-bounded essential-states
 * request is reported through it at Info severity. Unsupported property types or techniques throw
 * NotImplementedException.
 */
using System;

namespace Pelrifen.ModelChecking;

using Expressions;
using Modularity;


/// <summary>
/// A plain flag holder; the private constructor means instances come only from ConfigureStages, and
/// any flag a branch does not assign stays false.
/// </summary>
internal sealed class Stages
{
	/// <summary>
	/// Each flag tells a later stage whether to run; DoPrecompMax and DoEssentialStates are also
	/// read inside ConfigureStages to derive other flags.
	/// </summary>
	public bool DoPrecompMax;
	public bool DoS1;
	public bool DoS0;
	public bool DoEndComponents;
	public bool DoEssentialStates;
	public bool DoTopological;
	public bool DoComputeScheduler;

	private Stages()
	{
	}

	/// <summary>
	/// Compute the relevant stages of an analysis based on the given property type and the properties of the analysis technique.
	/// </summary>
	public static Stages ConfigureStages(PropertyType propertyType, bool isStepBounded, bool isTimeBounded, bool isRewardBounded,
		NondeterminismResolution nd, double comparisonValue, bool requestS0, bool requestS1, bool requestEndComponents, bool requestEssentialStates,
		bool requestTopological, bool requestScheduler, MDPAnalysisTechnique mdpAlg, RewardBoundedTechnique boundedAlg,
		string propertyName, LocationErrorHandler leh)
	{
		// At most one bound kind may be set; for example, step-bounded and time-bounded together
		// give a sum of 2 and throw.
		if ((isStepBounded ? 1 : 0) + (isTimeBounded ? 1 : 0) + (isRewardBounded ? 1 : 0) > 1)
			throw new InvalidOperationException();

		Stages result = new Stages();

		/* Most rewards are computed via expectation, not probability. The precomputation Prob0Max is generally not useful for such rewards. */
		result.DoPrecompMax = nd == NondeterminismResolution.Maximum;

		/* Bounded properties do not use the results of precomputations.
		 * */
		result.DoEssentialStates = requestEssentialStates && !isStepBounded;

		// DoEssentialStates must be settled here, before the switch, because the interval and
		// value iteration branches read it to decide whether a scheduler can be computed.
		if (requestEssentialStates && isStepBounded && leh != null) leh(string.Empty, $"Essential states reduction is not compatible with step-bounded properties. It will not be applied for property \"{propertyName}\".", Severity.Info);


		/* Configure stages based on property type. */
		switch (propertyType)
		{
			case PropertyType.ExpectedAccumulatedReward:
				// For expected accumulated rewards the shared flag is inverted: Maximum turns it
				// off and Minimum turns it on.
				result.DoPrecompMax = !result.DoPrecompMax;
				result.DoS1 = true;
				// Worked through: Maximum gives DoPrecompMax false and DoS0 true, while Minimum
				// gives DoPrecompMax true and DoS0 false; requestS0, requestS1 and comparisonValue
				// play no part in this branch.
				result.DoS0 = !result.DoPrecompMax && result.DoS1;

				switch (mdpAlg)
				{
					// Optimistic and sound value iteration take the end-component request as
					// given, never run topologically and never compute a scheduler.
					case MDPAnalysisTechnique.OptimisticValueIteration:
						result.DoEndComponents = requestEndComponents;
						result.DoTopological = false;
						if (requestTopological && leh != null) leh(string.Empty, $"Topological optimistic value iteration is not yet implemented, will use regular optimistic value iteration for property \"{propertyName}\".", Severity.Info);
						result.DoComputeScheduler = false;
						if (requestScheduler && leh != null) leh(string.Empty, $"Computation of optimal schedulers is not implemented for optimistic value iteration. No scheduler will be computed for property \"{propertyName}\".", Severity.Info);
						break;

					case MDPAnalysisTechnique.SoundValueIteration:
						result.DoEndComponents = requestEndComponents;
						result.DoTopological = false;
						if (requestTopological && leh != null) leh(string.Empty, $"Topological sound value iteration is not yet implemented, will use regular sound value iteration for property \"{propertyName}\".", Severity.Info);
						result.DoComputeScheduler = false;
						if (requestScheduler && leh != null) leh(string.Empty, $"Computation of optimal schedulers is not implemented for sound value iteration. No scheduler will be computed for property \"{propertyName}\".", Severity.Info);
						break;

					case MDPAnalysisTechnique.IntervalIteration:
					case MDPAnalysisTechnique.SequentialIntervalIteration:
						// Minimum expected rewards always collapse end components under interval
						// iteration; the message below marks this as implied when it was not
						// requested.
						result.DoEndComponents = (nd == NondeterminismResolution.Minimum) | requestEndComponents;
						result.DoTopological = false;
						// Both halves of the message insert "sequential " only for the sequential
						// variant.
						if (requestTopological && leh != null) leh(string.Empty, $"Topological {(mdpAlg == MDPAnalysisTechnique.SequentialIntervalIteration ? "sequential " : string.Empty)}interval iteration is not yet implemented, will use regular {(mdpAlg == MDPAnalysisTechnique.SequentialIntervalIteration ? "sequential " : string.Empty)}interval iteration for property \"{propertyName}\".", Severity.Info);
						// A scheduler is kept only when neither end-component collapsing nor
						// essential states reduction is active; when both apply, only the
						// end-component message is reported.
						result.DoComputeScheduler = !result.DoEndComponents && !result.DoEssentialStates && requestScheduler;
						if (result.DoEndComponents && requestScheduler)
						{
							if (leh != null) leh(string.Empty, $"Collapsing of maximal end components{(requestEndComponents ? string.Empty : " (implied by interval iteration for minimum expected rewards)")} is not compatible with computing optimal schedulers. No scheduler will be computed for property \"{propertyName}\".", Severity.Info);
						}
						else if (result.DoEssentialStates && requestScheduler && leh != null)
						{
							leh(string.Empty, $"Essential states reduction is not compatible with computing optimal schedulers. No scheduler will be computed for property \"{propertyName}\".", Severity.Info);
						}
						break;

					case MDPAnalysisTechnique.ValueIteration:
						result.DoEndComponents = requestEndComponents;
						result.DoTopological = false;
						if (requestTopological && leh != null) leh(string.Empty, $"Topological value iteration is not yet implemented, will use regular value iteration for property \"{propertyName}\".", Severity.Info);
						result.DoComputeScheduler = !result.DoEndComponents && !result.DoEssentialStates && requestScheduler;
						if (result.DoEndComponents && requestScheduler)
						{
							if (leh != null) leh(string.Empty, $"Collapsing of maximal end components is not compatible with computing optimal schedulers. No scheduler will be computed for property \"{propertyName}\".", Severity.Info);
						}
						else if (result.DoEssentialStates && requestScheduler && leh != null)
						{
							leh(string.Empty, $"Essential states reduction is not compatible with computing optimal schedulers. No scheduler will be computed for property \"{propertyName}\".", Severity.Info);
						}
						break;

					case MDPAnalysisTechnique.LinearProgramming:
						result.DoEndComponents = requestEndComponents;
						// Linear programming is the only technique whose topological request is
						// honored, here and in unbounded reachability.
						result.DoTopological = requestTopological;
						result.DoComputeScheduler = false;
						if (requestScheduler && leh != null) leh(string.Empty, $"Computation of optimal schedulers is not implemented for linear programming. No scheduler will be computed for property \"{propertyName}\".", Severity.Info);
						break;

					default:
						throw new NotImplementedException();
				}
				break;

			case PropertyType.LongRunAverageReward:
				// Long-run average rewards skip S1, S0 and end components whatever was requested,
				// and the scheduler request passes through unchanged even when essential states
				// reduction is active.
				result.DoS1 = false;
				result.DoS0 = false;
				result.DoEndComponents = false;
				result.DoTopological = false;
				result.DoTopological = false;
				if (requestTopological && leh != null) leh(string.Empty, $"No topological algorithms are available for long-run average reward properties. Property \"{propertyName}\" will be checked with a non-topological algorithm.", Severity.Info);
				result.DoComputeScheduler = requestScheduler;
				break;

			// The bound flags, of which at most one is set, pick the branch; with none set the
			// unbounded branch is taken.
			case PropertyType.ProbabilisticReachability:
				// Step-bounded reachability honors only an explicit S0 request; DoEssentialStates
				// is already false here from the shared setup.
				if (isStepBounded)
				{
					result.DoS1 = false;
					result.DoS0 = requestS0;
					result.DoEndComponents = false;
					result.DoTopological = false;
					if (requestTopological && leh != null) leh(string.Empty, $"No topological algorithms are available for step-bounded properties. Property \"{propertyName}\" will be checked with a non-topological algorithm.", Severity.Info);
					result.DoComputeScheduler = false;
					if (requestScheduler && leh != null) leh(string.Empty, $"Checking step-bounded properties is not compatible with computing optimal schedulers. No scheduler will be computed for property \"{propertyName}\".", Severity.Info);
				}
				else if (isTimeBounded)
				{
					result.DoS1 = false;
					result.DoS0 = true; // maximal step count requires S0
					result.DoEndComponents = (nd == NondeterminismResolution.Maximum) | requestEndComponents; // collapsing maximal end components has no influence on maximum probabilities
					result.DoTopological = false;
					if (requestTopological && leh != null) leh(string.Empty, $"No topological algorithms are available for time-bounded properties. Property \"{propertyName}\" will be checked with a non-topological algorithm.", Severity.Info);
					result.DoComputeScheduler = false;
					if (requestScheduler && leh != null) leh(string.Empty, $"Computation of optimal schedulers is not implemented for time-bounded properties. No scheduler will be computed for property \"{propertyName}\".", Severity.Info);
				}
				else if (isRewardBounded)
				{
					// S1 is never computed for reward-bounded properties; S0, end components and
					// the scheduler depend on the technique chosen below.
					result.DoS1 = false;
					result.DoTopological = false;
					if (requestTopological && leh != null) leh(string.Empty, $"No topological algorithms are available for reward-bounded properties. Property \"{propertyName}\" will be checked with a non-topological algorithm.", Severity.Info);

					switch (boundedAlg)
					{
						case RewardBoundedTechnique.StateElimination:
							// State elimination runs without S0, end components or a scheduler,
							// whatever was requested.
							result.DoS0 = false;
							result.DoEndComponents = false;
							result.DoComputeScheduler = false;
							if (requestScheduler && leh != null) leh(string.Empty, $"State elimination is not compatible with computing optimal schedulers. No scheduler will be computed for property \"{propertyName}\".", Severity.Info);
							break;

						default:
							switch (mdpAlg)
							{
								case MDPAnalysisTechnique.IntervalIteration:
								case MDPAnalysisTechnique.SequentialIntervalIteration:
									result.DoS0 = true; // maximal rewards require S0
									// End components are collapsed for maximum probabilities, as
									// in the unbounded interval iteration case.
									result.DoEndComponents = (nd == NondeterminismResolution.Maximum) | requestEndComponents;
									result.DoComputeScheduler = !result.DoEndComponents && !result.DoEssentialStates && requestScheduler;
									if (result.DoEndComponents && requestScheduler)
									{
										if (leh != null) leh(string.Empty, $"Collapsing of maximal end components{(requestEndComponents ? string.Empty : " (implied by interval iteration for maximum probabilities)")} is not compatible with computing optimal schedulers. No scheduler will be computed for property \"{propertyName}\".", Severity.Info);
									}
									else if (result.DoEssentialStates && requestScheduler && leh != null)
									{
										leh(string.Empty, $"Essential states reduction is not compatible with computing optimal schedulers. No scheduler will be computed for property \"{propertyName}\".", Severity.Info);
									}
									break;

								default:
									// Every technique other than the two interval variants lands
									// here; the notice is skipped when value iteration was already
									// selected.
									if (mdpAlg != MDPAnalysisTechnique.ValueIteration && leh != null) leh(string.Empty, $"The selected numeric analysis algorithm is not supported for reward-bounded properties, using modified value iteration for property \"{propertyName}\" instead.", Severity.Info);
									// S0 is added when the comparison value is exactly 0; a NaN
									// comparison value never adds it, which leaves only requestS0.
									result.DoS0 = (!double.IsNaN(comparisonValue) && comparisonValue == 0) | requestS0;
									result.DoEndComponents = requestEndComponents;
									// Unlike the interval branch, essential states reduction does
									// not block the scheduler here.
									result.DoComputeScheduler = !result.DoEndComponents && requestScheduler;
									if (result.DoEndComponents && requestScheduler && leh != null) leh(string.Empty, $"Collapsing of maximal end components is not compatible with computing optimal schedulers. No scheduler will be computed for property \"{propertyName}\".", Severity.Info);
									break;
							}
							break;
					}
				}
				else
				{
					// In unbounded reachability DoS1 follows the comparison value and request for
					// every technique except linear programming, which uses the request alone.
					switch (mdpAlg)
					{
						case MDPAnalysisTechnique.OptimisticValueIteration:
							result.DoS1 = (!double.IsNaN(comparisonValue) && comparisonValue == 1) | requestS1;
							// && binds tighter than ||, so S0 comes from S1 only while
							// DoPrecompMax is off, from a comparison with 0, or from the request;
							// for example, Minimum with comparison 1 gives DoS1 and DoS0 true,
							// while Maximum with a NaN comparison and no requests leaves both
							// false.
							result.DoS0 = (!result.DoPrecompMax && result.DoS1 || !double.IsNaN(comparisonValue) && comparisonValue == 0) | requestS0;
							result.DoEndComponents = requestEndComponents;
							result.DoTopological = false;
							if (requestTopological && leh != null) leh(string.Empty, $"Topological optimistic value iteration is not yet implemented, will use regular optimistic value iteration for property \"{propertyName}\".", Severity.Info);
							result.DoComputeScheduler = false;
							if (requestScheduler && leh != null) leh(string.Empty, $"Computation of optimal schedulers is not implemented for optimistic value iteration. No scheduler will be computed for property \"{propertyName}\".", Severity.Info);
							break;

						case MDPAnalysisTechnique.SoundValueIteration:
							result.DoS1 = (!double.IsNaN(comparisonValue) && comparisonValue == 1) | requestS1;
							result.DoS0 =  true;
							// == binds tighter than |, so this reads as nd being Maximum or end
							// components being requested; S0 is always on for this technique.
							result.DoEndComponents = nd == NondeterminismResolution.Maximum | requestEndComponents;
							result.DoTopological = false;
							if (requestTopological && leh != null) leh(string.Empty, $"Topological sound value iteration is not yet implemented, will use regular sound value iteration for property \"{propertyName}\".", Severity.Info);
							result.DoComputeScheduler = false;
							if (requestScheduler && leh != null) leh(string.Empty, $"Computation of optimal schedulers is not implemented for sound value iteration. No scheduler will be computed for property \"{propertyName}\".", Severity.Info);
							break;

						case MDPAnalysisTechnique.IntervalIteration:
						case MDPAnalysisTechnique.SequentialIntervalIteration:
							result.DoS1 = (!double.IsNaN(comparisonValue) && comparisonValue == 1) | requestS1;
							result.DoS0 = true; // maximal probabilities require S0
							result.DoEndComponents = (nd == NondeterminismResolution.Maximum) | requestEndComponents; // collapsing maximal end components has no influence on maximum probabilities
							result.DoTopological = false;
							if (requestTopological && leh != null) leh(string.Empty, $"Topological {(mdpAlg == MDPAnalysisTechnique.SequentialIntervalIteration ? "sequential " : string.Empty)}interval iteration is not yet implemented, will use regular {(mdpAlg == MDPAnalysisTechnique.SequentialIntervalIteration ? "sequential " : string.Empty)}interval iteration for property \"{propertyName}\".", Severity.Info);
							result.DoComputeScheduler = !result.DoEndComponents && !result.DoEssentialStates && requestScheduler;
							if (result.DoEndComponents && requestScheduler)
							{
								if (leh != null) leh(string.Empty, $"Collapsing of maximal end components{(requestEndComponents ? string.Empty : " (implied by interval iteration for maximum probabilities)")} is not compatible with computing optimal schedulers. No scheduler will be computed for property \"{propertyName}\".", Severity.Info);
							}
							else if (result.DoEssentialStates && requestScheduler && leh != null)
							{
								leh(string.Empty, $"Essential states reduction is not compatible with computing optimal schedulers. No scheduler will be computed for property \"{propertyName}\".", Severity.Info);
							}
							break;

						case MDPAnalysisTechnique.ValueIteration:
							result.DoS1 = (!double.IsNaN(comparisonValue) && comparisonValue == 1) | requestS1;
							// Same S0 rule as for optimistic value iteration, so the Minimum and
							// Maximum examples above hold here too.
							result.DoS0 = (!result.DoPrecompMax && result.DoS1 || !double.IsNaN(comparisonValue) && comparisonValue == 0) | requestS0;
							result.DoEndComponents = requestEndComponents;
							result.DoTopological = false;
							if (requestTopological && leh != null) leh(string.Empty, $"Topological value iteration is not yet implemented, will use regular value iteration for property \"{propertyName}\".", Severity.Info);
							result.DoComputeScheduler = !result.DoEndComponents && !result.DoEssentialStates && requestScheduler;
							if (result.DoEndComponents && requestScheduler)
							{
								if (leh != null) leh(string.Empty, $"Collapsing of maximal end components is not compatible with computing optimal schedulers. No scheduler will be computed for property \"{propertyName}\".", Severity.Info);
							}
							else if (result.DoEssentialStates && requestScheduler && leh != null)
							{
								leh(string.Empty, $"Essential states reduction is not compatible with computing optimal schedulers. No scheduler will be computed for property \"{propertyName}\".", Severity.Info);
							}
							break;

						case MDPAnalysisTechnique.LinearProgramming:
							result.DoS1 = requestS1;
							// Minimum probabilities always get S0 under linear programming, and
							// the same precedence of == over | applies.
							result.DoS0 = nd == NondeterminismResolution.Minimum | requestS0;
							result.DoEndComponents = requestEndComponents;
							result.DoTopological = requestTopological;
							result.DoComputeScheduler = false;
							if (requestScheduler && leh != null) leh(string.Empty, $"Computation of optimal schedulers is not implemented for linear programming. No scheduler will be computed for property \"{propertyName}\".", Severity.Info);
							break;

						default:
							throw new NotImplementedException();
					}
				}
				break;

			default:
				// Property types other than the three handled here throw, as do unlisted
				// techniques in the inner switches.
				throw new NotImplementedException();
		}

		return result;
	}
}
