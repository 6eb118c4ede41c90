/*
 * Byte-backed enum for where an operator sits relative to its operands.
 */
namespace Pelrifen.Exploration.Formulas {
	public enum OperatorPosition : byte {
		Prefix, Infix, Postfix
	}
}
