/*
 * Rebuilds a model around the network returned by Optimizer.Optimize, keeping the original
 * document, restrictions and tags. ConversionParams exposes only whether the variable set is
 * optimised. The other three optimiser switches are always passed as true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
	[Export(typeof(IComponent))]
	public sealed class NSHAOptimizationConversion : ModelConversion<NSHAModel, NSHAOptimizationConversion.ConversionParams>
	{
		public override Guid Id => AutomatonComponents.NSHAOptimizationConversion;

		public override string Name => "NSHA optimisation";

		public override Guid SourceFormalism => AutomatonComponents.NSHAModellingFormalism;

		public override IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters)
			=> Enumerable.Empty<Guid>();

		public override Guid TargetFormalism => AutomatonComponents.NSHAModellingFormalism;

		public override IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters)
			=> Enumerable.Empty<Guid>();

		protected override string ConversionStatusString
			=> "Optimizing automata...";

		protected override IModel[] Convert(ConversionParams conversionParams, NSHAModel nstaModel, OperationState operationState, IErrorHandler errors)
		{
			var newSha = new NSHAModel(
				Optimizer.Optimize(nstaModel.AutomataNetwork, conversionParams.OptimizeVariables, true, true,true),
				null,
				nstaModel.OriginalDocument,
				nstaModel.Restrictions,
				nstaModel.Tags);

			return new IModel[] { newSha };
		}

		public sealed class ConversionParams : ParameterObject
		{
			/// <summary>
			/// On by default, matching its DefaultValue attribute.
			/// </summary>
			private bool optimizeVariables = true;

			[Browsable(true)]
			[DefaultValue(true)]
			[Description("Optimize the set of variables of the model.")]
			public bool OptimizeVariables
			{
				get => this.optimizeVariables;
				set => this.optimizeVariables = value;
			}
		}
	}
}
