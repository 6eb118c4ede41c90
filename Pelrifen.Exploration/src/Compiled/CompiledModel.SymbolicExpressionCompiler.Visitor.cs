/*
 * Turns model expressions into IL that, when run, builds a tree of Formulas objects instead of
 * computing a value. Each overload leaves one new formula object on the evaluation stack.
 * Operators become an Operation built from an operator code and an array of compiled children,
 * while constants and variables become index-based Constant and Variable nodes. Children are
 * compiled by calling back into the dispatching Compile, so concrete subexpressions are evaluated
 * and wrapped as literals and symbolic ones recurse here. A Choice condition must be concrete,
 * because at run time it picks which branch's formula gets built.
 */
using System;
using System.Linq;
using Pelrifen.Automaton;
using System.Reflection.Emit;
using Pelrifen.Expressions;
using PelrifenOperator = Pelrifen.Exploration.Formulas.Operator;
using Pelrifen.Exploration.Formulas;

namespace Pelrifen.Exploration.Compiled
{
	internal static partial class SymbolicExpressionCompiler
	{
		private static void CompileBinaryOperator(BinaryOperator element, CompiledState state, CompilationState compilationState, PelrifenOperator op)
		{
			CompileBinaryOperator(element.Left, element.Right, state, compilationState, op);
		}
		/// <summary>
		/// The emitted sequence leaves [op, array] on the stack for the Operation constructor.
		/// Stack trace: op, then a 2-element array, then two Dups give [op, arr, arr, arr]. Pushing
		/// index 0 and the left formula lets Stelem_Ref store it, leaving [op, arr, arr]. Index 1
		/// and the right formula are stored the same way, leaving [op, arr].
		/// </summary>
		private static void CompileBinaryOperator(Expression left, Expression right, CompiledState state, CompilationState compilationState, PelrifenOperator op)
		{
			var ilgen = compilationState.ILGen;
			// The operator code is pushed first because it is the constructor's first argument and
			// must sit below the array.
			ilgen.Emit(OpCodes.Ldc_I4, (int)op);
			ilgen.Emit(OpCodes.Ldc_I4_2);
			ilgen.Emit(OpCodes.Newarr, typeof(Formulas.Formula));
			// Each Stelem_Ref consumes one array reference, so two copies are needed for the two
			// stores plus one left for the constructor.
			ilgen.Emit(OpCodes.Dup);
			ilgen.Emit(OpCodes.Dup);
			ilgen.Emit(OpCodes.Ldc_I4_0);
			Compile(left, state, compilationState);
			ilgen.Emit(OpCodes.Stelem_Ref);
			ilgen.Emit(OpCodes.Ldc_I4_1);
			Compile(right, state, compilationState);
			ilgen.Emit(OpCodes.Stelem_Ref);
			ilgen.Emit(OpCodes.Newobj, typeof(Formulas.Operation).GetConstructor(new Type[] { typeof(Pelrifen.Exploration.Formulas.Operator), typeof(Formulas.Formula[]) }));
		}
		/// <summary>
		/// Same pattern as the binary case with a one-element array, so only one Dup is needed:
		/// [op, arr, arr, 0, operand] becomes [op, arr] after the store.
		/// </summary>
		private static void CompileUnaryOperator(Expression operand, CompiledState state, CompilationState compilationState, PelrifenOperator op)
		{
			var ilgen = compilationState.ILGen;
			ilgen.Emit(OpCodes.Ldc_I4, (int)op);
			ilgen.Emit(OpCodes.Ldc_I4_1);
			ilgen.Emit(OpCodes.Newarr, typeof(Formulas.Formula));
			ilgen.Emit(OpCodes.Dup);
			ilgen.Emit(OpCodes.Ldc_I4_0);
			Compile(operand, state, compilationState);
			ilgen.Emit(OpCodes.Stelem_Ref);
			ilgen.Emit(OpCodes.Newobj, typeof(Formulas.Operation).GetConstructor(new Type[] { typeof(Pelrifen.Exploration.Formulas.Operator), typeof(Formulas.Formula[]) }));
		}

