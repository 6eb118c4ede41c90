/*
 * Turns an automata network into a runtime-generated sealed type deriving from NetworkBase,
 * emitting its members with Reflection.Emit into the module of a CompiledAutomata container.
 * CompileStateType builds and compiles the CompiledState that supplies the state and transient
 * value types. CompileNetwork then takes that state and declares and defines the network's user
 * functions as static methods. It compiles each automaton and emits the constructor,
 * initial-state, time, expression, delay and jump members, then creates the type and saves the
 * container. Several emitted methods do real work under only one time type and otherwise throw
 * NotSupportedException when called. The private GetInitialTransients method emitted for initial
 * values is also called by JumpComponents to reset transient values on every jump.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Pelrifen.Automaton;
using Pelrifen.Exploration.Formulas;
using Pelrifen.Expressions;
using Pelrifen.Intrinsics;
using Pelrifen.Modularity;

namespace Pelrifen.Exploration.Compiled
{
    /// <summary>
    /// Extension methods that build the compiled network; networkTypeCount is shared by all calls
    /// on all threads.
    /// </summary>
    public static class NetworkCompiler
    {
        /// <summary>
        /// Compiles the given network into a network type used for exploration.
        /// </summary>
        /// <param name="network">Network to compile</param>
        /// <param name="config">Exploration configuration describing time encoding and refinement stages</param>
        /// <param name="clockBounds">Dictionary mapping clocks to their maximal integer values. Must be null for regions semantics</param>
        /// <param name="automataProjections">List of lists of automata</param>
        /// <param name="variableProjections">List of variables for zone extrapolation</param>
        [Obsolete("Use NetworkCompilerHelper.Compile instead.")]
        public static NetworkCompilationState CompileStateType(this AutomataNetwork network, ExplorationConfiguration config, System.Collections.Generic.Dictionary<VariableSymbol, Expression> clockBounds, System.Collections.Generic.ICollection<Automaton.Automaton>[] automataProjections, System.Collections.Generic.ICollection<VariableSymbol>[] variableProjections)
            => CompileStateType(network, new CompiledAutomata(false), config, clockBounds, automataProjections, variableProjections);
        
        /// <summary>
        /// Compiles the given network into a network type used for exploration.
        /// </summary>
        /// <param name="network">Network to compile</param>
        /// <param name="ca">Output compiled automata containter</param>
        /// <param name="config">Exploration configuration describing time encoding and refinement stages</param>
        /// <param name="clockBounds">Dictionary mapping clocks to their maximal integer values or max+1. Used for verification and extrapolation. Must be null for regions semantics.</param>
        /// <param name="automataProjections">List of lists of automata</param>
        /// <param name="variableProjections">List of variables for zone extrapolation</param>
        internal static NetworkCompilationState CompileStateType(this AutomataNetwork network, CompiledAutomata ca, ExplorationConfiguration config, System.Collections.Generic.Dictionary<VariableSymbol, Expression> clockBounds, System.Collections.Generic.ICollection<Automaton.Automaton>[] automataProjections, System.Collections.Generic.ICollection<VariableSymbol>[] variableProjections)
        {
            // A null clockBounds becomes an empty dictionary, so CompiledState never receives
            // null; the regions case, where callers pass null, therefore arrives as an empty map.
            var state = new CompiledState(ca, network, config, clockBounds ?? new System.Collections.Generic.Dictionary<VariableSymbol, Expression>(), automataProjections, variableProjections);
            // Compile runs before the wrapper is returned; CompileNetwork later reads
            // CompiledStateType, CompiledTransientType and CompiledAutomata from this object, so
            // the wrapper is handed out only after compilation.
            state.Compile();
            return new NetworkCompilationState(network, state);
        }

        /// <summary>
        /// Compiles the given network.
        /// </summary>
        /// <param name="expressions">Expressions to explicitly compute during exploration</param>
        /// <param name="timeConstraints">Time constraints for moving edges</param>
        /// <param name="jit">Return a runtime generated type</param>
        public static CompiledNetwork CompileNetwork(this NetworkCompilationState compilationState, Expression[] expressions, Expression[] timeConstraints, bool jit = true)
        {
            var network = compilationState.Network;
            var state = compilationState.CompiledState;
            // The jit flag is checked only by this assertion, which is active in debug builds; the
            // method always emits a runtime type.
            Debug.Assert(jit);

            // Slot 0 is reserved and stays null, and the network's labels take indices from 1.
            // With labels a and b, edgeLabels becomes [null, "a", "b"] and edgeLabelMapping maps a
            // to 1 and b to 2. Index 0 is what the constructor stores as a synchronisation result
            // when that result is null.
            var edgeLabels = new string[network.EdgeLabels.Length + 1];
            edgeLabels[0] = null;
            var edgeLabelMapping = new System.Collections.Generic.Dictionary<EdgeLabel, int>();
            for (int i = 0; i < network.EdgeLabels.Length; i++)
            {
                edgeLabels[i + 1] = network.EdgeLabels[i].ToString();
                // Dictionary.Add throws ArgumentException if the same EdgeLabel appears twice in
                // network.EdgeLabels.
                edgeLabelMapping.Add(network.EdgeLabels[i], i + 1);
            }

            // create a new type for this model
            var networkTypeIndex = Interlocked.Increment(ref networkTypeCount);
            // networkTypeCount is incremented atomically, so concurrent calls each get their own
            // number: the first call in a process names its type CompiledAutomata.Network1 and the
            // next one Network2. InvariantCulture keeps the digits independent of the current
            // culture.
            var networkTypeName = "CompiledAutomata.Network" + networkTypeIndex.ToString(CultureInfo.InvariantCulture);

            // NetworkBase is closed over the compiled state and transient types, so the members
            // emitted below take those exact types as parameters.
            var baseType = typeof(NetworkBase<,>).MakeGenericType(state.CompiledStateType, state.CompiledTransientType);
            // The type is defined in the CompiledAutomata module builder, the same container that
            // is saved after CreateType.
            var nt = state.CompiledAutomata.ModuleBuilder.DefineType(networkTypeName, TypeAttributes.Public | TypeAttributes.Sealed, baseType);

            // Global functions and every automaton's functions draw their names from this one
            // instance, because all of them become static methods on nt.
            var functionNames = new UniqueNames<UserDefinedFunctionSymbol>();
            var functionCompilationList = new System.Collections.Generic.LinkedList<Triple<UserDefinedFunctionSymbol, MethodBuilder, Automaton.Automaton>>();
            // Functions are handled in two passes. Each one is first declared, which registers its
            // MethodBuilder with the compiled state. Only then are the bodies compiled, so a body
            // can call a function whose declaration comes later in the list.
            foreach (var f in network.GlobalFunctions)
            {
                var name = functionNames.GetName(f, f.Name);
                // Global functions are declared with a null automaton scope; automaton functions
                // below carry their automaton as scope, and DefineFunction passes the same scope
                // on to its CompilationState.
                functionCompilationList.AddLast(Triple.Create(f, DeclareFunction(nt, f, name, state, null), (Automaton.Automaton)null));
            }
            foreach (var ar in network.AutomataComposition.Automata)
            {
                foreach (var f in ar.Automaton.Functions)
                {
                    var name = functionNames.GetName(f, f.Name);
                    functionCompilationList.AddLast(Triple.Create(f, DeclareFunction(nt, f, name, state, ar.Automaton), ar.Automaton));
                }
            }
            foreach (var t in functionCompilationList)
            {
                DefineFunction(t.Item2, t.Item1, state, t.Item3);
            }
            // Compiled automata follow the order of AutomataComposition.Automata. The constructor
            // stores automaton i at components[i], and JumpComponents indexes
            // Synchronisation.Transitions and targets by that same position.
            var cAutomata = network.AutomataComposition.Automata.SelectArray(ar => ar.Automaton).SelectArray(automaton => new CompiledAutomaton(automaton, state));
            foreach (var ia in cAutomata)
            {
                // Each automaton is compiled with the label numbering built above before the
                // emitters below use its Constructor and CompiledType.
                ia.Compile(edgeLabelMapping);
            }
            // CreateGetInitialStateZoneAndTransients returns its private GetInitialTransients
            // method, which CreateJumpComponents calls to reset transient values on every jump, so
            // it has to be emitted first.
            CreateConstructor(nt, baseType, network, state, cAutomata, edgeLabels, edgeLabelMapping);
            var getInitialTransientsMethod = CreateGetInitialStateZoneAndTransients(nt, network, state, cAutomata);
            CreateGetTimeScale(nt, state);
            CreateGetSymbolicGlobalInitialStates(nt, network, state);
            CreateGetExpressionValue(nt, state, expressions);
            CreateGetTimeConstraint(nt, state, timeConstraints);
            CreateDelay(nt, network, state, cAutomata);
            CreateJumpComponents(nt, network, state, cAutomata, expressions, getInitialTransientsMethod);

            // finish type initialization
            var newType = nt.CreateType();
            // Save is called only after CreateType has finished the network type.
            state.CompiledAutomata.Save();

            // The result carries the state type, the network type, and the runtime type of each
            // compiled automaton in composition order.
            return new CompiledNetwork(
                state.CompiledStateType,
                newType,
                Array.ConvertAll(cAutomata, ca => ca.CompiledType),
                state.CompiledAutomata);
        }


        /// <summary>
        /// Emits the public parameterless constructor. It calls the non-public base constructor
        /// with the configuration and the variable index arrays. It then fills the base type's
        /// components, edgeLabels and syncIndexVectors fields and finally calls Initialise.
        /// </summary>
        private static ConstructorInfo CreateConstructor(TypeBuilder tb, Type baseType, AutomataNetwork network, CompiledState compiledState, CompiledAutomaton[] compiledAutomata, string[] edgeLabels, System.Collections.Generic.Dictionary<EdgeLabel, int> edgeLabelMapping)
        {
            var conParams = new[] { typeof(string), typeof(int[]), typeof(int[]) };
            // Looks up the base constructor taking (string, int[], int[]) among non-public
            // instance constructors; the three values pushed below must match this order.
            var networkConstructor = baseType.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, conParams, null);


            var conBuilder = tb.DefineConstructor(MethodAttributes.Public, CallingConventions.HasThis, Type.EmptyTypes);
            var ilgen = conBuilder.GetILGenerator();
            ilgen.Emit(OpCodes.Ldarg_0);
            // The configuration is embedded as its round-trip string literal, the first base
            // constructor argument.
            ilgen.Emit(OpCodes.Ldstr, compiledState.Configuration.ToRoundtripString());
            if (compiledState.Configuration.TimeType == ExplorationTimeType.Symbolic)
            {
                // Symbolic time passes the indices of clock variables and of continuous variables
                // as two arrays, each sorted ascending, so clock indices {5, 2} become [2, 5].
                // CreateArray emits the array, with each element supplied by the callback as an
                // int constant.
                var varIndices = compiledState.ClockVariables.Values.ToArray();
                Array.Sort(varIndices);
                ilgen.CreateArray(typeof(int), varIndices.Length, (ilg, i) => ilg.Emit(OpCodes.Ldc_I4, varIndices[i]));

                varIndices = compiledState.ContinuousVariables.Values.ToArray();
                Array.Sort(varIndices);
                ilgen.CreateArray(typeof(int), varIndices.Length, (ilg, i) => ilg.Emit(OpCodes.Ldc_I4, varIndices[i]));

            }
            else
            {
                // Any other time type passes null for both index arrays.
                ilgen.Emit(OpCodes.Ldnull);
                ilgen.Emit(OpCodes.Ldnull);
            }
            ilgen.Emit(OpCodes.Call, networkConstructor);
            
            // Element type of the components array; each automaton instance created below is
            // stored with this type.
            var automatonType = typeof(AutomatonBase<,>).MakeGenericType(compiledState.CompiledStateType, compiledState.CompiledTransientType);
            var componentsField = tb.BaseType.GetField("components", BindingFlags.Instance | BindingFlags.NonPublic);

            ilgen.Emit(OpCodes.Ldarg_0);
            ilgen.Emit(OpCodes.Ldc_I4, compiledAutomata.Length);
            ilgen.Emit(OpCodes.Newarr, automatonType);
            ilgen.Emit(OpCodes.Stfld, componentsField);

            // components[i] receives a new instance of compiled automaton i. Newobj is emitted
            // with nothing else on the stack, so each automaton Constructor takes no arguments.
            for (int i = 0; i < compiledAutomata.Length; i++)
            {
                ilgen.Emit(OpCodes.Ldarg_0);
                ilgen.Emit(OpCodes.Ldfld, componentsField);
                ilgen.Emit(OpCodes.Ldc_I4, i);
                ilgen.Emit(OpCodes.Newobj, compiledAutomata[i].Constructor);
                ilgen.Emit(OpCodes.Stelem, automatonType);
            }
            var edgeLabelsField = tb.BaseType.GetField("edgeLabels", BindingFlags.Instance | BindingFlags.NonPublic);

            ilgen.Emit(OpCodes.Ldarg_0);
            ilgen.Emit(OpCodes.Ldc_I4, edgeLabels.Length);
            ilgen.Emit(OpCodes.Newarr, typeof(string));
            ilgen.Emit(OpCodes.Stfld, edgeLabelsField);
            // Null entries, such as reserved slot 0, are not stored and stay null from Newarr.
            for (int i = 0; i < edgeLabels.Length; i++)
            {
                if (edgeLabels[i] != null)
                {
                    ilgen.Emit(OpCodes.Ldarg_0);
                    ilgen.Emit(OpCodes.Ldfld, edgeLabelsField);
                    ilgen.Emit(OpCodes.Ldc_I4, i);
                    ilgen.Emit(OpCodes.Ldstr, edgeLabels[i]);
                    ilgen.Emit(OpCodes.Stelem, typeof(string));
                }
            }
            // syncIndexVectors gets one SyncIndexVector per synchronisation, in the order of
            // AutomataComposition.Synchronisations.
            var synchronisations = network.AutomataComposition.Synchronisations;
            var indexVectorsField = tb.BaseType.GetField("syncIndexVectors", BindingFlags.Instance | BindingFlags.NonPublic);
            ilgen.Emit(OpCodes.Ldarg_0);
            ilgen.Emit(OpCodes.Ldc_I4, synchronisations.Length);
            ilgen.Emit(OpCodes.Newarr, typeof(SyncIndexVector));
            ilgen.Emit(OpCodes.Stfld, indexVectorsField);

            // Any automaton with input-enabled labels stops compilation with an ErrorException at
            // its location, and the constructor being emitted is never finished.
            var inputAR = network.AutomataComposition.Automata.FirstOrDefault(ar => ar.InputEnabledLabels.Length != 0);
            if (inputAR != null)
                throw new ErrorException(string.Empty, "Input-enabled labels in automata are not supported.", inputAR.Location);
            // One int[] local is reused to build each synchronisation's label vector.
            var localIdxArray = ilgen.DeclareLocal(typeof(int[]));
            
            for (int i = 0; i < synchronisations.Length; i++)
            {
                ilgen.Emit(OpCodes.Ldarg_0);
                ilgen.Emit(OpCodes.Ldfld, indexVectorsField);
                ilgen.Emit(OpCodes.Ldc_I4, i);
                ilgen.Emit(OpCodes.Ldc_I4, synchronisations[i].Labels.Length);
                ilgen.Emit(OpCodes.Newarr, typeof(int));
                ilgen.Emit(OpCodes.Stloc, localIdxArray);
                // Position j holds the label number for automaton j in this synchronisation, or -1
                // when that automaton has no label and takes no part. With a mapped to 1 and b to
                // 2, labels [a, null] and result b give new SyncIndexVector([1, -1], 2).
                for (int j = 0; j < synchronisations[i].Labels.Length; j++)
                {
                    ilgen.Emit(OpCodes.Ldloc, localIdxArray);
                    ilgen.Emit(OpCodes.Ldc_I4, j);
                    if (synchronisations[i].Labels[j] == null)
                        ilgen.Emit(OpCodes.Ldc_I4_M1);
                    else
                        ilgen.Emit(OpCodes.Ldc_I4, edgeLabelMapping[synchronisations[i].Labels[j]]);
                    ilgen.Emit(OpCodes.Stelem, typeof(int));
                }

                ilgen.Emit(OpCodes.Ldloc, localIdxArray);
                // A null result is stored as 0, the reserved unlabeled slot of edgeLabels.
                if (synchronisations[i].Result == null)
                    ilgen.Emit(OpCodes.Ldc_I4_0);
                else
                    ilgen.Emit(OpCodes.Ldc_I4, edgeLabelMapping[synchronisations[i].Result]);

                // The stack here holds this.syncIndexVectors, i, the vector and the result. The
                // constructor consumes the last two, and Stelem stores the new object at index i.
                ilgen.Emit(OpCodes.Newobj, typeof(SyncIndexVector).GetConstructor(new[] { typeof(int[]), typeof(int) }));
                ilgen.Emit(OpCodes.Stelem, typeof(SyncIndexVector));
            }

            ilgen.Emit(OpCodes.Ldarg_0);
            // Initialise runs last, after components, edgeLabels and syncIndexVectors are all set.
            ilgen.Emit(OpCodes.Call, tb.BaseType.GetMethod("Initialise", BindingFlags.Instance | BindingFlags.NonPublic));
            ilgen.Emit(OpCodes.Ret);

            return conBuilder;
        }

        /// <summary>
        /// Emits three methods together: the public GetInitialState and GetInitialZone and a
        /// private GetInitialTransients, each taking a Random and an out argument. Initial values
        /// of global variables are split between the state method and the transients method. Both
        /// methods then let every automaton set its own initial part. Returns the transients method
        /// for CreateJumpComponents.
        /// </summary>
        private static MethodInfo CreateGetInitialStateZoneAndTransients(TypeBuilder tb, AutomataNetwork network, CompiledState compiledState, CompiledAutomaton[] compiledAutomata)
        {
            var methBuilder = tb.DefineMethod("GetInitialState", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), new Type[] { typeof(System.Random), compiledState.CompiledStateType.MakeByRefType() });
            CompilerHelper.MakeOutParameter(methBuilder, 2, "initialState", ParameterAttributes.None);

            var ilgen = methBuilder.GetILGenerator();

            // This is never assigned in this method, so the sampling callback chosen below is
            // always the throwing one. An initial value that needs a sampling evaluator therefore
            // fails compilation with ErrorException.
            System.Reflection.Emit.LocalBuilder stateSeeLocalVar = null;
            
            var methBuilderZone = tb.DefineMethod("GetInitialZone", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), new Type[] { typeof(System.Random), typeof(DifferenceBoundMatrix).MakeByRefType() });
            CompilerHelper.MakeOutParameter(methBuilderZone, 2, "initialZone", ParameterAttributes.None);

            var ilgenZone = methBuilderZone.GetILGenerator();

            var methBuilderStack = tb.DefineMethod("GetInitialTransients", MethodAttributes.Private, typeof(void), new Type[] { typeof(System.Random), compiledState.CompiledTransientType.MakeByRefType() });
            CompilerHelper.MakeOutParameter(methBuilderStack, 2, "initialTransients", ParameterAttributes.None);

            var ilgenStack = methBuilderStack.GetILGenerator();

            // Only zone time gets a working GetInitialZone. It constructs, in place at the out
            // address, a DifferenceBoundMatrix over the maximum clock values with the Universe
            // initial value and false as its flag argument.
            if (compiledState.Configuration.TimeType == ExplorationTimeType.Zones)
            {
                ilgenZone.Emit(OpCodes.Ldarg_S, (byte)2);
                ilgenZone.Emit(OpCodes.Ldsfld, compiledState.MaximumClockValuesField);
                ilgenZone.Emit(OpCodes.Ldc_I4, (int)InitialDBMValue.Universe);
                ilgenZone.Emit(OpCodes.Ldc_I4_0);
                ilgenZone.Emit(OpCodes.Call, typeof(DifferenceBoundMatrix).GetConstructor(new Type[] { typeof(int[]), typeof(InitialDBMValue), typeof(bool) }));
                ilgenZone.Emit(OpCodes.Ret);
            }
            else
            {
                // Under any other time type, GetInitialZone throws NotSupportedException when it
                // is called, not while compiling.
                ilgenZone.ThrowException(typeof(NotSupportedException));
            }

            // Initobj zeroes the out state and the out transients first, so every field has a
            // value even for variables skipped below, and both out arguments are fully assigned.
            ilgen.Emit(OpCodes.Ldarg_2);
            ilgen.Emit(OpCodes.Initobj, compiledState.CompiledStateType);
            ilgenStack.Emit(OpCodes.Ldarg_2);
            ilgenStack.Emit(OpCodes.Initobj, compiledState.CompiledTransientType);

            CommentedExpression ce;
            // GetGlobalInitialValues maps each global variable to its initial expression; when it
            // reports a complex specification through ce, compilation stops with ErrorException.
            var varValDict = network.GetGlobalInitialValues(out ce);
            if (ce != null)
                throw new ErrorException(string.Empty, "Complex initial states specifications are not supported.", ce.SourceLocation);

            for (int i = 0; i < network.GlobalVariables.Length; i++)
            {
                var varSymbol = network.GlobalVariables[i];
                var initialValueExpression = varValDict[varSymbol];
                // Under region, zone and symbolic time, clock and continuous variables get no
                // assignment here. Their initial values come from the Region built at the end, the
                // universe zone, or GetSymbolicGlobalInitialStates. Under any other time type they
                // are assigned like every other variable.
                if ( (compiledState.Configuration.TimeType == ExplorationTimeType.Regions || compiledState.Configuration.TimeType == ExplorationTimeType.Zones || compiledState.Configuration.TimeType == ExplorationTimeType.Symbolic) && (ClockType.Instance.Equals(varSymbol.Type) || ContinuousType.Instance.Equals(varSymbol.Type)))
                    continue;

                // An initial value may not read variables: if compiling it needs the state or
                // transient address, this callback throws ErrorException at the expression's
                // location.
                Action<ILGenerator> pushStateAddress = ilg => throw new ErrorException(string.Empty, "Initial values for variables cannot reference other variables.", initialValueExpression.Location);

                Action<ILGenerator> pushSampleExprEvalAddress = stateSeeLocalVar != null ? (ilg => ilg.Emit(OpCodes.Ldloc, stateSeeLocalVar)) : (Action<ILGenerator>)(ilg => throw new ErrorException(string.Empty, "Sampling expressions are not supported in this configuration.", initialValueExpression.Location));
                
                // Transient variables are written into GetInitialTransients, with argument 2 as
                // the transient address. All other variables go into GetInitialState, with
                // argument 2 as the state address. The unused address slot is null in each call.
                if (varSymbol.IsTransient)
                {
                    compiledState.CompileAssignment(
                        new Pelrifen.Expressions.VariableReference(varSymbol, initialValueExpression.Location), initialValueExpression,
                        ilgenStack, 
                        null, null,
                        pushStateAddress, pushStateAddress, null, ilg => ilg.Emit(OpCodes.Ldarg_2),
                        pushSampleExprEvalAddress);
                }
                else
                {
                    compiledState.CompileAssignment(
                        new Pelrifen.Expressions.VariableReference(varSymbol, initialValueExpression.Location), initialValueExpression,
                        ilgen,
                        null, null,
                        pushStateAddress, pushStateAddress, ilg => ilg.Emit(OpCodes.Ldarg_2), null,
                        pushSampleExprEvalAddress);
                }
            }

            // For each automaton i, both methods load components[i] and pass their out argument
            // and the Random. GetInitialState uses a virtual call to SetInitialState on the
            // automaton's base type. GetInitialTransients casts with isinst to the compiled
            // automaton type and calls its SetInitialTransients directly.
            var componentsField = tb.BaseType.GetField("components", BindingFlags.Instance | BindingFlags.NonPublic);

            for (int i = 0; i < compiledAutomata.Length; i++)
            {
                ilgen.Emit(OpCodes.Ldarg_0);
                ilgenStack.Emit(OpCodes.Ldarg_0);
                ilgen.Emit(OpCodes.Ldfld, componentsField);
                ilgenStack.Emit(OpCodes.Ldfld, componentsField);
                ilgen.Emit(OpCodes.Ldc_I4, i);
                ilgenStack.Emit(OpCodes.Ldc_I4, i);
                ilgen.Emit(OpCodes.Ldelem, compiledAutomata[i].CompiledType.BaseType);
                ilgenStack.Emit(OpCodes.Ldelem, compiledAutomata[i].CompiledType.BaseType);
                ilgenStack.Emit(OpCodes.Isinst, compiledAutomata[i].CompiledType);
                ilgen.Emit(OpCodes.Ldarg_2);
                ilgenStack.Emit(OpCodes.Ldarg_2);
                ilgen.Emit(OpCodes.Ldarg_1);
                ilgenStack.Emit(OpCodes.Ldarg_1);
                ilgen.Emit(OpCodes.Callvirt, compiledAutomata[i].CompiledType.BaseType.GetMethod("SetInitialState", BindingFlags.Instance | BindingFlags.Public));
                ilgenStack.Emit(OpCodes.Call, compiledAutomata[i].CompiledType.GetMethod("SetInitialTransients", BindingFlags.Instance | BindingFlags.Public));
            }
			
			// Under region time, the Region field of the initial state is set to a new Region over
			// the maximum clock values, with false as flag, after the automata have set their
			// parts.
			if (compiledState.Configuration.TimeType == ExplorationTimeType.Regions)
			{
				ilgen.Emit(OpCodes.Ldarg_2);
				ilgen.Emit(OpCodes.Ldsfld, compiledState.MaximumClockValuesField);
				ilgen.Emit(OpCodes.Ldc_I4_0);
				ilgen.Emit(OpCodes.Newobj, typeof(Region).GetConstructor(new Type[] { typeof(int[]), typeof(bool) }));
				ilgen.Emit(OpCodes.Stfld, compiledState.RegionField);
			}

            ilgen.Emit(OpCodes.Ret);
            ilgenStack.Emit(OpCodes.Ret);

            // Returned so that CreateJumpComponents can call it.
            return methBuilderStack;
        }
        
        /// <summary>
        /// GetTimeScale returns the Denominator of the state's Region under region time and throws
        /// NotSupportedException under any other time type.
        /// </summary>
        private static void CreateGetTimeScale(TypeBuilder tb, CompiledState compiledState)
        {
            var methBuilder = tb.DefineMethod("GetTimeScale", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual, typeof(int), new[] { compiledState.CompiledStateType.MakeByRefType() });
            methBuilder.DefineParameter(1, ParameterAttributes.None, "state");

            var ilgen = methBuilder.GetILGenerator();
            
			if (compiledState.Configuration.TimeType == ExplorationTimeType.Regions)
			{
                compiledState.GenerateLoadRegion(ilgen, ilg => ilg.Emit(OpCodes.Ldarg_1), true);
				ilgen.Emit(OpCodes.Call, typeof(Region).GetProperty("Denominator").GetGetMethod());
				ilgen.Emit(OpCodes.Ret);
			}
			else
			{
				ilgen.ThrowException(typeof(NotSupportedException));
			}
        }
        /// <summary>
        /// Works under symbolic time only. At compile time it builds one constraint per clock or
        /// continuous global variable from its initial value. It then emits code that returns their
        /// conjunction as a Formula. Under other time types the method throws
        /// NotSupportedException.
        /// </summary>
        private static void CreateGetSymbolicGlobalInitialStates(TypeBuilder tb, AutomataNetwork network, CompiledState compiledState)
        {
            var methBuilder = tb.DefineMethod("GetSymbolicGlobalInitialStates", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual, typeof(Exploration.Formulas.Formula), Type.EmptyTypes);

            var ilgen = methBuilder.GetILGenerator();

			if (compiledState.Configuration.TimeType == ExplorationTimeType.Symbolic)
			{
				var formulaConjuncts = new System.Collections.Generic.List<Expression>();
				
                CommentedExpression ce;
				var varValDict = network.GetGlobalInitialValues(out ce);
				if (ce != null)
					throw new ErrorException(string.Empty, "Complex initial states specifications are not yet supported.", ce.SourceLocation);
                
				for (int i = 0; i < network.GlobalVariables.Length; i++)
				{
					var varSymbol = network.GlobalVariables[i];
					var initialValueExpression = varValDict[varSymbol];
					
					// Only clock and continuous variables contribute; GetInitialState sets the
					// other globals.
					if (ClockType.Instance.Equals(varSymbol.Type) || ContinuousType.Instance.Equals(varSymbol.Type))
					{
						// A nondeterministic initial value must be an interval, and each bound
						// that is present adds one conjunct: <= for an inclusive end, < for an
						// exclusive one. For x in (1, 3] this adds 1 < x and x <= 3; a missing
						// bound adds nothing. A deterministic value v adds x == v.
						if (initialValueExpression is Nondeterministic)
						{
							if (!((Nondeterministic)initialValueExpression).IsInterval(out var iv))
								throw new ErrorException(string.Empty, "Unsupported nondeterministic initial value.", ((Nondeterministic)initialValueExpression).Constraint.Location);

							if (iv.Lower != null)
							{
								if (iv.IsLowerInclusive)
									formulaConjuncts.Add(new Pelrifen.Expressions.LessThanOrEqual(iv.Lower, new Pelrifen.Expressions.VariableReference(varSymbol, ((Nondeterministic)initialValueExpression).Location), ((Nondeterministic)initialValueExpression).Location));
								else
									formulaConjuncts.Add(new Pelrifen.Expressions.LessThan(iv.Lower, new Pelrifen.Expressions.VariableReference(varSymbol, ((Nondeterministic)initialValueExpression).Location), ((Nondeterministic)initialValueExpression).Location));
							}
							if (iv.Upper != null)
							{
								if (iv.IsUpperInclusive)
									formulaConjuncts.Add(new Pelrifen.Expressions.LessThanOrEqual(new Pelrifen.Expressions.VariableReference(varSymbol, ((Nondeterministic)initialValueExpression).Location), iv.Upper, ((Nondeterministic)initialValueExpression).Location));
								else
									formulaConjuncts.Add(new Pelrifen.Expressions.LessThan(new Pelrifen.Expressions.VariableReference(varSymbol, ((Nondeterministic)initialValueExpression).Location), iv.Upper, ((Nondeterministic)initialValueExpression).Location));
							}

						}
						else
							formulaConjuncts.Add(new Pelrifen.Expressions.Equal(new Pelrifen.Expressions.VariableReference(varSymbol, initialValueExpression.Location), initialValueExpression, initialValueExpression.Location));
					}
				}
				// ImplodeCNF joins the collected conjuncts into one expression, located at the
				// network.
				var initialCondition = NormalForms.ImplodeCNF(formulaConjuncts, network.Location);

				// Both address callbacks throw ErrorException if the symbolic compiler asks for a
				// state or transient address while compiling the condition.
				compiledState.CompileSymbolicExpression(initialCondition, new CompilationState(ilgen,
					null, null, ilg => throw new ErrorException(string.Empty, "Initial values for variables cannot reference other variables.", initialCondition.Location), ilg => throw new ErrorException(string.Empty, "Initial values for variables cannot reference other variables.", initialCondition.Location), null, null, null));
				ilgen.Emit(OpCodes.Ret);
			}
			else
			{
				ilgen.ThrowException(typeof(NotSupportedException));
			}
        }
        /// <summary>
        /// Emits getters indexed by expression number. GetExpressionValue,
        /// GetBooleanExpressionValue, GetIntegerExpressionValue and GetRealExpressionValue work
        /// under every time type except symbolic, and GetSymbolicExpressionValue works only under
        /// symbolic time. Each takes the state by reference as argument 1 and an index into
        /// expressions as argument 2, and branches through a jump table to the code compiled for
        /// that expression.
        /// </summary>
        private static void CreateGetExpressionValue(TypeBuilder tb, CompiledState compiledState, Expression[] expressions)
        {
            var methBuilder = tb.DefineMethod("GetExpressionValue", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual, typeof(object), new[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int) });
            var ilgen = methBuilder.GetILGenerator();
			if (compiledState.Configuration.TimeType != ExplorationTimeType.Symbolic)
			{
				// Each branch boxes a value-type result and returns it. Expressions are read from
				// the state at argument 1 only, with no transient or sampling address.
				CreateGetObjectExpressionValue(ilgen, compiledState, expressions,
					ilg => ilg.Emit(OpCodes.Ldarg_2), ilg => ilg.Emit(OpCodes.Ret),
					ilg => ilg.Emit(OpCodes.Ldarg_1), null, null);
			}
			else
			{
				ilgen.ThrowException(typeof(NotSupportedException));
			}
						
            methBuilder = tb.DefineMethod("GetBooleanExpressionValue", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual, typeof(bool), new[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int) });
            ilgen = methBuilder.GetILGenerator();
			if (compiledState.Configuration.TimeType != ExplorationTimeType.Symbolic)
			{
				// A non-boolean expression at an index makes that branch throw
				// InvalidCastException when called.
				ilgen.Emit(OpCodes.Ldarg_2);
				ilgen.CreateJumpTable(expressions.Length, (i) =>
				{
					if (BooleanType.Instance.IsAssignableFrom(expressions[i].Type))
					{
						ExpressionCompiler.Instance.Compile(expressions[i], compiledState, new CompilationState(ilgen, null, null,
								ilg => ilg.Emit(OpCodes.Ldarg_1), null, null, null, null));
							ilgen.Emit(OpCodes.Ret);
					}
					else
					{
						ilgen.ThrowException(typeof(InvalidCastException));
					}
				}, null);
			}
			else
			{
				ilgen.ThrowException(typeof(NotSupportedException));
			}

            methBuilder = tb.DefineMethod("GetIntegerExpressionValue", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual, typeof(int), new[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int) });
            ilgen = methBuilder.GetILGenerator();
			if (compiledState.Configuration.TimeType != ExplorationTimeType.Symbolic)
			{
				// A boolean's int32 stack value is returned as it is. Integer expressions are
				// compiled with int as the requested result type. Any other type throws
				// InvalidCastException at run time.
				ilgen.Emit(OpCodes.Ldarg_2);
				ilgen.CreateJumpTable(expressions.Length, (i) =>
				{
					if (BooleanType.Instance.IsAssignableFrom(expressions[i].Type))
					{
						ExpressionCompiler.Instance.Compile(expressions[i], compiledState, new CompilationState(ilgen, null, null,
								ilg => ilg.Emit(OpCodes.Ldarg_1), null, null, null, null));
							ilgen.Emit(OpCodes.Ret);
					}
					else if (IntegerType.Instance.IsAssignableFrom(expressions[i].Type))
					{
						ExpressionCompiler.Instance.Compile(expressions[i], compiledState, new CompilationState(ilgen, null, null,
								ilg => ilg.Emit(OpCodes.Ldarg_1), null, null, null, null), typeof(int));
							ilgen.Emit(OpCodes.Ret);
					}
					else
					{
						ilgen.ThrowException(typeof(InvalidCastException));
					}
				}, null);
			}
			else
			{
				ilgen.ThrowException(typeof(NotSupportedException));
			}
			
            methBuilder = tb.DefineMethod("GetRealExpressionValue", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual, typeof(double), new[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int) });
            ilgen = methBuilder.GetILGenerator();
			if (compiledState.Configuration.TimeType != ExplorationTimeType.Symbolic)
			{
				// Booleans are converted with Conv_R8, so their int32 stack value becomes a
				// double; integer and real expressions are compiled straight to double.
				ilgen.Emit(OpCodes.Ldarg_2);
				ilgen.CreateJumpTable(expressions.Length, (i) =>
				{
					if (BooleanType.Instance.IsAssignableFrom(expressions[i].Type))
					{
						ExpressionCompiler.Instance.Compile(expressions[i], compiledState, new CompilationState(ilgen, null, null,
								ilg => ilg.Emit(OpCodes.Ldarg_1), null, null, null, null));
							ilgen.Emit(OpCodes.Conv_R8);
							ilgen.Emit(OpCodes.Ret);
					}
					else if (IntegerType.Instance.IsAssignableFrom(expressions[i].Type) || RealType.Instance.IsAssignableFrom(expressions[i].Type))
					{
						ExpressionCompiler.Instance.Compile(expressions[i], compiledState, new CompilationState(ilgen, null, null,
								ilg => ilg.Emit(OpCodes.Ldarg_1), null, null, null, null), typeof(double));
							ilgen.Emit(OpCodes.Ret);
					}
					else
					{
						ilgen.ThrowException(typeof(InvalidCastException));
					}
				}, null);
			}
			else
			{
				ilgen.ThrowException(typeof(NotSupportedException));
			}

			methBuilder = tb.DefineMethod("GetSymbolicExpressionValue", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual, typeof(Exploration.Formulas.Formula), new[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int) });
            ilgen = methBuilder.GetILGenerator();
			if (compiledState.Configuration.TimeType == ExplorationTimeType.Symbolic)
			{
				// Each index compiles its expression symbolically and returns the resulting
				// Formula, with no type check on the expression.
				ilgen.Emit(OpCodes.Ldarg_2);
				ilgen.CreateJumpTable(expressions.Length, (i) =>
				{
					compiledState.CompileSymbolicExpression(expressions[i], new CompilationState(ilgen, null, null,
							ilg => ilg.Emit(OpCodes.Ldarg_1), null, null, null, null));
						ilgen.Emit(OpCodes.Ret);
				}, null);
			}
			else
			{
				ilgen.ThrowException(typeof(NotSupportedException));
			}
        }
        /// <summary>
        /// Shared emitter. The caller's pushExpressionIndex pushes the index. Each jump-table
        /// branch compiles one expression with the given address callbacks and boxes a value-type
        /// result so it fits an object slot. handleResult then decides what happens to that value,
        /// a plain return for GetExpressionValue. description is passed on to CreateJumpTable.
        /// </summary>
        private static void CreateGetObjectExpressionValue(ILGenerator ilgen, CompiledState compiledState, Expression[] expressions, Action<ILGenerator> pushExpressionIndex, Action<ILGenerator> handleResult, Action<ILGenerator> pushStateVariableAddress, Action<ILGenerator> pushTransientVariableAddress, Action<ILGenerator> pushSamplingExpressionEvaluatorAddress, string description = null)
		{
			pushExpressionIndex(ilgen);
			ilgen.CreateJumpTable(expressions.Length, (i) =>
			{
				var t = ExpressionCompiler.Instance.Compile(expressions[i], compiledState, new CompilationState(ilgen, null, null,
					pushStateVariableAddress, pushTransientVariableAddress, pushSamplingExpressionEvaluatorAddress, null, null));

				if (t.IsValueType)
				{
					ilgen.Emit(OpCodes.Box, t);
				}

				handleResult(ilgen);
			}, description);
        }
        /// <summary>
        /// Like CreateGetObjectExpressionValue, but every branch leaves a double on the stack
        /// before handleResult. JumpComponents uses it, with handleResult branching to one common
        /// store.
        /// </summary>
        private static void CreateGetDoubleExpressionValue(ILGenerator ilgen, CompiledState compiledState, Expression[] expressions, Action<ILGenerator> pushExpressionIndex, Action<ILGenerator> handleResult, Action<ILGenerator> pushStateVariableAddress, Action<ILGenerator> pushTransientVariableAddress, Action<ILGenerator> samplingExpressionEvaluatorAddress, string description = null)
        {
            pushExpressionIndex(ilgen);
            ilgen.CreateJumpTable(expressions.Length, (i) =>
            {
                // Under symbolic time, an expression whose class includes clock or continuous
                // evaluation is not compiled, and its branch yields NaN.
                if (compiledState.Configuration.TimeType == ExplorationTimeType.Symbolic && ((expressions[i].ExpressionClass & (ExpressionClass.ClockEvaluation | ExpressionClass.ContinuousEvaluation)) != 0))
                {
                    ilgen.Emit(OpCodes.Ldc_R8, double.NaN);
                }
                else
                {
                    var t = ExpressionCompiler.Instance.Compile(expressions[i], compiledState, new CompilationState(ilgen, null, null, 
							pushStateVariableAddress, pushTransientVariableAddress, samplingExpressionEvaluatorAddress, null, null));

                    // int, short, byte and bool results are widened with Conv_R8, and double
                    // passes through unchanged. Any other result type is reported through
                    // ExpressionCompiler.ErrorUnexpectedType while emitting.
                    if (typeof(int).Equals(t) || typeof(short).Equals(t) || typeof(byte).Equals(t) || typeof(bool).Equals(t))
                        ilgen.Emit(OpCodes.Conv_R8);
                    else if (typeof(double).Equals(t))
                        ; // do nothing
                    else
                        ExpressionCompiler.ErrorUnexpectedType(expressions[i]);
                }
                handleResult(ilgen);
            }, description);
        }

        /// <summary>
        /// Emits three GetTimeConstraint overloads that differ only in the by-ref result type.
        /// DoubleIntervalSet is for real time, Int32IntervalSet for region time and
        /// DifferenceBoundMatrix for zone time. Each works only under its own time type and throws
        /// NotSupportedException otherwise. Argument 1 is the state, argument 2 selects the
        /// constraint and argument 3 receives the result.
        /// </summary>
        private static void CreateGetTimeConstraint(TypeBuilder tb, CompiledState compiledState, Expression[] timeConstraints)
        {
            var methBuilder = tb.DefineMethod("GetTimeConstraint", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), new[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int), typeof(DoubleIntervalSet).MakeByRefType() });
            var ilgen = methBuilder.GetILGenerator();

            if (compiledState.Configuration.TimeType == ExplorationTimeType.Real)
            {
                ilgen.Emit(OpCodes.Ldarg_2);
                ilgen.CreateJumpTable(timeConstraints.Length,
                i => {
                    compiledState.CompileTimeConstraint(timeConstraints[i], ilgen, null, null, ilg => ilg.Emit(OpCodes.Ldarg_1), ilg => ilg.Emit(OpCodes.Ldarg_3));
                    ilgen.Emit(OpCodes.Ret);
                }, null);
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }

            methBuilder = tb.DefineMethod("GetTimeConstraint", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), new[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int), typeof(Int32IntervalSet).MakeByRefType() });
            ilgen = methBuilder.GetILGenerator();

            if (compiledState.Configuration.TimeType == ExplorationTimeType.Regions)
            {
				// Region time compiles its constraints through CompileScaledTimeConstraint instead
				// of CompileTimeConstraint.
				ilgen.Emit(OpCodes.Ldarg_2);
                ilgen.CreateJumpTable(timeConstraints.Length,
                i => {
                    compiledState.CompileScaledTimeConstraint(timeConstraints[i], ilgen, null, null, ilg => ilg.Emit(OpCodes.Ldarg_1), ilg => ilg.Emit(OpCodes.Ldarg_3));
                    ilgen.Emit(OpCodes.Ret);
                }, null);
			}
			else
			{
				ilgen.ThrowException(typeof(NotSupportedException));
			}

            methBuilder = tb.DefineMethod("GetTimeConstraint", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), new[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int), typeof(DifferenceBoundMatrix).MakeByRefType() });
            ilgen = methBuilder.GetILGenerator();

			if (compiledState.Configuration.TimeType == ExplorationTimeType.Zones)
			{
				ilgen.Emit(OpCodes.Ldarg_2);
						ilgen.CreateJumpTable(timeConstraints.Length,
						i => {
							compiledState.CompileTimeConstraint(timeConstraints[i], ilgen, null, null, ilg => ilg.Emit(OpCodes.Ldarg_1), ilg => ilg.Emit(OpCodes.Ldarg_3));
							ilgen.Emit(OpCodes.Ret);
						}, null);
				}
				else
				{
					ilgen.ThrowException(typeof(NotSupportedException));
				}
        }
        /// <summary>
        /// Emits three Delay overloads, each forwarding the state by reference to the compiled
        /// state type's own Delay with no argument, an int or a double.
        /// </summary>
        private static void CreateDelay(TypeBuilder tb, AutomataNetwork network, CompiledState compiledState, CompiledAutomaton[] compiledAutomata)
        {
            Type[] paramTypes;
            MethodBuilder methBuilder;

            paramTypes = new Type[] { compiledState.CompiledStateType.MakeByRefType() };
            methBuilder = tb.DefineMethod("Delay", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), paramTypes);
            var ilgen = methBuilder.GetILGenerator();

            ilgen.Emit(OpCodes.Ldarg_1);
            ilgen.Emit(OpCodes.Call, compiledState.CompiledStateType.GetMethod("Delay", Type.EmptyTypes));
            ilgen.Emit(OpCodes.Ret);

            paramTypes = new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int) };
            methBuilder = tb.DefineMethod("Delay", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), paramTypes);
            ilgen = methBuilder.GetILGenerator();
            ilgen.Emit(OpCodes.Ldarg_1);
            ilgen.Emit(OpCodes.Ldarg_2);
            ilgen.Emit(OpCodes.Call, compiledState.CompiledStateType.GetMethod("Delay", new Type[] { typeof(int) }));
            ilgen.Emit(OpCodes.Ret);

            paramTypes = new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(double) };
            methBuilder = tb.DefineMethod("Delay", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), paramTypes);
            ilgen = methBuilder.GetILGenerator();
            ilgen.Emit(OpCodes.Ldarg_1);
            ilgen.Emit(OpCodes.Ldarg_2);
            ilgen.Emit(OpCodes.Call, compiledState.CompiledStateType.GetMethod("Delay", new Type[] { typeof(double) }));
            ilgen.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// Emits JumpComponents, which computes the target state of a synchronised transition. It
        /// starts from the source state and fresh initial transients and runs one round per
        /// assignment index, from MinAssignmentIndex to MaxAssignmentIndex. In each round every
        /// participating component jumps, reading the previous round's state and writing a new one.
        /// After the last round the result is in the out targetState, and the requested expressions
        /// are evaluated on it into expressionValues.
        /// </summary>
        private static void CreateJumpComponents(TypeBuilder tb, AutomataNetwork network, CompiledState compiledState, CompiledAutomaton[] compiledAutomata, Expression[] expressions, MethodInfo getInitialTransientsMethod)
        {
            MethodBuilder methBuilder;

            var componentsField = tb.BaseType.GetField("components", BindingFlags.Instance | BindingFlags.NonPublic);
            methBuilder = tb.DefineMethod("JumpComponents", MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual, typeof(void), new[] {
                compiledState.CompiledStateType.MakeByRefType(),
                typeof(Synchronisation),
                typeof(int[]),
                typeof(System.Random),
                typeof(DifferenceBoundMatrix).MakeByRefType(),
                typeof(int[]),
                typeof(double[]),
                compiledState.CompiledStateType.MakeByRefType()

            });
            methBuilder.DefineParameter(1, ParameterAttributes.None, "state");
            methBuilder.DefineParameter(2, ParameterAttributes.None, "transition");
            methBuilder.DefineParameter(3, ParameterAttributes.None, "targets");
			methBuilder.DefineParameter(4, ParameterAttributes.None, "rng");
            methBuilder.DefineParameter(5, ParameterAttributes.None, "zone");
            methBuilder.DefineParameter(6, ParameterAttributes.None, "expressionsToCompute");
            methBuilder.DefineParameter(7, ParameterAttributes.None, "expressionValues");
            CompilerHelper.MakeOutParameter(methBuilder, 8, "targetState", ParameterAttributes.None);

            var ilgen = methBuilder.GetILGenerator();
            // Two state slots and two transient slots are used in turn through ref locals.
            // targetStateRef is what a round reads, targetStateRef2 what it writes, and
            // spareStateRef what the next round will write; the transient refs follow the same
            // pattern.
            var targetState = ilgen.DeclareLocal(compiledState.CompiledStateType);
            var targetTransients = ilgen.DeclareLocal(compiledState.CompiledTransientType);
            var targetTransients2 = ilgen.DeclareLocal(compiledState.CompiledTransientType);
			var targetStateRef = ilgen.DeclareLocal(compiledState.CompiledStateType.MakeByRefType());
			// The first round reads the source state at argument 1 directly; argument 1 is never a
			// round's write slot.
			ilgen.Emit(OpCodes.Ldarg_1);
            ilgen.Emit(OpCodes.Stloc, targetStateRef);
			var targetTransientsRef = ilgen.DeclareLocal(compiledState.CompiledTransientType.MakeByRefType());
			ilgen.Emit(OpCodes.Ldloca, targetTransients);
			ilgen.Emit(OpCodes.Stloc, targetTransientsRef);
			var targetStateRef2 = ilgen.DeclareLocal(compiledState.CompiledStateType.MakeByRefType());
            var targetTransientsRef2 = ilgen.DeclareLocal(compiledState.CompiledTransientType.MakeByRefType());
            ilgen.Emit(OpCodes.Ldloca, targetTransients2);
            ilgen.Emit(OpCodes.Stloc, targetTransientsRef2);
            var spareStateRef = ilgen.DeclareLocal(compiledState.CompiledStateType.MakeByRefType());
            var spareTransientsRef = ilgen.DeclareLocal(compiledState.CompiledTransientType.MakeByRefType());
            ilgen.Emit(OpCodes.Ldloca, targetTransients);
            ilgen.Emit(OpCodes.Stloc, spareTransientsRef);
            System.Reflection.Emit.LocalBuilder wasAssignedVariables = null;
            // With GenerateSafeCode, one bool per state variable is allocated once per call and
            // passed to every Jump; without it, Jump receives null.
            if (compiledState.Configuration.GenerateSafeCode)
            {
                wasAssignedVariables = ilgen.DeclareLocal(typeof(bool[]));
                ilgen.Emit(OpCodes.Ldc_I4, compiledState.StateVariableCount);
                ilgen.Emit(OpCodes.Newarr, typeof(bool));
                ilgen.Emit(OpCodes.Stloc, wasAssignedVariables);
            }

            // Picks which slot the first round writes, so that the last round writes into argument
            // 8. Round 1 writes targetStateRef2, and later rounds alternate between the two slots.
            // With Min 0 and Max 1 the difference is 1: round 1 writes the local and round 2
            // writes targetState. With Min 0 and Max 2 the difference is 2, and rounds 1 and 3
            // write targetState.
            if ((compiledState.MaxAssignmentIndex - compiledState.MinAssignmentIndex) % 2 == 1)
            {
				ilgen.Emit(OpCodes.Ldloca, targetState);
				ilgen.Emit(OpCodes.Stloc, targetStateRef2);
				ilgen.Emit(OpCodes.Ldarg_S, (byte)8);
				ilgen.Emit(OpCodes.Stloc, spareStateRef);
			}
            else
            {
				ilgen.Emit(OpCodes.Ldarg_S, (byte)8);
				ilgen.Emit(OpCodes.Stloc, targetStateRef2);
				ilgen.Emit(OpCodes.Ldloca, targetState);
				ilgen.Emit(OpCodes.Stloc, spareStateRef);
			}

            // Fills the first transient slot with initial transients for this jump, using the
            // Random at argument 4, so each jump starts from initial transient values; the read
            // and spare transient refs both point at that slot.
            ilgen.Emit(OpCodes.Ldarg_0);
            ilgen.Emit(OpCodes.Ldarg_S, (byte)4);
            ilgen.Emit(OpCodes.Ldloc, targetTransientsRef);
            ilgen.Emit(OpCodes.Call, getInitialTransientsMethod);

            // An int loop counter, used first for component positions and later for expression
            // positions.
            var tmpLabel = ilgen.DeclareLocal(typeof(int));

            for (int i = compiledState.MinAssignmentIndex; i <= compiledState.MaxAssignmentIndex; ++i)
            {
                // The record is cleared at the start of each round, so it holds only that round's
                // assignments.
                if(wasAssignedVariables != null)
                {
                    ilgen.Emit(OpCodes.Ldloc, wasAssignedVariables);
                    ilgen.Emit(OpCodes.Ldc_I4_0);
                    ilgen.Emit(OpCodes.Ldloc, wasAssignedVariables);
                    ilgen.Emit(OpCodes.Ldlen);
                    ilgen.Emit(OpCodes.Call, typeof(System.Array).GetMethod("Clear", BindingFlags.Static | BindingFlags.Public));
                }

				// CopyTo copies the read state and transients into the write slots first, so
				// variables that no component assigns in this round keep their values.
				ilgen.Emit(OpCodes.Ldloc, targetStateRef);
                ilgen.Emit(OpCodes.Ldloc, targetStateRef2);
                ilgen.Emit(OpCodes.Call, compiledState.CompiledStateType.GetMethod("CopyTo", new[] { compiledState.CompiledStateType.MakeByRefType() }));
                
				ilgen.Emit(OpCodes.Ldloc, targetTransientsRef);
                ilgen.Emit(OpCodes.Ldloc, targetTransientsRef2);
                ilgen.Emit(OpCodes.Call, compiledState.CompiledTransientType.GetMethod("CopyTo", new[] { compiledState.CompiledTransientType.MakeByRefType() }));


                // Loops over component position p from 0 to transition.Length - 1. Transitions[p]
                // == -1 means component p takes no part and is skipped. For Transitions [2, -1,
                // 0], component 0 jumps with transition 2, component 2 with transition 0, and
                // component 1 does not jump.
                ilgen.Emit(OpCodes.Ldc_I4_0);
                ilgen.Emit(OpCodes.Stloc, tmpLabel);
                var LS = ilgen.DefineLabel();
                ilgen.MarkLabel(LS);
                var LE = ilgen.DefineLabel();
                ilgen.Emit(OpCodes.Ldloc, tmpLabel);
                ilgen.Emit(OpCodes.Ldarg_2);
                ilgen.Emit(OpCodes.Call, typeof(Synchronisation).GetProperty("Length").GetGetMethod());
                ilgen.Emit(OpCodes.Bge, LE);

                var L2 = ilgen.DefineLabel();
                ilgen.Emit(OpCodes.Ldarg_2);
                ilgen.Emit(OpCodes.Call, typeof(Synchronisation).GetProperty("Transitions").GetGetMethod());
                ilgen.Emit(OpCodes.Ldloc, tmpLabel);
                ilgen.Emit(OpCodes.Ldelem_I4);
                ilgen.Emit(OpCodes.Ldc_I4_M1);
                ilgen.Emit(OpCodes.Beq, L2);

                // Jump arguments in order: the read state and transients, this component's
                // transition index, targets[p], the round index i, the Random, the zone, the write
                // state and transients, and the assignment record or null.
                ilgen.Emit(OpCodes.Ldarg_0);
                ilgen.Emit(OpCodes.Ldfld, componentsField);
                ilgen.Emit(OpCodes.Ldloc, tmpLabel);
                ilgen.Emit(OpCodes.Ldelem, typeof(Component<,>).MakeGenericType(compiledState.CompiledStateType, compiledState.CompiledTransientType));
                ilgen.Emit(OpCodes.Ldloc, targetStateRef);
                ilgen.Emit(OpCodes.Ldloc, targetTransientsRef);
                ilgen.Emit(OpCodes.Ldarg_2);
                ilgen.Emit(OpCodes.Call, typeof(Synchronisation).GetProperty("Transitions").GetGetMethod());
                ilgen.Emit(OpCodes.Ldloc, tmpLabel);
                ilgen.Emit(OpCodes.Ldelem_I4);
                ilgen.Emit(OpCodes.Ldarg_3);
                ilgen.Emit(OpCodes.Ldloc, tmpLabel);
                ilgen.Emit(OpCodes.Ldelem_I4);
                ilgen.Emit(OpCodes.Ldc_I4, i);
                ilgen.Emit(OpCodes.Ldarg_S, (byte)4);
                ilgen.Emit(OpCodes.Ldarg_S, (byte)5);
                ilgen.Emit(OpCodes.Ldloc, targetStateRef2);
                ilgen.Emit(OpCodes.Ldloc, targetTransientsRef2);
                if (wasAssignedVariables == null)
                    ilgen.Emit(OpCodes.Ldnull);
                else
                    ilgen.Emit(OpCodes.Ldloc, wasAssignedVariables);
                ilgen.Emit(OpCodes.Callvirt, typeof(Component<,>).MakeGenericType(compiledState.CompiledStateType, compiledState.CompiledTransientType).GetMethod("Jump"));
                ilgen.MarkLabel(L2);
                ilgen.Emit(OpCodes.Ldloc, tmpLabel);
                ilgen.Emit(OpCodes.Ldc_I4_1);
                ilgen.Emit(OpCodes.Add);
                ilgen.Emit(OpCodes.Stloc, tmpLabel);

                ilgen.Emit(OpCodes.Br, LS);
                ilgen.MarkLabel(LE);
                // Between rounds the slots rotate. The slot just written becomes the read slot,
                // the spare becomes the next write slot, and the slot just written also becomes
                // the new spare. After the last round nothing rotates, so targetStateRef2 still
                // points at argument 8's slot, which the expression code below reads.
                if (i != compiledState.MaxAssignmentIndex)
                {
					ilgen.Emit(OpCodes.Ldloc, targetStateRef2);
					ilgen.Emit(OpCodes.Stloc, targetStateRef);
					ilgen.Emit(OpCodes.Ldloc, targetTransientsRef2);
					ilgen.Emit(OpCodes.Stloc, targetTransientsRef);
					ilgen.Emit(OpCodes.Ldloc, spareStateRef);
					ilgen.Emit(OpCodes.Stloc, targetStateRef2);
					ilgen.Emit(OpCodes.Ldloc, spareTransientsRef);
					ilgen.Emit(OpCodes.Stloc, targetTransientsRef2);
					ilgen.Emit(OpCodes.Ldloc, targetStateRef);
					ilgen.Emit(OpCodes.Stloc, spareStateRef);
					ilgen.Emit(OpCodes.Ldloc, targetTransientsRef);
					ilgen.Emit(OpCodes.Stloc, spareTransientsRef);
				}
            }

            // Evaluation runs only when expressionsToCompute is not null. For each position k,
            // expressionValues[k] receives expressions[expressionsToCompute[k]] as a double, read
            // from the final target state and transients. With expressionsToCompute [3, 0], slot 0
            // gets expression 3 and slot 1 gets expression 0.
            if (expressions.Length > 0)
            {
                var L = ilgen.DefineLabel();

                ilgen.Emit(OpCodes.Ldarg_S, (byte)6);
                ilgen.Emit(OpCodes.Brfalse, L);
                ilgen.Emit(OpCodes.Ldc_I4_0);
                ilgen.Emit(OpCodes.Stloc, tmpLabel);
                var LS = ilgen.DefineLabel();
                ilgen.MarkLabel(LS);
                ilgen.Emit(OpCodes.Ldloc, tmpLabel);
                ilgen.Emit(OpCodes.Ldarg_S, (byte)6);
                ilgen.Emit(OpCodes.Ldlen);
                ilgen.Emit(OpCodes.Bge, L);

                Label endEvaluateLabel = ilgen.DefineLabel();
                // expressionValues and k are pushed before the jump table. Every branch leaves one
                // double and jumps to endEvaluateLabel, where Stelem_R8 stores it, so the stack
                // has the same shape on every path.
                ilgen.Emit(OpCodes.Ldarg_S, (byte)7);
                ilgen.Emit(OpCodes.Ldloc, tmpLabel);
                CreateGetDoubleExpressionValue(ilgen, compiledState, expressions,
                    ilg => { ilg.Emit(OpCodes.Ldarg_S, (byte)6); ilg.Emit(OpCodes.Ldloc, tmpLabel); ilg.Emit(OpCodes.Ldelem_I4); },
                    ilg => ilg.Emit(OpCodes.Br, endEvaluateLabel),
                    ilg => ilg.Emit(OpCodes.Ldloc, targetStateRef2), ilg => ilg.Emit(OpCodes.Ldloc, targetTransientsRef2), ilg => ilg.Emit(OpCodes.Ldarg_S, (byte)4), "expressionsToCompute");
                ilgen.MarkLabel(endEvaluateLabel);
                ilgen.Emit(OpCodes.Stelem_R8);

                ilgen.Emit(OpCodes.Ldloc, tmpLabel);
                ilgen.Emit(OpCodes.Ldc_I4_1);
                ilgen.Emit(OpCodes.Add);
                ilgen.Emit(OpCodes.Stloc, tmpLabel);

                ilgen.Emit(OpCodes.Br, LS);
                ilgen.MarkLabel(L);
            }

            ilgen.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// Declares a public static method on the type for a user function, with parameters ref
        /// state, Random, then the function's own parameters. It registers the method with the
        /// compiled state under the function's scope. A return type that the expression compiler
        /// treats as an Int32 stack type is declared as int.
        /// </summary>
        private static MethodBuilder DeclareFunction(TypeBuilder tb, UserDefinedFunctionSymbol function, string functionName, CompiledState compiledState, Automaton.Automaton scope)
        {
            var runtimeReturnType = compiledState.GetRuntimeType(function.Type);
            if (ExpressionCompiler.IsInt32StackType(runtimeReturnType))
                runtimeReturnType = typeof(int);

            // The two leading slots shift every function parameter by 2, so the first declared
            // parameter is argument 2.
            var methodParameterTypes = new Type[function.Parameters.Length + 2];
            methodParameterTypes[0] = compiledState.CompiledStateType.MakeByRefType();
			methodParameterTypes[1] = typeof(System.Random);
            for (int i = 0; i < function.Parameters.Length; i++)
            {
                methodParameterTypes[i + 2] = compiledState.GetRuntimeType(function.Parameters[i].Type);
            }
            var mb = tb.DefineMethod(functionName, MethodAttributes.Public | MethodAttributes.Static, runtimeReturnType, methodParameterTypes);
            compiledState.AddMethodInfo(scope, function, mb, methodParameterTypes);

            return mb;
        }
        /// <summary>
        /// Compiles a declared function's body into its method. Argument 0 supplies the state
        /// address, argument 1 serves as the sampling evaluator address, and parameter i is read
        /// from argument i + 2 through localVariables. The return type is derived exactly as in
        /// DeclareFunction and must equal the compiled body type, or compilation stops with
        /// ErrorException.
        /// </summary>
        private static void DefineFunction(MethodBuilder mb, UserDefinedFunctionSymbol function, CompiledState compiledState, Automaton.Automaton scope)
        {
            var ilgen = mb.GetILGenerator();

            var localVariables = new System.Collections.Generic.Dictionary<VariableSymbol, short>();
			var runtimeReturnType = compiledState.GetRuntimeType(function.Type);
            if (ExpressionCompiler.IsInt32StackType(runtimeReturnType))
                runtimeReturnType = typeof(int);

            for (int i = 0; i < function.Parameters.Length; i++)
            {
                localVariables.Add(function.Parameters[i].Variable, (short)(i + 2));
            }

            var compilationState = new CompilationState(ilgen, scope, null, ilg => ilg.Emit(OpCodes.Ldarg_0), null, ilg => ilg.Emit(OpCodes.Ldarg_1), localVariables, null);
            var bodyType = compiledState.CompileExpression(function.Body, compilationState, runtimeReturnType);
            if (!runtimeReturnType.Equals(bodyType))
                throw new ErrorException(string.Empty, "Unexpected type.", function.Body.Location);

            ilgen.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// Changed only through Interlocked.Increment in CompileNetwork, and shared by all calls on
        /// all threads.
        /// </summary>
        static int networkTypeCount = 0;
    }
}
