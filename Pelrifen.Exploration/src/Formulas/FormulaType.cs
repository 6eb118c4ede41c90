/*
 * Tags the kind of node a formula is, for example number, variable or operation.
 */
using System;

namespace Pelrifen.Exploration.Formulas
{
    internal enum FormulaType : byte
    {
        Boolean,
        Constant,
        Interval,
        Number,
        Operation,
        Variable
    }
}
