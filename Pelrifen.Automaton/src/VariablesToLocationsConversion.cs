/*
 * Hands an NSHA model's automata network to LocationVariables.DetectLocationVariables, together
 * with the operation state and this component's error handler, and wraps the returned network in a
 * new NSHA model. The source restrictions are carried over unchanged, since this conversion adds
 * none. The original document and tags are kept as well.
 */
namespace Pelrifen.Automaton
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Linq;

    using Pelrifen.Expressions;
    using Pelrifen.Modularity;

    [Export(typeof(IComponent))]
    public sealed class VariablesToLocationsConversion
        : ModelConversion<NSHAModel>
    {
        public VariablesToLocationsConversion()
        {
        }

        public override Guid Id => AutomatonComponents.VariablesToLocationsConversion;

        public override string Name => "Turn variables into locations";

        public override Guid SourceFormalism => AutomatonComponents.NSHAModellingFormalism;

        override public IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters)
        {
            return Enumerable.Empty<Guid>();
        }

        public override Guid TargetFormalism => AutomatonComponents.NSHAModellingFormalism;

        override public IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters)
        {
            return Enumerable.Empty<Guid>();
        }

        protected override string ConversionStatusString => "Detecting location variables...";

        protected override IModel[] Convert(NSHAModel nstaModel, OperationState operationState, IErrorHandler errors)
        {
            // A null network from the detection ends the conversion with null and produces no
            // model.
            var newAutomataNetwork = LocationVariables.DetectLocationVariables(nstaModel.AutomataNetwork, operationState,
                errors.GetComponentErrorHandler(this.Id));
            if (newAutomataNetwork == null)
                return null;

            var newRestrictions = new HashSet<Guid>();
            newRestrictions.UnionWith(nstaModel.Restrictions);
            // GetTargetRestrictions yields nothing here, so this union adds nothing and the new
            // model claims exactly the source restrictions.
            newRestrictions.UnionWith(GetTargetRestrictions(null));
            // The new model takes the source's original document and tags with the detected
            // network.
            var newNstaModel = new NSHAModel(newAutomataNetwork, null, nstaModel.OriginalDocument, newRestrictions, nstaModel.Tags);
            return new IModel[] { newNstaModel };
        }
    }
}
