namespace Pelrifen.Language;

/// <summary>
/// Defines the role of a channel end.
/// </summary>
public enum SyncRole
{
    /// <summary>
    /// Sends.
    /// </summary>
    Send,

    /// <summary>
    /// Synchronizes.
    /// </summary>
    Sync,

    /// <summary>
    /// Receives.
    /// </summary>
    Receive
}
