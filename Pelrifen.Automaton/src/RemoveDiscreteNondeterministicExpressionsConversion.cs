/*
 * Removes nondeterministic expressions with finite support from an NSHA model by delegating to the
 * automata network's RemoveFiniteNondeterministicExpressions. Convert follows the same order of
 * steps as the continuous variant. First comes an optional silent restriction check, then an early
 * return of the unchanged model when it already lists the no-nondeterministic-expressions
 * restriction. Last is a scan of global expressions, which Parameters can switch off. Unlike the
 * continuous variant, the result keeps the input's restriction list as it is, and no target
 * restriction is declared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System.ComponentModel;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// Conversion resolving finite-support discrete nondeterministic expressions in an NSHA.
    /// </summary>
    public sealed class RemoveDiscreteNondeterministicExpressionsConversion : ModelConversion<NSHAModel, RemoveDiscreteNondeterministicExpressionsConversion.Parameters>
    {
        /// <inheritdoc/>
        public override Guid Id
        {
            get { return AutomatonComponents.RemoveDiscreteNondeterministicExpressionsConversion; }
        }

        /// <inheritdoc/>
        public override string Name
        {
            get { return "Remove discrete nondeterministic expressions in NSHA"; }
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
            get { return this.SourceFormalism; }
        }

        /// <inheritdoc/>
        public override IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters)
        {
            return Enumerable.Empty<Guid>();
        }

        /// <inheritdoc/>
        protected override String ConversionStatusString
        {
            get { return "Removing discrete nondeterministic expressions..."; }
        }

        /// <inheritdoc/>
        protected override IModel[] Convert(Parameters parameters, NSHAModel nstaModel, OperationState operationState, IErrorHandler errors)
        {
            var ceh = errors.GetComponentErrorHandler(this.Id);
            var leh = errors.GetLocationErrorHandler(new DocumentLocation(nstaModel.OriginalDocument), this.Id);

            // Sub-state 0 tracks the restriction check and sub-state 1 tracks the removal.
            var opStates = operationState.Bind(1, 95);
            if (!nstaModel.Restrictions.Contains(AutomatonComponents.NoNondeterministicExpressionsRestriction))
            {
                // IgnoringErrorHandler discards the errors found by the check. Only a null result,
                // which signals that the check did not complete, aborts the conversion with an
                // error.
                if (nstaModel.Check(Components.GetRequired<IModelRestriction>(AutomatonComponents.NoNondeterministicExpressionsRestriction), opStates[0], IgnoringErrorHandler.Instance) == null)
                {
                    errors.Add(new Error(String.Empty,
                        "An error occurred while searching for nondeterministic expressions.", Severity.Error, new DocumentLocation(nstaModel.OriginalDocument), this.Id));
                    return null;
                }
            }
            else
            {
                // Completing the skipped check's sub-state keeps the progress of the bound
                // operation state consistent.
                opStates[0].Progress = 1.0f;
                opStates[0].MarkCompleted();
            }

            // A model that lists the restriction has nothing to remove, so the same instance is
            // returned.
            if (nstaModel.Restrictions.Contains(AutomatonComponents.NoNondeterministicExpressionsRestriction))
            {
                return new IModel[] { nstaModel };
            }

            // With IgnoreGlobalNondeterminism set, global nondeterministic expressions are not
            // rejected here and are left to RemoveFiniteNondeterministicExpressions.
            if (!parameters.IgnoreGlobalNondeterminism)
            {
                bool hasGlobalNondet = false;
                foreach (var nondExp in nstaModel.AutomataNetwork.GlobalExpressions.SelectMany(exp => exp.Descendants).OfType<Nondeterministic>())
                {
                    ceh.Invoke(String.Empty, "Nondeterministic expressions in the global scope are not supported.", Severity.Error, nondExp.Location);
                    hasGlobalNondet = true;
                }
                if (hasGlobalNondet) { return null; }
            }

            IModel ret = null;

            // The component error handler is passed along for error reports; a null network yields
            // no result.
            var newAn = nstaModel.AutomataNetwork.RemoveFiniteNondeterministicExpressions(ceh);

            if (newAn == null) { return null; }

            // Only the network is replaced. The restriction list is passed unchanged, so the
            // result is not marked as free of nondeterministic expressions.
            ret = new NSHAModel(
                newAn,
                null,
                nstaModel.OriginalDocument,
                nstaModel.Restrictions,
                nstaModel.Tags);

            opStates[1].Progress = 1.0f;
            opStates[1].MarkCompleted();
            return new IModel[] { ret };
        }

        /// <summary>
        /// Parameter object for a <see cref="RemoveDiscreteNondeterministicExpressionsConversion"/>.
        /// </summary>
        public class Parameters : ParameterObject
        {
            /// <summary>
            /// A bool field starts as false, so global nondeterminism is rejected unless the flag
            /// is set.
            /// </summary>
            private Boolean ignoreGlobalNondeterminism;

            /// <summary>
            /// Get/set a flag indicating whether to ignore global nondeterminism.
            /// </summary>
            [Browsable(true), Category(""), Description("Ignore nondeterministic expressions in the global scope.")]
            public Boolean IgnoreGlobalNondeterminism { get => ignoreGlobalNondeterminism; set => ignoreGlobalNondeterminism = value; }
        }
    }
}
