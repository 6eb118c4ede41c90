/*
 * Reads an analysis request: the engine name, the model, an optional property list and the
 * required parameter values. The model branch depends on whether "modelling-formalism" is present.
 * The text branch requires a TextModel. The network branch reads an AutomataNetwork inside a
 * temporary single-part document pushed as deserializer context, then renames the document and the
 * part after the model. An ErrorException during that read is stored instead of thrown, so the
 * remaining fields are still read.
 */
namespace Pelrifen.Server
{
    using Pelrifen.Serialization;
    using Pelrifen.Modularity;
    using Pelrifen.Automaton;

    /// <summary>
    /// The model arrives in one of two forms. If "modelling-formalism" is present, the model is
    /// text; otherwise it is a parsed automata network. Exactly one of Model and TextModel is
    /// non-null, unless the automata network has an error, which ModelError then holds.
    /// </summary>
    internal sealed class StartAnalysisMessage : JaniMessage
    {
        private readonly string analysisEngine;
        private readonly string modellingFormalism;
        private readonly TextModel textModel;
        private readonly AutomataNetwork model;
        private readonly ErrorException modelError;
        private readonly string[] properties;
        private readonly ParameterValue[] parameterValues;

        public StartAnalysisMessage(IDeserializer deserializer)
            : base(deserializer.GetInt64("id"))
        {
            this.analysisEngine = deserializer.GetString("engine");
            if (this.analysisEngine == null)
                throw new SerializationException();

            if (deserializer.HasValue("modelling-formalism"))
            {
                this.modellingFormalism = deserializer.GetString("modelling-formalism");
                if (this.modellingFormalism == null)
                    throw new SerializationException();

                this.textModel = deserializer.GetValue<TextModel>("model");
                if (this.textModel == null)
                    throw new SerializationException();
            }
            else
            {
                // The network reader receives this part through the "document-part" context value.
                // The container must list the part before the read, and both start with a
                // placeholder name until the model's name is known.
                var container = new InteractionDocument(null);
                var part = new TextDocumentPart(container, null, string.Empty, "Model");
                container.SetParts(new[] { part });
                try
                {
                    // The using scope removes the context value once the model has been read,
                    // including when an exception is thrown.
                    using (deserializer.PushContextValue("document-part", part))
                        this.model = deserializer.GetValue<AutomataNetwork>("model");
                    if (this.model == null)
                        throw new SerializationException();
                    // The document and the part take the model's name. For example, a network
                    // named "brp" renames both from "Model" to "brp".
                    container.Name = part.Name = this.model.Name;
                }
                catch (ErrorException exc)
                {
                    // An error in the model is kept, and the analysis reports it to the client.
                    this.modelError = exc;
                }
            }

            // A missing "properties" field leaves the field null, not an empty array, which
            // GetObjectData then omits.
            if (deserializer.HasValue("properties"))
            {
                this.properties = deserializer.GetValue<string[]>("properties");
            }

            this.parameterValues = deserializer.GetValue<ParameterValue[]>("parameters");
            if (this.parameterValues == null)
                throw new SerializationException();
        }

        public override void GetObjectData(ISerializer serializer)
        {
            base.GetObjectData(serializer);
            serializer.AddValue("type", "analysis-start");
            serializer.AddValue("engine", this.analysisEngine);
            if (this.modellingFormalism != null)
                serializer.AddValue("modelling-formalism", this.modellingFormalism);

            // The cast gives the ?? operator a common type, because the two model classes are
            // otherwise unrelated.
            serializer.AddValue("model", this.model ?? (ISerializable)this.textModel);

            if (this.properties != null)
                serializer.AddValue("properties", this.properties);

            serializer.AddValue("parameters", this.parameterValues);
        }

        public string AnalysisEngine
        {
            get { return this.analysisEngine; }
        }

        public string ModellingFormalism
        {
            get { return this.modellingFormalism; }
        }

        public TextModel TextModel
        {
            get { return this.textModel; }
        }

        public AutomataNetwork Model
        {
            get { return this.model; }
        }

        public ErrorException ModelError
        {
            get { return this.modelError; }
        }

        public string[] Properties
        {
            get { return this.properties; }
        }

        public ParameterValue[] ParameterValues
        {
            get { return this.parameterValues; }
        }
    }
}
