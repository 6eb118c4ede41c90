/*
 * Unrolls finite-support probability distributions in the automata of an NSHA model's composition
 * through DistributionUnrolling, producing a new NSHA model whose network is otherwise unchanged.
 * A parameter object selects whether unsupported sampling patterns are ignored. That flag is
 * passed down to the unrolling and also decides whether the result claims the
 * no-finite-distributions restriction. A model that already claims neither finite nor infinite
 * distributions is returned without change. A null composition from the unrolling makes the
 * conversion return null.
 */
namespace Pelrifen.Automaton
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using System.Linq;

    using Pelrifen.Expressions;
    using Pelrifen.Modularity;

    [Export(typeof(Pelrifen.Modularity.IComponent))]
    public sealed class UnrollDistributionsConversion
        : ModelConversion<NSHAModel, UnrollDistributionsConversion.ConversionParams>
    {
        public override Guid Id => AutomatonComponents.UnrollDistributionsConversion;

        public override string Name => "Unroll finite-support distributions in NSHA";

        public override Guid SourceFormalism => AutomatonComponents.NSHAModellingFormalism;

        override public IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters)
        {
            return Enumerable.Empty<Guid>();
        }

        /// <summary>
        /// The target is the same formalism as the source, read through SourceFormalism.
        /// </summary>
        public override Guid TargetFormalism => this.SourceFormalism;

        override public IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters)
        {
            yield return AutomatonComponents.NoFiniteDistributionsRestriction;
        }

        protected override string ConversionStatusString => "Unrolling finite-support probability distributions...";

        protected override IModel[] Convert(ConversionParams conversionParameters, NSHAModel nstaModel, OperationState operationState, IErrorHandler errors)
        {
            // When the model already claims both no-finite and no-infinite distributions, the same
            // instance is returned without unrolling.
            if (nstaModel.Restrictions.Contains(AutomatonComponents.NoFiniteDistributionsRestriction) &&
                nstaModel.Restrictions.Contains(AutomatonComponents.NoInfiniteDistributionsRestriction))
            {
                return new IModel[] { nstaModel };
            }

            var oldRestrictions = nstaModel.Restrictions.ToArray();

            Guid[] newRestrictions;
            // With IgnoreUnsupportedPatterns set, the old restrictions are kept as they are and
            // no-finite-distributions is not claimed. Otherwise a copy one element longer receives
            // it as its last entry, so three restrictions become four.
            if (conversionParameters.IgnoreUnsupportedPatterns)
                newRestrictions = oldRestrictions;
            else
            {
                newRestrictions = new Guid[oldRestrictions.Length + 1];
                Array.Copy(oldRestrictions, newRestrictions, oldRestrictions.Length);
                newRestrictions[oldRestrictions.Length] = AutomatonComponents.NoFiniteDistributionsRestriction;
            }

            IModel newNshaModel = null;

            // The component error handler is created once and shared by the unrolling of every
            // automaton the composition passes to the callback.
            var ceh = errors.GetComponentErrorHandler(this.Id);
            // Transform hands the automata of the composition to the callback; a null result ends
            // the conversion with null, so no partly unrolled model is built.
            var newComposition = nstaModel.AutomataNetwork.AutomataComposition.Transform(
                automaton => DistributionUnrolling.UnrollFiniteDistributions(automaton, conversionParameters.IgnoreUnsupportedPatterns, ceh));
            if (newComposition == null)
                return null;
            // Only the composition and the restrictions change; every other network part, along
            // with the document and tags, comes from the source.
            newNshaModel = new NSHAModel(new AutomataNetwork(
                nstaModel.AutomataNetwork.JaniVersion, nstaModel.AutomataNetwork.Name, nstaModel.AutomataNetwork.Metadata, nstaModel.AutomataNetwork.ModelType,
                nstaModel.AutomataNetwork.Features, nstaModel.AutomataNetwork.EdgeLabels, nstaModel.AutomataNetwork.Constants, nstaModel.AutomataNetwork.GlobalVariables,
                nstaModel.AutomataNetwork.InitialStatesRestriction, nstaModel.AutomataNetwork.Datatypes, nstaModel.AutomataNetwork.GlobalFunctions,
                nstaModel.AutomataNetwork.Properties,
                newComposition, nstaModel.AutomataNetwork.Location),
                null, nstaModel.OriginalDocument, newRestrictions, nstaModel.Tags);

            return new IModel[] { newNshaModel };
        }

        /// <summary>
        /// Parameters of this conversion: a serializable object with one flag, described by
        /// attributes for property editors.
        /// </summary>
        [Serializable]
        public sealed class ConversionParams
            : ParameterObject
        {
            private bool ignoreUnsupportedPatterns;

            public ConversionParams()
            {
            }

            /// <summary>
            /// The DefaultValue attribute matches the field's default of false; such attributes
            /// only describe the value and do not set it.
            /// </summary>
            [Browsable(true)]
            [Category("")]
            [Description("Ignore unsupported sampling expression patterns.")]
            [DefaultValue(false)]
            public bool IgnoreUnsupportedPatterns
            {
                get { return this.ignoreUnsupportedPatterns; }
                set { this.ignoreUnsupportedPatterns = value; }
            }

            /// <summary>
            /// This adds no checks of its own, so validity is whatever the base class decides.
            /// </summary>
            public override bool IsValid(LocationErrorHandler leh)
            {
                return base.IsValid(leh);
            }
        }
    }
}
