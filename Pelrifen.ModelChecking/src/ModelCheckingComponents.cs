using System;
using System.Collections.Generic;

using Pelrifen.Modularity;

namespace Pelrifen.ModelChecking
{
    /// <summary>
    /// Component plugin for the ModelChecking plugin.
    /// </summary>
    /// <remarks>
    /// Containing the following components:
    /// <list type="bullet">
    /// <item><see cref="ModelCheckingAnalysisEngine"/></item>
    /// <item><see cref="Symblicit.SymblicitAnalysisEngine"/></item>
    /// </list>
    /// </remarks>
    public sealed class ModelCheckingComponents : IPlugin
    {
        /// <summary>
        /// Identifies the <see cref="ModelCheckingAnalysisEngine"/> component.
        /// </summary>
        public static readonly Guid ModelCheckingAnalysisEngine = new Guid("A25CB97E-6EEF-432E-AF59-9BCD9AB68E8A");

        /// <summary>
        /// Identifies the <see cref="Pelrifen.ModelChecking.Symblicit.SymblicitAnalysisEngine"/> component.
        /// </summary>
        public static readonly Guid SymblicitAnalysisEngine = new Guid("340010B8-5FBD-4AE7-9325-18377C826E35");

        /// <summary>
        /// An instance of a component plugin.
        /// </summary>
        public static readonly IPlugin Plugin = new ModelCheckingComponents();

        /// <summary>
        /// The constructor is private, so Plugin is the only instance and the plugin host always
        /// sees the same object.
        /// </summary>
        private ModelCheckingComponents() { }

        /// <summary>
        /// Gets the component plugin ID.
        /// </summary>
        public Guid Id
        {
            // A new Guid is built on each call, but it always has the same value. It identifies
            // the plugin and must not change.
            get { return new Guid("513660B7-B064-4E6D-92A3-897103E7CF28"); }
        }

        /// <summary>
        /// Gets the plugin's components.
        /// </summary>
        public IEnumerable<IComponent> Components
        {
            get
            {
                // This is an iterator, so each enumeration of Components creates fresh engine
                // instances.
                yield return new ModelCheckingAnalysisEngine();
                yield return new Symblicit.SymblicitAnalysisEngine();
            }
        }
    }
}