		private static void Compile(Addition element, CompiledState state, CompilationState compilationState)
		{
			CompileBinaryOperator(element, state, compilationState, PelrifenOperator.Add);
		}
		private static void Compile(BooleanAnd element, CompiledState state, CompilationState compilationState)
		{
			CompileBinaryOperator(element, state, compilationState, PelrifenOperator.And);
		}
		private static void Compile(BooleanOr element, CompiledState state, CompilationState compilationState)
		{
			CompileBinaryOperator(element, state, compilationState, PelrifenOperator.Or);
		}
		private static void Compile(BooleanNot element, CompiledState state, CompilationState compilationState)
		{
			CompileUnaryOperator(element.Expression, state, compilationState, PelrifenOperator.Not);
		}
		private static void Compile(Choice element, CompiledState state, CompilationState compilationState)
		{
			// The condition is compiled as an ordinary value, not a formula, so it has to be free
			// of symbolic parts; otherwise compilation stops with an error at the condition's
			// location.
			if (!IsNonSymbolic(element.Condition)) throw new Modularity.ErrorException(string.Empty, "Unsupported expression.", element.Condition.Location);
			var ilgen = compilationState.ILGen;
			ExpressionCompiler.Instance.Compile(element.Condition, state, compilationState, null, true);
			var label_afterConsequent = ilgen.DefineLabel();
			var label_afterAlternative = ilgen.DefineLabel();
			// A false condition jumps past the consequence to the alternative's code; a true one
			// falls through.
			ilgen.Emit(OpCodes.Brfalse, label_afterAlternative);
			Compile(element.Consequence, state, compilationState);
			ilgen.Emit(OpCodes.Br, label_afterConsequent);
			ilgen.MarkLabel(label_afterAlternative);
			Compile(element.Alternative, state, compilationState);
			// Both paths meet here with one formula on the stack, either the consequence's or the
			// alternative's.
			ilgen.MarkLabel(label_afterConsequent);
		}
		private static void Compile(Comparison element, CompiledState state, CompilationState compilationState)
		{
			// Maps each comparison to its formula operator; any other comparison value throws
			// InvalidOperationException while the IL is being generated.
			static PelrifenOperator GetOperator(ComparisonOperator cOp)
			{
				switch (cOp)
				{
					case ComparisonOperator.Equal:
						return PelrifenOperator.Eq;
					case ComparisonOperator.NotEqual:
						return PelrifenOperator.Neq;
					case ComparisonOperator.LessThan:
						return PelrifenOperator.Lt;
					case ComparisonOperator.LessThanOrEqual:
						return PelrifenOperator.Lte;
					case ComparisonOperator.GreaterThan:
						return PelrifenOperator.Gt;
					case ComparisonOperator.GreaterThanOrEqual:
						return PelrifenOperator.Gte;
					default:
						throw new InvalidOperationException();
				}
			}
			CompileBinaryOperator(element, state, compilationState, GetOperator(element.Operator));
		}
		private static void Compile(ConstantReference element, CompiledState state, CompilationState compilationState)
		{
			var ilgen = compilationState.ILGen;
			// The formula refers to a constant by the int index that state.Constants assigns to
			// it, not by its value.
			ilgen.Emit(OpCodes.Ldc_I4, state.Constants[element.Constant]);
			ilgen.Emit(OpCodes.Newobj, typeof(Formulas.Constant).GetConstructor(new Type[] { typeof(int) }));
		}
		private static void Compile(Derivative element, CompiledState state, CompilationState compilationState)
		{
			// The differentiated variable is compiled as the single operand of a Der operation.
			CompileUnaryOperator(element.Variable, state, compilationState, PelrifenOperator.Der);
		}
		private static void Compile(Division element, CompiledState state, CompilationState compilationState)
		{
			CompileBinaryOperator(element, state, compilationState, PelrifenOperator.Div);
		}
		/// <summary>
		/// Only Max and Min (two arguments) and Sqrt (one argument) are supported; the arguments
		/// are read by position from Parameters without checking their count.
		/// </summary>
		private static void Compile(FunctionCall element, CompiledState state, CompilationState compilationState)
		{
			if (element.Function == FunctionSymbol.Max)
			{
				CompileBinaryOperator(element.Parameters[0], element.Parameters[1], state, compilationState, PelrifenOperator.Max);
			}
			else if (element.Function == FunctionSymbol.Min)
			{
				CompileBinaryOperator(element.Parameters[0], element.Parameters[1], state, compilationState, PelrifenOperator.Min);
			}
			else if (element.Function == FunctionSymbol.Sqrt)
			{
				CompileUnaryOperator(element.Parameters[0], state, compilationState, PelrifenOperator.Sqrt);
			}
			else
			{
				throw new Modularity.ErrorException(string.Empty, "Unsupported expression.", element.Location);
			}
		}
		private static void Compile(Multiplication element, CompiledState state, CompilationState compilationState)
		{
			CompileBinaryOperator(element, state, compilationState, PelrifenOperator.Mul);
		}
		private static void Compile(Nondeterministic element, CompiledState state, CompilationState compilationState)
		{
			// Only nondeterminism that can be expressed as an interval is accepted; anything else
			// is an error at the expression's location.
			if (!element.IsInterval(out var interval)) throw new Modularity.ErrorException(string.Empty, "Unsupported nondeterministic expression.", element.Location);
			var ilgen = compilationState.ILGen;
			// Pushes two values per bound: the bound's formula, or null if it is absent, followed
			// by its inclusivity flag as 1 or 0. An absent bound always gets flag 0.
			void CompileBound(Expression bound, bool isInclusive)
			{
				if (bound == null)
				{
					ilgen.Emit(OpCodes.Ldnull);
					ilgen.Emit(OpCodes.Ldc_I4_0);
				}
				else
				{
					Compile(bound, state, compilationState);
					ilgen.Emit(isInclusive ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
				}
			}
			CompileBound(interval.Lower, interval.IsLowerInclusive);
			CompileBound(interval.Upper, interval.IsUpperInclusive);
			// The stack now holds lower, lowerInclusive, upper, upperInclusive, matching the
			// constructor's parameter order. For example, [1, x) pushes Number 1, 1, Variable x,
			// 0, and an interval with no upper bound pushes null, 0 for it.
			ilgen.Emit(OpCodes.Newobj, typeof(Formulas.Interval).GetConstructor(new Type[] { typeof(Formulas.Formula), typeof(bool), typeof(Formulas.Formula), typeof(bool) }));
		}
		private static void Compile(SamplingExpression element, CompiledState state, CompilationState compilationState)
		{
			// Exponential sampling takes one parameter; uniform sampling takes two, kept in order
			// as the operation's left and right operands.
			if (element.Distribution == ProbabilityDistributionSymbol.Exponential)
			{
				CompileUnaryOperator(element.Parameters[0], state, compilationState, PelrifenOperator.SampleExp);
			}
			else if (element.Distribution == ProbabilityDistributionSymbol.Uniform)
			{
				CompileBinaryOperator(element.Parameters[0], element.Parameters[1], state, compilationState, PelrifenOperator.SampleUni);
			}
			else
			{
				throw new Modularity.ErrorException(string.Empty, "Unsupported probability distribution.", element.Location);
			}
		}
		private static void Compile(Subtraction element, CompiledState state, CompilationState compilationState)
		{
			CompileBinaryOperator(element, state, compilationState, PelrifenOperator.Sub);
		}
		private static void Compile(UnaryMinus element, CompiledState state, CompilationState compilationState)
		{
			// Negation is rewritten as 0 − operand and compiled as a subtraction, with the zero
			// reusing the element's location for error reporting.
			CompileBinaryOperator(new Subtraction(new NumericValue(0, element.Location), element.Expression, element.Location), state, compilationState, PelrifenOperator.Sub);
		}
		private static void Compile(VariableReference element, CompiledState state, CompilationState compilationState)
		{
			var ilgen = compilationState.ILGen;
			// A variable listed among the clock variables takes its index from that map; otherwise
			// the index comes from the continuous variables.
			ilgen.Emit(OpCodes.Ldc_I4, state.ClockVariables.ContainsKey(element.Variable) ? state.ClockVariables[element.Variable] : state.ContinuousVariables[element.Variable]);
			ilgen.Emit(OpCodes.Newobj, typeof(Formulas.Variable).GetConstructor(new Type[] { typeof(int) }));
		}
	}
}
