/*
 * Emits, with Reflection.Emit, a sealed network class that derives from NetworkBase closed over
 * the compiled state and transient types of an automata network. The first step is
 * CompileStateType, which builds and compiles a CompiledState. CompileNetwork then takes the
 * resulting NetworkCompilationState and declares every user function before compiling any function
 * body. It then compiles each automaton and adds a constructor plus the initial-state, time-scale,
 * expression, time-constraint, delay and jump methods to the new type. The private Create helpers
 * share one TypeBuilder and CompiledState and pick what to emit from Configuration.TimeType; a
 * method the chosen mode does not support gets a body that throws NotSupportedException when
 * called. After CreateType the CompiledAutomata is saved and, when present, the state hash
 * implementations are installed through reflection.
 */
using MathNet.Numerics.LinearAlgebra;
using Pelrifen.Automaton;
using Pelrifen.Exploration.Formulas;
using Pelrifen.Modularity;
using System.Reflection;
using System.Reflection.Emit;

namespace Pelrifen.Exploration.Compiled
{
    public static class NetworkCompiler
    {
        /// <summary>
        /// Process-wide counter, bumped with Interlocked so concurrent compilations each get a
        /// different number for their network type name.
        /// </summary>
        private static int networkTypeCount;

        /// <summary>
        /// Builds and compiles the CompiledState that CompileNetwork later reads its state and
        /// transient types from. A null clockBounds is replaced by an empty dictionary so
        /// CompiledState never receives null; projections is passed on unchanged.
        /// </summary>
        internal static NetworkCompilationState CompileStateType(this AutomataNetwork network, CompiledAutomata ca, ExplorationConfiguration config, Dictionary<Expressions.VariableSymbol, Expressions.Expression>? clockBounds, StateProjection[]? projections)
        {
            CompiledState compiledState =
                new CompiledState(
                    ca,
                    network,
                    config,
                    clockBounds ?? new Dictionary<Expressions.VariableSymbol, Expressions.Expression>(),
                    projections
                    );
            // Compile has to run before the state is wrapped, because CompileNetwork uses
            // CompiledStateType and CompiledTransientType straight away.
            compiledState.Compile();

            return new NetworkCompilationState(network, compiledState);
        }

        /// <summary>
        /// Compiles the state and transient types into a new assembly. Projection i holds the
        /// automata in automataProjections[i] and the variables in variableProjections[i]; null
        /// arrays mean no projections.
        /// </summary>
        public static NetworkCompilationState CompileStateType(this AutomataNetwork network, ExplorationConfiguration config, Dictionary<Expressions.VariableSymbol, Expressions.Expression>? clockBounds, ICollection<Automaton.Automaton>[]? automataProjections, ICollection<Expressions.VariableSymbol>[]? variableProjections)
        {
            // Each StateProjection takes the Contains method of the two collections at the same
            // index as its membership tests. So when automataProjections is given,
            // variableProjections has to be non-null and at least as long. A null
            // automataProjections gives an empty array, not null, and every call starts from a
            // fresh CompiledAutomata.
            StateProjection[] projections = automataProjections == null ? Array.Empty<StateProjection>()
                : automataProjections.Select((automata, i) => new StateProjection(automata.Contains, variableProjections![i].Contains)).ToArray();
            return CompileStateType(network, new CompiledAutomata(), config, clockBounds, projections);
        }

        /// <summary>
        /// Builds the network type without expressions or time constraints to compute.
        /// </summary>
        public static CompiledNetwork CompileNetwork(this NetworkCompilationState compilationState)
        {
            // Empty arrays leave every expression and time-constraint jump table with no cases.
            return CompileNetwork(compilationState, Array.Empty<Expressions.Expression>(), Array.Empty<Expressions.Expression>());
        }

        public static CompiledNetwork CompileNetwork(this NetworkCompilationState compilationState, Expressions.Expression[] expressions, Expressions.Expression[] timeConstraints)
        {
            AutomataNetwork network = compilationState.Network;
            CompiledState compiledState = compilationState.CompiledState;

            // Label indices are shifted up by one so that index 0 can mean no label. For network
            // labels a and b, edgeLabels becomes [null, "a", "b"] and edgeLabelMapping maps a to 1
            // and b to 2. The constructor, the automata and the sync vectors all use these shifted
            // numbers.
            string[] edgeLabels = new string[network.EdgeLabels.Length + 1];
            edgeLabels[0] = null;
            Dictionary<EdgeLabel, int> edgeLabelMapping = new Dictionary<EdgeLabel, int>();

            for (int i = 0; i < network.EdgeLabels.Length; i++)
            {
                edgeLabels[i + 1] = network.EdgeLabels[i].ToString();
                edgeLabelMapping.Add(network.EdgeLabels[i], i + 1);
            }

            // Gives names like CompiledAutomata.Network3; formatting with the invariant culture
            // keeps the digits the same under any current culture.
            int networkNumber = Interlocked.Increment(ref networkTypeCount);
            string networkTypeName = "CompiledAutomata.Network" + networkNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Closing NetworkBase over the two compiled types lets the emitted overrides take them
            // by reference without boxing or casts.
            Type networkBaseType = typeof(NetworkBase<,>).MakeGenericType(compiledState.CompiledStateType, compiledState.CompiledTransientType);

            // The type is defined in the same module as the compiled state types, taken from the
            // CompiledAutomata that CompileStateType created.
            TypeBuilder networkTypeBuilder = compiledState.CompiledAutomata.ModuleBuilder.DefineType(networkTypeName, TypeAttributes.Public | TypeAttributes.Sealed, networkBaseType);

            #region Declare functions

            // A single UniqueNames instance covers both global and automaton functions, because
            // all of them become static methods on this one network type.
            UniqueNames<Expressions.UserDefinedFunctionSymbol> functionNames = new UniqueNames<Expressions.UserDefinedFunctionSymbol>();
            // Each entry keeps the symbol, its MethodBuilder and the owning automaton, which is
            // null for global functions; that automaton becomes the scope when the body is
            // compiled.
            LinkedList<(Expressions.UserDefinedFunctionSymbol, MethodBuilder, Automaton.Automaton?)> listFuncSymbols = new LinkedList<(Expressions.UserDefinedFunctionSymbol, MethodBuilder, Automaton.Automaton?)>();

            foreach (Expressions.UserDefinedFunctionSymbol symbol in network.GlobalFunctions)
            {
                string functionName = functionNames.GetName(symbol, symbol.Name);
                listFuncSymbols.AddLast((symbol, DeclareFunction(networkTypeBuilder, symbol, functionName, compiledState), null));
            }

            // Automaton functions are declared in composition order, after all global functions.
            foreach (AutomataComposition.AutomatonReference automaton in network.AutomataComposition.Automata)
            {
                foreach (Expressions.UserDefinedFunctionSymbol symbol in automaton.Automaton.Functions)
                {
                    string functionName = functionNames.GetName(symbol, symbol.Name);
                    listFuncSymbols.AddLast((symbol, DeclareFunction(networkTypeBuilder, symbol, functionName, compiledState), automaton.Automaton));
                }
            }

            #endregion

            #region Define functions

            // Bodies are compiled only after every function has been declared and registered
            // through AddMethodInfo. This way, a body that calls another function finds its
            // MethodBuilder whatever the declaration order.
            foreach ((Expressions.UserDefinedFunctionSymbol sym, MethodBuilder mb, Automaton.Automaton scope) in listFuncSymbols)
            {
                DefineFunction(mb, sym, compiledState, scope);
            }

            #endregion

            #region Compile automata

            // One CompiledAutomaton is made per automaton reference, in composition order.
            // Position i here is the component index used by the constructor's automata array, by
            // GetInitialState and by JumpComponents.
            CompiledAutomaton[] compiledAutomata = network.AutomataComposition.Automata.Select((ar) => ar.Automaton).Select((automaton) => new CompiledAutomaton(automaton, compiledState)).ToArray();

            foreach (CompiledAutomaton ca in compiledAutomata)
            {
                // Each automaton is compiled with the shifted label mapping before
                // CreateConstructor, which emits Newobj on every automaton's Constructor.
                ca.Compile(edgeLabelMapping);
            }

            #endregion

            // The constructor's emitted IL builds the automata instances, state variable infos,
            // label table and sync vectors at runtime from values fixed here.
            ConstructorBuilder constructor = CreateConstructor(networkTypeBuilder, networkBaseType, network, compiledState, compiledAutomata, edgeLabels, edgeLabelMapping);

            // Returns the GetInitialTransients builder so that JumpComponents can call it to seed
            // the source transients.
            MethodBuilder getInitialTransientsMethod = CreateGetInitialStateZoneAndTransients(networkTypeBuilder, network, compiledState, compiledAutomata);
            CreateGetTimeScale(networkTypeBuilder, compiledState);
            CreateGetSymbolicGlobalInitialStates(networkTypeBuilder, network, compiledState);
            CreateGetExpressionValue(networkTypeBuilder, compiledState, expressions);
            CreateGetTimeConstraint(networkTypeBuilder, compiledState, timeConstraints);
            CreateDelay(networkTypeBuilder, compiledState);
            // Emitted last because it needs the GetInitialTransients builder and calls Components,
            // which other code relies on being set up by the constructor.
            CreateJumpComponents(networkTypeBuilder, compiledState, expressions, getInitialTransientsMethod);

            // CreateType finalises the type; after this no members can be added to
            // networkTypeBuilder.
            Type networkType = networkTypeBuilder.CreateType();

            compiledState.CompiledAutomata.Save();

            // The four hash properties are public statics on the base type of NetworkBase, so they
            // are set by reflection after the type exists. They are set only when CodeForHashCode
            // is present.
            if (compiledState.CodeForHashCode != null)
            {
                networkType.BaseType!.BaseType!.GetProperty("StateHashImplementation", BindingFlags.Public | BindingFlags.Static)!.SetValue(null, compiledState.CodeForHashCode);
                networkType.BaseType!.BaseType!.GetProperty("StateAlternativeHashImplementation", BindingFlags.Public | BindingFlags.Static)!.SetValue(null, compiledState.CodeForAlternativeHashCode);
                networkType.BaseType!.BaseType!.GetProperty("StateProjectionHashImplementation", BindingFlags.Public | BindingFlags.Static)!.SetValue(null, compiledState.CodeForProjectionHashCode);
                networkType.BaseType!.BaseType!.GetProperty("StateAlternativeProjectionHashImplementation", BindingFlags.Public | BindingFlags.Static)!.SetValue(null, compiledState.CodeForAlternativeProjectionHashCode);
            }

            // The automaton types are returned in composition order, matching the component
            // indices used inside the network type.
            return new CompiledNetwork(compiledState.CompiledStateType, networkType, Array.ConvertAll(compiledAutomata, (ca) => ca.CompiledType), compiledState.CompiledAutomata);
        }

