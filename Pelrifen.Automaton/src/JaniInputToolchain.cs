/*
 * Loads a JANI model in two stages: the registered JANI input formalism turns the streams into a
 * document, then the document parses itself into a model. Every overload ignores the input
 * parameters, and a null document or model stops the load with null.
 */
using System.Diagnostics.CodeAnalysis;

using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
    public sealed class JaniInputToolchain : IInputToolchain
    {
        public Guid Id => AutomatonComponents.JaniInputToolchain;

        public string Name => "JANI";

        public string Description => "JSON Automata Network Interchange";

        public Guid InputFormalism => AutomatonComponents.JaniInputFormalism;

        // JANI input takes no parameters.
        public IParameterObject GetDefaultInputParameters() => ParameterObject.Empty;

        public IModel? Load(IParameterObject inputParameters, IEnumerable<Stream> streams, IEnumerable<string> fileNames, OperationState operationState, IErrorHandler errors)
            => Load(streams, fileNames, operationState, errors);

        /// <summary>
        /// Parses an already loaded document directly, skipping the file-loading stage.
        /// </summary>
        public IModel? Load(IParameterObject inputParameters, IDocument document, OperationState operationState, IErrorHandler errors)
            => document.Parse(operationState, errors);

        public IModel? Load(IEnumerable<Stream> streams, IEnumerable<string> fileNames, OperationState operationState, IErrorHandler errors)
        {
            if (streams == null)
                throw new ArgumentNullException(nameof(streams));
            if (fileNames == null)
                throw new ArgumentNullException(nameof(fileNames));
            if (operationState == null)
                throw new ArgumentNullException(nameof(operationState));
            if (errors == null)
                throw new ArgumentNullException(nameof(errors));

            operationState.Status = "Loading JANI model...";
            try
            {
                // Progress is split into two sub-states weighted 2 and 8, the first for reading
                // the text and the second for parsing it.
                var operationStates = operationState.Bind([2f, 8f]);
                // The formalism instance is looked up in the component registry by its id.
                var document = Components.GetRequired<JaniInputFormalism>(this.InputFormalism).LoadDocument(streams, fileNames, operationStates[0], errors);
                if (document == null)
                    return null;

                var model = document.Parse(operationStates[1], errors);
                if (model == null)
                    return null;
                operationState.Progress = 1f;

                return model;
            }
            finally
            {
                // The outer state is completed even when a stage returns null or throws.
                operationState.MarkCompleted();
            }
        }
    }
}
