/*
 * Emits IL, with System.Reflection.Emit, that reads and writes model lvalues inside compiled
 * states: variables, array elements, datatype members and option values. GenerateLoad walks an
 * lvalue from its root variable outward, recursing into the container, and returns the CLR type it
 * leaves on the stack. Passing generateCode false computes only that type. When unsharing is
 * requested, each StateObjectWrapper or MutableNullable layer is copied in place through
 * copyMethods before it is read. CompileAssignment either turns a clock assignment into a region
 * or zone reset, or pushes the target location, compiles the right-hand side and emits the
 * matching store; the target must be pushed before the value.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Exploration.Compiled
{
    public sealed partial class CompiledState
    {
        #region Loading

        /// <summary>
        /// Loads an lvalue and returns its compiled type. With loadAddress the address is pushed
        /// instead of the value; with unshareWrappedObjects every shared wrapper on the path is
        /// copied in place first. For containers, lstate supplies the storage addresses and rstate
        /// evaluates indexers and transient values.
        /// </summary>
        internal Type GenerateLoad(LValue expression, CompilationState lstate, CompilationState rstate, bool generateCode, bool unshareWrappedObjects = false, bool loadAddress = false)
        {
            // Field and type lookups below depend on tables filled during compilation, so
            // generating code earlier is refused.
            if (!isCompiled)
                throw new InvalidOperationException();

            ILGenerator ilgen = lstate.ILGen;
            Automaton.Automaton scope = lstate.Scope;

            // Lookups go from innermost to outermost: function parameters win over locals, and
            // locals win over state or transient fields of the same symbol.
            if (expression is VariableReference vr)
            {
                if (lstate.FunctionParameters != null && lstate.FunctionParameters.ContainsKey(vr.Variable))
                    return GenerateFunctionParameterLoad(vr.Variable, lstate, ilgen, generateCode, unshareWrappedObjects, loadAddress);
                if (lstate.LocalVariables != null && lstate.LocalVariables.ContainsKey(vr.Variable))
                    return GenerateLocalVariableLoad(vr.Variable, lstate, ilgen, generateCode, unshareWrappedObjects, loadAddress);

                // A transient variable is read from transient storage when the state has an
                // address pusher for it. Otherwise its value is recomputed from the transient
                // assignments of the current location.
                if (vr.Variable.IsTransient)
                {
                    if (lstate.PushTransientVariableAddress != null)
                        return GenerateStateOrTransientVariableLoad(vr.Variable, ilgen, scope, lstate.PushTransientVariableAddress, generateCode, unshareWrappedObjects, loadAddress);

                    // Without transient storage, the transient value is computed from the location's transient values.
                    CompilationState state = rstate;
                    // IL widens byte and short to int32 on the evaluation stack, so the expected
                    // type is widened the same way. A byte transient is compiled against int.
                    Type desiredType = ExpandStackType(GetRuntimeType(vr.Variable.Type, false).CompiledType);
                    if (generateCode)
                    {
                        // A location assigns a transient through an assignment whose left side has
                        // this variable as its root.
                        bool IsAssignmentToVariable(Assignment assignment) => assignment.Left.RootVariable.Equals(vr.Variable);

                        TransientVariableInfo info = transientVariableInfos[vr.Variable];
                        // The value can be taken from state.Location directly when no automaton
                        // owns the location values, or when the code being compiled runs in that
                        // automaton at a known location. Otherwise the location is only known at
                        // runtime.
                        if (info.AutomatonWithLocationValues == null || state.Location != null && state.Scope == info.AutomatonWithLocationValues)
                        {
                            // A location without an assignment for the variable falls back to the
                            // variable's initial value.
                            Expression value = state.Location?.TransientValues.FirstOrDefault(IsAssignmentToVariable)?.Right;
                            if (value != null)
                            {
                                Type valueType = ExpressionCompiler.Instance.Compile(value, this, state, desiredType, generateCode);
                                if (!desiredType.Equals(valueType))
                                    ExpressionCompiler.ErrorUnexpectedType(value);
                            }
                            else
                                GenerateTransientInitialValueLoad(vr.Variable, state, desiredType);
                        }
                        else
                        {
                            // Select the value by the current location of the automaton defining the transient values.
                            Automaton.Automaton tvScope = info.AutomatonWithLocationValues;
                            // Value expressions attached to tvScope's locations must be compiled
                            // in tvScope, so the scope is switched while keeping the rest of the
                            // state.
                            CompilationState localState = state.WithScope(tvScope);
                            // With a null symbol, this reads the field GetFieldInfo returns for
                            // tvScope, through the state address rather than transient storage.
                            // Its value is what the jump table below dispatches on.
                            GenerateStateOrTransientVariableLoad(null, ilgen, tvScope, state.PushStateVariableAddress, true, false, false);
                            Label postJumpTableLabel = ilgen.DefineLabel();
                            // One case is generated for each location of tvScope. Each case leaves
                            // the value of the variable in that location on the stack.
                            CompilerHelper.CreateJumpTable(ilgen, tvScope.Locations.Length, locationIndex =>
                            {
                                Expression locationValue = tvScope.Locations[locationIndex].TransientValues.FirstOrDefault(IsAssignmentToVariable)?.Right;
                                if (locationValue != null)
                                {
                                    Type valueType = ExpressionCompiler.Instance.Compile(locationValue, this, localState, desiredType, true);
                                    if (!desiredType.Equals(valueType))
                                        ExpressionCompiler.ErrorUnexpectedType(locationValue);
                                }
                                else
                                    GenerateTransientInitialValueLoad(vr.Variable, localState, desiredType);
                                // Each case branches past the table, so cases never fall through
                                // into the next location's code.
                                ilgen.Emit(OpCodes.Br, postJumpTableLabel);
                            }, null);
                            ilgen.MarkLabel(postJumpTableLabel);
                        }
                    }
                    // The type is returned even when no code is generated, so callers can
                    // type-check without emitting.
                    return desiredType;
                }

                // In symbolic time no clock or continuous variable may be read through a field
                // here, so referencing one is reported as a model error.
                if (config.TimeType == ExplorationTimeType.Symbolic)
                {
                    if (ClockType.Instance.Equals(vr.Variable.Type) || ContinuousType.Instance.Equals(vr.Variable.Type))
                        throw new ErrorException(string.Empty, "Clocks and continuous variables cannot be referenced here.", vr.Location);
                }
                return GenerateStateOrTransientVariableLoad(vr.Variable, ilgen, scope, lstate.PushStateVariableAddress, generateCode, unshareWrappedObjects, loadAddress);
            }

            if (expression is ArrayAccess arrayAccess)
            {
                // When unsharing, the container is loaded as an address (loadAddress =
                // unshareWrappedObjects), so that its own wrapper can be copied in place before
                // the element is reached.
                Type arrayWrapperType = GenerateLoad(arrayAccess.Array, lstate, rstate, generateCode, unshareWrappedObjects, unshareWrappedObjects);
                // The wrapper's first generic argument is the CLR array type. For an array wrapper
                // over int[], the element type is int.
                Type elementType = arrayWrapperType.GetGenericArguments()[0].GetElementType();
                if (generateCode)
                {
                    // The array reference sits in the wrapper's Object field. After the indexer is
                    // compiled, the stack holds the array and then the index.
                    ilgen.Emit(OpCodes.Ldfld, arrayWrapperType.GetField("Object"));
                    // Indexers are compiled against int, but int, long, uint and ulong results are
                    // all accepted.
                    Type indexerType = ExpressionCompiler.Instance.Compile(arrayAccess.Indexer, this, rstate, typeof(int), true);
                    if (!typeof(int).Equals(indexerType) && !typeof(long).Equals(indexerType) && !typeof(uint).Equals(indexerType) && !typeof(ulong).Equals(indexerType))
                        throw new ErrorException(string.Empty, "Invalid array indexer type.", arrayAccess.Indexer.Location);

                    // With safe code, the index is parked in a local so the array can be
                    // duplicated to read its length. Control continues only if length > index. For
                    // length 3 and index 3 the branch is not taken, and the exception message
                    // reads "index 3, array length 3".
                    if (config.GenerateSafeCode)
                    {
                        LocalBuilder index = ilgen.DeclareLocal(indexerType);
                        ilgen.Emit(OpCodes.Stloc, index);
                        Label inBoundsLabel = ilgen.DefineLabel();
                        ilgen.Emit(OpCodes.Dup);
                        ilgen.Emit(OpCodes.Ldlen);
                        LocalBuilder length = ilgen.DeclareLocal(typeof(int));
                        ilgen.Emit(OpCodes.Stloc, length);
                        ilgen.Emit(OpCodes.Ldloc, length);
                        ilgen.Emit(OpCodes.Ldloc, index);
                        ilgen.Emit(OpCodes.Bgt, inBoundsLabel);
                        // The invariant culture is pushed first as the IFormatProvider argument of
                        // the four-argument String.Format overload. The length fills {0} and the
                        // index fills {1}.
                        ilgen.Emit(OpCodes.Call, typeof(CultureInfo).GetProperty("InvariantCulture").GetMethod);
                        ilgen.Emit(OpCodes.Ldstr, "Index was outside the bounds of the array (index {1}, array length {0}).");
                        ilgen.Emit(OpCodes.Ldloc, length);
                        ilgen.Emit(OpCodes.Box, typeof(int));
                        ilgen.Emit(OpCodes.Ldloc, index);
                        ilgen.Emit(OpCodes.Box, typeof(int));
                        ilgen.Emit(OpCodes.Call, typeof(string).GetMethod("Format", new Type[] { typeof(IFormatProvider), typeof(string), typeof(object), typeof(object) }));
                        ilgen.Emit(OpCodes.Ldstr, arrayAccess.Indexer.Location.ToString());
                        // The source position of the indexer travels into the runtime
                        // ExplorationException as a CompiledLocation built from its string form.
                        ilgen.Emit(OpCodes.Newobj, typeof(CompiledLocation).GetConstructor(new Type[] { typeof(string) }));
                        ilgen.Emit(OpCodes.Newobj, typeof(ExplorationException).GetConstructor(new Type[] { typeof(string), typeof(ILocation) }));
                        ilgen.Emit(OpCodes.Throw);
                        ilgen.MarkLabel(inBoundsLabel);
                        // The index is restored, leaving the array and the index on the stack
                        // again, as the element instruction below needs.
                        ilgen.Emit(OpCodes.Ldloc, index);
                    }

                    // Unsharing needs the element's address so the copy can replace it in place.
                    // Ldelema is therefore used whenever either flag is set.
                    ilgen.Emit(loadAddress | unshareWrappedObjects ? OpCodes.Ldelema : OpCodes.Ldelem, elementType);
                    if (unshareWrappedObjects)
                    {
                        // Dup keeps the element address on the stack through the unsharing, and
                        // Ldobj then turns it into a value if no address was asked for.
                        UnshareWrappedObject(ilgen, elementType, ilg => ilg.Emit(OpCodes.Dup));
                        if (!loadAddress)
                            ilgen.Emit(OpCodes.Ldobj, elementType);
                    }
                }
                return elementType;
            }

            if (expression is DatatypeAccess datatypeAccess)
            {
                // The member's FieldInfo comes from the compiled custom type of the structure. An
                // unknown member is reported before any code is emitted.
                if (!customTypes[(Datatype)datatypeAccess.Structure.Type].FieldInfos.TryGetValue(datatypeAccess.MemberName, out FieldInfo memberField))
                    throw new ErrorException(string.Empty, "Invalid datatype member access.", datatypeAccess.Location);

                Type structureWrapperType = GenerateLoad(datatypeAccess.Structure, lstate, rstate, generateCode, unshareWrappedObjects, unshareWrappedObjects);
                if (generateCode)
                {
                    // The structure's fields are reached through the object held in the wrapper's
                    // Object field, and the member is then read as a field or as an address.
                    ilgen.Emit(OpCodes.Ldfld, structureWrapperType.GetField("Object"));
                    Type memberType = memberField.FieldType;
                    ilgen.Emit(loadAddress | unshareWrappedObjects ? OpCodes.Ldflda : OpCodes.Ldfld, memberField);
                    if (unshareWrappedObjects)
                    {
                        UnshareWrappedObject(ilgen, memberType, ilg => ilg.Emit(OpCodes.Dup));
                        if (!loadAddress)
                            ilgen.Emit(OpCodes.Ldobj, memberType);
                    }
                }
                return memberField.FieldType;
            }

            if (expression is OptionAccess optionAccess)
            {
                // The option is loaded as an address whenever unsharing is requested, because its
                // Value field must then be taken with Ldflda.
                Type optionType = GenerateLoad(optionAccess.Variable, lstate, rstate, generateCode, unshareWrappedObjects, loadAddress | unshareWrappedObjects);
                // An option whose static type is EmptyOption can never hold a value, so the access
                // is rejected at compile time.
                if (typeof(EmptyOption).Equals(optionType))
                    throw new ErrorException(string.Empty, "Cannot access the value of the empty option.", optionAccess.Location);

                Type valueType = optionType.GetGenericArguments()[0];
                if (generateCode)
                {
                    Label hasValueLabel = ilgen.DefineLabel();
                    // The option is duplicated so that testing HasValue consumes only the copy.
                    // The original stays on the stack for reading Value.
                    ilgen.Emit(OpCodes.Dup);
                    ilgen.Emit(OpCodes.Ldfld, optionType.GetField("HasValue"));
                    ilgen.Emit(OpCodes.Brtrue_S, hasValueLabel);
                    ilgen.Emit(OpCodes.Ldstr, "Attempted to access the value of an empty option.");
                    ilgen.Emit(OpCodes.Ldstr, optionAccess.Location.ToString());
                    ilgen.Emit(OpCodes.Newobj, typeof(CompiledLocation).GetConstructor(new Type[] { typeof(string) }));
                    ilgen.Emit(OpCodes.Newobj, typeof(ExplorationException).GetConstructor(new Type[] { typeof(string), typeof(ILocation) }));
                    ilgen.Emit(OpCodes.Throw);
                    ilgen.MarkLabel(hasValueLabel);
                    ilgen.Emit(loadAddress | unshareWrappedObjects ? OpCodes.Ldflda : OpCodes.Ldfld, optionType.GetField("Value"));
                    if (unshareWrappedObjects)
                    {
                        UnshareWrappedObject(ilgen, valueType, ilg => ilg.Emit(OpCodes.Dup));
                        if (!loadAddress)
                            ilgen.Emit(OpCodes.Ldobj, valueType);
                    }
                }
                return valueType;
            }

            // Any lvalue kind other than the four handled above ends here with a model error.
            throw new ErrorException(string.Empty, "Derivatives are not yet supported.", expression.Location);
        }

        /// <summary>
        /// Pushes a transient variable's initial value. When no static field holds it, the initial
        /// value expression is compiled inline against desiredType.
        /// </summary>
        private void GenerateTransientInitialValueLoad(VariableSymbol sym, CompilationState state, Type desiredType)
        {
            TransientVariableInfo info = transientVariableInfos[sym];
            ILGenerator ilgen = state.ILGen;
            if (info.InitialValueField == null)
            {
                Type valueType = ExpressionCompiler.Instance.Compile(info.InitialValue, this, state, desiredType, true);
                if (!desiredType.Equals(valueType))
                    ExpressionCompiler.ErrorUnexpectedType(info.InitialValue);
            }
            else
                ilgen.Emit(OpCodes.Ldsfld, info.InitialValueField);
        }

        /// <summary>
        /// Parameters are addressed by the index stored in FunctionParameters. Only plain Ldarg or
        /// Ldarga is emitted, and the type comes from the symbol's runtime type.
        /// </summary>
        internal Type GenerateFunctionParameterLoad(VariableSymbol sym, CompilationState state, ILGenerator ilgen, bool generateCode = true, bool unshareWrappedObjects = false, bool loadAddress = false)
        {
            if (generateCode)
                ilgen.Emit(loadAddress ? OpCodes.Ldarga : OpCodes.Ldarg, state.FunctionParameters[sym]);
            return GetRuntimeType(sym.Type, false).CompiledType;
        }

        /// <summary>
        /// Same scheme as parameter loads, but using the LocalBuilder recorded in LocalVariables.
        /// </summary>
        internal Type GenerateLocalVariableLoad(VariableSymbol sym, CompilationState state, ILGenerator ilgen, bool generateCode = true, bool unshareWrappedObjects = false, bool loadAddress = false)
        {
            if (generateCode)
                ilgen.Emit(loadAddress ? OpCodes.Ldloca : OpCodes.Ldloc, state.LocalVariables[sym]);
            return GetRuntimeType(sym.Type, false).CompiledType;
        }

        /// <summary>
        /// The address form is the default, so that Region methods called on the result can modify
        /// the region inside the state.
        /// </summary>
        internal void GenerateLoadRegion(ILGenerator ilgen, Action<ILGenerator> pushStateVariableAddress, bool loadAddress = true)
        {
            pushStateVariableAddress(ilgen);
            ilgen.Emit(loadAddress ? OpCodes.Ldflda : OpCodes.Ldfld, regionField);
        }

        /// <summary>
        /// Reads a field of the state or of transient storage, depending on which address pusher is
        /// given. sym may be null, in which case the field is the one GetFieldInfo returns for a
        /// null symbol.
        /// </summary>
        internal Type GenerateStateOrTransientVariableLoad(VariableSymbol sym, ILGenerator ilgen, Automaton.Automaton scope, Action<ILGenerator> pushStateOrTransientVariableAddress, bool generateCode = true, bool unshareWrappedObjects = false, bool loadAddress = false)
        {
            if (sym != null)
            {
                // Under region and zone time, clocks live in the region or zone rather than in
                // fields, so a field read of one is an internal error.
                if (config.TimeType == ExplorationTimeType.Regions || config.TimeType == ExplorationTimeType.Zones)
                {
                    if (ClockType.Instance.Equals(sym.Type) || ContinuousType.Instance.Equals(sym.Type))
                        throw new InvalidOperationException();
                }
            }

            FieldInfo field = GetFieldInfo(scope, sym);
            if (generateCode)
            {
                pushStateOrTransientVariableAddress(ilgen);
                // Only StateObjectWrapper fields are unshared. For any other field type the
                // unshare flag has no effect and a plain field read is emitted.
                if (unshareWrappedObjects && field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(StateObjectWrapper<>))
                {
                    ilgen.Emit(OpCodes.Ldflda, field);
                    UnshareWrappedObject(ilgen, field.FieldType, ilg => ilg.Emit(OpCodes.Dup));
                    if (!loadAddress)
                        ilgen.Emit(OpCodes.Ldobj, field.FieldType);
                }
                else
                    ilgen.Emit(loadAddress ? OpCodes.Ldflda : OpCodes.Ldfld, field);
            }
            return field.FieldType;
        }

        /// <summary>
        /// Emits copy-on-write for the object at an address that loadObjectAddress reproduces. The
        /// address is already on the stack and stays there, so callers pass Dup. MutableNullable
        /// layers are entered first, and an empty layer skips the copy.
        /// </summary>
        private void UnshareWrappedObject(ILGenerator ilgen, Type wrappedType, Action<ILGenerator> loadObjectAddress)
        {
            Label noValueLabel = ilgen.DefineLabel();
            Label endLabel = ilgen.DefineLabel();
            // isNested records whether a Value address of an inner layer has been pushed above the
            // original address and must be popped at the end.
            bool isNested = false;

            // Descend into nullable wrappers, skipping the unsharing if any of them has no value.
            while (wrappedType.IsGenericType && wrappedType.GetGenericTypeDefinition() == typeof(MutableNullable<>))
            {
                // At the outermost layer, a missing value branches to noValueLabel, where only the
                // original address is on the stack. Deeper layers branch to endLabel, which pops
                // the inner address they hold.
                loadObjectAddress(ilgen);
                ilgen.Emit(OpCodes.Ldfld, wrappedType.GetField("HasValue"));
                ilgen.Emit(OpCodes.Brfalse, isNested ? endLabel : noValueLabel);
                // Only the first layer duplicates the original address. Deeper layers replace the
                // inner address on top with the address of their own Value field.
                if (!isNested)
                    loadObjectAddress(ilgen);
                ilgen.Emit(OpCodes.Ldflda, wrappedType.GetField("Value"));
                wrappedType = wrappedType.GetGenericArguments()[0];
                if (!isNested)
                {
                    isNested = true;
                    // From here on, the current address is the inner one on top of the stack, so
                    // duplicating it reaches the innermost object.
                    loadObjectAddress = ilg => ilg.Emit(OpCodes.Dup);
                }
            }

            // The copy method for the innermost wrapped type runs only when IsShared is set.
            // Otherwise execution jumps straight to the end.
            loadObjectAddress(ilgen);
            ilgen.Emit(OpCodes.Ldfld, wrappedType.GetField("IsShared"));
            ilgen.Emit(OpCodes.Brfalse, endLabel);
            loadObjectAddress(ilgen);
            ilgen.Emit(OpCodes.Call, copyMethods[wrappedType]);
            ilgen.MarkLabel(endLabel);
            // Pops the inner Value address so that both paths reach noValueLabel with only the
            // original address on the stack.
            if (isNested)
                ilgen.Emit(OpCodes.Pop);
            ilgen.MarkLabel(noValueLabel);
        }

        #endregion

        #region Storing

        /// <summary>
        /// Reads on the right-hand side use the source address pushers, while the written location
        /// is reached through the target pushers. pushZoneAddress is needed only for clock resets
        /// under zone time.
        /// </summary>
        public void CompileAssignment(LValue lhs, Expression rhs, ILGenerator ilgen, Automaton.Automaton scope, Location location, Action<ILGenerator> pushSourceStateVariableAddress, Action<ILGenerator> pushSourceTransientVariableAddress, Action<ILGenerator> pushTargetStateVariableAddress, Action<ILGenerator> pushTargetTransientVariableAddress, Action<ILGenerator> pushSamplingExpressionEvaluatorAddress, Action<ILGenerator> pushZoneAddress = null)
        {
            if (!isCompiled)
                throw new InvalidOperationException();

            if (lhs is VariableReference vr)
            {
                // Under region or zone time, an assignment to a clock variable becomes a reset of
                // that clock's index, not a field store.
                if (config.TimeType == ExplorationTimeType.Regions || config.TimeType == ExplorationTimeType.Zones)
                {
                    if (ClockType.Instance.Equals(vr.Variable.Type))
                    {
                        // ClockReset.Parse extracts the clock from the assignment into reset, and
                        // reset.Clock gives the index passed to Reset.
                        ClockReset.Parse(lhs, rhs, out ClockReset reset, null, false, false, false);
                        if (config.TimeType == ExplorationTimeType.Regions)
                        {
                            // The region's address is loaded from the target state, so
                            // Region.Reset changes the successor's region.
                            GenerateLoadRegion(ilgen, pushTargetStateVariableAddress, true);
                            ilgen.Emit(OpCodes.Ldc_I4, clockVariableIndices[reset.Clock]);
                            ilgen.Emit(OpCodes.Call, typeof(Region).GetMethod("Reset", new Type[] { typeof(int) }));
                            return;
                        }
                        // The difference bound matrix is reached only through pushZoneAddress, so
                        // it must not be null for clock assignments in zone mode.
                        pushZoneAddress(ilgen);
                        ilgen.Emit(OpCodes.Ldc_I4, clockVariableIndices[reset.Clock]);
                        ilgen.Emit(OpCodes.Call, typeof(DifferenceBoundMatrix).GetMethod("Reset", new Type[] { typeof(int) }));
                        return;
                    }
                }
            }

            // This state evaluates the right-hand side and indexers against the source state. The
            // successor's values never feed into the assigned value.
            CompilationState state = new CompilationState(ilgen, scope, location, pushSourceStateVariableAddress, pushSourceTransientVariableAddress, pushSamplingExpressionEvaluatorAddress, null, null, false);
            // The target address, the container or the array and index must be on the stack before
            // the value for the Stfld or Stelem emitted by GenerateStore.
            Type storageType = GeneratePushStorageLocation(lhs, pushTargetStateVariableAddress, pushTargetTransientVariableAddress, state);
            Type valueType = ExpressionCompiler.Instance.Compile(rhs, this, state, storageType, true);
            // The value type from compiling the right-hand side is what Stelem uses as its element
            // type.
            GenerateStore(lhs, valueType, ilgen, scope, rhs);
        }

        /// <summary>
        /// Only byte and short are widened to int. Every other type is returned unchanged.
        /// </summary>
        private static Type ExpandStackType(Type type)
        {
            if (!typeof(byte).Equals(type) && !typeof(short).Equals(type))
                return type;
            return typeof(int);
        }

        /// <summary>
        /// Pushes everything a store needs except the value and returns the type the store expects.
        /// Containers of the target are loaded with unsharing, so a shared array or structure is
        /// copied before it is written into.
        /// </summary>
        private Type GeneratePushStorageLocation(LValue element, Action<ILGenerator> pushTargetStateVariableAddress, Action<ILGenerator> pushTargetTransientVariableAddress, CompilationState state)
        {
            if (!isCompiled)
                throw new InvalidOperationException();

            // Containers are read through the target's addresses, but indexers are compiled with
            // the source state passed as rstate.
            CompilationState targetState = new CompilationState(state.ILGen, state.Scope, state.Location, pushTargetStateVariableAddress, pushTargetTransientVariableAddress, null, null, null, state.UseRationalNumbers);

            if (element is VariableReference vr)
            {
                // A direct variable needs only the address of its owner: transient storage for
                // transient variables, the state otherwise.
                if (vr.Variable.IsTransient)
                    pushTargetTransientVariableAddress(state.ILGen);
                else
                    pushTargetStateVariableAddress(state.ILGen);
                return GetFieldInfo(state.Scope, vr.Variable).FieldType;
            }

            if (element is ArrayAccess arrayAccess)
            {
                // Unshare is true and loadAddress false: the wrapper is copied if shared and then
                // loaded by value, so its Object field can be read.
                Type arrayWrapperType = GenerateLoad(arrayAccess.Array, targetState, state, true, true, false);
                Type arrayType = arrayWrapperType.GetGenericArguments()[0];
                state.ILGen.Emit(OpCodes.Ldfld, arrayWrapperType.GetField("Object"));
                Type indexerType = ExpressionCompiler.Instance.Compile(arrayAccess.Indexer, this, state, typeof(int), true);
                if (!typeof(int).Equals(indexerType) && !typeof(long).Equals(indexerType) && !typeof(uint).Equals(indexerType) && !typeof(ulong).Equals(indexerType))
                    throw new ErrorException(string.Empty, "Invalid array indexer type.", arrayAccess.Indexer.Location);
                // The stack now holds the array and the index, and the element type is the one
                // Stelem will store.
                return arrayType.GetElementType();
            }

            if (element is DatatypeAccess datatypeAccess)
            {
                if (!customTypes[(Datatype)datatypeAccess.Structure.Type].FieldInfos.TryGetValue(datatypeAccess.MemberName, out FieldInfo memberField))
                    throw new ErrorException(string.Empty, "Invalid datatype member access.", element.Location);
                // The structure is unshared the same way, leaving its object on the stack ready
                // for the member store.
                Type structureWrapperType = GenerateLoad(datatypeAccess.Structure, targetState, state, true, true, false);
                state.ILGen.Emit(OpCodes.Ldfld, structureWrapperType.GetField("Object"));
                return memberField.FieldType;
            }

            // Option values cannot be written, so this is reported as a model error.
            if (element is OptionAccess optionAccess)
                throw new ErrorException(string.Empty, "An option access cannot be assigned to.", optionAccess.Location);

            throw new NotImplementedException();
        }

        /// <summary>
        /// Completes a store whose target was pushed by GeneratePushStorageLocation and whose value
        /// is on the stack. Each branch hands the declaring field to GenerateBoundsCheck before
        /// storing, together with a description used in its message.
        /// </summary>
        private void GenerateStore(LValue element, Type type, ILGenerator ilgen, Automaton.Automaton scope, Expression rhs = null)
        {
            if (!isCompiled)
                throw new InvalidOperationException();

            if (element is VariableReference vr)
            {
                FieldInfo field = GetFieldInfo(scope, vr.Variable);
                // A variable has depth 0, because the checked type is the field's own type.
                GenerateBoundsCheck(ilgen, field, 0, "variable \"" + vr.Variable.Name + "\"", rhs);
                ilgen.Emit(OpCodes.Stfld, field);
                return;
            }

            if (element is ArrayAccess arrayAccess)
            {
                // Find the variable or datatype member holding the (possibly nested) array.
                LValue root = arrayAccess.Array;
                // Each enclosing array access adds one level, while option accesses are passed
                // through without counting. For a[i][j] = v, the root is a and depth is 2.
                int depth = 1;
                while (!(root is VariableReference) && !(root is DatatypeAccess))
                {
                    if (root is ArrayAccess innerArrayAccess)
                    {
                        root = innerArrayAccess.Array;
                        depth++;
                    }
                    else if (root is OptionAccess innerOptionAccess)
                        root = innerOptionAccess.Variable;
                    else
                        throw new NotImplementedException();
                }

                FieldInfo rootField = null;
                string rootDescription = null;
                if (root is VariableReference rootVariable)
                {
                    rootField = GetFieldInfo(scope, rootVariable.Variable);
                    rootDescription = "variable \"" + rootVariable.Variable.Name + "\"";
                }
                else if (root is DatatypeAccess rootMember)
                {
                    // When the array sits in a datatype member, the member's FieldInfo is the
                    // field passed on for checking.
                    if (!customTypes[(Datatype)rootMember.Structure.Type].FieldInfos.TryGetValue(rootMember.MemberName, out rootField))
                        throw new ErrorException(string.Empty, "Invalid datatype member access.", rootMember.Location);
                    rootDescription = "datatype member \"" + rootMember.MemberName + "\"";
                }

                // The root field together with the depth tells the check which nested element type
                // of that field is being assigned.
                GenerateBoundsCheck(ilgen, rootField, depth, "element of " + rootDescription, rhs);
                ilgen.Emit(OpCodes.Stelem, type);
                return;
            }

            if (element is DatatypeAccess datatypeAccess)
            {
                if (!customTypes[(Datatype)datatypeAccess.Structure.Type].FieldInfos.TryGetValue(datatypeAccess.MemberName, out FieldInfo memberField))
                    throw new ErrorException(string.Empty, "Invalid datatype member access.", element.Location);
                // A member store is checked against the member's own field at depth 0, the same as
                // a variable.
                GenerateBoundsCheck(ilgen, memberField, 0, "datatype member \"" + datatypeAccess.MemberName + "\"", rhs);
                ilgen.Emit(OpCodes.Stfld, memberField);
                return;
            }

            if (element is OptionAccess optionAccess)
                throw new ErrorException(string.Empty, "An option access cannot be assigned to.", optionAccess.Location);

            throw new NotImplementedException();
        }

        #endregion
    }
}
