#region Namespaces

using System;
using System.Globalization;
using System.Reflection.Emit;

using Pelrifen.Expressions;
using Pelrifen.Modularity;

#endregion

namespace Pelrifen.Exploration.Compiled {
  /// <summary>
  /// A compiler for clock constraints.
  /// </summary>
  /// <remarks>
  /// <para>Compiles <see cref="ClockConstraint"/>s.</para>
  /// </remarks>
  internal sealed class TimeConstraintCompiler {

    /// <summary>
    /// Creates a new unique instance of <see cref="TimeConstraintCompiler"/>.
    /// </summary>
    private TimeConstraintCompiler() {
      
    }

    /// <summary>
    /// A shared instance of <see cref="TimeConstraintCompiler"/>.
    /// </summary>
    internal static readonly TimeConstraintCompiler Instance = new TimeConstraintCompiler();

    /// <summary>
    /// An additional state object for <see cref="TimeConstraintCompiler"/>.
    /// </summary>
    internal sealed class State : ExpressionCompiler.State {

      /// <summary>
      /// Emits the code that pushes the time constraint to be restricted. Every restriction emits
      /// it first, so swapping the delegate redirects all results.
      /// </summary>
      public readonly Action<ILGenerator> PushTimeConstraintAddress;

      /// <summary>
      /// Gets the type of the time constraint.
      /// </summary>
      public readonly Type TimeConstraintType;

      /// <summary>
      /// Creates a new intance of <see cref="TimeConstraintCompiler.State"/>.
      /// </summary>
      /// <param name="compiledState"></param>
      /// <param name="compilationState"></param>
      /// <param name="pushTimeConstraintAddress"></param>
      /// <param name="timeConstraintType"></param>
      private State(CompiledState compiledState, CompilationState compilationState, Action<ILGenerator> pushTimeConstraintAddress, Type timeConstraintType)
          : base(compiledState, compilationState, true) {
        // Takes the time constraint type as given, so a copy never re-reads the configuration.
        this.PushTimeConstraintAddress = pushTimeConstraintAddress;
        this.TimeConstraintType = timeConstraintType;
      }

      /// <summary>
      /// Creates a new instance of <see cref="TimeConstraintCompiler.State"/>.
      /// </summary>
      /// <param name="compiledState"></param>
      /// <param name="compilationState"></param>
      /// <param name="pushTimeConstraintAddress"></param>
      public State(CompiledState compiledState, CompilationState compilationState, Action<ILGenerator> pushTimeConstraintAddress)
          : base(compiledState, compilationState, true) {
        this.PushTimeConstraintAddress = pushTimeConstraintAddress;
        // Regions use integer interval sets, zones use difference-bound matrices, and every other
        // time type uses double interval sets.
        switch (compiledState.Configuration.TimeType) {
          case ExplorationTimeType.Regions:
            this.TimeConstraintType = typeof(Int32IntervalSet);
            break;
          case ExplorationTimeType.Zones:
            this.TimeConstraintType = typeof(DifferenceBoundMatrix);
            break;
          default:
            this.TimeConstraintType = typeof(DoubleIntervalSet);
            break;
        }
      }

      /// <summary>
      /// Makes a copy of the compilastion state, but with a different value for <see cref="TimeConstraintCompiler.State.PushTimeConstraintAddress"/>.
      /// </summary>
      /// <param name="pushTimeConstraintAddress"></param>
      /// <returns></returns>
      public State ForTimeConstraint(Action<ILGenerator> pushTimeConstraintAddress) {
        // The copy shares the compiled state and compilation, so code still goes into the same IL
        // stream; only the restriction target changes.
        return new State(this.CompiledState, this.Compilation, pushTimeConstraintAddress, this.TimeConstraintType);
      }

    }

