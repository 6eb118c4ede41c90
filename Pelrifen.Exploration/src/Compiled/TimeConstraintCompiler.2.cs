             /*
              * Generates IL that narrows a time constraint to the elapsed times for which a parsed
              * clock constraint holds. The constraint's representation follows the configured time
              * type: Int32IntervalSet for regions, DifferenceBoundMatrix for zones and
              * DoubleIntervalSet otherwise. Compile splits the constraint into disjuncts, each a
              * conjunction of atomic comparisons, and any level may carry a clock-free boolean
              * part that is tested at runtime. A single disjunct is applied to the target
              * directly. Several disjuncts are each built in a scratch local that starts
              * universal; the results are united and then intersected into the target. The static
              * helpers emit numeric conversions that throw ExplorationException at runtime when a
              * value does not survive the conversion.
              */
             using Pelrifen.Expressions;
             using Pelrifen.Modularity;
             using System;
             using System.Globalization;
             using System.Linq;
             using System.Reflection.Emit;
             
             namespace Pelrifen.Exploration.Compiled {
                 
                 /// <summary>
                 /// Holds no instance fields. All context travels in State objects, so the single
                 /// Instance can be shared by every caller.
                 /// </summary>
                 internal sealed class TimeConstraintCompiler {
                     
                     /// <summary>
                     /// The only instance, since the constructor below is private.
                     /// </summary>
                     internal static readonly TimeConstraintCompiler Instance = new TimeConstraintCompiler();
                     
                     private TimeConstraintCompiler() { }
                     
                     /// <summary>
                     /// Appends IL to the generator held by compilationState.
                     /// pushTimeConstraintAddress must emit whatever loads the target constraint
                     /// (its address for value types). It may run several times, once per emitted
                     /// call on the target, or not at all when the clock-free part is the literal
                     /// True. A parse failure throws ErrorException at the element's location while
                     /// compiling, before any IL is emitted.
                     /// </summary>
                     internal void Compile(Expression element, CompiledState state, CompilationState compilationState, Action<ILGenerator> pushTimeConstraintAddress) {
                         ClockConstraint clockConstraint = ClockConstraint.Parse(element, state.Configuration.TimeType == ExplorationTimeType.Real);
                         
                         if (clockConstraint == null) {
                             throw new ErrorException(string.Empty, "Invalid clock constraint.", element.Location);
                         }
                         
                         State userState = new State(state, compilationState, pushTimeConstraintAddress);
                         ILGenerator ilgen = userState.Item2.ILGen;
                         
                         // Set only when the clock-free part needs a runtime test. It is marked at
                         // the very end, so a true result skips every clock restriction.
                         Label? clockFreeConstraintEndLabel = null;
                         
                         // At this level the clock-free part is an alternative to the clock part.
                         // A literal True emits nothing and leaves the target unchanged. A literal
                         // False applies the clock part unconditionally. Anything else applies the
                         // clock part only when the clock-free part evaluates false at runtime.
                         if (!BooleanValue.True.Equals(clockConstraint.ClockFreeConstraint)) {
                             if (!BooleanValue.False.Equals(clockConstraint.ClockFreeConstraint)) {
                                 clockFreeConstraintEndLabel = ilgen.DefineLabel();
                                 
                                 // Compiled in time-transition mode with no expected type. The
                                 // Brtrue that follows turns a true result into a jump past all
                                 // clock restrictions.
                                 ExpressionCompiler.Instance.Compile(clockConstraint.ClockFreeConstraint, state, userState.Item2, null, true);
                                 
                                 ilgen.Emit(OpCodes.Brtrue, clockFreeConstraintEndLabel.Value);
                             }
                             
                             // An empty disjunction can never hold, so the target is emptied.
                             if (clockConstraint.ClockConstraints.Length == 0) {
                                 userState.PushTimeConstraintAddress(ilgen);
                                 
                                 ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("MakeEmpty", Type.EmptyTypes));
                             } else if (clockConstraint.ClockConstraints.Length == 1) {
                                 // One disjunct needs no scratch storage; its conjunction
                                 // restricts the target in place.
                                 CompileConjunction(clockConstraint.ClockConstraints[0], userState);
                             } else {
                                 // The count is checked after parsing has expanded the disjuncts.
                                 // For example, 300 disjuncts are rejected at compile time, and
                                 // the number appears in the message.
                                 if (clockConstraint.ClockConstraints.Length > 256) {
                                     throw new ErrorException(string.Empty, "A disjunctive clock constraint is too complex (expands to " +
                                                              clockConstraint.ClockConstraints.Length.ToString(CultureInfo.InvariantCulture) +
                                                              " individual clock constraints).", element.Location);
                                 }
                                 
                                 // universalTc holds one disjunct at a time and is reset before
                                 // each. disjunctionTc accumulates the union of the disjuncts
                                 // processed so far.
                                 LocalBuilder universalTc = ilgen.DeclareLocal(userState.TimeConstraintType);
                                 LocalBuilder disjunctionTc = ilgen.DeclareLocal(userState.TimeConstraintType);
                                 
                                 for (int i = 0; i < clockConstraint.ClockConstraints.Length; i++) {
                                     // For zones, a fresh matrix sized by the number of clock
                                     // variables is constructed for disjuncts 0 and 1. From
                                     // disjunct 2 on, the second matrix is reset in place with
                                     // MakePositiveUniversal. The matrix built for disjunct 0 is
                                     // moved into disjunctionTc at i == 0, so it is never reset as
                                     // scratch.
                                     if (typeof(DifferenceBoundMatrix).Equals(userState.TimeConstraintType)) {
                                         if (i <= 1) {
                                             ilgen.Emit(OpCodes.Ldc_I4, state.ClockVariables.Count);
                                             ilgen.Emit(OpCodes.Ldc_I4, 1);
                                             ilgen.Emit(OpCodes.Newobj, typeof(DifferenceBoundMatrix).GetConstructor(new Type[] { typeof(int), typeof(InitialDBMValue) }));
                                             
                                             ilgen.Emit(OpCodes.Stloc, universalTc);
                                         } else {
                                             ilgen.Emit(userState.TimeConstraintType.IsValueType ? OpCodes.Ldloca : OpCodes.Ldloc, universalTc);
                                             ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("MakePositiveUniversal", Type.EmptyTypes));
                                         }
                                     } else {
                                         // For interval sets, the same local is reinitialised by
                                         // reference through RuntimeLibrary before every disjunct.
                                         // This keeps restrictions from one disjunct out of the
                                         // next.
                                         ilgen.Emit(userState.TimeConstraintType.IsValueType ? OpCodes.Ldloca : OpCodes.Ldloc, universalTc);
                                         ilgen.Emit(OpCodes.Call, typeof(RuntimeLibrary).GetMethod("InitializeToPositiveUniversal", new Type[] {
                                                                                                       userState.TimeConstraintType.MakeByRefType()
                                                                                                   }));
                                     }
                                     
                                     // The conjunction is compiled against a State whose callback
                                     // loads universalTc instead of the caller's target. Every
                                     // MakeEmpty, Restrict, bound or diagonal call it emits
                                     // therefore lands on the scratch local.
                                     CompileConjunction(clockConstraint.ClockConstraints[i], userState.ForTimeConstraint(ilg => {
                                                                                                                             ilg.Emit(userState.TimeConstraintType.IsValueType ? OpCodes.Ldloca : OpCodes.Ldloc, universalTc);
                                                                                                                         }));
                                     
                                     // The first result becomes the accumulator by a plain copy;
                                     // later ones are merged with UnionWith. Example: if disjunct
                                     // 0 leaves delays below 2 and disjunct 1 leaves delays above
                                     // 4, the accumulator ends as the union of both ranges.
                                     if (i == 0) {
                                         ilgen.Emit(OpCodes.Ldloc, universalTc);
                                         ilgen.Emit(OpCodes.Stloc, disjunctionTc);
                                     } else {
                                         ilgen.Emit(userState.TimeConstraintType.IsValueType ? OpCodes.Ldloca : OpCodes.Ldloc, disjunctionTc);
                                         ilgen.Emit(typeof(DifferenceBoundMatrix).Equals(userState.TimeConstraintType) ? OpCodes.Ldloca : OpCodes.Ldloc, universalTc);
                                         ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("UnionWith", new Type[] { userState.TimeConstraintType }));
                                     }
                                 }
                                 
                                 // Only here is the caller's target touched. It is intersected
                                 // once with the union, so whatever it already excluded stays
                                 // excluded.
                                 pushTimeConstraintAddress(ilgen);
                                 
                                 ilgen.Emit(typeof(DifferenceBoundMatrix).Equals(userState.TimeConstraintType) ? OpCodes.Ldloca : OpCodes.Ldloc, disjunctionTc);
                                 ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("IntersectWith", new Type[] { userState.TimeConstraintType }));
                                 
                                 // When the constraint type is disposable, both scratch locals are
                                 // released once the target no longer needs them.
                                 if (typeof(IDisposable).IsAssignableFrom(userState.TimeConstraintType)) {
                                     ilgen.Emit(userState.TimeConstraintType.IsValueType ? OpCodes.Ldloca : OpCodes.Ldloc, disjunctionTc);
                                     ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("Dispose", Type.EmptyTypes));
                                     
                                     ilgen.Emit(userState.TimeConstraintType.IsValueType ? OpCodes.Ldloca : OpCodes.Ldloc, universalTc);
                                     ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("Dispose", Type.EmptyTypes));
                                 }
                             }
                         }
                         
                         // Reached after the clock restrictions, or directly from the Brtrue when
                         // the clock-free test was true.
                         if (clockFreeConstraintEndLabel != null) {
                             ilgen.MarkLabel(clockFreeConstraintEndLabel.Value);
                         }
                     }
                     
                     
                     
                     /// <summary>
                     /// Applies one conjunction to the constraint addressed by userState's
                     /// callback. Here the clock-free part is a guard that must hold. Literal False
                     /// empties the constraint. A runtime false empties it and jumps over the
                     /// atomics. True, literal or at runtime, lets each atomic comparison restrict
                     /// the constraint in turn, which intersects their effects.
                     /// </summary>
                     private void CompileConjunction(ConvexClockConstraint ccc, State userState) {
                         CompiledState state = userState.Item1;
                         ILGenerator ilgen = userState.Item2.ILGen;
                         
                         Label? clockFreeConstraintEndLabel = null;
                         
                         if (BooleanValue.False.Equals(ccc.ClockFreeConstraint)) {
                             userState.PushTimeConstraintAddress(ilgen);
                             
                             ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("MakeEmpty", Type.EmptyTypes));
                         } else {
                             if (!BooleanValue.True.Equals(ccc.ClockFreeConstraint)) {
                                 clockFreeConstraintEndLabel = ilgen.DefineLabel();
                                 Label tmp = ilgen.DefineLabel();
                                 
                                 ExpressionCompiler.Instance.Compile(ccc.ClockFreeConstraint, state, userState.Item2, null, true);
                                 ilgen.Emit(OpCodes.Brtrue_S, tmp);
                                 
                                 // The guard evaluated false: the whole conjunction is
                                 // unsatisfiable, so the constraint is emptied and the atomics are
                                 // skipped.
                                 userState.PushTimeConstraintAddress(ilgen);
                                 ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("MakeEmpty", Type.EmptyTypes));
                                 
                                 ilgen.Emit(OpCodes.Br, clockFreeConstraintEndLabel.Value);
                                 ilgen.MarkLabel(tmp);
                             }
                             
                             foreach (AtomicClockConstraint acc in ccc.ClockConstraints) {
                                 CompileAtomic(acc, userState);
                             }
                         }
                         
                         if (clockFreeConstraintEndLabel != null) {
                             ilgen.MarkLabel(clockFreeConstraintEndLabel.Value);
                         }
                     }
                     
                     /// <summary>
                     /// An atomic holds when its clock-free part is true or its comparison holds. A
                     /// literal True emits nothing and a literal False always emits the comparison.
                     /// Otherwise the comparison sits behind a runtime test that jumps past it when
                     /// the clock-free part is true.
                     /// </summary>
                     private void CompileAtomic(AtomicClockConstraint acc, State userState) {
                         if (BooleanValue.True.Equals(acc.ClockFreeConstraint)) {
                             // always satisfied
                         } else if (BooleanValue.False.Equals(acc.ClockFreeConstraint)) {
                             CompileComparison(acc, userState);
                         } else {
                             CompiledState state = userState.Item1;
                             ILGenerator ilgen = userState.Item2.ILGen;
                             
                             ExpressionCompiler.Instance.Compile(acc.ClockFreeConstraint, state, userState.Item2, null, true);
                             
                             Label endLabel = ilgen.DefineLabel();
                             ilgen.Emit(OpCodes.Brtrue, endLabel);
                             
                             CompileComparison(acc, userState);
                             
                             ilgen.MarkLabel(endLabel);
                         }
                     }
                     
                     /// <summary>
                     /// Zones receive bound and diagonal calls on the matrix. The interval-set
                     /// types used for regions and real time receive Restrict and IntersectWith
                     /// calls with computed bound values.
                     /// </summary>
                     private void CompileComparison(AtomicClockConstraint acc, State userState) {
                         if (typeof(DifferenceBoundMatrix).Equals(userState.TimeConstraintType)) {
                             CompileComparisonForZone(acc, userState);
                         } else {
                             CompileComparisonForTimeConstraint(acc, userState);
                         }
                     }
                     
                     /// <summary>
                     /// Emits code that narrows an interval set to the elapsed times after which
                     /// the comparison still holds. Bound values are ints for the Regions time type
                     /// and doubles otherwise. The four Type locals select the matching bound and
                     /// interval classes, which EmitRestriction uses for constructor and method
                     /// lookup.
                     /// </summary>
                     private void CompileComparisonForTimeConstraint(AtomicClockConstraint acc, State userState) {
                         CompiledState state = userState.Item1;
                         ILGenerator ilgen = userState.Item2.ILGen;
                         
                         Type timeValueType = state.Configuration.TimeType == ExplorationTimeType.Regions ? typeof(int) : typeof(double);
                         Type lowerBoundType = state.Configuration.TimeType == ExplorationTimeType.Regions ? typeof(Int32LowerBound) : typeof(DoubleLowerBound);
                         Type upperBoundType = state.Configuration.TimeType == ExplorationTimeType.Regions ? typeof(Int32UpperBound) : typeof(DoubleUpperBound);
                         Type intervalType = state.Configuration.TimeType == ExplorationTimeType.Regions ? typeof(Int32Interval) : typeof(DoubleInterval);
                         
                         // Expects the constraint address, the bound value k - c and the rate on
                         // the stack. A nonzero rate falls through to nonZeroRateLabel with the
                         // stack untouched. A zero rate means the value never moves, so the
                         // comparison is decided once: if it holds, the address is popped and the
                         // constraint kept; if not, MakeEmpty is called on it. Both outcomes then
                         // jump to endLabel.
                         void HandleZeroRate(Label endLabel) {
                             Label nonZeroRateLabel = ilgen.DefineLabel();
                             
                             ilgen.Emit(OpCodes.Dup);
                             ilgen.Emit(OpCodes.Ldc_R8, 0.0);
                             ilgen.Emit(OpCodes.Ceq);
                             ilgen.Emit(OpCodes.Brfalse_S, nonZeroRateLabel);
                             
                             ilgen.Emit(OpCodes.Pop);
                             
                             Label nonSatisfiableLabel = ilgen.DefineLabel();
                             ilgen.Emit(OpCodes.Ldc_R8, 0.0);
                             
                             // Each branch is taken exactly when c ~ k holds, because the value on
                             // the stack is k - c and it is compared with 0. Example with c = 2, k
                             // = 5: for < the value 3 is greater than 0, so Bgt_S branches and the
                             // constraint is kept; for > Blt_S does not branch and the constraint
                             // is emptied.
                             switch (acc.Operator) {
                                 case ComparisonOperator.LessThan:
                                     ilgen.Emit(OpCodes.Bgt_S, nonSatisfiableLabel);
                                     break;
                                 
                                 case ComparisonOperator.LessThanOrEqual:
                                     ilgen.Emit(OpCodes.Bge_S, nonSatisfiableLabel);
                                     break;
                                 
                                 case ComparisonOperator.GreaterThan:
                                     ilgen.Emit(OpCodes.Blt_S, nonSatisfiableLabel);
                                     break;
                                 
                                 case ComparisonOperator.GreaterThanOrEqual:
                                     ilgen.Emit(OpCodes.Ble_S, nonSatisfiableLabel);
                                     break;
                                 
                                 case ComparisonOperator.Equal:
                                     ilgen.Emit(OpCodes.Beq_S, nonSatisfiableLabel);
                                     break;
                                 
                                 case ComparisonOperator.NotEqual:
                                     // Ceq leaves 1 only when k - c is 0, so Brfalse_S branches
                                     // exactly when c differs from k.
                                     ilgen.Emit(OpCodes.Ceq);
                                     ilgen.Emit(OpCodes.Brfalse_S, nonSatisfiableLabel);
                                     break;
                             }
                             
                             ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("MakeEmpty", Type.EmptyTypes));
                             ilgen.Emit(OpCodes.Br_S, endLabel);
                             
                             // Reached when the comparison holds for every elapsed time: the
                             // unused constraint address is dropped and the constraint is left as
                             // it was.
                             ilgen.MarkLabel(nonSatisfiableLabel);
                             
                             ilgen.Emit(OpCodes.Pop);
                             ilgen.Emit(OpCodes.Br_S, endLabel);
                             
                             ilgen.MarkLabel(nonZeroRateLabel);
                         }
                         
                         // Expects the constraint address and a bound value of timeValueType on
                         // the stack. The pushed flag becomes the bound's second constructor
                         // argument: 1 for non-strict operators, 0 for strict ones. Dividing by a
                         // negative rate reverses an inequality, so negativeRate swaps upper and
                         // lower bound types. Equal intersects with a single-value interval.
                         // NotEqual throws at compile time whenever this is reached.
                         void EmitRestriction(bool negativeRate) {
                             switch (acc.Operator) {
                                 case ComparisonOperator.LessThan:
                                     ilgen.Emit(OpCodes.Ldc_I4_0);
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
                                     ilgen.Emit(OpCodes.Newobj, intervalType.GetConstructor(new Type[] { timeValueType }));
                                     ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("IntersectWith", new Type[] { intervalType }));
                                     break;
                                 
                                 case ComparisonOperator.NotEqual:
                                     throw new ErrorException(string.Empty, "Inequality comparisons in clock constraints are not supported in this configuration.", acc.Location);
                             }
                         }
                         
                         if (acc.ClockTwo == null) {
                             // c ~ k  with  _0_ = k - c
                             
                             userState.PushTimeConstraintAddress(ilgen);
                             
                             // The constant k is compiled in the numeric type of the time model
                             // and pushed after the constraint address.
                             Type resultType = ExpressionCompiler.Instance.Compile(acc.Value, state, userState.Item2, state.Configuration.TimeType == ExplorationTimeType.Regions ? typeof(int) : typeof(double), true);
                             
                             // For regions, k is multiplied by the region's Denominator and the
                             // clock's scaled value is subtracted. Mul_Ovf and Sub_Ovf throw
                             // OverflowException instead of wrapping. Example: Denominator 4, k =
                             // 3 and scaled value 5 give 12 - 5 = 7.
                             if (state.Configuration.TimeType == ExplorationTimeType.Regions) {
                                 // A double constant is accepted only if it is integral; otherwise
                                 // the generated code throws ExplorationException.
                                 if (typeof(double).Equals(resultType)) {
                                     GenerateCheckedDoubleToInteger(ilgen);
                                 }
                                 
                                 userState.Item1.GenerateLoadRegion(ilgen, userState.Item2.PushStateVariableAddress, isForTimeTransition: true);
                                 ilgen.Emit(OpCodes.Call, typeof(Region).GetProperty("Denominator").GetGetMethod());
                                 ilgen.Emit(OpCodes.Mul_Ovf);
                                 
                                 // The region is loaded a second time because the Denominator call
                                 // consumed the first load.
                                 userState.Item1.GenerateLoadRegion(ilgen, userState.Item2.PushStateVariableAddress, isForTimeTransition: true);
                                 ilgen.Emit(OpCodes.Ldc_I4, state.ClockVariables[acc.ClockOne.Variable]);
                                 ilgen.Emit(OpCodes.Call, typeof(Region).GetMethod("GetScaledValue"));
                                 ilgen.Emit(OpCodes.Sub_Ovf);
                             } else {
                                 // In the real-valued model the bound value is k - c directly; for
                                 // example k = 5 and c = 2 give 3.
                                 ExpressionCompiler.Instance.Compile(acc.ClockOne, state, userState.Item2, typeof(double), true);
                                 ilgen.Emit(OpCodes.Sub);
                             }
                             
                             // A continuous variable moves at its current derivative, so the bound
                             // value is divided by that rate. Other variables are restricted with
                             // k - c itself, which equals dividing by a rate of 1.
                             if (ContinuousType.Instance.Equals(acc.ClockOne.Variable.Type)) {
                                 // Serves as the common end for the zero-rate exits and for both
                                 // restriction paths.
                                 Label nonSatisfiableLabel = ilgen.DefineLabel();
                                 userState.Item2.PushStateVariableAddress(ilgen);
                                 ilgen.Emit(OpCodes.Ldc_I4, state.GetStateVariableIndex(userState.Item2.Scope, acc.ClockOne.Variable));
                                 ilgen.Emit(OpCodes.Call, state.CompiledStateType.GetMethod("GetDerivativeValue"));
                                 
                                 HandleZeroRate(nonSatisfiableLabel);
                                 
                                 Label negativeRateLabel = ilgen.DefineLabel();
                                 // The rate is duplicated so the sign test leaves a copy for the
                                 // division. Example: c = 2, k = 5, rate 2 and <: 3 / 2 = 1.5
                                 // becomes a strict upper bound at 1.5.
                                 ilgen.Emit(OpCodes.Dup);
                                 ilgen.Emit(OpCodes.Ldc_R8, 0.0);
                                 ilgen.Emit(OpCodes.Blt_S, negativeRateLabel);
                                 
                                 ilgen.Emit(OpCodes.Div);
                                 EmitRestriction(negativeRate: false);
                                 ilgen.Emit(OpCodes.Br_S, nonSatisfiableLabel);
                                 
                                 // Example: c = 2, k = 1, rate -0.5 and <. Then 2 - 0.5t < 1 means
                                 // t > 2. The division gives (1 - 2) / -0.5 = 2, and the swapped
                                 // bound type yields a strict lower bound at 2.
                                 ilgen.MarkLabel(negativeRateLabel);
                                 ilgen.Emit(OpCodes.Div);
                                 EmitRestriction(negativeRate: true);
                                 
                                 ilgen.MarkLabel(nonSatisfiableLabel);
                             } else {
                                 EmitRestriction(negativeRate: false);
                             }
                         } else {
                             // c1 - c2 ~ k  with  _0_ = k - (c1 - c2)  =  k - c1 + c2
                             if (ContinuousType.Instance.Equals(acc.ClockOne.Variable.Type) || ContinuousType.Instance.Equals(acc.ClockTwo.Variable.Type)) {
                                 // When either side is continuous, c1 - c2 changes at rate r1 -
                                 // r2, with a plain clock contributing 1.0. The zero, positive and
                                 // negative rate handling of the single-clock case is applied to
                                 // the bound k - c1 + c2. Example: k = 4, c1 = 1 at rate 2, c2 =
                                 // 0.5 at rate 1, operator <: the bound is 3.5 and the rate is 1,
                                 // so times stay below 3.5.
                                 Label nonSatisfiableLabel = ilgen.DefineLabel();
                                 
                                 userState.PushTimeConstraintAddress(ilgen);
                                 
                                 // This path always computes in double, whatever the time type.
                                 ExpressionCompiler.Instance.Compile(acc.Value, state, userState.Item2, typeof(double), true);
                                 ExpressionCompiler.Instance.Compile(acc.ClockOne, state, userState.Item2, typeof(double), true);
                                 ilgen.Emit(OpCodes.Sub);
                                 ExpressionCompiler.Instance.Compile(acc.ClockTwo, state, userState.Item2, typeof(double), true);
                                 ilgen.Emit(OpCodes.Add);
                                 
                                 // A variable that is not ClockType has its derivative read from
                                 // the state at the variable's index in the current scope.
                                 if (ClockType.Instance.Equals(acc.ClockOne.Variable.Type)) {
                                     ilgen.Emit(OpCodes.Ldc_R8, 1.0);
                                 } else {
                                     userState.Item2.PushStateVariableAddress(ilgen);
                                     ilgen.Emit(OpCodes.Ldc_I4, state.GetStateVariableIndex(userState.Item2.Scope, acc.ClockOne.Variable));
                                     ilgen.Emit(OpCodes.Call, state.CompiledStateType.GetMethod("GetDerivativeValue"));
                                 }
                                 
                                 if (ClockType.Instance.Equals(acc.ClockTwo.Variable.Type)) {
                                     ilgen.Emit(OpCodes.Ldc_R8, 1.0);
                                 } else {
                                     userState.Item2.PushStateVariableAddress(ilgen);
                                     ilgen.Emit(OpCodes.Ldc_I4, state.GetStateVariableIndex(userState.Item2.Scope, acc.ClockTwo.Variable));
                                     ilgen.Emit(OpCodes.Call, state.CompiledStateType.GetMethod("GetDerivativeValue"));
                                 }
                                 
                                 // The stack now holds the address, the bound value and r1 - r2,
                                 // the layout HandleZeroRate expects.
                                 ilgen.Emit(OpCodes.Sub);
                                 
                                 HandleZeroRate(nonSatisfiableLabel);
                                 
                                 Label negativeRateLabel = ilgen.DefineLabel();
                                 ilgen.Emit(OpCodes.Dup);
                                 ilgen.Emit(OpCodes.Ldc_R8, 0.0);
                                 ilgen.Emit(OpCodes.Blt_S, negativeRateLabel);
                                 
                                 ilgen.Emit(OpCodes.Div);
                                 EmitRestriction(negativeRate: false);
                                 ilgen.Emit(OpCodes.Br_S, nonSatisfiableLabel);
                                 
                                 ilgen.MarkLabel(negativeRateLabel);
                                 ilgen.Emit(OpCodes.Div);
                                 EmitRestriction(negativeRate: true);
                                 
                                 ilgen.MarkLabel(nonSatisfiableLabel);
                             } else {
                                 // Neither side is continuous. For two ClockType clocks, both
                                 // given rate 1.0 above, the difference never changes with elapsed
                                 // time. The boolean form of the atomic is therefore tested once
                                 // on current values: false empties the constraint, true leaves it
                                 // unchanged.
                                 CompileExpression(acc.ToExpression(), userState);
                             }
                         }
                     }
                     
                     /// <summary>
                     /// Adds bounds to the difference bound matrix addressed by userState,
                     /// referring to clocks by their index in ClockVariables. Every constant must
                     /// compile to int; anything else throws ErrorException at compile time.
                     /// Clock-free parts are never read here.
                     /// </summary>
                     private void CompileComparisonForZone(AtomicClockConstraint acc, State userState) {
                         CompiledState state = userState.Item1;
                         ILGenerator ilgen = userState.Item2.ILGen;
                         
                         if (acc.Operator == ComparisonOperator.NotEqual) {
                             throw new ErrorException(string.Empty, "Inequality comparisons in clock constraints are not supported with zones.", acc.Location);
                         }
                         
                         if (acc.Operator == ComparisonOperator.Equal) {
                             // Equal is replaced by a ≤ and a ≥ constraint applied one after the
                             // other; together they pin the clock or difference to k.
                             CompileComparisonForZone(new AtomicClockConstraint(BooleanValue.False, acc.ClockOne, acc.ClockTwo, ComparisonOperator.LessThanOrEqual, acc.Value, acc.Location), userState);
                             CompileComparisonForZone(new AtomicClockConstraint(BooleanValue.False, acc.ClockOne, acc.ClockTwo, ComparisonOperator.GreaterThanOrEqual, acc.Value, acc.Location), userState);
                             return;
                         }
                         
                         Type constType;
                         
                         if (acc.ClockTwo == null) {
                             // c ~ k
                             userState.PushTimeConstraintAddress(ilgen);
                             
                             // The AddLowerBound or AddUpperBound call consumes, in order, the
                             // matrix address, the clock index and a bound built from k and a
                             // strictness flag.
                             ilgen.Emit(OpCodes.Ldc_I4, state.ClockVariables[acc.ClockOne.Variable]);
                             
                             constType = ExpressionCompiler.Instance.Compile(acc.Value, state, userState.Item2, typeof(int), isInTimeTransition: true);
                             
                             if (!typeof(int).Equals(constType)) {
                                 throw new ErrorException(string.Empty, "Encountered non-integer clock constraint.", acc.Location);
                             }
                             
                             // The flag is 0 for strict and 1 for non-strict operators, the same
                             // convention as EmitRestriction. > and ≥ build an Int32LowerBound and
                             // call AddLowerBound; < and ≤ build an Int32UpperBound and call
                             // AddUpperBound.
                             ilgen.Emit(acc.Operator == ComparisonOperator.LessThan || acc.Operator == ComparisonOperator.GreaterThan ? OpCodes.Ldc_I4_0 : OpCodes.Ldc_I4_1);
                             
                             Type boundType = acc.Operator == ComparisonOperator.GreaterThan || acc.Operator == ComparisonOperator.GreaterThanOrEqual ? typeof(Int32LowerBound) : typeof(Int32UpperBound);
                             ilgen.Emit(OpCodes.Newobj, boundType.GetConstructor(new Type[] { typeof(int), typeof(bool) }));
                             
                             string funcName = acc.Operator == ComparisonOperator.GreaterThan || acc.Operator == ComparisonOperator.GreaterThanOrEqual ? "Lower" : "Upper";
                             ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("Add" + funcName + "Bound", new Type[] { typeof(int), boundType }));
                         } else {
                             // c1 - c2 ~ k
                             
                             if (acc.ClockOne.Variable == acc.ClockTwo.Variable) {
                                 // use a constant instead of a zone
                                 
                                 Label nonSatisfiableLabel = ilgen.DefineLabel();
                                 // c - c is always 0, so 0 ~ k is tested once at runtime: the
                                 // branch skips ahead when it holds, and otherwise the zone is
                                 // emptied. Example: c - c < 3 holds because 0 < 3 and leaves the
                                 // zone unchanged, while c - c > 3 empties it.
                                 ilgen.Emit(OpCodes.Ldc_I4_0);
                                 
                                 constType = ExpressionCompiler.Instance.Compile(acc.Value, state, userState.Item2, typeof(int), isInTimeTransition: true);
                                 
                                 if (!typeof(int).Equals(constType)) {
                                     throw new ErrorException(string.Empty, "Encountered non-integer clock constraint.", acc.Location);
                                 }
                                 
                                 if (acc.Operator == ComparisonOperator.LessThanOrEqual) {
                                     ilgen.Emit(OpCodes.Ble_S, nonSatisfiableLabel);         // 0 <= k
                                 } else if (acc.Operator == ComparisonOperator.LessThan) {
                                     ilgen.Emit(OpCodes.Blt_S, nonSatisfiableLabel);         // 0 <  k
                                 } else if (acc.Operator == ComparisonOperator.GreaterThanOrEqual) {
                                     ilgen.Emit(OpCodes.Bge_S, nonSatisfiableLabel);         // 0 >= k
                                 } else if (acc.Operator == ComparisonOperator.GreaterThan) {
                                     ilgen.Emit(OpCodes.Bgt_S, nonSatisfiableLabel);         // 0 >  k
                                 } else if (acc.Operator == ComparisonOperator.Equal) {
                                     ilgen.Emit(OpCodes.Beq_S, nonSatisfiableLabel);         // 0 == k
                                 } else {
                                     // Reached only for an operator value outside the five handled
                                     // above.
                                     throw new InvalidOperationException();
                                 }
                                 
                                 userState.PushTimeConstraintAddress(ilgen);
                                 // MakeEmpty is looked up by name alone, so GetMethod throws
                                 // AmbiguousMatchException if the zone type overloads it.
                                 ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("MakeEmpty"));
                                 
                                 ilgen.MarkLabel(nonSatisfiableLabel);
                             } else {
                                 // The diagonal call consumes the matrix address, the two clock
                                 // indices, k and the strictness flag, in that order.
                                 userState.PushTimeConstraintAddress(ilgen);
                                 
                                 ilgen.Emit(OpCodes.Ldc_I4, state.ClockVariables[acc.ClockOne.Variable]);        // _i_
                                 ilgen.Emit(OpCodes.Ldc_I4, state.ClockVariables[acc.ClockTwo.Variable]);        // _j_
                                 
                                 constType = ExpressionCompiler.Instance.Compile(acc.Value, state, userState.Item2, typeof(int), isInTimeTransition: true);        // k
                                 
                                 if (!typeof(int).Equals(constType)) {
                                     throw new ErrorException(string.Empty, "Encountered non-integer clock constraint.", acc.Location);
                                 }
                                 
                                 // For differences, the flag pushed here is 1 for strict operators
                                 // and 0 for non-strict ones. "<" and "≤" call AddUpperDiagonal,
                                 // while ">" and "≥" call AddLowerDiagonal.
                                 ilgen.Emit(acc.Operator == ComparisonOperator.LessThan || acc.Operator == ComparisonOperator.GreaterThan ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
                                 
                                 string funcName = acc.Operator == ComparisonOperator.LessThan || acc.Operator == ComparisonOperator.LessThanOrEqual ? "Upper" : "Lower";
                                 // The diagonal methods are looked up by name alone and must be
                                 // unique on the zone type, or GetMethod throws
                                 // AmbiguousMatchException.
                                 ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("Add" + funcName + "Diagonal"));
                             }
                         }
                     }
                     
                     
                     
                     /// <summary>
                     /// Emits a runtime test of a boolean expression that leaves the constraint
                     /// unchanged when true and empties it when false. No clock rates are involved.
                     /// </summary>
                     private void CompileExpression(Expression element, State userState) {
                         CompiledState state = userState.Item1;
                          ILGenerator ilgen = userState.Item2.ILGen;
                         
                         Label endLabel = ilgen.DefineLabel();
                         
                         ExpressionCompiler.Instance.Compile(element, state, userState.Item2, null, true);
                         
                         ilgen.Emit(OpCodes.Brtrue_S, endLabel);
                         
                         userState.PushTimeConstraintAddress(ilgen);
                         ilgen.Emit(OpCodes.Call, userState.TimeConstraintType.GetMethod("MakeEmpty", Type.EmptyTypes));
                         
                         ilgen.MarkLabel(endLabel);
                     }
                     
                     
                     
                     /// <summary>
                     /// Emits code that converts the double on top of the stack to an integer only
                     /// when it is integral within 1e-16. Three copies exist after the Dups. The
                     /// top one is truncated and widened back, and its absolute difference from the
                     /// second is compared with the tolerance. The bottom one is left for the final
                     /// overflow-checked conversion. getConvOpCode, when given, receives false for
                     /// the probe conversion and true for the final one.
                     /// </summary>
                     internal static void GenerateCheckedDoubleToInteger(ILGenerator ilgen, Func<bool, OpCode> getConvOpCode = null, bool isInClockConstraint = true) {
                         Label normalComputation = ilgen.DefineLabel();
                         
                         ilgen.Emit(OpCodes.Dup);
                         ilgen.Emit(OpCodes.Dup);
                         
                         ilgen.Emit(getConvOpCode == null ? OpCodes.Conv_I4 : getConvOpCode(false));
                         ilgen.Emit(OpCodes.Conv_R8);
                         // Example: 3.0 gives a difference of 0 and is converted to 3. 2.5
                         // truncates to 2, differs by 0.5, and the generated code throws.
                         ilgen.Emit(OpCodes.Sub);
                         ilgen.Emit(OpCodes.Call, typeof(Math).GetMethod("Abs", new Type[] { typeof(double) }));
                         
                         ilgen.Emit(OpCodes.Ldc_R8, 1e-16);
                         ilgen.Emit(OpCodes.Ble_S, normalComputation);
                         
                         // isInClockConstraint selects the message, and null is passed as the
                         // exception's location.
                         ilgen.Emit(OpCodes.Ldstr, isInClockConstraint ? "Encountered non-integer clock constraint." : "Expected integer value, found non-integer value (error greater than 1e-16).");
                         ilgen.Emit(OpCodes.Ldnull);
                         ilgen.Emit(OpCodes.Newobj, typeof(ExplorationException).GetConstructor(new Type[] { typeof(string), typeof(ILocation) }));
                         ilgen.Emit(OpCodes.Throw);
                         
                         ilgen.MarkLabel(normalComputation);
                         
                         // Conv_Ovf_I4 throws OverflowException for integral values outside the
                         // int range.
                         ilgen.Emit(getConvOpCode == null ? OpCodes.Conv_Ovf_I4 : getConvOpCode(true));
                     }
                     
                     /// <summary>
                     /// Emits code that converts the integer on top of the stack to double and
                     /// throws ExplorationException if converting back does not reproduce the
                     /// value. Every 32-bit value converts exactly. The check bites with
                     /// longInteger: 2^53 + 1 rounds to 2^53, converts back to a different long and
                     /// fails the comparison.
                     /// </summary>
                     internal static void GenerateCheckedIntegerToDouble(ILGenerator ilgen, bool longInteger = false) {
                         Label normalComputation = ilgen.DefineLabel();
                         
                         ilgen.Emit(OpCodes.Dup);
                         ilgen.Emit(OpCodes.Dup);
                         
                         ilgen.Emit(OpCodes.Conv_R8);
                         ilgen.Emit(longInteger ? OpCodes.Conv_I8 : OpCodes.Conv_I4);
                         // Beq_S consumes the converted-back value and one copy, leaving the last
                         // copy for the final Conv_R8 on success.
                         ilgen.Emit(OpCodes.Beq_S, normalComputation);
                         
                         ilgen.Emit(OpCodes.Ldstr, "Value out of range (conversion from" + (longInteger ? " long" : string.Empty) + " integer to double).");
                         ilgen.Emit(OpCodes.Ldnull);
                         ilgen.Emit(OpCodes.Newobj, typeof(ExplorationException).GetConstructor(new Type[] { typeof(string), typeof(ILocation) }));
                         ilgen.Emit(OpCodes.Throw);
                         
                         ilgen.MarkLabel(normalComputation);
                         
                         ilgen.Emit(OpCodes.Conv_R8);
                     }
                     
                     
                     
                     /// <summary>
                     /// Bundles the compiled state (Item1) and compilation state (Item2, which
                     /// supplies the ILGenerator and scope) with the target constraint and its
                     /// type. The base is always constructed with true.
                     /// </summary>
                     internal sealed class State: ExpressionCompiler.State {
                         
                         /// <summary>
                         /// Emits the load of the constraint that receives every MakeEmpty,
                         /// Restrict, IntersectWith, bound and diagonal call; its address is loaded
                         /// when the type is a value type.
                         /// </summary>
                         public readonly Action<ILGenerator> PushTimeConstraintAddress;
                         /// <summary>
                         /// Decides which comparison path is used and is the type searched by every
                         /// reflection lookup in this class.
                         /// </summary>
                         public readonly Type TimeConstraintType;
                         
                         /// <summary>
                         /// Used only by ForTimeConstraint, so a derived State keeps the type
                         /// chosen by the public constructor.
                         /// </summary>
                         private State(CompiledState compiledState, CompilationState compilationState, Action<ILGenerator> pushTimeConstraintAddress, Type timeConstraintType)
                        : base(compiledState, compilationState, true) {
                             PushTimeConstraintAddress = pushTimeConstraintAddress;
                             TimeConstraintType = timeConstraintType;
                         }
                         
                         public State(CompiledState compiledState, CompilationState compilationState, Action<ILGenerator> pushTimeConstraintAddress)
                        : base(compiledState, compilationState, true) {
                             PushTimeConstraintAddress = pushTimeConstraintAddress;
                             TimeConstraintType = compiledState.Configuration.TimeType == ExplorationTimeType.Regions ? typeof(Int32IntervalSet) : (compiledState.Configuration.TimeType == ExplorationTimeType.Zones ? typeof(DifferenceBoundMatrix) : typeof(DoubleIntervalSet));
                         }
                         
                         
                         
                         /// <summary>
                         /// Returns a State that shares the compiled state, the compilation state
                         /// (and so the same ILGenerator) and the constraint type. Emitted calls go
                         /// to a different constraint, as Compile needs for each disjunct's scratch
                         /// local.
                         /// </summary>
                         public State ForTimeConstraint(Action<ILGenerator> pushTimeConstraintAddress) {
                             return new State(Item1, Item2, pushTimeConstraintAddress, TimeConstraintType);
                         }
                     }
                 }
                 
             }
