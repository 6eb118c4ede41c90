/*
 * Turns a network of automata into two emitted value types, one for the full state and one for
 * transient variables, and fills in their Equals, GetHashCode, CopyTo, Serialize, Deserialize,
 * Delay and metadata members. Compile gathers global and per-automaton variables, sorts them into
 * clocks, continuous variables, stored fields and transients, and hands each field to CreateField.
 * That call appends the field's code to IL generators that stay open across the whole loop. Only
 * after the last field does Compile close those bodies with their final instructions and build a
 * static constructor from the same field map. The shared stateFieldInfos and stateFieldTypeInfos
 * maps must list every field under the same keys for that last step to succeed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Threading;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Exploration.Compiled
{
    /// <summary>
    /// Represents the state of one or more automata.
    /// </summary>
    public sealed partial class CompiledState
    {
        /// <summary>
        /// Runs once per instance. It fills instance collections such as clockBoundValues,
        /// transientVariableInfos, stateFieldInfos and the clock index maps, so a second run would
        /// try to add keys that already exist.
        /// </summary>
        public void Compile()
        {
            // A successful run ends with isCompiled set to true, so any later call fails here
            // before touching the filled collections.
            if (isCompiled) throw new InvalidOperationException();

            // Maps each state field to the IL that builds its type info. The static constructor later
            // looks up every state field here, so each state field must add an
            // entry, and the region field adds one too.
            Dictionary<Pair<Automaton.Automaton, VariableSymbol>, Action<ILGenerator>> stateFieldTypeInfos = new Dictionary<Pair<Automaton.Automaton, VariableSymbol>, Action<ILGenerator>>();

            // Each pair is (owning automaton, variable); a null automaton marks a global variable.
            // The same pair later serves as the key into stateFieldInfos.
            List<Pair<Automaton.Automaton, VariableSymbol>> clockVariables = new List<Pair<Automaton.Automaton, VariableSymbol>>();
            List<Pair<Automaton.Automaton, VariableSymbol>> continuousVariables = new List<Pair<Automaton.Automaton, VariableSymbol>>();

            // Determine the maximum clock values.
            if (config.TimeType == ExplorationTimeType.Regions || config.TimeType == ExplorationTimeType.Zones)
            {
                foreach (KeyValuePair<VariableSymbol, Expression> clockBound in clockBounds)
                {
                    NumericValue boundValue = clockBound.Value.Optimize() as NumericValue;
                    // A bound must reduce to a constant. One half is added before the conversion
                    // to int, and Math.Max floors the result at 0, so a negative bound such as -3
                    // is stored as 0.
                    if (boundValue != null) clockBoundValues.Add(clockBound.Key, Math.Max(0, (int)(boundValue.Value + new Rational(1L, 2L))));
                    else throw new ErrorException(string.Empty, "Could not determine maximum value for clock \"" + clockBound.Key.Name + "\".", clockBound.Key.Location);
                }
            }

            // Create the state type.
            int typeCountValue = Interlocked.Increment(ref typeCount);
            // The counter is shared through Interlocked, so two compilations that run at the same
            // time still get distinct type names, for example State1 and State2, in the same
            // module.
            string stateTypeName = "CompiledAutomata.State" + typeCountValue.ToString(CultureInfo.InvariantCulture);
            string transientTypeName = "CompiledAutomata.Transient" + typeCountValue.ToString(CultureInfo.InvariantCulture);
            TypeBuilder stateTypeBuilder = compiledAutomata.ModuleBuilder.DefineType(stateTypeName, TypeAttributes.Public | TypeAttributes.Sealed, typeof(ValueType));
            // The state type implements IState of itself, which lets generic runtime code take it
            // by value with no boxing.
            stateTypeBuilder.AddInterfaceImplementation(typeof(IState<>).MakeGenericType(new Type[] { stateTypeBuilder }));
            TypeBuilder transientTypeBuilder = compiledAutomata.ModuleBuilder.DefineType(transientTypeName, TypeAttributes.Public | TypeAttributes.Sealed, typeof(ValueType));

            // public override string ToString()
            ILGenerator ilToString = stateTypeBuilder.DefineMethod("ToString", MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual | MethodAttributes.Final, typeof(string), Type.EmptyTypes).GetILGenerator();
            // Family together with FamANDAssem sets the same bits as Public, so every method
            // defined this way is public, virtual and final. Without NewSlot it takes over a
            // matching base or interface slot, here ValueType.ToString.
            ilToString.Emit(OpCodes.Ldarg_0);
            ilToString.Emit(OpCodes.Ldnull);
            ilToString.Emit(OpCodes.Call, typeof(CultureInfo).GetProperty("CurrentCulture").GetGetMethod());
            // The parameterless ToString passes a null format and the current culture to the same
            // generic helper used by the formatted overload below.
            ilToString.Emit(OpCodes.Call, typeof(RuntimeLibrary).GetMethod("StateToString").MakeGenericMethod(new Type[] { stateTypeBuilder }));
            ilToString.Emit(OpCodes.Ret);

            // public string ToString(string format, IFormatProvider formatProvider)
            ILGenerator ilToStringFormat = stateTypeBuilder.DefineMethod("ToString", MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual | MethodAttributes.Final, typeof(string), new Type[] { typeof(string), typeof(IFormatProvider) }).GetILGenerator();
            // Forwards the receiver, the format and the provider unchanged to
            // RuntimeLibrary.StateToString.
            ilToStringFormat.Emit(OpCodes.Ldarg_0);
            ilToStringFormat.Emit(OpCodes.Ldarg_1);
            ilToStringFormat.Emit(OpCodes.Ldarg_2);
            ilToStringFormat.Emit(OpCodes.Call, typeof(RuntimeLibrary).GetMethod("StateToString").MakeGenericMethod(new Type[] { stateTypeBuilder }));
            ilToStringFormat.Emit(OpCodes.Ret);

            CreateCustomTypes();

            // Create the Equals methods.
            ILGenerator ilEquals = stateTypeBuilder.DefineMethod("Equals", MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual | MethodAttributes.Final, typeof(bool), new Type[] { stateTypeBuilder }).GetILGenerator();
            // There are three Equals overloads: one takes the other state by value, one by
            // reference, and one by reference together with a projection index.
            ILGenerator ilEquals2 = stateTypeBuilder.DefineMethod("Equals", MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual | MethodAttributes.Final, typeof(bool), new Type[] { stateTypeBuilder.MakeByRefType() }).GetILGenerator();
            ILGenerator ilEqualsProjection = stateTypeBuilder.DefineMethod("Equals", MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual | MethodAttributes.Final, typeof(bool), new Type[] { stateTypeBuilder.MakeByRefType(), typeof(int) }).GetILGenerator();
            // With no projections, the projection overload's whole body is a throw. Setting the
            // generator to null stops the closing true/return from being added after the throw,
            // and tells later steps that this body is finished.
            if (automataProjections == null)
            {
                ilEqualsProjection.ThrowException(typeof(InvalidOperationException));
                ilEqualsProjection = null;
            }

            // Create the GetHashCode methods.
            ILGenerator ilGetHashCode = stateTypeBuilder.DefineMethod("GetHashCode", MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual | MethodAttributes.Final, typeof(int), Type.EmptyTypes).GetILGenerator();
            // The hash starts at 17 on the evaluation stack. Each field's code combines its value
            // into that running stack value, and the final Ret returns it.
            ilGetHashCode.Emit(OpCodes.Ldc_I4, 17);
            ILGenerator ilAltGetHashCode = stateTypeBuilder.DefineMethod("GetAlternativeHashCode", MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual | MethodAttributes.Final, typeof(int), Type.EmptyTypes).GetILGenerator();
            // The alternative hash uses the same scheme but starts from 0, so it differs from
            // GetHashCode for the same state.
            ilAltGetHashCode.Emit(OpCodes.Ldc_I4, 0x0);
            ILGenerator ilGetHashCodeProjection = stateTypeBuilder.DefineMethod("GetHashCode", MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual | MethodAttributes.Final, typeof(int), new Type[] { typeof(int) }).GetILGenerator();
            ILGenerator ilAltGetHashCodeProjection = stateTypeBuilder.DefineMethod("GetAlternativeHashCode", MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual | MethodAttributes.Final, typeof(int), new Type[] { typeof(int) }).GetILGenerator();
            if (automataProjections == null)
            {
                ilGetHashCodeProjection.ThrowException(typeof(InvalidOperationException));
                ilGetHashCodeProjection = null;
                ilAltGetHashCodeProjection.ThrowException(typeof(InvalidOperationException));
                ilAltGetHashCodeProjection = null;
            }
            // The projection hash bodies get the same starting values, and only when projections
            // exist, because their generators are null otherwise.
            if (ilGetHashCodeProjection != null) ilGetHashCodeProjection.Emit(OpCodes.Ldc_I4, 17);
            if (ilAltGetHashCodeProjection != null) ilAltGetHashCodeProjection.Emit(OpCodes.Ldc_I4, 0x0);

            // Create the CopyTo methods.
            MethodBuilder copyToMethod = stateTypeBuilder.DefineMethod("CopyTo", MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual | MethodAttributes.Final, typeof(void), new Type[] { stateTypeBuilder.MakeByRefType() });
            // Marks the first parameter as out, so callers see CopyTo as filling the target state
            // instead of reading it.
            CompilerHelper.MakeOutParameter(copyToMethod, 1, "targetState", ParameterAttributes.None);
            ILGenerator ilCopyTo = copyToMethod.GetILGenerator();
            ILGenerator ilCopyToProjection = stateTypeBuilder.DefineMethod("CopyTo", MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual | MethodAttributes.Final, typeof(void), new Type[] { stateTypeBuilder.MakeByRefType(), typeof(int) }).GetILGenerator();
            if (automataProjections == null)
            {
                ilCopyToProjection.ThrowException(typeof(InvalidOperationException));
                ilCopyToProjection = null;
            }

            // Create the CopyTo methods for transients.
            MethodBuilder copyToTransientMethod = transientTypeBuilder.DefineMethod("CopyTo", MethodAttributes.Public, typeof(void), new Type[] { transientTypeBuilder.MakeByRefType() });
            // The transient type has only a single CopyTo. The transient field loop passes this
            // generator and null for every other body.
            CompilerHelper.MakeOutParameter(copyToTransientMethod, 1, "targetTransient", ParameterAttributes.None);
            ILGenerator ilCopyToTransient = copyToTransientMethod.GetILGenerator();

            // Create the Serialize and Deserialize methods.
            ILGenerator ilSerialize = stateTypeBuilder.DefineMethod("Serialize", MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual | MethodAttributes.Final, typeof(void), new Type[] { typeof(BinaryWriter) }).GetILGenerator();
            ILGenerator ilDeserialize = stateTypeBuilder.DefineMethod("Deserialize", MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual | MethodAttributes.Final, typeof(void), new Type[] { typeof(BinaryReader) }).GetILGenerator();

            // Create the state fields.
            UniqueNames<VariableSymbol> stateFieldNames = new UniqueNames<VariableSymbol>();
            // Each triple holds the owning automaton (null for globals), the variable (null for an
            // automaton's location field) and the unique field name.
            var stateFields = new List<Triple<Automaton.Automaton, VariableSymbol, string>>();
            var transientFields = new List<Triple<Automaton.Automaton, VariableSymbol, string>>();

            CommentedExpression initialStateExpression;
            // Only plain per-variable initial values are handled. A combined initial-state
            // expression from the network or from any automaton is rejected.
            Dictionary<VariableSymbol, Expression> initialValues = network.GetGlobalInitialValues(out initialStateExpression);
            if (initialStateExpression != null) throw new ErrorException(string.Empty, "Complex initial states specifications are not yet supported.", initialStateExpression.SourceLocation);
            foreach (VariableSymbol variable in network.GlobalVariables)
            {
                // Clocks and continuous variables go to their own lists and do not become stored
                // fields at this point. Whether they are stored depends on the time mode chosen
                // below.
                if (ClockType.Instance.Equals(variable.Type))
                {
                    if (variable.IsTransient) throw new ErrorException(string.Empty, "Clocks cannot be transient.", variable.Location);
                    clockVariables.Add(Pair.Create<Automaton.Automaton, VariableSymbol>(null, variable));
                }
                else if (ContinuousType.Instance.Equals(variable.Type))
                {
                    if (variable.IsTransient) throw new ErrorException(string.Empty, "Continuous variables cannot be transient.", variable.Location);
                    continuousVariables.Add(Pair.Create<Automaton.Automaton, VariableSymbol>(null, variable));
                }
                else
                {
                    if (variable.IsTransient)
                    {
                        transientFields.Add(Triple.Create<Automaton.Automaton, VariableSymbol, string>(null, variable, stateFieldNames.GetName(variable, variable.Name)));
                        // A transient needs exactly one initial value. A null entry is rejected,
                        // and a variable with no entry at all makes the dictionary indexer throw.
                        if (initialValues[variable] == null) throw new ErrorException(string.Empty, "Transient variables must have a single initial value.", variable.Location);
                        // A global transient starts with no owning automaton. The location scan
                        // below fills the owner in from the first automaton that assigns it.
                        transientVariableInfos.Add(variable, Pair.Create<Expression, Automaton.Automaton>(initialValues[variable], null));
                    }
                    else stateFields.Add(Triple.Create<Automaton.Automaton, VariableSymbol, string>(null, variable, stateFieldNames.GetName(variable, variable.Name)));
                }
            }
            // Only global transients are registered at this point, so this scan checks only them.
            // A global transient may receive location values from one automaton only; a second,
            // different automaton is an error.
            foreach (AutomataComposition.AutomatonReference automatonReference in network.AutomataComposition.Automata)
            {
                foreach (Location location in automatonReference.Automaton.Locations)
                {
                    foreach (Assignment assignment in location.TransientValues)
                    {
                        // The left side of a transient location value is cast straight to a
                        // variable reference, so any other kind of target throws an
                        // InvalidCastException.
                        VariableSymbol transientVariable = ((VariableReference)assignment.Left).Variable;
                        if (transientVariableInfos.ContainsKey(transientVariable))
                        {
                            Pair<Expression, Automaton.Automaton> transientVariableInfo = transientVariableInfos[transientVariable];
                            if (transientVariableInfo.Item2 == null) transientVariableInfos[transientVariable] = Pair.Create(transientVariableInfo.Item1, automatonReference.Automaton);
                            else if (transientVariableInfo.Item2 != automatonReference.Automaton) throw new ErrorException(string.Empty, "Cannot define location values for transient variable \"" + transientVariable.Name + "\" in both \"" + transientVariableInfo.Item2.Name + "\" and \"" + automatonReference.Automaton.Name + "\".", transientVariable.Location);
                        }
                    }
                }
            }
            int i = 0;
            foreach (AutomataComposition.AutomatonReference automatonReference in network.AutomataComposition.Automata)
            {
                Automaton.Automaton automaton = automatonReference.Automaton;
                // The prefix is the trimmed automaton name plus a one-based position. For example,
                // a second automaton named " Train " gets "Train2", and an unnamed first automaton
                // gets just "1". This keeps field names distinct when two automata share a name.
                string prefix = (string.IsNullOrWhiteSpace(automaton.Name) ? string.Empty : automaton.Name.Trim()) + (++i).ToString(CultureInfo.InvariantCulture);
                VariableSymbol locationVariable = new VariableSymbol(prefix + "_location", IntegerType.Instance, false, automaton.SourceLocation, null);
                // Each automaton gets one integer location field, keyed by (automaton, null). The
                // temporary symbol exists only so UniqueNames can reserve a name such as
                // "Train2_location".
                stateFields.Add(Triple.Create<Automaton.Automaton, VariableSymbol, string>(automaton, null, stateFieldNames.GetName(locationVariable, locationVariable.Name)));
                Dictionary<VariableSymbol, Expression> automatonInitialValues = automaton.GetInitialValues(out initialStateExpression);
                if (initialStateExpression != null) throw new ErrorException(string.Empty, "Complex initial states specifications are not yet supported.", initialStateExpression.SourceLocation);
                // Local variables are sorted exactly as globals are. Their field names carry the
                // automaton prefix, for example "Train2_speed".
                foreach (VariableSymbol variable in automaton.Variables)
                {
                    if (ClockType.Instance.Equals(variable.Type))
                    {
                        if (variable.IsTransient) throw new ErrorException(string.Empty, "Clocks cannot be transient.", variable.Location);
                        clockVariables.Add(Pair.Create(automaton, variable));
                    }
                    else if (ContinuousType.Instance.Equals(variable.Type))
                    {
                        if (variable.IsTransient) throw new ErrorException(string.Empty, "Continuous variables cannot be transient.", variable.Location);
                        continuousVariables.Add(Pair.Create(automaton, variable));
                    }
                    else
                    {
                        if (variable.IsTransient)
                        {
                            transientFields.Add(Triple.Create<Automaton.Automaton, VariableSymbol, string>(automaton, variable, stateFieldNames.GetName(variable, prefix + "_" + variable.Name)));
                            if (automatonInitialValues[variable] == null) throw new ErrorException(string.Empty, "Transient variables must have a single initial value.", variable.Location);
                            transientVariableInfos.Add(variable, Pair.Create<Expression, Automaton.Automaton>(automatonInitialValues[variable], automaton));
                        }
                        else stateFields.Add(Triple.Create<Automaton.Automaton, VariableSymbol, string>(automaton, variable, stateFieldNames.GetName(variable, prefix + "_" + variable.Name)));
                    }
                }
            }
            // Clocks are ordered by a source-location key. It is the variable's location when the
            // line is 0, otherwise one line fragment of it; when the variable has no location, the
            // automaton's source location is used. This order sets the clock indices assigned
            // further down.
            clockVariables = clockVariables.OrderBy(cvws => cvws.Item2.Location == null ? (cvws.Item1 == null ? null : cvws.Item1.SourceLocation) : (cvws.Item2.Location.Line == 0 ? cvws.Item2.Location : cvws.Item2.Location.FragmentOfLine(1))).ToList();
            // These arrays keep the sorted order. The position of a clock in this array is its
            // index in MaximumClockValues and in clockVariableIndices.
            this.clockVariables = clockVariables.Select(cvws => cvws.Item2).ToArray();
            this.continuousVariables = continuousVariables.Select(cvws => cvws.Item2).ToArray();
            // Location fields have no variable, so their key is the automaton's source location.
            // The same key function orders the transient fields.
            stateFields = stateFields.OrderBy(stateInfo => stateInfo.Item2 == null ? (stateInfo.Item1 == null ? null : stateInfo.Item1.SourceLocation) : (stateInfo.Item2.Location.Line == 0 ? stateInfo.Item2.Location : stateInfo.Item2.Location.FragmentOfLine(1))).ToList();
            transientFields = transientFields.OrderBy(stateInfo => stateInfo.Item2 == null ? (stateInfo.Item1 == null ? null : stateInfo.Item1.SourceLocation) : (stateInfo.Item2.Location.Line == 0 ? stateInfo.Item2.Location : stateInfo.Item2.Location.FragmentOfLine(1))).ToList();

            List<Triple<Automaton.Automaton, VariableSymbol, string>> allStateFields = stateFields;
            // Only in real-time mode do clocks and continuous variables become ordinary stored
            // fields. They are merged with the other fields and the whole list is sorted again.
            // Their names use the plain automaton name rather than the numbered prefix, for
            // example "A_x".
            if (config.TimeType == ExplorationTimeType.Real) allStateFields = allStateFields.Concat(clockVariables.Select(cvws => Triple.Create(cvws.Item1, cvws.Item2, stateFieldNames.GetName(cvws.Item2, cvws.Item1 == null || string.IsNullOrWhiteSpace(cvws.Item1.Name) ? cvws.Item2.Name : (cvws.Item1.Name + "_" + cvws.Item2.Name))))).Concat(continuousVariables.Select(cvws => Triple.Create(cvws.Item1, cvws.Item2, stateFieldNames.GetName(cvws.Item2, cvws.Item1 == null || string.IsNullOrWhiteSpace(cvws.Item1.Name) ? cvws.Item2.Name : (cvws.Item1.Name + "_" + cvws.Item2.Name))))).OrderBy(stateInfo => stateInfo.Item2 == null ? (stateInfo.Item1 == null ? null : stateInfo.Item1.SourceLocation) : (stateInfo.Item2.Location.Line == 0 ? stateInfo.Item2.Location : stateInfo.Item2.Location.FragmentOfLine(1))).ToList();
            foreach (Triple<Automaton.Automaton, VariableSymbol, string> stateField in allStateFields)
            {
                // One variable whose type is not fixed-size makes the whole state report
                // IsFixedSize as false. Location fields have no variable and never clear the flag.
                if (stateField.Item2 != null && !IsFixedSize(stateField.Item2.Type)) isFixedSize = false;
                // CreateField adds the field and appends its code to every open body. It returns
                // the field together with a callback that later emits the field's type-info object
                // in the static constructor.
                var fieldInfo = CreateField(stateTypeBuilder, stateField.Item1, stateField.Item2, stateField.Item3, ilEquals, ilEquals2, ilEqualsProjection, ilGetHashCode, ilGetHashCodeProjection, ilAltGetHashCode, ilAltGetHashCodeProjection, ilCopyTo, ilCopyToProjection, ilSerialize, ilDeserialize, true, true);
                stateFieldInfos.Add(Pair.Create(stateField.Item1, stateField.Item2), fieldInfo.Item1);
                // Every field, location fields included, adds a type-info entry keyed like the
                // field map.
                stateFieldTypeInfos.Add(Pair.Create(stateField.Item1, stateField.Item2), fieldInfo.Item2);
            }
            foreach (Triple<Automaton.Automaton, VariableSymbol, string> transientField in transientFields)
            {
                // Transient fields take part only in the transient CopyTo. Null generators skip
                // equality, hashing, projection and serialization for them.
                Pair<FieldInfo, Action<ILGenerator>> fieldInfo = CreateField(transientTypeBuilder, transientField.Item1, transientField.Item2, transientField.Item3, null, null, null, null, null, null, null, ilCopyToTransient, null, null, null, true, true);
                transientFieldInfos.Add(Pair.Create(transientField.Item1, transientField.Item2), fieldInfo.Item1);
            }

            // These mode checks come after the fields were created. The error points at the first
            // sorted clock or continuous variable, or at the network when that variable has no
            // location.
            if (config.TimeType == ExplorationTimeType.None && clockVariables.Count > 0) throw new ErrorException(string.Empty, "Clocks are not supported.", this.clockVariables[0].Location ?? network.Location);
            if (config.TimeType != ExplorationTimeType.Real && config.TimeType != ExplorationTimeType.Symbolic && continuousVariables.Count > 0) throw new ErrorException(string.Empty, "Continuous variables are not supported.", this.continuousVariables[0].Location ?? network.Location);

            // Real-time mode stores clock values and bounds as double. Every other mode uses int.
            Type clockType = config.TimeType == ExplorationTimeType.Real ? typeof(double) : typeof(int);

            // Private together with FamANDAssem gives assembly visibility. The static array is
            // filled in the static constructor, one entry per clock.
            maximumClockValuesField = stateTypeBuilder.DefineField("MaximumClockValues", clockType.MakeArrayType(), FieldAttributes.Static | FieldAttributes.Private | FieldAttributes.FamANDAssem);

            // isCompiled is true only while CreateGetDerivativeValue runs, and is set back at
            // once, so the assignment at the end of this method is the one that lasts.
            isCompiled = true;

            MethodInfo getDerivativeValueMethod = CreateGetDerivativeValue(stateTypeBuilder);

            isCompiled = false;

            // Region returns a reference to the stored region, so callers can change it in place.
            // Each mode below gives the getter a body.
            PropertyBuilder regionPropertyBuilder = stateTypeBuilder.DefineProperty("Region", PropertyAttributes.None, typeof(Region).MakeByRefType(), null);
            MethodBuilder regionMethodBuilder = stateTypeBuilder.DefineMethod("get_Region", MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.SpecialName | MethodAttributes.HideBySig, typeof(Region).MakeByRefType(), Type.EmptyTypes);
            ILGenerator regionMethodIL = regionMethodBuilder.GetILGenerator();

            ILGenerator delayMethodIL = stateTypeBuilder.DefineMethod("Delay", MethodAttributes.Public, typeof(void), Type.EmptyTypes).GetILGenerator();
            ILGenerator delayMethodIntIL = stateTypeBuilder.DefineMethod("Delay", MethodAttributes.Public, typeof(void), new Type[] { typeof(int) }).GetILGenerator();
            ILGenerator delayMethodDoubleIL = stateTypeBuilder.DefineMethod("Delay", MethodAttributes.Public, typeof(void), new Type[] { typeof(double) }).GetILGenerator();
            // In these modes the Region getter and all three Delay overloads throw
            // NotSupportedException.
            if (config.TimeType == ExplorationTimeType.None || config.TimeType == ExplorationTimeType.Zones || config.TimeType == ExplorationTimeType.Symbolic)
            {
                regionMethodIL.ThrowException(typeof(NotSupportedException));
                delayMethodIL.ThrowException(typeof(NotSupportedException));
                delayMethodIntIL.ThrowException(typeof(NotSupportedException));
                delayMethodDoubleIL.ThrowException(typeof(NotSupportedException));
            }
            else if (config.TimeType == ExplorationTimeType.Regions)
            {
                // Region mode cannot be combined with automata projections, because the region
                // code below never writes projection bodies.
                if (automataProjections != null) throw new InvalidOperationException();

                // With no clocks there is no region field. Delay then does nothing, and Region
                // throws.
                if (clockVariables.Count > 0)
                {
                    // Only region mode with at least one clock stores all clocks in a single
                    // Region field; there are no per-clock fields.
                    regionField = stateTypeBuilder.DefineField("clockRegion", typeof(Region), FieldAttributes.Assembly);
                    // The region is registered in the field map like a variable, under the
                    // RegionVariable key. It therefore comes last in VariableNames and
                    // VariableTypes, and it needs the matching type-info entry added below.
                    stateFieldInfos.Add(Pair.Create<Automaton.Automaton, VariableSymbol>(null, RegionVariable), regionField);

                    // Global clocks appear by bare name and local clocks as "Automaton.clock", for
                    // example "x" and "A.y", joined into one quoted list.
                    string clockNames = clockVariables.Select(cvws => (cvws.Item1 == null ? string.Empty : cvws.Item1.Name + ".") + cvws.Item2.Name).Implode(", ", "clockNames: [", "\"", "\"", "]");

                    // The type info for the region is a FormattableTypeInfo of Region, built from
                    // the clock-name string above.
                    stateFieldTypeInfos.Add(Pair.Create<Automaton.Automaton, VariableSymbol>(null, RegionVariable), ilg =>
                    {
                        ilg.Emit(OpCodes.Ldstr, clockNames);
                        ilg.Emit(OpCodes.Newobj, typeof(FormattableTypeInfo<>).MakeGenericType(typeof(Region)).GetConstructor(new[] { typeof(string) }));
                    });

                    // The getter loads the field's address with Ldflda, so changes through the
                    // returned reference reach the state itself.
                    regionMethodIL.Emit(OpCodes.Ldarg_0);
                    regionMethodIL.Emit(OpCodes.Ldflda, regionField);
                    regionMethodIL.Emit(OpCodes.Ret);

                    // The region is added to CopyTo, Equals, hashing and serialization after all
                    // variable fields, so it is compared, hashed and written last.
                    CreateCopyTo(ilCopyTo, null, regionField);
                    CreateEquals(ilEquals, regionField, false);
                    CreateEquals(ilEquals2, regionField, true);
                    CreateGetHashCode(ilGetHashCode, null, ilAltGetHashCode, null, regionField);
                    CreateCopyMethod(stateTypeBuilder, typeof(Region));
                    CreateSerialize(ilSerialize, regionField);
                    CreateDeserialize(ilDeserialize, regionField);

                    // Delay and Delay(int) only forward to the same overloads on the region in
                    // place.
                    delayMethodIL.Emit(OpCodes.Ldarg_0);
                    delayMethodIL.Emit(OpCodes.Ldflda, regionField);
                    delayMethodIL.Emit(OpCodes.Call, typeof(Region).GetMethod("Delay", Type.EmptyTypes));

                    delayMethodIntIL.Emit(OpCodes.Ldarg_0);
                    delayMethodIntIL.Emit(OpCodes.Ldflda, regionField);
                    delayMethodIntIL.Emit(OpCodes.Ldarg_1);
                    delayMethodIntIL.Emit(OpCodes.Call, typeof(Region).GetMethod("Delay", new Type[] { typeof(int) }));

                }
                else
                    regionMethodIL.ThrowException(typeof(NotSupportedException));
                // The Ret instructions are emitted whether or not there are clocks. With no
                // clocks, both Delay overloads do nothing, while Region still throws.
                delayMethodIL.Emit(OpCodes.Ret);
                delayMethodIntIL.Emit(OpCodes.Ret);
                // Region mode uses integer time only, so the double overload throws.
                delayMethodDoubleIL.ThrowException(typeof(NotSupportedException));
            }
            else if (config.TimeType == ExplorationTimeType.Real)
            {
                // Delay(double d) adds d to every clock field: 'this' is loaded twice, once as the
                // target of Stfld and once to read the current value.
                foreach (Pair<Automaton.Automaton, VariableSymbol> clockVariable in clockVariables)
                {
                    FieldInfo clockField = stateFieldInfos[clockVariable];
                    // Stack after these steps: this, clock + d. The Stfld then writes the sum
                    // back.
                    delayMethodDoubleIL.Emit(OpCodes.Ldarg_0);
                    delayMethodDoubleIL.Emit(OpCodes.Ldarg_0);
                    delayMethodDoubleIL.Emit(OpCodes.Ldfld, clockField);
                    delayMethodDoubleIL.Emit(OpCodes.Ldarg_1);
                    delayMethodDoubleIL.Emit(OpCodes.Add);
                    delayMethodDoubleIL.Emit(OpCodes.Stfld, clockField);
                }

                // Each continuous variable grows by its current derivative times d. For example, a
                // value of 1 with derivative 2 and d = 0.5 becomes 2.
                foreach (Pair<Automaton.Automaton, VariableSymbol> continuousVariable in continuousVariables)
                {
                    FieldInfo clockField = stateFieldInfos[continuousVariable];
                    Label invalidLabel = delayMethodDoubleIL.DefineLabel();
                    Label doneLabel = delayMethodDoubleIL.DefineLabel();
                    delayMethodDoubleIL.Emit(OpCodes.Ldarg_0);
                    delayMethodDoubleIL.Emit(OpCodes.Ldarg_0);
                    // The derivative is looked up by the variable's position in stateFieldInfos,
                    // not by its index in clockVariableIndices.
                    delayMethodDoubleIL.Emit(OpCodes.Ldc_I4, stateFieldInfos.IndexOf(continuousVariable));
                    delayMethodDoubleIL.Emit(OpCodes.Call, getDerivativeValueMethod);
                    delayMethodDoubleIL.Emit(OpCodes.Dup);
                    delayMethodDoubleIL.Emit(OpCodes.Ldc_R8, 0.0d);
                    // Stack here: this, derivative. A zero derivative branches off, and both
                    // values are popped so the stack stays balanced. Otherwise the derivative is
                    // multiplied by d, the old value is added, and the result is stored.
                    delayMethodDoubleIL.Emit(OpCodes.Beq_S, invalidLabel);
                    delayMethodDoubleIL.Emit(OpCodes.Ldarg_1);
                    delayMethodDoubleIL.Emit(OpCodes.Mul);
                    delayMethodDoubleIL.Emit(OpCodes.Ldarg_0);
                    delayMethodDoubleIL.Emit(OpCodes.Ldfld, clockField);
                    delayMethodDoubleIL.Emit(OpCodes.Add);
                    delayMethodDoubleIL.Emit(OpCodes.Stfld, clockField);
                    delayMethodDoubleIL.Emit(OpCodes.Br_S, doneLabel);
                    delayMethodDoubleIL.MarkLabel(invalidLabel);
                    delayMethodDoubleIL.Emit(OpCodes.Pop); //Pop A
                    delayMethodDoubleIL.Emit(OpCodes.Pop); //Pop B
                    delayMethodDoubleIL.MarkLabel(doneLabel);
                }
                delayMethodDoubleIL.Emit(OpCodes.Ret); //(void)

                // Real time advances only through Delay(double). The region getter and the untimed
                // overloads throw.
                regionMethodIL.ThrowException(typeof(NotSupportedException));
                delayMethodIL.ThrowException(typeof(NotSupportedException));
                delayMethodIntIL.ThrowException(typeof(NotSupportedException));
            }
            else
            {
                // Any other time mode stops compilation here, before the types are built.
                throw new NotSupportedException();
            }
            regionPropertyBuilder.SetGetMethod(regionMethodBuilder);

            // Clock indices run from 0 in sorted order.
            for (int i1 = 0; i1 < this.clockVariables.Length; i1++) clockVariableIndices.Add(this.clockVariables[i1], i1);
            // Continuous indices follow the clocks. With 2 clocks and 3 continuous variables, the
            // continuous ones get 2, 3 and 4.
            for (int i1 = 0; i1 < this.continuousVariables.Length; i1++) continuousVariableIndices.Add(this.continuousVariables[i1], i1 + this.clockVariables.Length);

            // A one-byte private field is added when the struct would otherwise have no stored
            // variable fields and no region field.
            if (stateFields.Count == 0 && regionField == null) stateTypeBuilder.DefineField("__dummy", typeof(byte), FieldAttributes.Private);
            if (transientFields.Count == 0) transientTypeBuilder.DefineField("__dummy", typeof(byte), FieldAttributes.Private);
            // Every field's code has now been appended, so the comparison bodies end here.
            // Reaching this point returns true.
            ilEquals.Emit(OpCodes.Ldc_I4_1);
            ilEquals.Emit(OpCodes.Ret);
            ilEquals2.Emit(OpCodes.Ldc_I4_1);
            ilEquals2.Emit(OpCodes.Ret);
            if (ilEqualsProjection != null) ilEqualsProjection.Emit(OpCodes.Ldc_I4_1);
            if (ilEqualsProjection != null) ilEqualsProjection.Emit(OpCodes.Ret);
            // The hash bodies return the value built up on the stack, and the copy and
            // serialization bodies simply return.
            ilGetHashCode.Emit(OpCodes.Ret);
            if (ilGetHashCodeProjection != null) ilGetHashCodeProjection.Emit(OpCodes.Ret);
            ilAltGetHashCode.Emit(OpCodes.Ret);
            if (ilAltGetHashCodeProjection != null) ilAltGetHashCodeProjection.Emit(OpCodes.Ret);
            ilCopyTo.Emit(OpCodes.Ret);
            if (ilCopyToProjection != null) ilCopyToProjection.Emit(OpCodes.Ret);
            ilCopyToTransient.Emit(OpCodes.Ret);
            ilSerialize.Emit(OpCodes.Ret);
            ilDeserialize.Emit(OpCodes.Ret);

            CreateGetVariableValue(stateTypeBuilder);

            // Variable names and their type infos live in static read-only arrays that the static
            // constructor fills. The getters return the same arrays each time.
            FieldBuilder variableNamesField = stateTypeBuilder.DefineField("variableNames", typeof(string[]), FieldAttributes.Static | FieldAttributes.InitOnly | FieldAttributes.Private);
            PropertyBuilder variableNamesPropertyBuilder = stateTypeBuilder.DefineProperty("VariableNames", PropertyAttributes.None, typeof(string[]), null);
            MethodBuilder variableNamesMethodBuilder = stateTypeBuilder.DefineMethod("get_VariableNames", MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.SpecialName | MethodAttributes.HideBySig, typeof(string[]), Type.EmptyTypes);
            variableNamesPropertyBuilder.SetGetMethod(variableNamesMethodBuilder);
            ILGenerator variableNamesMethodIL = variableNamesMethodBuilder.GetILGenerator();
            variableNamesMethodIL.Emit(OpCodes.Ldsfld, variableNamesField);
            variableNamesMethodIL.Emit(OpCodes.Ret);

            FieldBuilder variableTypesField = stateTypeBuilder.DefineField("variableTypes", typeof(ITypeInfo[]), FieldAttributes.Static | FieldAttributes.InitOnly | FieldAttributes.Private);
            PropertyBuilder variableTypesPropertyBuilder = stateTypeBuilder.DefineProperty("VariableTypes", PropertyAttributes.None, typeof(ITypeInfo[]), null);
            MethodBuilder variableTypesMethodBuilder = stateTypeBuilder.DefineMethod("get_VariableTypes", MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.SpecialName | MethodAttributes.HideBySig, typeof(ITypeInfo[]), Type.EmptyTypes);
            variableTypesPropertyBuilder.SetGetMethod(variableTypesMethodBuilder);
            ILGenerator variableTypesMethodIL = variableTypesMethodBuilder.GetILGenerator();
            variableTypesMethodIL.Emit(OpCodes.Ldsfld, variableTypesField);
            variableTypesMethodIL.Emit(OpCodes.Ret);

            PropertyBuilder isFixedSizePropertyBuilder = stateTypeBuilder.DefineProperty("IsFixedSize", PropertyAttributes.None, typeof(bool), null);
            MethodBuilder isFixedSizeMethodBuilder = stateTypeBuilder.DefineMethod("get_IsFixedSize", MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.SpecialName | MethodAttributes.HideBySig, typeof(bool), Type.EmptyTypes);
            isFixedSizePropertyBuilder.SetGetMethod(isFixedSizeMethodBuilder);
            variableTypesMethodIL = isFixedSizeMethodBuilder.GetILGenerator();
            // IsFixedSize is emitted as a constant taken from the field loop. The generator
            // variable is reused from the VariableTypes getter.
            variableTypesMethodIL.Emit(isFixedSize ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
            variableTypesMethodIL.Emit(OpCodes.Ret);

            // This is the type's static constructor. It fills MaximumClockValues, variableNames
            // and variableTypes when the type is first used.
            ILGenerator ilInitialize = stateTypeBuilder.DefineConstructor(MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Static, CallingConventions.Standard, Type.EmptyTypes).GetILGenerator();

            if (clockVariableIndices.Count > 0)
            {
                // The array has one slot per clock, in clock-index order.
                ilInitialize.Emit(OpCodes.Ldc_I4, clockVariableIndices.Count);
                ilInitialize.Emit(OpCodes.Newarr, clockType);
                ilInitialize.Emit(OpCodes.Stsfld, maximumClockValuesField);

                foreach (Pair<Automaton.Automaton, VariableSymbol> clockWithServer in clockVariables)
                {
                    VariableSymbol sym = clockWithServer.Item2;
                    ilInitialize.Emit(OpCodes.Ldsfld, maximumClockValuesField);
                    ilInitialize.Emit(OpCodes.Ldc_I4, clockVariableIndices[sym]);

                    // A clock with no bound, or a null bound, gets the largest value of the clock
                    // type: int.MaxValue or positive infinity.
                    if (!clockBounds.ContainsKey(sym) || clockBounds[sym] == null)
                    {
                        if (typeof(int).Equals(clockType)) ilInitialize.Emit(OpCodes.Ldc_I4, int.MaxValue);
                        else ilInitialize.Emit(OpCodes.Ldc_R8, double.PositiveInfinity);
                    }
                    else
                    {
                        isCompiled = true;
                        // The bound expression is compiled into the static constructor as
                        // clock-type code. It runs with isCompiled set to true only during the
                        // call.
                        CompileExpression(clockBounds[sym], new CompilationState(ilInitialize, clockWithServer.Item1, null, ilg => { ilg.Emit(OpCodes.Ldc_I4, int.MinValue); }, null, null, null, null), clockType);
                        isCompiled = false;
                    }
                    // Stack for Stelem: array, index, bound value.
                    ilInitialize.Emit(OpCodes.Stelem, clockType);
                }
            }

            // Names follow the key order of stateFieldInfos: "Automaton.var" for local fields, and
            // the bare name for globals and unnamed automata. A location field uses
            // LocationVariableName, for example "Train.", then that name. The region entry uses
            // RegionVariable's name.
            string[] variableNames = stateFieldInfos.Keys.SelectArray(p => (p.Item1 == null ? string.Empty : (string.IsNullOrEmpty(p.Item1.Name) ? string.Empty : p.Item1.Name + ".")) + (p.Item2 == null ? LocationVariableName : p.Item2.Name));
            ilInitialize.Emit(OpCodes.Ldc_I4, variableNames.Length);
            ilInitialize.Emit(OpCodes.Newarr, typeof(string));
            ilInitialize.Emit(OpCodes.Stsfld, variableNamesField);
            for (int i1 = 0; i1 < variableNames.Length; i1++)
            {
                ilInitialize.Emit(OpCodes.Ldsfld, variableNamesField);
                ilInitialize.Emit(OpCodes.Ldc_I4, i1);
                ilInitialize.Emit(OpCodes.Ldstr, variableNames[i1]);
                ilInitialize.Emit(OpCodes.Stelem, typeof(string));
            }

            // The same key order is used, so names and type infos line up by index. A key with no
            // type-info entry makes this indexer throw.
            Action<ILGenerator>[] typeInfoProviders = stateFieldInfos.Keys.SelectArray(p => stateFieldTypeInfos[p]);
            ilInitialize.Emit(OpCodes.Ldc_I4, typeInfoProviders.Length);
            ilInitialize.Emit(OpCodes.Newarr, typeof(ITypeInfo));
            ilInitialize.Emit(OpCodes.Stsfld, variableTypesField);
            for (int i1 = 0; i1 < typeInfoProviders.Length; i1++)
            {
                ilInitialize.Emit(OpCodes.Ldsfld, variableTypesField);
                ilInitialize.Emit(OpCodes.Ldc_I4, i1);
                // Each provider leaves one ITypeInfo on the stack, between the array and index
                // pushed above and the Stelem below.
                typeInfoProviders[i1](ilInitialize);
                ilInitialize.Emit(OpCodes.Stelem, typeof(ITypeInfo));
            }

            ilInitialize.Emit(OpCodes.Ret);

            // CreateType closes both builders. Members cannot be added after this point.
            compiledStateType = stateTypeBuilder.CreateType();
            compiledTransientType = transientTypeBuilder.CreateType();

            // The network reference is dropped once the types exist; nothing later in this method
            // reads it.
            network = null;

            // The builder fields are replaced by the runtime fields of the created type. With no
            // clocks in region mode there is no clockRegion, so regionField becomes null.
            maximumClockValuesField = compiledStateType.GetField("MaximumClockValues", BindingFlags.NonPublic | BindingFlags.Static);
            regionField = compiledStateType.GetField("clockRegion", BindingFlags.NonPublic | BindingFlags.Instance);

            // Compilation is complete only here. A failure at any earlier point leaves isCompiled
            // false.
            isCompiled = true;
        }
    }
}
