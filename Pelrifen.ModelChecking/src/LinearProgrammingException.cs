namespace Pelrifen.ModelChecking;

/// <summary>
/// Thrown when a linear programming library encounters an error.
/// </summary>
internal class LinearProgrammingException : Exception
{
    ///<inheritdoc/>
    public LinearProgrammingException() {}

    ///<inheritdoc/>
    public LinearProgrammingException(string message) : base(message) {}
}
