/*
 * Turns an NSHA model into one whose network has been rewritten by ExitRewardRemover, and marks
 * the result with the no-exit-rewards restriction. Convert runs the remover on the source network
 * and reports an ErrorException as an error of this component. It then copies the source
 * restrictions into a set, dropping two of them when the network was actually rewritten. The new
 * model keeps the source document and tags.
 */
namespace Pelrifen.Automaton
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Linq;

    using Pelrifen.Modularity;

    [Export(typeof(IComponent))]
    public sealed class RemoveExitRewardsConversion
        : ModelConversion<NSHAModel>
    {
        public RemoveExitRewardsConversion()
        {
        }

        public override Guid Id => AutomatonComponents.RemoveExitRewardsConversion;

        public override string Name => "Remove exit rewards in NSHA";

        public override Guid SourceFormalism => AutomatonComponents.NSHAModellingFormalism;

        override public IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters)
        {
            return Enumerable.Empty<Guid>();
        }

        public override Guid TargetFormalism => AutomatonComponents.NSHAModellingFormalism;

        override public IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters)
        {
            yield return AutomatonComponents.NoExitRewardsRestriction;
        }

        protected override string ConversionStatusString => "Removing exit rewards...";

        protected override IModel[] Convert(NSHAModel nstaModel, OperationState operationState, IErrorHandler errors)
        {
            AutomataNetwork newAutomataNetwork;
            try
            {
                // A null network from the remover ends the conversion with null, and no error is
                // added here.
                newAutomataNetwork = new ExitRewardRemover().RemoveExitRewards(nstaModel.AutomataNetwork);
                if (newAutomataNetwork == null)
                    return null;
            }
            catch (ErrorException ex)
            {
                // The exception becomes an error tagged with this conversion's Id, and no model is
                // returned.
                errors.Add(ex.ToError(this.Id));
                return null;
            }

            var newRestrictions = new HashSet<Guid>();
            newRestrictions.UnionWith(nstaModel.Restrictions);
            // This is a reference comparison: when the remover hands back the same network
            // instance, the branch-reward and real-variable restrictions stay, but a rewritten
            // network does not keep them.
            if (newAutomataNetwork != nstaModel.AutomataNetwork)
            {
                newRestrictions.Remove(AutomatonComponents.NoBranchRewardsRestriction);
                newRestrictions.Remove(AutomatonComponents.NoRealVariablesRestriction);
            }
            // GetTargetRestrictions ignores its argument; the set keeps a no-exit-rewards
            // restriction that is already present from appearing twice.
            newRestrictions.UnionWith(GetTargetRestrictions(null));
            var newNstaModel = new NSHAModel(newAutomataNetwork, null, nstaModel.OriginalDocument, newRestrictions, nstaModel.Tags);
            operationState.Progress = 1.0f;
            return new IModel[] { newNstaModel };
        }
    }
}
