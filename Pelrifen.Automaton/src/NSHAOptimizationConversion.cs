using Pelrifen.Modularity;
using System.ComponentModel;

namespace Pelrifen.Automaton
{
	/// <summary>
	/// <see cref="ModelConversion{NSHAModel}"/> that optmizes automata and the underlying functions etc.
	/// The conversion behavior is governed by <see cref="ConversionParams"/>.
	/// </summary>
	public sealed class NSHAOptimizationConversion : ModelConversion<NSHAModel, NSHAOptimizationConversion.ConversionParams>
	{
		/// <inheritdoc/>
		public override Guid Id => AutomatonComponents.NSHAOptimizationConversion;

		/// <inheritdoc/>
		public override string Name => "NSHA optimisation";

		/// <inheritdoc/>
		public override Guid SourceFormalism => AutomatonComponents.NSHAModellingFormalism;

		/// <inheritdoc/>
		public override IEnumerable<Guid> GetSourceRestrictions(IParameterObject? conversionParameters)
			=> Enumerable.Empty<Guid>();

		/// <inheritdoc/>
		public override Guid TargetFormalism => AutomatonComponents.NSHAModellingFormalism;

		/// <inheritdoc/>
		public override IEnumerable<Guid> GetTargetRestrictions(IParameterObject? conversionParameters)
			=> Enumerable.Empty<Guid>();

		/// <inheritdoc/>
		protected override string ConversionStatusString => "Optimizing automata...";

		/// <inheritdoc/>
		protected override IModel[]? Convert(ConversionParams conversionParams, NSHAModel nstaModel, OperationState operationState, IErrorHandler errors)
		{
			// Only the variable optimisation and function inlining are user-controlled; the three
			// other options are always enabled. Restrictions and tags carry over unchanged.
			var id = new NSHAModel(
				Optimizer.Optimize(nstaModel.AutomataNetwork, conversionParams.OptimizeVariables, true, true, true, conversionParams.InlineFunctions),
				null, nstaModel.OriginalDocument, nstaModel.Restrictions, nstaModel.Tags);

			return new IModel[] { id };
		}

		/// <summary>
		/// Conversion parameter object for <see cref="NSHAOptimizationConversion"/>.
		/// </summary>
		public sealed class ConversionParams : ParameterObject
		{
			/// <summary>
			/// Inlining defaults to off and variable optimisation to on, matching the DefaultValue
			/// attributes.
			/// </summary>
			private bool inlineFunctions;
			private bool optimizeVariables = true;

			/// <summary>
			/// Optimize the set of variables of the model.
			/// </summary>
			[Browsable(true), Description("Optimize the set of variables of the model."), DefaultValue(true)]
			public bool OptimizeVariables
			{
				get => this.optimizeVariables;
				set => this.optimizeVariables = value;
			}

			/// <summary>
			/// Try to inline functions.
			/// </summary>
			[Browsable(true), Description("Try to inline functions."), DefaultValue(false)]
			public bool InlineFunctions
			{
				get => this.inlineFunctions;
				set => this.inlineFunctions = value;
			}
		}
	}
}
