/*
 * Converts an NSHA model so that it carries the no-nondeterministic-expressions restriction, by
 * passing each automaton through ContinuousNondeterministicExpressionRemover. Convert first runs
 * the restriction check silently, unless the model already lists the restriction; a model that
 * lists it is returned as it is. Nondeterminism in global expressions aborts the conversion.
 * Otherwise a warning about bounded analysis results is issued before the automata composition is
 * transformed. The new model reuses every other part of the original automata network and gets the
 * restriction appended to its restriction list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// Conversion resolving continuous nondeterministic expressions in an NSHA.
    /// </summary>
    public sealed class RemoveContinuousNondeterministicExpressionsConversion : ModelConversion<NSHAModel>
    {
        /// <inheritdoc/>
        public override Guid Id
        {
            get { return AutomatonComponents.RemoveContinuousNondeterministicExpressionsConversion; }
        }

        /// <inheritdoc/>
        public override string Name
        {
            get { return "Remove continuous nondeterministic expressions in NSHA"; }
        }

        /// <inheritdoc/>
        public override Guid SourceFormalism
        {
            get { return AutomatonComponents.NSHAModellingFormalism; }
        }

        /// <inheritdoc/>
        public override IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters)
        {
            return Enumerable.Empty<Guid>();
        }

        /// <inheritdoc/>
        public override Guid TargetFormalism
        {
            get { return SourceFormalism; }
        }

        /// <inheritdoc/>
        public override IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters)
        {
            yield return AutomatonComponents.NoNondeterministicExpressionsRestriction;
        }

        /// <inheritdoc/>
        protected override String ConversionStatusString
        {
            get { return "Removing continuous nondeterministic expressions..."; }
        }
        /// <inheritdoc/>
        protected override IModel[] Convert(NSHAModel nstaModel, OperationState operationState, IErrorHandler errors)
        {
            var ceh = errors.GetComponentErrorHandler(this.Id);
            var leh = errors.GetLocationErrorHandler(new DocumentLocation(nstaModel.OriginalDocument), this.Id);

            // The operation state is split into sub-states: index 0 tracks the restriction check
            // and index 1 tracks the removal itself.
            var opStates = operationState.Bind(1, 95);
            if (!nstaModel.Restrictions.Contains(AutomatonComponents.NoNondeterministicExpressionsRestriction))
            {
                // The check reports into IgnoringErrorHandler, so its per-expression errors stay
                // hidden. Only a null result, meaning the check could not finish, is turned into
                // an error here; a false result just means there is work to do.
                if (nstaModel.Check(Components.GetRequired<IModelRestriction>(AutomatonComponents.NoNondeterministicExpressionsRestriction), opStates[0], IgnoringErrorHandler.Instance) == null)
                {
                    errors.Add(new Error(String.Empty,
                        "An error occurred while searching for nondeterministic expressions.", Severity.Error, new DocumentLocation(nstaModel.OriginalDocument), this.Id));
                    return null;
                }
            }
            else
            {
                // When the check is skipped, its sub-state is completed by hand so that overall
                // progress still moves on to the second stage.
                opStates[0].Progress = 1.0f;
                opStates[0].MarkCompleted();
            }

            // If the model lists the restriction, there is nothing to remove, and the input model
            // itself is the only result.
            if (nstaModel.Restrictions.Contains(AutomatonComponents.NoNondeterministicExpressionsRestriction))
            {
                return new IModel[] { nstaModel };
            }

            bool hasGlobalNondet = false;
            // Every global nondeterministic expression is reported before the conversion gives up,
            // not only the first one.
            foreach (var nondExp in nstaModel.AutomataNetwork.GlobalExpressions.SelectMany(exp => exp.Descendants).OfType<Nondeterministic>())
            {
                ceh.Invoke(String.Empty, "Nondeterministic expressions in the global scope are not supported.", Severity.Error, nondExp.Location);
                hasGlobalNondet = true;
            }
            if (hasGlobalNondet)
            {
                return null;
            }

            errors.Add(new Error(String.Empty, "Nondeterministic assignments are replaced by interval conditions in invariants and guards; analysis results are only valid as upper bounds for maximum and lower bounds for minimum values.", Severity.Warning, new DocumentLocation(nstaModel.OriginalDocument), this.Id));
            // The restriction was absent at this point, since the method has otherwise already
            // returned, so appending it cannot create a duplicate. Working on a copy leaves the
            // input model's list untouched.
            var newRestrictions = nstaModel.Restrictions.ToArray();
            Array.Resize(ref newRestrictions, newRestrictions.Length + 1);
            newRestrictions[newRestrictions.Length - 1] = AutomatonComponents.NoNondeterministicExpressionsRestriction;

            IModel ret = null;

            // remove
            AutomataComposition newComp = nstaModel.AutomataNetwork.AutomataComposition
                .Transform(automaton => ContinuousNondeterministicExpressionRemover.RemoveContinuousNondeterministicExpressions(automaton, ceh), null);
            // A null composition from Transform ends the conversion with no result model.
            if (newComp == null)
            {
                return null;
            }

            // Only the automata composition and the restriction list differ from the input model.
            ret = new NSHAModel(
                new AutomataNetwork(
                nstaModel.AutomataNetwork.JaniVersion,
                nstaModel.AutomataNetwork.Name,
                nstaModel.AutomataNetwork.Metadata,
                nstaModel.AutomataNetwork.ModelType,
                nstaModel.AutomataNetwork.Features,
                nstaModel.AutomataNetwork.EdgeLabels,
                nstaModel.AutomataNetwork.Constants,
                nstaModel.AutomataNetwork.GlobalVariables,
                nstaModel.AutomataNetwork.InitialStatesRestriction,
                nstaModel.AutomataNetwork.Datatypes,
                nstaModel.AutomataNetwork.GlobalFunctions,
                nstaModel.AutomataNetwork.Properties,
                newComp,
                nstaModel.AutomataNetwork.Location),
                null,
                nstaModel.OriginalDocument,
                newRestrictions,
                nstaModel.Tags);

            opStates[1].Progress = 1.0f;
            opStates[1].MarkCompleted();
            return new IModel[] { ret };
        }
    }
}
