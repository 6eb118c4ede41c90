using Pelrifen.Modularity;
using Pelrifen.ModelChecking.Symblicit;
using System;
using System.Collections.Generic;

namespace Pelrifen.ModelChecking;

/// <summary>
/// The model checking plug-in contributes two analysis engines.
/// </summary>
public sealed class ModelCheckingComponents : IPlugin
{
    /// <summary>
    /// Private so that the static Plugin field is the only instance.
    /// </summary>
    private ModelCheckingComponents() { }

    public static readonly Guid ModelCheckingAnalysisEngine = new("A25CB97E-6EEF-432E-AF59-9BCD9AB68E8A");

    public static readonly Guid SymblicitAnalysisEngine = new("340010B8-5FBD-4AE7-9325-18377C826E35");

    public static readonly IPlugin Plugin = new ModelCheckingComponents();

    /// <summary>
    /// A new Guid is created on every read, but from a fixed string, so the value never changes.
    /// </summary>
    public Guid Id => new("513660B7-B064-4E6D-92A3-897103E7CF28");

    public IEnumerable<IComponent> Components
    {
        get
        {
            // A fresh engine instance is created on each enumeration.
            yield return new ModelCheckingAnalysisEngine();
            yield return new SymblicitAnalysisEngine();
        }
    }
}
