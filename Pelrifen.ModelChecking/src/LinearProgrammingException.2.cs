/*
 * Exception that the linear programming solvers throw when a native library call reports failure.
 */
using System;

namespace Pelrifen.ModelChecking;

internal class LinearProgrammingException : Exception
{
    public LinearProgrammingException()
    {
    }

    public LinearProgrammingException(string message) : base(message)
    {
    }
}
