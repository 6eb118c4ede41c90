/*
 * Builds, at run time with Reflection.Emit, the .NET types that hold exploration state, and maps
 * modelling-language types to the runtime types that store them. GetRuntimeType picks a storage
 * type for each value type, creating sealed DatatypeBase subclasses for user datatypes through
 * CreateCustomType. The CreateField overloads define one field at a time and add that field's
 * share of code to the equality, hashing, copy and serialization methods whose IL generators the
 * caller passes in, so those methods are emitted field by field and closed by the caller.
 * TrackFieldBounds records bounded-integer ranges per field in boundedFields, and
 * CreateGetVariableValue emits index-based accessors over stateFieldInfos.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.IO;
using System.Threading;
using System.Globalization;

using Pelrifen.Expressions;
using Pelrifen.Automaton;
using Pelrifen.Modularity;


namespace Pelrifen.Exploration.Compiled
{
    /// <summary>
    /// This class handles state representation for the compiled exploration strategy.
    /// </summary>
    public sealed partial class CompiledState
    {
        #region Private methods

        /// <summary>
        /// Ranks a field type from 1 to 9: the listed primitives get 1 to 7 in the order tested,
        /// any other value type gets 8, and reference types get 9.
        /// </summary>
        static int GetFieldTypeOrderValue(Type type)
        {
            if (typeof(byte).Equals(type)) return 1;
            if (typeof(short).Equals(type)) return 2;
            if (typeof(bool).Equals(type)) return 3;
            if (typeof(int).Equals(type)) return 4;
            if (typeof(long).Equals(type)) return 5;
            if (typeof(float).Equals(type)) return 6;
            if (typeof(double).Equals(type)) return 7;
            if (type.IsValueType) return 8;
            return 9;
        }

        /// <summary>
        /// Builds a compiled type for every datatype of the network; datatypes already built
        /// through a nested call are returned from the cache instead of being rebuilt.
        /// </summary>
        void CreateCustomTypes()
        {
            foreach (var dt in network.Datatypes)
            {
                CreateCustomType(dt);
            }
        }

        /// <summary>
        /// Memoized per datatype: on a cache hit the existing CompiledDatatype is returned and no
        /// serial is consumed. The emitted methods are opened here, extended once per member inside
        /// the loop, and closed with their final instructions only after the loop.
        /// </summary>
        private CompiledDatatype CreateCustomType(Datatype datatype)
        {
            if (customTypes.ContainsKey(datatype))
                return customTypes[datatype];

            // Atomically increment type count (This is also our poor man's serial number)
            var serial = Interlocked.Increment(ref typeCount);

            // Using the invariant culture keeps the serial digits independent of the thread's
            // culture, so type names stay predictable.
            var typeName = "CompiledAutomata.Datatype" + serial.ToString(CultureInfo.InvariantCulture);

            // Each member becomes an assembly-visible field of this type, which derives from
            // DatatypeBase and implements IBinarySerializable.
            var tb = CompiledAutomata.ModuleBuilder.DefineType(typeName, TypeAttributes.Public | TypeAttributes.Sealed, typeof(DatatypeBase));
            tb.AddInterfaceImplementation(typeof(IBinarySerializable));

            var ciDefaultImplicitConstructor = tb.DefineDefaultConstructor(MethodAttributes.Public);

            var mbEquals = tb.DefineMethod("Equals", MethodAttributes.Public, typeof(bool), new Type[] { tb });
            var mbEqualsIL = mbEquals.GetILGenerator();
            var mbEqualsEndLabel = mbEqualsIL.DefineLabel();

            // If both operands are the same reference, the code jumps straight to the end label,
            // which returns true. The per-field comparison code that CreateField emits is placed
            // between this branch and that label.
            mbEqualsIL.Emit(OpCodes.Ldarg_0);
            mbEqualsIL.Emit(OpCodes.Ldarg_1);
            mbEqualsIL.Emit(OpCodes.Beq, mbEqualsEndLabel);

            // This should not really ever be needed
            var mbGetHashCode = tb.DefineMethod("GetHashCode",
                MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual,
                typeof(int), Type.EmptyTypes);
            var mbGetHashCodeIL = mbGetHashCode.GetILGenerator();

            // Seeding with the serial makes the constants repeatable for a given serial. The first
            // draw seeds GetHashCode and the second seeds GetAlternativeHashCode, so the two
            // hashes start from different constants.
            var rnd = new Random(serial);
            // This constant is pushed before any field code; the per-field hashing code that
            // CreateField appends then works from it.
            mbGetHashCodeIL.Emit(OpCodes.Ldc_I4, rnd.Next(Int32.MinValue, Int32.MaxValue));

            var mbGetAlternativeHashCode = tb.DefineMethod("GetAlternativeHashCode",
                MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual,
                typeof(int), Type.EmptyTypes);
            var mbGetAlternativeHashCodeIL = mbGetAlternativeHashCode.GetILGenerator();
            mbGetAlternativeHashCodeIL.Emit(OpCodes.Ldc_I4, rnd.Next(Int32.MinValue, Int32.MaxValue));

            var mbClone = tb.DefineMethod("Clone", MethodAttributes.Public, tb, Type.EmptyTypes);
            var mbCloneIL = mbClone.GetILGenerator();
            // Local 0 holds the new instance; each member's copy code moves a field from this into
            // local 0, and the method returns it after the loop.
            mbCloneIL.DeclareLocal(tb);
            mbCloneIL.Emit(OpCodes.Newobj, ciDefaultImplicitConstructor);
            mbCloneIL.Emit(OpCodes.Stloc_0);

            var mbMarkAsShared = tb.DefineMethod("MarkAsShared",
                MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual,
                typeof(void), Type.EmptyTypes);
            var markAsSharedMethodIL = mbMarkAsShared.GetILGenerator();

            var mbSerialize = tb.DefineMethod("Serialize",
                MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual,
                typeof(void), new[] { typeof(BinaryWriter) });
            var mbSerializeIL = mbSerialize.GetILGenerator();

            var mbDeserialize = tb.DefineMethod("Deserialize",
                MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual,
                typeof(void), new[] { typeof(BinaryReader) });
            var mbDeserializeIL = mbDeserialize.GetILGenerator();


            // The entry is cached before the members are processed, so a nested lookup of this
            // same datatype finds this entry rather than defining a second type.
            var ct = new CompiledDatatype(datatype, tb, mbEquals, mbClone, mbMarkAsShared);
            customTypes.Add(datatype, ct);

            // Generated field names are unique per member, even when member names collide with one
            // another.
            var fieldNameGenerator = new UniqueNames<NamedMember>();

            // Create fields for members
            foreach (var member in datatype.Members)
            {
                // Cannot do more analysis of the field type here because
                // the nested datatypes are not fully defined yet.
                var fieldName = fieldNameGenerator.GetName(member, member.Name);

                // Passing true builds nested datatypes on demand. Mapped onto the Type overload's
                // parameters, mbEqualsIL is the reference-equality generator, the hash generators
                // are the plain ones, and projections is null. Copy, serialize and deserialize
                // receive null here because they are emitted separately below.
                var ft = CreateField(tb, GetRuntimeType(member.Type, true), fieldName, null, mbEqualsIL, null,
                    mbGetHashCodeIL, null, mbGetAlternativeHashCodeIL, null, null, null, null, null, null, true, true);

                TrackFieldBounds(ft.Item1, member.Type);

                var mi = ft.Item1;
                var fieldType = mi.FieldType;

                // The entry is keyed by the member's own name, not the generated field name, and
                // holds the FieldBuilder until the type is created.
                ct.FieldInfos.Add(member.Name, mi);

                // Source is this (argument 0) and target is the new instance in local 0.
                CreateCopyTo(mbCloneIL, null, mi, (ilg) =>
                {

                    ilg.Emit(OpCodes.Ldarg_0);
                }, (ilg) =>
                {

                    ilg.Emit(OpCodes.Ldloc_0);
                });

                GenerateMarkAsShared(markAsSharedMethodIL, fieldType, null, (ilg) =>
                {

                    // The field's address, not its value, is loaded, so the generated code can act
                    // on the field in place.
                    markAsSharedMethodIL.Emit(OpCodes.Ldarg_0);
                    markAsSharedMethodIL.Emit(OpCodes.Ldflda, mi);

                });

                CreateSerialize(mbSerializeIL, mi);
                CreateDeserialize(mbDeserializeIL, mi);

            }


            // Reached either by the reference-equality branch or by falling through all field
            // comparisons; it pushes 1 and returns.
            mbEqualsIL.MarkLabel(mbEqualsEndLabel);
            mbEqualsIL.Emit(OpCodes.Ldc_I4_1);
            mbEqualsIL.Emit(OpCodes.Ret);

            mbGetHashCodeIL.Emit(OpCodes.Ret);

            mbGetAlternativeHashCodeIL.Emit(OpCodes.Ret);

            mbCloneIL.Emit(OpCodes.Ldloc_0);
            mbCloneIL.Emit(OpCodes.Ret);

            markAsSharedMethodIL.Emit(OpCodes.Ret);

            mbSerializeIL.Emit(OpCodes.Ret);

            mbDeserializeIL.Emit(OpCodes.Ret);

            // Every method body must be closed with its ret before CreateType, because the type
            // cannot change after this call.
            Type compiledType = tb.CreateType();

            ct.CompiledType = compiledType;
            // FieldBuilder objects are replaced with the created type's real FieldInfo, looked up
            // by generated name. Copying the keys to a list first lets the loop assign through the
            // indexer while it iterates.
            foreach (var key in ct.FieldInfos.Keys.ToList())
            {
                ct.FieldInfos[key] = compiledType.GetField(ct.FieldInfos[key].Name,
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            }

            return ct;
        }

        /// <summary>
        /// Linear search over the cached datatypes; First throws InvalidOperationException when no
        /// compiled type equals t.
        /// </summary>
        private CompiledDatatype LookupCustomType(Type t)
        {
            return customTypes.Values.First(cdt => cdt.CompiledType.Equals(t));
        }

        /// <summary>
        /// Uses the cache indexer, so the datatype must already have been built by
        /// CreateCustomType.
        /// </summary>
        internal CompiledDatatype GetCompiledDatatype(Datatype datatype)
        {
            return customTypes[datatype];
        }


        /// <summary>
        /// Emits ldtoken plus Type.GetTypeFromHandle, then passes that Type to
        /// RuntimeLibrary.GetTypeInfo, leaving GetTypeInfo's result on the evaluation stack.
        /// </summary>
        private void EmitGetTypeInfo(Type type, ILGenerator ilgen)
        {
            ilgen.Emit(OpCodes.Ldtoken, type);
            ilgen.Emit(OpCodes.Call, typeof(Type).GetMethod("GetTypeFromHandle", new Type[] { typeof(RuntimeTypeHandle) }));
            ilgen.Emit(OpCodes.Call, typeof(RuntimeLibrary).GetMethod("GetTypeInfo", BindingFlags.Static | BindingFlags.Public));
        }

        /// <summary>
        /// Both bounds must fit the chosen type. Bounds 0..300 give short because 300 exceeds 255,
        /// -1..10 give short because byte is unsigned, and 0..70000 give int.
        /// </summary>
        static Type GetSmallestIntegerType(long lowerBound, long upperBound)
        {
            if (lowerBound >= Byte.MinValue && upperBound <= Byte.MaxValue)
                return typeof(byte);
            if (lowerBound >= Int16.MinValue && upperBound <= Int16.MaxValue)
                return typeof(short);
            if (lowerBound >= Int32.MinValue && upperBound <= Int32.MaxValue)
                return typeof(int);
            return typeof(long);
        }



        /// <summary>
        /// Records the range of a bounded integer field in boundedFields, along with the number of
        /// array levels wrapped around it. For an array of arrays of a bounded integer, the
        /// recursion reaches the element type with arrayLevel 2 and records it against the same
        /// field. Types that are not bounded integers record nothing.
        /// </summary>
        private void TrackFieldBounds(FieldInfo fieldInfo, ValueSymbolType type, int arrayLevel = 0)
        {
            // Recurse into arrays
            ArrayType arrayType = type as ArrayType;
            if (arrayType != null)
            {
                TrackFieldBounds(fieldInfo, arrayType.ElementType, arrayLevel + 1);
                return;
            }

            BoundedType boundedType = type as BoundedType;
            if (boundedType != null)
            {

                // We only care about bounded integers.
                if (IntegerType.Instance.IsAssignableFrom(boundedType))
                {
                    // Extract actual bounds
                    long? lowerBound;
                    // A missing bound stays null, meaning unbounded on that side.
                    lowerBound = null;
                    if (boundedType.LowerBound != null)
                    {
                        NumericValue lb = boundedType.LowerBound as NumericValue;
                        if (lb == null)
                        {
                            // A bound that did not reduce to a numeric value cannot size the
                            // field, so an error is raised at the bound's source location.
                            throw new ErrorException(String.Empty, "Could not determine the value of the lower bound of a bounded integer type.", boundedType.LowerBound.Location);
                        }
                        // The cast truncates toward zero. A lower bound of 2.5 becomes 2 and is
                        // raised to 3, while -2.5 becomes -2, which is already its ceiling. The
                        // checked addition throws OverflowException instead of wrapping.
                        lowerBound = (long)lb.Value;
                        if (!lb.Value.IsInteger && lb.Value > 0)
                        {
                            // Truncation rounded a positive fractional bound down, so round it up
                            lowerBound = checked(lowerBound.Value + 1);
                        }

                    }

                    long? upperBound;
                    upperBound = null;
                    if (boundedType.UpperBound != null)
                    {
                        NumericValue ub = boundedType.UpperBound as NumericValue;
                        if (ub == null)
                        {
                            throw new ErrorException(String.Empty, "Could not determine the value of the upper bound of a bounded integer type.", boundedType.UpperBound.Location);
                        }
                        // An upper bound of 3.7 truncates to 3, already its floor, while -3.7
                        // truncates to -3 and is lowered to -4.
                        upperBound = (long)ub.Value;
                        if (!ub.Value.IsInteger && ub.Value < 0)
                        {
                            // Truncation rounded a negative fractional bound up, so round it down
                            upperBound = checked(upperBound.Value - 1);
                        }
                    }

                    // Stored as (lower, upper, arrayLevel), where either bound may be null.
                    boundedFields.Add(fieldInfo, Triple.Create(lowerBound, upperBound, arrayLevel));

                }
            }
        }


        /// <summary>
        /// Returns the .NET type that will represent the given pelrifen type.
        /// </summary>
        /// <param name="type">The pelrifen type to represent.</param>
        /// <returns>The .NET runtime type that represents the pelrifen type.</returns>
        public Type GetRuntimeType(ValueSymbolType type, bool createCustomTypes = false)
        {
            // Special case all bounded types first
            var boundedType = type as BoundedType;
            // A bounded integer gets the smallest integer type only when both bounds are integral
            // numeric values, so 0..10 gives byte. A fractional or non-numeric bound falls through
            // to the default integer type below.
            if (boundedType != null)
            {
                if (IntegerType.Instance.IsAssignableFrom(boundedType))
                {
                    var lb = boundedType.LowerBound as NumericValue;
                    if (lb != null && lb.Value.IsInteger)
                    {
                        var ub = boundedType.UpperBound as NumericValue;
                        if (ub != null && ub.Value.IsInteger)
                        {
                            return GetSmallestIntegerType((long)lb.Value, (long)ub.Value);
                        }
                    }
                }
            }



            // Then resolve by base type
            if (IntegerType.Instance.IsAssignableFrom(type))
            {
                // Unbounded integers, and bounded ones not sized above, use the configured default
                // integer type.
                return config.DefaultIntegerType;
            }
            else if (RealType.Instance.IsAssignableFrom(type))
            {
                return typeof(double);
            }
            else if (BooleanType.Instance.IsAssignableFrom(type))
            {
                return typeof(bool);
            }

            // Array types
            var arrayType = type as ArrayType;
            // Arrays are stored as a wrapped .NET array of the element's runtime type, so an array
            // of booleans becomes StateObjectWrapper<bool[]>. Nested arrays recurse.
            if (arrayType != null)
            {
                // Create an array type of the element's runtime type
                Type elementType = GetRuntimeType(arrayType.ElementType, createCustomTypes).MakeArrayType();

                // Wrap the array type in the StateObjectWrapper class.
                return typeof(StateObjectWrapper<>).MakeGenericType(elementType);
            }

            var datatype = type as Datatype;
            if (datatype != null)
            {
                // With createCustomTypes false, the datatype must already be in the cache, or the
                // indexer fails.
                var compiledType = createCustomTypes ? CreateCustomType(datatype) : customTypes[datatype];
                return typeof(StateObjectWrapper<>).MakeGenericType(compiledType.CompiledType);
            }

            var optionType = type as OptionType;
            if (optionType != null)
            {
                // An option type becomes MutableNullable of its element's runtime type, which is
                // resolved recursively with the same createCustomTypes flag.
                var et = GetRuntimeType(optionType.ElementType, createCustomTypes);
                return typeof(MutableNullable<>).MakeGenericType(et);
            }

            // Reached by any type not matched above.
            throw new NotImplementedException();

        }

        /// <summary>
        /// A null symbol stands for an automaton location field, sized to hold indices
        /// 0..Locations.Length-1. For example, 200 locations give byte and 300 give short. Math.Max
        /// keeps an automaton with no locations at the range 0..0.
        /// </summary>
        private Type GetFieldType(Automaton.Automaton automaton, VariableSymbol sym)
        {
            if (sym == null)
            {
                return GetSmallestIntegerType(0, Math.Max(0, (automaton.Locations.Length - 1)));
            }
            return GetRuntimeType(sym.Type);
        }

        private Pair<FieldInfo, Action<ILGenerator>> CreateField(TypeBuilder tb, Automaton.Automaton automaton, VariableSymbol sym, string fieldName,
            ILGenerator equalsMethodIL, ILGenerator refEqualsMethodIL, ILGenerator refEqualsProjMethodIL,
            ILGenerator getHashCodeMethodIL, ILGenerator getHashCodeProjMethodIL,
            ILGenerator getAltHashCodeMethodIL, ILGenerator getAltHashCodeProjMethodIL,
            ILGenerator copyToMethodIL, ILGenerator copyToProjMethodIL, ILGenerator serializeMethodIL, ILGenerator deserializeMethodIL,
            bool createCopyMethod = true, bool createTypeInfo = true)
        {
            // Projections stay null when there are no projections or when the symbol is transient.
            int[] projections = null;

            if (automataProjections != null)
            {
                if (sym == null || !sym.IsTransient)
                {
                    // For a location field (sym null), this collects the indices of
                    // automataProjections whose set contains the automaton; otherwise it collects
                    // the indices of variableProjections whose set contains the symbol. For
                    // example, an automaton found in entries 0 and 2 of three gets projections [0,
                    // 2].
                    projections = (sym == null ? automataProjections.Select((sha, k) => k) :
                        Enumerable.Range(0, variableProjections.Length)).Where((k) =>
                            (sym == null ? automataProjections[k].Contains(automaton) :
                                variableProjections[k].Contains(sym))).ToArray();
                }
            }

            var fieldType = GetFieldType(automaton, sym);

            var fieldInfo = CreateField(tb, fieldType, fieldName, equalsMethodIL, refEqualsMethodIL, refEqualsProjMethodIL,
                getHashCodeMethodIL, getHashCodeProjMethodIL, getAltHashCodeMethodIL, getAltHashCodeProjMethodIL, copyToMethodIL,
                copyToProjMethodIL,  serializeMethodIL, deserializeMethodIL, projections, createCopyMethod, createTypeInfo);

            // Location fields have no declared type, so only real symbols have bounds tracked.
            if (sym != null)
            {
                TrackFieldBounds(fieldInfo.Item1, sym.Type);
            }

            return fieldInfo;
        }

        /// <summary>
        /// Returns true if this is a fixed-size type, which can always be flattened in an array.
        /// </summary>
        bool IsFixedSize(ValueSymbolType type)
        {
            // All built-in types are fixed-size
            if (type.IsBuiltInType) return true;

            // And just looks at the base
            var bt = type as BoundedType;
            // A bounded type is fixed-size exactly when its base type is, so a bounded integer
            // follows its built-in integer base.
            if (bt != null)
            {
                return IsFixedSize(bt.BaseType);
            }

            // Option types look at their element type; no other types are fixed-size
            var ot = type as OptionType;
            // Arrays and datatypes fall through to false, while an option over a bounded integer
            // is fixed-size.
            return ot != null && IsFixedSize(ot.ElementType);
        }

        /// <summary>
        /// Each non-null IL generator receives this field's share of the matching method, and null
        /// generators are skipped. The projection variants use the projections array to include the
        /// field only in the projections it belongs to.
        /// </summary>
        private Pair<FieldInfo, Action<ILGenerator>> CreateField(TypeBuilder tb, Type fieldType, string fieldName,
            ILGenerator equalsMethodIL, ILGenerator refEqualsMethodIL, ILGenerator refEqualsProjMethodIL,
            ILGenerator getHashCodeMethodIL, ILGenerator getHashCodeProjMethodIL,
            ILGenerator getAltHashCodeMethodIL, ILGenerator getAltHashCodeProjMethodIL,
            ILGenerator copyToMethodIL, ILGenerator copyToProjMethodIL, ILGenerator serializeMethodIL, ILGenerator deserializeMethodIL,
            int[] projections, bool createCopyMethod = true, bool createTypeInfo = true)
        {
            FieldBuilder fb;
            fb = tb.DefineField(fieldName, fieldType, FieldAttributes.Assembly);

            // The closure captures fieldType so callers can emit the type-info lookup later; it is
            // null when createTypeInfo is false.
            Action<ILGenerator> emitTypeInfo =
                createTypeInfo ? (ilg) => EmitGetTypeInfo(fieldType, ilg) : (Action<ILGenerator>) null;

            if (copyToMethodIL != null)
            {
                CreateCopyTo(copyToMethodIL, copyToProjMethodIL, fb, projections);
            }

            if (equalsMethodIL != null)
            {
                CreateEquals(equalsMethodIL, fb);
            }

            if (refEqualsMethodIL != null)
            {
                CreateEquals(refEqualsMethodIL, fb, true);
            }

            if (refEqualsProjMethodIL != null)
            {
                CreateEquals(refEqualsProjMethodIL, fb, true, projections);
            }

            // All four hash generators go to one CreateGetHashCode call, made when at least one of
            // them is present.
            if (getHashCodeMethodIL != null || getHashCodeProjMethodIL != null ||
                getAltHashCodeMethodIL != null || getAltHashCodeProjMethodIL != null)
            {
                CreateGetHashCode(getHashCodeMethodIL, getHashCodeProjMethodIL, getAltHashCodeMethodIL,
                    getAltHashCodeProjMethodIL, fb, projections);
            }

            if (serializeMethodIL != null)
            {
                CreateSerialize(serializeMethodIL, fb);
            }

            if (deserializeMethodIL != null)
            {
                CreateDeserialize(deserializeMethodIL, fb);
            }

            if (createCopyMethod)
            {
                CreateCopyMethod(tb, fieldType);
            }

            // Returns the field as FieldInfo, so callers keep a FieldBuilder until the type is
            // created, together with the optional type-info emitter.
            return Pair.Create<FieldInfo, Action<ILGenerator>>(fb, emitTypeInfo);
        }
        #endregion

        /// <summary>
        /// Emits four accessors that take a variable index: an object-returning one and bool, int
        /// and double variants. Each one is a jump table over localVariables whose cases load one
        /// variable from this and return it.
        /// </summary>
        private void CreateGetVariableValue(TypeBuilder tb)
        {
            // Collect all variables
            var localVariables = stateFieldInfos.Keys.ToArray();

            var mbGetVariableValue = tb.DefineMethod("GetVariableValue",
                MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual,
                typeof(object), new Type[] { typeof(int) });

            var mbGetVariableValueIL = mbGetVariableValue.GetILGenerator();
            mbGetVariableValueIL.Emit(OpCodes.Ldarg_1);

            CompilerHelper.CreateJumpTable(mbGetVariableValueIL, localVariables.Length, (i) =>
            {
                // Have local variable
                var decl = localVariables[i].Item2;

                Type stackVarType;
                // The region variable is checked by reference and loaded through
                // GenerateLoadRegion, which leaves a Region on the stack.
                if (Object.ReferenceEquals(decl, RegionVariable))
                {
                    // Load the region
                    GenerateLoadRegion(mbGetVariableValueIL, _ =>
                    {
                        _.Emit(OpCodes.Ldarg_0);
                    }, false);
                    stackVarType = typeof(Region);

                }
                else
                {

                // Load field
                    stackVarType = GenerateStateOrTransientVariableLoad(decl, mbGetVariableValueIL, localVariables[i].Item1, _ =>
                    {
                        _.Emit(OpCodes.Ldarg_0);
                    }, true, false, false);
                }

                // Value types are boxed because this method returns object.
                if (stackVarType.IsValueType)
                {
                    mbGetVariableValueIL.Emit(OpCodes.Box, stackVarType);
                }
                // Done
                mbGetVariableValueIL.Emit(OpCodes.Ret);
            }, null);

            // Add specialized versions, returning concrete types where possible.
            mbGetVariableValue = tb.DefineMethod("GetBooleanVariableValue",
                MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual,
                typeof(bool), new Type[] { typeof(int) });

            mbGetVariableValueIL = mbGetVariableValue.GetILGenerator();
            mbGetVariableValueIL.Emit(OpCodes.Ldarg_1);
            CompilerHelper.CreateJumpTable(mbGetVariableValueIL, localVariables.Length, (i) =>
            {
                // Have local variable
                var decl = localVariables[i].Item2;
                // Entries with a null declaration, the region, and any non-boolean variable throw
                // InvalidCastException when selected.
                if (decl == null || decl == RegionVariable || !BooleanType.Instance.IsAssignableFrom(decl.Type))
                {
                    mbGetVariableValueIL.ThrowException(typeof(InvalidCastException));
                    return;
                }


                // Load field
                var stackVarType = GenerateStateOrTransientVariableLoad(decl, mbGetVariableValueIL, localVariables[i].Item1, _ =>
                {
                    _.Emit(OpCodes.Ldarg_0);
                }, true, false, false);

                mbGetVariableValueIL.Emit(OpCodes.Ret);
            }, null);

            // Add specialized versions, returning concrete types where possible.
            mbGetVariableValue = tb.DefineMethod("GetIntegerVariableValue",
                MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual,
                typeof(int), new Type[] { typeof(int) });

            mbGetVariableValueIL = mbGetVariableValue.GetILGenerator();
            mbGetVariableValueIL.Emit(OpCodes.Ldarg_1);
            CompilerHelper.CreateJumpTable(mbGetVariableValueIL, localVariables.Length, (i) =>
            {
                // Have local variable
                var decl = localVariables[i].Item2;
                // Null-declaration entries, booleans and integers pass; the region and other types
                // throw InvalidCastException.
                if (decl == RegionVariable 
                    || (decl != null && !BooleanType.Instance.IsAssignableFrom(decl.Type)
                    && !IntegerType.Instance.IsAssignableFrom(decl.Type)))
                {
                    mbGetVariableValueIL.ThrowException(typeof(InvalidCastException));
                    return;
                }


                // Load field
                var stackVarType = ExpandStackType(GenerateStateOrTransientVariableLoad(decl, mbGetVariableValueIL, localVariables[i].Item1, _ =>
                {
                    _.Emit(OpCodes.Ldarg_0);
                }, true, false, false));
                mbGetVariableValueIL.Emit(OpCodes.Ret);
            }, null);

            mbGetVariableValue = tb.DefineMethod("GetRealVariableValue",
                MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual,
                typeof(double), new Type[] { typeof(int) });

            mbGetVariableValueIL = mbGetVariableValue.GetILGenerator();
            mbGetVariableValueIL.Emit(OpCodes.Ldarg_1);
            CompilerHelper.CreateJumpTable(mbGetVariableValueIL, localVariables.Length, (i) =>
            {
                // Have local variable
                var decl = localVariables[i].Item2;
                // Accepts the same null-declaration entries and booleans as the integer variant,
                // plus reals instead of integers.
                if (decl == RegionVariable || (decl != null && !BooleanType.Instance.IsAssignableFrom(decl.Type)
                        && !RealType.Instance.IsAssignableFrom(decl.Type)))
                {
                    mbGetVariableValueIL.ThrowException(typeof(InvalidCastException));
                    return;
                }


                // Load field
                var stackVarType = ExpandStackType(GenerateStateOrTransientVariableLoad(decl, mbGetVariableValueIL, localVariables[i].Item1, _ =>
                {
                    _.Emit(OpCodes.Ldarg_0);
                }, true, false, false));

                // Boolean and int values are widened to double before returning, so true is
                // returned as 1.0.
                if (typeof(Boolean).Equals(stackVarType) || typeof(int).Equals(stackVarType))
                {
                    mbGetVariableValueIL.Emit(OpCodes.Conv_R8);
                }
                mbGetVariableValueIL.Emit(OpCodes.Ret);
            }, null);
        }

    }
}
