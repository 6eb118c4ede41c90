using System;
using Pelrifen.Exploration.Formulas;

namespace Pelrifen.Exploration
{
    /// <summary>
    /// Defines a base class for explorable automata network components.
    /// </summary>
    /// <typeparam name="T">The type of the class that defines the state of the network.</typeparam>
    public abstract class Component<T> where T : struct, IState<T>
    {
        /// <summary>
        /// Gets the name of the component; primarily intended as a debug feature.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Gets the current location of this component in the specified state.
        /// </summary>
        /// <param name="state">The current state of the network.</param>
        /// <returns>The current location of this component in the specified state.</returns>
        public abstract int GetLocation(ref T state);

        #region Location invariants

        /// <summary>
        /// Gets whether the time invariant of the current location of this component
        /// evaluates to <c>true</c> in the specified state.
        /// </summary>
        /// <param name="state">The current state of the network.</param>
        /// <returns>
        /// <c>true</c> if the time invariant of the current location evaluates to <c>true</c>
        /// in the specified state; otherwise <c>false</c>.
        /// </returns>
        public abstract bool GetInvariant(ref T state);

        /// <summary>
        /// Gets the time invariant of the current location this component
        /// as a boolean formula over state variables.
        /// </summary>
        /// <param name="state">The current state of the network.</param>
        /// <returns>
        /// The time invariant of the current location of this component.
        /// </returns>
        public abstract Formula GetSymbolicInvariant(ref T state);

        /// <summary>
        /// Intersects the specified double interval time constraint with the time invariant
        /// of the current location of the component in the specified state.
        /// </summary>
        /// <param name="state">The state of the network.</param>
        /// <param name="timeConstraint">The time constraint to intersect.</param>
        public abstract void GetInvariant(ref T state, ref DoubleIntervalSet timeConstraint);

        /// <summary>
        /// Intersects the specified integer interval time constraint with the time invariant
        /// of the current location of the component in the specified state.
        /// </summary>
        /// <param name="state">The state of the network.</param>
        /// <param name="timeConstraint">The time constraint to intersect.</param>
        public abstract void GetInvariant(ref T state, ref Int32IntervalSet timeConstraint);

        /// <summary>
        /// Intersects the specified clock zone with the time invariant
        /// of the current location of the component in the specified state.
        /// </summary>
        /// <param name="state">The state of the network.</param>
        /// <param name="zone">The clock zone to intersect.</param>
        public abstract void GetInvariant(ref T state, ref DifferenceBoundMatrix zone);

        #endregion

        #region Transition guards

        /// <summary>
        /// Gets the number of transitions of the current location of this component in the
        /// specified state. The transition arguments of the members below index these transitions.
        /// </summary>
        public abstract int GetTransitionCount(ref T state);

        /// <summary>
        /// Gets the label of the specified transition of the current location in the specified
        /// state, as an integer.
        /// </summary>
        public abstract int GetTransitionLabel(ref T state, int transition);

        /// <summary>
        /// Gets whether the transition guard of the current location of this component
        /// evaluates to <c>true</c> in the specified state.
        /// </summary>
        /// <param name="state">The state of the network.</param>
        /// <param name="transition">The transition of the current location.</param>
        /// <returns>
        /// <c>true</c> if the transition guard of the current location evaluates to <c>true</c>
        /// in the specified state; otherwise <c>false</c>.
        /// </returns>
        public abstract bool GetGuard(ref T state, int transition);

        /// <summary>
        /// Gets the transition guard of current location this component
        /// as a boolean formula over state variables.
        /// </summary>
        /// <param name="state">The state of the network.</param>
        /// <param name="transition">The transition of the current location.</param>
        /// <returns>
        /// The transition guard of the current location of this component.
        /// </returns>
        public abstract Formula GetSymbolicGuard(ref T state, int transition);

        /// <summary>
        /// Returns a boolean for the specified transition of the current location in the specified
        /// state. It is declared apart from GetGuard(ref T, int) and takes no time constraint or
        /// clock zone.
        /// </summary>
        public abstract bool GetDiscreteGuard(ref T state, int transition);
        /// <summary>
        /// Intersects the specified double interval time constraint with the transition guard
        /// of the current location of the component in the specified state.
        /// </summary>
        /// <param name="state">The state of the network.</param>
        /// <param name="transition">The transition of the current location.</param>
        /// <param name="timeConstraint">The time constraint to intersect.</param>
        public abstract void GetGuard(ref T state, int transition, ref DoubleIntervalSet timeConstraint);

