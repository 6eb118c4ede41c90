/*
 * Offers JANI as an output for NSHA models without changing them. Convert checks its arguments and
 * the model's formalism, checks an empty restriction list and returns the same model object.
 * ParameterObject.Empty is the only output parameter object that is accepted.
 */
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
    public sealed class JaniOutputToolchain : IOutputToolchain
    {
        public Guid Id => AutomatonComponents.JaniOutputToolchain;

        public string Name => "JANI";

        public string Description => "The JANI format";

        public Guid ModellingFormalism => AutomatonComponents.NSHAModellingFormalism;

        public IParameterObject GetDefaultOutputParameters()
        {
            return ParameterObject.Empty;
        }

        public IEnumerable<IExperimentParameter> GetExperimentParameters(IParameterObject outputParameters, IModel model)
        {
            if (outputParameters == null)
                throw new ArgumentNullException(nameof(outputParameters));
            // Any parameter object other than ParameterObject.Empty is rejected.
            if (outputParameters != ParameterObject.Empty)
                throw new ArgumentException(null, nameof(outputParameters));
            if (model == null)
                throw new ArgumentNullException(nameof(model));
            // Experiment parameters come from the NSHAModel itself; any other model type is
            // rejected.
            if (!(model is NSHAModel nsha))
                throw new ArgumentException(null, nameof(model));

            return nsha.Parameters;
        }

        public IEnumerable<Guid> GetRestrictions(IParameterObject outputParameters)
        {
            if (outputParameters == null)
                throw new ArgumentNullException(nameof(outputParameters));
            if (outputParameters != ParameterObject.Empty)
                throw new ArgumentException(null, nameof(outputParameters));

            // JANI output imposes no restrictions.
            return Enumerable.Empty<Guid>();
        }

        public IModel? Convert(IModel model, IParameterObject outputParameters, OperationState operationState, IErrorHandler errors)
        {
            if (model is null)
                throw new ArgumentNullException(nameof(model));
            if (outputParameters is null)
                throw new ArgumentNullException(nameof(outputParameters));
            if (operationState is null)
                throw new ArgumentNullException(nameof(operationState));
            if (errors is null)
                throw new ArgumentNullException(nameof(errors));

            if (model.ModellingFormalism != AutomatonComponents.NSHAModellingFormalism)
                throw new ArgumentException(null, nameof(model));
            else if (outputParameters != ParameterObject.Empty)
                throw new ArgumentException(null, nameof(outputParameters));

            // A single sub-state covers the restriction check.
            var operationStates = operationState.Bind(1);
            try
            {
                // If the check fails, null is returned; otherwise the input model is returned
                // unchanged.
                if (!GetRestrictions(outputParameters).CheckRestrictions(model, operationStates[0], errors))
                    return null;

                return model;
            }
            finally
            {
                // Completion is marked on both paths.
                operationState.MarkCompleted();
            }
        }
    }
}