        /// <summary>
        /// Emits the public parameterless constructor. It builds the arguments for NetworkBase's
        /// non-public nine-parameter constructor and calls it. Then it fills the edgeLabels and
        /// syncIndexVectors fields and finally calls Initialise, so Initialise runs after both
        /// fields are set.
        /// </summary>
        private static ConstructorBuilder CreateConstructor(TypeBuilder tb, Type baseType, AutomataNetwork network, CompiledState compiledState, CompiledAutomaton[] compiledAutomata, string[] edgeLabels, Dictionary<EdgeLabel, int> edgeLabelMapping)
        {
            Type automatonBaseType = typeof(AutomatonBase<,>).MakeGenericType(compiledState.CompiledStateType, compiledState.CompiledTransientType);
            Type automatonBaseTypeArray = automatonBaseType.MakeArrayType();

            // The order must match the base constructor exactly: configuration string, automata,
            // state variable infos, then three int[]/string[] pairs for constants, clock variables
            // and continuous variables.
            Type[] paramTypes = new Type[]
            {
                typeof(string),
                automatonBaseTypeArray,
                typeof(StateVariableInfo[]),
                typeof(int[]),
                typeof(string[]),
                typeof(int[]), typeof(string[]),
                typeof(int[]), typeof(string[])
            };

            // Only non-public instance constructors are searched, and the nine types must match
            // positionally.
            ConstructorInfo? parent = baseType.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, paramTypes, null);

            ConstructorBuilder newCon =
                tb.DefineConstructor(
                    MethodAttributes.Public,
                    CallingConventions.HasThis,
                    Type.EmptyTypes);
            ILGenerator ilgen = newCon.GetILGenerator();

            // Element i of this array is a new instance of the i-th compiled automaton, so runtime
            // component i matches compiledAutomata[i].
            LocalBuilder lbAutomata = ilgen.DeclareLocal(automatonBaseTypeArray);
            ilgen.Emit(OpCodes.Ldc_I4, compiledAutomata.Length);
            ilgen.Emit(OpCodes.Newarr, automatonBaseType);
            ilgen.Emit(OpCodes.Stloc, lbAutomata);

            for (int i = 0; i < compiledAutomata.Length; i++)
            {
                ilgen.Emit(OpCodes.Ldloc, lbAutomata);
                ilgen.Emit(OpCodes.Ldc_I4, i);
                ilgen.Emit(OpCodes.Newobj, compiledAutomata[i].Constructor);
                ilgen.Emit(OpCodes.Stelem, automatonBaseType);
            }

            // Each StateVariableInfo emits its own construction IL, which leaves one instance on
            // the stack for Stelem.
            LocalBuilder lbStateVariableInfo = ilgen.DeclareLocal(typeof(StateVariableInfo).MakeArrayType());
            ilgen.Emit(OpCodes.Ldc_I4, compiledState.StateVariables.Length);
            ilgen.Emit(OpCodes.Newarr, typeof(StateVariableInfo));
            ilgen.Emit(OpCodes.Stloc, lbStateVariableInfo);

            for (int i = 0; i < compiledState.StateVariables.Length; i++)
            {
                ilgen.Emit(OpCodes.Ldloc, lbStateVariableInfo);
                ilgen.Emit(OpCodes.Ldc_I4, i);

                // EmitConstructorIL is called between the array/index pushes and Stelem, so it
                // must leave exactly one StateVariableInfo on the stack.
                compiledState.StateVariables[i].EmitConstructorIL(ilgen);

                ilgen.Emit(OpCodes.Stelem, typeof(StateVariableInfo));
            }

            // Load this onto stack
            ilgen.Emit(OpCodes.Ldarg_0);

            // The configuration is embedded as a round-trip string literal, so the runtime type
            // carries its settings without holding the compile-time object.
            ilgen.Emit(OpCodes.Ldstr, compiledState.Configuration.ToRoundtripString());
            ilgen.Emit(OpCodes.Ldloc, lbAutomata);
            ilgen.Emit(OpCodes.Ldloc, lbStateVariableInfo);

            // Symbolic mode passes three index/name array pairs. Each dictionary is sorted by its
            // int value so position k in the int array and in the name array describe the same
            // symbol; for example, {c: 2, d: 0} gives [0, 2] and ["d", "c"].
            if (compiledState.Configuration.TimeType == ExplorationTimeType.Symbolic)
            {
                KeyValuePair<Expressions.ConstantSymbol, int>[] constants = compiledState.Constants.ToArray();
                Array.Sort<KeyValuePair<Expressions.ConstantSymbol, int>>(constants, (kvp1, kvp2) => kvp1.Value.CompareTo(kvp2.Value));

                // CreateArray is called with the element type, the length and a callback that
                // pushes element i, and leaves the finished array on the stack as the next
                // constructor argument.
                CompilerHelper.CreateArray(ilgen, typeof(int), constants.Length,
                    (ilg, i) =>
                    {
                        ilg.Emit(OpCodes.Ldc_I4, constants[i].Value);
                    });

                CompilerHelper.CreateArray(ilgen, typeof(string), constants.Length,
                    (ilg, i) =>
                    {
                        ilg.Emit(OpCodes.Ldstr, constants[i].Key.Name);
                    });

                KeyValuePair<Expressions.VariableSymbol, int>[] clockVariables = compiledState.ClockVariables.ToArray();
                Array.Sort<KeyValuePair<Expressions.VariableSymbol, int>>(clockVariables, (kvp1, kvp2) => kvp1.Value.CompareTo(kvp2.Value));

                CompilerHelper.CreateArray(ilgen, typeof(int), clockVariables.Length,
                    (ilg, i) =>
                    {
                        ilg.Emit(OpCodes.Ldc_I4, clockVariables[i].Value);
                    });

                CompilerHelper.CreateArray(ilgen, typeof(string), clockVariables.Length,
                    (ilg, i) =>
                    {
                        ilg.Emit(OpCodes.Ldstr, clockVariables[i].Key.Name);
                    });

                KeyValuePair<Expressions.VariableSymbol, int>[] continuousVariables = compiledState.ContinuousVariables.ToArray();
                Array.Sort<KeyValuePair<Expressions.VariableSymbol, int>>(continuousVariables, (kvp1, kvp2) => kvp1.Value.CompareTo(kvp2.Value));

                CompilerHelper.CreateArray(ilgen, typeof(int), continuousVariables.Length,
                    (ilg, i) =>
                    {
                        ilg.Emit(OpCodes.Ldc_I4, continuousVariables[i].Value);
                    });

                CompilerHelper.CreateArray(ilgen, typeof(string), continuousVariables.Length,
                    (ilg, i) =>
                    {
                        ilg.Emit(OpCodes.Ldstr, continuousVariables[i].Key.Name);
                    });
            }
            else
            {
                // In the other modes all six array arguments are null, which keeps the argument
                // count at nine.
                ilgen.Emit(OpCodes.Ldnull);
                ilgen.Emit(OpCodes.Ldnull);
                ilgen.Emit(OpCodes.Ldnull);
                ilgen.Emit(OpCodes.Ldnull);
                ilgen.Emit(OpCodes.Ldnull);
                ilgen.Emit(OpCodes.Ldnull);
            }

            // At this point the stack holds this followed by the nine arguments in signature
            // order.
            ilgen.Emit(OpCodes.Call, parent!);

