using System.ComponentModel;

namespace Pelrifen.ModelChecking;

/// <summary>
/// Tarjan is currently the only option and therefore the default.
/// </summary>
public enum SccAlgorithm
{
    /// <summary>
    /// Tarjan's algorithm (default)
    /// </summary>
    [Description("Tarjan's algorithm (default)")]
    Tarjan
}
