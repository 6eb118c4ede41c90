/*
 * Handles the language-server requests that list the analysis tools, report a document's unset
 * constants and sampling distributions, describe a tool's editable parameters, start a tool run
 * and cancel one. Each tool is keyed by its friendly name and command name in the form "name
 * (command)", and that key selects the tool, its parameter type and its row in DefaultParameters.
 * Starting a run turns the request values into parameter values, adds experiments, a temp output
 * file, the document path and the tool's defaults, applies them and then runs the tool on a pool
 * thread. The run's CancellationTokenSource lives in documents.Tokens under the RunToken, where
 * the cancellation handler finds it.
 */
using MediatR;
using Pelrifen.Modularity;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Server;
using OmniSharp.Extensions.LanguageServer.Protocol.Window;
using System.Diagnostics;
using Pelrifen.Modularity.Tools;
using Pelrifen.Automaton;
using Pelrifen.Hybrid;
using Newtonsoft.Json;

namespace Pelrifen.LanguageServer.LSPExtensions
{
    public class ToolsHandler : IGetToolsHandler, IGetDocumentVarsHandler, IGetParametersHandler, IRunToolHandler, ICancellationHandler
    {
        /// <summary>
        /// Keyed by friendly name plus command name. For example, friendly name "mcsta" with
        /// command "check" gives "mcsta (check)", which must equal the DefaultParameters key.
        /// ToDictionary throws if two tools produce the same key.
        /// </summary>
        private readonly Dictionary<string, Modularity.Tools.Tool> tools;
        private readonly Documents documents;

        public ToolsHandler(Documents documents, IEnumerable<Modularity.Tools.Tool> tools)
        {
            this.documents = documents;
            this.tools = tools.ToDictionary(tool =>
                tool.ToolFriendlyName + " (" + tool.ToolCommandName + ")");
        }

        /// <summary>
        /// Clients get these composite keys and send one back as ToolName in later requests.
        /// </summary>
        public Task<PelrifenTools> Handle(GetTools request, CancellationToken cancellationToken)
        {
            var availableTools = tools.Keys.ToList();
            return Task.FromResult(new PelrifenTools()
            {
                AvailableTools = availableTools,
            });
        }

        public Task<ConstantsAndDistributions> Handle(GetDocumentVars request, CancellationToken cancellationToken)
        {
            var document = documents.GetDocument(request.TextDocument.Uri);
            ConstantsAndDistributions constantsAndDistributions = new();
            // A missing document or a document without a parsed model yields two empty lists, not
            // null.
            if (document?.PelrifenModel is { } pelrifenModel)
            {
                // Only constants declared without a value are listed, so the user can supply them
                // when starting a run.
                var constants = pelrifenModel.Process.Constants
                    .Where(constant => constant.Value == null)
                    .Select(constant => constant.Name)
                    .ToList();
                var distributions = GetDocumentDistributions(pelrifenModel);

                constantsAndDistributions.Constants = constants;
                constantsAndDistributions.Distributions = distributions;

                return Task.FromResult(constantsAndDistributions);
            }
            else
            {
                constantsAndDistributions.Constants = new List<string>();
                constantsAndDistributions.Distributions = new List<string>();
                return Task.FromResult(constantsAndDistributions);
            }
        }

        private static List<string> GetDocumentDistributions(Language.PelrifenModel pelrifenModel)
        {
            // The model is converted to an NSHA model on every call with default conversion
            // parameters. Conversion errors are ignored through IgnoringErrorHandler, and only the
            // first converted model is read.
            var conversion = (IModelConversion)Components.GetRequired(Language.PelrifenComponents.PelrifenToNSHAConversion)!;
            var parameters = conversion.GetDefaultConversionParameters();
            var hybridModel = (NSHAModel)
                conversion.ConvertChecked(parameters, pelrifenModel, new OperationState(default, 500), IgnoringErrorHandler.Instance)[0];
            return hybridModel.AutomataNetwork.GetSamplingExpressionNames(null).ToList();
        }