    /// <summary>
    /// Compiles a clock constraint as identified by an arbitrary expression.
    /// </summary>
    /// <param name="element"></param>
    /// <param name="state"></param>
    /// <param name="compilationState"></param>
    /// <param name="pushTimeConstraintAddress"></param>
    internal void Compile(Expression element, CompiledState state, CompilationState compilationState, Action<ILGenerator> pushTimeConstraintAddress) {
      // Real-valued parsing is requested only for the Real time type. A null result becomes a
      // compile-time error at the expression's location.
      ClockConstraint cc = ClockConstraint.Parse(element, state.Configuration.TimeType == ExplorationTimeType.Real);
      if (cc == null) throw new ErrorException(String.Empty, "Invalid clock constraint.", element.Location);
      State userState = new State(state, compilationState, pushTimeConstraintAddress);
      ILGenerator ilgen = userState.Compilation.ILGen;
      Label? endLabel = null;
      // Here the clock-free part acts as a disjunct: when it is constant true, no clock
      // restriction is emitted at all.
      if (BooleanValue.True.Equals(cc.ClockFreeConstraint)) {
        return;
      }
      if (!BooleanValue.False.Equals(cc.ClockFreeConstraint)) {
        endLabel = ilgen.DefineLabel();
        ExpressionCompiler.Instance.Compile(cc.ClockFreeConstraint, state, userState.Compilation, null, true);
        // If the clock-free part holds at runtime, all clock restrictions below are skipped.
        ilgen.Emit(OpCodes.Brtrue, endLabel.Value);
      }
      // With no clock disjuncts, only the clock-free part could have held, so the constraint
      // becomes empty.
      if (cc.ClockConstraints.Length == 0) {
        userState.PushTimeConstraintAddress(ilgen);
        ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("MakeEmpty", Type.EmptyTypes));
      } else if (cc.ClockConstraints.Length == 1) {
        CompileConjunction(cc.ClockConstraints[0], userState);
      } else { // The clock constraint is a disjunction with more than one conjunction.
        // More than 256 disjuncts are rejected at compile time; the count in the message uses
        // invariant formatting.
        if (cc.ClockConstraints.Length > 256) throw new ErrorException(String.Empty, "A disjunctive clock constraint is too complex (expands to " + cc.ClockConstraints.Length.ToString(CultureInfo.InvariantCulture) + " individual clock constraints).", element.Location);
        // universalTc receives each conjunction's result, and resultTc accumulates their union.
        LocalBuilder universalTc = ilgen.DeclareLocal(userState.TimeConstraintType);
        LocalBuilder resultTc = ilgen.DeclareLocal(userState.TimeConstraintType);
        for (int i = 0; i < cc.ClockConstraints.Length; i++) {
          // Initialize the time constraint to be "universal" (all possible clock values).
          if (userState.TimeConstraintType.Equals(typeof(DifferenceBoundMatrix))) { // DBM type.
            // The first conjunction's matrix is copied into resultTc, so the second one gets a
            // freshly allocated matrix instead of being built in the storage resultTc now holds.
            // From the third on, universalTc is no longer the one in resultTc and is reset in
            // place.
            if (i <= 1) { // Create a new "universal" time constraint.
              ilgen.Emit(OpCodes.Ldc_I4, state.ClockVariables.Count);
              ilgen.Emit(OpCodes.Ldc_I4, 1); // InitialDBMValue.PositiveUniversal
              ilgen.Emit(OpCodes.Newobj, typeof(DifferenceBoundMatrix).GetConstructor(new Type[] { typeof(int), typeof(InitialDBMValue) }));
              ilgen.Emit(OpCodes.Stloc, universalTc);
            } else { // The universal time constraint has previously been initialized (the locat variable should still be valid).
              ilgen.Emit(userState.TimeConstraintType.IsValueType ? OpCodes.Ldloca : OpCodes.Ldloc, universalTc);
              ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("MakePositiveUniversal", Type.EmptyTypes));
            }
          } else {
            ilgen.Emit(userState.TimeConstraintType.IsValueType ? OpCodes.Ldloca : OpCodes.Ldloc, universalTc);
            ilgen.Emit(OpCodes.Call, typeof(RuntimeLibrary).GetMethod("InitializeToPositiveUniversal", new Type[] { userState.TimeConstraintType.MakeByRefType() }));
          }
          // Compile the current conjunction, storing the results in the universal constraint.
          CompileConjunction(cc.ClockConstraints[i], userState.ForTimeConstraint(delegate(ILGenerator ilg) {
            // Redirects every restriction of this conjunction to universalTc instead of the
            // caller's constraint.
            ilg.Emit(userState.TimeConstraintType.IsValueType ? OpCodes.Ldloca : OpCodes.Ldloc, universalTc);
          }));
          // Take the union of all conjunctions.
          if (i == 0) { // Just use the first compiled conjunction (union with empty is the conjunction).
            // The first conjunction is taken as the union so far, without a union call.
            ilgen.Emit(OpCodes.Ldloc, universalTc);
            ilgen.Emit(OpCodes.Stloc, resultTc);
          } else { // Use a union.
            ilgen.Emit(userState.TimeConstraintType.IsValueType ? OpCodes.Ldloca : OpCodes.Ldloc, resultTc);
            ilgen.Emit(typeof(DifferenceBoundMatrix).Equals(userState.TimeConstraintType) ? OpCodes.Ldloca : OpCodes.Ldloc, universalTc);
            ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("UnionWith", new Type[] { userState.TimeConstraintType }));
          }
        }
        // Merge the result with the accumulated time constraint.
        pushTimeConstraintAddress(ilgen);
        ilgen.Emit(typeof(DifferenceBoundMatrix).Equals(userState.TimeConstraintType) ? OpCodes.Ldloca : OpCodes.Ldloc, resultTc);
        ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("IntersectWith", new Type[] { userState.TimeConstraintType }));
        // For reference types, dispose the temporary variables to prevent memory leaks.
        if (typeof(IDisposable).IsAssignableFrom(userState.TimeConstraintType)) {
          ilgen.Emit(userState.TimeConstraintType.IsValueType ? OpCodes.Ldloca : OpCodes.Ldloc, resultTc);
          ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("Dispose", Type.EmptyTypes));
          ilgen.Emit(userState.TimeConstraintType.IsValueType ? OpCodes.Ldloca : OpCodes.Ldloc, universalTc);
          ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("Dispose", Type.EmptyTypes));
        }
      }
      // Target of the branch taken when the clock-free part holds at runtime.
      if (endLabel != null) ilgen.MarkLabel(endLabel.Value);
    }

    /// <summary>
    /// Compiles a conjunction of <see cref="AtomicClockConstraint"/>s.
    /// </summary>
    /// <param name="ccc"></param>
    /// <param name="userState"></param>
    private void CompileConjunction(ConvexClockConstraint ccc, State userState) {
      CompiledState state = userState.CompiledState;
      ILGenerator ilgen = userState.Compilation.ILGen;
      Label? endLabel = null;
      // Inside a conjunction the clock-free part is a conjunct: constant false empties the
      // constraint and skips the atomic constraints.
      if (BooleanValue.False.Equals(ccc.ClockFreeConstraint)) {
        // The clock-free part of the clock constraint is always false.
        userState.PushTimeConstraintAddress(ilgen);
        ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("MakeEmpty", Type.EmptyTypes));
        return;
      } else {
        if (!BooleanValue.True.Equals(ccc.ClockFreeConstraint)) {
          // Only compile the clock-free expression if its value is not known at compile time.
          endLabel = ilgen.DefineLabel();
          Label falseLabel = ilgen.DefineLabel();
          ExpressionCompiler.Instance.Compile(ccc.ClockFreeConstraint, state, userState.Compilation, null, true);
          // When the clock-free part holds, execution continues with the atomic constraints;
          // otherwise the constraint is emptied and they are skipped.
          ilgen.Emit(OpCodes.Brtrue_S, falseLabel);
          userState.PushTimeConstraintAddress(ilgen);
          ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("MakeEmpty", Type.EmptyTypes));
          ilgen.Emit(OpCodes.Br, endLabel.Value);
          ilgen.MarkLabel(falseLabel);
        }
      }
      // Compile each atomic clock constraint in succession to intersect them.
      foreach (AtomicClockConstraint acc in ccc.ClockConstraints) {
        // Each atomic constraint restricts the same target in turn, which yields their
        // intersection.
        CompileAtomic(acc, userState);
      }
      if (endLabel != null) ilgen.MarkLabel(endLabel.Value);
    }

    /// <summary>
    /// Compiles an atomic clock constraint.
    /// </summary>
    /// <param name="acc"></param>
    /// <param name="userState"></param>
    private void CompileAtomic(AtomicClockConstraint acc, State userState) {
      // Here the clock-free part is a disjunct of the comparison: constant true leaves the
      // constraint untouched, and constant false leaves only the comparison.
      if (BooleanValue.True.Equals(acc.ClockFreeConstraint)) return;
      if (BooleanValue.False.Equals(acc.ClockFreeConstraint)) {
        CompileComparison(acc, userState);
        return;
      }
      CompiledState state = userState.CompiledState;
      ILGenerator ilgen = userState.Compilation.ILGen;
      ExpressionCompiler.Instance.Compile(acc.ClockFreeConstraint, state, userState.Compilation, null, true);
      Label falseLabel = ilgen.DefineLabel();
      // The comparison runs only on the path where the clock-free part evaluates to false.
      ilgen.Emit(OpCodes.Brtrue, falseLabel);
      CompileComparison(acc, userState);
      ilgen.MarkLabel(falseLabel);
    }

    /// <summary>
    /// Compiles the clock-dependent part of an atomic clock constraint.
    /// </summary>
    /// <param name="acc"></param>
    /// <param name="userState"></param>
    private void CompileComparison(AtomicClockConstraint acc, State userState) {
      if (userState.TimeConstraintType.Equals(typeof(DifferenceBoundMatrix))) {
        CompileComparisonForZone(acc, userState);
      } else {
        CompileComparisonForTimeConstraint(acc, userState);
      }
    }

    #region Time Constraints

    /// <summary>
    /// Compiles the clock-dependent part of an atomic clock constraint for interval-based time constraints.
    /// </summary>
    /// <param name="acc"></param>
    /// <param name="userState"></param>
    private static void CompileComparisonForTimeConstraint(AtomicClockConstraint acc, State userState) {
      CompiledState state = userState.CompiledState;
      ILGenerator ilgen = userState.Compilation.ILGen;
      // Regions work on Int32 values and bounds; every other interval type works on double.
      Type timeValueType = state.Configuration.TimeType == ExplorationTimeType.Regions ? typeof(Int32) : typeof(double);
      Type lowerBoundType = state.Configuration.TimeType == ExplorationTimeType.Regions ? typeof(Int32LowerBound) : typeof(DoubleLowerBound);
      Type upperBoundType = state.Configuration.TimeType == ExplorationTimeType.Regions ? typeof(Int32UpperBound) : typeof(DoubleUpperBound);
      Type intervalType = state.Configuration.TimeType == ExplorationTimeType.Regions ? typeof(Int32Interval) : typeof(DoubleInterval);
      if (acc.ClockTwo == null) {
        // One-clock constraint (equivalent to: 0 <= c - f <= a, where f is the value of the clock-free expression and a is a positive rational value).
        userState.PushTimeConstraintAddress(ilgen);
        // The value is requested as Int32 for regions and as double otherwise; a double result in
        // regions must pass the integer check.
        Type expressionType = ExpressionCompiler.Instance.Compile(acc.Value, state, userState.Compilation, state.Configuration.TimeType == ExplorationTimeType.Regions ? typeof(Int32) : typeof(double), true);
        if (state.Configuration.TimeType == ExplorationTimeType.Regions) {
          if (typeof(double).Equals(expressionType)) {
            // Deal with double to Int32 conversion.
            GenerateCheckedDoubleToInteger(ilgen);
          }
          userState.CompiledState.GenerateLoadRegion(ilgen, userState.Compilation.PushStateVariableAddress, true);
          ilgen.Emit(OpCodes.Call, typeof(Region).GetProperty("Denominator").GetGetMethod());
          // Region values are scaled by Denominator, so f is brought to the same scale before
          // subtracting. With Denominator 2, f = 3 and a scaled clock value of 4, the bound is 3 *
          // 2 - 4 = 2. Both operations throw OverflowException instead of wrapping.
          ilgen.Emit(OpCodes.Mul_Ovf);
          userState.CompiledState.GenerateLoadRegion(ilgen, userState.Compilation.PushStateVariableAddress, true);
          // Index of the clock inside the region, taken from the clock variable map.
          ilgen.Emit(OpCodes.Ldc_I4, state.ClockVariables[acc.ClockOne.Variable]);
          ilgen.Emit(OpCodes.Call, typeof(Region).GetMethod("GetScaledValue"));
          ilgen.Emit(OpCodes.Sub_Ovf);
        } else {
          ExpressionCompiler.Instance.Compile(acc.ClockOne, state, userState.Compilation, typeof(double), true);
          ilgen.Emit(OpCodes.Sub);
        }
        if (ContinuousType.Instance.Equals(acc.ClockOne.Variable.Type)) {
          // Check for a "normal use case" where only semantically relevant time constraints are computed: Prevent computation of time constraints that that enable an infinitely-far-in-the-future discrete jump (unless the value of the expression <= 0).
          Label endLabel = ilgen.DefineLabel();
          userState.Compilation.PushStateVariableAddress(ilgen);
          ilgen.Emit(OpCodes.Ldc_I4, state.GetStateVariableIndex(userState.Compilation.Scope, acc.ClockOne.Variable));
          ilgen.Emit(OpCodes.Call, state.CompiledStateType.GetMethod("GetDerivativeValue"));
          // If the derivative is zero, we compute the time constraint: st <= f - c <= rt (intersection of two limbs: t <= [f - c] / s, where s > 0, and [f - c] / r <= t, where r < 0).
          GenerateCheckForZeroDerivative(endLabel);
          // If the derivative is positive, we compute an upper bound: st <= c - f ([c - f] / s <= t, where s > 0).
          Label negativeDerivativeLabel = ilgen.DefineLabel();
          ilgen.Emit(OpCodes.Dup);
          ilgen.Emit(OpCodes.Ldc_R8, 0.0d);
          // Compares a duplicate of the rate, so the rate itself remains on the stack for the
          // division.
          ilgen.Emit(OpCodes.Blt_S, negativeDerivativeLabel);
          // The bound is (f - c) / rate; for c <= 10 with c = 4 and rate 2 this is (10 - 4) / 2 =
          // 3, so t <= 3.
          ilgen.Emit(OpCodes.Div);
          GenerateFinalTimeConstraint(false);
          ilgen.Emit(OpCodes.Br_S, endLabel);
          // If the derivative is negative, we compute a lower bound: rt < c - f ([c - f] / r < t, where r < 0).
          ilgen.MarkLabel(negativeDerivativeLabel);
          // Dividing by a negative rate flips the comparison, hence the swapped bound types; c >=
          // 0 with c = 4 and rate -2 gives (0 - 4) / -2 = 2, so t <= 2.
          ilgen.Emit(OpCodes.Div);
          GenerateFinalTimeConstraint(true);
          ilgen.MarkLabel(endLabel);
        } else { // The clock is a discrete or hybrid time-varying type.
          // Without a division the difference f - c is the bound itself, as for a variable growing
          // at rate 1: c = 4 and c < 10 give t < 6.
          GenerateFinalTimeConstraint(false);
        }
      } else {
        // Two-clock constraint (equivalent to: 0 <= c1 - c2 - f <= a, where f is the value of the clock-free expression and a is a positive rational value).
        if (ContinuousType.Instance.Equals(acc.ClockOne.Variable.Type) || ContinuousType.Instance.Equals(acc.ClockTwo.Variable.Type)) {
          Label endLabel = ilgen.DefineLabel();
          userState.PushTimeConstraintAddress(ilgen);
          ExpressionCompiler.Instance.Compile(acc.Value, state, userState.Compilation, typeof(double), true);
          ExpressionCompiler.Instance.Compile(acc.ClockOne, state, userState.Compilation, typeof(double), true);
          ilgen.Emit(OpCodes.Sub);
          ExpressionCompiler.Instance.Compile(acc.ClockTwo, state, userState.Compilation, typeof(double), true);
          // Builds f - c1 + c2, since (c1 + r1 t) - (c2 + r2 t) op f rearranges to (r1 - r2) t op
          // f - c1 + c2.
          ilgen.Emit(OpCodes.Add);
          if (ClockType.Instance.Equals(acc.ClockOne.Variable.Type)) {
            // Variables of clock type advance at rate 1, so no derivative lookup is needed.
            ilgen.Emit(OpCodes.Ldc_R8, 1.0d);
          } else {
            userState.Compilation.PushStateVariableAddress(ilgen);
            ilgen.Emit(OpCodes.Ldc_I4, state.GetStateVariableIndex(userState.Compilation.Scope, acc.ClockOne.Variable));
            ilgen.Emit(OpCodes.Call, state.CompiledStateType.GetMethod("GetDerivativeValue"));
          }
          if (ClockType.Instance.Equals(acc.ClockTwo.Variable.Type)) {
            ilgen.Emit(OpCodes.Ldc_R8, 1.0d);
          } else {
            userState.Compilation.PushStateVariableAddress(ilgen);
            ilgen.Emit(OpCodes.Ldc_I4, state.GetStateVariableIndex(userState.Compilation.Scope, acc.ClockTwo.Variable));
            ilgen.Emit(OpCodes.Call, state.CompiledStateType.GetMethod("GetDerivativeValue"));
          }
          // Rate difference r1 - r2. With c1 = 5, c2 = 1, f = 10 and rates 1 and 0, the bound
          // becomes 6 / 1 = 6.
          ilgen.Emit(OpCodes.Sub);
          GenerateCheckForZeroDerivative(endLabel);
          // If the derivative is positive, we compute an upper bound.
          Label negativeDerivativeLabel = ilgen.DefineLabel();
          ilgen.Emit(OpCodes.Dup);
          ilgen.Emit(OpCodes.Ldc_R8, 0.0d);
          ilgen.Emit(OpCodes.Blt_S, negativeDerivativeLabel);
          ilgen.Emit(OpCodes.Div);
          GenerateFinalTimeConstraint(false);
          ilgen.Emit(OpCodes.Br_S, endLabel);
          // If the derivative is negative, we compute a lower bound.
          ilgen.MarkLabel(negativeDerivativeLabel);
          ilgen.Emit(OpCodes.Div);
          GenerateFinalTimeConstraint(true);
          ilgen.MarkLabel(endLabel);
        } else { // Both clocks are discrete or hybrid time-varying types.
          Expression ccEx = acc.ToExpression();
          // The comparison is checked only against the current values and empties the constraint
          // when false; no bound over time is derived.
          CompileExpression(ccEx, userState);
        }
      }

      // Generates code that handles a derivative of zero, jumping to the end label in that case.
      void GenerateCheckForZeroDerivative(Label endLabel) {
        // If the derivative is zero, we compute the time constraint: st <= f - c <= rt (intersection of two limbs: t <= [f - c] / s, where s > 0, and [f - c] / r <= t, where r < 0).
        Label nonZeroDerivativeLabel = ilgen.DefineLabel();
        // The stack on entry holds target, difference, rate. A zero rate means the value never
        // changes with t, so the constraint holds for every t or for none, decided by comparing
        // the difference with 0.
        ilgen.Emit(OpCodes.Dup);
        ilgen.Emit(OpCodes.Ldc_R8, 0.0d);
        ilgen.Emit(OpCodes.Ceq);
        ilgen.Emit(OpCodes.Brfalse_S, nonZeroDerivativeLabel);
        ilgen.Emit(OpCodes.Pop);
        Label skipLabel = ilgen.DefineLabel();
        ilgen.Emit(OpCodes.Ldc_R8, 0.0d);
        switch (acc.Operator) {
          // Less holds iff f - c > 0, so that case branches to the path that leaves the constraint
          // unchanged; the other operators follow the same pattern.
          case ComparisonOperator.LessThan: ilgen.Emit(OpCodes.Bgt_S, skipLabel); break;
          case ComparisonOperator.LessThanOrEqual: ilgen.Emit(OpCodes.Bge_S, skipLabel); break;
          case ComparisonOperator.GreaterThan: ilgen.Emit(OpCodes.Blt_S, skipLabel); break;
          case ComparisonOperator.GreaterThanOrEqual: ilgen.Emit(OpCodes.Ble_S, skipLabel); break;
          case ComparisonOperator.Equal: ilgen.Emit(OpCodes.Beq_S, skipLabel); break;
          case ComparisonOperator.NotEqual: ilgen.Emit(OpCodes.Ceq); ilgen.Emit(OpCodes.Brfalse_S, skipLabel); break;
        }
        // Reached when the comparison fails; the target is still on the stack and is emptied.
        ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("MakeEmpty", Type.EmptyTypes));
        ilgen.Emit(OpCodes.Br_S, endLabel);
        ilgen.MarkLabel(skipLabel);
        // Discards the target pushed before the difference, leaving the constraint unchanged.
        ilgen.Emit(OpCodes.Pop);
        ilgen.Emit(OpCodes.Br_S, endLabel);
        ilgen.MarkLabel(nonZeroDerivativeLabel);
      }

      // Generates code that restricts the time constraint by the computed bound.
      void GenerateFinalTimeConstraint(bool negativeRate = false) {
        switch (acc.Operator) {
          case ComparisonOperator.LessThan: 
            ilgen.Emit(OpCodes.Ldc_I4_0);
            // The stack holds target and bound. 0 marks a strict bound and 1 a non-strict one, and
            // a negative rate swaps the lower and upper bound types.
            ilgen.Emit(OpCodes.Newobj, (negativeRate ? lowerBoundType : upperBoundType).GetConstructor(new Type[] { timeValueType, typeof(bool) }));
            ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("Restrict", new Type[] { negativeRate ? lowerBoundType : upperBoundType }));
            break;
          case ComparisonOperator.LessThanOrEqual: 
            ilgen.Emit(OpCodes.Ldc_I4_1);
            ilgen.Emit(OpCodes.Newobj, (negativeRate ? lowerBoundType : upperBoundType).GetConstructor(new Type[] { timeValueType, typeof(bool) }));
            ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("Restrict", new Type[] { negativeRate ? lowerBoundType : upperBoundType }));
            break;
          case ComparisonOperator.GreaterThan: 
            ilgen.Emit(OpCodes.Ldc_I4_0);
            ilgen.Emit(OpCodes.Newobj, (negativeRate ? upperBoundType : lowerBoundType).GetConstructor(new Type[] { timeValueType, typeof(bool) }));
            ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("Restrict", new Type[] { negativeRate ? upperBoundType : lowerBoundType }));
            break;
          case ComparisonOperator.GreaterThanOrEqual: 
            ilgen.Emit(OpCodes.Ldc_I4_1);
            ilgen.Emit(OpCodes.Newobj, (negativeRate ? upperBoundType : lowerBoundType).GetConstructor(new Type[] { timeValueType, typeof(bool) }));
            ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("Restrict", new Type[] { negativeRate ? upperBoundType : lowerBoundType }));
            break;
          case ComparisonOperator.Equal: 
            // Equality uses the interval constructor taking a single time value and intersects
            // with it.
            ilgen.Emit(OpCodes.Newobj, intervalType.GetConstructor(new Type[] { timeValueType }));
            ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("IntersectWith", new Type[] { intervalType }));
            break;
          case ComparisonOperator.NotEqual: // Cannot reasonably deal with this type of clock constraint.
            // Thrown while generating code, not at runtime.
            throw new ErrorException(String.Empty, "Inequality comparisons in clock constraints are not supported in this configuration.", acc.Location);
        }
      }
    }

    #endregion

    #region Zones

    /// <summary>
    /// Compiles the clock-dependent part of an atomic clock constraint.
    /// </summary>
    /// <param name="acc"></param>
    /// <param name="userState"></param>
    private void CompileComparisonForZone(AtomicClockConstraint acc, State userState) {
      CompiledState state = userState.CompiledState;
      ILGenerator ilgen = userState.Compilation.ILGen;
      // Inequality is rejected at compile time for zones.
      if (acc.Operator == ComparisonOperator.NotEqual) throw new ErrorException(String.Empty, "Inequality comparisons in clock constraints are not supported with zones.", acc.Location);
      if (acc.Operator == ComparisonOperator.Equal) {
        // Equality is split into <= and >=, each restricting the same target, so the result is
        // their intersection. The clock-free part is set to false because only the comparison is
        // emitted.
        CompileComparisonForZone(new AtomicClockConstraint(BooleanValue.False, acc.ClockOne, acc.ClockTwo, ComparisonOperator.LessThanOrEqual, acc.Value, acc.Location), userState);
        CompileComparisonForZone(new AtomicClockConstraint(BooleanValue.False, acc.ClockOne, acc.ClockTwo, ComparisonOperator.GreaterThanOrEqual, acc.Value, acc.Location), userState);
        return;
      }
      if (acc.ClockTwo == null) {
        // One-clock constraint (in DBM: c >= f or c <= f).
        userState.PushTimeConstraintAddress(ilgen);
        ilgen.Emit(OpCodes.Ldc_I4, state.ClockVariables[acc.ClockOne.Variable]);
        Type valueType = ExpressionCompiler.Instance.Compile(acc.Value, state, userState.Compilation, typeof(int), true);
        // Only integer bounds are accepted for zones; any other result type is a compile-time
        // error.
        if (!typeof(int).Equals(valueType)) throw new ErrorException(String.Empty, "Encountered non-integer clock constraint.", acc.Location);
        // Flag for the bound: 0 for the strict operators < and >, 1 for <= and >=.
        ilgen.Emit(acc.Operator == ComparisonOperator.LessThan || acc.Operator == ComparisonOperator.GreaterThan ? OpCodes.Ldc_I4_0 : OpCodes.Ldc_I4_1);
        Type upperLimitType = acc.Operator == ComparisonOperator.GreaterThan || acc.Operator == ComparisonOperator.GreaterThanOrEqual ? typeof(Int32LowerBound) : typeof(Int32UpperBound);
        ilgen.Emit(OpCodes.Newobj, upperLimitType.GetConstructor(new Type[] { typeof(int), typeof(bool) }));
        string functionName = acc.Operator == ComparisonOperator.GreaterThan || acc.Operator == ComparisonOperator.GreaterThanOrEqual ? "Lower" : "Upper";
        ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("Add" + functionName + "Bound", new Type[] { typeof(int), upperLimitType }));
      } else if (acc.ClockOne.Variable == acc.ClockTwo.Variable) {
        // Two-clock constraint where each clock is the same. Valid only for all j, c_j - c_j = f, <=> 0 <= f, also known as c_j = c_j - f. The time constraint must be either totally false or totally true.
        Label endLabel = ilgen.DefineLabel();
        // c - c is always 0, so the comparison reduces to 0 op f. For c - c <= -1 that is 0 <= -1,
        // which fails and empties the constraint.
        ilgen.Emit(OpCodes.Ldc_I4_0);
        Type valueType = ExpressionCompiler.Instance.Compile(acc.Value, state, userState.Compilation, typeof(int), true);
        if (!typeof(int).Equals(valueType)) throw new ErrorException(String.Empty, "Encountered non-integer clock constraint.", acc.Location);
        if (acc.Operator == ComparisonOperator.LessThanOrEqual) ilgen.Emit(OpCodes.Ble_S, endLabel);
        else if (acc.Operator == ComparisonOperator.LessThan) ilgen.Emit(OpCodes.Blt_S, endLabel);
        else if (acc.Operator == ComparisonOperator.GreaterThanOrEqual) ilgen.Emit(OpCodes.Bge_S, endLabel);
        else if (acc.Operator == ComparisonOperator.GreaterThan) ilgen.Emit(OpCodes.Bgt_S, endLabel);
        else if (acc.Operator == ComparisonOperator.Equal) ilgen.Emit(OpCodes.Beq_S, endLabel);
        else throw new InvalidOperationException();
        // Make the time constraint false otherwise (i.e., if the comparison does not hold).
        userState.PushTimeConstraintAddress(ilgen);
        ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("MakeEmpty"));
        // End of this clock constraint.
        ilgen.MarkLabel(endLabel);
      } else { // Standard two-clock constraint (c_j - c_k <= f or c_j - c_k >= f).
        userState.PushTimeConstraintAddress(ilgen);
        ilgen.Emit(OpCodes.Ldc_I4, state.ClockVariables[acc.ClockOne.Variable]);
        ilgen.Emit(OpCodes.Ldc_I4, state.ClockVariables[acc.ClockTwo.Variable]);
        Type valueType = ExpressionCompiler.Instance.Compile(acc.Value, state, userState.Compilation, typeof(int), true);
        if (!typeof(int).Equals(valueType)) throw new ErrorException(String.Empty, "Encountered non-integer clock constraint.", acc.Location);
        // The strictness flag is the opposite of the one-clock case here: 1 for the strict < and
        // >, 0 for <= and >=.
        ilgen.Emit(acc.Operator == ComparisonOperator.LessThan || acc.Operator == ComparisonOperator.GreaterThan ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
        // Consumes target, first clock index, second clock index, f and the flag. < and <= map to
        // AddUpperDiagonal, > and >= to AddLowerDiagonal.
        ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("Add" + (acc.Operator == ComparisonOperator.LessThan || acc.Operator == ComparisonOperator.LessThanOrEqual ? "Upper" : "Lower") + "Diagonal"));
      }
    }

    #endregion

    /// <summary>
    /// Generates code to evaluate a Boolean-typed expression and update the "unified" time constraint based on the results.
    /// </summary>
    /// <param name="element"></param>
    /// <param name="userState"></param>
    private static void CompileExpression(Expression element, State userState) {
      CompiledState state = userState.CompiledState;
      ILGenerator ilgen = userState.Compilation.ILGen;
      Label falseLabel = ilgen.DefineLabel();
      // The constraint is emptied only when the expression evaluates to false.
      ExpressionCompiler.Instance.Compile(element, state, userState.Compilation, null, true);
      ilgen.Emit(OpCodes.Brtrue_S, falseLabel);
      userState.PushTimeConstraintAddress(ilgen);
      ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("MakeEmpty", Type.EmptyTypes));
      ilgen.MarkLabel(falseLabel);
    }

    #region Static Methods
    
    /// <summary>
    /// Generates code to coerce a value of type <see cref="Rational"/> to one of type <see cref="int"/>.
    /// </summary>
    /// <param name="ilgen"></param>
    /// <param name="checkedConvOpCode"></param>
    /// <param name="uncheckedConvOpCode"></param>
    /// <param name="isInClockConstraint"></param>
    internal static void GenerateCheckedRationalToInteger(ILGenerator ilgen, OpCode? checkedConvOpCode = null, OpCode? uncheckedConvOpCode = null, bool isInClockConstraint = true) {
      Label endLabel = ilgen.DefineLabel();
      Label primitiveConvLabel = ilgen.DefineLabel();
      ilgen.Emit(OpCodes.Dup);
      // Integral rationals convert from the numerator; the default Conv_Ovf_I4 throws
      // OverflowException if the value does not fit.
      ilgen.Emit(OpCodes.Call, typeof(Rational).GetProperty("IsInteger").GetGetMethod());
      ilgen.Emit(OpCodes.Brfalse_S, primitiveConvLabel);
      ilgen.Emit(OpCodes.Call, typeof(Rational).GetMethod("Numerator"));
      ilgen.Emit(checkedConvOpCode ?? OpCodes.Conv_Ovf_I4);
      ilgen.Emit(OpCodes.Br_S, endLabel);
      ilgen.MarkLabel(primitiveConvLabel);
      Label preciseValueLabel = ilgen.DefineLabel();
      ilgen.Emit(OpCodes.Dup);
      // A precise non-integral value is always an error; only an imprecise one falls back to its
      // double value and the tolerance check.
      ilgen.Emit(OpCodes.Call, typeof(Rational).GetProperty("IsPrecise").GetGetMethod());
      ilgen.Emit(OpCodes.Brfalse_S, preciseValueLabel);
      // In a time constraint is non-integral --> throw new ExplorationException("Expected integer value, found non-integer rational value.", null). Otherwise, consider the value to be nearly integral.
      ilgen.Emit(OpCodes.Ldstr, isInClockConstraint ? "Encountered non-integer clock constraint." : "Expected integer value, found non-integer rational value.");
      ilgen.Emit(OpCodes.Ldnull);
      // No location is available in generated code, so null is passed.
      ilgen.Emit(OpCodes.Newobj, typeof(ExplorationException).GetConstructor(new Type[] { typeof(string), typeof(ILocation) }));
      ilgen.Emit(OpCodes.Throw);
      ilgen.MarkLabel(preciseValueLabel);
      ilgen.Emit(OpCodes.Call, typeof(Rational).GetProperty("Value").GetGetMethod());
      GenerateCheckedDoubleToInteger(ilgen, uncheckedConvOpCode, isInClockConstraint);
      ilgen.MarkLabel(endLabel);
    }
    
    /// <summary>
    /// Generates code to coerce a value of type <see cref="double"/> to one of type <see cref="int"/>.
    /// </summary>
    /// <param name="ilgen"></param>
    /// <param name="uncheckedConvOpCode"></param>
    /// <param name="isInClockConstraint"></param>
    internal static void GenerateCheckedDoubleToInteger(ILGenerator ilgen, OpCode? uncheckedConvOpCode = null, bool isInClockConstraint = true) {
      Label endLabel = ilgen.DefineLabel();
      // The stack goes d, d, d, then d - (double)(int)d after the subtraction; the first copy
      // survives the check and is converted last. Example: 3.0 gives 0 and passes, 3.5 gives 0.5
      // and throws.
      ilgen.Emit(OpCodes.Dup);
      ilgen.Emit(OpCodes.Dup);
      ilgen.Emit(uncheckedConvOpCode ?? OpCodes.Conv_I4);
      ilgen.Emit(OpCodes.Conv_R8);
      ilgen.Emit(OpCodes.Sub);
      ilgen.Emit(OpCodes.Call, typeof(Math).GetMethod("Abs", new Type[] { typeof(double) }));
      // Tolerance of 1e-16 on the absolute difference from the truncated value.
      ilgen.Emit(OpCodes.Ldc_R8, 0.0000000000000001);
      ilgen.Emit(OpCodes.Ble_S, endLabel);
      ilgen.Emit(OpCodes.Ldstr, isInClockConstraint ? "Encountered non-integer clock constraint." : "Expected integer value, found non-integer value (error greater than 1e-16).");
      ilgen.Emit(OpCodes.Ldnull);
      ilgen.Emit(OpCodes.Newobj, typeof(ExplorationException).GetConstructor(new Type[] { typeof(string), typeof(ILocation) }));
      ilgen.Emit(OpCodes.Throw);
      ilgen.MarkLabel(endLabel);
      ilgen.Emit(uncheckedConvOpCode ?? OpCodes.Conv_I4);
    }

    /// <summary>
    /// Generates code to coerce a value of type <see cref="int"/> to one of type <see cref="double"/>.
    /// </summary>
    /// <param name="ilgen"></param>
    /// <param name="longInteger"></param>
    internal static void GenerateCheckedIntegerToDouble(ILGenerator ilgen, bool longInteger = false) {
      Label endLabel = ilgen.DefineLabel();
      // The stack goes x, x, x, then x, x and the value converted back from double, and Beq
      // compares the round trip with x. For a long, 9007199254740993 comes back as
      // 9007199254740992 and throws.
      ilgen.Emit(OpCodes.Dup);
      ilgen.Emit(OpCodes.Dup);
      ilgen.Emit(OpCodes.Conv_R8);
      ilgen.Emit(!longInteger ? OpCodes.Conv_I4 : OpCodes.Conv_I8);
      ilgen.Emit(OpCodes.Beq_S, endLabel);
      ilgen.Emit(OpCodes.Ldstr, "Value out of range (conversion from" + (longInteger ? " long" : String.Empty) + " integer to double).");
      ilgen.Emit(OpCodes.Ldnull);
      ilgen.Emit(OpCodes.Newobj, typeof(ExplorationException).GetConstructor(new Type[] { typeof(string), typeof(ILocation) }));
      ilgen.Emit(OpCodes.Throw);
      ilgen.MarkLabel(endLabel);
      ilgen.Emit(OpCodes.Conv_R8);
    }
    
    #endregion

  }

}
