/*
 * Holds the text of one JANI model and turns it into a model. Parse deserialises the single text
 * part into an automata network, instantiates its automata, and wraps the result in an NSHAModel.
 * Serialisation failures and ErrorExceptions are reported through the error handler and make Parse
 * return null. The operation state is marked completed on every path, including thrown exceptions.
 */
using System;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// A document in the JANI format.
    /// </summary>
    public sealed class JaniDocument
        : TextDocument
    {
        internal JaniDocument(string name, string text)
            : base(name)
        {
            // The document has exactly one part, named after the document; Parse reads only
            // parts[0].
            this.parts = new TextDocumentPart[] { new TextDocumentPart(this, name, text, "model code") };
        }

        /// <inheritdoc />
        public override IModel Parse(OperationState operationState, IErrorHandler errors)
        {
            try
            {
                AutomataNetwork automataNetwork;

                try
                {
                    // The "document-part" context entry lets deserialised elements, such as
                    // locations, build source locations that point into this part.
                    automataNetwork = (AutomataNetwork)JsonDeserializer.Deserialize(parts[0].Text, typeof(AutomataNetwork), new System.Collections.Generic.Dictionary<string, object> { { "document-part", parts[0] } });
                    automataNetwork = AutomatonInstanceCreator.CreateAutomataInstances(automataNetwork);
                }
                catch (SerializationException)
                {
                    // Format errors get a generic message located at the whole part, while an
                    // ErrorException converts its own message and location.
                    errors.Add(new Error(string.Empty, "Error parsing JANI input.", Severity.Error, new DocumentPartLocation(parts[0]), InputFormalism));
                    return null;
                }
                catch (ErrorException e)
                {
                    errors.Add(e.ToError(InputFormalism));
                    return null;
                }

                // Parsing is counted as 90 percent of the work; building the model takes the
                // progress to 100 percent.
                operationState.Progress = 0.9f;

                var model = new NSHAModel(automataNetwork, this, this, new Guid[] { }, new object[] { });
                operationState.Progress = 1.0f;
                return model;
            }
            finally
            {
                // Runs even after a null return or an exception, so callers waiting on the state
                // are always released.
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Gets a globally unique identifier associated with the input formalism.
        /// </summary>
        /// <value>A globally unique identifier.</value>
        public override Guid InputFormalism { get { return Jani.InputFormalismId; } }
    }
}