        public Task<Parameters> Handle(GetParameters request, CancellationToken cancellationToken)
        {
            // An unknown tool name makes the indexer throw KeyNotFoundException.
            var tool = tools[request.ToolName];
            // These names are filtered out of what the client may edit. Most of them are filled in
            // by RunTool or by DefaultParameters.
            var hiddenParameters = new[] { "InputFiles", "InputFormalism", "OutputFormalism", "ShowHelp", "OutputFormat",
                "Experiments", "Experiment", "OverwriteOutput", "OverwriteTraceFile", "OutputFile", "OutputFiles" };
            // A fresh instance supplies the definitions. Activator needs the parameter type to
            // have a public parameterless constructor.
            var parameterObject = (IParameterObject)Activator.CreateInstance(tool.ParameterType)!;
            var parameterDefinitions =
                ParameterDefinition.FromParameterObject(parameterObject)
                .Where(kvp => !hiddenParameters.Contains(kvp.Key))
                .Select(kvp => kvp.Value);
            return Task.FromResult(new Parameters()
            {
                ParameterDefinitions = parameterDefinitions,
            });
        }

        public Task<Unit> Handle(RunTool request, CancellationToken cancellationToken)
        {
            var runtoken = new ProgressToken(request.RunToken);
            var tool = tools[request.ToolName];
            var parameterObject = (IParameterObject)Activator.CreateInstance(tool.ParameterType)!;
            var parameterDefinitions =
                ParameterDefinition.FromParameterObject(parameterObject);
            var actualParameters = new List<ParameterValue>();
            // Each client value is matched to its definition by Id, and an Id the tool does not
            // define throws.
            foreach (var parameter in request.Parameters)
            {
                var parameterDefinition = parameterDefinitions[parameter.Id];
                actualParameters.Add(new ParameterValue(parameterDefinition, parameter.Value));
            }
            // Maybe define experiments
            var experimentsString = string.Join(',',
                request.Constants.Where(constant => !string.IsNullOrEmpty(constant.Value)).Select(constant => constant.Name + "=" + constant.Value));
            // For example, constants N with value "3" and p with an empty value give "N=3". The
            // string goes to "Experiments" as a one-element array if the tool has it, otherwise to
            // "Experiment". If the tool has neither, it is dropped.
            if (!string.IsNullOrEmpty(experimentsString))
            {
                if (parameterDefinitions.ContainsKey("Experiments"))
                {
                    actualParameters.Add(new ParameterValue(parameterDefinitions["Experiments"], new string[] { experimentsString }));
                }
                else if (parameterDefinitions.ContainsKey("Experiment"))
                {
                    actualParameters.Add(new ParameterValue(parameterDefinitions["Experiment"], experimentsString));
                }
            }
            // Set output file
            var outputFileName = Path.GetTempFileName();
            // GetTempFileName creates an empty file that is read back as the result Data. Only the
            // first of OutputFile, DotOutputFile and OutputFiles that the tool defines is set. If
            // none exists, Data is the untouched empty file.
            if (parameterDefinitions.ContainsKey("OutputFile"))
            {
                actualParameters.Add(new ParameterValue(parameterDefinitions["OutputFile"], outputFileName));
            }
            else if (parameterDefinitions.ContainsKey("DotOutputFile"))
            {
                actualParameters.Add(new ParameterValue(parameterDefinitions["DotOutputFile"], outputFileName));
            }
            else if (parameterDefinitions.ContainsKey("OutputFiles"))
            {
                actualParameters.Add(new ParameterValue(parameterDefinitions["OutputFiles"], new string[] { outputFileName }));
            }
            // Set docu path
            actualParameters.Add(new ParameterValue(parameterDefinitions["InputFiles"],
                new string[] { request.TextDocument.Uri.GetFileSystemPath() }));
            // Every tool name that reaches this point must have a row in DefaultParameters, or the
            // lookup throws after the temp file already exists.
            foreach (var (key, value) in DefaultParameters[request.ToolName])
            {
                actualParameters.Add(new ParameterValue(parameterDefinitions[key], value));
            }
            try
            {
                // An invalid value is shown to the user as an error, and execution still goes on
                // to load plugins and run the tool.
                ParameterDefinition.Apply(actualParameters, parameterObject);
            }
            catch (InvalidParameterValueException invalidParameterValueException)
            {
                documents.Server.ShowError("Parameter error: " + invalidParameterValueException.Message);
            }

            // Load required plugins
            foreach (var plugin in tool.RequiredPlugins)
            {
                Components.LoadPlugin(plugin);
            }

            // The stopwatch starts before the first progress message and is handed to the tool, so
            // timing includes queueing delay.
            var stopwatch = Stopwatch.StartNew();
            documents.Server.SendProgress(ProgressParams.Create(runtoken, new ProgressIndication
            {
                Message = "Tool run starting",
                Progress = 0f,
            }, JsonSerializer.CreateDefault()));
            // The source is registered before the work is queued, so a cancellation request that
            // arrives right after this method returns can already find it.
            var cts = new CancellationTokenSource();
            documents.Tokens.Add(request.RunToken, cts);
            // The run happens on a pool thread so the request returns at once. Results arrive
            // later as progress updates and a "pelrifen/result" notification tagged with the same
            // RunToken.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Collects the tool's output under this run's token. Its Results become the
                // notification's Text.
                var capturedOutputHandler = new CapturedOutputHandler(documents,
                    runtoken, request.TextDocument.Uri, request.ToolName);
                try
                {
                    tool.Run(parameterObject, stopwatch, capturedOutputHandler, cts.Token);
                }
                catch (Exception e)
                {
                    documents.Server.ShowError("Internal error: " + e);
                }

                // Dictionary.Remove does nothing if the cancellation handler already removed the
                // token.
                documents.Tokens.Remove(request.RunToken);
                documents.Server.SendProgress(ProgressParams.Create(runtoken, new ProgressIndication
                {
                    Message = "Tool run done",
                    Progress = 1f,
                }, JsonSerializer.CreateDefault()));
                // Sent after every run, including a cancelled or failed one, with whatever the
                // output file and captured output hold at this point.
                documents.Server.SendNotification("pelrifen/result", new ResultNotification()
                {
                    RunToken = request.RunToken,
                    Data = File.ReadAllText(outputFileName),
                    Text = capturedOutputHandler.Results.ToString(),
                });
            });

