/*
 * Emits IL that, when run, builds a symbolic formula tree for an expression instead of computing
 * its value. The public Compile dispatches on the node type: operators become Operation objects
 * made from an Operator code and an array of child formulas, variable references become Variable
 * objects holding an ordinal, nondeterministic intervals become Interval objects, and any other
 * expression is evaluated concretely by ExpressionCompiler and wrapped as a constant. Each Compile
 * call leaves one object on the evaluation stack of compilationState.ILGen, and the operator
 * helpers depend on that when they store each child into its array slot.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

using Pelrifen.Exploration.Formulas;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Exploration.Compiled
{
  /// <summary>
  /// Compiles nondeterministic <see cref="Expression">expressions</see> to the 
  /// <see cref="Pelrifen.Exploration.Formulas">analytical expression</see> classes.
  /// </summary>
  internal sealed class SymbolicExpressionCompiler
  {
    /// <summary>
    /// The compiler has no fields, so one shared instance serves every caller.
    /// </summary>
    public static readonly SymbolicExpressionCompiler Instance = new SymbolicExpressionCompiler();

    private SymbolicExpressionCompiler()
    {
    }

    public void Compile(Expression element, CompiledState state, CompilationState compilationState)
    {
      // An expression outside the arithmetic and boolean classes is not built up symbolically; its
      // value is computed and becomes a constant formula.
      if ((element.ExpressionClass & (ExpressionClass.ArithmeticExpression | ExpressionClass.BooleanExpression)) == 0)
      {
        CompileExpression(element, state, compilationState);
        return;
      }
      // Each supported node type is forwarded to its own typed overload; any other arithmetic or
      // boolean node, such as one with no branch here, is rejected with an error at its source
      // location.
      if (element is Addition element2)
        Compile(element2, state, compilationState);
      else if (element is BooleanAnd element3)
        Compile(element3, state, compilationState);
      else if (element is BooleanOr element4)
        Compile(element4, state, compilationState);
      else if (element is BooleanNot element5)
        Compile(element5, state, compilationState);
      else if (element is Comparison element6)
        Compile(element6, state, compilationState);
      else if (element is Derivative element7)
        Compile(element7, state, compilationState);
      else if (element is Division element8)
        Compile(element8, state, compilationState);
      else if (element is FunctionCall element9)
        Compile(element9, state, compilationState);
      else if (element is Multiplication element10)
        Compile(element10, state, compilationState);
      else if (element is Nondeterministic element11)
        Compile(element11, state, compilationState);
      else if (element is Subtraction element13)
        Compile(element13, state, compilationState);
      else if (element is UnaryMinus element14)
        Compile(element14, state, compilationState);
      else if (element is VariableReference element15)
        Compile(element15, state, compilationState);
      else
        throw new ErrorException(string.Empty, "Unsupported expression.", element.Location);
    }

    private void CompileExpression(Expression element, CompiledState state, CompilationState compilationState)
    {
      var ilgen = compilationState.ILGen;
      // ExpressionCompiler emits code that leaves the value on the stack and returns its CLR type,
      // which decides how the value is wrapped below.
      var elementType = ExpressionCompiler.Instance.Compile(element, state, compilationState, null, true);
      if (typeof(bool).Equals(elementType))
      {
        var lblTrue = ilgen.DefineLabel();
        var lblFalse = ilgen.DefineLabel();
        // A false value jumps to lblFalse and loads Boolean.False; a true value falls through,
        // loads Boolean.True and jumps past that load, so either path leaves one formula on the
        // stack.
        ilgen.Emit(OpCodes.Brfalse_S, lblFalse);
        ilgen.Emit(OpCodes.Ldsfld, typeof(Formulas.Boolean).GetField(nameof(Formulas
          .Boolean.True), BindingFlags.Public | BindingFlags.Static));
        ilgen.Emit(OpCodes.Br_S, lblTrue);
        ilgen.MarkLabel(lblFalse);
        ilgen.Emit(OpCodes.Ldsfld, typeof(Formulas.Boolean).GetField(nameof(Formulas
          .Boolean.False), BindingFlags.Public | BindingFlags.Static));
        ilgen.MarkLabel(lblTrue);
      }
      else if (ExpressionCompiler.IsInt32StackType(elementType) || typeof(long).Equals(elementType))
      {
        // Types carried as Int32 on the stack are widened because Rational is built from a long;
        // for example an int 3 becomes 3L, then Rational(3), then a Number.
        if (!typeof(long).Equals(elementType))
          ilgen.Emit(OpCodes.Conv_I8);
        ilgen.Emit(OpCodes.Newobj, typeof(Rational).GetConstructor(new[] { typeof(long) }));
        ilgen.Emit(OpCodes.Newobj, typeof(Number).GetConstructor(new[] { typeof(Rational) }));
      }
      else if (typeof(double).Equals(elementType))
      {
        // A double goes directly through the Rational(double) constructor, with no widening step.
        ilgen.Emit(OpCodes.Newobj, typeof(Rational).GetConstructor(new[] { typeof(double) }));
        ilgen.Emit(OpCodes.Newobj, typeof(Number).GetConstructor(new[] { typeof(Rational) }));
      }
      else
        throw new ErrorException(string.Empty, "Unsupported expression.", element.Location);
    }

    private void CompileBinaryOperator(BinaryOperator element, CompiledState state, CompilationState compilationState,
      Operator op) => CompileBinaryOperator(element.Left, element.Right, state, compilationState, op);

    private void CompileBinaryOperator(Expression left, Expression right, CompiledState state,
      CompilationState compilationState, Operator op)
    {
      var ilgen = compilationState.ILGen;
      // Use the operator type and instantiate a shallow formula.
      ilgen.Emit(OpCodes.Ldc_I4, (int)op);
      // Stack trace: [op] then [op, arr]; the two Dup instructions give [op, arr, arr, arr], each
      // Stelem_Ref uses up one copy plus an index and a child, and [op, arr] is left for the
      // Operation constructor.
      ilgen.Emit(OpCodes.Ldc_I4_2);
      ilgen.Emit(OpCodes.Newarr, typeof(Formula));
      {
        ilgen.Emit(OpCodes.Dup);
        ilgen.Emit(OpCodes.Dup);
        ilgen.Emit(OpCodes.Ldc_I4_0);
        // The left child must be compiled after its index is pushed, because Stelem_Ref expects
        // array, index, value in that order.
        Compile(left, state, compilationState);
        ilgen.Emit(OpCodes.Stelem_Ref);
        ilgen.Emit(OpCodes.Ldc_I4_1);
        Compile(right, state, compilationState);
        ilgen.Emit(OpCodes.Stelem_Ref);
      }
      // The operator is pushed as a plain int but is taken where the constructor's Operator
      // parameter is expected.
      ilgen.Emit(OpCodes.Newobj, typeof(Operation).GetConstructor(new[] { typeof(Operator), typeof(Formula[]) }));
    }

    private void CompileUnaryOperator(Expression operand, CompiledState state, CompilationState compilationState,
      Operator op)
    {
      var ilgen = compilationState.ILGen;
      // Use the operator type and instantiate a shallow formula.
      ilgen.Emit(OpCodes.Ldc_I4, (int)op);
      // Same pattern as the binary case with a one-slot array, so a single Dup is enough to keep
      // one array reference for the constructor.
      ilgen.Emit(OpCodes.Ldc_I4_1);
      ilgen.Emit(OpCodes.Newarr, typeof(Formula));
      {
        ilgen.Emit(OpCodes.Dup);
        ilgen.Emit(OpCodes.Ldc_I4_0);
        Compile(operand, state, compilationState);
        ilgen.Emit(OpCodes.Stelem_Ref);
      }
      ilgen.Emit(OpCodes.Newobj, typeof(Operation).GetConstructor(new[] { typeof(Operator), typeof(Formula[]) }));
    }

    #region Arithmetic expressions

    private void Compile(Addition element, CompiledState state, CompilationState compilationState) =>
      CompileBinaryOperator(element, state, compilationState, Operator.Add);

    #endregion

    #region Boolean expressions

    private void Compile(BooleanAnd element, CompiledState state, CompilationState compilationState) =>
      CompileBinaryOperator(element, state, compilationState, Operator.And);

    private void Compile(BooleanOr element, CompiledState state, CompilationState compilationState) =>
      CompileBinaryOperator(element, state, compilationState, Operator.Or);

    private void Compile(BooleanNot element, CompiledState state, CompilationState compilationState) =>
      CompileUnaryOperator(element.Expression, state, compilationState, Operator.Not);

    private void Compile(Comparison element, CompiledState state, CompilationState compilationState)
    {
      // Maps the comparison kind onto the matching formula operator; a kind with no case throws
      // while the code is being generated, not at run time.
      Operator GetOperator(ComparisonOperator cOp)
      {
        switch (cOp)
        {
          case ComparisonOperator.Equal:
            return Operator.Eq;
          case ComparisonOperator.NotEqual:
            return Operator.Neq;
          case ComparisonOperator.LessThan:
            return Operator.Lt;
          case ComparisonOperator.LessThanOrEqual:
            return Operator.Lte;
          case ComparisonOperator.GreaterThan:
            return Operator.Gt;
          case ComparisonOperator.GreaterThanEqual:
            return Operator.Gte;
          default:
            throw new InvalidOperationException();
        }
      }

      // The left and right operands of the comparison become the two children of the Operation.
      CompileBinaryOperator(element, state, compilationState, GetOperator(element.Operator));
    }
    #endregion

    #region Other expressions

    private void Compile(Derivative element, CompiledState state, CompilationState compilationState) =>
      CompileUnaryOperator(element.Variable, state, compilationState, Operator.Der);

    private void Compile(Division element, CompiledState state, CompilationState compilationState) =>
      CompileBinaryOperator(element, state, compilationState, Operator.Div);

    private void Compile(FunctionCall element, CompiledState state, CompilationState compilationState)
    {
      // Only Max and Min are supported, and only Parameters[0] and Parameters[1] are compiled; any
      // other function is rejected.
      if (element.Function == FunctionSymbol.Max)
        CompileBinaryOperator(element.Parameters[0], element.Parameters[1], state, compilationState, Operator.Max);
      else if (element.Function == FunctionSymbol.Min)
        CompileBinaryOperator(element.Parameters[0], element.Parameters[1], state, compilationState, Operator.Min);
      else
        throw new ErrorException(string.Empty, "Unsupported expression.", element.Location);
    }

    private void Compile(Multiplication element, CompiledState state, CompilationState compilationState) =>
      CompileBinaryOperator(element, state, compilationState, Operator.Mul);

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Due to the nature of this method.")]
    private void Compile(Nondeterministic element, CompiledState state, CompilationState compilationState)
    {
      // Only nondeterministic expressions that can be read as an interval are supported; the
      // interval's bounds and inclusiveness flags come from IsInterval.
      if (!element.IsInterval(out var interval))
        throw new ErrorException(string.Empty, "Unsupported nondeterministic expression.", element.Location);
      var ilgen = compilationState.ILGen;
      // Each bound pushes a formula followed by a bool, matching the (Formula, bool, Formula,
      // bool) Interval constructor; a missing bound pushes null and false, so an open side is
      // always exclusive.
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
      ilgen.Emit(OpCodes.Newobj, typeof(Interval).GetConstructor(new[] { typeof(Formula), typeof(bool), typeof(Formula), typeof(bool) }));
    }

    private void Compile(Subtraction element, CompiledState state, CompilationState compilationState) =>
      CompileBinaryOperator(element, state, compilationState, Operator.Sub);

    private void Compile(UnaryMinus element, CompiledState state, CompilationState compilationState) =>
      CompileBinaryOperator(new Subtraction(new NumericValue(0, element.Location), element.Expression,
        element.Location), state, compilationState, Operator.Sub);

    private void Compile(VariableReference element, CompiledState state, CompilationState compilationState)
    {
      // Use the ordinal number instead of a reference to the variable instance.
      var ilgen = compilationState.ILGen;
      // The ordinal is taken from ClockVariables when the variable is a clock, and from
      // ContinuousVariables otherwise.
      ilgen.Emit(OpCodes.Ldc_I4, state.ClockVariables.ContainsKey(element.Variable) ? state.ClockVariables[element.Variable] :
        state.ContinuousVariables[element.Variable]);
      ilgen.Emit(OpCodes.Newobj, typeof(Variable).GetConstructor(new[] { typeof(int) }));
    }
    #endregion
  }
}
