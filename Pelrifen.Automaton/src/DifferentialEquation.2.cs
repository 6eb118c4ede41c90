/*
 * Represents one equation that sets the time derivative of a variable to a value expression,
 * together with the position it came from. Parse turns a single clause into such an equation. It
 * returns null for clauses that are not continuous, so a caller can sort the clauses of an
 * invariant into equations and ordinary conditions. It throws ErrorException for continuous
 * clauses outside the supported shape: an equality with a derivative on exactly one side. It also
 * throws when the other side is nondeterministic, samples, or reads clocks or continuous
 * variables. The resulting value expression therefore depends only on discrete state.
 */
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System;

namespace Pelrifen.Automaton {

  public sealed class DifferentialEquation {
    readonly VariableSymbol variable;
    readonly Expression derivative;
    readonly ILocation location;

    public DifferentialEquation(VariableSymbol variable, Expression derivative, ILocation location) {
      if (variable == null) {
        throw new ArgumentNullException("variable");
      }
      if (derivative == null) {
        throw new ArgumentNullException("derivative");
      }
      if (location == null) {
        throw new ArgumentNullException("location");
      }
      this.variable = variable;
      this.derivative = derivative;
      this.location = location;
    }

    /// <summary>
    /// Parses a differential equation. Returns null if the clause is no
    /// differential equation.
    /// Throws an ErrorException if the clause is an unsupported differential equation.
    /// </summary>
    public static DifferentialEquation Parse(Expression clause) {
      // Parse expects a single clause. A conjunction produces ArgumentException, so callers must
      // split the invariant into clauses first, as ExtractDifferentialEquations does.
      if (clause == null) {
        throw new ArgumentNullException("clause");
      }
      if ((clause.ExpressionClass & ExpressionClasses.Continuous) != ExpressionClasses.Continuous) {
        return null;
      }
      if (clause is BooleanAnd) {
        throw new ArgumentException();
      }
      var eq = clause as Expressions.Equal;
      // Exactly one side may be continuous. If both are, the clause is rejected here. If neither
      // is, the Right side is tried below, the cast gives null, and the clause is rejected at the
      // null check.
      if (eq == null || (eq.Left.ExpressionClass & ExpressionClasses.Continuous) == ExpressionClasses.Continuous && (eq.Right.ExpressionClass & ExpressionClasses.Continuous) == ExpressionClasses.Continuous) {
        throw new ErrorException(String.Empty, "Unsupported differential equation.", clause.Location);
      }
      Derivative der;
      Expression right;
      // The continuous side may appear on either the left or the right. The remaining side becomes
      // the derivative's value expression.
      if ((eq.Left.ExpressionClass & ExpressionClasses.Continuous) == (ExpressionClasses.Continuous)) {
        der = eq.Left as Derivative;
        right = eq.Right;
      } else {
        der = eq.Right as Derivative;
        right = eq.Left;
      }
      if (der == null) {
        throw new ErrorException(String.Empty, "Unsupported differential equation.", clause.Location);
      }
      // The value expression is checked against each excluded class in turn, so the error message
      // names the first class found.
      if ((right.ExpressionClass & ExpressionClasses.Nondeterministic) == ExpressionClasses.Nondeterministic) {
        throw new ErrorException(String.Empty, "Unsupported differential equation: the derivative value expression must not be nondeterministic.", clause.Location);
      }
      if ((right.ExpressionClass & ExpressionClasses.Sample) == ExpressionClasses.Sample) {
        throw new ErrorException(String.Empty, "Unsupported differential equation: the derivative value expression must not contain sampling expressions.", clause.Location);
      }
      if ((right.ExpressionClass & ExpressionClasses.ClockValuation) == ExpressionClasses.ClockValuation) {
        throw new ErrorException(String.Empty, "Unsupported differential equation: the derivative value expression must not reference clocks.", clause.Location);
      }
      if ((right.ExpressionClass & ExpressionClasses.ContinuousValuation) == ExpressionClasses.ContinuousValuation) {
        throw new ErrorException(String.Empty, "Unsupported differential equation: the derivative value expresssion must not reference continuous variables.", clause.Location);
      }
      // The variable is taken from the derivative node. For an equality between the derivative of
      // x and 2 * y, the result has Variable x and Derivative 2 * y, and it keeps the clause's
      // location.
      return new DifferentialEquation(der.Variable.Variable, right, clause.Location);
    }

    public VariableSymbol Variable {
      get { return variable; }
    }

    public Expression Derivative {
      get { return derivative; }
    }

    public ILocation Location {
      get { return location; }
    }
  }
}
