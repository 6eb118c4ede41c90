/*
 * Creates one model per experiment by substituting experiment values for undefined constants, then
 * propagating constant values through the network. Convert checks all experiments up front, splits
 * progress reporting across them, and builds each network through the static Convert. A constant
 * that ends up with a value is replaced by its fully substituted expression wherever it is
 * referenced, and only constants that remain undefined are kept.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
	[Export(typeof(IComponent))]
	public sealed class ExperimentInstantiationConversion : ModelConversion<NSHAModel, ExperimentsParameters>
	{
		public override Guid Id => AutomatonComponents.ExperimentInstantiationConversion;

		public override string Name => "Parameter instantiation and constant propagation in NSHA";

		public override Guid SourceFormalism => AutomatonComponents.NSHAModellingFormalism;

		public override IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters)
			=> Enumerable.Empty<Guid>();

		public override Guid TargetFormalism => AutomatonComponents.NSHAModellingFormalism;

		public override IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters)
			=> Enumerable.Empty<Guid>();

		protected override IModel[] Convert(
			ExperimentsParameters ep,
			NSHAModel nstaModel,
			OperationState operationState,
			IErrorHandler errors)
		{
			// With no experiment list, a single empty experiment is used, so exactly one model is
			// produced. An empty list produces no models.
			var experiments = ep.Experiments ?? new[] { new Experiment() };
			// True for a missing list, an empty list, or one experiment with no entries; in these
			// cases the experiment is not appended to the model's tags.
			var emptyExperiment = ep.Experiments == null ||
				!ep.Experiments.Any() ||
				(ep.Experiments.Count() == 1 && ep.Experiments.First().Count == 0);

			var ops = operationState.Bind(experiments.Length);
			var models = new IModel[experiments.Length];

			// All experiments are validated before any model is built; a failed check returns
			// null.
			if (!nstaModel.CheckExperiments(experiments, ep.AcceptIncompleteExperiments, errors.GetLocationErrorHandler(new DocumentLocation(nstaModel.OriginalDocument), this.Id))) return null;

			for (var i = 0; i < experiments.Length; i++)
			{
				if (operationState.CancellationToken.IsCancellationRequested) { return null; }

				models[i] = new NSHAModel(
					Convert(experiments[i], nstaModel.AutomataNetwork, ops[i], errors),
					null,
					nstaModel.OriginalDocument,
					nstaModel.Restrictions,
					emptyExperiment
						? nstaModel.Tags
						: nstaModel.Tags.Concat(new object[] { experiments[i] }));
			}

			return models;
		}

		private static AutomataNetwork Convert(
			IExperiment experiment,
			AutomataNetwork network,
			OperationState operationState,
			IErrorHandler errors)
		{
			var replacement = new Dictionary<ConstantSymbol, Expression>();
			var removed = new LinkedList<ConstantSymbol>();

			foreach (var newConst in network.Constants)
			{
				Expression experimentValue = null;

				// The experiment is consulted only for constants without a value, so a constant
				// defined in the model keeps its own value. A constant with no value anywhere is
				// kept as a declaration.
				if (newConst.Value == null &&
				   (experiment == null || (experimentValue = experiment.GetExperimentValue(newConst.Name, newConst.Location)) == null))
				{
					removed.AddLast(newConst);
				}
				else
				{
					replacement.Add(newConst, experimentValue ?? newConst.Value);
				}
			}

			// Constants
			var changed = false;
			// Substitution is repeated until a full pass changes nothing. Each change breaks out
			// of the foreach, because writing to the dictionary while enumerating it would throw.
			// Example: with N = 3 and M = N + 1, one pass turns M into 3 + 1; the next pass finds
			// no change.
			do
			{
				changed = false;
				foreach (var kvp in replacement)
				{
					var newValue = ReplaceConstants(kvp.Value, replacement);
					if (!newValue.Equals(kvp.Value))
					{
						changed = true;
						replacement[kvp.Key] = newValue;
						break;
					}
				}
			}
			while (changed);

			// Only the still-undefined constants remain declared; every reference to a resolved
			// constant is replaced by its value.
			var remover = new ConstantRemover(removed.ToArray(), replacement);

			return remover.Transform(network);
		}

		private static Expression ReplaceConstants(Expression expression, Dictionary<ConstantSymbol, Expression> replacement)
			=> expression.Replace(element => element is ConstantReference cr && replacement.ContainsKey(cr.Constant) ? replacement[cr.Constant] : element);

		private class ConstantRemover : AutomatonTransformer
		{
			private readonly ConstantSymbol[] newConstants;
			private readonly Dictionary<ConstantSymbol, Expression> replacement;

			public ConstantRemover(ConstantSymbol[] newConstants, Dictionary<ConstantSymbol, Expression> replacement)
				: base(expression => expression.Replace(element => element is ConstantReference cr && replacement.ContainsKey(cr.Constant) ? replacement[cr.Constant] : element), null)
			{
				if (newConstants == null) { throw new ArgumentNullException(nameof(newConstants)); }
				if (replacement == null) { throw new ArgumentNullException(nameof(replacement)); }
				this.newConstants = newConstants;
				this.replacement = replacement;
			}

			/// <summary>
			/// The incoming list is ignored in favour of the remaining undefined constants, which
			/// are then ordered by their references to one another.
			/// </summary>
			protected override ConstantSymbol[] TransformConstants(ConstantSymbol[] constants)
				=> base.TransformConstants(this.newConstants)
					.OrderByConstantReferences()
					.ToArray();
		}
	}
}
