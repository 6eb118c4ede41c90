using System;

namespace Pelrifen.ModelChecking
{
	/// <summary>
	/// Type of a property to check.
	/// </summary>
	public enum PropertyType
	{
		/// <summary>
		/// IsCompatible only ever produces this type.
		/// </summary>
		ProbabilisticReachability,
		ExpectedAccumulatedReward,
		LongRunAverageReward,
	}
}
