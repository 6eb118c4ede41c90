/*
 * Entry point that compiles an expression into IL producing a Formulas object. A bitmask test on
 * the expression's class decides the route. Expressions with none of the masked bits set are
 * evaluated by the ordinary ExpressionCompiler, and their result is wrapped as a literal Boolean
 * or Number formula. All other expressions are dispatched by runtime type to the symbolic
 * overloads, whose operands come back through Compile.
 */
using System;
using System.Reflection;
using Pelrifen.Automaton;
using System.Reflection.Emit;
using Pelrifen.Exploration.Formulas;
using Pelrifen.Expressions;

namespace Pelrifen.Exploration.Compiled
{
	internal static partial class SymbolicExpressionCompiler
	{
		/// <summary>
		/// True when the expression's class flags share no bit with the mask; any overlap makes the
		/// expression symbolic.
		/// </summary>
		private static bool IsNonSymbolic(Expression element)
		{
			const int SYMBOLIC_CLASSES = 109;

			return (((int)element.ExpressionClass & SYMBOLIC_CLASSES) == 0);
		}

		public static void Compile(Expression element, CompiledState state, CompilationState compilationState)
		{
			if (IsNonSymbolic(element))
			{
				CompileExpression(element, state, compilationState);
			}
			else
			{
				// Pattern matching picks the overload by the expression's runtime type; a symbolic
				// expression of any other type is reported as an error at its location.
				switch (element)
				{
					case Addition oth:
						Compile(oth, state, compilationState);
						break;
					case BooleanAnd oth:
						Compile(oth, state, compilationState);
						break;
					case BooleanOr oth:
						Compile(oth, state, compilationState);
						break;
					case BooleanNot oth:
						Compile(oth, state, compilationState);
						break;
					case Choice oth:
						Compile(oth, state, compilationState);
						break;
					case Comparison oth:
						Compile(oth, state, compilationState);
						break;
					case ConstantReference oth:
						Compile(oth, state, compilationState);
						break;
					case Derivative oth:
						Compile(oth, state, compilationState);
						break;
					case Division oth:
						Compile(oth, state, compilationState);
						break;
					case FunctionCall oth:
						Compile(oth, state, compilationState);
						break;
					case Multiplication oth:
						Compile(oth, state, compilationState);
						break;
					case Nondeterministic oth:
						Compile(oth, state, compilationState);
						break;
					case SamplingExpression oth:
						Compile(oth, state, compilationState);
						break;
					case Subtraction oth:
						Compile(oth, state, compilationState);
						break;
					case UnaryMinus oth:
						Compile(oth, state, compilationState);
						break;
					case VariableReference oth:
						Compile(oth, state, compilationState);
						break;
					default:
						throw new Modularity.ErrorException(string.Empty, "Unsupported expression.", element.Location);
				}
			}
		}
		private static void CompileExpression(Expression element, CompiledState state, CompilationState compilationState)
		{
			var ilgen = compilationState.ILGen;
			// The return type reports which value the emitted code leaves on the stack, and
			// decides how it is wrapped.
			var returnType = ExpressionCompiler.Instance.Compile(element, state, compilationState, null, true);
			if (typeof(bool).Equals(returnType))
			{
				// A bool on the stack is turned into one of the two shared static Formulas.Boolean
				// instances by branching, not by constructing a new object.
				var lblEnd = ilgen.DefineLabel();
				var lblElse = ilgen.DefineLabel();

				ilgen.Emit(OpCodes.Brfalse_S, lblElse);
				ilgen.Emit(OpCodes.Ldsfld, typeof(Formulas.Boolean).GetField("True", BindingFlags.Static | BindingFlags.Public));
				ilgen.Emit(OpCodes.Br_S, lblEnd);
				ilgen.MarkLabel(lblElse);
				ilgen.Emit(OpCodes.Ldsfld, typeof(Formulas.Boolean).GetField("False", BindingFlags.Static | BindingFlags.Public));
				ilgen.MarkLabel(lblEnd);
			}
			else if (ExpressionCompiler.IsInt32StackType(returnType) || (typeof(long).Equals(returnType)))
			{
				// Values of an Int32 stack type are widened with Conv_I8 so that a single
				// Rational(long) constructor serves them and long alike; for example, int 3
				// becomes 3L, then Rational 3, then a Number formula.
				if (!typeof(long).Equals(returnType))
				{
					ilgen.Emit(OpCodes.Conv_I8);
				}
				ilgen.Emit(OpCodes.Newobj, typeof(Rational).GetConstructor(new Type[] { typeof(long) }));
				ilgen.Emit(OpCodes.Newobj, typeof(Formulas.Number).GetConstructor(new Type[] { typeof(Rational) }));
			}
			else if (typeof(double).Equals(returnType))
			{
				// A double goes through the Rational(double) constructor before being wrapped the
				// same way.
				ilgen.Emit(OpCodes.Newobj, typeof(Rational).GetConstructor(new Type[] { typeof(double) }));
				ilgen.Emit(OpCodes.Newobj, typeof(Formulas.Number).GetConstructor(new Type[] { typeof(Rational) }));
			}
			else
			{
				// Any other result type cannot be turned into a literal formula and is reported as
				// an unsupported expression.
				throw new Modularity.ErrorException(string.Empty, "Unsupported expression.", element.Location);
			}
		}
	}
}
