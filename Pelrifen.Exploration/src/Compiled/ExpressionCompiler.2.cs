/*
 * Compiles expression trees into IL: each Compute overload, reached through the base class's
 * Dispatch, checks an expression's operand types and returns the CLR type its value has on the
 * evaluation stack. It emits IL only when the State's code flag is set. Operators often dispatch
 * an operand once in type-only mode to learn its type before emitting anything. That lets
 * GetMostGeneralType pick a common type, so LosslessCast can emit each operand's conversion right
 * after that operand's own code. All state flows through one State object holding the compiled
 * model, the current compilation context with its ILGenerator, and the emit flag. Type errors and
 * unsupported constructs are thrown as Modularity.ErrorException carrying the expression's source
 * location.
 */
using System;
using System.Linq;
using Pelrifen.Automaton;
using Pelrifen.Expressions;

namespace Pelrifen.Exploration.Compiled
{

	/// <summary>
	/// Expression compiler.
	/// </summary>
	internal sealed class ExpressionCompiler : ExpressionComputation<ExpressionCompiler.State, Type>
	{
		/// <summary>
		/// Shared instance; the constructor is private, so every caller goes through this one
		/// object.
		/// </summary>
		internal static readonly ExpressionCompiler Instance = new ExpressionCompiler();

		/// <summary>
		/// Per-call context passed down the dispatch recursion. Item1 is the compiled model
		/// (configuration, runtime types, clock indices). Item2 is the current compilation context
		/// (IL generator, local variable map, scope and address-pushing delegates). Item3 tells
		/// whether IL is emitted or only types are computed.
		/// </summary>
		internal class State {
			public readonly CompiledState Item1;
			public readonly CompilationState Item2;
			public readonly bool Item3;
			public State(CompiledState compiledState, CompilationState compilationState, bool generateCode) {
				this.Item1 = compiledState;
				this.Item2 = compilationState;
				this.Item3 = generateCode;
			}
		}

		private ExpressionCompiler() : base() {

		}

		/// <summary>
		/// Entry point: compiles element onto the stack and returns its type. When desiredType is
		/// given, the value is also converted to it and desiredType is returned instead. With
		/// generateCode false, both steps only compute and check types.
		/// </summary>
		internal Type Compile (Expression element, CompiledState state, CompilationState compilationState, Type desiredType = null, bool generateCode = true)
		{
			var userState = new State (state, compilationState, generateCode);
			var myType = Dispatch (element, userState);
			if (desiredType == null) {
				return myType;
			}
			// A conversion LosslessCast rejects is reported as a type error on the original
			// expression, not on the target type.
			if (!LosslessCast(myType, desiredType, userState)) {
				ErrorUnexpectedType (element);
			}
			return desiredType;
		}

		/// <summary>
		/// Makes a type-only copy of the context. When the flag is already off, the same instance
		/// is reused rather than allocating a new one.
		/// </summary>
		static State NoCodeGeneration (State userState)
		{
			return userState.Item3 ? new State (userState.Item1, userState.Item2, false) : userState;
		}
		/// <summary>
		/// Folds the pairwise GetMostGeneralType over all given types from left to right. An empty
		/// or null list is an argument error. Any incompatible pair makes the running result null,
		/// which is then reported as a type error on element.
		/// </summary>
		static Type GetMostGeneralType (Expression element, params Type [] types)
		{
			if (types == null) {
				throw new ArgumentNullException ("types");
			}
			if (types.Length == 0) {
				throw new ArgumentException ();
			}
			Type runningGreatest = types [0];
			// Once runningGreatest is null, every later pairwise call also returns null, because
			// the pairwise overload returns null for a null input. For example, (double, int,
			// long) gives double after both steps.
			for (var i = 1; i < types.Length; i++) {
				runningGreatest = GetMostGeneralType (runningGreatest, types [i]);
			}
			// ErrorUnexpectedType always throws, so a null result never reaches the caller.
			if (runningGreatest == null) {
				ErrorUnexpectedType (element);
			}
			return runningGreatest;
		}

		/// <summary>
		/// Orders two types by generality: 0 when equal, a negative number when type1 is narrower,
		/// positive when it is wider, null when the two cannot be ordered. Only numeric types and
		/// wrapped arrays of them are ordered.
		/// </summary>
		static int? CompareTypes(Type type1, Type type2) {
			if (type1.Equals(type2)) {
				return 0;
			}

			// Bool is comparable only to itself, and equality was already handled above, so any
			// bool against another type is unordered.
			if (typeof(bool).Equals(type1) || typeof(bool).Equals(type2)) {
				return null;//only equality
			}

			if (typeof(double).Equals(type1) || typeof(long).Equals(type1) || typeof(int).Equals(type1)
				|| typeof(short).Equals(type1) || typeof(byte).Equals(type1)) {

				if (typeof(double).Equals(type2) || typeof(long).Equals(type2) || typeof(int).Equals(type2)
					|| typeof(short).Equals(type2) || typeof(byte).Equals(type2)) { // extending the most general compatible type but casts might be explicit casts

					// Numeric ranks: double 5, long 4, int 3, short 2, byte 1. The result is the
					// rank difference, e.g. (int, double) gives 3 - 5 = -2, so double is the more
					// general type.
					int type1Value = typeof(double).Equals(type1) ? 5 : typeof(long).Equals(type1) ? 4 : typeof(int).Equals(type1) ? 3 : typeof(short).Equals(type1) ? 2 : 1;
					int type2Value = typeof(double).Equals(type2) ? 5 : typeof(long).Equals(type2) ? 4 : typeof(int).Equals(type2) ? 3 : typeof(short).Equals(type2) ? 2 : 1;

					return type1Value - type2Value;
				}
			}
			// Two wrapped arrays are ordered by their element types, recursively, e.g. wrapped
			// int[] versus wrapped double[] compares int with double.
			if (type1.IsGenericType && type1.GetGenericTypeDefinition().Equals(typeof(StateObjectWrapper<>)) &&
				type1.GetGenericArguments()[0].IsArray && type2.IsGenericType 
				&& type2.GetGenericTypeDefinition().Equals(typeof(StateObjectWrapper<>)) &&
				type2.GetGenericArguments()[0].IsArray) {
				return CompareTypes(type1.GetGenericArguments()[0].GetElementType(), type2.GetGenericArguments()[0].GetElementType());
			}
			return null;
		}
		/// <summary>
		/// Returns the narrowest type both inputs can be converted to, or null if there is none. An
		/// empty option combined with T gives MutableNullable&lt;T&gt;. Nullables are unified on
		/// their inner types, and plain numerics by CompareTypes rank.
		/// </summary>
		static Type GetMostGeneralType (Type type1, Type type2)
		{
			if (type1 == null || type2 == null) {
				return null;
			}
			if (type1.Equals (type2)) {
				return type1;
			}
			// An empty option carries no inner type, so the other side decides it. For example,
			// EmptyOption with int gives MutableNullable<int>, and EmptyOption with
			// MutableNullable<int> stays as that nullable.
			if (typeof(EmptyOption).Equals(type1))
			{
				if (type2.IsGenericType && type2.GetGenericTypeDefinition() == typeof(MutableNullable<>)) {
					return type2;
				}
				return typeof(MutableNullable<>).MakeGenericType(new Type[] { type2 });
			}
			if (typeof(EmptyOption).Equals(type2))
			{
				if (type1.IsGenericType && type1.GetGenericTypeDefinition() == typeof(MutableNullable<>)) {
					return type1;
				}
				return typeof(MutableNullable<>).MakeGenericType(new Type[] { type1 });
			}
			// Both nullable: unify the inner types and rewrap, e.g. MutableNullable<int> with
			// MutableNullable<long> gives MutableNullable<long>. A null inner result propagates as
			// null.
			if (type1.IsGenericType && type1.GetGenericTypeDefinition() == typeof(MutableNullable<>) &&
				type2.IsGenericType && type2.GetGenericTypeDefinition() == typeof(MutableNullable<>)) {
				var mostGeneralInteriorType = GetMostGeneralType (type1.GetGenericArguments()[0], type2.GetGenericArguments()[0]);
				if (mostGeneralInteriorType == null) {
					return mostGeneralInteriorType;
				}
				return typeof(MutableNullable<>).MakeGenericType (new Type[] { mostGeneralInteriorType });
			}
			// One side nullable, the other plain: the plain type joins the inner type and the
			// result stays nullable, e.g. MutableNullable<int> with double gives
			// MutableNullable<double>.
			if (type1.IsGenericType && type1.GetGenericTypeDefinition() == typeof(MutableNullable<>)) {
				var mostGeneralInteriorType = GetMostGeneralType(type1.GetGenericArguments()[0], type2);
				if (mostGeneralInteriorType == null) {
					return mostGeneralInteriorType;
				}
				return typeof(MutableNullable<>).MakeGenericType(new Type[] { mostGeneralInteriorType });
			}
			if (type2.IsGenericType && type2.GetGenericTypeDefinition() == typeof(MutableNullable<>)) {
				var mostGeneralInteriorType = GetMostGeneralType(type1, type2.GetGenericArguments()[0]);
				if (mostGeneralInteriorType == null) {
					return mostGeneralInteriorType;
				}
				return typeof(MutableNullable<>).MakeGenericType(new Type[] { mostGeneralInteriorType });
			}
			// The remaining cases go to CompareTypes. Null (unordered) yields null, and otherwise
			// the higher-ranked type wins, with type1 kept on a tie.
			int? compare = CompareTypes(type1, type2);
			if (default(int?).Equals(compare)) {
				return null;
			}
			else {
				return (compare < 0) ? type2 : type1;
			}
		}

