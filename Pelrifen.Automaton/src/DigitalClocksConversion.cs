/*
 * Rewrites clock-based timing in an automata network into digital clocks by delegating to
 * DigitalClocks.ConvertToDigitalClocks. The source restrictions state what an input model must
 * satisfy, and the target restrictions state what the output adds. Convert merges the target
 * restrictions into the model's existing ones.
 */
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
	/// <summary>
	/// <see cref="ModelConversion{NSHAModel}"/> that transforms continuous variables and transient values to digital clock variables
	/// (https://link.springer.com/chapter/10.1007/978-3-642-54862-8_14).
	/// </summary>
	public sealed class DigitalClocksConversion : ModelConversion<NSHAModel>
	{
		/// <inheritdoc/>
		public override Guid Id => AutomatonComponents.DigitalClocksConversion;

		/// <inheritdoc/>
		public override string Name => "NPTA → NPA (digital clocks)";

		/// <inheritdoc/>
		public override Guid SourceFormalism => AutomatonComponents.NSHAModellingFormalism;

		/// <inheritdoc/>
		public override IEnumerable<Guid> GetSourceRestrictions(IParameterObject? conversionParameters)
		{
			// Accepted input has no exit rewards, rates, infinite distributions, open or diagonal
			// clock constraints, or continuous variables, and only integer clock constraints.
			yield return AutomatonComponents.NoExitRewardsRestriction;
			yield return AutomatonComponents.NoRatesRestriction;
			yield return AutomatonComponents.NoInfiniteDistributionsRestriction;
			yield return AutomatonComponents.NoOpenClockConstraintsRestriction;
			yield return AutomatonComponents.NoDiagonalClockConstraintsRestriction;
			yield return AutomatonComponents.OnlyIntegerClockConstraintsRestriction;
			yield return AutomatonComponents.NoContinuousVariablesRestriction;
		}

		/// <inheritdoc/>
		public override Guid TargetFormalism => AutomatonComponents.NSHAModellingFormalism;

		/// <inheritdoc/>
		public override IEnumerable<Guid> GetTargetRestrictions(IParameterObject? conversionParameters)
		{
			// Compared with the source list, the output also guarantees no time progress
			// conditions and no clock variables.
			yield return AutomatonComponents.NoExitRewardsRestriction;
			yield return AutomatonComponents.NoRatesRestriction;
			yield return AutomatonComponents.NoTimeProgressConditionsRestriction;
			yield return AutomatonComponents.NoInfiniteDistributionsRestriction;
			yield return AutomatonComponents.NoClockVariablesRestriction;
			yield return AutomatonComponents.NoOpenClockConstraintsRestriction;
			yield return AutomatonComponents.NoDiagonalClockConstraintsRestriction;
			yield return AutomatonComponents.OnlyIntegerClockConstraintsRestriction;
			yield return AutomatonComponents.NoContinuousVariablesRestriction;
		}

		/// <inheritdoc/>
		protected override string ConversionStatusString => "Transforming continuous time to digital clocks...";

		/// <inheritdoc/>
		protected override IModel[]? Convert(NSHAModel nstaModel, OperationState operationState, IErrorHandler errors)
		{
			// Errors go to a handler tagged with this conversion's Id; a null network signals
			// failure and is passed on as a null result.
			var automatonNetwork = DigitalClocks.ConvertToDigitalClocks(nstaModel.AutomataNetwork, false, operationState, errors.GetComponentErrorHandler(this.Id));
			if (automatonNetwork == null)
				return null;

			// The set keeps each restriction once even when the model already carries it;
			// GetTargetRestrictions ignores its parameter, so null is passed.
			var resultingRestrictions = new HashSet<Guid>();
			resultingRestrictions.UnionWith(nstaModel.Restrictions);
			resultingRestrictions.UnionWith(this.GetTargetRestrictions(null));

			var doc = new NSHAModel(automatonNetwork, null, nstaModel.OriginalDocument, resultingRestrictions, nstaModel.Tags);
			return new IModel[] { doc };
		}
	}
}
