/*
 * Simplifies expression trees by folding constants and applying algebraic identities. The public
 * extension methods forward to one shared private transformer, which overrides a Transform method
 * per node kind; each override looks at an already built node and returns either a simpler
 * replacement or the node itself. Numeric literals are read through GetNumericValue, which sets
 * apart precise values, the only ones used for comparisons and for rounding and transcendental
 * functions, from imprecise ones, which arithmetic also folds. Equality gets the most work: it
 * moves constants across additions, subtractions, integer casts and integer powers to isolate a
 * variable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Pelrifen.Serialization;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions {
  /// <summary>
  /// Extension methods for performing optimizations on expressions.
  /// </summary>
  public static class OptimizerExtensions {
    /// <summary>
    /// Performs optimization on an expression.
    /// </summary>
    /// <param name="element">The expression to optimize.</param>
    /// <returns>The optimized expression.</returns>
    public static Expression Optimize(this Expression element) {
      // Delegates to the shared singleton, which keeps one traversal strategy for every caller.
      return Optimizer.Instance.Optimize(element);
    }

    /// <summary>
    /// Performs optimization on an assignment.
    /// </summary>
    /// <param name="element">The assignment to optimize.</param>
    /// <returns>The optimized assignment.</returns>
    public static Assignment Optimize(this Assignment element) {
      // Both sides are optimized separately; the left result is cast back to LValue, so that cast
      // throws if optimization turned the target into some other expression.
      return new Assignment((LValue) Optimizer.Instance.Optimize(element.Left), Optimizer.Instance.Optimize(element.Right), element.Index, element.Location);
    }

    /// <summary>
    /// Visitor to perform optimizations on expressions.
    /// </summary>
    private sealed class Optimizer : ExpressionTransformer {
      /// <summary>
      /// The private constructor makes this field the only instance.
      /// </summary>
      public static readonly Optimizer Instance = new Optimizer();

      private Optimizer() {}

      /// <summary>
      /// Performs optimization on an expression.
      /// </summary>
      public Expression Optimize(Expression element) {
        return DoTransform(element);
      }

      /// <summary>
      /// Gets the expression as a numeric value.
      /// </summary>
      /// <returns>The numeric value, or null if it is not a numeric value or is imprecise and not forced.</returns>
      private NumericValue GetNumericValue(Expression expression, bool force = false) {
        // Returns null for anything that is not a literal, and for imprecise literals unless force
        // is set. Arithmetic folds pass force, while comparisons do not, so an imprecise literal
        // is never compared.
        NumericValue val = expression as NumericValue;
        if (val != null && (val.Value.IsPrecise || force)) {
          return val;
        }

        return null;
      }

      protected internal override Expression Transform(ConstantReference element) {
        // A constant with no value keeps its reference in place.
        return element.Constant.Value ?? element;
      }

      protected internal override Expression Transform(Choice element) {
        // A literal condition picks its branch, and identical branches make the condition
        // irrelevant.
        if (element.Condition.Equals(BooleanValue.True)) {
          return element.Consequence;
        } else if (element.Condition.Equals(BooleanValue.False)) {
          return element.Alternative;
        } else if (element.Consequence.Equals(element.Alternative)) {
          return element.Consequence;
        } else if (BooleanType.Instance.IsAssignableFrom(element.Consequence.Type) &&
                   BooleanType.Instance.IsAssignableFrom(element.Alternative.Type)) {
          // For two boolean branches, c ? a : b is rewritten as (c && a) || (!c && b), which lets
          // the boolean rules below simplify each part.
          BooleanAnd left = new BooleanAnd(element.Condition, element.Consequence, element.Condition.Location.Merge(element.Consequence.Location));
          BooleanAnd right = new BooleanAnd(new BooleanNot(element.Condition, element.Condition.Location), element.Alternative, element.Condition.Location.Merge(element.Alternative.Location));
          BooleanOr or = new BooleanOr(left, right, left.Location.Merge(right.Location));
          // The rewritten tree goes back through DoTransform so that the new And, Or and Not nodes
          // are simplified as well.
          return DoTransform(or);
        } else {
          return element;
        }
      }

      protected internal override Expression Transform(Equal element) {
        // Right is read only when left is a usable literal, so rval is always null when lval is
        // null.
        NumericValue lval = GetNumericValue(element.Left);
        NumericValue rval = lval != null ? GetNumericValue(element.Right) : null;
        if (rval != null) {
          return new BooleanValue(lval.Value == rval.Value, element.Location);
        }

        // Boolean literals: x == true becomes x and x == false becomes !x.
        BooleanValue lbval = element.Left as BooleanValue;
        BooleanValue rbval = element.Right as BooleanValue;
        if (lbval != null && rbval != null) {
          return new BooleanValue(lbval.Value == rbval.Value, element.Location);
        } else if (lbval != null) {
          return lbval.Value ? element.Right : new BooleanNot(element.Right, element.Location);
        } else if (rbval != null) {
          return rbval.Value ? element.Left : new BooleanNot(element.Left, element.Location);
        }

        // Since rval needs lval, past this point the left side is always a precise literal and the
        // right side is not.
        if (rval == null && lval == null) {
          return element;
        }

        // With rval null, constValue is the left literal and subElement is the right-hand
        // expression that gets isolated.
        Rational constValue = rval != null ? rval.Value : lval.Value;
        Expression subElement = rval != null ? element.Left : element.Right;

        Rational constSum = 0;
        BinaryOperator binop = subElement as BinaryOperator;
        // Moves a literal out of a sum or difference. Example: 5 == 2 - x gives mult -1,
        // constValue -5 and constSum -2, so constValue - constSum = -3, which is x.
        if (binop is Subtraction || binop is Addition) {
          int mult = binop is Subtraction ? -1 : 1;
          NumericValue leftVal = GetNumericValue(binop.Left);
          NumericValue rightVal = GetNumericValue(binop.Right);

          if (leftVal != null) {
            if (binop is Subtraction) constValue = -constValue;
            constSum += mult * leftVal.Value;
            subElement = binop.Right;
          } else if (rightVal != null) {
            // For 5 == x - 2, constSum becomes -2, so the isolated value is 5 - (-2) = 7.
            constSum += mult * rightVal.Value;
            subElement = binop.Left;
          } else {
            // Neither operand is a literal, so subElement is cleared and every later rewrite is
            // skipped.
            subElement = null;
          }
        }

        bool hasIntCast = false;
        IntegerCast intCast = subElement as IntegerCast;
        if (intCast != null) {
          // An integer cast can only equal an integer, so the cast is dropped when the isolated
          // value is whole.
          if ((constValue - constSum).IsInteger) {
            hasIntCast = true;
            subElement = intCast.Expression;
          } else {
            // Example: 5 == int(y) + 1/2 isolates 9/2, which no integer can equal, so the
            // comparison is false.
            return new BooleanValue(false, element.Location);
          }
        }

        if (subElement != null && subElement is FunctionCall) {
          FunctionCall func = subElement as FunctionCall;
          // Handles pow(b, e) == value with b a positive integer literal, so that the exponent can
          // be isolated.
          if (func.Function == FunctionSymbol.Pow) {
            NumericValue @base = func.Parameters[0] as NumericValue;
            if (@base != null && @base.Value.IsInteger) {
              subElement = func.Parameters[1];
              long baseValue = @base.Value.Numerator;
              // The base comes from Numerator and is checked to be positive before any logarithm
              // is taken.
              if (baseValue > 0) {
                Rational powConstSum = 0;
                int powSign = 1;
                binop = subElement as BinaryOperator;
                // Handles a literal in the exponent. For p - y, powSign is -1, so y is later found
                // as -(k - p) for power k.
                if (binop is Subtraction || binop is Addition) {
                  int mult = binop is Subtraction ? -1 : 1;
                  NumericValue leftVal = GetNumericValue(binop.Left);
                  NumericValue rightVal = GetNumericValue(binop.Right);

                  if (leftVal != null) {
                    powConstSum += leftVal.Value;
                    powSign = mult;
                    subElement = binop.Right;
                  } else if (rightVal != null) {
                    // For y - p, mult is -1, so powConstSum is -p and y = k + p.
                    powConstSum += mult * rightVal.Value;
                    subElement = binop.Left;
                  } else {
                    subElement = null;
                  }
                }

                // Only an integer-typed variable with an integer target value is solved; any other
                // shape leaves the equation as it is.
                if (subElement is VariableReference) {
                  ValueSymbol var = (subElement as VariableReference).Variable;
                  Rational value = constValue - constSum;
                  if (IntegerType.Instance.IsAssignableFrom(var.Type) && value.IsInteger) {
                    // A null power means the value is not an integer power of the base, and the
                    // result falls through to false below.
                    int? power = Utilities.Log(baseValue, (int) value);
                    if (power != null) {
                      Rational con = powSign * (power.Value - powConstSum);
                      // The rewrite is produced only when con is an integer; otherwise no integer
                      // x can satisfy the equation and the result is false.
                      if (con.IsInteger) {
                        return new Equal(subElement, hasIntCast ? new NumericValue((Rational) (int) con, element.Location) : new NumericValue(con, element.Location), element.Location);
                      }
                    }
                    // Reached when no integer power exists or the solved exponent is not whole, so
                    // no integer variable can satisfy the equation.
                    return new BooleanValue(false, element.Location);
                  }
                }
              }
            }
          }
        }

        // Unsolved shapes, and shapes rejected by a guard above, come back unchanged.
        return element;
      }

      protected internal override Expression Transform(NotEqual element) {
        // Same literal folding as Equal, but boolean literals invert: x != true becomes !x and x
        // != false becomes x.
        NumericValue lval = GetNumericValue(element.Left);
        NumericValue rval = lval != null ? GetNumericValue(element.Right) : null;
        if (rval != null) {
          return new BooleanValue(lval.Value != rval.Value, element.Location);
        }

        BooleanValue lbval = element.Left as BooleanValue;
        BooleanValue rbval = element.Right as BooleanValue;
        if (lbval != null && rbval != null) {
          return new BooleanValue(lbval.Value != rbval.Value, element.Location);
        } else if (lbval != null) {
          return lbval.Value ? new BooleanNot(element.Right, element.Location) : element.Right;
        } else if (rbval != null) {
          return rbval.Value ? new BooleanNot(element.Left, element.Location) : element.Left;
        } else {
          return element;
        }
      }

      protected internal override Expression Transform(LessThan element) {
        // The relational operators fold only when both sides are precise literals; unforced reads
        // keep imprecise values from being compared.
        NumericValue lval = GetNumericValue(element.Left);
        NumericValue rval = GetNumericValue(element.Right);
        if (lval != null && rval != null) {
          return new BooleanValue(lval.Value < rval.Value, element.Location);
        } else {
          return element;
        }
      }

      protected internal override Expression Transform(LessThanOrEqual element) {
        NumericValue lval = GetNumericValue(element.Left);
        NumericValue rval = GetNumericValue(element.Right);
        if (lval != null && rval != null) {
          return new BooleanValue(lval.Value <= rval.Value, element.Location);
        } else {
          return element;
        }
      }

      protected internal override Expression Transform(GreaterThan element) {
        NumericValue lval = GetNumericValue(element.Left);
        NumericValue rval = GetNumericValue(element.Right);
        if (lval != null && rval != null) {
          return new BooleanValue(lval.Value > rval.Value, element.Location);
        } else {
          return element;
        }
      }

      protected internal override Expression Transform(GreaterThanOrEqual element) {
        NumericValue lval = GetNumericValue(element.Left);
        NumericValue rval = GetNumericValue(element.Right);
        if (lval != null && rval != null) {
          return new BooleanValue(lval.Value >= rval.Value, element.Location);
        } else {
          return element;
        }
      }

      protected internal override Expression Transform(Addition element) {
        // Zero identities come first; otherwise literals are added with force, so imprecise sums
        // are folded too.
        if (element.Left.Equals(NumericValue.Zero)) {
          return element.Right;
        } else if (element.Right.Equals(NumericValue.Zero)) {
          return element.Left;
        } else {
          NumericValue lval = GetNumericValue(element.Left, true);
          NumericValue rval = GetNumericValue(element.Right, true);
          if (lval != null && rval != null) {
            return new NumericValue(lval.Value + rval.Value, element.Location);
          } else {
            return element;
          }
        }
      }

      protected internal override Expression Transform(Division element) {
        // The left-zero check comes before any divisor test, so 0 / y folds to 0 for every y.
        if (element.Right.Equals(NumericValue.One)) {
          return element.Left;
        } else if (element.Left.Equals(NumericValue.Zero)) {
          return new NumericValue(0, element.Location);
        } else {
          NumericValue lval = GetNumericValue(element.Left, true);
          NumericValue rval = GetNumericValue(element.Right, true);
          // A zero divisor keeps the node, so no division by zero happens during folding.
          if (lval != null && rval != null && rval.Value != 0) {
            return new NumericValue(lval.Value / rval.Value, element.Location);
          } else {
            return element;
          }
        }
      }

      protected internal override Expression Transform(Modulo element) {
        // A modulo by zero is checked first and left for evaluation time.
        if (element.Right.Equals(NumericValue.Zero)) {
          return element;
        } else if (element.Right.Equals(NumericValue.One)) {
          return new NumericValue(0, element.Location);
        } else if (element.Left.Equals(NumericValue.Zero)) {
          return new NumericValue(0, element.Location);
        } else {
          NumericValue lval = GetNumericValue(element.Left, true);
          NumericValue rval = GetNumericValue(element.Right, true);
          if (lval != null && rval != null) {
            if (lval.Value.IsInteger && rval.Value.IsInteger) {
              // Folds only when both literals are whole, leaving the result to Modulo.Calculate.
              return new NumericValue(Modulo.Calculate((long) lval.Value, (long) rval.Value), element.Location);
            }
          }

          return element;
        }
      }

      protected internal override Expression Transform(Multiplication element) {
        if (element.Left.Equals(NumericValue.One)) {
          return element.Right;
        } else if (element.Right.Equals(NumericValue.One)) {
          return element.Left;
        } else if (element.Left.Equals(NumericValue.Zero)) {
          // Only a zero on the left folds to 0; a zero on the right goes on to literal folding.
          return new NumericValue(0, element.Location);
        } else {
          NumericValue lval = GetNumericValue(element.Left, true);
          NumericValue rval = GetNumericValue(element.Right, true);
          if (lval != null && rval != null) {
            return new NumericValue(lval.Value * rval.Value, element.Location);
          } else {
            return element;
          }
        }
      }

      protected internal override Expression Transform(Subtraction element) {
        if (element.Left.Equals(NumericValue.Zero)) {
          // 0 - y becomes -y through the UnaryMinus rule, so 0 - (-z) reduces to z.
          return Transform(new UnaryMinus(element.Right, element.Location));
        } else if (element.Right.Equals(NumericValue.Zero)) {
          return element.Left;
        } else if (element.Left.Equals(element.Right)) {
          return new NumericValue(0, element.Location);
        } else {
          NumericValue lval = GetNumericValue(element.Left, true);
          NumericValue rval = GetNumericValue(element.Right, true);
          if (lval != null && rval != null) {
            return new NumericValue(lval.Value - rval.Value, element.Location);
          } else {
            return element;
          }
        }
      }

      protected internal override Expression Transform(UnaryMinus element) {
        // Negates a literal directly and removes a double negation, --x becoming x.
        NumericValue val = element.Expression as NumericValue;
        if (val != null) {
          return new NumericValue(-val.Value, element.Location);
        } else {
          UnaryMinus um = element.Expression as UnaryMinus;
          if (um != null) {
            return um.Expression;
          } else {
            return element;
          }
        }
      }

      protected internal override Expression Transform(ArrayAccess element) {
        ArrayValue val = element.Array as ArrayValue;
        if (val != null) {
          NumericValue index = element.Indexer as NumericValue;
          if (index != null) {
            // Folds only an in-range literal index into a literal array. Example: [4,5,6][1]
            // becomes 5, while index 3 keeps the access.
            if (index.Value.Numerator >= 0 && val.Elements.Length > index.Value.Numerator) {
              return val.Elements[index.Value.Numerator];
            }
          }
        }
        return element;
      }

      protected internal override Expression Transform(BooleanAnd element) {
        // A false operand decides the result before any true operand is dropped; identical
        // operands reduce to one.
        if (element.Left.Equals(BooleanValue.False) || element.Right.Equals(BooleanValue.False)) {
          return new BooleanValue(false, element.Location);
        } else if (element.Left.Equals(BooleanValue.True)) {
          return element.Right;
        } else if (element.Right.Equals(BooleanValue.True)) {
          return element.Left;
        } else if (element.Left.Equals(element.Right)) {
          return element.Left;
        } else {
          return element;
        }
      }

      protected internal override Expression Transform(BooleanNot element) {
        // Removes double negation and flips literals; a negated comparison is replaced by the
        // comparison's own Negate result.
        if (element.Expression is BooleanNot) {
          return (element.Expression as BooleanNot).Expression;
        } else if (element.Expression is BooleanValue) {
          return (element.Expression as BooleanValue).Value ? new BooleanValue(false, element.Location) : new BooleanValue(true, element.Location);
        } else {
          Comparison cmp = element.Expression as Comparison;
          if (cmp != null) {
            return cmp.Negate();
          } else {
            return element;
          }
        }
      }

      protected internal override Expression Transform(BooleanOr element) {
        // Mirror of BooleanAnd: true absorbs and false is dropped.
        if (element.Left.Equals(BooleanValue.True) || element.Right.Equals(BooleanValue.True)) {
          return new BooleanValue(true, element.Location);
        } else if (element.Left.Equals(BooleanValue.False)) {
          return element.Right;
        } else if (element.Right.Equals(BooleanValue.False)) {
          return element.Left;
        } else if (element.Left.Equals(element.Right)) {
          return element.Left;
        } else {
          return element;
        }
      }

      protected internal override Expression Transform(FunctionCall element) {
        if (element.Function == FunctionSymbol.Max || element.Function == FunctionSymbol.Min || element.Function == FunctionSymbol.Pow || element.Function == FunctionSymbol.Log) {
          // Two-argument functions read both arguments with force, so imprecise literals are
          // evaluated too.
          NumericValue val1 = GetNumericValue(element.Parameters[0], true);
          NumericValue val2 = GetNumericValue(element.Parameters[1], true);

          if (val1 != null && val2 != null) {
            Rational result;
            if (element.Function == FunctionSymbol.Max) {
              result = Rational.Max(val1.Value, val2.Value);
            } else if (element.Function == FunctionSymbol.Min) {
              result = Rational.Min(val1.Value, val2.Value);
            } else if (element.Function == FunctionSymbol.Pow) {
              result = Rational.Pow(val1.Value, val2.Value);
            } else if (element.Function == FunctionSymbol.Log) {
              // Math.Log takes the value first and the base second, so log(a, b) is the logarithm
              // of a in base b, computed in doubles.
              result = new Rational(Math.Log(val1.Value.Value, val2.Value.Value));
            } else {
              throw new InvalidOperationException();
            }

            // An imprecise result from precise inputs is dropped, so pow(2, 1/2) stays
            // unevaluated, while an imprecise input allows an imprecise result.
            if (result.IsPrecise || !val1.Value.IsPrecise || !val2.Value.IsPrecise) {
              return new NumericValue(result, element.Location);
            }
          }
        } else if (element.Function == FunctionSymbol.Ceil || element.Function == FunctionSymbol.Floor || element.Function == FunctionSymbol.Abs || element.Function == FunctionSymbol.Sign) {
          // Rounding, absolute value and sign fold only for precise literals.
          NumericValue val = GetNumericValue(element.Parameters[0]);

          if (val != null) {
            return new NumericValue(element.Function == FunctionSymbol.Ceil ? (Rational) Rational.Ceil(val.Value) : element.Function == FunctionSymbol.Floor ? (Rational) Rational.Floor(val.Value) : element.Function == FunctionSymbol.Abs ? Rational.Abs(val.Value) : Rational.Sign(val.Value), element.Location);
          }
        } else if (element.Function == FunctionSymbol.Exp || element.Function == FunctionSymbol.Sin || element.Function == FunctionSymbol.Cos || element.Function == FunctionSymbol.Tan || element.Function == FunctionSymbol.Asin || element.Function == FunctionSymbol.Acos || element.Function == FunctionSymbol.Atan || element.Function == FunctionSymbol.Sinh || element.Function == FunctionSymbol.Cosh || element.Function == FunctionSymbol.Tanh) {
          NumericValue val = GetNumericValue(element.Parameters[0]);

          if (val != null) {
            // Transcendental functions are folded only at their exact points: exp, cos and cosh of
            // 0 give 1; sin, tan, asin, atan, sinh and tanh of 0 give 0; acos of 1 gives 0.
            if (val.Value == 0 && (element.Function == FunctionSymbol.Exp || element.Function == FunctionSymbol.Cos || element.Function == FunctionSymbol.Cosh)) {
              return new NumericValue(1, element.Location);
            } else if (val.Value == 0 && (element.Function == FunctionSymbol.Sin || element.Function == FunctionSymbol.Tan || element.Function == FunctionSymbol.Asin || element.Function == FunctionSymbol.Atan || element.Function == FunctionSymbol.Sinh || element.Function == FunctionSymbol.Tanh)) {
              return new NumericValue(0, element.Location);
            } else if (val.Value == 1 && element.Function == FunctionSymbol.Acos) {
              return new NumericValue(0, element.Location);
            }
          }
        } else if (element.Function == FunctionSymbol.Sqrt) {
          NumericValue val = GetNumericValue(element.Parameters[0]);

          if (val != null) {
            // An imprecise input has nothing exact to keep, so the root is computed in doubles.
            if (!val.Value.IsPrecise) {
              return new NumericValue(new Rational(Math.Sqrt(val.Value.Value)), element.Location);
            } else if (val.Value.IsInteger) {
              try {
                // A precise integer folds only when it is a perfect square: sqrt(49) becomes 7,
                // sqrt(50) stays. Any exception from the conversions leaves the call unchanged.
                long sqrt = (long) Math.Sqrt(val.Value.Value);
                if (sqrt * sqrt == (long) val.Value) {
                  return new NumericValue(sqrt, element.Location);
                }
              } catch {
              }
            }
          }
        }

        // Runs after literal folding fails; max(x, x) and min(x, x) become x.
        if (element.Function == FunctionSymbol.Max || element.Function == FunctionSymbol.Min) {
          if (element.Parameters[0].Equals(element.Parameters[1])) {
            return element.Parameters[0];
          } else {
            LinkedList<Expression> leavesSeen = new LinkedList<Expression>();
            // Rebuilds only when the chain holds duplicate leaves, that is when the count of leaf
            // positions exceeds the count of distinct ones.
            if (TransformMinMaxChain(element, leavesSeen) > leavesSeen.Count) {
              Expression result = null;
              // Distinct leaves are combined left-nested in first-seen order, so max(max(a,b),a)
              // becomes max(a,b).
              foreach (Expression item in leavesSeen) {
                if (result == null) {
                  result = item;
                } else {
                  result = new FunctionCall(element.Function, new Expression[] { result, item }, element.Location);
                }
              }

              return result;
            }
          }
        }

        return element;
      }

      /// <summary>
      /// Flattens chains of binary min and max calls into a single list of unique leaves.
      /// </summary>
      private int TransformMinMaxChain(FunctionCall element, LinkedList<Expression> leavesSeen) {
        // Counts leaf positions in a chain of calls to the same function, adding each distinct
        // leaf to leavesSeen by Equals.
        int numBefore = 0;
        FunctionCall left = element.Parameters[0] as FunctionCall;
        FunctionCall right = element.Parameters[1] as FunctionCall;
        // A nested call to another function, such as min inside max, counts as a leaf and is not
        // flattened.
        if (left != null && left.Function != element.Function) {
          left = null;
        }
        if (right != null && right.Function != element.Function) {
          right = null;
        }

        if (left != null && right != null) {
          numBefore += TransformMinMaxChain(left, leavesSeen);
          numBefore += TransformMinMaxChain(right, leavesSeen);
        } else if (left == null && right == null) {
          // Both operands are leaves; two positions are counted even when one is already seen.
          if (!leavesSeen.Contains(element.Parameters[0])) {
            leavesSeen.AddLast(element.Parameters[0]);
          }
          if (!leavesSeen.Contains(element.Parameters[1])) {
            leavesSeen.AddLast(element.Parameters[1]);
          }

          numBefore += 2;
        } else if (left != null) {
          // The left side is walked before the right leaf is added, so leaves keep their
          // left-to-right order. For max(max(a,b),a) this returns 1 + 2 = 3, with leaves [a, b].
          numBefore += 1 + TransformMinMaxChain(left, leavesSeen);
          if (!leavesSeen.Contains(element.Parameters[1])) {
            leavesSeen.AddLast(element.Parameters[1]);
          }
        } else if (right != null) {
          if (!leavesSeen.Contains(element.Parameters[0])) {
            leavesSeen.AddLast(element.Parameters[0]);
          }
          numBefore += 1 + TransformMinMaxChain(right, leavesSeen);
        }

        // The caller compares this count with leavesSeen.Count to detect duplicates.
        return numBefore;
      }

      protected internal override Expression Transform(SamplingExpression element) {
        // A uniform draw whose two bounds are equal can only yield that bound.
        if (element.Distribution == ProbabilityDistributionSymbol.DiscreteUniform || element.Distribution == ProbabilityDistributionSymbol.Uniform) {
          if (element.Parameters.Length == 2 && element.Parameters[0].Equals(element.Parameters[1])) {
            return element.Parameters[0];
          }
        } else if (element.Distribution == ProbabilityDistributionSymbol.Geometric) {
          // Geometric with parameter 1 or 0 is replaced by the literal 0.
          if (element.Parameters.Length == 1) {
            if (element.Parameters[0].Equals(NumericValue.One) || element.Parameters[0].Equals(NumericValue.Zero)) {
              return new NumericValue(0, element.Parameters[0].Location);
            }
          }
        }

        return element;
      }

      protected internal override Expression Transform(IntegerCast element) {
        // A cast of an expression that is already integer-typed is dropped.
        if (IntegerType.Instance.IsAssignableFrom(element.Expression.Type)) {
          return element.Expression;
        }

        NumericValue val = element.Expression as NumericValue;
        if (val != null) {
          if (val.Value.IsInteger) {
            return val;
          } else {
            // A non-integer literal is converted through the Rational-to-long cast and wrapped
            // again as a literal.
            return new NumericValue((Rational) (long) val.Value, element.Location);
          }
        }

        return element;
      }
    }
  }
}