            // edgeLabels is a non-public field of NetworkBase, written after the base constructor
            // has returned.
            FieldInfo edgeLabelsField = tb.BaseType!.GetField("edgeLabels", BindingFlags.Instance | BindingFlags.NonPublic)!;

            ilgen.Emit(OpCodes.Ldarg_0);

            ilgen.Emit(OpCodes.Ldc_I4, edgeLabels.Length);
            ilgen.Emit(OpCodes.Newarr, typeof(string));
            ilgen.Emit(OpCodes.Stfld, edgeLabelsField);

            // Only non-null entries get a store, so slot 0 keeps the null that Newarr gave it.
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

            SyncVector[] synchronisations = network.AutomataComposition.Synchronisations;

            // syncIndexVectors gets one SyncIndexVector per synchronisation vector of the
            // composition, in the same order.
            FieldInfo syncIndexVectorsField = tb.BaseType.GetField("syncIndexVectors", BindingFlags.Instance | BindingFlags.NonPublic)!;

            ilgen.Emit(OpCodes.Ldarg_0);

            ilgen.Emit(OpCodes.Ldc_I4, synchronisations.Length);
            ilgen.Emit(OpCodes.Newarr, typeof(SyncIndexVector));

            ilgen.Emit(OpCodes.Stfld, syncIndexVectorsField);

            // Any automaton reference with input-enabled labels stops compilation with an
            // ErrorException at its location. This happens partway through emitting the
            // constructor, so no network type is produced.
            AutomataComposition.AutomatonReference? inputEnabled = network.AutomataComposition.Automata.FirstOrDefault(ar => ar.InputEnabledLabels.Length > 0);
            if (inputEnabled != null)
            {
                throw new ErrorException(string.Empty, "Input-enabled labels in automata are not supported.", inputEnabled.Location);
            }

            // lbLabels is reused as scratch for each vector's label array.
            LocalBuilder lbLabels = ilgen.DeclareLocal(typeof(int[]));
            for (int i = 0; i < synchronisations.Length; i++)
            {
                ilgen.Emit(OpCodes.Ldarg_0);
                ilgen.Emit(OpCodes.Ldfld, syncIndexVectorsField);
                ilgen.Emit(OpCodes.Ldc_I4, i);

                ilgen.Emit(OpCodes.Ldc_I4, synchronisations[i].Labels.Length);
                ilgen.Emit(OpCodes.Newarr, typeof(int));
                ilgen.Emit(OpCodes.Stloc, lbLabels);

                for (int j = 0; j < synchronisations[i].Labels.Length; j++)
                {
                    ilgen.Emit(OpCodes.Ldloc, lbLabels);
                    ilgen.Emit(OpCodes.Ldc_I4, j);

                    // A null label in a vector becomes -1, and a non-null label uses its shifted
                    // index. With the mapping above, a vector (a, null) becomes [1, -1].
                    if (synchronisations[i].Labels[j] == null)
                    {
                        ilgen.Emit(OpCodes.Ldc_I4_M1);
                    }
                    else
                    {
                        ilgen.Emit(OpCodes.Ldc_I4, edgeLabelMapping[synchronisations[i].Labels[j]!]);
                    }
                    ilgen.Emit(OpCodes.Stelem, typeof(int));
                }

                ilgen.Emit(OpCodes.Ldloc, lbLabels);

                // A null result becomes 0, the index reserved for no label; a result b would
                // become 2 in that example.
                if (synchronisations[i].Result == null)
                {
                    ilgen.Emit(OpCodes.Ldc_I4_0);
                }
                else
                {
                    ilgen.Emit(OpCodes.Ldc_I4, edgeLabelMapping[synchronisations[i].Result!]);
                }
                // Before Newobj the stack holds the field array, i, the label array and the
                // result; Stelem then stores the new vector in slot i.
                ilgen.Emit(OpCodes.Newobj, typeof(SyncIndexVector).GetConstructor(new Type[] { typeof(int[]), typeof(int) })!);
                ilgen.Emit(OpCodes.Stelem, typeof(SyncIndexVector));
            }

            // Load this onto stack
            ilgen.Emit(OpCodes.Ldarg_0);

            // Initialise runs only after the base constructor, edgeLabels and syncIndexVectors are
            // all in place.
            ilgen.Emit(OpCodes.Call, tb.BaseType.GetMethod("Initialise", BindingFlags.Instance | BindingFlags.NonPublic)!);
            ilgen.Emit(OpCodes.Ret);

            return newCon;
        }

