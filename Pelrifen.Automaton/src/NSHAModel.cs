using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Automaton
{
    public sealed class NSHAModel : Model
    {
        private readonly AutomataNetwork automataNetwork;

        public AutomataNetwork AutomataNetwork => this.automataNetwork;
        public override Guid ModellingFormalism => AutomatonComponents.NSHAModellingFormalism;
        public override IEnumerable<IProperty> Properties => this.automataNetwork.Properties;
        /// <summary>
        /// Each constant with a null value becomes a parameter with its name, its type info and a
        /// null value, so an experiment must bind it before the model can be used.
        /// </summary>
        public IEnumerable<IExperimentParameter> Parameters => this.automataNetwork.Constants
            .Where(c => c.Value == null)
            .Select(c => new ExperimentParameter(c.Name, c.Type.GetTypeInfo(), null, false));

        /// <summary>
        /// The network must not be null; document, original document, restrictions and tags go to
        /// the base Model.
        /// </summary>
        public NSHAModel(AutomataNetwork automata, IDocument document, IDocument originalDocument, IEnumerable<Guid> guaranteedRestrictions, IEnumerable<Object> tags)
            : base(document, originalDocument, guaranteedRestrictions, tags)
        {
            ArgumentNullException.ThrowIfNull(automata);
            this.automataNetwork = automata;
        }

        /// <summary>
        /// Progress is set to 1 only when serialization succeeds, while the finally block marks the
        /// operation complete on every path. A serialization or ErrorException failure is reported
        /// to errors and the method returns null, so callers must check for null.
        /// </summary>
        public override IDocument ToDocument(string name, OperationState operationState, IErrorHandler errors)
        {
            ArgumentNullException.ThrowIfNull(operationState);
            ArgumentNullException.ThrowIfNull(errors);

            try
            {
                var janiString = JsonSerializer.Serialize(this.automataNetwork.RefineModelTypeAndFeatures(), true, null);
                operationState.Progress = 1.0f;
                return new JaniDocument(name, janiString);
            }
            catch (SerializationException e)
            {
                // Produces "Error converting NSHA model to JANI (msg)." when the exception has a
                // message, and "Error converting NSHA model to JANI." when it has none.
                errors.Add(new Error(string.Empty, "Error converting NSHA model to JANI " + (string.IsNullOrEmpty(e.Message) ? string.Empty : "(" + e.Message + ")") + ".", Severity.Error, this.automataNetwork.Location, AutomatonComponents.NSHAModellingFormalism));
            }
            catch (ErrorException e)
            {
                errors.Add(e.ToError(AutomatonComponents.NSHAModellingFormalism));
            }
            finally
            {
                operationState.MarkCompleted();
            }

            return null;
        }

        protected override IModel RemoveProperties(Predicate<IProperty> removeProperty)
        {
            // Keeps only the properties for which the predicate is false; for example, a predicate
            // that always returns false keeps every property.
            var array = this.automataNetwork.Properties.Where(p => !removeProperty(p)).ToArray();
            // Every other part of the network is passed over unchanged. The document argument is
            // null, so the new model keeps the original document but no current document.
            return new NSHAModel(new AutomataNetwork(
                this.automataNetwork.JaniVersion,
                this.automataNetwork.Name,
                this.automataNetwork.Metadata,
                this.automataNetwork.ModelType,
                this.automataNetwork.Features,
                this.automataNetwork.EdgeLabels,
                this.automataNetwork.Constants,
                this.automataNetwork.GlobalVariables,
                this.automataNetwork.InitialStatesRestriction,
                this.automataNetwork.Datatypes,
                this.automataNetwork.GlobalFunctions,
                array,
                this.automataNetwork.AutomataComposition,
                this.automataNetwork.Location), null, this.OriginalDocument, this.Restrictions, this.Tags);
        }

        /// <summary>
        /// Nothing needs binding at this level, so an empty sequence is returned.
        /// </summary>
        public override IEnumerable<IExperimentParameter> GetBindingParameters()
        {
            return Enumerable.Empty<IExperimentParameter>();
        }

        /// <summary>
        /// The binding is ignored, and the same model is returned with the operation already marked
        /// complete.
        /// </summary>
        protected override IModel ToAutomataNetwork(IExperiment binding, OperationState operationState, IErrorHandler errors)
        {
            operationState.Progress = 1.0f;
            operationState.MarkCompleted();
            return this;
        }
    }
}
