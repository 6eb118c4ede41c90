/*
 * Delegate signature for reporting an identifier, a message and its Severity.
 */
namespace Pelrifen.Modularity
{
    public delegate void LocationErrorHandler(string identifier, string message, Severity severity);
}
