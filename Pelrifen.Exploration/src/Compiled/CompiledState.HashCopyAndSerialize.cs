/*
 * Emits IL for the per-field parts of a compiled state class: hash combining (with optional
 * matching C# text), copying between state objects, flagging shared wrapped objects, cloning
 * wrapped objects, and binary serialization. A copy assigns the field and then flags both the
 * source and target wrappers as shared. The generated CopyWrappedObject methods give a wrapper its
 * own clone and clear that flag, and copyMethods memoizes them per type. For each field type,
 * serialization chooses a BinarySerializable array helper, a matching BinaryWriter or BinaryReader
 * method, or a boxed object fallback. The last region resolves field infos and indices for
 * variables, trying scoped keys before unscoped ones, and hands expressions to the expression
 * compilers once isCompiled is set.
 */
#pragma warning disable 1591

using Pelrifen.Automaton;
using Pelrifen.Exploration.Formulas;
using Pelrifen.Expressions;
using Pelrifen.Serialization;
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace Pelrifen.Exploration.Compiled;

using Automaton = Pelrifen.Automaton.Automaton;
using Expression = Pelrifen.Expressions.Expression;
using Location = Pelrifen.Automaton.Location;

public sealed partial class CompiledState {

    #region CreateGetHashCode
    /// <summary>
    /// Appends one field to a running hash in up to four IL streams; each stack must already hold
    /// the current hash, and the new hash is left there. Normal streams compute value*486187739 + h
    /// and alternative ones value*33 ^ h. Example with value 2 and an int field holding 5: normal
    /// gives 972375483, alternative gives 66 ^ 5 = 71. Mul wraps on overflow, and the projection
    /// streams are skipped when null.
    /// </summary>
    private static void CreateSimpleGetHashCode(HashCodeMethods hc, Type fieldType, Action<HashCodeMethods, bool> loadField) {
        // The text writers receive the same arithmetic as C# statements, and a semicolon is
        // written after the field's hash term.
        if (hc.HasTexts) {
            hc.NormalText.WriteLine("value *= 486187739;");
            hc.NormalText.Write("value += ");
            hc.AlternativeText.WriteLine("value *= 33;");
            hc.AlternativeText.Write("value ^= ");
            if (hc.HasProjectionTexts) {
                hc.ProjectionText.WriteLine("value *= 486187739;");
                hc.ProjectionText.Write("value += ");
                hc.AlternativeProjectionText.WriteLine("value *= 33;");
                hc.AlternativeProjectionText.Write("value ^= ");
            }
        }

        hc.NormalImpl.Emit(OpCodes.Ldc_I4, 486187739);
        hc.ProjectionImpl?.Emit(OpCodes.Ldc_I4, 486187739);
        hc.AlternativeImpl.Emit(OpCodes.Ldc_I4_S, (byte)33);
        hc.AlternativeProjectionImpl?.Emit(OpCodes.Ldc_I4_S, (byte)33);

        hc.NormalImpl.Emit(OpCodes.Mul);
        hc.ProjectionImpl?.Emit(OpCodes.Mul);
        hc.AlternativeImpl.Emit(OpCodes.Mul);
        hc.AlternativeProjectionImpl?.Emit(OpCodes.Mul);

        // Values that sit on the evaluation stack as a 32-bit int, and bools, serve as their own
        // hash, so no call is emitted.
        if (ExpressionCompiler.IsInt32StackType(fieldType) || typeof(bool).Equals(fieldType)) {
            loadField(hc, false);
        }
        else if (fieldType.BaseType.Equals(typeof(DatatypeBase))) {
            loadField(hc, false);
            if (hc.HasTexts) {
                hc.NormalText         .Write(".GetHashCode()");
                hc.AlternativeText    .Write(".GetAlternativeHashCode()");
                if (hc.HasProjectionTexts) {
                    hc.ProjectionText         .Write(".GetHashCode()");
                    hc.AlternativeProjectionText.Write(".GetAlternativeHashCode()");
                }
            }
            hc.NormalImpl.        Emit(OpCodes.Callvirt, fieldType.BaseType.GetMethod("GetHashCode"           , System.Type.EmptyTypes));
            hc.ProjectionImpl?.   Emit(OpCodes.Callvirt, fieldType.BaseType.GetMethod("GetHashCode"           , System.Type.EmptyTypes));
            hc.AlternativeImpl.   Emit(OpCodes.Callvirt, fieldType.BaseType.GetMethod("GetAlternativeHashCode", System.Type.EmptyTypes));
            hc.AlternativeProjectionImpl?.Emit(OpCodes.Callvirt, fieldType.BaseType.GetMethod("GetAlternativeHashCode", System.Type.EmptyTypes));
        }
        else {
            // Passing IsValueType requests the field's address for structs, because a non-virtual
            // Call of an instance method on a value type needs a reference to the receiver. Every
            // stream here, alternative ones included, uses the type's own GetHashCode.
            loadField(hc, fieldType.IsValueType);
            hc.AllTexts?.Write(".GetHashCode()");
            hc.NormalImpl.        Emit(OpCodes.Call, GetMethod(fieldType, "GetHashCode", System.Type.EmptyTypes));
            hc.ProjectionImpl?.   Emit(OpCodes.Call, GetMethod(fieldType, "GetHashCode", System.Type.EmptyTypes));
            hc.AlternativeImpl.   Emit(OpCodes.Call, GetMethod(fieldType, "GetHashCode", System.Type.EmptyTypes));
            hc.AlternativeProjectionImpl?.Emit(OpCodes.Call, GetMethod(fieldType, "GetHashCode", System.Type.EmptyTypes));
        }

        // Add for the normal hashes and Xor for the alternative ones complete the combine that the
        // Mul above began.
        hc.NormalImpl.        Emit(OpCodes.Add);
        hc.ProjectionImpl?.   Emit(OpCodes.Add);
        hc.AlternativeImpl.   Emit(OpCodes.Xor);
        hc.AlternativeProjectionImpl?.Emit(OpCodes.Xor);

        hc.AllTexts?.WriteLine(';');

    }
    #endregion

