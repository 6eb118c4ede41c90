/*
 * Generates IL that computes hash codes and copies fields of a compiled state type, emitting the
 * same steps into several ILGenerator streams at once. The hashing helpers expect the running hash
 * already on the evaluation stack, scale it, mix in one field's contribution, and leave the result
 * for the next field. The standard and projected streams mix with multiply-and-add, and the two
 * alternative streams with multiply-and-xor; either projected stream may be null and is then
 * skipped. The copy helpers move a field from argument 0 to argument 1, limited by a projection
 * index in argument 2 for the projected stream. After copying wrapper or nullable fields, they
 * emit code that flags the shared data with IsShared, recursing through nested wrappers, arrays
 * and nullables.
 */
using System.Runtime.CompilerServices;

#pragma warning disable CS1591

namespace Pelrifen.Exploration.Compiled
{
    using System;
    using System.Collections.Generic;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Reflection.Emit;
    using System.Security.Cryptography;
    using Automaton;
    using Automaton.Rendering;
    using MathNet.Numerics.LinearAlgebra.Complex;
    using Expressions;

    public sealed partial class CompiledState
    {
        /// <summary>
        /// Hashes a one-dimensional array element by element: the running hash is scaled by 179,
        /// then each element from index 0 up to Ldlen is folded in through CreateGetHashCode. An
        /// empty array contributes only the scaling, so for a running hash of 1 the result is 179.
        /// </summary>
        private void CreateArrayGetHashCode(
            ILGenerator ilgenStd,
            ILGenerator ilgenProj,
            ILGenerator ilgenAlt,
            ILGenerator ilgenProjAlt,
            Type fieldType,
            Action<ILGenerator, ILGenerator, ILGenerator, ILGenerator, bool> loadField)
        {
            var elementType = fieldType.GetElementType();
            ilgenStd.Emit(OpCodes.Ldc_I4_S, (byte)179);
            ilgenProj?.Emit(OpCodes.Ldc_I4_S, (byte)179);
            ilgenAlt.Emit(OpCodes.Ldc_I4_S, (byte)179);
            ilgenProjAlt?.Emit(OpCodes.Ldc_I4_S, (byte)179);
            ilgenStd.Emit(OpCodes.Mul);
            ilgenProj?.Emit(OpCodes.Mul);
            ilgenAlt.Emit(OpCodes.Mul);
            ilgenProjAlt?.Emit(OpCodes.Mul);

            // One counter per stream, because an IL local belongs to the generator that declared
            // it.
            var iStd = ilgenStd.DeclareLocal(typeof(int));
            var iProj = ilgenProj?.DeclareLocal(typeof(int));
            var iAlt = ilgenAlt.DeclareLocal(typeof(int));
            var iProjAlt = ilgenProjAlt?.DeclareLocal(typeof(int));

            var checkLabelStd = ilgenStd.DefineLabel();
            var checkLabelProj = ilgenProj?.DefineLabel();
            var checkLabelAlt = ilgenAlt.DefineLabel();
            var checkLabelProjAlt = ilgenProjAlt?.DefineLabel();
            var bodyLabelStd = ilgenStd.DefineLabel();
            var bodyLabelProj = ilgenProj?.DefineLabel();
            var bodyLabelAlt = ilgenAlt.DefineLabel();
            var bodyLabelProjAlt = ilgenProjAlt?.DefineLabel();

            // The loop head: the running hash stays on the evaluation stack across the back
            // branch, so each iteration must leave exactly one int there.
            ilgenStd.MarkLabel(checkLabelStd);
            ilgenProj?.MarkLabel(checkLabelProj.Value);
            ilgenAlt.MarkLabel(checkLabelAlt);
            ilgenProjAlt?.MarkLabel(checkLabelProjAlt.Value);

            loadField(ilgenStd, ilgenProj, ilgenAlt, ilgenProjAlt, false);

            ilgenStd.Emit(OpCodes.Ldlen);
            ilgenProj?.Emit(OpCodes.Ldlen);
            ilgenAlt.Emit(OpCodes.Ldlen);
            ilgenProjAlt?.Emit(OpCodes.Ldlen);

            ilgenStd.Emit(OpCodes.Ldloc, iStd);
            ilgenProj?.Emit(OpCodes.Ldloc, iProj);
            ilgenAlt.Emit(OpCodes.Ldloc, iAlt);
            ilgenProjAlt?.Emit(OpCodes.Ldloc, iProjAlt);

            // Ble jumps when length <= index, which leaves the loop. For a 2-element array,
            // indices 0 and 1 run the body and index 2 reaches the label marked at the end of this
            // method.
            ilgenStd.Emit(OpCodes.Ble, bodyLabelStd);
            ilgenProj?.Emit(OpCodes.Ble, bodyLabelProj.Value);
            ilgenAlt.Emit(OpCodes.Ble, bodyLabelAlt);
            ilgenProjAlt?.Emit(OpCodes.Ble, bodyLabelProjAlt.Value);

            // The element loader reloads the array on every use and picks Ldelema or Ldelem from
            // the flag, so the element hasher can ask for an address or a value.
            CreateGetHashCode(ilgenStd, ilgenProj, ilgenAlt, ilgenProjAlt, elementType,
                (ilgStd, ilgProj, ilgAlt, ilgProjAlt, loadAddress) =>
                {
                    loadField(ilgStd, ilgProj, ilgAlt, ilgenProjAlt, false);
                    ilgStd.Emit(OpCodes.Ldloc, iStd);
                    ilgProj?.Emit(OpCodes.Ldloc, iProj);
                    ilgAlt.Emit(OpCodes.Ldloc, iAlt);
                    ilgProjAlt?.Emit(OpCodes.Ldloc, iProjAlt);
                    ilgStd.Emit(loadAddress ? OpCodes.Ldelema : OpCodes.Ldelem, elementType);
                    ilgProj?.Emit(loadAddress ? OpCodes.Ldelema : OpCodes.Ldelem, elementType);
                    ilgAlt.Emit(loadAddress ? OpCodes.Ldelema : OpCodes.Ldelem, elementType);
                    ilgProjAlt?.Emit(loadAddress ? OpCodes.Ldelema : OpCodes.Ldelem, elementType);
                });

            ilgenStd.Emit(OpCodes.Ldloc, iStd);
            ilgenProj?.Emit(OpCodes.Ldloc, iProj);
            ilgenAlt.Emit(OpCodes.Ldloc, iAlt);
            ilgenProjAlt?.Emit(OpCodes.Ldloc, iProjAlt);

            ilgenStd.Emit(OpCodes.Ldc_I4_1);
            ilgenProj?.Emit(OpCodes.Ldc_I4_1);
            ilgenAlt.Emit(OpCodes.Ldc_I4_1);
            ilgenProjAlt?.Emit(OpCodes.Ldc_I4_1);

            // The increment is overflow-checked; it only counts up to the array length, which fits
            // in an int.
            ilgenStd.Emit(OpCodes.Add_Ovf);
            ilgenProj?.Emit(OpCodes.Add_Ovf);
            ilgenAlt.Emit(OpCodes.Add_Ovf);
            ilgenProjAlt?.Emit(OpCodes.Add_Ovf);

            ilgenStd.Emit(OpCodes.Stloc, iStd);
            ilgenProj?.Emit(OpCodes.Stloc, iProj);
            ilgenAlt.Emit(OpCodes.Stloc, iAlt);
            ilgenProjAlt?.Emit(OpCodes.Stloc, iProjAlt);

            ilgenStd.Emit(OpCodes.Br, checkLabelStd);
            ilgenProj?.Emit(OpCodes.Br, checkLabelProj.Value);
            ilgenAlt.Emit(OpCodes.Br, checkLabelAlt);
            ilgenProjAlt?.Emit(OpCodes.Br, checkLabelProjAlt.Value);

            ilgenStd.MarkLabel(bodyLabelStd);
            ilgenProj?.MarkLabel(bodyLabelProj.Value);
            ilgenAlt.MarkLabel(bodyLabelAlt);
            ilgenProjAlt?.MarkLabel(bodyLabelProjAlt.Value);
        }

