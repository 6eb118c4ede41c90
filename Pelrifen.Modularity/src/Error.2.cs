/*
 * Immutable error record holding an identifier, a message, an optional description, a severity, a
 * location and the id of the reporting component; identifier, message and location must not be
 * null.
 */
using System;

namespace Pelrifen.Modularity
{
  public class Error : IError
  {
    public String Message { get; private set; }
    public String Description { get; private set; }
    public ILocation Location { get; private set; }
    public Severity Severity { get; private set; }
    public Guid Component { get; private set; }
    public String Identifier { get; private set; }

    public Error(String identifier, String message, Severity severity, ILocation location, Guid component)
      : this(identifier, message, null, severity, location, component)
    {
    }

    public Error(String identifier, String message, String description, Severity severity, ILocation location, Guid component)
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

      this.Identifier = identifier;
      this.Message = message;
      this.Description = description;
      this.Severity = severity;
      this.Location = location;
      this.Component = component;
    }

    public override String ToString()
    {
      // Example: location "Main", severity Warning, identifier "E12" and message "x" give "Main:
      // warning E12: x"; an empty identifier drops the space, giving "Main: warning: x".
      return Location.ToString() + ": " + this.Severity.Format() + (Identifier.Length == 0 ? String.Empty : " ") + Identifier + ": " + Message;
    }
  }
}
