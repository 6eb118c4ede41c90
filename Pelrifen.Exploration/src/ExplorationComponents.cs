/*
 * Exposes the exploration plug-in as one shared instance whose Components yields a new
 * ContinuousVariablesExplorationRestriction on each enumeration.
 */
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;

namespace Pelrifen.Exploration
{
	/// <summary>
	/// The plug-in that provides the exploration components.
	/// </summary>
	public sealed class ExplorationComponents : IPlugin
	{
		public static readonly Guid ContinuousVariablesExplorationRestriction = new Guid("9B034C36-2B11-48E8-A086-757F2D2EE8DE");

		public static readonly IPlugin Plugin = new ExplorationComponents();

		private ExplorationComponents()
		{
		}

		/// <summary>
		/// Each read builds an equal Guid from the same literal.
		/// </summary>
		public Guid Id { get { return new Guid("3F0B6E52-8A1D-4C57-9E2B-6D4A7C1E5B90"); } }

		public IEnumerable<IComponent> Components
		{
			get
			{
				yield return new ContinuousVariablesExplorationRestriction();
			}
		}
	}
}
