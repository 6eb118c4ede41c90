/*
 * Exception that carries an identifier and a location along with its message. A caught failure can
 * be passed on as an Error-severity report, either straight to a ComponentErrorHandler or as an
 * Error record tagged with a component id.
 */
using System;

namespace Pelrifen.Modularity
{
  public class ErrorException : Exception
  {
    private readonly ILocation location;
    private readonly String identifier;

    public ErrorException(String identifier, String message, ILocation location)
      : base(message)
    {
      if (identifier == null)
      {
        throw new ArgumentNullException("identifier");
      }
      if (message == null)
      {
        throw new ArgumentNullException("message");
      }
      if (location == null)
      {
        throw new ArgumentNullException("location");
      }

      this.identifier = identifier;
      this.location = location;
    }

    public ILocation Location
    {
      get
      {
        return location;
      }
    }

    public String Identifier
    {
      get
      {
        return identifier;
      }
    }

    public void RaiseComponentError(ComponentErrorHandler ceh)
    {
      // Message is the base Exception message that was set in the constructor.
      ceh(identifier, Message, Severity.Error, location);
    }

    public IError ToError(Guid componentId)
    {
      return new Error(identifier, Message, Severity.Error, location, componentId);
    }
  }
}
