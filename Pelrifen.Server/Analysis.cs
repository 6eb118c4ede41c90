using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Pelrifen.Automaton;
using Pelrifen.Modularity;

namespace Pelrifen.Server
{
    /// <summary>
    /// Runs one requested analysis and forwards every progress change, status change and reported
    /// error to the client as messages tagged with the id of the starting message.
    /// </summary>
    internal sealed class Analysis : IErrorHandler
    {
        /// <summary>The interaction this analysis works with.</summary>
        private readonly JaniInteraction interaction;

        /// <summary>The message which started the analysis.</summary>
        private readonly StartAnalysisMessage startAnalysisMessage;

        /// <summary>The cancellation token source for this analysis.</summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>The operation state of the running analysis.</summary>
        private OperationState state;

        /// <summary>Initializes a new instance of the <see cref="Analysis" /> class.</summary>
        /// <param name="interaction">The interaction this analysis works with.</param>
        /// <param name="msg">The message which started the analysis.</param>
        /// <exception cref="System.ArgumentNullException">
        /// <para><paramref name="interaction" /> is <c>null</c>.</para>
        /// <para>- or -</para>
        /// <para><paramref name="msg" /> is <c>null</c>.</para>
        /// </exception>
        public Analysis(JaniInteraction interaction, StartAnalysisMessage msg)
        {
            if (interaction == null)
                throw new ArgumentNullException("interaction");
            if (msg == null)
                throw new ArgumentNullException("msg");
            this.interaction = interaction;
            this.startAnalysisMessage = msg;
        }

        /// <summary>Runs the analysis to completion and then sends the results to the client.</summary>
        /// <exception cref="SerializationException">
        /// <paramref name="msg" /> specifies an analysis engine for which the interaction provides default values for some
        /// analysis- and engine parameters, but the provided default value does not adhere to the description given in
        /// <paramref name="msg" />.
        /// </exception>
        public void Start()
        {
            // Run returns null after it has already sent an error message, and that null is still
            // wrapped and sent as the result, so the client always gets a result message followed
            // by an end message.
            var result = this.Run();
            // Run returns early on errors; completing the state stops its progress updates.
            this.state.MarkCompleted();
            this.interaction.SendMessage(new ProvideAnalysisResultsMessage(this.startAnalysisMessage.Id, result));

            // The end message is sent last, after the results, so the client can treat it as the
            // close of that analysis id.
            this.interaction.SendMessage(new AnalysisEndedMessage(this.startAnalysisMessage.Id));
        }