        /// <summary>
        /// Emits three methods with the same argument layout (this, Random at arg 1, out value at
        /// arg 2): GetInitialState, GetInitialZone and GetInitialTransients. Only the transients
        /// builder is returned.
        /// </summary>
        private static MethodBuilder CreateGetInitialStateZoneAndTransients(TypeBuilder tb, AutomataNetwork network, CompiledState compiledState, CompiledAutomaton[] compiledAutomata)
        {
            MethodBuilder initialStateMethod =
                tb.DefineMethod(
                    "GetInitialState",
                    MethodAttributes.Public | MethodAttributes.Virtual,
                    typeof(void),
                    new Type[] { typeof(Random), compiledState.CompiledStateType.MakeByRefType() });
            // Position 2 is the by-ref argument, marked out and named for callers.
            CompilerHelper.MakeOutParameter(initialStateMethod, 2, "initialState");

            ILGenerator ilgenInitialState = initialStateMethod.GetILGenerator();
            // stateSeeLocalVar is not assigned anywhere in this method. So
            // pushSamplingExpressionEvaluatorAddress below takes the throwing branch, and a
            // sampling expression in an initial value raises an ErrorException during compilation.
            LocalBuilder? stateSeeLocalVar = null;

            MethodBuilder initialZoneMethod =
                tb.DefineMethod(
                    "GetInitialZone",
                    MethodAttributes.Public | MethodAttributes.Virtual,
                    typeof(void),
                    new Type[] { typeof(Random), typeof(DifferenceBoundMatrix).MakeByRefType() });
            CompilerHelper.MakeOutParameter(initialZoneMethod, 2, "initialZone");

            ILGenerator ilgenInitialZone = initialZoneMethod.GetILGenerator();

            MethodBuilder initialTransientsMethod =
                tb.DefineMethod("GetInitialTransients",
                    MethodAttributes.Public,
                    typeof(void),
                    new Type[] { typeof(Random), compiledState.CompiledTransientType.MakeByRefType() });
            CompilerHelper.MakeOutParameter(initialTransientsMethod, 2, "initialTransients");

            ILGenerator ilgenInitialTransients = initialTransientsMethod.GetILGenerator();

            // In zone mode, GetInitialZone calls the DifferenceBoundMatrix constructor on the out
            // argument with MaximumClockValuesField and two constant zero arguments. In every
            // other mode its body only throws NotSupportedException.
            if (compiledState.Configuration.TimeType == ExplorationTimeType.Zones)
            {
                ilgenInitialZone.Emit(OpCodes.Ldarg_2);
                ilgenInitialZone.Emit(OpCodes.Ldsfld, compiledState.MaximumClockValuesField);
                ilgenInitialZone.Emit(OpCodes.Ldc_I4, 0);
                ilgenInitialZone.Emit(OpCodes.Ldc_I4, 0);
                ilgenInitialZone.Emit(OpCodes.Call, typeof(DifferenceBoundMatrix).GetConstructor(new Type[] { typeof(int[]), typeof(InitialDBMValue), typeof(bool) })!);
                ilgenInitialZone.Emit(OpCodes.Ret);
            }
            else
            {
                ilgenInitialZone.ThrowException(typeof(NotSupportedException));
            }

            // Both out values are reset to their defaults first, so any variable without an
            // emitted assignment starts at its default.
            ilgenInitialState.Emit(OpCodes.Ldarg_2);
            ilgenInitialState.Emit(OpCodes.Initobj, compiledState.CompiledStateType);

            ilgenInitialTransients.Emit(OpCodes.Ldarg_2);
            ilgenInitialTransients.Emit(OpCodes.Initobj, compiledState.CompiledTransientType);

            // Initial values given as a commented or complex specification stop compilation with
            // an error at their source location.
            Dictionary<Expressions.VariableSymbol, Expressions.Expression> stateInitialValues = network.GetGlobalInitialValues(out CommentedExpression? commentedExpr);

            if (commentedExpr != null)
            {
                throw new ErrorException(string.Empty, "Complex initial states specifications are not supported.", commentedExpr.SourceLocation);
            }

            for (int i = 0; i < network.GlobalVariables.Length; i++)
            {
                Expressions.VariableSymbol gv = network.GlobalVariables[i];
                Expressions.Expression initialValue = stateInitialValues[gv];

                // An assignment is emitted unless the mode is Regions, Zones or Symbolic and the
                // variable is a clock or continuous variable. Those timed variables get no
                // assignment here; their start is handled by the Region below, GetInitialZone or
                // GetSymbolicGlobalInitialStates.
                if ((compiledState.Configuration.TimeType != ExplorationTimeType.Regions && compiledState.Configuration.TimeType != ExplorationTimeType.Zones && compiledState.Configuration.TimeType != ExplorationTimeType.Symbolic)
                    || (!Expressions.ClockType.Instance.Equals(gv.Type) && !Expressions.ContinuousType.Instance.Equals(gv.Type)))
                {
                    Action<ILGenerator> pushSamplingExpressionEvaluatorAddress =
                        stateSeeLocalVar != null
                        ? (ilg) => { ilg.Emit(OpCodes.Ldloc, stateSeeLocalVar); }
                        : (ilg) => { throw new ErrorException(string.Empty, "Sampling expressions are not supported in this configuration.", initialValue.Location); };

                    // Transient variables are written through GetInitialTransients' out argument
                    // and get no state address; state variables get the reverse. The two throwing
                    // callbacks make any reference to another variable in an initial value a
                    // compile-time error.
                    if (gv.IsTransient)
                    {
                        compiledState.CompileAssignment(
                            new Expressions.VariableReference(gv, initialValue.Location),
                            initialValue,
                            ilgenInitialTransients,
                            null,
                            null,
                            (ilg) => { throw new ErrorException(string.Empty, "Initial values for variables cannot reference other variables.", initialValue.Location); },
                            (ilg) => { throw new ErrorException(string.Empty, "Initial values for variables cannot reference other variables.", initialValue.Location); },
                            null,
                            (ilg) => { ilg.Emit(OpCodes.Ldarg_2); },
                            pushSamplingExpressionEvaluatorAddress);
                    }
                    else
                    {
                        compiledState.CompileAssignment(
                            new Expressions.VariableReference(gv, initialValue.Location),
                            initialValue,
                            ilgenInitialState,
                            null,
                            null,
                            (ilg) => { throw new ErrorException(string.Empty, "Initial values for variables cannot reference other variables.", initialValue.Location); },
                            (ilg) => { throw new ErrorException(string.Empty, "Initial values for variables cannot reference other variables.", initialValue.Location); },
                            (ilg) => { ilg.Emit(OpCodes.Ldarg_2); },
                            null,
                            pushSamplingExpressionEvaluatorAddress);
                    }
                }
            }

            // The Components getter of NetworkBase is looked up once and used by both generated
            // loops.
            MethodInfo getComponents = tb.BaseType!.GetProperty("Components", BindingFlags.Instance | BindingFlags.Public)!.GetGetMethod()!;

            // For each automaton in composition order, both methods load Components[i] and pass
            // the out argument and the Random.
            for (int i = 0; i < compiledAutomata.Length; i++)
            {
                ilgenInitialState.Emit(OpCodes.Ldarg_0);
                ilgenInitialTransients.Emit(OpCodes.Ldarg_0);

                ilgenInitialState.Emit(OpCodes.Call, getComponents);
                ilgenInitialTransients.Emit(OpCodes.Call, getComponents);

                ilgenInitialState.Emit(OpCodes.Ldc_I4, i);
                ilgenInitialTransients.Emit(OpCodes.Ldc_I4, i);

                // The state path calls SetInitialState virtually through the automaton's base
                // type. The transients path casts with Isinst to the compiled automaton type and
                // calls its SetInitialTransients directly.
                ilgenInitialState.Emit(OpCodes.Ldelem, compiledAutomata[i].CompiledType.BaseType!);
                ilgenInitialTransients.Emit(OpCodes.Ldelem, compiledAutomata[i].CompiledType.BaseType!);
                ilgenInitialTransients.Emit(OpCodes.Isinst, compiledAutomata[i].CompiledType);

                ilgenInitialState.Emit(OpCodes.Ldarg_2);
                ilgenInitialTransients.Emit(OpCodes.Ldarg_2);

                ilgenInitialState.Emit(OpCodes.Ldarg_1);
                ilgenInitialTransients.Emit(OpCodes.Ldarg_1);

                ilgenInitialState.Emit(OpCodes.Callvirt, compiledAutomata[i].CompiledType.BaseType!.GetMethod("SetInitialState", BindingFlags.Instance | BindingFlags.Public)!);
                ilgenInitialTransients.Emit(OpCodes.Call, compiledAutomata[i].CompiledType.GetMethod("SetInitialTransients", BindingFlags.Instance | BindingFlags.Public)!);
            }

            // In region mode the Region is built after the automata have set their initial states,
            // from the maximum clock values with false as the second argument, and stored in the
            // state's RegionField.
            if (compiledState.Configuration.TimeType == ExplorationTimeType.Regions)
            {
                Label regionInitialized = ilgenInitialState.DefineLabel();

                ilgenInitialState.Emit(OpCodes.Ldarg_2);
                ilgenInitialState.Emit(OpCodes.Ldsfld, compiledState.MaximumClockValuesField);
                ilgenInitialState.Emit(OpCodes.Ldc_I4, 0);
                ilgenInitialState.Emit(OpCodes.Newobj, typeof(Region).GetConstructor(new Type[] { typeof(int[]), typeof(bool) })!);
                ilgenInitialState.Emit(OpCodes.Stfld, compiledState.RegionField);
            }

            ilgenInitialState.Emit(OpCodes.Ret);
            ilgenInitialTransients.Emit(OpCodes.Ret);

            // JumpComponents calls this method to seed its source transients before the first
            // assignment pass.
            return initialTransientsMethod;
        }

        /// <summary>
        /// GetTimeScale returns the Denominator of the state's region in region mode. In other
        /// modes the body throws NotSupportedException.
        /// </summary>
        private static void CreateGetTimeScale(TypeBuilder tb, CompiledState compiledState)
        {
            MethodBuilder getTimeScaleMethod =
                tb.DefineMethod(
                    "GetTimeScale",
                    MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual,
                    typeof(int),
                    new Type[] { compiledState.CompiledStateType.MakeByRefType() });
            getTimeScaleMethod.DefineParameter(1, ParameterAttributes.None, "state");

            ILGenerator ilgen = getTimeScaleMethod.GetILGenerator();

            if (compiledState.Configuration.TimeType == ExplorationTimeType.Regions)
            {
                // Arg 1 is the state address that GenerateLoadRegion reads the region from.
                compiledState.GenerateLoadRegion(ilgen, (ilg) => { ilg.Emit(OpCodes.Ldarg_1); }, true);
                ilgen.Emit(OpCodes.Call, typeof(Region).GetProperty("Denominator")!.GetGetMethod()!);
                ilgen.Emit(OpCodes.Ret);
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }
        }

        /// <summary>
        /// Emits GetSymbolicGlobalInitialStates. Only symbolic mode gets a real body: it collects
        /// constraints on the clock and continuous globals and returns them compiled as one
        /// Formula.
        /// </summary>
        private static void CreateGetSymbolicGlobalInitialStates(TypeBuilder tb, AutomataNetwork network, CompiledState compiledState)
        {
            MethodBuilder getInitialTransientsMethod =
                tb.DefineMethod(
                    "GetSymbolicGlobalInitialStates",
                    MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual,
                    typeof(Formula),
                    new Type[] { });

            ILGenerator ilgen = getInitialTransientsMethod.GetILGenerator();

            if (compiledState.Configuration.TimeType == ExplorationTimeType.Symbolic)
            {
                List<Expressions.Expression> symbExpressions = new List<Expressions.Expression>();
                Dictionary<Expressions.VariableSymbol, Expressions.Expression> stateInitialValues = network.GetGlobalInitialValues(out CommentedExpression? commentedExpr);

                if (commentedExpr != null)
                {
                    throw new ErrorException(string.Empty, "Complex initial states specifications are not yet supported.", commentedExpr.SourceLocation);
                }

                for (int i = 0; i < network.GlobalVariables.Length; i++)
                {
                    Expressions.VariableSymbol gv = network.GlobalVariables[i];
                    Expressions.Expression initialValue = stateInitialValues[gv];

                    // Other globals are skipped here because GetInitialState already gives them
                    // concrete values in symbolic mode.
                    if (Expressions.ClockType.Instance.Equals(gv.Type) || Expressions.ContinuousType.Instance.Equals(gv.Type))
                    {
                        // A nondeterministic value must be an interval, otherwise compilation
                        // fails. For an interval from inclusive 0 to exclusive 5 on x, this adds 0
                        // <= x and x < 5; a missing bound adds nothing.
                        if (initialValue is Expressions.Nondeterministic symIVal)
                        {
                            if (!symIVal.IsInterval(out Expressions.ExpressionInterval ivalInterval))
                            {
                                throw new ErrorException(string.Empty, "Unsupported nondeterministic initial value.", symIVal.Constraint.Location);
                            }

                            if (ivalInterval.Lower != null)
                            {
                                if (ivalInterval.IsLowerInclusive)
                                {
                                    symbExpressions.Add(new Expressions.LessThanOrEqual(ivalInterval.Lower, new Expressions.VariableReference(gv, symIVal.Location), symIVal.Location));
                                }
                                else
                                {
                                    symbExpressions.Add(new Expressions.LessThan(ivalInterval.Lower, new Expressions.VariableReference(gv, symIVal.Location), symIVal.Location));
                                }
                            }

                            if (ivalInterval.Upper != null)
                            {
                                if (ivalInterval.IsUpperInclusive)
                                {
                                    symbExpressions.Add(new Expressions.LessThanOrEqual(new Expressions.VariableReference(gv, symIVal.Location), ivalInterval.Upper, symIVal.Location));
                                }
                                else
                                {
                                    symbExpressions.Add(new Expressions.LessThan(new Expressions.VariableReference(gv, symIVal.Location), ivalInterval.Upper, symIVal.Location));
                                }
                            }
                        }
                        else
                        {
                            // A deterministic value v adds the constraint x == v.
                            symbExpressions.Add(new Expressions.Equal(new Expressions.VariableReference(gv, initialValue.Location), initialValue, initialValue.Location));
                        }
                    }
                }

                // All collected constraints are joined by ImplodeCNF into one expression located
                // at the network.
                Expressions.Expression initialValueExpression = Expressions.NormalForms.ImplodeCNF(symbExpressions, network.Location);

                // The compiled code has no state, transients or sampling evaluator; the two
                // throwing callbacks reject references to other variables.
                compiledState.CompileSymbolicExpression(
                    initialValueExpression,
                    new CompilationState(ilgen,
                        null,
                        null,
                        (ilg) => { throw new ErrorException(string.Empty, "Initial values for variables cannot reference other variables.", initialValueExpression.Location); },
                        (ilg) => { throw new ErrorException(string.Empty, "Initial values for variables cannot reference other variables.", initialValueExpression.Location); },
                        null,
                        null,
                        null,
                        false)
                    );

                ilgen.Emit(OpCodes.Ret);
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }
        }