        /// <summary>
        /// Hashes a nullable-style field: the running hash is scaled by 157, then the value is
        /// folded in only when the HasValue field is true. Without a value, the result is just the
        /// scaled hash.
        /// </summary>
        private void CreateNullableGetHashCode(
            ILGenerator ilgenStd,
            ILGenerator ilgenProj,
            ILGenerator ilgenAlt,
            ILGenerator ilgenProjAlt,
            Type fieldType,
            Action<ILGenerator, ILGenerator, ILGenerator, ILGenerator, bool> loadField)
        {
            var hasValueField = GetField(fieldType, "HasValue");
            var valueField = GetField(fieldType, "Value");

            ilgenStd.Emit(OpCodes.Ldc_I4_S, (byte)157);
            ilgenProj?.Emit(OpCodes.Ldc_I4_S, (byte)157);
            ilgenAlt.Emit(OpCodes.Ldc_I4_S, (byte)157);
            ilgenProjAlt?.Emit(OpCodes.Ldc_I4_S, (byte)157);
            ilgenStd.Emit(OpCodes.Mul);
            ilgenProj?.Emit(OpCodes.Mul);
            ilgenAlt.Emit(OpCodes.Mul);
            ilgenProjAlt?.Emit(OpCodes.Mul);

            var noHasValueLabelStd = ilgenStd.DefineLabel();
            var noHasValueLabelProj = ilgenProj?.DefineLabel();
            var noHasValueLabelAlt = ilgenAlt.DefineLabel();
            var noHasValueLabelProjAlt = ilgenProjAlt?.DefineLabel();

            // The field is loaded by address (true) so that HasValue and Value can be read with
            // Ldfld without copying the whole struct.
            loadField(ilgenStd, ilgenProj, ilgenAlt, ilgenProjAlt, true);
            ilgenStd.Emit(OpCodes.Ldfld, hasValueField);
            ilgenProj?.Emit(OpCodes.Ldfld, hasValueField);
            ilgenAlt.Emit(OpCodes.Ldfld, hasValueField);
            ilgenProjAlt?.Emit(OpCodes.Ldfld, hasValueField);

            ilgenStd.Emit(OpCodes.Brfalse, noHasValueLabelStd);
            ilgenProj?.Emit(OpCodes.Brfalse, noHasValueLabelProj.Value);
            ilgenAlt.Emit(OpCodes.Brfalse, noHasValueLabelAlt);
            ilgenProjAlt?.Emit(OpCodes.Brfalse, noHasValueLabelProjAlt.Value);

            // The generic argument is the wrapped type, so Value is hashed with the rules for that
            // type, loaded by address or by value as requested.
            CreateGetHashCode(ilgenStd, ilgenProj, ilgenAlt, ilgenProjAlt,
                fieldType.GetGenericArguments()[0],
                (ilgStd, ilgProj, ilgAlt, ilgProjAlt, loadAddress) =>
                {
                    loadField(ilgStd, ilgProj, ilgAlt, ilgProjAlt, true);
                    ilgStd.Emit(loadAddress ? OpCodes.Ldflda : OpCodes.Ldfld, valueField);
                    ilgProj?.Emit(loadAddress ? OpCodes.Ldflda : OpCodes.Ldfld, valueField);
                    ilgAlt.Emit(loadAddress ? OpCodes.Ldflda : OpCodes.Ldfld, valueField);
                    ilgProjAlt?.Emit(loadAddress ? OpCodes.Ldflda : OpCodes.Ldfld, valueField);
                });

            ilgenStd.MarkLabel(noHasValueLabelStd);
            ilgenProj?.MarkLabel(noHasValueLabelProj.Value);
            ilgenAlt.MarkLabel(noHasValueLabelAlt);
            ilgenProjAlt?.MarkLabel(noHasValueLabelProjAlt.Value);
        }