    #region CreateCopyTo

    /// <summary>
    /// Adds the necessary steps to copy the specified field from the StateObject referenced by the ARG0 to the StateObject referenced by the ARG1.  If PROJECTIONS is not null, and this is a projected state variable,
    /// the projections of source and target are shared (i.e., no copying is performed).
    /// </summary>
    private void CreateCopyTo(ILGenerator ilgenStd, ILGenerator ilgenProj, FieldInfo fieldInfo, int[] projections) {
        // ls marks the end of the copy in the projected generator, so projection indices that are
        // not listed can jump past the copy.
        Label? ls = null;
        // When projections is null, the field is copied unconditionally in both generators, or
        // only in the standard one if ilgenProj is null. An empty array drops the projected
        // generator, so only the standard method copies the field.
        if (projections != null) {
            if (projections.Length == 0) {
                ilgenProj = null;
            } else {
                ls = ilgenProj.DefineLabel();
                // With a single entry, the copy runs only when argument 2 equals that projection
                // index.
                if (projections.Length == 1) {
                    ilgenProj.Emit(OpCodes.Ldarg_2);
                    ilgenProj.Emit(OpCodes.Ldc_I4, projections[0]);
                    ilgenProj.Emit(OpCodes.Ceq);
                    ilgenProj.Emit(OpCodes.Brfalse, ls.Value);
                } else {
                    // With several entries, any match jumps to l0 and runs the copy, and otherwise
                    // control branches past it. Example with projections {3, 5}: an argument 2 of
                    // 5 takes the second Beq, while 4 matches neither and skips the copy.
                    Label l0 = ilgenProj.DefineLabel();
                    foreach (int p in projections) {
                        ilgenProj.Emit(OpCodes.Ldarg_2);
                        ilgenProj.Emit(OpCodes.Ldc_I4, p);
                        ilgenProj.Emit(OpCodes.Beq, l0);
                    }

                    ilgenProj.Emit(OpCodes.Br, ls.Value);
                    ilgenProj.MarkLabel(l0);
                }
            }
        }

        // Argument 0 is the source state object and argument 1 is the target.
        CreateCopyTo(ilgenStd, ilgenProj, fieldInfo, (ilg) => ilg.Emit(OpCodes.Ldarg_0), (ilg) => ilg.Emit(OpCodes.Ldarg_1));
        if (ls.HasValue) {
            ilgenProj.MarkLabel(ls.Value);
        }
    }

