/*
 * Base for evaluators that estimate a numeric value. Every observation is added to a sample
 * distribution during the pre-evaluation step, its mean serves as the current estimate, and its
 * summary is reported as a data set ahead of the base class's data.
 */
using System.Collections.Generic;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation
{
    internal abstract class ValueEvaluator : PropertyEvaluator
    {
		/// <summary>
		/// Accumulates every observation passed through OnBeforeEvaluate; subclasses read its mean
		/// and variance.
		/// </summary>
		private SampleDistribution sampleDistribution = new SampleDistribution();
		
        protected ValueEvaluator(NondeterminismResolution? ndRes, int numberOfSchedulers, bool isComparison, Rational comparisonBound, ComparisonOperator comparisonOperator) : base(ndRes, numberOfSchedulers, isComparison, comparisonBound, comparisonOperator)
        {
        }

        public override IEnumerable<AnalysisDataSet> GetData()
        {
            // Nothing is emitted before the first observation or when the distribution produces no
            // result.
            if (this.ObservationCount != 0)
            {
                var data = this.sampleDistribution.GetResult();
                if (data is not null)
                    yield return new AnalysisDataSet((this.ndRes.HasValue ? (this.ndRes.Value == NondeterminismResolution.Max ? "Max. s" : "Min. s") : "S") + "ample data", data.Results, data.DataSets);
            }
            
            foreach (var data in base.GetData())
                yield return data;
        }
		
		public override double CurrentEstimate => this.sampleDistribution.Mean;
		
		/// <summary>
		/// The base step runs before the observation is added, so during it the distribution does
		/// not yet include this observation.
		/// </summary>
		protected override void OnBeforeEvaluate(double observation)
		{
			base.OnBeforeEvaluate(observation);
			this.sampleDistribution.AddObservation(observation);
		}

		protected SampleDistribution SampleDistribution => this.sampleDistribution;
    }
}