        /// <summary>
        /// Folds one scalar field into the running hash. With running hash 2 and an int field 5,
        /// the standard streams give 2*486187739+5 = 972375483 and the alternative streams give
        /// (2*33) xor 5 = 66 xor 5 = 71.
        /// </summary>
        private void CreateSimpleGetHashCode(
            ILGenerator ilgenStd,
            ILGenerator ilgenProj,
            ILGenerator ilgenAlt,
            ILGenerator ilgenProjAlt,
            Type fieldType,
            Action<ILGenerator, ILGenerator, ILGenerator, ILGenerator, bool> loadField)
        {
            // Mul and Add are unchecked, so the standard hash wraps around on overflow instead of
            // throwing.
            ilgenStd.Emit(OpCodes.Ldc_I4, 486187739);
            ilgenProj?.Emit(OpCodes.Ldc_I4, 486187739);
            ilgenAlt.Emit(OpCodes.Ldc_I4_S, (byte)33);
            ilgenProjAlt?.Emit(OpCodes.Ldc_I4_S, (byte)33);

            ilgenStd.Emit(OpCodes.Mul);
            ilgenProj?.Emit(OpCodes.Mul);
            ilgenAlt.Emit(OpCodes.Mul);
            ilgenProjAlt?.Emit(OpCodes.Mul);

            // Types that load as an int32 on the stack, and bool, go into the hash as their raw
            // value, with no method call.
            if (ExpressionCompiler.IsInt32StackType(fieldType) || typeof(bool).Equals(fieldType))
            {
                loadField(ilgenStd, ilgenProj, ilgenAlt, ilgenProjAlt, false);
            }
            else if (fieldType.BaseType.Equals(typeof(DatatypeBase)))
            {
                loadField(ilgenStd, ilgenProj, ilgenAlt, ilgenProjAlt, false);
                ilgenStd.Emit(
                    OpCodes.Callvirt,
                    fieldType.BaseType.GetMethod("GetHashCode", Type.EmptyTypes));
                ilgenProj?.Emit(
                    OpCodes.Callvirt,
                    fieldType.BaseType.GetMethod("GetHashCode", Type.EmptyTypes));
                ilgenAlt.Emit(
                    OpCodes.Callvirt,
                    fieldType.BaseType.GetMethod("GetAlternativeHashCode", Type.EmptyTypes));
                ilgenProjAlt?.Emit(
                    OpCodes.Callvirt,
                    fieldType.BaseType.GetMethod("GetAlternativeHashCode", Type.EmptyTypes));
            }
            else
            {
                // For value types the field is loaded by address, because Call on a value-type
                // instance method takes a managed pointer as its receiver. Reference types are
                // loaded as values.
                loadField(
                    ilgenStd, ilgenProj, ilgenAlt, ilgenProjAlt, fieldType.IsValueType);
                ilgenStd.Emit(
                    OpCodes.Call, GetMethod(fieldType, "GetHashCode", Type.EmptyTypes));
                ilgenProj?.Emit(
                    OpCodes.Call, GetMethod(fieldType, "GetHashCode", Type.EmptyTypes));
                ilgenAlt.Emit(
                    OpCodes.Call, GetMethod(fieldType, "GetHashCode", Type.EmptyTypes));
                ilgenProjAlt?.Emit(
                    OpCodes.Call, GetMethod(fieldType, "GetHashCode", Type.EmptyTypes));
            }

            // Add here and Xor in the alternative streams complete the two different mixing
            // schemes started by the multipliers above.
            ilgenStd.Emit(OpCodes.Add);
            ilgenProj?.Emit(OpCodes.Add);
            ilgenAlt.Emit(OpCodes.Xor);
            ilgenProjAlt?.Emit(OpCodes.Xor);
        }