    /// <summary>
    /// Emits the copy of one field into the standard generator and, when it is not null, into the
    /// projected one. The callbacks push the source and target objects.
    /// </summary>
    private void CreateCopyTo(ILGenerator ilgenStd, ILGenerator ilgenProj, FieldInfo fieldInfo, Action<ILGenerator> loadSource, Action<ILGenerator> loadTarget) {
        // Region fields are copied through Region.CopyTo with the addresses of both fields, and
        // only in the standard generator; the projected generator emits nothing for them.
        if (typeof(Region).Equals(fieldInfo.FieldType)) {
            // custom copying
            
            loadSource(ilgenStd);
            ilgenStd.Emit(OpCodes.Ldflda, fieldInfo);
            loadTarget(ilgenStd);
            ilgenStd.Emit(OpCodes.Ldflda, fieldInfo);

            ilgenStd.Emit(OpCodes.Call, typeof(Region).GetMethod("CopyTo"));
            
        }
        else {

            // The push order of target, then source, then Ldfld leaves target and value on the
            // stack in the order Stfld needs.
            loadTarget(ilgenStd);
            if (ilgenProj != null) {
                loadTarget(ilgenProj);
            }

            loadSource(ilgenStd);
            if (ilgenProj != null) {
                loadSource(ilgenProj);
            }

            ilgenStd.Emit(OpCodes.Ldfld, fieldInfo);
            if (ilgenProj != null) {
                ilgenProj.Emit(OpCodes.Ldfld, fieldInfo);
            }

            ilgenStd.Emit(OpCodes.Stfld, fieldInfo);
            if (ilgenProj != null) {
                ilgenProj.Emit(OpCodes.Stfld, fieldInfo);
            }

            // After the assignment both objects hold the same wrapped reference, so both wrappers
            // are flagged shared. The callbacks push field addresses because IsShared is stored
            // into the wrapper in place.
            GenerateMarkAsShared(ilgenStd, fieldInfo.FieldType, (ilg) => { loadSource(ilg); ilg.Emit(OpCodes.Ldflda, fieldInfo); }, (ilg) => { loadTarget(ilg); ilg.Emit(OpCodes.Ldflda, fieldInfo); });
            if (ilgenProj != null) {
                GenerateMarkAsShared(ilgenProj, fieldInfo.FieldType, (ilg) => { loadSource(ilg); ilg.Emit(OpCodes.Ldflda, fieldInfo); }, (ilg) => { loadTarget(ilg); ilg.Emit(OpCodes.Ldflda, fieldInfo); });
            }
        }
    }

