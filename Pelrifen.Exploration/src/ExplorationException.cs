/*
 * Exception for exploration failures that can carry an optional ILocation, exposed through
 * Location and null when none is given.
 */
using System;
using Pelrifen.Modularity;

namespace Pelrifen.Exploration
{
	public class ExplorationException : Exception
	{
		private readonly ILocation location;

		public ExplorationException(string message, ILocation location = null)
			: base(message)
		{
			// A null message is rejected only after the base constructor has already run.
			if (message == null)
				throw new ArgumentNullException(nameof(message));

			this.location = location;
		}

		public ExplorationException(string message, Exception innerException, ILocation location = null)
			: base(message, innerException)
		{
			if (message == null)
				throw new ArgumentNullException(nameof(message));

			this.location = location;
		}

		public ILocation Location => location;
	}
}
