/*
 * Defines what an exploration engine needs from a network of components over a struct state T,
 * which every member receives by ref. Queries such as invariants, guards and time constraints come
 * in several forms: a concrete bool, a symbolic Formula, or a constraint written into a double or
 * int interval set or a difference bound matrix passed by ref. Exploration starts from
 * GetInitialState or GetInitialZone, lists Synchronisations with GetTransitions, and moves with
 * Delay or Jump, the latter producing the new state through an out parameter.
 */
using System;
using Pelrifen.Exploration.Formulas;
using Pelrifen.Modularity;

namespace Pelrifen.Exploration
{
	/// <summary>
	/// T must be a struct implementing IState&lt;T&gt;, so states are values, and passing them by
	/// ref avoids copying them on each call.
	/// </summary>
	public abstract class Network<T>
		where T : struct, IState<T>
	{
		/// <summary>
		/// The text versions of the state type's generated hash code methods, set by the compiler
		/// when the configuration asks for them.
		/// </summary>
		public static string StateHashImplementation { get; set; }

		public static string StateAlternativeHashImplementation { get; set; }

		public static string StateProjectionHashImplementation { get; set; }

		public static string StateAlternativeProjectionHashImplementation { get; set; }

		public abstract ExplorationConfiguration Configuration { get; }

		public abstract Component<T>[] Components { get; }

		public abstract string[] EdgeLabels { get; }

		public abstract StateVariableInfo[] StateVariables { get; }

		public abstract int[] SymbolicConstantIndices { get; }

		public abstract string[] SymbolicConstantNames { get; }

		public abstract int[] SymbolicClockVariableIndices { get; }

		public abstract string[] SymbolicClockVariableNames { get; }

		public abstract int[] SymbolicContinuousVariableIndices { get; }

		public abstract string[] SymbolicContinuousVariableNames { get; }

		public abstract void GetInitialState(Random rng, out T initialState);

		public abstract void GetInitialZone(Random rng, out DifferenceBoundMatrix initialZone);

		public abstract Formula GetSymbolicInitialStates();

		public abstract Synchronisation[] GetTransitions(ref T state, bool excludeCurrentlyDisabledTransitions = false);

		public abstract int GetTimeScale(ref T state);

		public abstract bool GetInvariant(ref T state);

		public abstract Formula GetSymbolicInvariant(ref T state);

		/// <summary>
		/// These overloads take the interval set or zone by ref, so results are written into the
		/// passed constraint instead of being returned.
		/// </summary>
		public abstract void GetInvariant(ref T state, ref DoubleIntervalSet timeConstraint);

		public abstract void GetInvariant(ref T state, ref Int32IntervalSet timeConstraint);

		public abstract void GetInvariant(ref T state, ref DifferenceBoundMatrix zone);

		public abstract bool GetGuard(ref T state, Synchronisation transition);

		public abstract Formula GetSymbolicGuard(ref T state, Synchronisation transition);

		public abstract void GetGuard(ref T state, Synchronisation transition, ref DoubleIntervalSet timeConstraint);

		public abstract void GetGuard(ref T state, Synchronisation transition, ref Int32IntervalSet timeConstraint);

		public abstract void GetGuard(ref T state, Synchronisation transition, ref DifferenceBoundMatrix zone);

		public abstract double GetRate(ref T state, Synchronisation transition);
		
		/// <summary>
		/// expression is an integer index selecting an expression; the typed variants return its
		/// value without boxing it as object.
		/// </summary>
		public abstract object GetExpressionValue(ref T state, int expression);

		public abstract bool GetBooleanExpressionValue(ref T state, int expression);

		public abstract int GetIntegerExpressionValue(ref T state, int expression);

		public abstract double GetRealExpressionValue(ref T state, int expression);
		
		public abstract Formula GetSymbolicExpressionValue(ref T state, int expression);

		public abstract void GetTimeConstraint(ref T state, int tcExpression, ref DoubleIntervalSet timeConstraint);

		public abstract void GetTimeConstraint(ref T state, int tcExpression, ref Int32IntervalSet timeConstraint);

		public abstract void GetTimeConstraint(ref T state, int tcExpression, ref DifferenceBoundMatrix zone);

		public abstract void Delay(ref T state);

		public abstract void Delay(ref T state, int time);

		public abstract void Delay(ref T state, double time);

		public abstract Update[] GetSymbolicUpdates(ref T state, Synchronisation transition, int[] targets);

		/// <summary>
		/// targets holds one entry per component in the form
		/// NetworkExtensions.GetTargetCombinations produces, with -1 for components not taking
		/// part, and the resulting state is written to targetState.
		/// </summary>
		public abstract void Jump(ref T state, Synchronisation transition, int[] targets, Random rng, int[] expressionsToCompute, double[] expressionValues, out T targetState);

		public abstract void Jump(ref T state, Synchronisation transition, int[] targets, Random rng, ref DifferenceBoundMatrix zone, int[] expressionsToCompute, double[] expressionValues, out T targetState);	
	}
}
