/*
 * Registers the planning plugin under a fixed id, with a single component: a new
 * PlanningAnalysisEngine created on each enumeration.
 */
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;

namespace Pelrifen.Planning
{
	public sealed class PlanningComponents : IPlugin
	{
		public static readonly Guid PlanningAnalysisEngine = new Guid("45DF595F-C777-4185-8EAA-51F2E0C2228C");

		private PlanningComponents()
		{
		}

		public Guid Id { get { return new Guid("93C5D2A0-421B-4251-B249-5515366298F5"); } }

		public IEnumerable<IComponent> Components
		{
			get
			{
				yield return new PlanningAnalysisEngine();
			}
		}

		/// <summary>
		/// With the private constructor, this is the only instance.
		/// </summary>
		public static readonly IPlugin Plugin = new PlanningComponents();
	}
}
