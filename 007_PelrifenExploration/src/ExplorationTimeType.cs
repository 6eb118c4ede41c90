namespace Pelrifen.Exploration
{
    /// <summary>
    /// None is member zero, so a default-initialized value reads as None.
    /// </summary>
    public enum ExplorationTimeType : byte
    {
        None,
        Real,
        Symbolic,
        Regions,
        Zones,
        Discrete,
        Stochastic
    }
}
