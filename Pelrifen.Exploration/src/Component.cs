using System;

using Pelrifen.Exploration.Formulas;

using Expression = Pelrifen.Expressions.Expression;
using Type = System.Type;

namespace Pelrifen.Exploration
{
	public abstract class Component<T>
		where T : struct, IState<T>
	{
		public abstract string Name { get; }

		/// <summary>
		/// Gets the variable index of the location, or -1, if none.
		/// </summary>
		public abstract int LocationVariable { get; }
		/// <summary>
		/// Gets the number of locations, or zero, if none.
		/// </summary>
		public abstract int LocationCount { get; }
		/// <summary>
		/// Gets where this component currently is.
		/// </summary>
		public abstract int GetLocation(ref T state);
		/// <summary>
		/// Gets the location name by index.
		/// </summary>
		public abstract string GetLocationName(int location);
		/// <summary>
		/// Checks if the invariant of this component is fulfilled respectively. If this component has no locations or no invariant, true is returned.
		/// </summary>
		/// <param name="state">actual state</param>
		public abstract bool GetInvariant(ref T state);
		/// <summary>
		/// Returns a formula equivalent to the invariant of this component.
		/// </summary>
		/// <param name="state">actual state</param>
		public abstract Formula GetSymbolicInvariant(ref T state);
		/// <summary>
		/// Puts all clock constraints into <paramref name="timeConstraint">the given constraint</paramref>.
		/// </summary>
		/// <param name="state">actual state</param>
		/// <param name="timeConstraint">constraint to strengthen</param>
		public abstract void GetInvariant(ref T state, ref DoubleIntervalSet timeConstraint);
		public abstract void GetInvariant(ref T state, ref Int32IntervalSet timeConstraint);
		public abstract void GetInvariant(ref T state, ref DifferenceBoundMatrix zone);
		/// <summary>
		/// Gets the number of the transitions (compound of transition edges).
		/// </summary>
		public abstract int GetTransitionCount(ref T state);
		/// <summary>
		/// Gets the index of the label of the indexed transition.
		/// </summary>
		public abstract int GetTransitionLabel(ref T state, int transition);
		/// <summary>
		/// Returns true, if the guard of the indexed transition is fulfilled.
		/// </summary>
		public abstract bool GetGuard(ref T state, int transition);
		/// <summary>
		/// Returns a formula equivalent to the guard of this transition.
		/// </summary>
		public abstract Formula GetSymbolicGuard(ref T state, int transition);
		/// <summary>
		/// Returns true, if the actual transition is a discrete guard.
		/// </summary>
		public abstract bool GetDiscreteGuard(ref T state, int transition);
		/// <summary>
		/// Combines the input guard of the indexed transition with the actual constraint for resulting shared zone.
		/// </summary>
		public abstract void GetGuard(ref T state, int transition, ref DoubleIntervalSet timeConstraint);
		/// <summary>
		/// Combines the input guard of the indexed transition with the actual constraint for resulting shared zone.
		/// </summary>
		public abstract void GetGuard(ref T state, int transition, ref Int32IntervalSet timeConstraint);
		/// <summary>
		/// Combines the input guard of the indexed transition with the actual constraint for resulting shared zone.
		/// </summary>
		public abstract void GetGuard(ref T state, int transition, ref DifferenceBoundMatrix zone);
		/// <summary>
		/// Gets the distribution parameter of a possibly non-deterministic transition if there is one, otherwise negative.
		/// </summary>
		public abstract double GetRate(ref T state, int transition);
		/// <summary>
		/// Gets the number of reachable states using this transitions (distribution).
		/// </summary>
		public abstract int GetTargetCount(ref T state, int transition);
		/// <summary>
		/// Returns the transition probability.
		/// </summary>
		public abstract double GetProbability(ref T state, int transition, int target);
		/// <summary>
		/// Returns the precise rational transition probability.
		/// </summary>
		public abstract Rational GetRationalProbability(ref T state, int transition, int target);
		/// <summary>
		/// Returns a formula equivalent to the probability of this transition.
		/// </summary>
		public abstract Formula GetSymbolicProbability(ref T state, int transition, int target);
		/// <summary>
		/// Initializes the state state to an initial one. Only the global variable values are initialized.
		/// </summary>
		public abstract void SetInitialState(ref T state, System.Random rng);
		/// <summary>
		/// Returns a state formula equivalent to the predicate of initial states of this network.
		/// </summary>
		public abstract Formula GetSymbolicInitialStates();
		/// <summary>
		/// Creates an update which equals a context independent closure to the updates corresponding to the indexed transition target.
		/// Note that all expressions must be pure, as all other environment symbols are not available (usually due to infinite depth).
		/// </summary>
		public abstract Update[] GetSymbolicUpdates(ref T state, int transition, int target);
	}

	public abstract class Component<T, TT> : Component<T>
		where T : struct, IState<T>
		where TT : struct
	{

		/// <summary>
		/// Initializes the state transients to an initial one. Transients are dependent of the actual network execution context.
		/// </summary>
		public abstract void SetInitialTransients(ref TT transients, System.Random rng);
		/// <summary>
		/// Executes a transitions to one of the target states if possible.
		/// </summary>
		/// <param name="state">estimated (parent) state</param>
		/// <param name="transients">transient state</param>
		/// <param name="transition">transition index</param>
		/// <param name="target">target index</param>
		/// <param name="assignmentIndex">choose which assignment of multiple assignments to take</param>
		/// <param name="rng">random number generator</param>
		/// <param name="zone">zone of the clocks</param>
		/// <param name="targetState">estimated (parent) state after transition</param>
		/// <param name="targetTransients">transient state after transition</param>
		/// <param name="affectedVariables">variables affected by the transition</param>
		public abstract void Jump(ref T state, ref TT transients, int transition, int target, int assignmentIndex, System.Random rng, ref DifferenceBoundMatrix zone, ref T targetState, ref TT targetTransients, bool[] affectedVariables);
	}
}