        /// <summary>
        /// Copies one field from argument 0 to argument 1. The standard stream always copies. The
        /// projected stream copies always when projections is null, never when it is empty, and
        /// otherwise only when argument 2 equals one of the listed indices.
        /// </summary>
        private void CreateCopyTo(
            ILGenerator ilgenStd,
            ILGenerator ilgenProj,
            FieldInfo fieldInfo,
            int[] projections)
        {
            Label? projFieldCheckLabel = null;
            if (projections != null)
            {
                if (projections.Length == 0)
                {
                    // Nulling the local generator makes the shared copy routine emit nothing into
                    // the projected stream for this field.
                    ilgenProj = null;
                }
                else
                {
                    projFieldCheckLabel = ilgenProj.DefineLabel();

                    if (projections.Length == 1)
                    {
                        // With one index, a single equality test either falls into the copy or
                        // skips past it.
                        ilgenProj.Emit(OpCodes.Ldarg_2);
                        ilgenProj.Emit(OpCodes.Ldc_I4, projections[0]);
                        ilgenProj.Emit(OpCodes.Ceq);
                        ilgenProj.Emit(OpCodes.Brfalse, projFieldCheckLabel.Value);
                    }
                    else
                    {
                        var projFieldTargetLabel = ilgenProj.DefineLabel();
                        // With several indices, each match jumps to the copy. For projections {3,
                        // 7}, argument 7 takes the second Beq, while argument 4 matches none and
                        // takes the Br past the copy.
                        foreach (var proj in projections)
                        {
                            ilgenProj.Emit(OpCodes.Ldarg_2);
                            ilgenProj.Emit(OpCodes.Ldc_I4, proj);
                            ilgenProj.Emit(OpCodes.Beq, projFieldTargetLabel);
                        }

                        ilgenProj.Emit(OpCodes.Br, projFieldCheckLabel.Value);
                        ilgenProj.MarkLabel(projFieldTargetLabel);
                    }
                }
            }

            CreateCopyTo(
                ilgenStd,
                ilgenProj,
                fieldInfo,
                ilg => ilg.Emit(OpCodes.Ldarg_0),
                ilg => ilg.Emit(OpCodes.Ldarg_1));

            // Closes the skip target after the copy, so non-matching projections resume with the
            // next field's code.
            if (projFieldCheckLabel != null)
            {
                ilgenProj.MarkLabel(projFieldCheckLabel.Value);
            }
        }

