namespace Pelrifen.Expressions
{
    /// <summary>
    /// Whether nondeterminism is resolved toward the maximum or the minimum.
    /// </summary>
    public enum NondeterminismResolution : byte
    {
        Maximum,
        Minimum,

        // Other spellings used by callers; each names the same value as the member above it.
        Max = Maximum,
        Min = Minimum,
        Maximise = Maximum,
        Minimise = Minimum,
        Maximize = Maximum,
        Minimize = Minimum,
    }
}
