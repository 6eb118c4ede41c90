using Pelrifen.Analysis;
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Simulation plugin implementations.
    /// </summary>
    public sealed class SimulationComponents : IPlugin
    {
        /// <summary>
        /// Pelrifen analysis engine component identifier.
        /// </summary>
        public static readonly Guid SimulationAnalysisEngine = new("CEBE5B95-000C-4049-A9D4-D722152B9BFD");

        /// <summary>
        /// Private, so Plugin is the only instance.
        /// </summary>
        private SimulationComponents()
        {
        }

        /// <summary>
        /// Gets the plugin object.
        /// </summary>
        public static readonly IPlugin Plugin = new SimulationComponents();

        /// <inheritdoc/>
        public Guid Id => new("CBC1A9FE-562D-49EF-AEB3-4BED6351DA3F");

        /// <inheritdoc/>
        public IEnumerable<IComponent> Components
        {
            // Each enumeration yields a new engine instance.
            get
            {
                yield return new SimulationAnalysisEngine();
            }
        }
    }
}
