/*
 * Bit flags for how rewards accumulate; All sets all three bits, giving 7.
 */
namespace Pelrifen.Expressions;

[Flags]
public enum RewardAccumulations {
    None = 0,
    Steps = 1 << 0,
    Time = 1 << 1,
    Exit = 1 << 2,
    All = Steps | Time | Exit,
}
