/*
 * Enumerations for analysis settings: the technique, whose one member is FRET-pi with LRTDP, and
 * the default integer width, 16- or 32-bit signed.
 */
using Pelrifen.Exploration;

namespace Pelrifen.Planning
{
    public enum MDPAnalysisTechnique
    {
        [System.ComponentModel.Description("FRET-pi with LRTDP")]
        FretLrtdp,
    }

    /// <summary>
    /// Integer types.
    /// </summary>
    public enum IntegerType : byte
    {
        [System.ComponentModel.Description("16-bit signed integers")]
        Short,
        [System.ComponentModel.Description("32-bit signed integers")]
        Int,
    }
}
