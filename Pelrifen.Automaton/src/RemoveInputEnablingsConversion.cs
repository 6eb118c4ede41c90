/*
 * Makes input-enabled labels explicit in an NSHA model by handing its automata network to
 * InputEnablingRemover. Convert copies the source restrictions into a set and adds the
 * no-input-enablings restriction. It wraps the new network in a model that keeps the source
 * document and tags. The formalism stays the same, and no source restrictions are required.
 */
namespace Pelrifen.Automaton
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Linq;

    using Pelrifen.Modularity;

    [Export(typeof(IComponent))]
    public sealed class RemoveInputEnablingsConversion
        : ModelConversion<NSHAModel>
    {
        public RemoveInputEnablingsConversion()
        {
        }

        public override Guid Id => AutomatonComponents.RemoveInputEnablingsConversion;

        public override string Name => "Make input-enabled labels explicit in NSHA";

        public override Guid SourceFormalism => AutomatonComponents.NSHAModellingFormalism;

        override public IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters)
        {
            return Enumerable.Empty<Guid>();
        }

        public override Guid TargetFormalism => AutomatonComponents.NSHAModellingFormalism;

        override public IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters)
        {
            yield return AutomatonComponents.NoInputEnablingsRestriction;
        }

        protected override string ConversionStatusString => "Making input-enabled labels explicit...";

        protected override IModel[] Convert(NSHAModel nstaModel, OperationState operationState, IErrorHandler errors)
        {
            // No exception is caught here, unlike the exit-reward conversion; a null network ends
            // the conversion with null.
            var newAutomataNetwork = new InputEnablingRemover().RemoveInputEnables(nstaModel.AutomataNetwork);
            if (newAutomataNetwork == null)
                return null;

            var newRestrictions = new HashSet<Guid>();
            newRestrictions.UnionWith(nstaModel.Restrictions);
            // GetTargetRestrictions ignores its argument and yields only the no-input-enablings
            // restriction; the set keeps it from being listed twice when the source already had
            // it.
            newRestrictions.UnionWith(GetTargetRestrictions(null));
            var newNstaModel = new NSHAModel(newAutomataNetwork, null, nstaModel.OriginalDocument, newRestrictions, nstaModel.Tags);
            operationState.Progress = 1.0f;
            return new IModel[] { newNstaModel };
        }
    }
}
