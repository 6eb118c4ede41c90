/*
 * Extension method that reports whether an explored location's label is a terminated process.
 */
using Pelrifen.Automaton;

namespace Pelrifen.Language
{
    internal static class ExplorerExtensions
    {
        public static bool IsSuccessfullyTerminated(this Location loc)
            => loc.Label is TerminatedProcess;
    }
}
