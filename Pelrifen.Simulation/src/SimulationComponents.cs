using System;
using System.Collections.Generic;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation {
	/// <summary>
	/// Simulation tool components.
	/// </summary>
	public sealed class SimulationComponents : IPlugin {
		/// <summary>
		/// Private so that Plugin stays the only instance.
		/// </summary>
		private SimulationComponents() { }

		/// <summary>
		/// Unique identifier of the simulation plugin.
		/// </summary>
		public Guid Id => new("CBC1A9FE-562D-49EF-AEB3-4BED6351DA3F");

		/// <summary>
		/// Simulation analysis engine identifier.
		/// </summary>
		public static readonly Guid SimulationAnalysisEngine = new("CEBE5B95-000C-4049-A9D4-D722152B9BFD");

		/// <summary>
		/// The component collection.
		/// </summary>
		public IEnumerable<IComponent> Components {
			get {
				// Each enumeration yields a new engine instance.
				yield return new SimulationAnalysisEngine();
			}
		}

		/// <summary>
		/// Analysis plugin instance.
		/// </summary>
		public static readonly IPlugin Plugin = new SimulationComponents();
	}
}
