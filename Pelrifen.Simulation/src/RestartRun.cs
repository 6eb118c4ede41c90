/*
 * Splits simulation runs by importance level and adds their results up with weights. The wrapped
 * run gets jump and end handlers and, after its first state, takes each initial state from slot 0
 * of an agenda of pending runs, so each PerformRun call on it simulates one agenda entry. When a
 * jump raises the importance, copies of the new state are queued for each level crossed. When a
 * run ends, its nonzero property results are weighted and added, and the last agenda entry moves
 * into slot 0.
 */
using Pelrifen.Exploration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Pelrifen.Simulation {
	internal sealed class RestartRun<T>: ISimulationRun where T: struct, IState<T> {
		private readonly SimulationRun<T> run;
		private readonly ImportanceFunction<T> importanceFunction;
		private readonly PropertyRunEvaluator<T>[] propertyEvaluators2;
		private readonly bool collectDiagnostics;

		/// <summary>
		/// These four arrays run in parallel, one entry per pending run: slot 0 holds the run being
		/// simulated, and count includes it.
		/// </summary>
		private T[] agenda = new T[16];
		private int[] creationLevel = new int[16];
		private StatePredicates[] statePredicates = new StatePredicates[16];
		private double[][] propertyEvaluatorResults = new double[16][];
		private double[] results;
		private int count;

		private int initialStateLevel;


		public RestartRun(SimulationRun<T> run, ImportanceFunction<T> importanceFunction, PropertyRunEvaluator<T>[] propertyEvaluators, bool collectDiagnostics) {
			if(run == null)
				throw new ArgumentNullException("run");
			if(importanceFunction == null)
				throw new ArgumentNullException("importanceFunction");
			if(propertyEvaluators == null)
				throw new ArgumentNullException("propertyEvaluators");
			this.run = run;
			this.importanceFunction = importanceFunction;
			this.propertyEvaluators2 = propertyEvaluators;
			this.collectDiagnostics = collectDiagnostics;
			this.results = new double[propertyEvaluators.Length];
			for(int i = 0; i < this.propertyEvaluatorResults.Length; i++)
				this.propertyEvaluatorResults[i] = new double[propertyEvaluators.Length];
			run.SetJumpHandler(this.OnJump);
			run.SetEndHandler(this.OnEnd);
		}


		public string RunType { get { return run.RunType + " / RESTART"; } }


		private void GetInitialState(Random rng, out T initialState, out StatePredicates sp) {
			initialState = agenda[0];
			agenda[0] = default(T);
			sp = statePredicates[0];
		}


		public void PerformRun(SimulationRunResultHandler resultHandler) {
			// get the value of all property evaluators in the first state
			SimulationRunResultHandler PropertyEvaluatorResultHandler = delegate (int propertyEvaluatorIndex, double result) {
				// WORKAROUND: the property evaluator can be invoked more than once if the initial state is a target state -> PerformRun() in this case ignores the second (and further) evaluation(s).
				if(Double.IsNaN(propertyEvaluatorResults[0][propertyEvaluatorIndex]))
					propertyEvaluatorResults[0][propertyEvaluatorIndex] = result;
			};
			for(int i = 0; i < results.Length; i++) {
				results[i] = 0;
				this.propertyEvaluatorResults[0][i] = Double.NaN;
			}
			count = 1;
			// If the run already ends in the first state, its property values are reported without
			// weights and no splitting happens.
			if(run.GetInitialState(null, out agenda[0], out statePredicates[0], PropertyEvaluatorResultHandler)) {
				for(int i = 0; i < results.Length; i++)
					resultHandler(i, propertyEvaluatorResults[0][i]);
				return;
			}
			creationLevel[0] = 0;
			initialStateLevel = importanceFunction.GetImportanceLevel(ref agenda[0]);
			// Splitting the initial state over every level from 0 up to its own gives it as many
			// copies as a run that climbed there.
			Split(ref agenda[0], statePredicates[0], 0, initialStateLevel);
			run.OverrideInitialStateCreation(this.GetInitialState);
			try {
				// Each call uses up agenda[0] through GetInitialState; OnEnd refills slot 0 or
				// brings count down to 0.
				while(count != 0)
					run.PerformRun(PropertyEvaluatorResultHandler);
				for(int i = 0; i < results.Length; i++)
					resultHandler(i, results[i]);
			}
			finally {
				// The finally block puts the wrapped run back on its own initial states even when
				// a run throws.
				run.OverrideInitialStateCreation(null);
			}
		}


		/// <summary>
		/// Rising importance queues copies for each level from one above the old level up to the
		/// new one. Falling below the level at which the current run was created is answered with
		/// true.
		/// </summary>
		private bool OnJump(ref T previousState, ref T newState, StatePredicates newStatePredicates) {
			statePredicates[0] = newStatePredicates;
			int oldImportance = importanceFunction.GetImportanceLevel(ref previousState);
			int newImportance = importanceFunction.GetImportanceLevel(ref newState);
			if(oldImportance < newImportance) {
				Split(ref newState, newStatePredicates, oldImportance + 1, newImportance);
				return false;
			} else if(creationLevel[0] > newImportance)
				return true;
			return false;
		}


		/// <summary>
		/// Each result is divided by the splitting factors of all levels from the final state's
		/// level down to 0: at level 1 with factors 3 and 2, a result of 1 adds 1/6. The last
		/// pending entry then fills slot 0, and its old slot is cleared.
		/// </summary>
		private void OnEnd(ref T state) {
			for(int i = 0; i < results.Length; i++) {
				double evaluatorResult = this.propertyEvaluatorResults[0][i];
				if(!Double.IsNaN(evaluatorResult) && evaluatorResult != 0.0)
					results[i] += GetWeight(importanceFunction.GetImportanceLevel(ref state), evaluatorResult);
			}
			if(--count != 0) {
				int last = count;
				agenda[0] = agenda[last];
				creationLevel[0] = creationLevel[last];
				statePredicates[0] = statePredicates[last];
				Array.Copy(this.propertyEvaluatorResults[last], this.propertyEvaluatorResults[0], results.Length);
			}
			agenda[count] = default(T);
		}


		/// <summary>
		/// Each level multiplies the runs so far by its factor and adds (factor - 1) times that
		/// many copies: factors 3 and then 2 add 2 and then 3 copies, 6 runs in all. Copies take
		/// slot 0's property results and record the level they were created at. Overflow, or more
		/// than 262144 runs, throws.
		/// </summary>
		private void Split(ref T state, StatePredicates sp, int firstLevel, int lastLevel) {
			int newRuns = 1;
			for(int i = firstLevel; i <= lastLevel; i++) {
				int factor = importanceFunction.GetSplittingFactor(i);
				int newNewRuns;
				try {
					newNewRuns = checked((factor - 1) * newRuns);
					newRuns = checked(newRuns + newNewRuns);
				} catch(OverflowException) {
					throw new ExplorationException("Too much splitting in a single jump (" + ((long)(factor - 1) * (long)newRuns).ToString(CultureInfo.InvariantCulture) + " new splits).");
				}
				if(newRuns > 262144)
					throw new ExplorationException("Too much splitting in a single run (" + (newRuns - 1).ToString(CultureInfo.InvariantCulture) + " splits pending).");
				Reserve(newNewRuns);
				for(int j = 0; j < newNewRuns; j++) {
					state.CopyTo(out this.agenda[count]);
					this.creationLevel[count] = i;
					this.statePredicates[count] = sp;
					Array.Copy(this.propertyEvaluatorResults[0], this.propertyEvaluatorResults[count], results.Length);
					count++;
				}
			}
		}


		private void Reserve(int newRunCount) {
			if(agenda.Length < count + newRunCount) {
				int oldLength = agenda.Length;
				// All four arrays are resized to the same length, and each new slot gets its own
				// row of property results.
				int newLength = Math.Max(agenda.Length * 2, count + newRunCount); // at least 'newRunCount' new entries should fit: the agenda needs to grow only once
				Array.Resize(ref agenda, newLength);
				Array.Resize(ref creationLevel, newLength);
				Array.Resize(ref statePredicates, newLength);
				Array.Resize(ref this.propertyEvaluatorResults, newLength);
				for(int newEntry = oldLength; newEntry < this.propertyEvaluatorResults.Length; newEntry++)
					this.propertyEvaluatorResults[newEntry] = new double[this.results.Length];
			}
		}


		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private double GetWeight(int level, double value = 1.0) {
			for(; level >= 0; level--)
				value /= importanceFunction.GetSplittingFactor(level);
			return value;
		}


		public double AverageRunLength { get { return Double.NaN; } }
	}
}