    // Assumes that a stack has been set up in which the node getter to find the target object has the address loaded (aka ldflda), 
    // and the object is of type StateObjectWrapper<T>.  Messes with the stack.
    private void GenerateMarkAsShared(ILGenerator ilgen, Type fieldType, Action<ILGenerator> loadSourceAddress, Action<ILGenerator> loadTargetAddress) {
        // This is set as a side effect of the type test below; for a StateObjectWrapper definition
        // the && short-circuits and it stays false.
        bool isMutableNullable = false;

        // Only StateObjectWrapper<> and MutableNullable<> are handled; for any other type nothing
        // is emitted.
        if (!fieldType.IsGenericType || fieldType.GetGenericTypeDefinition() != typeof(StateObjectWrapper<>) && !(isMutableNullable = fieldType.GetGenericTypeDefinition() == typeof(MutableNullable<>))) {
            return;
        }

        // MutableNullable has no IsShared field of its own, so only its inner value is visited
        // further down.
        if (!isMutableNullable) {
            // source.IsShared = true;
            if (loadSourceAddress != null) {
                loadSourceAddress(ilgen);
                ilgen.Emit(OpCodes.Ldc_I4_1);
                ilgen.Emit(OpCodes.Stfld, GetField(fieldType, "IsShared"));
            }

            // target.IsShared = true;
            loadTargetAddress(ilgen);
            ilgen.Emit(OpCodes.Ldc_I4_1);
            ilgen.Emit(OpCodes.Stfld, GetField(fieldType, "IsShared"));
        }

        // inspect type
        Type t = fieldType.GetGenericArguments()[0];

        // Source and target now reference the same one-dimensional array, so marking the target's
        // elements in place covers the source as well. That is why the recursive call passes no
        // source loader.
        if (!isMutableNullable && t.IsArray && t.GetArrayRank() == 1) {
            // int i = 0;
            // while(i < target.Object.Length) {
            //      MarkAsShared(source.Object[i], target.Object[i]);
            //      i++;
            // }

            var et = t.GetElementType();
            if (!et.IsGenericType || et.GetGenericTypeDefinition() != typeof(StateObjectWrapper<>)) {
                // no need to mark the array in more detail
                return;
            }

            // ind counts up from 0 and the loop exits once Length <= ind, so an empty array runs
            // the body zero times. Ldelema hands the recursive code each element's address so it
            // can set the element's flag in place.
            var ind = ilgen.DeclareLocal(typeof(int));
            ilgen.Emit(OpCodes.Ldc_I4_0);
            ilgen.Emit(OpCodes.Stloc, ind);
            var l0 = ilgen.DefineLabel();
            var l1 = ilgen.DefineLabel();
            ilgen.MarkLabel(l0);
            loadTargetAddress(ilgen);
            ilgen.Emit(OpCodes.Ldfld, fieldType.GetField("Object"));
            ilgen.Emit(OpCodes.Ldlen);
            ilgen.Emit(OpCodes.Ldloc, ind);
            ilgen.Emit(OpCodes.Ble, l1);
            GenerateMarkAsShared(ilgen, et, null, (ilg) => {
                loadTargetAddress(ilg);
                ilg.Emit(OpCodes.Ldfld, fieldType.GetField("Object"));
                ilg.Emit(OpCodes.Ldloc, ind);
                ilg.Emit(OpCodes.Ldelema, et);
            });
            ilgen.Emit(OpCodes.Ldloc, ind);
            ilgen.Emit(OpCodes.Ldc_I4_1);
            ilgen.Emit(OpCodes.Add_Ovf);
            ilgen.Emit(OpCodes.Stloc, ind);
            ilgen.Emit(OpCodes.Br, l0);
            ilgen.MarkLabel(l1);
        }
        else if (!isMutableNullable && t.BaseType.Equals(typeof(DatatypeBase))) {
            // custom type
            loadTargetAddress(ilgen);
            // A custom datatype marks its own contents through its generated MarkAsSharedMethod,
            // which receives only the target's Object.
            ilgen.Emit(OpCodes.Ldfld, GetField(fieldType, "Object"));
            ilgen.Emit(OpCodes.Call, LookupCustomType(t).MarkAsSharedMethod);
        }
        else if (isMutableNullable) {
            // A MutableNullable without a value is skipped. Otherwise its Value field is treated
            // as the wrapped field, and the source loader is extended only if one was given.
            var l0 = ilgen.DefineLabel();
            loadTargetAddress(ilgen);
            ilgen.Emit(OpCodes.Ldfld, GetField(fieldType, "HasValue"));
            ilgen.Emit(OpCodes.Brfalse, l0);

            GenerateMarkAsShared(ilgen, t, loadSourceAddress == null ? null : (ilg) => {
                loadSourceAddress(ilg);
                ilg.Emit(OpCodes.Ldflda, GetField(fieldType, "Value"));
            }, (ilg) => {
                loadTargetAddress(ilg);
                ilg.Emit(OpCodes.Ldflda, GetField(fieldType, "Value"));
            });

            ilgen.MarkLabel(l0);
        }
    }
    #endregion

    #region CreateCopy methods

    /// <summary>
    /// Defines, once per type, a static CopyWrappedObject(ref wrapper) on tb that gives the wrapper
    /// its own copy of the wrapped object. Results are memoized in copyMethods, and types that need
    /// no copy map to null so that callers can test for that.
    /// </summary>
    private void CreateCopyMethod(TypeBuilder tb, Type type) {
        if (copyMethods.ContainsKey(type)) {
            return;
        }

        bool isMutableNullable = false;

        if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(StateObjectWrapper<>) && !(isMutableNullable = type.GetGenericTypeDefinition() == typeof(MutableNullable<>))) {
            copyMethods.Add(type, null);
            return;
        }

        Type unwrappedType = type.GetGenericArguments()[0];

