/*
 * Offers JANI as an output target for NSHA models without any options. Parameters must be
 * EmptyParameterObject, no restrictions are imposed, and Convert returns the given model itself
 * after validating it. Convert splits the operation state into two stages: the first is completed
 * at once, and the second is used for the restriction check. The parent state is marked completed
 * on every exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// An output toolchain that supports the JANI format.
    /// </summary>
    [Export(typeof(IComponent))]
    public sealed class JaniOutputToolchain
        : IOutputToolchain
    {
        /// <summary>
        /// Fixed identifier under which this toolchain is registered.
        /// </summary>
        private static readonly Guid id = new Guid("5AB4382B-8DE9-416A-97BC-B5CBAC4D1F04");

        /// <inheritdoc />
        public Guid Id { get { return id; } }

        /// <inheritdoc />
        public string Name { get { return "JANI"; } }

        /// <inheritdoc />
        public string Description { get { return "The JANI format"; } }

        /// <inheritdoc />
        public Guid ModellingFormalism { get { return AutomatonComponents.NSHAModellingFormalism; } }

        /// <inheritdoc />
        public IParameterObject GetDefaultOutputParameters()
        {
            return new EmptyParameterObject();
        }

        /// <inheritdoc />
        public IEnumerable<IExperimentParameter> GetExperimentParameters(IParameterObject outputParameters, IModel model)
        {
            if (outputParameters == null)
                throw new ArgumentNullException("outputParameters");
            // Any parameter object other than EmptyParameterObject is rejected, since this
            // toolchain has no options.
            if (!(outputParameters is EmptyParameterObject))
                throw new ArgumentException();
            if (model == null)
                throw new ArgumentNullException("model");

            var automataModel = model as NSHAModel;
            // The type test is repeated on model, so automataModel is used only after non-NSHA
            // models have been rejected.
            if (!(model is NSHAModel))
                throw new ArgumentException();

            // The experiment parameters are taken directly from the model's own parameter list.
            return automataModel.Parameters;
        }

        /// <inheritdoc />
        public IEnumerable<Guid> GetRestrictions(IParameterObject outputParameters)
        {
            if (outputParameters == null)
                throw new ArgumentNullException("outputParameters");
            if (!(outputParameters is EmptyParameterObject))
                throw new ArgumentException();

            // No restrictions are reported; Convert checks this same set.
            return Enumerable.Empty<Guid>();
        }

        /// <inheritdoc />
        public IModel Convert(IModel model, IParameterObject outputParameters, OperationState operationState, IErrorHandler errors)
        {
            if (model == null)
                throw new ArgumentNullException("model");
            if (outputParameters == null)
                throw new ArgumentNullException("outputParameters");
            if (operationState == null)
                throw new ArgumentNullException("operationState");
            if (errors == null)
                throw new ArgumentNullException("errors");

            // The formalism is checked by its identifier rather than by the model's runtime type.
            if (model.ModellingFormalism != AutomatonComponents.NSHAModellingFormalism)
                throw new ArgumentException();
            if (!(outputParameters is EmptyParameterObject))
                throw new ArgumentException();

            // Bind(2) splits the progress into two child states: index 0 for conversion and index
            // 1 for the restriction check.
            var operationStates = operationState.Bind(2);

            try
            {
                operationStates[0].Progress = 1.0f;
                operationStates[0].MarkCompleted();

                // A failed restriction check makes Convert return null instead of the model.
                if (!GetRestrictions(outputParameters).CheckRestrictions(model, operationStates[1], errors))
                    return null;

                return model;
            }
            finally
            {
                // Runs on every exit, including the null return and thrown exceptions.
                operationState.MarkCompleted();
            }
        }
    }
}
