/*
 * Signals that a requested component is unavailable, and keeps the requested ID in ComponentId.
 */
using System;



namespace Pelrifen.Modularity
{
	public sealed class MissingComponentException
		: Exception
	{
		private readonly Guid componentId;


		public MissingComponentException(Guid componentId)
		{
			this.componentId = componentId;
		}


		public Guid ComponentId => componentId;
	}
}
