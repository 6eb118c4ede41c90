using Pelrifen.Exploration;

namespace Pelrifen.ModelBasedTesting
{
    /// <summary>
    /// Representation of a single transition with the action observed and the source and terget states.
    /// Also keeps track of the model's actual (Synchronisation) transition.
    /// </summary>
    public class Transition<T> where T : struct, IState<T>
    {
        /// <summary>
        /// The action that is observed.
        /// </summary>
        public Action Action { get; }

        /// <summary>
        /// The label of the observed action.
        /// </summary>
        public string Label { get { return this.Action.Label; } }

        /// <summary>
        /// The IoType of the observed action.
        /// </summary>
        public IoType IoType { get { return this.Action.IoType; } }

        /// <summary>
        /// The source state (Pre state) of the transition.
        /// </summary>
        public T SourceState { get; }

        /// <summary>
        /// The target state (Post state) of the transition.
        /// </summary>
        public T TargetState { get; }

        /// <summary>
        /// The actual transition in the model.
        /// </summary>
        public Synchronisation ModelTransition { get; }

        /// <summary>
        /// Returns true if the observed action is an output action, false otherwise.
        /// </summary>
        public bool IsOutputTransition() => Action.IsOutputAction();

        /// <summary>
        /// Returns true if the observed action is an input action, false otherwise.
        /// </summary>
        public bool IsInputTransition() => Action.IsInputAction();

        /// <summary>
        /// Returns true if the observed action is an internal action, false otherwise.
        /// </summary>
        public bool IsInternalTransition() => Action.IsInternalAction();

        /// <summary>
        /// Creates a new Transition object with the given Action, source (Pre) and target (Post) states, and the actual model transition.
        /// </summary>
        public Transition(Action action, T sourceState, T targetState, Synchronisation modelTransition)
        {
            Action = action;
            SourceState = sourceState;
            TargetState = targetState;
            ModelTransition = modelTransition;
        }

        /// <summary>
        /// Creates a new Transition object with the given Action, source (Pre) and target (Post) states, and the actual model transition.
        /// </summary>
        public Transition(string label, IoType ioType, T sourceState, T targetState, Synchronisation modelTransition)
        {
            // Builds the Action from its label and IoType, so this equals the other constructor
            // given an Action with the same label and IoType.
            Action = new Action(label, ioType);
            SourceState = sourceState;
            TargetState = targetState;
            ModelTransition = modelTransition;
        }

        /// <summary>
        /// Returns a copy of the transition with deep copy except for the actual model transition.
        /// </summary>
        public Transition<T> Copy()
        {
            // States are structs and so are copied by value; Action and ModelTransition are shared
            // with the original rather than copied.
            return new Transition<T>(Action, SourceState, TargetState, ModelTransition);
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        public override int GetHashCode() => (((unchecked(17 * 23) + this.Action.GetHashCode()) * 23 + SourceState.GetHashCode()) * 23 + TargetState.GetHashCode()) * 23 + ModelTransition.GetHashCode();
    }
}
