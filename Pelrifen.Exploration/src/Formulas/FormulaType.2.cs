/*
 * Internal byte-backed tag for the kinds of formula node, usable only inside this assembly.
 */
namespace Pelrifen.Exploration.Formulas {
	internal enum FormulaType : byte {
		Boolean,
		Interval,
		Number,
		Operation,
		Variable
	}
}
