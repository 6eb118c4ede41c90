using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using System.Globalization;

namespace Pelrifen.ModelChecking
{
	// computes the long-run average of a model using the techniques described in Baier, Christel, et al. "Model-checking algorithms for continuous-time Markov chains."
	// state m is called a markovian state if it has only markovian transitions, otherwise its called a probabilistic state
	// state p is called a probabilistic state if it has only probabilistic transitions, otherwise its called a markovian state
	// state p will be called a transient state in the context of probabilistic state space
	// a state can either be a markovian state or a probabilistic state.
	// as the markovian and probabilistic components of a state space are separeted using confluence reduction, we assume any state to be either probabilistic or markovian but not both
	// The terms "probabilistic" and "markovian" are simply two kinds of states
	// the word "branching" is also used interchangibly with "probabilistic"
	// the term "transient" is also used as a synonym of "transient in the context of probabilistic state space" along with "probabilistic"
	// finally, the term "action" is used interchangibly with "transition" to iterate over the transitions of a given state
	// the term transient state refers to a transient state of the probabilistic state space (the word transient state has a stronger semantic attached to probabilistic component)
	// if anywhere the word transient is used, then it refers to a transient in the context of probabilistic state space
	// a probabilistic state(p) is said to be transient if there is at least one action to another probabilistic state such that p's position changes
	// in other scenario the p is sais to be immediate
	// Step 1:
	//   Identification of maximal end components, by using confluence reduction and the algorithm proposed by L. de alfaro
	// Step 2:
	//    Qusetion: How to compute the long run average of markovian ECs?
	//    Long-run average of a markovian end component is computed by considering MEC as a subMA and then solving a LP to steady-state probabilities. By using steady-state probability vector, we
	//    could simply compute the long-run average measure with ease.
	// Step 3:
	//   Question: How to compute the long run average of probabilistic ECs?
	//   The behavior of probabilistic ECs is more complex than markovian ECs and therefore we requrie a more complex procedure to compute the long-run average of probabilistic ECs
	//   To be more specific, A path through any probabilistic ECs can visit a state an abitrary number of times before reaching a markovian ECs. To put it differently, a path in a probabilistic EC 
	//     can comprise of infinite states
	//     To deal with such infinite paths in a probabilistic EC, we set for a different approach which handles transient and immediate states more orgranized way
	//     Suppose we have a (simple) probabilistic EC (i.e. there does not exist any transitions to markovian states), then consider the following procedure to compute the long-run average:
	//       Let M = (orderfield {s1,s2, ... , sn}, A, P, LHS) denote an end component where si denotes a probabilistic state and Pi = {(Aj, pj)...} denote a probabilistic distribution such that
	//       pj >= 0 and Q1 = sum of pj's = 1 (by definition it denotes a probabilistic distribution). In the following for the sake of simplicity we use aji to denote (Aj, pj), 
	//       while aji are just arbitrary names to identify actions and has nothing to do with probabilities or rates.
	//       The procedure to compute the part of the long-run average (lets say H) based only on the rewards from the transition rewards of immediate states will use the following recusive procedure:
	//         H(s1) = Q1 * max(aji){pj * (H(kj) + r(aji))} where H(kj) = 0 if kj is a markovian state and r(aji) is the transition reward of the action aji
	//         H(s2) = Q2 * max(aji){pj * (H(kj) + r(aji))} where H(kj) = 0 if kj is a markovian state and r(aji) is the transition reward of the action aji
	//         .......
	//         H(sn) = Qn * max(aji){pj * (H(kj) + r(aji))} where H(kj) = 0 if kj is a markovian state and r(aji) is the transition reward of the action aji
	//     Remarks:
	//       The recursive procedure will evaluate the H(sn) expression by computing the maximum  choice by exploring the possible paths of the EC composed of the states and transition rewards of transient states
	//       The necessarily implies that such exploration will include, may include and only include cyclic paths and instantiating the expressions used to denote random variables
	//       To avoid infinite cycling and recursive instantiation of random variables, we stop the procedure when we either encounter a cycle (i.e. when all states of a given cyclic path appears more than once, defining the trace)
	//       or we stop the recursion when we encounter a markovian state
	//       Notice the projection of recusive expressions Hk for k in 1,2..,n and yet the coefficient is in fact the probability of being in position Hk. All Hk's are independent entities as such.
	// Step 4:
	//    Question: How to compute the long-run averate of a probabilistic EC with transitions to Markovian states?
	//    To answer the question we split the problem into several cases:
	//      Case (i): Such a probabilistic EC is acyclic
	//        In this case we use the idea used to compute the long-run average of acyclic local EC 
	//      Case (ii): Such a probabilistic EC is cyclic
	//        In this case we use the result from step 5 of our technique.
	// Step 5: Assume PEC - with exit to @ME
	//   now we have a probabilistic EC (recall its an EC) and it has a transitions toward markovian state
	//   we compute the long-run average of such ECs using the Sub-MEC and a variant of the the continuous time approximations coupled with some insights from multi-chain optimization schemes.
	//
	// the term "action" is used interchangibly with "transition" to iterate over the transitions of a given state
	// the term transient state refers to a transient state of the probabilistic state space (the word transient state has a stronger semantic attached to probabilistic component)
	// if anywhere the word transient is used, then it refers to a transient in the context of probabilistic state space
	internal static partial class LongRunAverage
	{
		/// <summary>
		/// Settings stored on a task under the key "LongRunAverage". A halfWidth of zero or below
		/// throws ArgumentOutOfRangeException.
		/// </summary>
		public sealed class LongRunAverageConfiguration
		{
			readonly double halfWidth;
			readonly bool isRateReward;
			readonly LongRunTechnique technique;
			