        /// <summary>
        /// Emits the copy of one field between two objects supplied by loader callbacks. A Region
        /// field is copied through Region.CopyTo, taking addresses, and only in the standard
        /// stream. Any other field is copied with Ldfld/Stfld and then passed to
        /// GenerateMarkAsShared.
        /// </summary>
        private void CreateCopyTo(
            ILGenerator ilgenStd,
            ILGenerator ilgenProj,
            FieldInfo fieldInfo,
            Action<ILGenerator> loadSource,
            Action<ILGenerator> loadTarget)
        {
            if (typeof(Region).Equals(fieldInfo.FieldType))
            {
                loadSource(ilgenStd);
                ilgenStd.Emit(OpCodes.Ldflda, fieldInfo);
                loadTarget(ilgenStd);
                ilgenStd.Emit(OpCodes.Ldflda, fieldInfo);
                ilgenStd.Emit(OpCodes.Call, typeof(Region).GetMethod(nameof(Region.CopyTo)));
            }
            else
            {
                // The target goes on the stack before the source value, because Stfld pops the
                // value above the object it stores into.
                loadTarget(ilgenStd);
                if (ilgenProj != null)
                {
                    loadTarget(ilgenProj);
                }

                loadSource(ilgenStd);
                if (ilgenProj != null)
                {
                    loadSource(ilgenProj);
                }

                ilgenStd.Emit(OpCodes.Ldfld, fieldInfo);
                ilgenProj?.Emit(OpCodes.Ldfld, fieldInfo);
                ilgenStd.Emit(OpCodes.Stfld, fieldInfo);
                ilgenProj?.Emit(OpCodes.Stfld, fieldInfo);

                // After the copy, source and target refer to the same wrapped data, so both are
                // flagged through their field addresses.
                GenerateMarkAsShared(ilgenStd, fieldInfo.FieldType, ilg => { loadSource(ilg); ilg.Emit(OpCodes.Ldflda, fieldInfo); }, ilg => { loadTarget(ilg); ilg.Emit(OpCodes.Ldflda, fieldInfo); });
                if (ilgenProj != null)
                {
                    GenerateMarkAsShared(ilgenProj, fieldInfo.FieldType, ilg => { loadSource(ilg); ilg.Emit(OpCodes.Ldflda, fieldInfo); }, ilg => { loadTarget(ilg); ilg.Emit(OpCodes.Ldflda, fieldInfo); });
                }
            }
        }

