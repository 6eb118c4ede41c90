namespace Pelrifen.Language;

/// <summary>
/// Represents the mode of synchronization.
/// </summary>
public enum SyncMode
{
    /// <summary>
    /// No synchronization between processes allowed.
    /// </summary>
    None,

    /// <summary>
    /// Pelrifen/patient multiway.
    /// </summary>
    PelrifenPatient,

    /// <summary>
    /// Pelrifen/impatient multiway.
    /// </summary>
    PelrifenImpatient,

    /// <summary>
    /// Multyway with exactly two ends.
    /// </summary>
    Binary,

    /// <summary>
    /// Multyway with arbitrarily many ends.
    /// </summary>
    Broadcast
}
