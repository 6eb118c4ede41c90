/*
 * Byte-backed operator set whose declaration order fixes the numbers, Eq 0 through Min 15.
 */
namespace Pelrifen.Exploration.Formulas {
	public enum Operator : byte {
		Eq, Neq, Lt, Lte, Gt, Gte, And, Or, Not, Add, Sub, Mul, Div, Der, Max, Min
	}
}
