namespace Pelrifen.Expressions
{
    /// <summary>
    /// Whether nondeterminism is resolved toward the maximum or the minimum.
    /// </summary>
    public enum NondeterminismResolution : byte
    {
        Maximum,
        Minimum,
    }
}
