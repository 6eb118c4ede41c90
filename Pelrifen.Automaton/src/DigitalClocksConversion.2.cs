/*
 * Turns a timed automata network into one that uses digital clocks, through
 * DigitalClocks.ConvertToDigitalClocks. The result is marked with the source model's restrictions
 * plus every target restriction. The source must satisfy the listed restrictions: among them no
 * rates, no continuous variables, and only closed, non-diagonal, integer clock constraints. The
 * target also excludes time progress conditions and clock variables.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
	[Export(typeof(IComponent))]
	public sealed class DigitalClocksConversion : ModelConversion<NSHAModel>
	{
		public override Guid Id => AutomatonComponents.DigitalClocksConversion;

		public override string Name => "NPTA → NPA (digital clocks)";

		public override Guid SourceFormalism => AutomatonComponents.NSHAModellingFormalism;

		public override IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters)
		{
			yield return AutomatonComponents.NoExitRewardsRestriction;
			yield return AutomatonComponents.NoRatesRestriction;
			yield return AutomatonComponents.NoInfiniteDistributionsRestriction;
			yield return AutomatonComponents.NoOpenClockConstraintsRestriction;
			yield return AutomatonComponents.NoDiagonalClockConstraintsRestriction;
			yield return AutomatonComponents.OnlyIntegerClockConstraintsRestriction;
			yield return AutomatonComponents.NoContinuousVariablesRestriction;
		}

		public override Guid TargetFormalism => AutomatonComponents.NSHAModellingFormalism;

		public override IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters)
		{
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

		protected override string ConversionStatusString
			=> "Transforming continuous time to digital clocks...";

		protected override IModel[] Convert(NSHAModel nstaModel, OperationState operationState, IErrorHandler errors)
		{
			var newNetwork = DigitalClocks.ConvertToDigitalClocks(
				nstaModel.AutomataNetwork,
				false,
				operationState,
				errors.GetComponentErrorHandler(this.Id));

			// A null network means the conversion failed and has reported through the component
			// error handler; the null is passed on as the result.
			if (newNetwork == null) { return null; }

			// Build list of restrictions.
			var newRestrictions = new HashSet<Guid>();
			// The set merges the source's restrictions with the target restrictions, dropping
			// duplicates. The parameter of GetTargetRestrictions is not read, so null is accepted.
			newRestrictions.UnionWith(nstaModel.Restrictions);
			newRestrictions.UnionWith(this.GetTargetRestrictions(null));

			var newNSHAModel = new NSHAModel(
				newNetwork,
				null,
				nstaModel.OriginalDocument,
				newRestrictions,
				nstaModel.Tags);

			return new IModel[] { newNSHAModel };
		}
	}
}
