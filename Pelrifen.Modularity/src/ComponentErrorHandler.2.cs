namespace Pelrifen.Modularity
{
    /// <summary>
    /// Represents the callback functions for new messages in a <see cref="IErrorHandler"/>.
    /// </summary>
    /// <param name="identifier">The error message identifier.</param>
    /// <param name="message">The error message.</param>
    /// <param name="severity">The error severity.</param>
    /// <param name="location">The error location.</param>
    public delegate void ComponentErrorHandler(string identifier, string message, Severity severity, ILocation location);
}
