/*
 * Converts an NSHA automata network back into a Pelrifen model. It runs a transformation graph
 * that holds the single NSHA-to-Pelrifen conversion, then checks the result against this
 * toolchain's restriction set, which is empty. Output parameters other than ParameterObject.Empty
 * are rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Modularity;

namespace Pelrifen.Language {
    /// <summary>
    /// Converts NSHA automata networks back to Pelrifen. It takes no output parameters and adds no
    /// restrictions of its own.
    /// </summary>
    public sealed class PelrifenOutputToolchain : IOutputToolchain {

        public Guid Id {
            get { return PelrifenComponents.PelrifenOutputToolchain; }
        }

        public string Name {
            get { return "Pelrifen"; }
        }

        public string Description {
            get { return "The Pelrifen language"; }
        }

        public Guid ModellingFormalism {
            get { return PelrifenComponents.PelrifenModellingFormalism; }
        }

        public IParameterObject GetDefaultOutputParameters() {
            return ParameterObject.Empty;
        }

        /// <summary>
        /// Returns the experiment parameters of the NSHA model itself; any other model type is
        /// rejected with an exception.
        /// </summary>
        public IEnumerable<IExperimentParameter> GetExperimentParameters(IParameterObject outputParameters, IModel model) {
            if (outputParameters == null) {
                throw new ArgumentNullException("outputParameters");
            }
            if (outputParameters != ParameterObject.Empty) {
                throw new ArgumentException(null, "outputParameters");
            }
            if (model == null) {
                throw new ArgumentNullException("model");
            }
            if (!(model is Automaton.NSHAModel)) {
                throw new ArgumentException(null, "model");
            }

            return ((Automaton.NSHAModel)model).Parameters;
        }

        public IEnumerable<Guid> GetRestrictions(IParameterObject outputParameters) {
            return Enumerable.Empty<Guid>();
        }

        /// <summary>
        /// Bad arguments throw. After the argument checks, a stage that yields null makes the whole
        /// method return null.
        /// </summary>
        public IModel Convert(IModel model, IParameterObject outputParameters, OperationState operationState, IErrorHandler errors) {
            if (model == null) {
                throw new ArgumentNullException("model");
            }
            if (outputParameters == null) {
                throw new ArgumentNullException("outputParameters");
            }
            if (operationState == null) {
                throw new ArgumentNullException("operationState");
            }
            if (errors == null) {
                throw new ArgumentNullException("errors");
            }
            if (model.ModellingFormalism != Automaton.AutomatonComponents.NSHAModellingFormalism) {
                throw new ArgumentException(null, "model");
            }
            if (outputParameters != ParameterObject.Empty) {
                throw new ArgumentException(null, "outputParameters");
            }

            // The state is split in two: the first sub-state drives the conversion and the second
            // the restriction check. The finally block marks the whole state completed on every
            // exit, null returns and exceptions included.
            OperationState[] states = operationState.Bind(2);

            try {
                TransformationGraph graph = new TransformationGraph(new Guid[] { PelrifenComponents.NSHAToPelrifenConversion });
                var getParams = graph.GetDefaultParameters();
                IModel[] converted = graph.Execute(model, getParams, states[0], errors);
                // Only the first converted model is kept; a null array or any null entry counts as
                // a failed conversion.
                if (converted == null || converted.Any(m => m == null)) {
                    return null;
                }
                model = converted[0];
                if (!GetRestrictions(outputParameters).CheckRestrictions(model, states[1], errors)) {
                    return null;
                }
                return model;
            }
            finally {
                operationState.MarkCompleted();
            }
        }
    }
}