        var mb = tb.DefineMethod("CopyWrappedObject", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Static, typeof(void), new Type[] { type.MakeByRefType() });
        // The entry is registered before the body is emitted, so recursive calls for nested field
        // types of the same type find it and stop instead of looping.
        copyMethods.Add(type, mb);
        ILGenerator ilgen = mb.GetILGenerator();

        // The IL replaces Object with a new array of the same length and copies each element by
        // value with Ldelem and Stelem. t0 holds the old array, and the new one stays on the stack
        // until the final Pop. For a 3-element array, t1 runs 0, 1, 2 and the loop exits at 3. The
        // recursive call only ensures that the element type has a copy method.
        if (!isMutableNullable && unwrappedType.IsArray && unwrappedType.GetArrayRank() == 1) {
            Type et = unwrappedType.GetElementType();
            CreateCopyMethod(tb, et);

            var t0 = ilgen.DeclareLocal(unwrappedType);
            // The two Dups keep the wrapper address available both for storing the new array and
            // for reloading it afterwards.
            ilgen.Emit(OpCodes.Ldarg_0);
            ilgen.Emit(OpCodes.Dup);
            ilgen.Emit(OpCodes.Dup);
            ilgen.Emit(OpCodes.Ldfld, type.GetField("Object"));
            ilgen.Emit(OpCodes.Dup);
            ilgen.Emit(OpCodes.Stloc, t0);
            ilgen.Emit(OpCodes.Ldlen);
            ilgen.Emit(OpCodes.Newarr, et);
            ilgen.Emit(OpCodes.Stfld, type.GetField("Object"));
            ilgen.Emit(OpCodes.Ldfld, type.GetField("Object"));
            var t1 = ilgen.DeclareLocal(typeof(int));
            ilgen.Emit(OpCodes.Ldc_I4_0);
            ilgen.Emit(OpCodes.Stloc, t1);
            var l0 = ilgen.DefineLabel();
            var l1 = ilgen.DefineLabel();

            ilgen.MarkLabel(l0);
            ilgen.Emit(OpCodes.Dup);
            ilgen.Emit(OpCodes.Ldlen);
            ilgen.Emit(OpCodes.Ldloc, t1);
            ilgen.Emit(OpCodes.Ble, l1);
            ilgen.Emit(OpCodes.Dup);
            ilgen.Emit(OpCodes.Ldloc, t1);
            ilgen.Emit(OpCodes.Ldloc, t0);
            ilgen.Emit(OpCodes.Ldloc, t1);
            ilgen.Emit(OpCodes.Ldelem, et);
            ilgen.Emit(OpCodes.Stelem, et);
            ilgen.Emit(OpCodes.Ldloc, t1);
            ilgen.Emit(OpCodes.Ldc_I4_1);
            ilgen.Emit(OpCodes.Add_Ovf);
            ilgen.Emit(OpCodes.Stloc, t1);
            ilgen.Emit(OpCodes.Br, l0);

            ilgen.MarkLabel(l1);
            ilgen.Emit(OpCodes.Pop);
        }
        else if (!isMutableNullable && unwrappedType.BaseType.Equals(typeof(DatatypeBase))) {
            // important: this handles both individual custom state-objects, as well as custom state-objects in tuples (and structures); we should not differentiate those!

            ilgen.Emit(OpCodes.Ldarg_0);
            // Performs wrapper.Object = Clone(wrapper.Object) through the custom type's generated
            // clone method; the first Ldarg_0 is the target of the store.
            ilgen.Emit(OpCodes.Ldarg_0);
            ilgen.Emit(OpCodes.Ldfld        , GetField(type, "Object"));
            ilgen.Emit(OpCodes.Call         , LookupCustomType(unwrappedType).CloneMethod);
            ilgen.Emit(OpCodes.Stfld        , GetField(type, "Object"));

            // The builder is matched by compiled type name, and First throws if none matches. Copy
            // methods are then ensured for all of its field types, so nested wrappers get one too.
            var ncb = customTypes.Values.First(cb => cb.CompiledType.Name == unwrappedType.Name);
            foreach (FieldInfo fi in ncb.FieldInfos.Values) {
                CreateCopyMethod(tb, fi.FieldType);
            }
        }
        else if (isMutableNullable) {
            // Nullables
            CreateCopyMethod(tb, unwrappedType);
            
            // actually, copy
            if (copyMethods[unwrappedType] != null) {
                // The inner value is copied in place through its address, and only when HasValue
                // is set. If the inner type needs no copy method, the body is just Ret.
                var l0 = ilgen.DefineLabel();
                ilgen.Emit(OpCodes.Ldarg_0);
                ilgen.Emit(OpCodes.Ldfld        ,   GetField(type, "HasValue"));
                ilgen.Emit(OpCodes.Brfalse_S         , l0);
                ilgen.Emit(OpCodes.Ldarg_0);
                ilgen.Emit(OpCodes.Ldflda        ,   GetField(type, "Value"));
                ilgen.Emit(OpCodes.Call         ,   copyMethods[unwrappedType]);
                ilgen.MarkLabel(l0);
            }
        }
        else {
            // Any other wrapped type, neither a one-dimensional array nor a direct DatatypeBase
            // subclass, is not supported.
            throw new NotImplementedException();
        }