		/// <summary>
		/// Checks whether a value of myType may be used as desiredType and, when code is generated,
		/// emits the conversion for the value already on the stack. Returns false when the pair is
		/// not convertible. Throws NotSupportedException for target types it has no rule for,
		/// unless both types are equal.
		/// </summary>
		static bool LosslessCast (Type myType, Type desiredType, State userState)
		{
			if (myType.Equals (desiredType)) {
				return true;
			}
			var ilGen = userState.Item2.ILGen;
			bool generateCode = userState.Item3;
			// Wrapped array to wrapped array: with code generation, a new array of the target
			// element type is built by converting each element in a loop. Without it, only the
			// element conversion is checked recursively.
			if (myType.IsGenericType && myType.GetGenericTypeDefinition().Equals(typeof(StateObjectWrapper<>)) &&
				myType.GetGenericArguments()[0].IsArray && desiredType.IsGenericType && desiredType.GetGenericTypeDefinition().Equals(typeof(StateObjectWrapper<>)) &&
				desiredType.GetGenericArguments()[0].IsArray) {

				var typeOfOriginalElement = myType.GetGenericArguments()[0].GetElementType();
				var typeOfDesiredArray = desiredType.GetGenericArguments()[0].GetElementType();
				var typeOfDesiredContainedArray = typeOfDesiredArray.MakeArrayType();
				var typeOfDesiredStateObject = typeof(StateObjectWrapper<>).MakeGenericType(new[] { typeOfDesiredContainedArray });

				if (generateCode) {
					// The source array is taken out of the wrapper's Object field into a local, so
					// it can be indexed on every iteration while the new array stays on the stack.
					var orig = ilGen.DeclareLocal(myType.GetGenericArguments()[0]);
					ilGen.Emit(System.Reflection.Emit.OpCodes.Ldfld, myType.GetField("Object"));
					ilGen.Emit(System.Reflection.Emit.OpCodes.Stloc, orig);


					ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc, orig);
					ilGen.Emit(System.Reflection.Emit.OpCodes.Ldlen);
					// Allocates the target array with the same length as the source. Its reference
					// stays on the stack for the whole loop.
					ilGen.Emit(System.Reflection.Emit.OpCodes.Newarr, typeOfDesiredArray);

					var iter = ilGen.DeclareLocal(typeof(int));
					ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4_0);
					ilGen.Emit(System.Reflection.Emit.OpCodes.Stloc, iter);

					var loopLabel = ilGen.DefineLabel();
					var endLabel = ilGen.DefineLabel();
                    // Loop head: reads the target array's length through a duplicate of its
                    // reference and leaves the loop when length <= iter. With length 3, iterations
                    // run for iter 0, 1 and 2.
                    ilGen.MarkLabel(loopLabel);
                    //check for end of array
                    ilGen.Emit(System.Reflection.Emit.OpCodes.Dup);
                    ilGen.Emit(System.Reflection.Emit.OpCodes.Ldlen);
                    ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc, iter);
					ilGen.Emit (System.Reflection.Emit.OpCodes.Ble, endLabel);
                    //duplicate reference to enclosing array that will be used as destination for next insertion
                    ilGen.Emit(System.Reflection.Emit.OpCodes.Dup);
					ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc, iter);
					ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc, orig);
					ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc, iter);

					ilGen.Emit(System.Reflection.Emit.OpCodes.Ldelem, typeOfOriginalElement);
					if (!LosslessCast(typeOfOriginalElement, typeOfDesiredArray, userState)) {
						return false;
					}
					ilGen.Emit (System.Reflection.Emit.OpCodes.Stelem, typeOfDesiredArray);

					ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc, iter);
					ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4_1);
					ilGen.Emit(System.Reflection.Emit.OpCodes.Add_Ovf);
					ilGen.Emit(System.Reflection.Emit.OpCodes.Stloc, iter);

					ilGen.Emit(System.Reflection.Emit.OpCodes.Br, loopLabel);

					ilGen.MarkLabel(endLabel);

					// The false argument goes to the wrapper constructor together with the new
					// array, matching how ArrayValue and ArrayConstructor build their wrappers.
					ilGen.Emit (System.Reflection.Emit.OpCodes.Ldc_I4_0);
					ilGen.Emit (System.Reflection.Emit.OpCodes.Newobj, typeOfDesiredStateObject.GetConstructor(new []{typeOfDesiredContainedArray, typeof(bool)}));
				}
				else {
					// Type-only path: the arrays are convertible exactly when their element types
					// are.
					return LosslessCast(typeOfOriginalElement, typeOfDesiredArray, userState);
				}
				return true;
			}
			// An empty option converts only into a MutableNullable. The value is produced by
			// RuntimeLibrary.CreateDefault instantiated for the target type, since nothing on the
			// stack holds data.
			if (typeof(EmptyOption).Equals(myType)) {
				if (!desiredType.IsGenericType || desiredType.GetGenericTypeDefinition() != typeof(MutableNullable<>)) {
					return false;
				}
				if (generateCode) {
					ilGen.Emit(System.Reflection.Emit.OpCodes.Call, typeof(RuntimeLibrary).GetMethod("CreateDefault").MakeGenericMethod(desiredType));
				}
				return true;
			}
			// Target is nullable. A nullable source is unwrapped, converted and rewrapped; a plain
			// source is converted to the inner type and wrapped.
			if (desiredType.IsGenericType && desiredType.GetGenericTypeDefinition() == typeof(MutableNullable<>)) {
				var desiredInner = desiredType.GetGenericArguments()[0];
				if (myType.IsGenericType && myType.GetGenericTypeDefinition() == typeof(MutableNullable<>)) {
					var myInner = myType.GetGenericArguments()[0];
					if (generateCode) {
						var mutableNullableEmpty = ilGen.DefineLabel();
						var mutableNullableEnd = ilGen.DefineLabel();
						// Reads HasValue from a duplicate of the source. When it is true, control
						// jumps to the unwrap path; otherwise the source is popped and a default
						// target value is created in its place.
						ilGen.Emit(System.Reflection.Emit.OpCodes.Dup);
						ilGen.Emit(System.Reflection.Emit.OpCodes.Ldfld, myType.GetField("HasValue"));
						ilGen.Emit(System.Reflection.Emit.OpCodes.Brtrue_S, mutableNullableEmpty);
						ilGen.Emit(System.Reflection.Emit.OpCodes.Pop);
						ilGen.Emit(System.Reflection.Emit.OpCodes.Call, typeof(RuntimeLibrary).GetMethod("CreateDefault").MakeGenericMethod(desiredType));
						ilGen.Emit(System.Reflection.Emit.OpCodes.Br_S, mutableNullableEnd);
						ilGen.MarkLabel(mutableNullableEmpty);
						// The Value field is loaded and converted to the target inner type, then
						// wrapped by the target's one-argument constructor. Both branches meet at
						// the end label with one target value on the stack.
						ilGen.Emit(System.Reflection.Emit.OpCodes.Ldfld, myType.GetField("Value"));
						if (!LosslessCast(myInner, desiredInner, userState)) {
							return false;
						}
						if (generateCode) {
							ilGen.Emit(System.Reflection.Emit.OpCodes.Newobj, desiredType.GetConstructor(new Type[] { desiredInner }));
						}
						ilGen.MarkLabel(mutableNullableEnd);
						return true;
					}
					else {
						return LosslessCast(myInner, desiredInner, userState);
					}
				}
				else {
					// Plain value into a nullable, e.g. int into MutableNullable<double>: the
					// value is converted to double first, then passed to the
					// MutableNullable<double> constructor.
					if (!LosslessCast(myType, desiredInner, userState)) {
						return false;
					}
					else {
						if (generateCode) {
							ilGen.Emit(System.Reflection.Emit.OpCodes.Newobj, desiredType.GetConstructor(new Type[] { desiredInner }));
						}
						return true;
					}
				}
			}
			else if (typeof(double).Equals(desiredType)) {
				// Only long and the int-sized types widen to double. A double target from any
				// other source falls through to the final return false.
				if (typeof(long).Equals(myType) || IsInt32StackType(myType)) {
					if (generateCode) {
						// In safe-code mode the conversion goes through the TimeConstraintCompiler
						// helper, told whether the source is long. Otherwise a plain Conv_R8 is
						// emitted.
						if (userState.Item1.Configuration.GenerateSafeCode) {
							TimeConstraintCompiler.GenerateCheckedIntegerToDouble(ilGen,typeof(long).Equals(myType));
						}
						else {
							ilGen.Emit(System.Reflection.Emit.OpCodes.Conv_R8);
						}
					}
					return true;
				}
			}
			else if (typeof(long).Equals(desiredType) || IsInt32StackType(desiredType)) {
				// Picks the overflow-checked and unchecked conversion opcodes for the integer
				// target. byte uses the unsigned U1 forms, so negative values fail the checked
				// conversion.
				System.Reflection.Emit.OpCode checkedOpCode, uncheckedOpCode;
				if (typeof(long).Equals(desiredType)) {
					checkedOpCode = System.Reflection.Emit.OpCodes.Conv_Ovf_I8;
					uncheckedOpCode = System.Reflection.Emit.OpCodes.Conv_I8;
				}
				else if (typeof(int).Equals(desiredType)) {
					checkedOpCode = System.Reflection.Emit.OpCodes.Conv_Ovf_I4;
					uncheckedOpCode = System.Reflection.Emit.OpCodes.Conv_I4;
				}
				else if (typeof(short).Equals(desiredType)) {
					checkedOpCode = System.Reflection.Emit.OpCodes.Conv_Ovf_I2;
					uncheckedOpCode = System.Reflection.Emit.OpCodes.Conv_I2;
				}
				else if (typeof(byte).Equals(desiredType)) {
					checkedOpCode = System.Reflection.Emit.OpCodes.Conv_Ovf_U1;
					uncheckedOpCode = System.Reflection.Emit.OpCodes.Conv_U1;
				}
				else {
					throw new NotSupportedException();
				}
				// double to an integer: safe mode hands both opcodes to the helper, which picks
				// one through the selector. Otherwise the checked opcode is used, so values out of
				// range throw OverflowException at run time.
				if (typeof(double).Equals(myType)) {
					if (generateCode) {
                        if (userState.Item1.Configuration.GenerateSafeCode) {
							TimeConstraintCompiler.GenerateCheckedDoubleToInteger(ilGen, useChecked => useChecked ? checkedOpCode : uncheckedOpCode, false);
						}
						else {
							ilGen.Emit(checkedOpCode);
						}
					}
					return true;
				}
				else if (typeof(long).Equals(myType) || IsInt32StackType(myType)) {
					// Integer to integer. A conversion is emitted only when the target is long,
					// the source is byte, or the source ranks above the target (CompareTypes is
					// null-safe here: null > 0 is false). For example, int to long emits
					// Conv_Ovf_I8, long to int emits Conv_Ovf_I4, and short to int emits nothing.
					if (generateCode && (typeof(long).Equals(desiredType) || typeof(byte).Equals(myType) || CompareTypes(myType, desiredType) > 0)) {
						ilGen.Emit(checkedOpCode);
					}
					return true;
				}
			}
			else {
				// Targets other than nullable, double and the integer types have no conversion
				// rule; equal types were accepted at the top.
				throw new NotSupportedException();
			}
			// Reached when the target is numeric but the source is not a numeric type the branch
			// accepts.
			return false;
		}
		/// <summary>
		/// The types that occupy an int32 slot on the IL evaluation stack.
		/// </summary>
		public static bool IsInt32StackType(Type t) {
			return typeof(int).Equals(t) || typeof(short).Equals(t) || typeof(byte).Equals(t);
		}

		/// <summary>
		/// Shared operand handling for binary operators; it leaves both operands on the stack,
		/// converted to the returned common type. The right operand is first dispatched without
		/// code only to learn its type. That way the left conversion can be emitted right after the
		/// left code, before any right-operand IL.
		/// </summary>
		Type PrepareBinaryOperator (BinaryOperator element, State userState)
		{
			var generateCode = userState.Item3;

			var leftType = Dispatch (element.Left, userState);
			// This type-only pass emits nothing, so the right operand is visited twice in total:
			// once for its type and once for its code.
			var rightType = Dispatch (element.Right, NoCodeGeneration(userState));
			var overallType = GetMostGeneralType (leftType, rightType);
			if (overallType == null) {
				ErrorUnexpectedType (element);
			}
			if (!LosslessCast (leftType, overallType, userState)) {
				throw new InvalidOperationException ();
			}
			// Right operand code comes after the left operand's conversion, so the stack holds
			// converted left below right. Its conversion follows immediately.
			Dispatch (element.Right, userState);
			if (!LosslessCast (rightType, overallType, userState)) {
				throw new InvalidOperationException ();
			}
			return overallType;
		}

		/// <summary>
		/// Compiles a comparison as a region clock constraint when the configuration uses region
		/// time and the expression is classed as a clock expression. Returns true when it handled
		/// the comparison, and false when the caller should compile it as an ordinary comparison.
		/// </summary>
		bool TryComputeClockConstraintWithRegion (Comparison element, State userState)
		{
			var compiledState = userState.Item1;
			var ilGen = userState.Item2.ILGen;
			bool generateCode = userState.Item3;
			if (compiledState.Configuration.TimeType != ExplorationTimeType.Regions) {
				return false;
			}
			if ((element.ExpressionClass & ExpressionClass.Clock) != ExpressionClass.Clock) {
				return false;
			}
			// A clock comparison that does not parse as an atomic constraint is a compile error,
			// not a fallback to numeric comparison.
			var atomicClockConstraint = AtomicClockConstraint.Parse(element, false);
			if (atomicClockConstraint == null) {
				throw new Modularity.ErrorException (string.Empty, "Invalid clock constraint.", element.Location);
			}
			// Type-only callers only need to know that the result is bool.
			if (!generateCode) {
				return true;
			}
			// Casting to object makes this a reference null check, bypassing any == operator the
			// clock type defines. A missing second clock means a single-clock bound rather than a
			// difference bound.
			if ((Object)atomicClockConstraint.ClockTwo == null) {
				compiledState.GenerateLoadRegion(ilGen, userState.Item2.PushStateVariableAddress, true);
				// Stack for the Region call: region, clock index from ClockVariables, then the
				// bound value as int32.
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, compiledState.ClockVariables[atomicClockConstraint.ClockOne.Variable]);
				var typeOfValue = Dispatch (atomicClockConstraint.Value, userState);
				// The Region methods take an int bound: long is narrowed with an overflow check,
				// double goes through the checked helper, and anything else is a type error.
				if (!IsInt32StackType(typeOfValue)) {
					if (typeof(long).Equals(typeOfValue)) {
						ilGen.Emit(System.Reflection.Emit.OpCodes.Conv_Ovf_I4);
					}
					else if (typeof(double).Equals(typeOfValue)) {
						TimeConstraintCompiler.GenerateCheckedDoubleToInteger(ilGen, null, true);
					}
					else {
						ErrorUnexpectedType (atomicClockConstraint.Value);
					}
				}
				// The Region method is chosen by name, "IsClock" plus the operator's ToString
				// text. The method for the difference form is "IsClockDifference" plus that text.
				var methodName = "IsClock" + atomicClockConstraint.Operator.ToString();
				ilGen.Emit(System.Reflection.Emit.OpCodes.Call, typeof(Region).GetMethod(methodName));	
			}
			else {
				// Difference constraint: both clock indices are pushed before the bound value.
				compiledState.GenerateLoadRegion(ilGen, userState.Item2.PushStateVariableAddress, true);
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, compiledState.ClockVariables[atomicClockConstraint.ClockOne.Variable]);
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, compiledState.ClockVariables[atomicClockConstraint.ClockTwo.Variable]);
				var typeOfValue = Dispatch(atomicClockConstraint.Value, userState);
				if (!IsInt32StackType(typeOfValue)) {
					if (typeof(long).Equals(typeOfValue)) {
						ilGen.Emit(System.Reflection.Emit.OpCodes.Conv_Ovf_I4);
					}
					else if (typeof(double).Equals(typeOfValue)) {
						TimeConstraintCompiler.GenerateCheckedDoubleToInteger(ilGen, null, true);
					}
					else {
						ErrorUnexpectedType(atomicClockConstraint.Value);
					}
				}
				var methodName = "IsClockDifference" + atomicClockConstraint.Operator.ToString();
				ilGen.Emit(System.Reflection.Emit.OpCodes.Call, typeof(Region).GetMethod(methodName));
			}

			return true;
		}

		/// <summary>
		/// Fallback for expression kinds with no specific overload; it always throws with the
		/// expression text.
		/// </summary>
		protected override Type Compute (Expression element, State userState)
		{
			throw new Modularity.ErrorException (string.Empty, string.Format ("Unsupported expression type: {0}", element.ToString()), element.Location);
		}

		/// <summary>
		/// Arithmetic on the common operand type. double uses plain Add; long and int use Add_Ovf,
		/// which throws OverflowException at run time on overflow. Any other common type, including
		/// short, byte and non-numeric types, is a type error.
		/// </summary>
		protected override Type Compute (Addition element, State userState)
		{
			var ilGen = userState.Item2.ILGen;
			bool generateCode = userState.Item3;
			var type = PrepareBinaryOperator (element, userState);
			if (generateCode) {
				if (typeof(double).Equals (type)) {
					ilGen.Emit (System.Reflection.Emit.OpCodes.Add);
				}
				else if (typeof(long).Equals (type) || typeof(int).Equals (type)) {
					ilGen.Emit (System.Reflection.Emit.OpCodes.Add_Ovf);
				}
				else {
					ErrorUnexpectedType (element);
				}
			}
			return type;
		}
		/// <summary>
		/// Builds an array of given length whose elements come from element.Expression evaluated
		/// once per index, with element.Variable bound to the index. Without code generation, only
		/// the declared runtime type is returned, and neither the length nor the element expression
		/// is visited.
		/// </summary>
		protected override Type Compute (ArrayConstructor element, State userState)
		{
			var ilGen = userState.Item2.ILGen;
			bool generateCode = userState.Item3;
			var type = userState.Item1.GetRuntimeType(element.Type, false);
			if (generateCode) {
				var arrayType = type.GetGenericArguments () [0];
				var elementType = arrayType.GetElementType ();
				// The length must be exactly int; it stays on the stack as the Newarr operand.
				var lengthType = Dispatch (element.Length, userState);
				if (!typeof(int).Equals(lengthType)) {
					ErrorUnexpectedType (element.Length);
				}
				ilGen.Emit (System.Reflection.Emit.OpCodes.Newarr, elementType);
				var iter = ilGen.DeclareLocal (typeof(int));
				ilGen.Emit (System.Reflection.Emit.OpCodes.Ldc_I4_0);
				ilGen.Emit (System.Reflection.Emit.OpCodes.Stloc, iter);
				// The loop counter's local slot is registered under the bound variable, so
				// references inside element.Expression read the current index.
				userState.Item2.LocalVariables.Add (element.Variable.Variable, (short)iter.LocalIndex);
				try {
					var loopLabel = ilGen.DefineLabel ();
					var endLabel = ilGen.DefineLabel ();
					ilGen.MarkLabel (loopLabel);
					ilGen.Emit (System.Reflection.Emit.OpCodes.Dup);
					ilGen.Emit (System.Reflection.Emit.OpCodes.Ldlen);
					ilGen.Emit (System.Reflection.Emit.OpCodes.Ldloc, iter);
					// Loop exit when length equals iter; an array of length 0 exits before
					// evaluating the element expression at all.
					ilGen.Emit (System.Reflection.Emit.OpCodes.Beq, endLabel);
					ilGen.Emit (System.Reflection.Emit.OpCodes.Dup);
					ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc, iter);
					if (!LosslessCast(Dispatch (element.Expression, userState), elementType, userState)) {
						ErrorUnexpectedType (element.Expression);
					}
					ilGen.Emit(System.Reflection.Emit.OpCodes.Stelem, elementType);

					ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloc, iter);
					ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4_1);
					ilGen.Emit(System.Reflection.Emit.OpCodes.Add_Ovf);
					ilGen.Emit(System.Reflection.Emit.OpCodes.Stloc, iter);

					ilGen.Emit(System.Reflection.Emit.OpCodes.Br, loopLabel);

					ilGen.MarkLabel(endLabel);
				}
				finally {
					// The binding is removed even when a type error is thrown inside the loop, so
					// the variable does not leak into later expressions in the same compilation
					// context.
					userState.Item2.LocalVariables.Remove (element.Variable.Variable);
				}
				// Wraps the filled array with the runtime wrapper type's (array, bool)
				// constructor, passing false.
				ilGen.Emit (System.Reflection.Emit.OpCodes.Ldc_I4_0);
				ilGen.Emit (System.Reflection.Emit.OpCodes.Newobj, type.GetConstructor(new[]{arrayType, typeof(bool)}));
				//leaves reference to array in the stack
			}
			return type;
		}
		/// <summary>
		/// Array literal: allocates an array of the literal's length and stores each element after
		/// converting it to the declared element type. For example, a literal with an int element
		/// in a double array gets Conv_R8 (or the safe helper) before its Stelem.
		/// </summary>
		protected override Type Compute (ArrayValue element, State userState)
		{
			var ilGen = userState.Item2.ILGen;
			bool generateCode = userState.Item3;
			var type = userState.Item1.GetRuntimeType(element.Type, false);
			if (generateCode) {
				var arrayType = type.GetGenericArguments () [0];
				var elementType = arrayType.GetElementType ();
				// Each element store needs the array, the index and the value on the stack, so the
				// array reference is duplicated once per element.
				ilGen.Emit (System.Reflection.Emit.OpCodes.Ldc_I4, element.Elements.Length);
				ilGen.Emit (System.Reflection.Emit.OpCodes.Newarr, elementType);
				for (int i = 0; i < element.Elements.Length; i++) {
					ilGen.Emit (System.Reflection.Emit.OpCodes.Dup);
					ilGen.Emit (System.Reflection.Emit.OpCodes.Ldc_I4, i);
					if (!LosslessCast (Dispatch (element.Elements [i], userState), elementType, userState)) {
						ErrorUnexpectedType (element.Elements [i]);
					}
					ilGen.Emit(System.Reflection.Emit.OpCodes.Stelem, elementType);
				}
				ilGen.Emit (System.Reflection.Emit.OpCodes.Ldc_I4_0);
				ilGen.Emit (System.Reflection.Emit.OpCodes.Newobj, type.GetConstructor(new[]{arrayType, typeof(bool)}));
				//leaves reference to array in the stack
			}
			return type;
		}
		/// <summary>
		/// Short-circuit AND. The left value is duplicated and tested; if it is false, that copy
		/// stays as the result and control skips the right operand. Otherwise the copy is popped
		/// and the right result replaces it. Type-only mode returns bool without visiting either
		/// side.
		/// </summary>
		protected override Type Compute (BooleanAnd element, State userState)
		{
			var ilGen = userState.Item2.ILGen;
			bool generateCode = userState.Item3;
			System.Reflection.Emit.Label endLabel = generateCode ? ilGen.DefineLabel () : default(System.Reflection.Emit.Label);
			if (!generateCode) {
				return typeof(bool);
			}
			var leftType = Dispatch (element.Left, userState);
			if (!typeof(bool).Equals (leftType)) {
				ErrorUnexpectedType (element.Left);
			}
			ilGen.Emit (System.Reflection.Emit.OpCodes.Dup);
			ilGen.Emit (System.Reflection.Emit.OpCodes.Brfalse, endLabel);
			ilGen.Emit (System.Reflection.Emit.OpCodes.Pop);
			var rightType = Dispatch (element.Right, userState);
			if (!typeof(bool).Equals (rightType)) {
				ErrorUnexpectedType (element.Right);
			}
			ilGen.MarkLabel (endLabel);
			return typeof(bool);
		}
		/// <summary>
		/// Logical NOT via comparison with zero: 0 becomes 1 and 1 becomes 0.
		/// </summary>
		protected override Type Compute (BooleanNot element, State userState)
		{
			var ilGen = userState.Item2.ILGen;
			bool generateCode = userState.Item3;
			if (!generateCode) {
				return typeof(bool);
			}
			var myType = Dispatch (element.Expression, userState);
			if (!typeof(bool).Equals (myType)) {
				ErrorUnexpectedType (element.Expression);
			}
			ilGen.Emit (System.Reflection.Emit.OpCodes.Ldc_I4_0);
			ilGen.Emit (System.Reflection.Emit.OpCodes.Ceq);
			return typeof(bool);
		}
		/// <summary>
		/// Short-circuit OR, the mirror of BooleanAnd: a true left value jumps to the end and stays
		/// as the result, and otherwise the right operand's result is used.
		/// </summary>
		protected override Type Compute (BooleanOr element, State userState)
		{
			var ilGen = userState.Item2.ILGen;
			bool generateCode = userState.Item3;
			System.Reflection.Emit.Label endLabel = generateCode ? ilGen.DefineLabel () : default(System.Reflection.Emit.Label);
			if (!generateCode) {
				return typeof(bool);
			}
			var leftType = Dispatch (element.Left, userState);
			if (!typeof(bool).Equals (leftType)) {
				ErrorUnexpectedType (element.Left);
			}
			ilGen.Emit (System.Reflection.Emit.OpCodes.Dup);
			ilGen.Emit (System.Reflection.Emit.OpCodes.Brtrue, endLabel);
			ilGen.Emit (System.Reflection.Emit.OpCodes.Pop);
			var rightType = Dispatch (element.Right, userState);
			if (!typeof(bool).Equals (rightType)) {
				ErrorUnexpectedType (element.Right);
			}
			ilGen.MarkLabel (endLabel);
			return typeof(bool);
		}
		/// <summary>
		/// Booleans are pushed as int32 1 or 0.
		/// </summary>
		protected override Type Compute (BooleanValue element, State userState)
		{
			var ilGen = userState.Item2.ILGen;
			if (userState.Item3) {
				if (element.Value) {
					ilGen.Emit (System.Reflection.Emit.OpCodes.Ldc_I4_1);
				}
				else {
					ilGen.Emit (System.Reflection.Emit.OpCodes.Ldc_I4_0);
				}
			}
			return typeof(bool);
		}
		protected override Type Compute (ConstantValue element, State userState)
		{
			var ilGen = userState.Item2.ILGen;
			if (userState.Item3) {
				// Only E and PI are known constants; any other value throws even in type-only
				// mode? No: the check sits inside the emit branch, so type-only mode just returns
				// double.
				if (element.Value == MathematicalConstant.E) {
					ilGen.Emit (System.Reflection.Emit.OpCodes.Ldc_R8, Math.E);
				}
				else if (element.Value == MathematicalConstant.PI) {
					ilGen.Emit (System.Reflection.Emit.OpCodes.Ldc_R8, Math.PI);
				}
				else {
					throw new InvalidOperationException ();
				}
			}
			return typeof(double);
		}
		/// <summary>
		/// Conditional expression. The condition must be bool, and a false value jumps to the
		/// alternative. Both branches end with a value of the common type GetMostGeneralType picks.
		/// For example, int and double branches both yield double.
		/// </summary>
		protected override Type Compute (Choice element, State userState)
		{
			var ilGen = userState.Item2.ILGen;
			bool generateCode = userState.Item3;
			System.Reflection.Emit.Label endLabel = generateCode ? ilGen.DefineLabel () : default(System.Reflection.Emit.Label);
			System.Reflection.Emit.Label falseLabel = generateCode ? ilGen.DefineLabel () : default(System.Reflection.Emit.Label);
			var conditionType = Dispatch (element.Condition, userState);
			if (!typeof(bool).Equals (conditionType)) {
				ErrorUnexpectedType (element.Condition);
			}
			if (generateCode) {
				ilGen.Emit (System.Reflection.Emit.OpCodes.Brfalse, falseLabel);
			}
			var consequenceType = Dispatch (element.Consequence, userState);
			// The alternative is typed without emitting code first, so the consequence's
			// conversion can be emitted before the jump over the alternative.
			var alternativeType = Dispatch (element.Alternative, NoCodeGeneration(userState));
			var overallType = GetMostGeneralType (consequenceType, alternativeType);
			if (overallType == null) {
				ErrorUnexpectedType (element);
			}
			if (!LosslessCast (consequenceType, overallType, userState)) {
				throw new InvalidOperationException ();
			}
			if (generateCode) {
				// The consequence path jumps past the alternative, whose code starts at
				// falseLabel.
				ilGen.Emit (System.Reflection.Emit.OpCodes.Br, endLabel);
			}
			if (generateCode) {
				ilGen.MarkLabel (falseLabel);
			}
			// Second, code-emitting pass over the alternative; its conversion to the common type
			// follows immediately.
			var otherAlternativeType = Dispatch (element.Alternative, userState);
			if (!LosslessCast (alternativeType, overallType, userState)) {
				throw new InvalidOperationException ();
			}
			if (generateCode) {
				ilGen.MarkLabel (endLabel);
			}
			return overallType;
		}
		protected override Type Compute (ConstantReference element, State userState)
		{
			// A constant with no value is a model parameter, which this compiler rejects. The
			// error points at the constant's declaration when it has a location.
			if (element.Constant.Value == null) {
				throw new Modularity.ErrorException (string.Empty, "Parameters are not supported.", element.Constant.Location ?? element.Location);
			}
			// The constant's value expression is compiled inline, so its type is the reference's
			// type.
			return Dispatch (element.Constant.Value, userState);
		}
		protected override Type Compute (Division element, State userState)
		{
            var ilGen = userState.Item2.ILGen;
			bool generateCode = userState.Item3;
			// Division always produces at least double: double is folded in first, so int / int
			// yields double and both operands are converted before Div.
			Type overallType = typeof(double);
			var leftType = Dispatch (element.Left, userState);
			var rightType = Dispatch (element.Right, NoCodeGeneration(userState));
			overallType = GetMostGeneralType (element, overallType, leftType, rightType);
			if (overallType == null) {
				ErrorUnexpectedType (element);
			}
			if (!LosslessCast (leftType, overallType, userState)) {
				throw new InvalidOperationException ();
			}
			Dispatch (element.Right, userState);
			if (!LosslessCast (rightType, overallType, userState)) {
				throw new InvalidOperationException ();
			}
			if (generateCode) {
				if (typeof(double).Equals (overallType)) {
					ilGen.Emit (System.Reflection.Emit.OpCodes.Div);
				}
				else {
					// No integer division is emitted here; any common type other than double is a
					// type error.
					ErrorUnexpectedType (element);
				}
			}
			return overallType;
		}
		/// <summary>
		/// An empty option emits nothing; its runtime value is created only when LosslessCast
		/// converts it to a concrete MutableNullable.
		/// </summary>
		protected override Type Compute (EmptyOption element, State userState)
		{
			var ilGen = userState.Item2.ILGen;
			return typeof(EmptyOption);
		}
		protected override Type Compute (Equal element, State userState)
		{
			// A clock constraint in region mode is compiled by the region path and skips the
			// ordinary comparison.
			if (TryComputeClockConstraintWithRegion (element, userState)) {
				return typeof(bool);
			}
			var ilGen = userState.Item2.ILGen;
			bool generateCode = userState.Item3;
			// Type-only mode returns bool without visiting either operand.
			if (!generateCode) {
				return typeof(bool);
			}
			var type = PrepareBinaryOperator (element, userState);
			ComputeEquals(element, type, userState);
			return typeof(bool);
		}

		/// <summary>
		/// Emits equality for two values of overallType already on the stack, leaving int32 1 or 0.
		/// Nullable and wrapper types are compared structurally by recursing on their inner types.
		/// </summary>
		static void ComputeEquals(Expression originalElement, Type overallType, State userState) {
			var ilGen = userState.Item2.ILGen;
			// Primitive types compare with Ceq.
			if (typeof(bool).Equals(overallType) || typeof(double).Equals(overallType) || typeof(long).Equals(overallType) || typeof(int).Equals(overallType)) {
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ceq);
			}
			else if (overallType.IsArray && overallType.GetArrayRank() == 1) {
				// One-dimensional arrays are rejected with an explicit message rather than
				// compared.
				throw new Modularity.ErrorException(string.Empty, "Comparisons between arrays are not yet supported.", originalElement.Location);
			}
			else if (overallType.BaseType.Equals(typeof(DatatypeBase))) {
				// Compiled datatypes deriving directly from DatatypeBase are compared by calling
				// their Equals overload that takes the same type.
				ilGen.Emit(System.Reflection.Emit.OpCodes.Call, overallType.GetMethod("Equals", new[] { overallType }));
			}
			else if (overallType.IsGenericType && overallType.GetGenericTypeDefinition() == typeof(MutableNullable<>)) {
				// Nullable equality: both values are stored in locals, right first because it is
				// on top, so their fields can be read by address.
				var finalLabel = ilGen.DefineLabel();
				var right = ilGen.DeclareLocal(overallType);
				ilGen.Emit(System.Reflection.Emit.OpCodes.Stloc, right);
				var left = ilGen.DeclareLocal(overallType);
				ilGen.Emit(System.Reflection.Emit.OpCodes.Stloc, left);
				var bothOrNotBothHaveValue = ilGen.DefineLabel();
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloca, left);
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ldfld, overallType.GetField("HasValue"));
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloca, right);
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ldfld, overallType.GetField("HasValue"));
				// Differing HasValue flags mean not equal, so 0 is pushed. For example, an empty
				// left and a right holding 5 give flags 0 and 1, and the result is 0.
				ilGen.Emit(System.Reflection.Emit.OpCodes.Beq_S, bothOrNotBothHaveValue);
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4_0);
				ilGen.Emit(System.Reflection.Emit.OpCodes.Br, finalLabel);
				ilGen.MarkLabel(bothOrNotBothHaveValue);
				var nonNullValues = ilGen.DefineLabel();
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloca, left);
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ldfld, overallType.GetField("HasValue"));
				// Equal flags: if both are empty the result is 1; if both have values, the Values
				// are compared by recursing on the inner type.
				ilGen.Emit(System.Reflection.Emit.OpCodes.Brtrue, nonNullValues);
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4_1);
				ilGen.Emit(System.Reflection.Emit.OpCodes.Br, finalLabel);
				ilGen.MarkLabel(nonNullValues);
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloca, left);
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ldfld, overallType.GetField("Value"));
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloca, right);
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ldfld, overallType.GetField("Value"));
				ComputeEquals(originalElement, overallType.GetGenericArguments()[0], userState);
				ilGen.MarkLabel(finalLabel);
			}
			else if (overallType.IsGenericType && overallType.GetGenericTypeDefinition() == typeof(StateObjectWrapper<>)) {
				// Wrapper equality stores both wrappers, then compares their Object fields using
				// the wrapped type's rule. For a wrapped one-dimensional array this reaches the
				// array error above.
				var right = ilGen.DeclareLocal(overallType);
				ilGen.Emit(System.Reflection.Emit.OpCodes.Stloc, right);
				var left = ilGen.DeclareLocal(overallType);
				ilGen.Emit(System.Reflection.Emit.OpCodes.Stloc, left);
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloca, left);
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ldfld, overallType.GetField("Object"));
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ldloca, right);
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ldfld, overallType.GetField("Object"));

				ComputeEquals(originalElement, overallType.GetGenericArguments()[0], userState);
			}
			else {
				ErrorUnexpectedType(originalElement);
			}
		}

		/// <summary>
		/// Maps a function symbol to a System.Math or RuntimeLibrary method name. Ceil maps to
		/// "Ceiling"; any other symbol gets its name with the first character upper-cased and the
		/// rest unchanged.
		/// </summary>
		string GetMathFunctionName (FunctionSymbol fs)
		{
			if (fs == FunctionSymbol.Ceil) { // differs
				return "Ceiling";
			}
			return char.ToUpperInvariant (fs.Name[0]) + fs.Name.Substring (1);
		}
		/// <summary>
		/// Maps the listed symbols to fixed names and returns null for all others.
		/// </summary>
		string GetRationalFunctionName (FunctionSymbol fs)
		{
			if (fs == FunctionSymbol.Min) { 
				return "Min";
			}
			if (fs == FunctionSymbol.Max) {
				return "Max";
			}
			if (fs == FunctionSymbol.Abs) {
				return "Abs";
			}
			if (fs == FunctionSymbol.Floor) {
				return "Floor";
			}
			if (fs == FunctionSymbol.Ceil) {
				return "Ceil";
			}
			if (fs == FunctionSymbol.Sign) {
				return "Sign";
			}
			if (fs == FunctionSymbol.Pow) {
				return "Pow";
			}
			return null;
		}
		/// <summary>
		/// Compiles built-in and user-defined function calls, returning the result type. Min, Max
		/// and Abs keep the operands' common type. Floor, Ceil and Sign return int. The
		/// transcendental functions and Pow return double. User-defined functions return the
		/// compiled method's return type.
		/// </summary>
		protected override Type Compute (FunctionCall element, State userState)
		{
			var compiledState = userState.Item1;
			var ilGen = userState.Item2.ILGen;
			bool generateCode = userState.Item3;
			Type overallType;
			if (element.Function == FunctionSymbol.Min || element.Function == FunctionSymbol.Max || element.Function == FunctionSymbol.Abs) {
				// Arity comes from the function symbol's declared parameters; the two-argument
				// case unifies the operands like PrepareBinaryOperator.
				var arity = element.Function.Parameters.Length;
				if (arity == 1) {
					overallType = Dispatch (element.Parameters [0], userState);
				}
				else {
					var leftType = Dispatch (element.Parameters [0], userState);
					var rightType = Dispatch (element.Parameters [1], NoCodeGeneration(userState));
					overallType = GetMostGeneralType (leftType, rightType);
					if (overallType == null) {
						ErrorUnexpectedType (element);
					}
					if (!LosslessCast (leftType, overallType, userState)) {
						throw new InvalidOperationException ();
					}
					Dispatch (element.Parameters [1], userState);
					if (!LosslessCast (rightType, overallType, userState)) {
						throw new InvalidOperationException ();
					}
				}
				if (generateCode) {
					if (typeof(double).Equals (overallType)) {
						// The System.Math overload is found by repeating the operand type arity
						// times, e.g. Max on long resolves Math.Max(long, long).
						ilGen.Emit (System.Reflection.Emit.OpCodes.Call, typeof(System.Math).GetMethod (GetMathFunctionName (element.Function), System.Linq.Enumerable.ToArray (Enumerable.Repeat (typeof(double), arity))));
					}
					else if (typeof(long).Equals (overallType)) {
						ilGen.Emit (System.Reflection.Emit.OpCodes.Call, typeof(System.Math).GetMethod (GetMathFunctionName (element.Function), System.Linq.Enumerable.ToArray(Enumerable.Repeat (typeof(long), arity))));
					}
					else if (IsInt32StackType(overallType)) {
						// int-sized operands select the Math overload for their exact type, e.g.
						// Abs on int calls Math.Abs(int).
						ilGen.Emit(System.Reflection.Emit.OpCodes.Call, typeof(System.Math).GetMethod(GetMathFunctionName(element.Function), System.Linq.Enumerable.ToArray(Enumerable.Repeat(overallType, arity))));
					}
					else {
						ErrorUnexpectedType (element);
					}
				}
			}
			else if (element.Function == FunctionSymbol.Floor || element.Function == FunctionSymbol.Ceil || element.Function == FunctionSymbol.Sign) {
				// Floor, Ceil and Sign always yield int. A double argument and an integer argument
				// to Sign need a call. A long argument to Floor or Ceil is narrowed with a check.
				var paramType = Dispatch(element.Parameters[0], userState);
				overallType = typeof(int);
				if (generateCode) {
					if (typeof(double).Equals(paramType)) {
						// A double argument goes through the RuntimeLibrary method named by
						// GetMathFunctionName, then is narrowed to int with an overflow check.
						ilGen.Emit(System.Reflection.Emit.OpCodes.Call, typeof(RuntimeLibrary).GetMethod(GetMathFunctionName(element.Function), new[] {typeof(double)}));
						ilGen.Emit(System.Reflection.Emit.OpCodes.Conv_Ovf_I4);
					}
					else if (typeof(long).Equals(paramType) || typeof(int).Equals(paramType)) {
						if (element.Function == FunctionSymbol.Sign) {
							// Math.Sign on int or long already returns int.
							ilGen.Emit(System.Reflection.Emit.OpCodes.Call, typeof(System.Math).GetMethod("Sign", new[] {paramType}));
						}
						else if (typeof(long).Equals(paramType)) {
							// Floor and Ceil of an integer are the value itself, so long only
							// needs a checked narrowing to int and int needs no code.
							ilGen.Emit(System.Reflection.Emit.OpCodes.Conv_Ovf_I4);
						}
					}
					else {
						ErrorUnexpectedType(element);
					}
				}
			}
			else if (element.Function == FunctionSymbol.Pow || element.Function == FunctionSymbol.Exp || element.Function == FunctionSymbol.Sqrt || element.Function == FunctionSymbol.Log || element.Function == FunctionSymbol.Sin || element.Function == FunctionSymbol.Cos || element.Function == FunctionSymbol.Tan || element.Function == FunctionSymbol.Asin || element.Function == FunctionSymbol.Acos || element.Function == FunctionSymbol.Atan || element.Function == FunctionSymbol.Sinh || element.Function == FunctionSymbol.Cosh || element.Function == FunctionSymbol.Tanh) {
				overallType = typeof(double);
				var arity = element.Function.Parameters.Length;
				if (arity == 1) {
					// A single argument is converted to double before the call, e.g. Sqrt of an
					// int argument gets the int widened first.
					if (!LosslessCast (Dispatch (element.Parameters[0], userState), overallType, userState)) {
						ErrorUnexpectedType (element.Parameters [0]);
					}
				}
				else {
					var leftType = Dispatch(element.Parameters[0], userState);
					var rightType = Dispatch(element.Parameters[1], NoCodeGeneration(userState));
					// Two arguments (Pow) are unified with double folded in, so the result is
					// always double, and each operand is converted right after its own code.
					overallType = GetMostGeneralType(element, overallType, leftType, rightType);
					if (!LosslessCast(leftType, overallType, userState)) {
						ErrorUnexpectedType(element.Parameters[0]);
					}
					Dispatch(element.Parameters[1], userState);
					if (!LosslessCast(rightType, overallType, userState)) {
						ErrorUnexpectedType(element.Parameters[1]);
					}
				}
				if (generateCode) {
					if (typeof(double).Equals(overallType)) {
						ilGen.Emit(System.Reflection.Emit.OpCodes.Call, typeof(System.Math).GetMethod(GetMathFunctionName(element.Function), System.Linq.Enumerable.ToArray(Enumerable.Repeat(typeof(double), arity))));
					}
					else {
						ErrorUnexpectedType(element);
					}
				}
			}
			else {
                // Any other symbol is treated as user-defined; GetMethodInfo returns the compiled
                // method and its parameter types for the current scope.
                var customFS = (UserDefinedFunctionSymbol)element.Function;
				var pair = compiledState.GetMethodInfo(userState.Item2.Scope, customFS);
				var parameterTypes = pair.Item2;
				if (generateCode) {
					// The compiled method takes the state address and the random number generator
					// address as its first two arguments; null is passed when no generator is
					// available.
					userState.Item2.PushStateVariableAddress (ilGen);
                    if (userState.Item2.PushRandomNumberGeneratorAddress != null) {
						userState.Item2.PushRandomNumberGeneratorAddress(ilGen);
					}
					else {
						ilGen.Emit(System.Reflection.Emit.OpCodes.Ldnull);
					}
				}
                for (var i = 0; i < element.Function.Parameters.Length; i++) {
					var formalType = Dispatch (element.Parameters [i], userState);
					// Expression arguments start at parameter index 2, after the two leading
					// arguments pushed above.
					var methodParameterType = parameterTypes [i+2];
					// int-sized parameters are targeted as int, since that is how those values sit
					// on the stack.
					if (IsInt32StackType(methodParameterType)) {
						methodParameterType = typeof(int);
					}
					if (!LosslessCast (formalType, methodParameterType, userState)) {
						ErrorUnexpectedType (element.Parameters [i]);
					}
				}
				if (generateCode) {
					ilGen.Emit (System.Reflection.Emit.OpCodes.Call, pair.Item1);
				}
				overallType = pair.Item1.ReturnType;
			}
			return overallType;
		}
		/// <summary>
		/// Greater-than via Cgt on the common operand type; only double, long and int are accepted.
		/// </summary>
		protected override Type Compute (GreaterThan element, State userState)
		{
			if (TryComputeClockConstraintWithRegion (element, userState)) {
				return typeof(bool);
			}
			var ilGen = userState.Item2.ILGen;
			var generateCode = userState.Item3;
			if (!generateCode) {
				return typeof(bool);
			}
			var type = PrepareBinaryOperator (element, userState);
			if (typeof(double).Equals (type) || typeof(long).Equals (type) || typeof(int).Equals (type)) {
				ilGen.Emit (System.Reflection.Emit.OpCodes.Cgt);
			}
			else {
				ErrorUnexpectedType (element);
			}
			return typeof(bool);
		}
		protected override Type Compute (GreaterThanOrEqual element, State userState)
		{
			if (TryComputeClockConstraintWithRegion (element, userState)) {
				return typeof(bool);
			}
			var ilGen = userState.Item2.ILGen;
			var generateCode = userState.Item3;
			if (!generateCode) {
				return typeof(bool);
			}
			var type = PrepareBinaryOperator (element, userState);
			if (typeof(double).Equals (type) || typeof(long).Equals (type) || typeof(int).Equals (type)) {
				// a >= b is emitted as !(a < b): Clt, then compared with zero.
				ilGen.Emit (System.Reflection.Emit.OpCodes.Clt);
				ilGen.Emit (System.Reflection.Emit.OpCodes.Ldc_I4_0);
				ilGen.Emit (System.Reflection.Emit.OpCodes.Ceq);
			}
			else {
				ErrorUnexpectedType (element);
			}
			return typeof(bool);
		}
		/// <summary>
		/// Explicit conversion to int. double and long use Conv_Ovf_I4, which truncates a double
		/// toward zero (3.9 gives 3) and throws OverflowException when the value is outside the int
		/// range.
		/// </summary>
		protected override Type Compute (IntegerCast element, State userState)
		{
			var compiledState = userState.Item1;
			var ilGen = userState.Item2.ILGen;
			bool generateCode = userState.Item3;
			var type = Dispatch (element.Expression, userState);
			if (generateCode) {
				if (typeof(double).Equals (type)) {
					ilGen.Emit (System.Reflection.Emit.OpCodes.Conv_Ovf_I4);
				}
				else if (typeof(long).Equals (type)) {
					ilGen.Emit (System.Reflection.Emit.OpCodes.Conv_Ovf_I4);
				}
				else if (!typeof(int).Equals(type)) {
					ErrorUnexpectedType (element);
				}
			}
			return typeof(int);
		}
		/// <summary>
		/// Less-than via Clt on the common operand type.
		/// </summary>
		protected override Type Compute (LessThan element, State userState)
		{
			if (TryComputeClockConstraintWithRegion (element, userState)) {
				return typeof(bool);
			}
			var ilGen = userState.Item2.ILGen;
			var generateCode = userState.Item3;
			if (!generateCode) {
				return typeof(bool);
			}
			var type = PrepareBinaryOperator (element, userState);
			if (typeof(double).Equals (type) || typeof(long).Equals (type) || typeof(int).Equals (type)) {
				ilGen.Emit (System.Reflection.Emit.OpCodes.Clt);
			}
			else {
				ErrorUnexpectedType (element);
			}
			return typeof(bool);
		}
		protected override Type Compute (LessThanOrEqual element, State userState)
		{
			if (TryComputeClockConstraintWithRegion (element, userState)) {
				return typeof(bool);
			}
			var ilGen = userState.Item2.ILGen;
			var generateCode = userState.Item3;
			if (!generateCode) {
				return typeof(bool);
			}
			var type = PrepareBinaryOperator (element, userState);
			if (typeof(double).Equals (type) || typeof(long).Equals (type) || typeof(int).Equals (type)) {
				// a <= b is emitted as !(a > b): Cgt, then compared with zero.
				ilGen.Emit (System.Reflection.Emit.OpCodes.Cgt);
				ilGen.Emit (System.Reflection.Emit.OpCodes.Ldc_I4_0);
				ilGen.Emit (System.Reflection.Emit.OpCodes.Ceq);
			}
			else {
				ErrorUnexpectedType (element);
			}
			return typeof(bool);
		}
		/// <summary>
		/// Loads a variable or element through the compiled model, which emits the load only when
		/// code is generated.
		/// </summary>
		protected override Type Compute (LValue element, State userState)
		{
			var compiledState = userState.Item1;
			bool generateCode = userState.Item3;
			var type = compiledState.GenerateLoad(element, userState.Item2, userState.Item2, generateCode, false, false);
			// short and byte values load as int32, so the expression's type is reported as int.
			if (IsInt32StackType(type)) {
				type = typeof(int);
			}
			return type;
		}
		/// <summary>
		/// Modulo calls the static Modulo.Calculate overload for long or int; doubles and other
		/// types are type errors.
		/// </summary>
		protected override Type Compute (Modulo element, State userState)
		{
			var ilGen = userState.Item2.ILGen;
			bool generateCode = userState.Item3;
			var type = PrepareBinaryOperator (element, userState);
			if (generateCode) {
				if (typeof(long).Equals (type)) {
					ilGen.Emit (System.Reflection.Emit.OpCodes.Call, typeof(Pelrifen.Expressions.Modulo).GetMethod("Calculate", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new System.Type[] { typeof(long), typeof(long) }, null));
				}
				else if (typeof(int).Equals (type)) {
					ilGen.Emit (System.Reflection.Emit.OpCodes.Call, typeof(Pelrifen.Expressions.Modulo).GetMethod("Calculate", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new System.Type[] { typeof(int), typeof(int) }, null));
				}
				else {
					ErrorUnexpectedType (element);
				}
			}
			return type;
		}
		/// <summary>
		/// Multiplication mirrors Addition: plain Mul for double and overflow-checked Mul_Ovf for
		/// long and int.
		/// </summary>
		protected override Type Compute (Multiplication element, State userState)
		{
			var ilGen = userState.Item2.ILGen;
			bool generateCode = userState.Item3;
			var type = PrepareBinaryOperator (element, userState);
			if (generateCode) {
				if (typeof(double).Equals (type)) {
					ilGen.Emit (System.Reflection.Emit.OpCodes.Mul);
				}
				else if (typeof(long).Equals (type) || typeof(int).Equals (type)) {
					ilGen.Emit (System.Reflection.Emit.OpCodes.Mul_Ovf);
				}
				else {
					ErrorUnexpectedType (element);
				}
			}
			return type;
		}
		/// <summary>
		/// A named expression compiles to its inner expression.
		/// </summary>
		protected override Type Compute (NamedExpression element, State userState)
		{
			return Dispatch (element.Expression, userState);
		}
		/// <summary>
		/// Inequality negates equality by comparing the Ceq or ComputeEquals result with zero.
		/// Besides primitives, only nullable types are supported here.
		/// </summary>
		protected override Type Compute (NotEqual element, State userState)
		{
			if (TryComputeClockConstraintWithRegion (element, userState)) {
				return typeof(bool);
			}
			var ilGen = userState.Item2.ILGen;
			var generateCode = userState.Item3;
			if (!generateCode) {
				return typeof(bool);
			}
			var type = PrepareBinaryOperator (element, userState);
			if (typeof(bool).Equals (type) || typeof(double).Equals (type) || typeof(long).Equals (type) || typeof(int).Equals (type)) {
				ilGen.Emit (System.Reflection.Emit.OpCodes.Ceq);
				ilGen.Emit (System.Reflection.Emit.OpCodes.Ldc_I4_0);
				ilGen.Emit (System.Reflection.Emit.OpCodes.Ceq);
			}
			else if (type.IsGenericType && type.GetGenericTypeDefinition () == typeof(MutableNullable<>)) {
				ComputeEquals(element, type, userState);
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4_0);
				ilGen.Emit(System.Reflection.Emit.OpCodes.Ceq);
			}
			else {
				ErrorUnexpectedType (element);
			}
			return typeof(bool);
		}
		/// <summary>
		/// Integer literals that fit strictly inside the int range are pushed as int; others are
		/// pushed as long. Non-integer rationals are converted to double.
		/// </summary>
		protected override Type Compute (NumericValue element, State userState)
		{
			var compiledState = userState.Item1;
			var ilGen = userState.Item2.ILGen;
			bool generateCode = userState.Item3;
			if (element.Value.IsInteger) {
				// Both bounds are exclusive, so int.MaxValue and int.MinValue themselves become
				// long literals.
				if (element.Value.Numerator >= (long)int.MaxValue || element.Value.Numerator <= (long)int.MinValue)
				{
                    if (generateCode) {
						ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I8, element.Value.Numerator);
					}
					return typeof(long);
				}
				if (generateCode) {
					ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, (int)element.Value.Numerator);
				}
				return typeof(int);
			}
			else {
				if (generateCode) {
					ilGen.Emit(System.Reflection.Emit.OpCodes.Ldc_R8, (double)element.Value);
                }
				return typeof(double);
			}
		}
		/// <summary>
		/// Wraps a value as MutableNullable of the operand's type through its one-argument
		/// constructor, e.g. an int operand gives MutableNullable&lt;int&gt;.
		/// </summary>
		protected override Type Compute (OptionValue element, State userState)
		{			
			var ilGen = userState.Item2.ILGen;
			bool generateCode = userState.Item3;
			var type = Dispatch (element.Expression, userState);
			var nullableType = typeof(MutableNullable<>).MakeGenericType (new[]{ type });
			if (generateCode) {
				ilGen.Emit (System.Reflection.Emit.OpCodes.Newobj, nullableType.GetConstructor(new[]{type}));
			}
			return nullableType;
		}
		/// <summary>
		/// Draws a sample from the named distribution. The result is int when the distribution's
		/// type is assignable to IntegerType and double otherwise.
		/// </summary>
		protected override Type Compute (SamplingExpression element, State userState)
		{
			var compiledState = userState.Item1;
			var ilGen = userState.Item2.ILGen;
			bool generateCode = userState.Item3;
			// Configurations without sampling reject these expressions even in type-only mode.
			if (compiledState.Configuration.SamplingType == ExplorationSamplingType.NoSampling) {
				throw new Modularity.ErrorException (string.Empty, "Sampling expressions are not supported in this configuration.", element.Location);
			}
			var isInteger = IntegerType.Instance.IsAssignableFrom (element.Distribution.Type);
			// Type-only mode returns before any parameter is checked or the evaluator method is
			// looked up.
			if (!generateCode) {
				return isInteger ? typeof(int) : typeof(double);
			}
			// The random number generator address is pushed before the parameters, as the
			// evaluator's first argument.
			userState.Item2.PushRandomNumberGeneratorAddress (ilGen); // first operand for sampling method call
            for (int i = 0; i < element.Parameters.Length; i++) {
				var type = Dispatch (element.Parameters [i], userState);
				var expectedType = compiledState.GetRuntimeType(element.Distribution.Parameters [i].Type, false);
				// Each parameter is converted to its declared runtime type. int widens to long or
				// double, long narrows to int with an overflow check or widens to double, and any
				// other mismatch is a type error.
				if (!type.Equals(expectedType)) {
					if (typeof(int).Equals(type) && typeof(long).Equals(expectedType)) {
						ilGen.Emit (System.Reflection.Emit.OpCodes.Conv_I8); 
					}
					else if (typeof(int).Equals(type) && typeof(double).Equals(expectedType)) {
						ilGen.Emit (System.Reflection.Emit.OpCodes.Conv_R8); 
					}
					else if (typeof(long).Equals(type) && typeof(int).Equals(expectedType)) {
						ilGen.Emit (System.Reflection.Emit.OpCodes.Conv_Ovf_I4);
					}
					else if (typeof(long).Equals(type) && typeof(double).Equals(expectedType)) {
						ilGen.Emit (System.Reflection.Emit.OpCodes.Conv_R8); 
					}
					else {
						ErrorUnexpectedType(element.Parameters [i]);
					}
				}
			}
			// The evaluator is found by name, "Evaluate" plus the distribution name, among public
			// static methods; a missing method becomes an unsupported-distribution error.
			var method = typeof(SamplingExpressionEvaluator).GetMethod (string.Format("Evaluate{0}", element.Distribution.Name), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
			if (method == null) {
				throw new Modularity.ErrorException (string.Empty, "Unsupported probability distribution.", element.Location);
			}
			ilGen.Emit (System.Reflection.Emit.OpCodes.Call, method);
			return isInteger ? typeof(int) : typeof(double);
		}
		/// <summary>
		/// Builds a datatype value: a new instance gets every declared member set in declaration
		/// order, then is wrapped in the runtime wrapper type with false as the constructor's
		/// second argument.
		/// </summary>
		protected override Type Compute(DatatypeValue element, State userState) {
            var ilGen = userState.Item2.ILGen;
			bool generateCode = userState.Item3;
			var type = userState.Item1.GetRuntimeType (element.Datatype, false);
			if (generateCode) {
                var pair = userState.Item1.GetCompiledDatatype(element.Datatype);
				var dataType = type.GetGenericArguments () [0];
				// The runtime type's first generic argument is the generated class, created with
				// its parameterless constructor.
				ilGen.Emit (System.Reflection.Emit.OpCodes.Newobj, dataType.GetConstructor (System.Type.EmptyTypes));
				foreach (var member in element.Datatype.Members) {
					ilGen.Emit (System.Reflection.Emit.OpCodes.Dup);
					// Each member takes its explicit value when one names it; otherwise the member
					// type's default initial value expression is compiled.
					var valueIndex = Array.FindIndex (element.MemberValues, mv => mv.Member == member.Name);
					var expression = valueIndex < 0 ? member.Type.GetDefaultInitialValue(member.Location) : element.MemberValues [valueIndex].Value;
					var type1 = Dispatch (expression, userState);
					var fieldInfo = pair.FieldInfos[member.Name];
                    // The value is converted to the field's exact type before Stfld; the instance
                    // duplicated above stays on the stack for the next member.
                    if (!LosslessCast (type1, fieldInfo.FieldType, userState)) {
						ErrorUnexpectedType (expression);
					}
					ilGen.Emit (System.Reflection.Emit.OpCodes.Stfld, fieldInfo);
				}
				ilGen.Emit (System.Reflection.Emit.OpCodes.Ldc_I4_0);
				ilGen.Emit (System.Reflection.Emit.OpCodes.Newobj, type.GetConstructor (new[]{ dataType, typeof(bool) }));
			}
			return type;
		}
		/// <summary>
		/// Subtraction mirrors Addition: plain Sub for double and overflow-checked Sub_Ovf for long
		/// and int.
		/// </summary>
		protected override Type Compute (Subtraction element, State userState)
		{
			var ilGen = userState.Item2.ILGen;
			bool generateCode = userState.Item3;
			var type = PrepareBinaryOperator (element, userState);
			if (generateCode) {
				if (typeof(double).Equals (type)) {
					ilGen.Emit (System.Reflection.Emit.OpCodes.Sub);
				}
				else if (typeof(long).Equals (type) || typeof(int).Equals (type)) {
					ilGen.Emit (System.Reflection.Emit.OpCodes.Sub_Ovf);
				}
				else {
					ErrorUnexpectedType (element);
				}
			}
			return type;
		}
		protected override Type Compute (UnaryMinus element, State userState)
		{
			var compiledState = userState.Item1;
			var ilGen = userState.Item2.ILGen;
			bool generateCode = userState.Item3;
			// The operand is typed without code first, so a zero of the matching type can be
			// pushed before the operand's code.
			var opType = Dispatch (element.Expression, NoCodeGeneration(userState));
			if (generateCode) {
				if (typeof(double).Equals (opType)) {
					ilGen.Emit (System.Reflection.Emit.OpCodes.Ldc_R8, 0.0);
					Dispatch(element.Expression, userState);
					ilGen.Emit (System.Reflection.Emit.OpCodes.Sub);
				}
				else if (typeof(long).Equals (opType)) {
					ilGen.Emit (System.Reflection.Emit.OpCodes.Ldc_I8, 0L);
					Dispatch(element.Expression, userState);
					ilGen.Emit (System.Reflection.Emit.OpCodes.Sub_Ovf);
				}
				else if (typeof(int).Equals (opType)) {
					ilGen.Emit (System.Reflection.Emit.OpCodes.Ldc_I4_0);
					Dispatch(element.Expression, userState);
					// Negation is computed as 0 - x with Sub_Ovf, so negating int.MinValue (or
					// long.MinValue) throws OverflowException at run time.
					ilGen.Emit (System.Reflection.Emit.OpCodes.Sub_Ovf);
				}
				else {
					ErrorUnexpectedType (element);
				}
			}
			return opType;
		}

		/// <summary>
		/// Always throws, so callers that go on after calling it never run the following code with
		/// a bad type.
		/// </summary>
		internal static void ErrorUnexpectedType(Expression element) {
			throw new Modularity.ErrorException(string.Empty, "Type error.", element.Location);
		}
	}

}