        /// <summary>
        /// Emits code that sets IsShared on StateObjectWrapper values reachable from a field; it
        /// emits nothing for other types. A null source loader marks only the target; nested
        /// elements are reached through the target alone.
        /// </summary>
        private void GenerateMarkAsShared(
            ILGenerator ilgen,
            Type fieldType,
            Action<ILGenerator> loadSourceAddress,
            Action<ILGenerator> loadTargetAddress)
        {
            if (!(fieldType.IsGenericType &&
                   ((fieldType.GetGenericTypeDefinition() == typeof(StateObjectWrapper<>)
                     || (fieldType.GetGenericTypeDefinition() == typeof(MutableNullable<>))))))
            {
                return;
            }

            var isNullable = fieldType.GetGenericTypeDefinition() == typeof(MutableNullable<>);

            // MutableNullable has no IsShared of its own, so only wrappers are flagged here; the
            // nullable's contents are handled further down.
            if (!isNullable)
            {
                if (loadSourceAddress != null)
                {
                    loadSourceAddress(ilgen);
                    ilgen.Emit(OpCodes.Ldc_I4_1);
                    ilgen.Emit(OpCodes.Stfld, GetField(fieldType, "IsShared"));
                }

                loadTargetAddress(ilgen);
                ilgen.Emit(OpCodes.Ldc_I4_1);
                ilgen.Emit(OpCodes.Stfld, GetField(fieldType, "IsShared"));
            }

            var innerType = fieldType.GetGenericArguments()[0];
            // A wrapper around a one-dimensional array of wrappers needs each element flagged as
            // well. Arrays of any other element type stop after the wrapper itself.
            if (!isNullable && innerType.IsArray && innerType.GetArrayRank() == 1)
            {
                var elementType = innerType.GetElementType();
                if (!(elementType.IsGenericType
                      && elementType.GetGenericTypeDefinition() == typeof(StateObjectWrapper<>)))
                {
                    return;
                }

                // loop
                var i = ilgen.DeclareLocal(typeof(int));
                var checkLabel = ilgen.DefineLabel();
                var bodyLabel = ilgen.DefineLabel();
                ilgen.MarkLabel(checkLabel);

                loadTargetAddress(ilgen);
                ilgen.Emit(OpCodes.Ldfld, fieldType.GetField(nameof(StateObjectWrapper<int>.Object)));
                ilgen.Emit(OpCodes.Ldlen);

                ilgen.Emit(OpCodes.Ldloc, i);
                ilgen.Emit(OpCodes.Ble, bodyLabel);

                // The source loader is null, so only the elements of the target's array are
                // marked, using each element's address.
                GenerateMarkAsShared(
                    ilgen,
                    elementType,
                    null,
                    ilg =>
                    {
                        loadTargetAddress(ilg);
                        ilg.Emit(OpCodes.Ldfld, fieldType.GetField(nameof(StateObjectWrapper<int>.Object)));
                        ilg.Emit(OpCodes.Ldloc, i);
                        ilg.Emit(OpCodes.Ldelema, elementType);
                    });

                ilgen.Emit(OpCodes.Ldloc, i);
                ilgen.Emit(OpCodes.Ldc_I4_1);
                ilgen.Emit(OpCodes.Add_Ovf);
                ilgen.Emit(OpCodes.Stloc, i);
                ilgen.Emit(OpCodes.Br, checkLabel);

                ilgen.MarkLabel(bodyLabel);
            }
            else if (!isNullable && innerType.BaseType.Equals(typeof(DatatypeBase)))
            {
                loadTargetAddress(ilgen);
                ilgen.Emit(OpCodes.Ldfld, GetField(fieldType, "Object"));
                ilgen.Emit(
                    OpCodes.Call,
                    LookupCustomType(innerType).MarkAsSharedMethod);
            }
            else if (isNullable)
            {
                // When the target's HasValue is false, there is nothing inside to flag and the
                // emitted code skips to this label.
                var defaultValue = ilgen.DefineLabel();

                loadTargetAddress(ilgen);
                ilgen.Emit(OpCodes.Ldfld, GetField(fieldType, "HasValue"));
                ilgen.Emit(OpCodes.Brfalse, defaultValue);
                // Recurses on the Value field of both sides, keeping the source side only if a
                // source loader was supplied.
                GenerateMarkAsShared(
                    ilgen,
                    innerType,
                    loadSourceAddress == null ? null : ilg =>
                    {
                        loadSourceAddress(ilg);
                        ilg.Emit(OpCodes.Ldflda, GetField(fieldType, "Value"));
                    },
                    ilg =>
                    {
                        loadTargetAddress(ilg);
                        ilg.Emit(OpCodes.Ldflda, GetField(fieldType, "Value"));
                    });

                ilgen.MarkLabel(defaultValue);
            }
        }
    }
}
