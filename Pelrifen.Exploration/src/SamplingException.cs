/*
 * Signals a failed random draw, with an optional inner exception, as an exploration exception.
 */
using System;

namespace Pelrifen.Exploration;

public sealed class SamplingException : ExplorationException
{
    public SamplingException(string message)
        : base(message, null)
    {
    }

    public SamplingException(string message, Exception? innerException)
        : base(message, innerException, null)
    {
    }
}
