using System;
using System.Collections.Generic;
using Pelrifen.Exploration.Formulas;
using Boolean = Pelrifen.Exploration.Formulas.Boolean;

namespace Pelrifen.Exploration.Compiled
{
	/// <summary>
	/// Represents a network of compiled timed automata.
	/// </summary>
	/// <typeparam name="T">The type to be used to represent states.</typeparam>
	/// <typeparam name="TT">The type to be used to represent transient information.</typeparam>
	public abstract class NetworkBase<T, TT> : Network<T>
		where T : struct, IState<T>
		where TT : struct
	{
		/// <summary>
		/// The compiled parts of the network.
		/// </summary>
		protected AutomatonBase<T, TT>[] components;

		/// <summary>
		/// The compiled edge label of the network.
		/// </summary>
		protected string[] edgeLabels;

		/// <summary>
		/// The synchronisation sets.
		/// </summary>
		protected SyncIndexVector[] syncIndexVectors;

		/// <summary>
		/// The parameters of the network.
		/// </summary>
		protected Pair<string, Type>[] parameters;

		/// <summary>
		/// The exploration configuration.
		/// </summary>
		private readonly ExplorationConfiguration config;

		/// <summary>
		/// The symbolic representations of symbolic clock variables.
		/// </summary>
		private readonly int[] symbolicClockVariables;

		/// <summary>
		/// The symbolic representations of symbolic continuous variables.
		/// </summary>
		private readonly int[] symbolicContinuousVariables;

		/// <summary>
		/// Each thread builds its own Synchroniser in GetTransitions, so its working state is never
		/// shared between threads. Being static in a generic class, it is shared by all networks
		/// with the same T and TT on that thread. Its sizes come from whichever network created it
		/// first.
		/// </summary>
		[ThreadStatic]
		private static Synchroniser<T> syncSet;

		/// <summary>
		/// Gets the symbolic representation of global initial states.
		/// </summary>
		/// <returns>The formula.</returns>
		protected abstract Formula GetSymbolicGlobalInitialStates();

		/// <summary>
		/// Initialises a new network of timed automata.
		/// </summary>
		/// <param name="config">The configuration to use during exploration.</param>
		/// <param name="symbolicClockVariables">The symbolic representations of symbolic clock variables.</param>
		/// <param name="symbolicContinuousVariables">The symbolic representations of symbolic continuous variables.</param>
		protected NetworkBase(string config, int[] symbolicClockVariables, int[] symbolicContinuousVariables)
		{
			// The configuration arrives in its round-trip text form and is parsed once here.
			this.config = ExplorationConfiguration.FromRoundtripString(config);
			this.symbolicClockVariables = symbolicClockVariables;
			this.symbolicContinuousVariables = symbolicContinuousVariables;
		}

		/// <summary>
		/// Initialises local data structures.
		/// </summary>
		protected void Initialise()
		{
		}

		/// <summary>
		/// Gets the configuration to use during exploration.
		/// </summary>
		public override ExplorationConfiguration Configuration { get { return this.config; } }

		/// <summary>
		/// Gets the components of the network.
		/// </summary>
		public override Component<T>[] Components
		{
			get
			{
				var array = components;
				// Array covariance returns the same array without copying. Storing an element that
				// is not an AutomatonBase<T, TT> through this reference throws
				// ArrayTypeMismatchException.
				Component<T>[] migrationArray = array;
				return migrationArray;
			}
		}

		/// <summary>
		/// Gets the edge labels used in the network.
		/// </summary>
		public override string[] EdgeLabels { get { return this.edgeLabels; } }

		/// <summary>
		/// Gets the automata of the network.
		/// </summary>
		internal AutomatonBase<T, TT>[] Automata { get { return this.components; } }

		/// <summary>
		/// Gets the symbolic representations of symbolic clock variables.
		/// </summary>
		public override int[] SymbolicClockVariables { get { return this.symbolicClockVariables; } }

		/// <summary>
		/// Gets the symbolic representations of symbolic continuous variables.
		/// </summary>
		public override int[] SymbolicContinuousVariables { get { return this.symbolicContinuousVariables; } }

		/// <summary>
		/// Symbolically computes the set of initial states.
		/// </summary>
		/// <returns>The formula that represents the set of states.</returns>
		public override Formula GetSymbolicInitialStates()
		{
			// The global initial-state formula seeds the conjunction with the components'
			// formulas.
			var result = GetSymbolicGlobalInitialStates();

			for (int i = 0; i < components.Length; ++i)
			{
				var cf = components[i].GetSymbolicInitialStates();
				// Identity checks against the shared Boolean instances keep the formula small. A
				// True result is replaced, a False component ends the loop, and True components
				// are skipped. For example, global True and components a, True, b give And(a, b).
				// A fourth component c gives And(And(a, b), c).
				if (ReferenceEquals(result, Boolean.True))
				{
					result = cf;
				}
				else if (ReferenceEquals(cf, Boolean.False))
				{
					// Only the shared Boolean.False instance is recognised here; an equivalent
					// formula built elsewhere is conjoined like any other.
					return Boolean.False;
				}
				else if (!ReferenceEquals(cf, Boolean.True))
				{
					result = new Operation(Operator.And, new Formula[] { result, cf });
				}
			}

			return result;
		}

		/// <summary>
		/// Gets the transitions that can be taken from a given state.
		/// </summary>
		/// <param name="state">The state to check.</param>
		/// <param name="excludeCurrentlyDisabledTransitions">Whether transitions that are not currently enabled (based on clock or continuous variables), should be excluded.</param>
		/// <returns>The transitions that can be taken from the state.</returns>
		public sealed override Synchronisation[] GetTransitions(ref T state, bool excludeCurrentlyDisabledTransitions = false)
		{
			// Created lazily on the first call on each thread.
			if (syncSet == null)
				syncSet = new Synchroniser<T>(components.Length, this.edgeLabels.Length);
			return syncSet.Synchronise(this, syncIndexVectors, ref state, excludeCurrentlyDisabledTransitions);
		}

		/// <summary>
		/// Gets the invariant of a current location.
		/// </summary>
		/// <param name="state">The state for which to check invariants.</param>
		/// <returns>The truth value of the invariant.</returns>
		public sealed override bool GetInvariant(ref T state)
		{
			// Stops at the first component whose invariant is false.
			foreach (var c in components)
				if (!c.GetInvariant(ref state))
					return false;

			return true;
		}

		/// <summary>
		/// Gets the symbolic representation of the invariant of a state.
		/// </summary>
		/// <param name="state">The state for which to check invariants.</param>
		/// <returns>The formula that represents the invariant.</returns>
		public sealed override Formula GetSymbolicInvariant(ref T state)
		{
			Formula invariant = Boolean.True;

			foreach (var c in components)
			{
				Formula invs = c.GetSymbolicInvariant(ref state);

				if (ReferenceEquals(invariant, Boolean.True))
				{
					invariant = invs;
				}
				else if (ReferenceEquals(invs, Boolean.False))
				{
					return Boolean.False;
				}
				else if (!ReferenceEquals(invs, Boolean.True))
				{
					invariant = new Operation(Operator.And, new Formula[] { invariant, invs });
				}
			}

			return invariant;
		}

		/// <summary>
		/// Gets the invariant of a current location.
		/// </summary>
		/// <param name="state">The state for which to check the invariant.</param>
		/// <param name="timeConstraint">The derived constraint of the clock variables. Will be empty if not satisfied.</param>
		public sealed override void GetInvariant(ref T state, ref DoubleIntervalSet timeConstraint)
		{
			foreach (var c in components)
			{
				// Checked before each component, so once the constraint is empty the remaining
				// components are not called.
				if (timeConstraint.IsEmpty)
					return;
				c.GetInvariant(ref state, ref timeConstraint);
			}
		}

		/// <summary>
		/// Gets the invariant of a current location.
		/// </summary>
		/// <param name="state">The state for which to check the invariant.</param>
		/// <param name="timeConstraint">The derived constraint of the clock variables. Will be empty if not satisfied.</param>
		public sealed override void GetInvariant(ref T state, ref Int32IntervalSet timeConstraint)
		{
			foreach (var c in components)
			{
				if (timeConstraint.IsEmpty)
					return;
				c.GetInvariant(ref state, ref timeConstraint);
			}
		}

		/// <summary>
		/// Gets the invariant of a current location.
		/// </summary>
		/// <param name="state">The state for which to check the invariant.</param>
		/// <param name="zone">The derived constraint of the clock variables. Will be empty if not satisfied.</param>
		public sealed override void GetInvariant(ref T state, ref DifferenceBoundMatrix zone)
		{
			foreach (var c in components)
			{
				if (zone.IsEmpty)
					return;
				c.GetInvariant(ref state, ref zone);
			}
		}

		/// <summary>
		/// Gets the guard of a current state and edge.
		/// </summary>
		/// <param name="state">The state for which to check the guard.</param>
		/// <param name="transition">The edges used to take the transition.</param>
		/// <returns>The truth value of the guard.</returns>
		public sealed override bool GetGuard(ref T state, Synchronisation transition)
		{
			// Transitions is indexed by component, with -1 marking a component that does not take
			// part. transition.Length must therefore not exceed components.Length.
			for (int i = 0; i < transition.Length; ++i)
				if (transition.Transitions[i] != -1)
					if (!components[i].GetGuard(ref state, transition.Transitions[i]))
						return false;

			return true;
		}

		/// <summary>
		/// Gets the symbolic representation of the guard of a state.
		/// </summary>
		/// <param name="state">The state for which to check the guard.</param>
		/// <param name="transition">The edges used to take the transition.</param>
		/// <returns>The formula that represents the guard.</returns>
		public sealed override Formula GetSymbolicGuard(ref T state, Synchronisation transition)
		{
			// Combined with the same True/False identity rules as GetSymbolicInitialStates, over
			// participating components only.
			Formula guard = Boolean.True;

			for (int i = 0; i < transition.Length; ++i)
				if (transition.Transitions[i] != -1)
				{
					Formula gsyms = components[i].GetSymbolicGuard(ref state, transition.Transitions[i]);

					if (ReferenceEquals(guard, Boolean.True))
					{
						guard = gsyms;
					}
					else if (ReferenceEquals(gsyms, Boolean.False))
					{
						return Boolean.False;
					}
					else if (!ReferenceEquals(gsyms, Boolean.True))
					{
						guard = new Operation(Operator.And, new Formula[] { guard, gsyms });
					}
				}

			return guard;
		}

		/// <summary>
		/// Gets the guard of a current state and edge.
		/// </summary>
		/// <param name="state">The state for which to check the guard.</param>
		/// <param name="transition">The edges used to take the transition.</param>
		/// <param name="timeConstraint">The derived constraint of the clock variables. Will be empty if not satisfied.</param>
		public sealed override void GetGuard(ref T state, Synchronisation transition, ref DoubleIntervalSet timeConstraint)
		{
			// The emptiness check runs only before participating components; an empty constraint
			// skips the remaining guards.
			for (int i = 0; i < transition.Length; ++i)
				if (transition.Transitions[i] != -1)
				{
					if (timeConstraint.IsEmpty)
						return;
					components[i].GetGuard(ref state, transition.Transitions[i], ref timeConstraint);
				}
		}

		/// <summary>
		/// Gets the guard of a current state and edge.
		/// </summary>
		/// <param name="state">The state for which to check the guard.</param>
		/// <param name="transition">The edges used to take the transition.</param>
		/// <param name="timeConstraint">The derived constraint of the clock variables. Will be empty if not satisfied.</param>
		public sealed override void GetGuard(ref T state, Synchronisation transition, ref Int32IntervalSet timeConstraint)
		{
			for (int i = 0; i < transition.Length; ++i)
				if (transition.Transitions[i] != -1)
				{
					if (timeConstraint.IsEmpty)
						return;
					components[i].GetGuard(ref state, transition.Transitions[i], ref timeConstraint);
				}
		}

		/// <summary>
		/// Gets the guard of a current state and edge.
		/// </summary>
		/// <param name="state">The state for which to check the guard.</param>
		/// <param name="transition">The edges used to take the transition.</param>
		/// <param name="zone">The derived constraint of the clock variables. Will be empty if not satisfied.</param>
		public sealed override void GetGuard(ref T state, Synchronisation transition, ref DifferenceBoundMatrix zone)
		{
			for (int i = 0; i < transition.Length; ++i)
				if (transition.Transitions[i] != -1)
				{
					if (zone.IsEmpty)
						return;
					components[i].GetGuard(ref state, transition.Transitions[i], ref zone);
				}
		}

		/// <summary>
		/// Returns the product of the rates of the edges used to take a transition.
		/// </summary>
		/// <param name="state">The state for which to check rates.</param>
		/// <param name="transition">The edges used to take the transition.</param>
		/// <returns>The rate.</returns>
		public sealed override double GetRate(ref T state, Synchronisation transition)
		{
			// NaN means "no rate". NaN components are ignored, and NaN is returned only if no
			// participating component gives a rate. For example, component rates NaN, 2 and 3 give
			// 6.
			double rate = Double.NaN;

			for (int i = 0; i < transition.Length; ++i)
				if (transition.Transitions[i] != -1)
				{
					double compRate = components[i].GetRate(ref state, transition.Transitions[i]);
					if (!Double.IsNaN(compRate))
						rate = Double.IsNaN(rate) ? compRate : rate * compRate;
				}

			return rate;
		}

		/// <summary>
		/// Performs updates symbolically, and computes new transient information.
		/// </summary>
		/// <param name="state">The state from which to perform the jump.</param>
		/// <param name="transition">The edges used to take the transition.</param>
		/// <param name="targets">The locations to jump to.</param>
		/// <returns>The updates.</returns>
		public sealed override Update[] GetSymbolicUpdates(ref T state, Synchronisation transition, int[] targets)
		{
			// Updates are gathered per participating component and later concatenated in component
			// order.
			var updateList = new List<Update[]>(components.Length);
			int totalUpdates = 0;
			for (int i = 0; i < transition.Length; ++i)
				if (transition.Transitions[i] != -1)
				{
					// targets is indexed by component, so it must cover every index where
					// Transitions is not -1.
					Update[] compUpdates = components[i].GetSymbolicUpdates(ref state, transition.Transitions[i], targets[i]);
					if (compUpdates.Length > 0)
					{
						totalUpdates += compUpdates.Length;
						updateList.Add(compUpdates);
					}
				}

			// With no updates a new empty array is returned. With one contributing component its
			// own array is returned uncopied, so callers share it.
			if (updateList.Count == 0)
				return new Update[0];
			else if (updateList.Count == 1)
				return updateList[0];
			else
			{
				// For example, components contributing 2 and 3 updates give a 5-element array,
				// with the first component's updates at indices 0 and 1.
				var updates = new Update[totalUpdates];
				int upd = 0;
				foreach (var us in updateList)
				{
					Array.Copy(us, 0, updates, upd, us.Length);
					upd += us.Length;
				}
				return updates;
			}
		}

		/// <summary>
		/// Performs the updates of a transition.
		/// </summary>
		/// <param name="state">The state from which to perform the jump.</param>
		/// <param name="transition">The edges used to take the transition.</param>
		/// <param name="targets">The locations to jump to.</param>
		/// <param name="rng">The random number generator to use.</param>
		/// <param name="targetState">The output state. This may or may not be a newly allocated structure.</param>
		public sealed override void Jump(ref T state, Synchronisation transition, int[] targets, Random rng, int[] expressionsToCompute, double[] expressionValues, out T targetState)
		{
			// Callers without a zone pass a default DifferenceBoundMatrix to the zone-tracking
			// overload.
			DifferenceBoundMatrix zone = default(DifferenceBoundMatrix);
			Jump(ref state, transition, targets, rng, ref zone, expressionsToCompute, expressionValues, out targetState);
		}

		/// <summary>
		/// Performs the updates of a transition.
		/// </summary>
		/// <param name="state">The state from which to perform the jump.</param>
		/// <param name="transition">The edges used to take the transition.</param>
		/// <param name="targets">The locations to jump to.</param>
		/// <param name="rng">The random number generator to use.</param>
		/// <param name="zone">The DBM used to track clock constraints.</param>
		/// <param name="targetState">The output state. This may or may not be a newly allocated structure.</param>
		public sealed override void Jump(ref T state, Synchronisation transition, int[] targets, Random rng, ref DifferenceBoundMatrix zone, int[] expressionsToCompute, double[] expressionValues, out T targetState)
		{
			JumpComponents(ref state, transition, targets, rng, ref zone, expressionsToCompute, expressionValues, out targetState);
		}

		/// <summary>
		/// Performs the updates of a transition.
		/// </summary>
		/// <param name="state">The state from which to perform the jump.</param>
		/// <param name="transition">The edges used to take the transition.</param>
		/// <param name="targets">The locations to jump to.</param>
		/// <param name="rng">The random number generator to use.</param>
		/// <param name="zone">The DBM used to track clock constraints.</param>
		/// <param name="targetState">The output state. This may or may not be a newly allocated structure</param>
		protected abstract void JumpComponents(ref T state, Synchronisation transition, int[] targets, Random rng,
			ref DifferenceBoundMatrix zone,
			int[] expressionsToCompute, double[] expressionValues, out T targetState);
	}
}
