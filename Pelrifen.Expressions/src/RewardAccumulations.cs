/*
 * Bit flags for reward accumulation, from None through All (1 | 2 | 4 = 7), plus descriptive
 * aliases.
 */
namespace Pelrifen.Expressions
{
    using System;

    [Flags]
    public enum RewardAccumulations
    {
        None = 0,
        Steps = 1,
        Time = 2,
        Exit = 4,
        All = Steps | Time | Exit,
        /// <summary>
        /// Each of these three names shares its value with one single flag above, so testing either
        /// name checks the same bit.
        /// </summary>
        AccumulatesOverSteps = Steps,
        AccumulatesOverTime = Time,
        RemovesExitRewards = Exit
    }
}
