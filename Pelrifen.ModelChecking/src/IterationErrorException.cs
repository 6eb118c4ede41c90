/*
 * Defines a parameterless internal exception type that carries no message or data of its own.
 */
using System;

namespace Pelrifen.ModelChecking
{
    internal sealed class IterationErrorException : Exception
    {
        public IterationErrorException()
        {
        }
    }
}
