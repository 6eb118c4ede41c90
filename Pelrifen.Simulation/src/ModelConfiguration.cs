using Pelrifen.Automaton;

namespace Pelrifen.Simulation {
    /// <summary>Encapsulated information on the automata model.</summary>
    internal sealed class ModelConfiguration {
        /// <summary>Creates a new model configuration.</summary>
        public ModelConfiguration(AutomataNetwork model) {
            // The model must not be null; ModelType is a public field that callers set after
            // construction.
            if(model == null)
                throw new System.ArgumentNullException("model");
            this.model = model;
        }

        /// <summary>Internal model representation.</summary>
        public AutomataNetwork Model => model;
        /// <summary>Statement if the network is an MDP or an MA or SHA.</summary>
        public ModelType ModelType;

        private readonly AutomataNetwork model;
    }
}
