/*
 * Decides whether an assignment or initial value sets a clock variable and, if it does, builds a
 * ClockReset holding the clock and the interval its new value lies in. The two shorter Parse
 * overloads reduce their input to a left-hand LValue and a right-hand Expression, then call the
 * main Parse. The main Parse runs its checks in a fixed order and reports each failure through the
 * error handler before returning false. A true result with a null reset means the target is not a
 * clock, so callers must check reset as well as the return value.
 */
using Pelrifen.Modularity;
using System;

namespace Pelrifen.Expressions
{
  public sealed class ClockReset
  {
    public VariableSymbol Clock { get; }
    public ExpressionInterval Value { get; }
    public bool IsSamplingReset { get; }

    public ClockReset(VariableSymbol clock, ExpressionInterval value)
    {
      if (clock == null) throw new ArgumentNullException("clock");

      this.Clock = clock;
      this.Value = value;
      // A reset counts as sampling when either bound carries the ContainsSampling flag. A missing
      // bound is skipped, so an interval with only one bound is judged by that bound alone.
      this.IsSamplingReset = (value.Lower != null && (value.Lower.ExpressionClass & ExpressionClasses.ContainsSampling) == ExpressionClasses.ContainsSampling) ||
                             (value.Upper != null && (value.Upper.ExpressionClass & ExpressionClasses.ContainsSampling) == ExpressionClasses.ContainsSampling);
    }

    public static bool Parse(VariableSymbol sym, Expression rhs, out ClockReset reset, ComponentErrorHandler ceh = null, bool allowNonZeroReset = true, bool allowNondeterministicReset = false, bool allowSamplingReset = false)
    {
      // The reference takes the symbol's own location and falls back to the right-hand side's
      // location when the symbol has none.
      return Parse(new VariableReference(sym, sym.Location ?? rhs.Location), rhs, out reset, ceh, allowNonZeroReset, allowNondeterministicReset, allowSamplingReset);
    }

    public static bool Parse(Assignment assgn, out ClockReset reset, ComponentErrorHandler ceh = null, bool allowNonZeroReset = true, bool allowNondeterministicReset = false, bool allowSamplingReset = false)
    {
      return Parse(assgn.Left, assgn.Right, out reset, ceh, allowNonZeroReset, allowNondeterministicReset, allowSamplingReset);
    }

    public static bool Parse(LValue lhs, Expression rhs, out ClockReset reset, ComponentErrorHandler ceh = null, bool allowNonZeroReset = true, bool allowNondeterministicReset = false, bool allowSamplingReset = false)
    {
      reset = default(ClockReset);

      // Without a handler, every reported error is thrown as ErrorException, so with the default
      // handler the false returns below are never reached.
      if (ceh == null)
      {
        ceh = delegate(string id, string message, Severity severity, ILocation location)
              {
                throw new ErrorException(id, message, location);
              };
      }

      // This is checked before the target is examined, so a clock on the right side is rejected
      // even when the target is an ordinary variable.
      if (rhs != null && (rhs.ExpressionClass & ExpressionClasses.ContainsClockVariable) == ExpressionClasses.ContainsClockVariable)
      {
        ceh(String.Empty, "Clocks cannot appear on the right-hand side of an assignment.", Severity.Error, rhs.Location);
        return false;
      }

      VariableReference vr = lhs as VariableReference;
      // Anything other than a direct reference to a clock-typed variable is not a reset. It still
      // fails if its expression class flags a clock inside it; otherwise it succeeds with reset
      // left null.
      if (vr == null || ClockType.Instance.Equals(vr.Variable.Type) == false)
      {
        if ((lhs.ExpressionClass & ExpressionClasses.ContainsClockVariable) == ExpressionClasses.ContainsClockVariable)
        {
          ceh(String.Empty, "Clocks cannot appear here.", Severity.Error, lhs.Location);
          return false;
        }
        else
        {
          return true;
        }
      }

      // This is only reached for clock targets, because a null right side is accepted for ordinary
      // variables above.
      if (rhs == null)
      {
        ceh(String.Empty, "Invalid clock reset or initial value for clock variable.", Severity.Error, lhs.Location);
        return false;
      }

      if ((rhs.ExpressionClass & ExpressionClasses.ContainsContinuousVariable) == ExpressionClasses.ContainsContinuousVariable)
      {
        ceh(String.Empty, "Clocks cannot appear on the right-hand side of an assignment.", Severity.Error, rhs.Location);
        return false;
      }

      // When only zero resets are allowed, this check alone decides the result, so the
      // nondeterminism and sampling flags are never consulted.
      if (allowNonZeroReset == false)
      {
        if (NumericValue.Zero.Equals(rhs))
        {
          reset = new ClockReset(vr.Variable, new ExpressionInterval(rhs));
          return true;
        }
        else
        {
          ceh(String.Empty, "Clocks can only be set to zero.", Severity.Error, rhs.Location);
          return false;
        }
      }

      bool hasNondeterminism = (rhs.ExpressionClass & ExpressionClasses.ContainsNondeterminism) == ExpressionClasses.ContainsNondeterminism;
      if (allowNondeterministicReset == false && hasNondeterminism)
      {
        ceh(String.Empty, "Nondeterministic clock resets are not allowed.", Severity.Error, rhs.Location);
        return false;
      }

      bool hasSampling = (rhs.ExpressionClass & ExpressionClasses.ContainsSampling)  == ExpressionClasses.ContainsSampling;
      if (allowSamplingReset == false && hasSampling)
      {
        ceh(String.Empty, "Sampling expressions in clock resets are not allowed.", Severity.Error, rhs.Location);
        return false;
      }

      // A nondeterministic value must itself be a Nondeterministic expression that forms an
      // interval, so nondeterminism nested inside a larger expression fails here.
      if (hasNondeterminism)
      {
        Nondeterministic nd = rhs as Nondeterministic;
        ExpressionInterval interval;
        if (nd == null || nd.IsInterval(out interval) == false)
        {
          ceh(String.Empty, "Invalid nondeterministic clock reset.", Severity.Error, rhs.Location);
          return false;
        }

        reset = new ClockReset(vr.Variable, interval);
        return true;
      }
      else
      {
        reset = new ClockReset(vr.Variable, new ExpressionInterval(rhs));
        return true;
      }
    }
  }
}
