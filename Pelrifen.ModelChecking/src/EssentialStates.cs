using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking;

/// <summary>
/// Provides facilities to compute or control essentiality metadata regarding states in models.
/// </summary>
public static partial class EssentialStates
{
    private const string Action = "essential states";

    /// <summary>
    /// Adds essential state detection as a configuration for <see cref="PropertyAnalysisTask" />.
    /// </summary>
    /// <param name="task">Task to which to add configuration.</param>
    /// <param name="essentialStatesKey">Key under which essential flags are to be stored for each state.</param>
    /// <param name="essentialExpectedRewardsKey">Key under which expected rewards for the essential states model is to be stored.</param>
    /// <param name="expectedRewardIndex">Index of reward value tuple member containing expected reward for system operation. If <c>-1</c>, no such reward is to be computed.</param>
    /// <param name="boundRewardIndex">Index of reward value tuple member containing reward against which system operation is to be bounded. If <c>-1</c>, no such reward is to be computed.</param>
    /// <param name="isTimeBounded">When <see langword="true" />, system operation is time bounded.</param>
    /// <returns>A <see cref="EssentialStatesConfiguration" /> that controls <see cref="EssentialStates" />.</returns>
    public static EssentialStatesConfiguration AddEssentialStates(this PropertyAnalysisTask task, string essentialStatesKey, string essentialExpectedRewardsKey, int expectedRewardIndex = -1, int boundRewardIndex = -1, bool isTimeBounded = false)
    {
        // Rejects a null task before anything is stored.
        if (task == null) throw new ArgumentNullException(nameof(task));

        // Values are taken as given; a reward index of -1 means no such reward.
        var configuration = new EssentialStatesConfiguration(essentialStatesKey, essentialExpectedRewardsKey, expectedRewardIndex, boundRewardIndex, isTimeBounded);
        // The key "Essential states" must match the one read back in GetEssentialStates.
        task.AddConfiguration("Essential states", configuration);
        return configuration;
    }

    /// <summary>
    /// Gets the essential states configuration for the specified task.
    /// </summary>
    /// <param name="task">Task for which to get configuration.</param>
    /// <returns>The <see cref="EssentialStatesConfiguration" /> model that describes settings for essential states partitioning.</returns>
    public static EssentialStatesConfiguration GetEssentialStates(this PropertyAnalysisTask task)
    {
        // Reads back what AddEssentialStates stored under the same key. An object of another type
        // under that key makes the cast throw.
        return (EssentialStatesConfiguration)task.GetConfiguration("Essential states");
    }

    /// <summary>
    /// Configuration settings for essential state detection.
    /// </summary>
    public sealed class EssentialStatesConfiguration
    {
        /// <summary>
        /// Gets the essential states key under which essential flags are stored.
        /// </summary>
        public string EssentialStatesKey { get; }

        /// <summary>
        /// Gets or sets the essential states key under which expected rewards for essential states model are stored.
        /// </summary>
        public string EssentialExpectedRewardsKey { get; internal set; }

        /// <summary>
        /// Gets index of reward value tuple member containing expected reward for system operation. If <c>-1</c>, no such reward is to be computed.
        /// </summary>
        public int ExpectedRewardIndex { get; }

        /// <summary>
        /// Gets index of reward value tuple member containing reward against which system operation is to be bounded. If <c>-1</c>, no such reward is to be computed.
        /// </summary>
        public int BoundRewardIndex { get; }

        /// <summary>
        /// Gets value indicating whether system operation is time bounded.
        /// </summary>
        public bool IsTimeBounded { get; }

        /// <summary>
        /// Gets the number of essential states.
        /// </summary>
        public long EssentialStateCount { get; internal set; }

        /// <summary>
        /// Gets the number of transitions that remain intact after reduction.
        /// </summary>
        public long RemainingTransitionCount { get; internal set; }

        /// <summary>
        /// Gets the number of branches that remain intact after reduction.
        /// </summary>
        public long RemainingBranchCount { get; internal set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="EssentialStatesConfiguration"/>.
        /// </summary>
        /// <param name="essentialStatesKey">Key under which essential flags are stored for each state.</param>
        /// <param name="essentialExpectedRewardsKey">Key under which expected rewards for the essential states model are stored.</param>
        /// <param name="expectedRewardIndex">Index of reward value tuple member containing expected reward for system operation. If <c>-1</c>, no such reward is to be computed.</param>
        /// <param name="boundRewardIndex">Index of reward value tuple member containing reward against which system operation is to be bounded. If <c>-1</c>, no such reward is to be computed.</param>
        /// <param name="isTimeBounded">When <see langword="true" />, system operation is time bounded.</param>
        public EssentialStatesConfiguration(string essentialStatesKey, string essentialExpectedRewardsKey, int expectedRewardIndex, int boundRewardIndex, bool isTimeBounded)
        {
            EssentialStatesKey = essentialStatesKey;
            // Unlike the other settings, this key can be replaced later from inside the assembly.
            EssentialExpectedRewardsKey = essentialExpectedRewardsKey;
            ExpectedRewardIndex = expectedRewardIndex;
            BoundRewardIndex = boundRewardIndex;
            IsTimeBounded = isTimeBounded;
            // -1 marks the essential state count as not yet computed. The remaining transition and
            // branch counts keep their default of 0.
            EssentialStateCount = -1;
        }
    }
}
