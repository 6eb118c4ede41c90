namespace Pelrifen.Expressions
{
    using System;

    /// <summary>
    /// Flags for when a reward accumulates; All combines the three single bits.
    /// </summary>
    [Flags]
    public enum RewardAccumulations
    {
        None = 0,
        Steps = 1,
        Time = 2,
        Exit = 4,
        All = 1 | 2 | 4,
        AccumulatesOverSteps = Steps,
        AccumulatesOverTime = Time,
        RemovesExitRewards = Exit
    }
}