			readonly bool reportCancellation;

			public LongRunAverageConfiguration(double halfWidth, bool isRateReward, LongRunTechnique lt, bool reportCancellation)
			{
				if (halfWidth <= 0)
					throw new ArgumentOutOfRangeException(nameof(halfWidth));
				this.halfWidth = halfWidth;
				this.isRateReward = isRateReward;
				technique = lt;
				this.reportCancellation = reportCancellation;
			}

			public double HalfWidth => halfWidth;
			public bool IsRateReward => isRateReward;
			public LongRunTechnique Technique => technique;

			public bool ReportCancellation => reportCancellation;
		}

		/// <summary>
		/// Throws ArgumentNullException for a null task. Registers under the key that
		/// GetLongRunAverage reads. reportCancellation defaults to true.
		/// </summary>
		public static LongRunAverageConfiguration AddLongRunAverage(this PropertyAnalysisTask task, double halfWidth, bool isRateReward, LongRunTechnique lt, bool reportCancellation = true)
		{
			if (task is null)
			{
				throw new ArgumentNullException(nameof(task));
			}
			var config = new LongRunAverageConfiguration(halfWidth, isRateReward, lt, reportCancellation);
			task.AddConfiguration("LongRunAverage", config);
			return config;
		}

		public static LongRunAverageConfiguration GetLongRunAverage(this PropertyAnalysisTask task)
		{
			return (LongRunAverageConfiguration)task.GetConfiguration("LongRunAverage");
		}

		/// <summary>
		/// The run holds state-space arrays for its lifetime. The using block releases them whether
		/// Run returns or throws.
		/// </summary>
		public static double? Calculate(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace, AnalysisDataSet? dataSet, string statusFormat, OperationState operationState, LocationErrorHandler leh)
		{
			using (var run = new LongRunAverageRun(task, stateSpace))
			{
				return run.Run(dataSet, statusFormat, operationState, leh);
			}
		}

