using Microsoft.Extensions.DependencyInjection;
using OmniSharp.Extensions.LanguageServer.Server;
using Pelrifen.LanguageServer.LSPExtensions;
using Pelrifen.LanguageServer.Tools;
using Pelrifen.Modularity;
using Pelrifen.Modularity.Tools;
using OmniSharpLanguageServer = OmniSharp.Extensions.LanguageServer.Server.LanguageServer;

namespace Pelrifen.LanguageServer;

public static class Program
{
	/// <summary>
	/// Runs the language server over standard input and output until the client sends exit.
	/// </summary>
	public static async Task Main()
	{
		Configuration.Initialize("Pelrifen");
		Components.Instance.LoadPlugin("Pelrifen.Automaton.dll");
		Components.Instance.LoadPlugin("Pelrifen.Language.dll");
		var documents = new Documents();
		// One tool for each entry of ToolsHandler's DefaultParameters that this program can run.
		var tools = new List<Tool> { new ModelCheckingTool(), new SymblicitTool(), new ConversionTool(), new DotExportTool(), new ProhverTool(), new SimulationTool(), new PlanningTool() };
		var server = await OmniSharpLanguageServer.From(options => options
			.WithInput(Console.OpenStandardInput())
			.WithOutput(Console.OpenStandardOutput())
			.WithServices(services => services.AddSingleton(documents).AddSingleton<IEnumerable<Tool>>(tools))
			.OnInitialize((server, _, _) =>
			{
				// Set before any document arrives, since opening a document publishes diagnostics.
				documents.Server = (OmniSharpLanguageServer)server;
				return Task.CompletedTask;
			})
			.WithHandler<TextDocumentSyncHandler>()
			.WithHandler<HoverHandler>()
			.WithHandler<CompletionHandler>()
			.WithHandler<DocumentFormattingHandler>()
			.WithHandler<DocumentHighlightHandler>()
			.WithHandler<DocumentSymbolHandler>()
			.WithHandler<FoldingRangeHandler>()
			.WithHandler<RenameHandler>()
			.WithHandler<SemanticTokensHandler>()
			.WithHandler<CodeActionHandler>()
			.WithHandler<ClearToolProblemsCommandHandler>()
			.WithHandler<ToolsHandler>());
		await server.WaitForExit;
	}
}
