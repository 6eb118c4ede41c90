/*
 * Holds the text of one JANI file as a single document part and parses it into an automata
 * network. For deserialisation and model errors it reports to the error handler and returns null
 * instead of throwing.
 */
using System.Diagnostics.CodeAnalysis;

using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Automaton
{
    public sealed class JaniDocument : TextDocument
    {
        internal JaniDocument(string name, string text)
            : base(name)
        {
            this.parts = new TextDocumentPart[]
            {
                new TextDocumentPart(this, name, text, "model code")
            };
        }

        public override IModel? Parse(OperationState operationState, IErrorHandler errors)
        {
            try
            {
                AutomataNetwork model;

                try
                {
                    // The part is passed to the deserialiser as context under "document-part".
                    model = (AutomataNetwork)JsonDeserializer.Deserialize(parts[0].Text, typeof(AutomataNetwork), new Dictionary<string, object?> { { "document-part", parts[0] } })!;
                    model = AutomatonInstanceCreator.CreateAutomataInstances(model);
                }
                catch (SerializationException)
                {
                    // Serialisation failures get a generic message located at the whole part.
                    errors.Add(new Error(string.Empty, "Error parsing JANI input.", Severity.Error, new DocumentPartLocation(parts[0]), this.InputFormalism));
                    return null;
                }
                catch (ErrorException ex)
                {
                    errors.Add(ex.ToError(this.InputFormalism));
                    return null;
                }
                operationState.Progress = 0.9f;

                // Type errors are reported through the handler for this formalism, and no model is
                // returned if checking fails.
                if (!model.CheckTypes(errors.GetComponentErrorHandler(this.InputFormalism)))
                    return null;
                operationState.Progress = 1f;

                return new NSHAModel(model, this, this, new Guid[0], new object[0]);
            }
            finally
            {
                // Marks completion on every exit, including the early null returns.
                operationState.MarkCompleted();
            }
        }

        public override Guid InputFormalism => AutomatonComponents.JaniInputFormalism;
    }
}
