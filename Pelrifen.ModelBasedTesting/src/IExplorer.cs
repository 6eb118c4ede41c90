using Pelrifen.Exploration;

namespace Pelrifen.ModelBasedTesting
{
    /// <summary>
    /// Explorers are used to simulate possible evolitions of the system that we are testing.
    /// </summary>
    public interface IExplorer<T> where T : struct, IState<T>
    {
        /// <summary>
        /// Gets the initial state of the system.
        /// <para>
        /// Corresponds to Initial Configuration i.
        /// </para>
        /// </summary>
        T GetInitialState();

        /// <summary>
        /// Returns the model's own transitions, which GetTargetState takes to step a state.
        /// </summary>
        Synchronisation[] GetSynchronisationTypeTransitions(T state);

        /// <summary>
        /// Get all possible transitions from a given state.
        /// <para>
        /// Corresponds to Configuration -- Finite word w --> ...
        /// </para>
        /// </summary>
        Transition<T>[] GetTransitions(T state);

        /// <summary>
        /// Get all possible output transitions from a given state.
        /// <para>
        /// Corresponds to Configuration -- Finite word w; (Output word) --> ...
        /// </para>
        /// </summary>
        Transition<T>[] GetOutputTransitions(T state);

        /// <summary>
        /// Get all possible input transitions from a given state.
        /// <para>
        /// Corresponds to Configuration -- Finite word w; (Input word) --> ... 
        /// </para>
        /// </summary>
        Transition<T>[] GetInputTransitions(T state);

        /// <summary>
        /// Get all possible internal transitions from a given state.
        /// </summary>
        Transition<T>[] GetInternalTransitions(T state);

        Action[] GetActions(T state);
        Action[] GetOutputActions(T state);
        Action[] GetInputActions(T state);
        Action[] GetInternalActions(T state);

        T GetTargetState(T originState, Synchronisation transition);
        /// <summary>
        /// Unlike GetTargetState, one action can lead to several states because of nondeterminism;
        /// an empty array means the action is not enabled in that state.
        /// </summary>
        T[] GetTargetStates(T originState, Action action);

        void SelfTest();

    }
}
