/*
 * Adapts an error sink into a ComponentErrorHandler delegate that wraps each reported identifier,
 * message, severity and location into an Error tagged with the captured component id.
 */
using System;

namespace Pelrifen.Modularity
{
  public static class ComponentErrorHandlerExtensions
  {
    public static ComponentErrorHandler GetComponentErrorHandler(this IErrorHandler errors, Guid component)
    {
      if (errors == null)
      {
        throw new ArgumentNullException("errors");
      }

      return delegate(String identifier, String message, Severity severity, ILocation location)
      {
        errors.Add(new Error(identifier, message, severity, location, component));
      };
    }
  }
}