		// definition of a sub-markov automata 
		// A sub-markov automata either composes of all different nodes of markovian nature
		// or of all different nodes of probabilistic nature
		public class SubMA
		{
			// markovianStates denote the set of all those EC's state that are markovian in nature
			// no assumptions are to be made regarding the ordering of the states of markvoian States
			public List<long> markovianStates;
			// probabilisticStates denote the set of all those EC's states that are probabilityStates(here called transition states) in nature
			// no assumptions are to be made regarding the ordering of the probabilistic states
			public List<long> probabilisticStates;
			// probabalisticTranstions[i] denote the number of actions/transitions for the probabilistic state probabilisticStates[i]
			public List<List<long>> probabilisticTransitions;
			// externalIndToLocalInd contains the mapping between the actual indexes of markovianStates and probabilstic state
			// and their respective indexes for the set.
			// externalIndToLocalInd is local to SubMA
			Dictionary<long, long> externalIndToLocalInd = new Dictionary<long, long>();


			/// <summary>
			/// All lists start empty. probabilisticTransitions is kept index-parallel to
			/// probabilisticStates.
			/// </summary>
			public SubMA()
			{
				markovianStates = new List<long>();
				probabilisticStates = new List<long>();
				probabilisticTransitions = new List<List<long>>();
			}

			// adds a markovian state to SubMA and inserts an entry into externalInttoLocalInd hash function
			public void AddMarkovianState(long ms)
			{
				// Adding a state twice is ignored. The local index is the position in the list the
				// state went into, so markovian and probabilistic states are numbered separately.
				// For example, the first state of each kind both get local index 0.
				if (!externalIndToLocalInd.ContainsKey(ms))
				{
					markovianStates.Add(ms);
					int size = markovianStates.Count - 1;
					externalIndToLocalInd.Add(ms, size);
				}
			}
			// adds a probabilistic state to SubMA and inserts an entry into externalInttoLocalInd hash function
			public void AddProbabilisticState(long ps)
			{
				// Both kinds share one dictionary, so a state already added as markovian is
				// skipped here too. In that case no transition list is created for it.
				if (!externalIndToLocalInd.ContainsKey(ps))
				{
					probabilisticStates.Add(ps);
					int size = probabilisticStates.Count - 1;
					externalIndToLocalInd.Add(ps, size);
					// all states that are added to probabilistic state list should also occupy a space in probabilisticTransitions list
					probabilisticTransitions.Add(new List<long>());
				}
			}
			// adds a transition for the given probabilistic state
			public void AddProbabilisticTransition(long i, long t)
			{
				// Throws KeyNotFoundException if i was never added. The checked cast throws
				// OverflowException for a local index above int.MaxValue.
				int idLocal = checked((int)externalIndToLocalInd[i]);
				probabilisticTransitions[idLocal].Add(t);
			}

			public List<long> GetProbabilisticTransitions(long i) 
			{
				// Returns the stored list itself, not a copy, so changes made by the caller show
				// up in this SubMA.
				int idLocal = (int)externalIndToLocalInd[i];
				return probabilisticTransitions[idLocal];
			}
			// returns the local index of the element
			public long localIndex(long externalInd)
			{
				// Throws KeyNotFoundException for a state that is not in this SubMA; call Contains
				// first when unsure.
				return externalIndToLocalInd[externalInd];
			}

			public bool Contains(long extStateind) 
			{
				return externalIndToLocalInd.ContainsKey(extStateind);
			}

			public override string ToString()
			{
				string ret_string = "Markovian states:\n";
				for (int i = 0; i < markovianStates.Count; i++)
				{
					if (i > 0)
					{
						ret_string += ", ";
					}
					ret_string += markovianStates[i].ToString();
				}
				ret_string += "Probabilistic states:\n";
				for (int i = 0; i < probabilisticStates.Count; i++)
				{
					ret_string += probabilisticStates[i].ToString() + " [";
					// probabilisticTransitions[i] belongs to probabilisticStates[i] because both
					// lists grow together in AddProbabilisticState.
					for (int j = 0; j < probabilisticTransitions[i].Count; j++)
					{
						ret_string += probabilisticTransitions[i][j].ToString() + " ";
					}
					ret_string += "]\n";
				}
				return ret_string;
			}

		}


