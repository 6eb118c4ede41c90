/*
 * Adds a Location extension that reports whether its label is a TerminatedProcess.
 */
using Pelrifen.Automaton;
using Pelrifen.Expressions;


namespace Pelrifen.Language;


internal static class ExplorerExtensions
{
    public static bool IsSuccessfullyTerminated(this Location loc)
    {
        // A null label fails the type test, so it yields false.
        return loc.Label is TerminatedProcess;
    }
}