        /// <summary>Runs the analysis to completion and returns the results of the analysis.</summary>
        /// <returns>The results of the analysis. Or <c>null</c> in case errors occurred.</returns>
        /// <exception cref="SerializationException">
        /// <para>A parameter value specified for the input toolchain vor the analysis engine does not adhere to the description given in <paramref name="msg" />.</para>
        /// <para>- or -</para>
        /// <para>A parameter value specified for the analysis engine does not adhere to the description given in <paramref name="msg" />.</para>
        /// </exception>
        private AnalysisDataSet Run()
        {
            // Get an operation state for progress feedback.
            OperationState state = this.state = new OperationState(this.cts.Token, 500);
            // The bound states split the overall progress between loading the model (states[0])
            // and running the analysis (states[1]). The first argument is assumed to be the
            // loading share and the second the analysis share.
            var states = state.Bind(1, 99);
            // The handler is attached after binding, so every later progress or status change on
            // this state becomes a message.
            state.PropertyChanged += this.OperationState_PropertyChanged;

            // Get the tool chain to use

            IInputToolchain input = null;
            NSHAModel model = null;
            switch (this.startAnalysisMessage.ModellingFormalism)
            {
                case "prism":
                    // The PRISM input plug-in belongs to the larger toolset; without it, PRISM is unsupported.
                    input = (IInputToolchain) Components.Instance[new Guid("3089683C-350B-4BF4-A025-B5CA37F5BD35")];
                    if (input == null)
                        goto default;
                    break;
                case "pelrifen":
                    input = (IInputToolchain) Components.Instance.GetRequired(new Guid("41F25138-8099-48C4-AB22-A424F1CC3EBF"));
                    break;
                // A null formalism means the request already carries a model, so no input
                // toolchain is looked up and input stays null.
                case null:
                    // A model that could not be read is reported as an error, and no analysis runs.
                    if (this.startAnalysisMessage.ModelError != null)
                    {
                        ((IErrorHandler) this).Add(this.startAnalysisMessage.ModelError.ToError(Guid.Empty));
                        return null;
                    }
                    // Construct an NSHAModel from the already existing model.
                    IDocument document = this.startAnalysisMessage.Model.Location.Document;
                    model = new NSHAModel(this.startAnalysisMessage.Model, document, document, new Guid[0], new object[0]);
                    break;
                // Any other formalism string is reported as an error and no analysis runs.
                default:
                    this.interaction.SendMessage(
                        new ProvideAnalysisMessageMessage(this.startAnalysisMessage.Id, "error", "Unsupported modelling formalism.")
                    );
                    return null;
            }
            if (input != null)
            {
                var inputParameters = input.GetDefaultInputParameters();

                // Select is lazy, so this builds a query and not a list of streams. Enumerating it
                // again creates new MemoryStream objects each time.
                var textModelParts = this.startAnalysisMessage.TextModel.Parts.Select(p => new MemoryStream(Encoding.UTF8.GetBytes(p.Text)));
                try
                {
                    model = (NSHAModel) input.Load(
                        inputParameters, 
                        textModelParts, 
                        this.startAnalysisMessage.TextModel.Parts.Select(p => p.Name), 
                        states[0], 
                        this);
                }
                finally
                {
                    // This loop enumerates the lazy query again, so the streams it disposes are
                    // new ones and not the instances Load received.
                    foreach (MemoryStream stream in textModelParts)
                        stream.Dispose();
                }
                // A null model means loading failed; the errors have already been reported to the
                // client through IErrorHandler.Add.
                if (model == null)
                    return null;
            }
            else
            {
                // When no loading was needed, the loading share is completed here so the total
                // progress can still reach its end.
                states[0].Progress = 1f;
                states[0].MarkCompleted();
            }

            // Get the analysis engine.
            AnalysisEngine janiAnalysisEngine = this.interaction.Server.AnalysisEngines.FirstOrDefault(ae => ae.Id == this.startAnalysisMessage.AnalysisEngine);
            // The engine id must match one that the server listed; no fallback engine is chosen.
            if (janiAnalysisEngine == null)
            {
                this.interaction.SendMessage(
                    new ProvideAnalysisMessageMessage(this.startAnalysisMessage.Id, "error", "Unsupported analysis engine.")
                );
                return null;
            }
            IAnalysisEngine engine = janiAnalysisEngine.Toolchain;

            // When the client names properties, only those are analysed.
            if (this.startAnalysisMessage.Properties != null)
                model = (NSHAModel) model.RemoveProperties(p => !this.startAnalysisMessage.Properties.Contains(p.Name), new OperationState(this.cts.Token, 0), this);

            // Apply parameter values to parameters for the analysis and the engine.
            var engineParameterValues = this.startAnalysisMessage.ParameterValues.Where(pv => 
                janiAnalysisEngine.Parameters.Any(p => p.IsGlobal && p.Id == pv.Identifier)
            );
            // Parameter values are split by the IsGlobal flag of their definition. Global values
            // go to the engine's own parameters, and the rest go to a fresh copy of the analysis
            // defaults. Values whose identifier matches no definition are silently ignored.
            var analysisParameters = engine.GetDefaultAnalysisParameters();
            var analysisParameterValues = this.startAnalysisMessage.ParameterValues.Where(pv =>
                janiAnalysisEngine.Parameters.Any(p => !p.IsGlobal && p.Id == pv.Identifier)
            );
            try
            {
                ParameterDefinition.Apply(engineParameterValues, engine.EngineParameters);
                ParameterDefinition.Apply(analysisParameterValues, analysisParameters);
            }
            catch (InvalidParameterValueException exc)
            {
                // An invalid parameter value stops the run before any analysis starts, and the
                // exception message is passed to the client.
                this.interaction.SendMessage(
                    new ProvideAnalysisMessageMessage(this.startAnalysisMessage.Id, "error", exc.Message)
                );
                return null;
            }

            // Analyse the model.
            Modularity.AnalysisDataSet results;
            try
            {
                // Any exception from the engine is turned into an error message, so a failing
                // analysis never ends the worker thread with an exception.
                results = engine.Analyze(analysisParameters, model, new IExperiment[0], states[1], this);
            }
            catch (Exception exc)
            {
                results = null;
                this.interaction.SendMessage(
                    new ProvideAnalysisMessageMessage(
                        this.startAnalysisMessage.Id,
                        "error",
                        "An error has occurred during the analysis:\n" + exc.ToString()
                    )
                );
            }

            // Wrap up.

            if (results != null && state.Progress >= 1f)
                state.Status = "Done.";
            // MarkCompleted runs whether or not the analysis succeeded, so the client always gets
            // a final progress/status update.
            state.MarkCompleted();

            if (results == null)
                return null;
            // When the top data set has no grouping object, the name of the model document is used
            // as its label.
            return new AnalysisDataSet(results, string.IsNullOrEmpty(results.Label ?? results.Property) ? model.OriginalDocument.Name : null);
        }

        /// <summary>Handles the <see cref="PropertyChanged" /> event of an <see cref="OperationState" />.</summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.ComponentModel.PropertyChangedEventArgs" /> instance containing the event data.</param>
        private void OperationState_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Status")
            {
                // A null status is sent as an empty string.
                string message = ((OperationState) sender).Status ?? string.Empty;
                this.interaction.SendMessage(new ProvideAnalysisStatusMessage(this.startAnalysisMessage.Id, message));
            }
            else if (e.PropertyName == "Progress")
            {
                OperationState state = (OperationState) sender;
                this.interaction.SendMessage(new ProvideAnalysisProgressMessage(this.startAnalysisMessage.Id, state.Progress));
            }
        }

        /// <summary>Stops the analysis.</summary>
        public void Stop()
        {
            // This only signals the token handed to the operation state. The analysis stops when
            // the engine next checks that token, and the results and end messages are still sent.
            this.cts.Cancel();
        }

        /// <summary>Adds the given error.</summary>
        /// <param name="error">The error to add.</param>
        void IErrorHandler.Add(IError error)
        {
            // Any severity other than Information or Warning is reported as "error".
            string severity =
                error.Severity == Severity.Information ? "info" :
                error.Severity == Severity.Warning ? "warning" :
                "error";
            this.interaction.SendMessage(new ProvideAnalysisMessageMessage(
                this.startAnalysisMessage.Id, severity, 
                (error.Location == null ? string.Empty : error.Location.ToString() + ": ") + error.Message
            ));
        }
    }
}
