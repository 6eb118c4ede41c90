/*
 * Names mathematical constants: Pi is implicitly 0 and E is explicitly 1.
 */
namespace Pelrifen.Expressions
{
    public enum MathematicalConstant
    {
        Pi,
        E = 1
    }
}
