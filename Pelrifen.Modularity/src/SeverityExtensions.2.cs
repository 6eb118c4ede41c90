/*
 * Turns a Severity into the word warning, info or error, capitalised on request; any value other
 * than Warning or Info reads as error.
 */
using System;

namespace Pelrifen.Modularity
{
  public static class SeverityExtensions
  {
    public static String Format(this Severity severity, Boolean capitalise = false)
    {
      switch (severity)
      {
        case Severity.Warning:
          return (capitalise ? 'W' : 'w') + "arning";
        case Severity.Info:
          return (capitalise ? 'I' : 'i') + "nfo";
        default:
          return (capitalise ? 'E' : 'e') + "rror";
      }
    }
  }
}