		// contains the underlying implementation details of the longrun average algorithm
		private partial class LongRunAverageRun : IDisposable
		{
			/// <summary>
			/// The pointer fields below are obtained in the constructor and stay valid until
			/// Dispose releases their disposers.
			/// </summary>
			readonly PropertyAnalysisTask task;
			readonly unsafe State* states;
			readonly unsafe double* exitRates;
			readonly unsafe Transition* transitions;
			readonly unsafe Branch* branches;
			readonly unsafe double* probabilities;
			readonly UnsafeBitSet target;
			readonly Disposer statesDisposer, exitRatesDisposer, transitionsDisposer, branchesDisposer, probabilitiesDisposer, targetDisposer;
			readonly StateSpace.StateSpace stateSpace;

			private delegate double OptimumFunction(double val1, double val2);

			readonly OptimumFunction Optimum;

			readonly double maxExitRate, minExitRate;
			readonly double avgExitRate;
			readonly long maxTransitions, minTransitions;
			readonly double avgTransitions;

			private bool isRateReward;


			readonly Dictionary<long, SubMA> endComponentsTable = new Dictionary<long, SubMA>();
			readonly Dictionary<long, SubMA> outgoingSubMA = new Dictionary<long, SubMA>();
			readonly SubMA emptyMECSubMA = new SubMA();
			// if the ECs are probabilistic in nature then we need a non-trivial method to compute the long-run average
			// we get insight to the behaviors of multi-objective problem to solve such problems
			// - Non-deterministic LRA
			public unsafe LongRunAverageRun(PropertyAnalysisTask task, StateSpace.StateSpace stateSpace)
			{
				this.task = task;
				this.stateSpace = stateSpace;
				// The technique sets both delegates together. LP pairs ComputeLRAForMECLP with
				// ComputeTotalRewardLP; otherwise the RVI and II variants are used, and the II
				// variant needs an interval-iteration configuration added to the task here.
				if (LongRunAverage.GetLongRunAverage(task).Technique == LongRunTechnique.LinearProgramming)
				{
					ComputeLRAForMEC = ComputeLRAForMECLP;
					ComputeTotalReward = ComputeTotalRewardLP;
				}
				else 
				{
					ComputeLRAForMEC = ComputeLRAForMECRVI;
					ComputeTotalReward = ComputeTotalRewardII;
					IntervalIteration.AddIntervalIteration(task, double.NaN, false, 0, false, false, Fpu.Default, FpPrecision.Double, FpRounding.Default, false);
				} 
				// Each getter hands back a disposer. All six are released together in Dispose.
				statesDisposer = stateSpace.GetStates(out states);
				exitRatesDisposer = stateSpace.GetExitRates(out exitRates);
				transitionsDisposer = stateSpace.GetTransitions(out transitions);
				branchesDisposer = stateSpace.GetBranches(out branches);
				probabilitiesDisposer = stateSpace.GetDoubleProbabilities(out probabilities);
				targetDisposer = stateSpace.GetBitmap(task.TargetStatesKey, out target);

				// These locals shadow the readonly fields while accumulating; each field is
				// assigned once after the loop.
				double maxExitRate = 0;
				// These are seed values. With no markovian states minExitRate stays
				// double.MaxValue, and with no probabilistic states minTransitions stays
				// Int32.MaxValue; PrintData reports these as they are.
				double minExitRate = double.MaxValue;
				double accumulatedExitRate = 0;
				double accumulatedTransitions = 0;
				long maxTransitions = 0;
				long minTransitions = Int32.MaxValue;
				long numMarkovianStates = 0;
				long numProbabilisticStates = 0;

				// compute some simple statistics about the Stat Space
				for (long i = 0; i < stateSpace.StateCount; i++)
				{
					var state = states[i];
					var exitRate = exitRates != null && !double.IsNaN(exitRates[i]) ? exitRates[i] : 1; // discrete time and absorbing states: one time unit per step
					// calculcations for markovian states
					if (IsMarkovian(i))
					{
						maxExitRate = Math.Max(maxExitRate, exitRate);
						minExitRate = Math.Min(minExitRate, exitRate);
						accumulatedExitRate += exitRate;
						numMarkovianStates++;
					}
					// calculations for transient states i.e. branching states
					else
					{
						maxTransitions = Math.Max(maxTransitions, state.TransitionCount);
						minTransitions = Math.Min(minTransitions, state.TransitionCount);
						accumulatedTransitions += state.TransitionCount;
						numProbabilisticStates++;
					}
				}
				this.maxExitRate = maxExitRate;
				this.minExitRate = minExitRate;
				// Guards the division. For example, three markovian states with rates 1, 2 and 6
				// give an average of 3.
				if (numMarkovianStates > 0)
				{// prevent 0 / 0
					avgExitRate = accumulatedExitRate / numMarkovianStates;
				}
				else
				{
					avgExitRate = 0;
				}
				this.maxTransitions = maxTransitions;
				this.minTransitions = minTransitions;
				if (numProbabilisticStates > 0)
				{// prevent 0 / 0
					avgTransitions = accumulatedTransitions / numProbabilisticStates;
				}
				else
				{
					avgTransitions = 0;
				}

				// Optimum stays null for any resolution other than Max or Min. NotOptimum and
				// IsStrictlyBetter may only be called when it is set, or they throw
				// NullReferenceException.
				if (task.NondeterminismResolution == NondeterminismResolution.Maximum)
				{
					Optimum = Math.Max;
				}
				else if (task.NondeterminismResolution == NondeterminismResolution.Minimum)
				{
					Optimum = Math.Min;
				}
				else
				{
					Optimum = null;
				}
			}
			
