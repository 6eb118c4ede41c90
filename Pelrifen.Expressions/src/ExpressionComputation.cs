/*
 * Computes a TResult from an expression tree, passing a caller-supplied state along. Dispatch
 * calls the element's Accept, which calls back the Compute overload for the element's kind. Each
 * default overload casts the element to a broader category and calls that overload, climbing until
 * Compute(Expression), which throws NotImplementedException. A subclass overrides at whatever
 * level of this ladder suits it, and any kind it leaves uncovered fails at the top. The default
 * overloads pass the state unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Expressions
{
  public abstract class ExpressionComputation<TState, TResult>
  {
    protected TResult Dispatch(Expression element, TState state)
    {
      // The overload chosen depends on the element's runtime kind through Accept, not on this
      // call's static type.
      return element.Accept<TState, TResult>(this, state);
    }

    protected IEnumerable<TResult> Dispatch(IEnumerable<Expression> elements, TState state)
    {
      // Select is lazy, so no Compute runs until the result is enumerated, and enumerating it
      // twice computes twice; every element receives the same state object.
      return elements.Select(element => element.Accept<TState, TResult>(this, state));
    }

    /// <summary>
    /// This is the top of every chain, so a subclass must override it or a more specific overload
    /// for each kind it can meet.
    /// </summary>
    protected internal virtual TResult Compute(Expression element, TState state)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Always and Eventually climb through UnaryPathOperator, then PathOperator, then Expression.
    /// </summary>
    protected internal virtual TResult Compute(Always element, TState state)
    {
      return Compute((UnaryPathOperator)element, state);
    }

    /// <summary>
    /// Until, WeakUntil and Release share this level before reaching PathOperator.
    /// </summary>
    protected internal virtual TResult Compute(BinaryPathOperator element, TState state)
    {
      return Compute((PathOperator)element, state);
    }

    /// <summary>
    /// Deadlock, initial and timelock predicates all pass through StatePredicate, so one override
    /// there covers all three.
    /// </summary>
    protected internal virtual TResult Compute(DeadlockStatePredicate element, TState state)
    {
      return Compute((StatePredicate)element, state);
    }

    protected internal virtual TResult Compute(Eventually element, TState state)
    {
      return Compute((UnaryPathOperator)element, state);
    }

    /// <summary>
    /// ExistsPath and ForAllPaths climb through BooleanUnaryOperator and UnaryOperator, not
    /// PathOperator, so a PathOperator override never sees them.
    /// </summary>
    protected internal virtual TResult Compute(ExistsPath element, TState state)
    {
      return Compute((BooleanUnaryOperator)element, state);
    }

    /// <summary>
    /// ExpectedValue goes straight to Expression, while its minimum and maximum forms pass through
    /// it first.
    /// </summary>
    protected internal virtual TResult Compute(ExpectedValue element, TState state)
    {
      return Compute((Expression)element, state);
    }

    protected internal virtual TResult Compute(ForAllPaths element, TState state)
    {
      return Compute((BooleanUnaryOperator)element, state);
    }

    protected internal virtual TResult Compute(InitialStatePredicate element, TState state)
    {
      return Compute((StatePredicate)element, state);
    }

    protected internal virtual TResult Compute(MaximumExpectedValue element, TState state)
    {
      return Compute((ExpectedValue)element, state);
    }

    /// <summary>
    /// Both probability bounds go through ProbabilityValue, which climbs via UnaryOperator rather
    /// than straight to Expression.
    /// </summary>
    protected internal virtual TResult Compute(MaximumProbabilityValue element, TState state)
    {
      return Compute((ProbabilityValue)element, state);
    }

    /// <summary>
    /// Both steady-state bounds meet at SteadyStateValue, which then goes straight to Expression.
    /// </summary>
    protected internal virtual TResult Compute(MaximumSteadyStateValue element, TState state)
    {
      return Compute((SteadyStateValue)element, state);
    }

    protected internal virtual TResult Compute(MinimumExpectedValue element, TState state)
    {
      return Compute((ExpectedValue)element, state);
    }

    protected internal virtual TResult Compute(MinimumProbabilityValue element, TState state)
    {
      return Compute((ProbabilityValue)element, state);
    }

    protected internal virtual TResult Compute(MinimumSteadyStateValue element, TState state)
    {
      return Compute((SteadyStateValue)element, state);
    }

    /// <summary>
    /// Multiplication, like Addition, Subtraction, Division and Modulo, climbs through
    /// NumericBinaryOperator to BinaryOperator.
    /// </summary>
    protected internal virtual TResult Compute(Multiplication element, TState state)
    {
      return Compute((NumericBinaryOperator)element, state);
    }

    protected internal virtual TResult Compute(PathOperator element, TState state)
    {
      return Compute((Expression)element, state);
    }

    protected internal virtual TResult Compute(ProbabilityValue element, TState state)
    {
      return Compute((UnaryOperator)element, state);
    }

    /// <summary>
    /// PropertyFilter has no intermediate category.
    /// </summary>
    protected internal virtual TResult Compute(PropertyFilter element, TState state)
    {
      return Compute((Expression)element, state);
    }

    protected internal virtual TResult Compute(Release element, TState state)
    {
      return Compute((BinaryPathOperator)element, state);
    }

    protected internal virtual TResult Compute(StatePredicate element, TState state)
    {
      return Compute((Expression)element, state);
    }

    protected internal virtual TResult Compute(SteadyStateValue element, TState state)
    {
      return Compute((Expression)element, state);
    }

    protected internal virtual TResult Compute(TimelockStatePredicate element, TState state)
    {
      return Compute((StatePredicate)element, state);
    }

    protected internal virtual TResult Compute(UnaryPathOperator element, TState state)
    {
      return Compute((PathOperator)element, state);
    }

    protected internal virtual TResult Compute(Until element, TState state)
    {
      return Compute((BinaryPathOperator)element, state);
    }

    protected internal virtual TResult Compute(WeakUntil element, TState state)
    {
      return Compute((BinaryPathOperator)element, state);
    }

    protected internal virtual TResult Compute(Addition element, TState state)
    {
      return Compute((NumericBinaryOperator)element, state);
    }

    /// <summary>
    /// Array, option and datatype accesses, their literal values and VariableReference all pass
    /// through LValue, whereas numeric and boolean literals go straight to Expression.
    /// </summary>
    protected internal virtual TResult Compute(ArrayAccess element, TState state)
    {
      return Compute((LValue)element, state);
    }

    /// <summary>
    /// ArrayConstructor skips LValue, unlike ArrayValue.
    /// </summary>
    protected internal virtual TResult Compute(ArrayConstructor element, TState state)
    {
      return Compute((Expression)element, state);
    }

    protected internal virtual TResult Compute(ArrayValue element, TState state)
    {
      return Compute((LValue)element, state);
    }

    /// <summary>
    /// Boolean, numeric and comparison binary operators all meet here, so an override at this level
    /// sees every binary kind.
    /// </summary>
    protected internal virtual TResult Compute(BinaryOperator element, TState state)
    {
      return Compute((Expression)element, state);
    }

    protected internal virtual TResult Compute(BooleanAnd element, TState state)
    {
      return Compute((BooleanBinaryOperator)element, state);
    }

    protected internal virtual TResult Compute(BooleanBinaryOperator element, TState state)
    {
      return Compute((BinaryOperator)element, state);
    }

    /// <summary>
    /// BooleanNot shares BooleanUnaryOperator with the two path quantifiers.
    /// </summary>
    protected internal virtual TResult Compute(BooleanNot element, TState state)
    {
      return Compute((BooleanUnaryOperator)element, state);
    }

    protected internal virtual TResult Compute(BooleanOr element, TState state)
    {
      return Compute((BooleanBinaryOperator)element, state);
    }

    protected internal virtual TResult Compute(BooleanUnaryOperator element, TState state)
    {
      return Compute((UnaryOperator)element, state);
    }

    protected internal virtual TResult Compute(BooleanValue element, TState state)
    {
      return Compute((Expression)element, state);
    }
    
    protected internal virtual TResult Compute(ConstantValue element, TState state)
    {
      return Compute((Expression)element, state);
    }

    /// <summary>
    /// IntegerCast and UnaryMinus climb through UnaryOperator, as do the boolean unary operators
    /// and ProbabilityValue.
    /// </summary>
    protected internal virtual TResult Compute(IntegerCast element, TState state)
    {
      return Compute((UnaryOperator)element, state);
    }

    /// <summary>
    /// Choice has no intermediate category.
    /// </summary>
    protected internal virtual TResult Compute(Choice element, TState state)
    {
      return Compute((Expression)element, state);
    }

    protected internal virtual TResult Compute(Comparison element, TState state)
    {
      return Compute((BinaryOperator)element, state);
    }

    protected internal virtual TResult Compute(ConstantReference element, TState state)
    {
      return Compute((Expression)element, state);
    }

    protected internal virtual TResult Compute(Derivative element, TState state)
    {
      return Compute((Expression)element, state);
    }

    protected internal virtual TResult Compute(Division element, TState state)
    {
      return Compute((NumericBinaryOperator)element, state);
    }

    protected internal virtual TResult Compute(EmptyOption element, TState state)
    {
      return Compute((Expression)element, state);
    }

    /// <summary>
    /// Equal and NotEqual climb four levels: EqualityComparison, Comparison, BinaryOperator,
    /// Expression.
    /// </summary>
    protected internal virtual TResult Compute(Equal element, TState state)
    {
      return Compute((EqualityComparison)element, state);
    }

    protected internal virtual TResult Compute(EqualityComparison element, TState state)
    {
      return Compute((Comparison)element, state);
    }

    protected internal virtual TResult Compute(FunctionCall element, TState state)
    {
      return Compute((Expression)element, state);
    }

    /// <summary>
    /// The four ordering comparisons share NumericalComparison before reaching Comparison alongside
    /// the equality tests.
    /// </summary>
    protected internal virtual TResult Compute(GreaterThan element, TState state)
    {
      return Compute((NumericalComparison)element, state);
    }

    protected internal virtual TResult Compute(GreaterThanOrEqual element, TState state)
    {
      return Compute((NumericalComparison)element, state);
    }

    protected internal virtual TResult Compute(LessThan element, TState state)
    {
      return Compute((NumericalComparison)element, state);
    }

    protected internal virtual TResult Compute(LessThanOrEqual element, TState state)
    {
      return Compute((NumericalComparison)element, state);
    }

    protected internal virtual TResult Compute(LValue element, TState state)
    {
      return Compute((Expression)element, state);
    }

    protected internal virtual TResult Compute(Modulo element, TState state)
    {
      return Compute((NumericBinaryOperator)element, state);
    }

    protected internal virtual TResult Compute(NamedExpression element, TState state)
    {
      return Compute((Expression)element, state);
    }

    /// <summary>
    /// Nondeterministic and SamplingExpression each go straight to Expression.
    /// </summary>
    protected internal virtual TResult Compute(Nondeterministic element, TState state)
    {
      return Compute((Expression)element, state);
    }

    protected internal virtual TResult Compute(NotEqual element, TState state)
    {
      return Compute((EqualityComparison)element, state);
    }

    protected internal virtual TResult Compute(NumericalComparison element, TState state)
    {
      return Compute((Comparison)element, state);
    }

    protected internal virtual TResult Compute(NumericBinaryOperator element, TState state)
    {
      return Compute((BinaryOperator)element, state);
    }

    protected internal virtual TResult Compute(NumericValue element, TState state)
    {
      return Compute((Expression)element, state);
    }

    protected internal virtual TResult Compute(OptionAccess element, TState state)
    {
      return Compute((LValue)element, state);
    }

    protected internal virtual TResult Compute(OptionValue element, TState state)
    {
      return Compute((LValue)element, state);
    }

    protected internal virtual TResult Compute(SamplingExpression element, TState state)
    {
      return Compute((Expression)element, state);
    }

    protected internal virtual TResult Compute(DatatypeAccess element, TState state)
    {
      return Compute((LValue)element, state);
    }

    protected internal virtual TResult Compute(DatatypeValue element, TState state)
    {
      return Compute((LValue)element, state);
    }

    protected internal virtual TResult Compute(Subtraction element, TState state)
    {
      return Compute((NumericBinaryOperator)element, state);
    }

    protected internal virtual TResult Compute(UnaryMinus element, TState state)
    {
      return Compute((UnaryOperator)element, state);
    }

    protected internal virtual TResult Compute(UnaryOperator element, TState state)
    {
      return Compute((Expression)element, state);
    }

    protected internal virtual TResult Compute(VariableReference element, TState state)
    {
      return Compute((LValue)element, state);
    }
  }
}
