/*
 * Gives a severity's name in lower case, or capitalised on request.
 */
namespace Pelrifen.Modularity
{
	public static class SeverityExtensions
	{
		public static string Format(this Severity severity, bool capitalise = false)
		{
			switch (severity)
			{
				case Severity.Warning:
					return (capitalise ? 'W' : 'w') + "arning";
				case Severity.Info:
					return (capitalise ? 'I' : 'i') + "nfo";
				// Any severity other than Warning or Info, including Error, is shown as "error".
				default:
					return (capitalise ? 'E' : 'e') + "rror";
			}
		}
	}
}
