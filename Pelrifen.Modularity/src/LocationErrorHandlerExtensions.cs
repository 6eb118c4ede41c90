/*
 * Builds LocationErrorHandler delegates that fix a location, and for an IErrorHandler also a
 * component id, so callers report only an identifier, a message and a severity. The first overload
 * wraps each report into an Error record, and the second forwards it to a ComponentErrorHandler.
 */
using System;

namespace Pelrifen.Modularity
{
  public static class LocationErrorHandlerExtensions
  {
    public static LocationErrorHandler GetLocationErrorHandler(this IErrorHandler errors, ILocation location, Guid component)
    {
      if (errors == null)
      {
        throw new ArgumentNullException("errors");
      }
      if (location == null)
      {
        throw new ArgumentNullException("location");
      }

      // The closure captures location and component, so every report made through it carries them.
      return delegate(String identifier, String message, Severity severity)
      {
        errors.Add(new Error(identifier, message, severity, location, component));
      };
    }

    public static LocationErrorHandler GetLocationErrorHandler(this ComponentErrorHandler ceh, ILocation location)
    {
      if (ceh == null)
      {
        throw new ArgumentNullException("ceh");
      }
      if (location == null)
      {
        throw new ArgumentNullException("location");
      }

      return delegate(String identifier, String message, Severity severity)
      {
        ceh(identifier, message, severity, location);
      };
    }
  }
}