			public void Dispose()
			{
				statesDisposer.Dispose();
				exitRatesDisposer.Dispose();
				transitionsDisposer.Dispose();
				branchesDisposer.Dispose();
				probabilitiesDisposer.Dispose();
				targetDisposer.Dispose();
			}

			/// <summary>
			/// Returns the argument Optimum did not choose. With Max, NotOptimum(3, 5) gives 3;
			/// equal arguments return val2, which has the same value.
			/// </summary>
			private double NotOptimum(double val1, double val2)
			{
				return (Optimum(val1, val2) != val1) ? val1 : val2;
			}

			/// <summary>
			/// Equal values never count as better. With Min, IsStrictlyBetter(2, 4) is true and
			/// IsStrictlyBetter(4, 4) is false.
			/// </summary>
			private bool IsStrictlyBetter(double val1, double val2)
			{
				return val1 != val2 && (Optimum(val1, val2) == val1);
			}

			private static Interval ComputeInitialValues(SubMA M, bool isPSAcyclic)
			{
				return isPSAcyclic ? new Interval(0, 0) : new Interval(-1, -1);
			}
			private void ComputeDistanceToMasked(bool[] smask, long[] distance, out bool isAcyclic)
			{

				List<KeyValuePair<int, int>?> distanceForStates = new List<KeyValuePair<int, int>?>((int)stateSpace.StateCount);
				for (int i = 0; i < stateSpace.StateCount; i++)
				{
					distanceForStates.Add(null);
				}
				bool[] visited = Enumerable.Repeat(false, (int)stateSpace.StateCount).ToArray();
				bool? isCyclicOrNot = null;
				for (int i = 0; i < stateSpace.StateCount; i++) 
				{
					DistanceForState(i, visited, distanceForStates, smask, ref isCyclicOrNot);
				}
				// isAcyclic is true only if no DistanceForState call set isCyclicOrNot. distance
				// is written only in that case.
				if (isCyclicOrNot == null)
				{
					isAcyclic = true;
				}
				else 
				{
					isAcyclic = false;
				}
				if (isAcyclic) // sort and pack them together. states with the same distance gets closer.
				{
					List<KeyValuePair<int, int>> temp = new List<KeyValuePair<int, int>>((int)stateSpace.StateCount);
					for (int i = 0; i < stateSpace.StateCount; i++)
					{
						KeyValuePair<int, int>? val = distanceForStates[i];
						Debug.Assert(val != null);
						temp.Add(val.Value);
					}
					temp.Sort((pair1, pair2) => pair1.Value.CompareTo(pair2.Value));
					int cnt = 0;
					foreach (KeyValuePair<int, int> k in temp)
					{
						if (k.Value != 0)
						{
							distance[cnt++] = k.Key;
						}
					}
				}
				
			}
			
