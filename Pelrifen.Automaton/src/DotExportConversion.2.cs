using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Threading;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
	[Export(typeof(IComponent))]
	public sealed class DotExportConversion : IExportConversion
	{
		public Guid Id => AutomatonComponents.DotExportConversion;

		public string Name => "NSHA → dot";

		public string FileExtension => "dot";

		public IParameterObject EngineParameters => null;

		public IParameterObject GetDefaultConversionParameters()
			=> new ConversionParams();

		public IEnumerable<IExperimentParameter> GetExperimentParameters(IParameterObject conversionParameters, IModel model)
		{
			if (conversionParameters == null) throw new ArgumentNullException(nameof(conversionParameters));
			if (model == null) throw new ArgumentNullException(nameof(model));
			// Both arguments must have the concrete types this exporter works with; any other
			// IParameterObject or IModel raises ArgumentException.
			if (!(conversionParameters is ConversionParams parms)) throw new ArgumentException();
			if (!(model is NSHAModel sModel)) throw new ArgumentException();
			return sModel.Parameters;
		}

		public bool Export(IParameterObject conversionParameters, object documentOrModel, Stream stream, OperationState operationState, IErrorHandler errors)
		{
			if (conversionParameters == null) { throw new ArgumentNullException(nameof(conversionParameters)); }
			if (documentOrModel == null) { throw new ArgumentNullException(nameof(documentOrModel)); }
			if (stream == null) { throw new ArgumentNullException(nameof(stream)); }
			if (errors == null) { throw new ArgumentNullException(nameof(errors)); }
			if (!(conversionParameters is ConversionParams parms)) { throw new ArgumentException(); }
			if (!(documentOrModel is NSHAModel source)) { throw new ArgumentException(); }

			operationState.Status = "Exporting to dot format...";

			try
			{
				// Cancellation before rendering, a null dot result, or cancellation after
				// rendering each yield false without writing anything.
				if (operationState.CancellationToken.IsCancellationRequested) { return false; }

				// Each enabled switch contributes its flag and a disabled one contributes None.
				// With only ShowGuards and ShowRates on, the style is ShowGuards | ShowRates.
				var style = (parms.ShowTimeProgressConditions ? DotOutputStyle.ShowTimeProgressConditions : DotOutputStyle.None)
				           |(parms.ShowTransientValues        ? DotOutputStyle.ShowTransientValues        : DotOutputStyle.None)
				           |(parms.ShowLocationLabels         ? DotOutputStyle.ShowLocationLabels         : DotOutputStyle.None)
				           |(parms.ShowRates                  ? DotOutputStyle.ShowRates                  : DotOutputStyle.None)
				           |(parms.ShowGuards                 ? DotOutputStyle.ShowGuards                 : DotOutputStyle.None)
				           ;

				var dot = source.AutomataNetwork.ToDot(style);

				if (dot == null) { return false; }
				if (operationState.CancellationToken.IsCancellationRequested) { return false; }

				// Disposing the writer at the end of this block flushes its buffered text before
				// Progress is set to 1.
				using (var innerStream = new NonClosingStream(stream))
				using (var streamWriter = new StreamWriter(innerStream))
				{
					try
					{
						streamWriter.Write(dot);
					}
					catch (IOException e)
					{
						// The error points at the model's Document, or at OriginalDocument when
						// Document is null.
						errors.Add(new Error(string.Empty, e.Message, Severity.Error, new DocumentLocation(source.Document ?? source.OriginalDocument), this.Id));
						return false;
					}
				}

				operationState.Progress = 1;

				return true;
			}
			finally
			{
				// Runs on success, on false returns and on exceptions alike.
				operationState.MarkCompleted();
			}
		}

		private sealed class ConversionParams : ParameterObject
		{
			private bool showTimeProgressConditions = true;
			private bool showTransientValues        = true;
			private bool showLocationLabels         = true;
			private bool showRates                  = true;
			private bool showGuards                 = true;

			[Browsable(true)]
			[DefaultValue(true)]
			[Description("Show location time progress conditions.")]
			public bool ShowTimeProgressConditions
			{
				get => this.showTimeProgressConditions;
				set => this.showTimeProgressConditions = value;
			}

			[Browsable(true)]
			[DefaultValue(true)]
			[Description("Show transient values in locations.")]
			public bool ShowTransientValues
			{
				get => this.showTransientValues;
				set => this.showTransientValues = value;
			}

			[Browsable(true)]
			[DefaultValue(true)]
			[Description("Show location labels.")]
			public bool ShowLocationLabels
			{
				get => this.showLocationLabels;
				set => this.showLocationLabels = value;
			}

			[Browsable(true)]
			[DefaultValue(true)]
			[Description("Show edge rates.")]
			public bool ShowRates
			{
				get => this.showRates;
				set => this.showRates = value;
			}

			[Browsable(true)]
			[DefaultValue(true)]
			[Description("Show guards.")]
			public bool ShowGuards
			{
				get => this.showGuards;
				set => this.showGuards = value;
			}
		}
	}
}
