/*
 * Interprets symbolic formulas directly on an array of continuous variable values in double
 * precision. One recursive evaluator handles numbers and one handles truth values, and the Boolean
 * one calls the numeric one for comparisons. IsBoolean decides from the top-level shape of a
 * formula whether an equality compares truth values or numbers. The sampling operators draw from
 * an optional Random and fail when none is given. Any other operator raises an
 * ExplorationException that names the formula.
 */
using System;
using Pelrifen.Exploration;
using Pelrifen.Exploration.Formulas;
using Formulas = Pelrifen.Exploration.Formulas;

namespace Pelrifen.Simulation
{
	/// <summary>
	/// Evaluates symbolic formulas over the continuous state in double precision: variable n is
	/// continuousState[n].
	/// </summary>
	internal static class NonlinearSHASimulationRunHelpers
	{
		/// <summary>
		/// Operands are evaluated left first, and the same rng is passed down every branch, so the
		/// order of draws follows the shape of the formula.
		/// </summary>
		public static double EvaluateNumeric(Formula formula, double[] continuousState, Random rng = null)
		{
			switch (formula)
			{
				case Number number:
					// The number value is converted to double, so exact values can lose precision.
					return (double)number.Value;
				case Variable variable:
					// The variable index is used directly as the position in the array.
					return continuousState[variable.Index];
				case Operation op:
					switch (op.Operator)
					{
						case Operator.Add:
							return EvaluateNumeric(op.Operands[0], continuousState, rng) + EvaluateNumeric(op.Operands[1], continuousState, rng);
						case Operator.Sub:
							return EvaluateNumeric(op.Operands[0], continuousState, rng) - EvaluateNumeric(op.Operands[1], continuousState, rng);
						case Operator.Mul:
							return EvaluateNumeric(op.Operands[0], continuousState, rng) * EvaluateNumeric(op.Operands[1], continuousState, rng);
						case Operator.Div:
							// Division follows double arithmetic: dividing by zero gives infinity
							// or NaN instead of throwing.
							return EvaluateNumeric(op.Operands[0], continuousState, rng) / EvaluateNumeric(op.Operands[1], continuousState, rng);
						case Operator.Max:
							return Math.Max(EvaluateNumeric(op.Operands[0], continuousState, rng), EvaluateNumeric(op.Operands[1], continuousState, rng));
						case Operator.Min:
							return Math.Min(EvaluateNumeric(op.Operands[0], continuousState, rng), EvaluateNumeric(op.Operands[1], continuousState, rng));
						case Operator.Sqrt:
							// A negative operand gives NaN rather than an exception.
							return Math.Sqrt(EvaluateNumeric(op.Operands[0], continuousState, rng));
						case Operator.SampleExp:
							// The operand is passed as the rate of the exponential distribution of
							// MathNet.Numerics, and RequireRng throws when no rng is given.
							return MathNet.Numerics.Distributions.Exponential.Sample(RequireRng(rng), EvaluateNumeric(op.Operands[0], continuousState, rng));
						case Operator.SampleUni:
							// The two operands are the lower and upper limits of the uniform
							// distribution.
							return MathNet.Numerics.Distributions.ContinuousUniform.Sample(RequireRng(rng), EvaluateNumeric(op.Operands[0], continuousState, rng), EvaluateNumeric(op.Operands[1], continuousState, rng));
					}
					// An operator that is not handled here falls through to the exception below.
					break;
			}
			throw new ExplorationException("Unsupported numeric expression in a continuous-time model: " + formula, null);
		}

		public static bool EvaluateBoolean(Formula formula, double[] continuousState, Random rng = null)
		{
			// The constants True and False are recognised by equality, not by type.
			if (Formulas.Boolean.True.Equals(formula))
				return true;
			if (Formulas.Boolean.False.Equals(formula))
				return false;
			if (formula is Operation op)
			{
				switch (op.Operator)
				{
					case Operator.And:
						// && and || short-circuit, so the right operand is not evaluated and
						// cannot throw or sample when the left one already decides.
						return EvaluateBoolean(op.Operands[0], continuousState, rng) && EvaluateBoolean(op.Operands[1], continuousState, rng);
					case Operator.Or:
						return EvaluateBoolean(op.Operands[0], continuousState, rng) || EvaluateBoolean(op.Operands[1], continuousState, rng);
					case Operator.Not:
						return !EvaluateBoolean(op.Operands[0], continuousState, rng);
					case Operator.Eq:
					case Operator.Neq:
						// When either side is Boolean-shaped, truth values are compared. Otherwise
						// doubles are compared exactly, so x == 0.1 holds only for that exact
						// double.
						bool equal = IsBoolean(op.Operands[0]) || IsBoolean(op.Operands[1])
							? EvaluateBoolean(op.Operands[0], continuousState, rng) == EvaluateBoolean(op.Operands[1], continuousState, rng)
							: EvaluateNumeric(op.Operands[0], continuousState, rng) == EvaluateNumeric(op.Operands[1], continuousState, rng);
						return op.Operator == Operator.Eq ? equal : !equal;
					case Operator.Lt:
						return EvaluateNumeric(op.Operands[0], continuousState, rng) < EvaluateNumeric(op.Operands[1], continuousState, rng);
					case Operator.Lte:
						return EvaluateNumeric(op.Operands[0], continuousState, rng) <= EvaluateNumeric(op.Operands[1], continuousState, rng);
					case Operator.Gt:
						return EvaluateNumeric(op.Operands[0], continuousState, rng) > EvaluateNumeric(op.Operands[1], continuousState, rng);
					case Operator.Gte:
						return EvaluateNumeric(op.Operands[0], continuousState, rng) >= EvaluateNumeric(op.Operands[1], continuousState, rng);
				}
			}
			throw new ExplorationException("Unsupported Boolean expression in a continuous-time model: " + formula, null);
		}

		internal static bool IsBoolean(Formula formula)
		{
			// Only literals and logical or comparison operators count as Boolean. A Variable is
			// never Boolean here, so an equality between two variables is compared numerically.
			if (formula is Formulas.Boolean)
				return true;
			if (formula is Operation op)
			{
				switch (op.Operator)
				{
					case Operator.And:
					case Operator.Or:
					case Operator.Not:
					case Operator.Eq:
					case Operator.Neq:
					case Operator.Lt:
					case Operator.Lte:
					case Operator.Gt:
					case Operator.Gte:
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// This guard lets formulas without sampling be evaluated with no rng at all.
		/// </summary>
		private static Random RequireRng(Random rng) => rng ?? throw new ExplorationException("Random sampling is not allowed in this expression.", null);
	}
}