        /// <summary>
        /// Emits five accessors taking (ref state, expression index): GetExpressionValue, which
        /// returns a boxed object, plus Boolean, Integer, Real and Symbolic variants. Each one
        /// pushes the index and uses CreateJumpTable with one case per expression. The first four
        /// have bodies only outside symbolic mode, and GetSymbolicExpressionValue only inside it.
        /// </summary>
        private static void CreateGetExpressionValue(TypeBuilder tb, CompiledState compiledState, Expressions.Expression[] expressions)
        {
            MethodBuilder getExpressionValueMethod =
                tb.DefineMethod(
                    "GetExpressionValue",
                    MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual,
                    typeof(object),
                    new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int) });

            ILGenerator ilgen = getExpressionValueMethod.GetILGenerator();

            if (compiledState.Configuration.TimeType != ExplorationTimeType.Symbolic)
            {
                // The index comes from arg 2 and the state address from arg 1; each case ends in
                // Ret, and no transients or sampling evaluator are supplied.
                CreateGetObjectExpressionValue(ilgen, compiledState, expressions, (ilg) => ilg.Emit(OpCodes.Ldarg_2), (ilg) => ilg.Emit(OpCodes.Ret), (ilg) => ilg.Emit(OpCodes.Ldarg_1), null, null);
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }

            getExpressionValueMethod =
                tb.DefineMethod(
                    "GetBooleanExpressionValue",
                    MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual,
                    typeof(bool),
                    new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int) });

            ilgen = getExpressionValueMethod.GetILGenerator();

            if (compiledState.Configuration.TimeType != ExplorationTimeType.Symbolic)
            {
                ilgen.Emit(OpCodes.Ldarg_2);
                CompilerHelper.CreateJumpTable(
                    ilgen,
                    expressions.Length,
                    (i) =>
                    {
                        // Only boolean-typed expressions are compiled; selecting any other case
                        // throws InvalidCastException at runtime.
                        if (Expressions.BooleanType.Instance.IsAssignableFrom(expressions[i].Type))
                        {
                            ExpressionCompiler.Instance.Compile(
                                expressions[i],
                                compiledState,
                                new CompilationState(ilgen,
                                    null,
                                    null,
                                    (ilg) => { ilg.Emit(OpCodes.Ldarg_1); },
                                    null,
                                    null,
                                    null,
                                    null,
                                    false),
                                    null,
                                    true);

                            ilgen.Emit(OpCodes.Ret);
                        }
                        else
                        {
                            ilgen.ThrowException(typeof(InvalidCastException));
                        }
                    });
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }

            getExpressionValueMethod =
                tb.DefineMethod(
                    "GetIntegerExpressionValue",
                    MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual,
                    typeof(int),
                    new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int) });

            ilgen = getExpressionValueMethod.GetILGenerator();

            if (compiledState.Configuration.TimeType != ExplorationTimeType.Symbolic)
            {
                ilgen.Emit(OpCodes.Ldarg_2);
                CompilerHelper.CreateJumpTable(
                    ilgen,
                    expressions.Length,
                    (i) =>
                    {
                        // Boolean expressions are accepted too and their int stack value is
                        // returned as the result; integer expressions are compiled to int.
                        if (Expressions.BooleanType.Instance.IsAssignableFrom(expressions[i].Type))
                        {
                            ExpressionCompiler.Instance.Compile(
                                expressions[i],
                                compiledState,
                                new CompilationState(ilgen,
                                    null,
                                    null,
                                    (ilg) => { ilg.Emit(OpCodes.Ldarg_1); },
                                    null,
                                    null,
                                    null,
                                    null,
                                    false),
                                    null,
                                    true);

                            ilgen.Emit(OpCodes.Ret);
                        }
                        else if (Expressions.IntegerType.Instance.IsAssignableFrom(expressions[i].Type))
                        {
                            ExpressionCompiler.Instance.Compile(
                                expressions[i],
                                compiledState,
                                new CompilationState(ilgen,
                                    null,
                                    null,
                                    (ilg) => { ilg.Emit(OpCodes.Ldarg_1); },
                                    null,
                                    null,
                                    null,
                                    null,
                                    false),
                                typeof(int),
                                    true);

                            ilgen.Emit(OpCodes.Ret);
                        }
                        else
                        {
                            ilgen.ThrowException(typeof(InvalidCastException));
                        }
                    });
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }

            getExpressionValueMethod =
                tb.DefineMethod(
                    "GetRealExpressionValue",
                    MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual,
                    typeof(double),
                    new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int) });

            ilgen = getExpressionValueMethod.GetILGenerator();

            if (compiledState.Configuration.TimeType != ExplorationTimeType.Symbolic)
            {
                ilgen.Emit(OpCodes.Ldarg_2);
                CompilerHelper.CreateJumpTable(
                    ilgen,
                    expressions.Length,
                    (i) =>
                    {
                        // Booleans are widened with Conv_R8, so true reads as 1.0; integer and
                        // real expressions are compiled straight to double.
                        if (Expressions.BooleanType.Instance.IsAssignableFrom(expressions[i].Type))
                        {
                            ExpressionCompiler.Instance.Compile(
                                expressions[i],
                                compiledState,
                                new CompilationState(ilgen,
                                    null,
                                    null,
                                    (ilg) => { ilg.Emit(OpCodes.Ldarg_1); },
                                    null,
                                    null,
                                    null,
                                    null,
                                    false),
                                    null,
                                    true);

                            ilgen.Emit(OpCodes.Conv_R8);
                            ilgen.Emit(OpCodes.Ret);
                        }
                        else if (Expressions.IntegerType.Instance.IsAssignableFrom(expressions[i].Type)
                            || Expressions.RealType.Instance.IsAssignableFrom(expressions[i].Type))
                        {
                            ExpressionCompiler.Instance.Compile(
                                expressions[i],
                                compiledState,
                                new CompilationState(ilgen,
                                    null,
                                    null,
                                    (ilg) => { ilg.Emit(OpCodes.Ldarg_1); },
                                    null,
                                    null,
                                    null,
                                    null,
                                    false),
                                typeof(double),
                                true);
                            ilgen.Emit(OpCodes.Ret);
                        }
                        else
                        {
                            ilgen.ThrowException(typeof(InvalidCastException));
                        }
                    });
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }

            getExpressionValueMethod =
                tb.DefineMethod(
                    "GetSymbolicExpressionValue",
                    MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual,
                    typeof(Formula),
                    new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int) });

            ilgen = getExpressionValueMethod.GetILGenerator();

            // Each case compiles its expression to a Formula, using only the state address.
            if (compiledState.Configuration.TimeType == ExplorationTimeType.Symbolic)
            {
                ilgen.Emit(OpCodes.Ldarg_2);
                CompilerHelper.CreateJumpTable(
                    ilgen,
                    expressions.Length,
                    (i) =>
                    {
                        compiledState.CompileSymbolicExpression(
                            expressions[i],
                            new CompilationState(ilgen,
                                null,
                                null,
                                (ilg) => { ilg.Emit(OpCodes.Ldarg_1); },
                                null,
                                null,
                                null,
                                null,
                                false));

                        ilgen.Emit(OpCodes.Ret);
                    }
                    );
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }
        }

        /// <summary>
        /// Shared helper in which the caller supplies how to push the index, the state and
        /// transient addresses and the sampling evaluator, and what to do with the result. Each
        /// case compiles expression i with its natural type, boxes value types so an object
        /// remains, then runs handleResult.
        /// </summary>
        private static void CreateGetObjectExpressionValue(
            ILGenerator ilgen,
            CompiledState compiledState,
            Expressions.Expression[] expressions,
            Action<ILGenerator> pushExpressionIndex,
            Action<ILGenerator> handleResult,
            Action<ILGenerator> pushStateVariableAddress,
            Action<ILGenerator> pushTransientVariableAddress,
            Action<ILGenerator> pushSamplingExpressionEvaluatorAddress,
            string? description = null)
        {
            pushExpressionIndex(ilgen);
            CompilerHelper.CreateJumpTable(
                ilgen,
                expressions.Length,
                (i) =>
                {
                    Type t = ExpressionCompiler.Instance.Compile(
                        expressions[i],
                        compiledState,
                        new CompilationState(ilgen,
                            null, null,
                            pushStateVariableAddress,
                            pushTransientVariableAddress,
                            pushSamplingExpressionEvaluatorAddress,
                            null,
                            null,
                            false),
                        null,
                        true);

                    if (t.IsValueType)
                    {
                        ilgen.Emit(OpCodes.Box, t);
                    }

                    handleResult(ilgen);
                }, description);
        }

        /// <summary>
        /// Same shape as the object helper but leaves a double. In symbolic mode, an expression
        /// containing clock or continuous variables is not compiled and yields NaN instead.
        /// </summary>
        private static void CreateGetDoubleExpressionValue(
            ILGenerator ilgen,
            CompiledState compiledState,
            Expressions.Expression[] expressions,
            Action<ILGenerator> pushExpressionIndex,
            Action<ILGenerator> handleResult,
            Action<ILGenerator> pushStateVariableAddress,
            Action<ILGenerator> pushTransientVariableAddress,
            Action<ILGenerator> pushSamplingExpressionEvaluatorAddress,
            string? description = null)
        {
            pushExpressionIndex(ilgen);
            CompilerHelper.CreateJumpTable(
                ilgen,
                expressions.Length,
                (i) =>
                {
                    if (compiledState.Configuration.TimeType == ExplorationTimeType.Symbolic
                        && (expressions[i].ExpressionClass & (Expressions.ExpressionClasses.ContainsClockVariable | Expressions.ExpressionClasses.ContainsContinuousVariable)) != 0)
                    {
                        ilgen.Emit(OpCodes.Ldc_R8, double.NaN);
                    }
                    else
                    {
                        Type t = ExpressionCompiler.Instance.Compile(
                            expressions[i],
                            compiledState,
                            new CompilationState(ilgen,
                                null, null,
                                pushStateVariableAddress,
                                pushTransientVariableAddress,
                                pushSamplingExpressionEvaluatorAddress,
                                null,
                                null,
                                false),
                            null,
                            true);

                        // Int, short, byte and bool results are widened with Conv_R8 and double
                        // passes through; any other type is reported through ErrorUnexpectedType
                        // during emission.
                        if (typeof(int).Equals(t) || typeof(short).Equals(t) || typeof(byte).Equals(t) || typeof(bool).Equals(t))
                        {
                            ilgen.Emit(OpCodes.Conv_R8);
                        }
                        else if (!typeof(double).Equals(t))
                        {
                            ExpressionCompiler.ErrorUnexpectedType(expressions[i]);
                        }
                    }

                    handleResult(ilgen);
                }, description);
        }

        /// <summary>
        /// Three GetTimeConstraint overloads differ in the by-ref result at arg 3: a
        /// DoubleIntervalSet filled in Real mode, an Int32IntervalSet from scaled constraints in
        /// Regions mode, and a DifferenceBoundMatrix in Zones mode. Arg 2 selects the constraint
        /// through a jump table and arg 1 is the state; an overload not matching the mode throws
        /// NotSupportedException.
        /// </summary>
        private static void CreateGetTimeConstraint(TypeBuilder tb, CompiledState compiledState, Expressions.Expression[] timeConstraints)
        {
            MethodBuilder getTimeConstraintMethod =
                tb.DefineMethod(
                    "GetTimeConstraint",
                    MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual,
                    typeof(void),
                    new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int), typeof(DoubleIntervalSet).MakeByRefType() });

            ILGenerator ilgen = getTimeConstraintMethod.GetILGenerator();

            if (compiledState.Configuration.TimeType == ExplorationTimeType.Real)
            {
                ilgen.Emit(OpCodes.Ldarg_2);

                CompilerHelper.CreateJumpTable(
                    ilgen,
                    timeConstraints.Length,
                    (i) =>
                    {
                        compiledState.CompileTimeConstraint(
                            timeConstraints[i],
                            ilgen,
                            null,
                            null,
                            (ilg) => { ilg.Emit(OpCodes.Ldarg_1); },
                            (ilg) => { ilg.Emit(OpCodes.Ldarg_3); });

                        ilgen.Emit(OpCodes.Ret);
                    });
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }

            getTimeConstraintMethod =
                tb.DefineMethod(
                    "GetTimeConstraint",
                    MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual,
                    typeof(void),
                    new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int), typeof(Int32IntervalSet).MakeByRefType() });

            ilgen = getTimeConstraintMethod.GetILGenerator();

            if (compiledState.Configuration.TimeType == ExplorationTimeType.Regions)
            {
                ilgen.Emit(OpCodes.Ldarg_2);

                CompilerHelper.CreateJumpTable(
                    ilgen,
                    timeConstraints.Length,
                    (i) =>
                    {
                        compiledState.CompileScaledTimeConstraint(
                            timeConstraints[i],
                            ilgen,
                            null,
                            null,
                            (ilg) => { ilg.Emit(OpCodes.Ldarg_1); },
                            (ilg) => { ilg.Emit(OpCodes.Ldarg_3); });

                        ilgen.Emit(OpCodes.Ret);
                    });
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }

            getTimeConstraintMethod =
                tb.DefineMethod(
                    "GetTimeConstraint",
                    MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual,
                    typeof(void),
                    new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int), typeof(DifferenceBoundMatrix).MakeByRefType() });

            ilgen = getTimeConstraintMethod.GetILGenerator();

            if (compiledState.Configuration.TimeType == ExplorationTimeType.Zones)
            {
                ilgen.Emit(OpCodes.Ldarg_2);

                CompilerHelper.CreateJumpTable(
                    ilgen,
                    timeConstraints.Length,
                    (i) =>
                    {
                        compiledState.CompileTimeConstraint(
                            timeConstraints[i],
                            ilgen,
                            null,
                            null,
                            (ilg) => { ilg.Emit(OpCodes.Ldarg_1); },
                            (ilg) => { ilg.Emit(OpCodes.Ldarg_3); });

                        ilgen.Emit(OpCodes.Ret);
                    });
            }
            else
            {
                ilgen.ThrowException(typeof(NotSupportedException));
            }
        }

        /// <summary>
        /// Each Delay overload uses the state address as the instance and forwards to the state
        /// type's matching Delay (no argument, int or double), so the caller's state changes in
        /// place.
        /// </summary>
        private static void CreateDelay(TypeBuilder tb, CompiledState compiledState)
        {
            MethodBuilder delayMethod =
                tb.DefineMethod(
                    "Delay",
                    MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual,
                    typeof(void),
                    new Type[] { compiledState.CompiledStateType.MakeByRefType() });

            ILGenerator ilgen = delayMethod.GetILGenerator();

            ilgen.Emit(OpCodes.Ldarg_1);
            ilgen.Emit(OpCodes.Call, compiledState.CompiledStateType.GetMethod("Delay", Type.EmptyTypes)!);
            ilgen.Emit(OpCodes.Ret);

            delayMethod =
                tb.DefineMethod(
                    "Delay",
                    MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual,
                    typeof(void),
                    new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(int) });

            ilgen = delayMethod.GetILGenerator();

            ilgen.Emit(OpCodes.Ldarg_1);
            ilgen.Emit(OpCodes.Ldarg_2);
            ilgen.Emit(OpCodes.Call, compiledState.CompiledStateType.GetMethod("Delay", new Type[] { typeof(int) })!);
            ilgen.Emit(OpCodes.Ret);

            delayMethod =
                tb.DefineMethod(
                    "Delay",
                    MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual,
                    typeof(void),
                    new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(double) });

            ilgen = delayMethod.GetILGenerator();

            ilgen.Emit(OpCodes.Ldarg_1);
            ilgen.Emit(OpCodes.Ldarg_2);
            ilgen.Emit(OpCodes.Call, compiledState.CompiledStateType.GetMethod("Delay", new Type[] { typeof(double) })!);
            ilgen.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// Emits JumpComponents, which builds the target state of a synchronised transition. It
        /// runs one pass per assignment index from MinAssignmentIndex to MaxAssignmentIndex. Each
        /// pass copies the current source state and transients into a target, then lets every
        /// participating component jump for that index, and that target becomes the next pass's
        /// source. At the end it evaluates the requested expressions on the final state.
        /// </summary>
        private static void CreateJumpComponents(TypeBuilder tb, CompiledState compiledState, Expressions.Expression[] expressions, MethodInfo getInitialTransientsMethod)
        {
            MethodInfo getComponents = tb.BaseType!.GetProperty("Components", BindingFlags.Instance | BindingFlags.Public)!.GetGetMethod()!;

            MethodBuilder jumpComponents =
                tb.DefineMethod(
                    "JumpComponents",
                    MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual,
                    typeof(void),
                    new Type[] { compiledState.CompiledStateType.MakeByRefType(), typeof(Synchronisation), typeof(int[]), typeof(Random), typeof(DifferenceBoundMatrix).MakeByRefType(), typeof(int[]), typeof(double[]), compiledState.CompiledStateType.MakeByRefType() });
            jumpComponents.DefineParameter(1, ParameterAttributes.None, "state");
            jumpComponents.DefineParameter(2, ParameterAttributes.None, "transition");
            jumpComponents.DefineParameter(3, ParameterAttributes.None, "targets");
            jumpComponents.DefineParameter(4, ParameterAttributes.None, "rng");
            jumpComponents.DefineParameter(5, ParameterAttributes.None, "zone");
            jumpComponents.DefineParameter(6, ParameterAttributes.None, "expressionsToCompute");
            jumpComponents.DefineParameter(7, ParameterAttributes.None, "expressionValues");
            CompilerHelper.MakeOutParameter(jumpComponents, 8, "targetState");

            ILGenerator ilgen = jumpComponents.GetILGenerator();

            // stateVarA is a scratch state buffer; transientVarA and transientVarB are the only
            // transient buffers, since no transients come from the arguments.
            LocalBuilder stateVarA = ilgen.DeclareLocal(compiledState.CompiledStateType);
            LocalBuilder transientVarA = ilgen.DeclareLocal(compiledState.CompiledTransientType);
            LocalBuilder transientVarB = ilgen.DeclareLocal(compiledState.CompiledTransientType);

            // sourceStateRef starts at the caller's state (arg 1), and no pass ever uses that
            // state as its target.
            LocalBuilder sourceStateRef = ilgen.DeclareLocal(compiledState.CompiledStateType.MakeByRefType());
            ilgen.Emit(OpCodes.Ldarg_1);
            ilgen.Emit(OpCodes.Stloc, sourceStateRef);

            // Transients start with transientVarA as source and aux and transientVarB as the first
            // target.
            LocalBuilder sourceTransientsRef = ilgen.DeclareLocal(compiledState.CompiledTransientType.MakeByRefType());
            ilgen.Emit(OpCodes.Ldloca, transientVarA);
            ilgen.Emit(OpCodes.Stloc, sourceTransientsRef);

            LocalBuilder targetStateRef = ilgen.DeclareLocal(compiledState.CompiledStateType.MakeByRefType());
            LocalBuilder targetTransientsRef = ilgen.DeclareLocal(compiledState.CompiledTransientType.MakeByRefType());

            ilgen.Emit(OpCodes.Ldloca, transientVarB);
            ilgen.Emit(OpCodes.Stloc, targetTransientsRef);

            LocalBuilder auxStateRef = ilgen.DeclareLocal(compiledState.CompiledStateType.MakeByRefType());
            LocalBuilder auxTransientsRef = ilgen.DeclareLocal(compiledState.CompiledTransientType.MakeByRefType());
            ilgen.Emit(OpCodes.Ldloca, transientVarA);
            ilgen.Emit(OpCodes.Stloc, auxTransientsRef);

            LocalBuilder? assignedEdges = null;

            // With GenerateSafeCode, a bool array with one slot per state variable is allocated
            // once, cleared before every pass and passed to each Jump; without it Jump receives
            // null.
            if (compiledState.Configuration.GenerateSafeCode)
            {
                assignedEdges = ilgen.DeclareLocal(typeof(bool[]));
                ilgen.Emit(OpCodes.Ldc_I4, compiledState.StateVariableCount);
                ilgen.Emit(OpCodes.Newarr, typeof(bool));

                ilgen.Emit(OpCodes.Stloc, assignedEdges);
            }

            // Picks the first target so that the last pass writes into the targetState out
            // argument (arg 8), since after the first pass the targets alternate between stateVarA
            // and arg 8. With Min 0 and Max 1 the difference 1 is odd, so pass 0 writes stateVarA
            // and pass 1 writes arg 8. With Min 0 and Max 2 the passes write arg 8, stateVarA,
            // then arg 8.
            if ((compiledState.MaxAssignmentIndex - compiledState.MinAssignmentIndex) % 2 == 1)
            {
                ilgen.Emit(OpCodes.Ldloca, stateVarA);
                ilgen.Emit(OpCodes.Stloc, targetStateRef);
                ilgen.Emit(OpCodes.Ldarg_S, (byte)8);
                ilgen.Emit(OpCodes.Stloc, auxStateRef);
            }
            else
            {
                ilgen.Emit(OpCodes.Ldarg_S, (byte)8);
                ilgen.Emit(OpCodes.Stloc, targetStateRef);
                ilgen.Emit(OpCodes.Ldloca, stateVarA);
                ilgen.Emit(OpCodes.Stloc, auxStateRef);
            }

            // Fills transientVarA with initial transient values via GetInitialTransients(rng, ref)
            // before the first pass.
            ilgen.Emit(OpCodes.Ldarg_0);

            ilgen.Emit(OpCodes.Ldarg_S, (byte)4);
            ilgen.Emit(OpCodes.Ldloc, sourceTransientsRef);
            ilgen.Emit(OpCodes.Call, getInitialTransientsMethod);

            LocalBuilder index = ilgen.DeclareLocal(typeof(int));

            // This loop runs at emit time, so each assignment index j gets its own block of IL
            // with j baked in as a constant.
            for (int j = compiledState.MinAssignmentIndex; j <= compiledState.MaxAssignmentIndex; j++)
            {
                if (assignedEdges != null)
                {
                    ilgen.Emit(OpCodes.Ldloc, assignedEdges);
                    ilgen.Emit(OpCodes.Ldc_I4_0);
                    ilgen.Emit(OpCodes.Ldloc, assignedEdges);
                    ilgen.Emit(OpCodes.Ldlen);
                    ilgen.Emit(OpCodes.Call, typeof(System.Array).GetMethod("Clear", BindingFlags.Public | BindingFlags.Static, new Type[] { typeof(Array), typeof(int), typeof(int) })!);
                }

                #region Copy state to target

                // Each pass starts with the target equal to the source, so values no component
                // writes carry over unchanged.
                ilgen.Emit(OpCodes.Ldloc, sourceStateRef);
                ilgen.Emit(OpCodes.Ldloc, targetStateRef);
                ilgen.Emit(OpCodes.Call, compiledState.CompiledStateType.GetMethod("CopyTo", new Type[] { compiledState.CompiledStateType.MakeByRefType() })!);

                #endregion

                #region Copy transients to target

                ilgen.Emit(OpCodes.Ldloc, sourceTransientsRef);
                ilgen.Emit(OpCodes.Ldloc, targetTransientsRef);
                ilgen.Emit(OpCodes.Call, compiledState.CompiledTransientType.GetMethod("CopyTo", new Type[] { compiledState.CompiledTransientType.MakeByRefType() })!);

                #endregion

                ilgen.Emit(OpCodes.Ldc_I4_0);
                ilgen.Emit(OpCodes.Stloc, index);

                Label loopStart = ilgen.DefineLabel();
                ilgen.MarkLabel(loopStart);

                Label loopEnd = ilgen.DefineLabel();

                // Runtime loop over component positions, bounded by the transition's Length.
                ilgen.Emit(OpCodes.Ldloc, index);
                ilgen.Emit(OpCodes.Ldarg_2);
                ilgen.Emit(OpCodes.Call, typeof(Synchronisation).GetProperty("Length")!.GetGetMethod()!);
                ilgen.Emit(OpCodes.Bge, loopEnd);

                #region Access Transition Logic

                Label jumpComponent = ilgen.DefineLabel();

                // A transition entry of -1 means that component takes no part in this
                // synchronisation, so it is skipped.
                ilgen.Emit(OpCodes.Ldarg_2);
                ilgen.Emit(OpCodes.Call, typeof(Synchronisation).GetProperty("Transitions")!.GetGetMethod()!);
                ilgen.Emit(OpCodes.Ldloc, index);
                ilgen.Emit(OpCodes.Ldelem_I4);
                ilgen.Emit(OpCodes.Ldc_I4_M1);

                ilgen.Emit(OpCodes.Beq, jumpComponent);

                // Jump receives the source state and transients by reference, the component's
                // transition index, targets[index], the pass index j, rng, zone, the target state
                // and transients by reference, and the assigned array or null.
                ilgen.Emit(OpCodes.Ldarg_0);
                ilgen.Emit(OpCodes.Call, getComponents);
                ilgen.Emit(OpCodes.Ldloc, index);
                ilgen.Emit(OpCodes.Ldelem, typeof(Component<,>).MakeGenericType(compiledState.CompiledStateType, compiledState.CompiledTransientType));

                ilgen.Emit(OpCodes.Ldloc, sourceStateRef);
                ilgen.Emit(OpCodes.Ldloc, sourceTransientsRef);

                ilgen.Emit(OpCodes.Ldarg_2);
                ilgen.Emit(OpCodes.Call, typeof(Synchronisation).GetProperty("Transitions")!.GetGetMethod()!);
                ilgen.Emit(OpCodes.Ldloc, index);
                ilgen.Emit(OpCodes.Ldelem_I4);

                ilgen.Emit(OpCodes.Ldarg_3);

                ilgen.Emit(OpCodes.Ldloc, index); // index 
                ilgen.Emit(OpCodes.Ldelem_I4);

                ilgen.Emit(OpCodes.Ldc_I4, j);
                ilgen.Emit(OpCodes.Ldarg_S, (byte)4);

                ilgen.Emit(OpCodes.Ldarg_S, (byte)5);

                ilgen.Emit(OpCodes.Ldloc, targetStateRef);
                ilgen.Emit(OpCodes.Ldloc, targetTransientsRef);

                if (assignedEdges == null)
                {
                    ilgen.Emit(OpCodes.Ldnull);
                }
                else
                {
                    ilgen.Emit(OpCodes.Ldloc, assignedEdges);
                }

                ilgen.Emit(OpCodes.Callvirt, typeof(Component<,>).MakeGenericType(compiledState.CompiledStateType, compiledState.CompiledTransientType).GetMethod("Jump")!);

                // Components with no transition branch here, straight to the index increment.
                ilgen.MarkLabel(jumpComponent);

                #endregion

                ilgen.Emit(OpCodes.Ldloc, index);
                ilgen.Emit(OpCodes.Ldc_I4_1);
                ilgen.Emit(OpCodes.Add);
                ilgen.Emit(OpCodes.Stloc, index);

                ilgen.Emit(OpCodes.Br, loopStart);

                ilgen.MarkLabel(loopEnd);

                // Between passes the written target becomes the source, aux becomes the target,
                // and aux is set from sourceStateRef after it was overwritten. So aux ends equal
                // to the new source, and from the second pass on only two state buffers and two
                // transient buffers alternate.
                if (j != compiledState.MaxAssignmentIndex)
                {
                    ilgen.Emit(OpCodes.Ldloc, targetStateRef);
                    ilgen.Emit(OpCodes.Stloc, sourceStateRef);

                    ilgen.Emit(OpCodes.Ldloc, targetTransientsRef);
                    ilgen.Emit(OpCodes.Stloc, sourceTransientsRef);

                    ilgen.Emit(OpCodes.Ldloc, auxStateRef);
                    ilgen.Emit(OpCodes.Stloc, targetStateRef);

                    ilgen.Emit(OpCodes.Ldloc, auxTransientsRef);
                    ilgen.Emit(OpCodes.Stloc, targetTransientsRef);

                    ilgen.Emit(OpCodes.Ldloc, sourceStateRef);
                    ilgen.Emit(OpCodes.Stloc, auxStateRef);

                    ilgen.Emit(OpCodes.Ldloc, sourceTransientsRef);
                    ilgen.Emit(OpCodes.Stloc, auxTransientsRef);
                }
            }

            // Evaluation code is emitted only if there are expressions, and at runtime it is
            // skipped when expressionsToCompute is null. Entry k of expressionValues receives
            // expression expressionsToCompute[k] evaluated on the final target. For example, [2,
            // 0] stores expression 2 at slot 0 and expression 0 at slot 1.
            if (expressions.Length > 0)
            {
                Label noExpressionToCompute = ilgen.DefineLabel();
                ilgen.Emit(OpCodes.Ldarg_S, (byte)6);
                ilgen.Emit(OpCodes.Brfalse, noExpressionToCompute);

                ilgen.Emit(OpCodes.Ldc_I4_0);
                ilgen.Emit(OpCodes.Stloc, index);

                Label loopStart = ilgen.DefineLabel();
                ilgen.MarkLabel(loopStart);

                ilgen.Emit(OpCodes.Ldloc, index);

                ilgen.Emit(OpCodes.Ldarg_S, (byte)6);
                ilgen.Emit(OpCodes.Ldlen);

                ilgen.Emit(OpCodes.Bge, noExpressionToCompute);

                Label endEvaluateLabel = ilgen.DefineLabel();

                // The array and slot are pushed before the jump table, so each case only adds its
                // double and branches to endEvaluateLabel, where Stelem_R8 stores it.
                ilgen.Emit(OpCodes.Ldarg_S, (byte)7);
                ilgen.Emit(OpCodes.Ldloc, index);

                // After the last pass targetStateRef and targetTransientsRef point at the final
                // values, arg 8 for the state, so expressions see the completed target.
                CreateGetDoubleExpressionValue(ilgen, compiledState, expressions, 
                    // Push index of expression to evaluate.
                    (ilg) => { ilg.Emit(OpCodes.Ldarg_S, (byte)6); ilg.Emit(OpCodes.Ldloc, index); ilg.Emit(OpCodes.Ldelem_I4); },
                    // Handle end of evaluation.
                    (ilg) => { ilg.Emit(OpCodes.Br, endEvaluateLabel); },
                    // Push state variable address.
                    (ilg) => { ilg.Emit(OpCodes.Ldloc, targetStateRef); },
                    // Push transient variable address.
                    (ilg) => { ilg.Emit(OpCodes.Ldloc, targetTransientsRef); },
                    // Push evaluator for sampling expressions.
                    (ilg) => { ilg.Emit(OpCodes.Ldarg_S, (byte)4); },
                    "expressionsToCompute");

                ilgen.MarkLabel(endEvaluateLabel);
                ilgen.Emit(OpCodes.Stelem_R8);

                ilgen.Emit(OpCodes.Ldloc, index);
                ilgen.Emit(OpCodes.Ldc_I4_1);
                ilgen.Emit(OpCodes.Add);
                ilgen.Emit(OpCodes.Stloc, index);
                ilgen.Emit(OpCodes.Br, loopStart);

                ilgen.MarkLabel(noExpressionToCompute);
            }

            // Reached after the last pass, or straight after it when no expressions are requested.
            ilgen.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// Turns a user function into a public static method whose first two parameters are the
        /// state by reference and a Random, followed by the declared parameters with their runtime
        /// types. Return types accepted by IsInt32StackType are declared as int. The builder is
        /// registered through AddMethodInfo before any body is compiled.
        /// </summary>
        private static MethodBuilder DeclareFunction(TypeBuilder tb, Expressions.UserDefinedFunctionSymbol function, string functionName, CompiledState compiledState)
        {
            Type returnType = compiledState.GetRuntimeType(function.Type, false).CompiledType;

            if (ExpressionCompiler.IsInt32StackType(returnType))
            {
                returnType = typeof(int);
            }

            Type[] parameterTypes = new Type[function.Parameters.Length + 2];
            parameterTypes[0] = compiledState.CompiledStateType.MakeByRefType();
            parameterTypes[1] = typeof(Random);

            for (int i = 0; i < function.Parameters.Length; i++)
            {
                parameterTypes[i + 2] = compiledState.GetRuntimeType(function.Parameters[i].Type, false).CompiledType;
            }

            MethodBuilder result =
                tb.DefineMethod(
                    functionName,
                    MethodAttributes.Public | MethodAttributes.Static,
                    returnType,
                    parameterTypes);

            compiledState.AddMethodInfo(function, result, parameterTypes);

            return result;
        }

        /// <summary>
        /// Compiles a declared function's body into its MethodBuilder. Arg 0 is used as the state
        /// address, arg 1 as the sampling evaluator and the owning automaton as scope. The body's
        /// compiled type must equal the return type after the int adjustment, otherwise an
        /// ErrorException is thrown at the body's location.
        /// </summary>
        private static void DefineFunction(MethodBuilder mb, Expressions.UserDefinedFunctionSymbol function, CompiledState compiledState, Automaton.Automaton? scope)
        {
            ILGenerator ilgen = mb.GetILGenerator();

            Dictionary<Expressions.VariableSymbol, short> environment = new Dictionary<Expressions.VariableSymbol, short>();

            Type? returnType = compiledState.GetRuntimeType(function.Type, false).CompiledType;

            // Repeats the int adjustment from DeclareFunction so the comparison below matches the
            // declared return type.
            if (ExpressionCompiler.IsInt32StackType(returnType))
            {
                returnType = typeof(int);
            }

            for (int i = 0; i < function.Parameters.Length; i++)
            {
                // Parameters follow the state and Random arguments, so for parameters (a, b), a is
                // argument 2 and b is argument 3.
                environment.Add(function.Parameters[i].Variable, (short)(i + 2));
            }

            CompilationState env = new CompilationState(
                ilgen,
                scope,
                null,
                (ilg) => { ilg.Emit(OpCodes.Ldarg_0); },
                null,
                (ilg) => { ilg.Emit(OpCodes.Ldarg_1); },
                environment,
                null,
                false);

            // CompileExpression is asked for returnType and reports the type it actually left on
            // the stack.
            Type actualReturnType = compiledState.CompileExpression(function.Body, env, returnType);

            if (!returnType.Equals(actualReturnType))
            {
                throw new ErrorException(string.Empty, "Unexpected type.", function.Body.Location);
            }

            ilgen.Emit(OpCodes.Ret);
        }
    }
}
