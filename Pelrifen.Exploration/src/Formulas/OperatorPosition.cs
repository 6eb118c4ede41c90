/*
 * Where an operator's symbol goes relative to its operands: prefix, infix or postfix.
 */
namespace Pelrifen.Exploration.Formulas
{
    public enum OperatorPosition : byte
    {
        Prefix,
        Infix,
        Postfix
    }
}
