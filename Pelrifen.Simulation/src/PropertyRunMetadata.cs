using Pelrifen.Modularity;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Run metadata (used internally only).
    /// </summary>
    internal sealed class PropertyRunMetadata
    {
        /// <summary>
        /// The minimum value seen on a reward action, if any.
        /// </summary>
        public double? MinimumStepRewardValue { get; set; }
        /// <summary>
        /// The maximum value seen on a reward action, if any.
        /// </summary>
        public double? MaximumStepRewardValue { get; set; }
        /// <summary>
        /// The minimum value seen on a rate action, if any.
        /// </summary>
        public double? MinimumRateRewardValue { get; set; }
        /// <summary>
        /// The maximum value seen on a rate action, if any.
        /// </summary>
        public double? MaximumRateRewardValue { get; set; }
        /// <summary>
        /// Distribution lower- and upper bounds, as computed.
        /// </summary>
        public required DistributionSupport DistributionSupport { get; set; }
        /// <summary>
        /// Adds any metadata diagnostics to a data set for storing analysis results.
        /// </summary>
        /// <param name="dataSet">The data set to add metadata to.</param>
        /// <param name="collectDiagnostics">Whether diagnostics should be collected.</param>
        public void AddAnalysisDataTo(AnalysisDataSet dataSet, bool collectDiagnostics)
        {
            // Reward bounds appear only with diagnostics, while the distribution support is always
            // reported when known.
            if (collectDiagnostics)
            {
                if (MinimumStepRewardValue.HasValue || MaximumStepRewardValue.HasValue)
                {
                    dataSet.AddResult(new("Step reward bounds", GetInterval(MinimumStepRewardValue, MaximumStepRewardValue).ToString()));
                }
                if (MinimumRateRewardValue.HasValue || MaximumRateRewardValue.HasValue)
                {
                    dataSet.AddResult(new("Rate reward bounds", GetInterval(MinimumRateRewardValue, MaximumRateRewardValue).ToString()));
                }
            }
            // A finite support is listed as a sorted set. Otherwise the interval is given, but
            // only if both bounds are known, that is, not NaN.
            if (DistributionSupport.IsFinite && DistributionSupport.FiniteSupport.Count > 0)
            {
                dataSet.AddResult(new("Distribution support", EnumerableExtensions.Implode(DistributionSupport.FiniteSupport.Order().Select(d => d.ToString()), ", ", "{", "}")));
            }
            else if (!double.IsNaN(DistributionSupport.LowerBound) && !double.IsNaN(DistributionSupport.UpperBound))
            {
                dataSet.AddResult(new("Distribution support", GetInterval(DistributionSupport.LowerBound, DistributionSupport.UpperBound).ToString()));
            }
        }

        /// <summary>
        /// A missing bound is shown as an infinite one. The flag is true only for finite values, so
        /// an infinite bound is never marked as included.
        /// </summary>
        private static DoubleInterval GetInterval(double? lower, double? upper) => new(
            new(lower ?? double.NegativeInfinity, lower is not null && double.IsFinite(lower.Value)),
            new(upper ?? double.PositiveInfinity, upper is not null && double.IsFinite(upper.Value))
        );
    }

    /// <summary>
    /// Simulation distributions support bounds computed so far (used internally only).
    /// </summary>
    internal sealed class DistributionSupport
    {
        /// <summary>
        /// General support (i.e., <c>(-infinity, infinity)</c>).
        /// </summary>
        public static readonly DistributionSupport General = new() { LowerBound = double.NegativeInfinity, UpperBound = double.PositiveInfinity };
        /// <summary>
        /// Non-negative support (i.e., <c>[0, infinity)</c>).
        /// </summary>
        public static readonly DistributionSupport NonNegative = new() { LowerBound = 0, UpperBound = double.PositiveInfinity };
        /// <summary>
        /// Support of values between zero and one (i.e., <c>[0, 1]</c>).
        /// </summary>
        public static readonly DistributionSupport ZeroToOne = new() { LowerBound = 0, UpperBound = 1 };
        /// <summary>
        /// Support of values the Bernoulli distribution, i.e., <c>{ 0, 1 }</c> (but expressed as the interval <c>[0, 1]</c>).
        /// </summary>
        public static readonly DistributionSupport Bernoulli = new() { LowerBound = 0, UpperBound = 1, IsFinite = true, FiniteSupport = { 0, 1 } };

        /// <summary>
        /// The lower bound of the support, if known.
        /// </summary>
        public double LowerBound { get; set; } = double.NaN;
        /// <summary>
        /// The upper bound of the support, if known.
        /// </summary>
        public double UpperBound { get; set; } = double.NaN;
        /// <summary>
        /// Whether the support is known to only contain a finite set of possible values. In that case, <see cref="FiniteSupport"/> must contain more than one element.
        /// </summary>
        public bool IsFinite { get; set; }
        /// <summary>
        /// If <see cref="IsFinite"/> is true, the set of possible values.
        /// </summary>
        public List<double> FiniteSupport { get; } = [];
        /// <inheritdoc/>
        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj is not DistributionSupport other)
            {
                return false;
            }
            return LowerBound == other.LowerBound
                && UpperBound == other.UpperBound
                && IsFinite == other.IsFinite
                && FiniteSupport.UnsequencedEquals(other.FiniteSupport);
        }
        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Combines the bag hash with each bound, so equal objects under Equals, where list
            // order is ignored, get equal hashes.
            var result = (IsFinite ? 18912122 : 874805970) + Hashing.GetHashCodeUnorderedBag(FiniteSupport);
            result = (31 * result) + LowerBound.GetHashCode();
            result = (31 * result) + UpperBound.GetHashCode();
            return result;
        }
    }
}