        // set IsShared = false
        if (!isMutableNullable) {
            // The wrapper now owns its object, so it is no longer marked shared.
            ilgen.Emit(OpCodes.Ldarg_0);
            ilgen.Emit(OpCodes.Ldc_I4_0);
            ilgen.Emit(OpCodes.Stfld, GetField(type, "IsShared"));
        }

        ilgen.Emit(OpCodes.Ret);
    }

    #endregion

    #region Create (de)serialize methods

    /// <summary>
    /// Emits IL that writes one field of the state object in argument 0 to the BinaryWriter in
    /// argument 1. StateObjectWrapper fields are unwrapped and only their Object is written, so the
    /// IsShared flag is not serialized.
    /// </summary>
    private static void CreateSerialize(ILGenerator ilgen, FieldInfo fieldInfo) {
        Type fieldType = fieldInfo.FieldType;
        Action loadValue;

        // stack: target, source
        if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(StateObjectWrapper<>)) {
            var objectField = GetField(fieldType, "Object");
            // unwrap
            fieldType = fieldType.GetGenericArguments()[0];
            loadValue = () => {
                ilgen.Emit(OpCodes.Ldarg_0);
                ilgen.Emit(OpCodes.Ldflda, fieldInfo);
                ilgen.Emit(OpCodes.Ldfld, objectField);
            };
        }
        else {
            loadValue = () => {
                ilgen.Emit(OpCodes.Ldarg_0);
                ilgen.Emit(OpCodes.Ldfld, fieldInfo);
            };
        }

        // write data
        if (typeof(byte[]).Equals(fieldType) || typeof(short[]).Equals(fieldType) || typeof(int[]).Equals(fieldType) || typeof(uint[]).Equals(fieldType) || typeof(double[]).Equals(fieldType) || typeof(bool[]).Equals(fieldType)) {
            // optimized serialize for certain arrays
            ilgen.Emit(OpCodes.Ldarg_1);
            // The six listed array types use BinarySerializable's typed Serialize overload.
            loadValue();
            ilgen.Emit(OpCodes.Call, typeof(BinarySerializable).GetMethod("Serialize", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(BinaryWriter), fieldType }, null));
        }
        else {
            // Next comes a BinaryWriter.Write overload whose single parameter type is exactly the
            // field type. Matching is exact, so an enum field, for example, finds no overload and
            // falls to the object path below.
            var mi = typeof(BinaryWriter).GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => {
                if (m.Name != "Write") {
                    return false;
                }
                ParameterInfo[] pi = m.GetParameters();
                return pi.Length == 1 && pi[0].ParameterType.Equals(fieldType);
            }).FirstOrDefault();
            if (mi != null) {
                // get and write data
                ilgen.Emit(OpCodes.Ldarg_1);
                loadValue();
                ilgen.Emit(OpCodes.Callvirt, mi);
            }
            else {
                ilgen.Emit(OpCodes.Ldarg_1);
                loadValue();
                if (fieldType.IsValueType) {
                    // Value types are boxed to fit the object overload.
                    ilgen.Emit(OpCodes.Box, fieldType);
                }
                ilgen.Emit(OpCodes.Call, typeof(BinarySerializable).GetMethod("Serialize", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(BinaryWriter), typeof(object) }, null));
            }
        }
    }

    /// <summary>
    /// Emits IL that reads one field of the state object in argument 0 from the BinaryReader in
    /// argument 1, mirroring CreateSerialize. Argument 0 is pushed first so that then can store the
    /// read value into the field.
    /// </summary>
    private static void CreateDeserialize(ILGenerator ilgen, FieldInfo fieldInfo) {
        Type fieldType = fieldInfo.FieldType;
        Action then;
        if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(StateObjectWrapper<>)) {
            // unwrap
            fieldType = fieldType.GetGenericArguments()[0];
            // For wrapped fields, the read value goes to the wrapper's (value, bool) constructor
            // together with false before it is stored, which yields a fresh, unshared wrapper.
            then = () => {
                ilgen.Emit(OpCodes.Ldc_I4_0);    // IsShared = false
                ilgen.Emit(OpCodes.Newobj, fieldInfo.FieldType.GetConstructor(new Type[] { fieldType, typeof(bool) }));
                ilgen.Emit(OpCodes.Stfld, fieldInfo);
            };
        }
        else {
            then = () => {
                ilgen.Emit(OpCodes.Stfld, fieldInfo);
            };
        }

        // read data
        if (typeof(byte[]).Equals(fieldType) || typeof(short[]).Equals(fieldType) || typeof(int[]).Equals(fieldType) || typeof(uint[]).Equals(fieldType) || typeof(double[]).Equals(fieldType) || typeof(bool[]).Equals(fieldType)) {
            // special purpose read method for value types (since C# does not permit adding value methods to primitive value types).
            string type;
            // The suffix selects the reader helper by name; for example, int[] resolves to
            // BinarySerializable.DeserializeInt32Array.
            if (typeof(byte[]).Equals(fieldType)) {
                type = "ByteArray";
            }
            else if (typeof(short[]).Equals(fieldType)) {
                type = "Int16Array";
            }
            else if (typeof(int[]).Equals(fieldType)) {
                type = "Int32Array";
            }
            else if (typeof(uint[]).Equals(fieldType)) {
                type = "UInt32Array";
            }
            else if (typeof(double[]).Equals(fieldType)) {
                type = "DoubleArray";
            }
            else if (typeof(bool[]).Equals(fieldType)) {
                type = "BooleanArray";
            }
            else {
                throw new NotImplementedException();
            }

            // set data
            ilgen.Emit(OpCodes.Ldarg_0);
            ilgen.Emit(OpCodes.Ldarg_1);
            ilgen.Emit(OpCodes.Call, typeof(BinarySerializable).GetMethod("Deserialize" + type, BindingFlags.Public | BindingFlags.Static));
            then();
        }
        else {
            // try the method on the binary reader that does not take any parameters and returns the right type
            MethodInfo mi = null;
            foreach (var m in typeof(BinaryReader).GetMethods(BindingFlags.Public | BindingFlags.Instance)) {
                // The first zero-argument Read* method whose return type is exactly the field type
                // is used. The length test excludes the plain Read(), which also returns int and
                // could otherwise be chosen for int fields instead of ReadInt32.
                if (m.Name.StartsWith("Read") && m.Name.Length != 4 && m.GetParameters().Length == 0 && m.ReturnType.Equals(fieldType)) {
                    mi = m;
                    break;
                }
            }

            if (mi != null) {
                ilgen.Emit(OpCodes.Ldarg_0);
                ilgen.Emit(OpCodes.Ldarg_1);
                ilgen.Emit(OpCodes.Callvirt, mi);
                then();
            }
            else {
                // else default version
                ilgen.Emit(OpCodes.Ldarg_0);
                ilgen.Emit(OpCodes.Ldarg_1);
                // The fallback passes the runtime Type to BinarySerializable.Deserialize, using
                // Ldtoken plus GetTypeFromHandle, the IL form of typeof. Unbox_Any then converts
                // the returned object to the field type, unboxing value types and casting
                // reference types.
                ilgen.Emit(OpCodes.Ldtoken, fieldType);
                ilgen.Emit(OpCodes.Call, typeof(Type).GetMethod("GetTypeFromHandle", new Type[] { typeof(RuntimeTypeHandle) }));
                ilgen.Emit(OpCodes.Call, typeof(BinarySerializable).GetMethod("Deserialize", BindingFlags.Public | BindingFlags.Static));
                ilgen.Emit(OpCodes.Unbox_Any, fieldType);
                then();
            }
        }
    }
    #endregion

    #region Symbolic expression compiler wrapper

    /// <summary>
    /// Resolves the field of a variable: transient symbols come from transientFieldInfos and all
    /// others from stateFieldInfos. The key scoped to the automaton is tried first, then the same
    /// symbol with a null scope. A null symbol takes the state path.
    /// </summary>
    private FieldInfo GetFieldInfo(Automaton scope, VariableSymbol sym) {
        var p   = Pair.Create(scope, sym);

        if (sym != null && sym.IsTransient) {
            if (transientFieldInfos.TryGetValue(p, out FieldInfo fi)) {
                return fi;
            } else {
                return transientFieldInfos[Pair.Create<Automaton, VariableSymbol>(null, sym)];
            }
        }
        else {
            if (stateFieldInfos.TryGetValue(p, out CompiledStateVariableInfo fi)) {
                return fi.Field;
            } else {
                return stateFieldInfos[Pair.Create<Automaton, VariableSymbol>(null, sym)].Field;
            }
        }
    }

    /// <summary>
    /// Transient variables have no state index and get -1. Otherwise the result is the position in
    /// stateFieldInfos of the scoped key, or of the null-scope key when the scoped one is absent.
    /// </summary>
    public int GetStateVariableIndex(Automaton scope, VariableSymbol sym) {
        if (sym != null && sym.IsTransient) {
            return -1;
        }
        var p = Pair.Create(scope, sym);
        if (stateFieldInfos.ContainsKey(p)) {
            return stateFieldInfos.IndexOf(p);
        }
        return stateFieldInfos.IndexOf(Pair.Create<Automaton, VariableSymbol>(null, sym));
    }

    internal void AddMethodInfo(UserDefinedFunctionSymbol sym, MethodInfo mi, Type[] parameterTypes) {
        // Stores the method and its parameter types for a user-defined function; GetMethodInfo
        // returns that pair through an indexer lookup.
        userDefinedFunctionInfos.Add(sym, Pair.Create(mi, parameterTypes));
    }

    public Pair<MethodInfo, Type[]> GetMethodInfo(UserDefinedFunctionSymbol sym) {
        return userDefinedFunctionInfos[sym];
    }

    public Type CompileExpression(Expression expression, CompilationState state, Type desiredType = null) {
        // Expressions can be compiled only once isCompiled is set; otherwise
        // InvalidOperationException is thrown.
        if (!isCompiled) {
            throw new InvalidOperationException();
        }

        return ExpressionCompiler.Instance.Compile(expression, this, state, desiredType, true);
    }

    public void CompileSymbolicExpression(Expression expression, CompilationState state) {
        if (!isCompiled) {
            throw new InvalidOperationException();
        }

        SymbolicExpressionCompiler.Compile(expression, this, state);
        // The compiled code leaves a Formula on the stack, and Optimize is then called on it
        // virtually, so its result takes the Formula's place.
        state.ILGen.Emit(OpCodes.Callvirt, typeof(Formula).GetMethod("Optimize"));
    }

    public void CompileTimeConstraint(Expression expression, ILGenerator ilgen, Automaton scope, Location location, Action<ILGenerator> pushStateVariableAddress, Action<ILGenerator> pushTimeConstraintAddress) {
        if (!isCompiled) {
            throw new InvalidOperationException();
        }

        // Only the generator, scope, location and state-variable loader are supplied; the other
        // slots are null and the last flag is false. The loader for the time-constraint address
        // goes separately to the time-constraint compiler.
        CompilationState cstate = new(ilgen, scope, location, pushStateVariableAddress, null, null, null, null, false);
        TimeConstraintCompiler.Instance.Compile(expression, this, cstate, pushTimeConstraintAddress);
    }

    public void CompileScaledTimeConstraint(Expression expression, ILGenerator ilgen, Automaton scope, Location location, Action<ILGenerator> pushStateVariableAddress, Action<ILGenerator> pushTimeConstraintAddress) {
        // The call is forwarded unchanged, so scaled and unscaled time constraints compile
        // identically here.
        CompileTimeConstraint(expression, ilgen, scope, location, pushStateVariableAddress, pushTimeConstraintAddress);
    }
    #endregion
}
