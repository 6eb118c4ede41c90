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
        // Other names of the untimed mode, in which guards are decided by the discrete state alone.
        Discrete = None,
        Stochastic = None
    }
}
