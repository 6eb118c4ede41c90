using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Automaton;
using Pelrifen.Modularity;

namespace Pelrifen.Language {
    /// <summary>
    /// Pelrifen model holding one root process symbol. Its properties are read from that process, and
    /// it converts to an automata network or back to Pelrifen text.
    /// </summary>
    public sealed class PelrifenModel : Model {
        private readonly ProcessSymbol process;
        public static bool KeepLocationConstructLabels { get; set; } = false;

        public PelrifenModel(ProcessSymbol process, IDocument document, IDocument originalDocument, IEnumerable<Guid> guaranteedRestrictions, IEnumerable<Object> tags)
            : base(document, originalDocument, guaranteedRestrictions, tags) {
            // A process is required; passing null throws instead of leaving the model without
            // behaviour.
            this.process = process ?? throw new ArgumentNullException("process");
        }

        public override IDocument ToDocument(string name, OperationState operationState, IErrorHandler errors) {
            operationState.Status = "Obtaining document from Pelrifen model...";
            var doc = new PelrifenDocument(name, this.process.Format());
            operationState.Progress = 1;
            operationState.MarkCompleted();
            return doc;
        }

        protected override IModel RemoveProperties(Predicate<IProperty> removeProperty) {
            // The filter is asked about this.process's properties and applied by position to the
            // instance returned by CreateInstance, so this model's property list is left as it was.
            ProcessSymbol newProcess = this.process.CreateInstance();
            newProcess.Properties = newProcess.Properties.Where((p, i) => !removeProperty(this.process.Properties[i])).ToArray();
            // The current document is passed as null because the filtered model no longer matches
            // it. The original document, restrictions and tags are carried over.
            return new PelrifenModel(newProcess, null, this.OriginalDocument, this.Restrictions, this.Tags);
        }

        public override IEnumerable<IExperimentParameter> GetBindingParameters() {
            return Enumerable.Empty<IExperimentParameter>();
        }

        /// <summary>
        /// Runs two conversions in turn, each on one of the two bound sub-states: Pelrifen to NSHA,
        /// then an optimising pass with variable optimisation switched off. A null result from
        /// either stage makes this return null. The finally block marks the state completed on
        /// every path, early returns included.
        /// </summary>
        protected override IModel ToAutomataNetwork(IExperiment binding, OperationState operationState, IErrorHandler errors) {
            operationState.Status = "Computing Pelrifen symbolic semantics...";
            try {
                OperationState[] opStates = operationState.Bind(2);
                var toNSHAConversion = Components.GetRequired<PelrifenToNSHAConversion>(PelrifenComponents.PelrifenToNSHAConversion);
                PelrifenToNSHAConversion.ConversionParams conversionParams = (PelrifenToNSHAConversion.ConversionParams)toNSHAConversion.GetDefaultConversionParameters();
                // The static flag is read at conversion time, so changing it affects every model
                // converted afterwards.
                conversionParams.KeepLocationConstructLabels = KeepLocationConstructLabels;
                IModel[] converted1 = toNSHAConversion.ConvertChecked(conversionParams, this, opStates[0], errors);
                if (converted1 == null) {
                    return null;
                }
                var optimize = Components.GetRequired<IModelConversion>(AutomatonComponents.NSHAOptimizationConversion);
                var conversionParams2 = optimize.GetDefaultConversionParameters();
                conversionParams2.SetValue("OptimizeVariables", false);
                var converted2 = optimize.ConvertChecked(conversionParams2, converted1[0], opStates[1], errors);
                if (converted2 == null) {
                    return null;
                }
                operationState.Progress = 1;
                NSHAModel nshaModel = (NSHAModel)converted2[0];
                // With an empty binding the optimised model is returned as it is. Otherwise a new
                // model is built with the binding appended to its tags.
                return binding.Count == 0 ? nshaModel : new NSHAModel(nshaModel.AutomataNetwork, nshaModel.Document, nshaModel.OriginalDocument, nshaModel.Restrictions, nshaModel.Tags.Append(binding));
            }
            finally {
                operationState.MarkCompleted();
            }
        }
        
        public ProcessSymbol Process {
            get { return this.process; }
        }

        public override Guid ModellingFormalism {
            get { return PelrifenComponents.PelrifenModellingFormalism; }
        }

        public override IEnumerable<IProperty> Properties {
            get { return process.Properties; }
        }
    }
}