            return Unit.Task;
        }

        /// <summary>
        /// A RunToken that is unknown, or whose run has already finished, is ignored.
        /// </summary>
        public Task<Unit> Handle(Cancellation request, CancellationToken cancellationToken)
        {
            if (documents.Tokens.ContainsKey(request.RunToken))
            {
                // Cancelling only signals the token, and the tool has to observe it. The worker
                // still sends its completion messages.
                documents.Tokens[request.RunToken].Cancel();
                documents.Tokens.Remove(request.RunToken);
            }

            return Unit.Task;
        }

        /// <summary>
        /// Fixed values per tool key, appended after the request values. The keys must match the
        /// "name (command)" format built in the constructor.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, object?>> DefaultParameters = new()
        {
            { "mcsta (check)", new Dictionary<string, object?>() {
                { "OverwriteOutput", true},
                { "OutputFormat", AnalysisDataFormat.Json } }
            },
            { "mcsta-symblicit (check-symblicit)", new Dictionary<string, object?> {
                { "OverwriteOutput", true},
                { "OutputFormat", AnalysisDataFormat.Json } }
            },
            { "moconv (convert)", new Dictionary<string, object?> {
                { "OverwriteOutput", true},
                { "OutputFormalism",  AutomatonComponents.JaniOutputToolchain } }
            },
            { "mosta (export-to-dot)", new Dictionary<string, object?> {
                { "OverwriteOutput", true},
            } },
            { "mopy (export-to-python)", new Dictionary<string, object?> {
                { "OverwriteOutput", true },
            } },
            { "prohver (prohver)", new Dictionary<string, object?> {
                { "OverwriteOutput", true},
                { "OutputFormat", AnalysisDataFormat.Json } }
            },
            { "modes (simulate)", new Dictionary<string, object?> {
                { "OverwriteTraceFile", true},
                { "OutputFormat", AnalysisDataFormat.Json } }
            },
            { "modysh (plan)", new Dictionary<string, object?> {
                { "OverwriteOutput", true},
                { "OutputFormat", AnalysisDataFormat.Json } }
            },
        };
    }
}