			private delegate Interval IntervalIterationFunction(PropertyAnalysisTask task, 
			                                                   StateSpace.StateSpace stateSpace,
			                                                   int boundValue,
			                                                   long[]? stateOrderedFilter,
			                                                   bool[]? transitionFilter,
			                                                   LocationErrorHandler leh,
			                                                   CancellationToken ct,
			                                                   bool reportCancellation,
			                                                   out long iterationCount,
			                                                   out double error);

			IntervalIterationFunction IntervalIterationAlgo;

			private delegate double? LRAForMECFunction(SubMA M, LocationErrorHandler leh, CancellationToken ct,
			                                                       bool reportCancellation, ref double currentWidth, double allowedWidth = 0);

			readonly LRAForMECFunction ComputeLRAForMEC;
			private delegate double? TotalRewardFunction(StateSpace.StateSpace stateSpace,
			                                             long initialState,
			                                             double minMECValue,
			                                             double maxMECValue,
			                                             Dictionary<long, double> mecValues,
			                                             LocationErrorHandler leh,
			                                             CancellationToken ct,
			                                             ref double currentWidth,
			                                             double allowedWidth = 0);
			readonly TotalRewardFunction ComputeTotalReward;

			/// <summary>
			/// True as soon as any end component has no markovian state. Run rejects such models
			/// before solving anything.
			/// </summary>
			private bool IsZeno()
			{
				foreach (KeyValuePair<long, SubMA> KV in endComponentsTable)
				{
					if (KV.Value.markovianStates.Count == 0)
					{
						return true;
					}
				}
				return false;
			}

			/// <summary>
			/// Bounds are written, to the outer data set, only when the MEC phase had finished and
			/// the run then failed or was cancelled. The statistics always go into a child set,
			/// which is attached only if dataSet is non-null.
			/// </summary>
			private void PrintData(AnalysisDataSet? dataSet, bool gotError, bool isCancelled, bool ecCompleted, double result, Interval resultBounds, Stopwatch watch)
			{
				var analysisDataSet = new AnalysisDataSet("LongRunAverage", null, null);
				if ((isCancelled || gotError) && ecCompleted)
				{
					var finalResultBounds = new DoubleInterval(new DoubleLowerBound(resultBounds.Lower, true), new DoubleUpperBound(resultBounds.Upper, true));
					dataSet?.AddResult(new AnalysisResult("Long run average reward bounds", finalResultBounds.ToString(CultureInfo.InvariantCulture)), AnalysisDataSet.Position.Append);
				}
				analysisDataSet.AddResult(new AnalysisResult(name: "Time", value: watch.Elapsed.TotalSeconds), AnalysisDataSet.Position.Append);
				analysisDataSet.AddResult(new AnalysisResult(name: "Max. end components", value: endComponentsTable.Count), AnalysisDataSet.Position.Append);
				analysisDataSet.AddResult(new AnalysisResult(name: "Max. exit rate", value: maxExitRate), AnalysisDataSet.Position.Append);
				analysisDataSet.AddResult(new AnalysisResult(name: "Min. exit rate", value: minExitRate), AnalysisDataSet.Position.Append);
				analysisDataSet.AddResult(new AnalysisResult(name: "Avg. exit rate", value: avgExitRate), AnalysisDataSet.Position.Append);
				analysisDataSet.AddResult(new AnalysisResult(name: "Max number of actions", value: maxTransitions), AnalysisDataSet.Position.Append);
				analysisDataSet.AddResult(new AnalysisResult(name: "Min number of actions", value: minTransitions), AnalysisDataSet.Position.Append);
				analysisDataSet.AddResult(new AnalysisResult(name: "Avg. number of actions", value: avgTransitions), AnalysisDataSet.Position.Append);

				dataSet?.AddDataSet(analysisDataSet, AnalysisDataSet.Position.Append);
			}