        /// <summary>
        /// Intersects the specified integer interval time constraint with the transition guard
        /// of the current location of the component in the specified state.
        /// </summary>
        /// <param name="state">The state of the network.</param>
        /// <param name="transition">The transition of the current location.</param>
        /// <param name="timeConstraint">The time constraint to intersect.</param>
        public abstract void GetGuard(ref T state, int transition, ref Int32IntervalSet timeConstraint);

        /// <summary>
        /// Intersects the specified clock zone with the transition guard
        /// of the current location of the component in the specified state.
        /// </summary>
        /// <param name="state">The state of the network.</param>
        /// <param name="transition">The transition of the current location.</param>
        /// <param name="zone">The clock zone to intersect.</param>
        public abstract void GetGuard(ref T state, int transition, ref DifferenceBoundMatrix zone);

        #endregion

        /// <summary>
        /// Returns the rate of the specified transition of the current location of the component.
        /// </summary>
        /// <param name="state">The current state of the network.</param>
        /// <param name="transition">The requested transition of the current location.</param>
        /// <returns>
        /// The rate of the specified transition of the current location of the component in the
        /// specified state.
        /// </returns>
        public abstract double GetRate(ref T state, int transition);

        /// <summary>
        /// Gets the number of probabilistic targets of the specified transition of the
        /// current location of this components.
        /// </summary>
        /// <param name="state">The current state of the network.</param>
        /// <param name="transition">The transition of the current location.</param>
        /// <returns>The number of probabilistic targets of the specified transition.</returns>
        public abstract int GetTargetCount(ref T state, int transition);

        /// <summary>
        /// Gets the probability of the specified transition of the current location of the component.
        /// </summary>
        /// <param name="state">The current state of the network.</param>
        /// <param name="transition">The transition of the current location.</param>
        /// <param name="target">The target probability in the give transition.</param>
        /// <returns>
        /// The probability of the specified probabilistic target.
        /// </returns>
        public abstract double GetProbability(ref T state, int transition, int target);

        /// <summary>
        /// Sets the initial state of this component.
        /// </summary>
        /// <param name="state">The network state to modified.</param>
        /// <param name="rng">The random number generator to use when setting the initial state (can be used to randomize the initial state).</param>
        public abstract void SetInitialState(ref T state, Random rng);

        /// <summary>
        /// Gets the initial states of this component as a boolean formula over state variables.
        /// Unlike SetInitialState it takes no state and no random number generator.
        /// </summary>
        public abstract Formula GetSymbolicInitialStates();

        /// <summary>
        /// Gets the updates of the specified transition (with the specified probabilistic target) of the
        /// current location of this component.
        /// </summary>
        /// <param name="state">The state of the network.</param>
        /// <param name="transition">The transition of the current location.</param>
        /// <param name="target">The target probability in the give transition.</param>
        public abstract Update[] GetSymbolicUpdates(ref T state, int transition, int target);
    }

    /// <summary>Defines a base class for explorable automata network components.</summary>
    /// <typeparam name="T">The type of the class that defines the state of the network.</typeparam>
    public abstract class Component<T, TT> : Component<T> where T : struct, IState<T> where TT : struct
    {
        /// <summary>
        /// Sets the initial transient state of this component.
        /// </summary>
        /// <param name="transients">The transient variables of the network.</param>
        /// <param name="rng">The random number generator to use when setting
        /// the initial state (can be used to randomized the initial state).</param>
        public abstract void SetInitialTransients(ref TT transients, Random rng);

        /// <summary>
        /// Jumps using the specified transition (with the specified probabilistic target) of the
        /// current location of this component.
        /// </summary>
        /// <param name="state">The (old) state of the network.</param>
        /// <param name="transients">The transient variables of the network.</param>
        /// <param name="transition">The transition of the current location.</param>
        /// <param name="target">The target probability in the give transition.</param>
        /// <param name="assignmentIndex"></param>
        /// <param name="rng">The random number generator to use when sampling from probability
        /// distributions during the jump (can be used to create a deterministically random
        /// exploration process).</param>
        /// <param name="zone"></param>
        /// <param name="targetState">Set to the state of the network after the jump.</param>
        /// <param name="targetTransients"></param>
        /// <param name="affectedVariables"></param>
        public abstract void Jump(ref T state, ref TT transients, int transition, int target, int assignmentIndex, Random rng, ref DifferenceBoundMatrix zone, ref T targetState, ref TT targetTransients, bool[] affectedVariables);
    }
}
