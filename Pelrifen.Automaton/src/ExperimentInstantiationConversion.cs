/*
 * Instantiates an NSHA network once per experiment. Constants that have a declared value or an
 * experiment value are substituted everywhere, and the remaining constants stay declared. Convert
 * validates the experiments, splits the operation state into one part per experiment and builds
 * one model for each. The private Convert fills a replacement map, resolves references between
 * replacements until nothing changes, and lets ConstantRemover rewrite the network.
 */
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
	/// <summary>
	/// <see cref="ModelConversion{NSHAModel}"/> that substitutes parameters with values.
	/// </summary>
	public sealed class ExperimentInstantiationConversion : ModelConversion<NSHAModel, ExperimentsParameters>
	{
		/// <inheritdoc/>
		public override Guid Id => AutomatonComponents.ExperimentInstantiationConversion;

		/// <inheritdoc/>
		public override string Name => "Parameter instantiation and constant propagation in NSHA";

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
		protected override IModel[]? Convert(ExperimentsParameters ep, NSHAModel nstaModel, OperationState operationState, IErrorHandler errors)
		{
			// A null list becomes one empty experiment, so propagation of declared constants still
			// runs once; an empty array is kept and yields no models. adaptValues is true when no
			// values are supplied, and in that case the tags are left unchanged instead of having
			// the experiment appended.
			var experiments = ep.Experiments ?? new[] { new Experiment() };
			var adaptValues = ep.Experiments == null || ep.Experiments.Length == 0 || (ep.Experiments.Length == 1 && ep.Experiments[0].Count == 0);
			// Bind returns one sub-state per experiment, indexed like experiments.
			var states = operationState.Bind(experiments.Length);
			var results = new IModel[experiments.Length];
			// Failed validation returns null before any network is converted.
			if (!nstaModel.CheckExperiments(experiments, ep.AcceptIncompleteExperiments, errors.GetLocationErrorHandler(new DocumentLocation(nstaModel.OriginalDocument), this.Id)))
				return null;

			for (int i = 0; i < experiments.Length; i++)
			{
				// On cancellation, models built so far are discarded and null is returned.
				if (operationState.CancellationToken.IsCancellationRequested)
					return null;

				results[i] = new NSHAModel(Convert(experiments[i], nstaModel.AutomataNetwork, states[i], errors), null, nstaModel.OriginalDocument, nstaModel.Restrictions,
						adaptValues ? nstaModel.Tags : nstaModel.Tags.Append(experiments[i]));
			}
			return results;
		}

		private static AutomataNetwork Convert(IExperiment? experiment, AutomataNetwork network, OperationState? operationState, IErrorHandler errors)
		{

			// A declared value takes precedence over an experiment value; a constant with neither
			// is kept as an undefined constant.
			var replacementDictionary = new Dictionary<ConstantSymbol, Expression>();
			var newConstants = new LinkedList<ConstantSymbol>();
			foreach (var c in network.Constants)
			{
				Expression? exp = null;
				if (c.Value != null)
					replacementDictionary.Add(c, c.Value);
				else if (experiment == null || (exp = experiment.GetExperimentValue(c.Name, c.Location)) == null)
					newConstants.AddLast(c);
				else
					replacementDictionary.Add(c, exp ?? c.Value);
			}

			// Each pass rewrites at most one entry and then restarts, because assigning into the
			// map during foreach would invalidate the enumerator. For a = b + 1 and b = 2, the
			// first pass turns a into 2 + 1, and the next pass finds no change.
			bool change;
			do
			{
				change = false;
				foreach (var kvp in replacementDictionary)
				{
					var r = ReplaceConstants(kvp.Value, replacementDictionary);
					if (!r.Equals(kvp.Value))
					{
						change = true;
						replacementDictionary[kvp.Key] = r;
						break;
					}
				}
			}
			while (change);

			return new ConstantRemover(newConstants.ToArray(), replacementDictionary).Transform(network);
		}

		private static Expression ReplaceConstants(Expression expression, Dictionary<ConstantSymbol, Expression> replacement)
			=> expression.Replace(element =>
			{
				// Only references to constants in the map are replaced; every other element is
				// returned as it is.
				if (element is not ConstantReference cref || !replacement.ContainsKey(cref.Constant))
					return element;

				return replacement[cref.Constant];
			});

		/// <summary>
		/// Transformer that applies the replacement map to every expression it is given and swaps
		/// the constant list for the constants left undefined.
		/// </summary>
		private class ConstantRemover : AutomatonTransformer
		{
			private readonly ConstantSymbol[] newConstants;
			private readonly Dictionary<ConstantSymbol, Expression> replacement;

			public ConstantRemover(ConstantSymbol[] newConstants, Dictionary<ConstantSymbol, Expression> replacement) : base(
				element => element.Replace(el =>
				{
					if (el is ConstantReference cref && replacement.ContainsKey(cref.Constant))
						return replacement[cref.Constant];

					return el;
				}))
			{
				if (newConstants == null)
					throw new ArgumentNullException(nameof(newConstants));

				if (replacement == null)
					throw new ArgumentNullException(nameof(replacement));

				this.newConstants = newConstants;
				this.replacement = replacement;
			}

			/// <summary>
			/// The constants argument is ignored; the new list is transformed and ordered with
			/// OrderByConstantReferences.
			/// </summary>
			protected override ConstantSymbol[] TransformConstants(ConstantSymbol[] constants)
				=> base.TransformConstants(this.newConstants).OrderByConstantReferences().ToArray();
		}
	}
}
