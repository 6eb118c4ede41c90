/*
 * Writes an NSHA model's automata network as dot text into a stream supplied by the caller. Export
 * validates its arguments, maps five boolean options into DotOutputStyle flags, asks the network
 * for its dot code and writes it out. Cancellation is checked before and after code generation.
 * ConversionParams turns every option on by default.
 */
using Pelrifen.Modularity;
using System.ComponentModel;
using static Pelrifen.Automaton.DotOutputExtensions;

namespace Pelrifen.Automaton
{
	/// <summary>
	/// <see cref="IExportConversion"/> that exports a <see cref="NSHAModel"/> to the dot format.
	/// See https://en.wikipedia.org/wiki/DOT_(graph_description_language) and https://graphviz.org/.
	/// </summary>
	public sealed class DotExportConversion : IExportConversion
	{
		/// <inheritdoc/>
		public Guid Id => AutomatonComponents.DotExportConversion;

		/// <inheritdoc/>
		public string Name => "NSHA → dot";

		/// <inheritdoc/>
		public string FileExtension => "dot";

		/// <inheritdoc/>
		public IParameterObject? EngineParameters => null;

		/// <inheritdoc/>
		public IParameterObject? GetDefaultConversionParameters() => new ConversionParams();

		/// <inheritdoc/>
		public IEnumerable<IExperimentParameter>? GetExperimentParameters(IParameterObject? conversionParameters, IModel model)
		{
			// Null arguments throw ArgumentNullException and arguments of the wrong type throw
			// ArgumentException; the result is the model's own parameters.
			if (conversionParameters == null)
				throw new ArgumentNullException(nameof(conversionParameters));

			if (model == null)
				throw new ArgumentNullException(nameof(model));

			if (conversionParameters is not ConversionParams)
				throw new ArgumentException(null, nameof(conversionParameters));

			if (model is not NSHAModel doc)
				throw new ArgumentException(null, nameof(model));

			return doc.Parameters;
		}

		/// <inheritdoc/>
		public bool Export(IParameterObject conversionParameters, object documentOrModel, Stream stream, OperationState operationState, IErrorHandler errors)
		{
			if (conversionParameters == null)
				throw new ArgumentNullException(nameof(conversionParameters));

			if (documentOrModel == null)
				throw new ArgumentNullException(nameof(documentOrModel));

			if (stream == null)
				throw new ArgumentNullException(nameof(stream));

			if (errors == null)
				throw new ArgumentNullException(nameof(errors));

			if (conversionParameters is not ConversionParams pars)
				throw new ArgumentException(null, nameof(conversionParameters));

			if (documentOrModel is not NSHAModel model)
				throw new ArgumentException(null, nameof(documentOrModel));

			// Once the status is set, the finally block marks the operation completed on every
			// path, including cancellation and failure returns.
			operationState.Status = "Exporting to dot format...";
			try
			{
				if (operationState.CancellationToken.IsCancellationRequested)
					return false;

				// Each enabled option contributes its flag and each disabled one contributes 0;
				// with only ShowRates and ShowGuards set, the result is EdgesShowRate |
				// EdgesShowGuard.
				var outputOptions = 
					(pars.ShowTimeProgressConditions ? DotOutputStyle.LocationsShowTimeProgressCondition : 0) |
					(pars.ShowTransientValues ? DotOutputStyle.LocationsShowTransientValues : 0) |
					(pars.ShowLocationLabels ? DotOutputStyle.LocationsShowLabel : 0) |
					(pars.ShowRates ? DotOutputStyle.EdgesShowRate : 0) |
					(pars.ShowGuards ? DotOutputStyle.EdgesShowGuard : 0);

				var dotCode = model.AutomataNetwork.ToDot(outputOptions);
				// A null dot code yields false without adding an error.
				if (dotCode == null)
					return false;

				if (operationState.CancellationToken.IsCancellationRequested)
					return false;

				// The writer is disposed at the end of this block, which flushes the text into
				// strm; the caller's stream is reached only through the NonClosingStream wrapper.
				using (var strm = new NonClosingStream(stream))
				using (var wrtr = new StreamWriter(strm))
					try { wrtr.Write(dotCode); }
					catch (IOException ioe)
					{
						// The error points at the model's document, falling back to its original
						// document when there is none.
						errors.Add(new Error(string.Empty, ioe.Message, Severity.Error, new DocumentLocation(model.Document ?? model.OriginalDocument), this.Id));
						return false;
					}

				// Progress reaches 1 only after a successful write.
				operationState.Progress = 1;
				return true;
			}
			finally
			{
				operationState.MarkCompleted();
			}
		}

		/// <summary>
		/// All five options default to true, matching their DefaultValue attributes.
		/// </summary>
		private sealed class ConversionParams : ParameterObject
		{
			private bool showTimeProgressConditions = true;
			private bool showTransientValues = true;
			private bool showLocationLabels = true;
			private bool showRates = true;
			private bool showGuards = true;

			[Browsable(true), Description("Show location time progress conditions."), DefaultValue(true)]
			public bool ShowTimeProgressConditions
			{
				get => this.showTimeProgressConditions;
				set => this.showTimeProgressConditions = value;
			}

			[Browsable(true), Description("Show transient values in locations."), DefaultValue(true)]
			public bool ShowTransientValues
			{
				get => this.showTransientValues;
				set => this.showTransientValues = value;
			}

			[Browsable(true), Description("Show location labels."), DefaultValue(true)]
			public bool ShowLocationLabels
			{
				get => this.showLocationLabels;
				set => this.showLocationLabels = value;
			}

			[Browsable(true), Description("Show edge rates."), DefaultValue(true)]
			public bool ShowRates
			{
				get => this.showRates;
				set => this.showRates = value;
			}

			[Browsable(true), Description("Show guards."), DefaultValue(true)]
			public bool ShowGuards
			{
				get => this.showGuards;
				set => this.showGuards = value;
			}
		}
	}
}
