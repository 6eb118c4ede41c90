/*
 * Kinds of property to check: reachability probability, accumulated reward, or long-run average
 * reward.
 */
namespace Pelrifen.ModelChecking
{
	public enum PropertyType
    {
        ProbabilisticReachability,
        ExpectedAccumulatedReward,
        LongRunAverageReward,
    }
}
