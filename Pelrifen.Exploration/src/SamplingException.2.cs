/*
 * ExplorationException for sampling errors; neither constructor passes a location, so Location
 * stays null.
 */
using System;

namespace Pelrifen.Exploration
{
	public sealed class SamplingException : ExplorationException
	{
		public SamplingException(string message)
			: base(message)
		{
		}

		public SamplingException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
