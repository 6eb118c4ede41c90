/*
 * Symblicit engine parameters; the class adds no members of its own.
 */
namespace Pelrifen.ModelChecking.Symblicit
{
    public class SymblicitAnalysisParameters : AnalysisParameters
    {}
}