			/// <summary>
			/// Every failure path reports through PrintData and returns null. The outer finally
			/// marks the operation completed on all paths.
			/// </summary>
			public unsafe double? Run(AnalysisDataSet? dataSet, string statusFormat, OperationState operationState, LocationErrorHandler leh)
			{
				operationState.Status = string.Format(statusFormat, "computing long run average");
				try
				{
					var watch = Stopwatch.StartNew();
					var cancellationToken = operationState.CancellationToken;
					var previousProgress = operationState.Progress;
					LongRunAverageConfiguration lraConfig = GetLongRunAverage(task);
					isRateReward = lraConfig.IsRateReward;
					bool reportCancellation = lraConfig.ReportCancellation;
					// Relative progress weights for the three phases, in the order used below: end
					// components (opStates[0]), per-MEC values (opStates[1]) and the collapsed
					// model (opStates[2]).
					float[] allocs = new float[3] { 1, 5.0f, 2 };
					OperationState[] opStates = operationState.Bind(allocs);
					double result = 0;
					bool ecCompleted = false;
					bool isError = false;
					bool isCancelled = false;
					Interval bound = new Interval(0, 0);

					try
					{
						// The end-component configuration must be on the task before
						// ComputeEndComponents runs. Its EndComponentsKey names the data read
						// below.
						EndComponents.EndComponentsConfiguration ecConfig = EndComponents.AddEndComponents(task, "End components", -1, -1, false, false, false);
						if (EndComponents.ComputeEndComponents(task, stateSpace, null, statusFormat, leh, opStates[0]) == false)
						{
							isError = true;
							PrintData(dataSet, isError, isCancelled, ecCompleted, double.NaN, new Interval(double.NaN, double.NaN), watch);
							return null;
						}

						// ptr is valid only inside this using block, so ExtractMECInfo and the
						// Zeno check must run here.
						using (var data = stateSpace.GetData<int>(ecConfig.EndComponentsKey, out int* ptr))
						{
							ExtractMECInfo(ptr);
							if (IsZeno())
							{
								leh(string.Empty, "Zeno MA models are not supported.", Severity.Error);
								isError = true;
								PrintData(dataSet, isError, isCancelled, ecCompleted, double.NaN, new Interval(double.NaN, double.NaN), watch);
								return null;
							}

						}

						{
							// create state and intervals using allocateData
							stateSpace.AllocateData<double>(key: "OldValues", count: stateSpace.StateCount, zeroMemory: true);
							stateSpace.AllocateData<Interval>(key: "Intervals", count: stateSpace.StateCount);
							stateSpace.AllocateData<double>(key: "Values", count: stateSpace.StateCount);
							stateSpace.AllocateData<double>(key: "RelativeValues", count: stateSpace.StateCount, zeroMemory: true);


							long indexOfCurrentMEC = 0;
							double currentWidth = double.PositiveInfinity;
							Dictionary<long, double> lraForMECs = new Dictionary<long, double>();
							// These seeds let the first MEC value replace both bounds. For
							// example, MEC values 0.4 and 0.9 give bounds [0.4, 0.9].
							double lowerBound = Double.MaxValue, upperBound = Double.MinValue;
							// Each MEC gets two thirds of the requested half-width, and the
							// collapsed model below gets twice that. For example, half-width 0.03
							// gives 0.02 per MEC and 0.04 for the total reward.
							double halfWidthECs = 2 * lraConfig.HalfWidth / 3.0;

							double temp= halfWidthECs;
							foreach (var pair in endComponentsTable)
							{
								// The status is built before currentWidth is reset, so it shows
								// the width reached by the previous MEC.
								opStates[1].Status = string.Format(statusFormat, "computing long-run rewards for MEC " + indexOfCurrentMEC.ToString(CultureInfo.InvariantCulture) +
								(double.IsPositiveInfinity(currentWidth) ? string.Empty : ", width " + currentWidth.ToString("G2", CultureInfo.InvariantCulture)));
							
								// Reset so that one MEC's width never carries over into the next
								// call.
								currentWidth = double.PositiveInfinity;
								double? currentMECRewards = ComputeLRAForMEC(pair.Value, leh, cancellationToken, reportCancellation, ref currentWidth, temp);
								// A null from any single MEC ends the whole run with no partial
								// result.
								if (currentMECRewards != null)
								{
									lraForMECs.Add(pair.Key, (double)currentMECRewards);
									lowerBound = Math.Min(lowerBound, (double)currentMECRewards);
									upperBound = Math.Max(upperBound, (double)currentMECRewards);
									// Counts only MECs that were solved; the count appears in the
									// status text.
									indexOfCurrentMEC++;
								}
								else
								{
									leh(string.Empty, "Linear programming solver could not find the solution for one of the subproblems.", Severity.Error);
									isError = true;
									PrintData(dataSet, isError, isCancelled, ecCompleted, double.NaN, new Interval(double.NaN, double.NaN), watch);
									return null;
								}
							}
							opStates[1].Progress = 1;
							opStates[1].MarkCompleted();
							// From here on, an error or cancellation reports the MEC bounds
							// through PrintData.
							ecCompleted = true;

							bound.Lower = lowerBound;
							bound.Upper = upperBound;
						
							// create a copy of Original State Space and collapse the MECSs
							task.TargetStatesKey = "target";
							// doing   p_ma * x(s') + (1 - p_ma)x(s)
							// semantically x(s') finds that MSs are singleton. Hence, normally performing state space collapsing will not find innate ECs
							// but however, it will merge all MSs into one single state, effectively eliminating it.
							
							double subTaskWidth = double.PositiveInfinity;
							opStates[2].Status = string.Format(statusFormat, "computing expected total reward on collapsed MDP" +
							                                                 (double.IsPositiveInfinity(subTaskWidth) ? string.Empty : ", width " + (subTaskWidth * 0.5).ToString("G2", CultureInfo.InvariantCulture)));
							
							StateSpace.StateSpace collapsedStateSpace = CollapseEndComponents(out long copyOfInitialState);
							// The per-MEC values and their range are passed to the collapsed
							// problem with the larger width allowance, 2 * halfWidthECs.
							double? totalReward = ComputeTotalReward(collapsedStateSpace, copyOfInitialState, lowerBound, upperBound, lraForMECs, leh, cancellationToken, ref subTaskWidth, 2 * halfWidthECs);
							
							// Failing after the MEC phase still reports the MEC bounds, which are
							// in bound by now.
							if (totalReward == null)
							{
								leh(string.Empty, "Linear programming solver could not find the solution for one of the subproblems.", Severity.Error);
								isError = true;
								PrintData(dataSet, isError, isCancelled, ecCompleted, double.NaN, bound, watch);
								return null;
							}
							result = (double)totalReward;
							
							opStates[2].Progress = 1;
							opStates[2].MarkCompleted();
						}
					}
					catch (OperationCanceledException)
					{
						if (lraConfig.ReportCancellation)
						{
							leh(string.Empty, $"Value iteration for property \"{task.PropertyName}\" was aborted before convergence.", Severity.Information);
						}
						isCancelled = true;
						PrintData(dataSet, isError, isCancelled, ecCompleted, double.NaN, bound, watch);
						return null;
					}
					watch.Stop();
					// On success the NaN bounds are passed but never printed, because neither
					// error nor cancellation is set.
					PrintData(dataSet, isError, isCancelled, ecCompleted, result, new Interval(double.NaN, double.NaN), watch);
					operationState.Progress = 1;
					return result;
				}
				finally
				{
					operationState.MarkCompleted();
				}
			}
		}

	}
}
