/*
 * Generates, with Reflection.Emit, the IL for field-by-field comparison and hash-code methods of a
 * compiled state. Each comparison emitter writes a block that falls through when the two operands
 * match and returns early otherwise: a nonzero int for CompareTo, or 0 (false) for Equals. Each
 * hash-code emitter keeps the running hash value on the evaluation stack and writes the same
 * operations into up to four ILGenerators at once (normal, projection, alternative and alternative
 * projection), plus optional readable text. Operands are pushed by loader delegates, so arrays,
 * nullables and wrappers compose by recursing with a new loader that wraps the old one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Pelrifen.Exploration.Compiled;

/// <summary>
/// State which is internally implemented using Reflection.Emit.
/// </summary>
public sealed partial class CompiledState
{
    /// <summary>
    /// Emits IL comparing the two one-dimensional arrays pushed by loadField1 and loadField2. For
    /// CompareTo it returns the nonzero length difference or the first nonzero element result; for
    /// Equals it returns false on any difference. Elements are compared by recursing into
    /// CreateCompareToEquals, with loaders that index each array by the shared local i, so nested
    /// element types compose.
    /// </summary>
    private void CreateArrayCompareToEquals(ILGenerator ilgen, Type fieldType, bool createCompareTo, Action<ILGenerator> loadField1, Action<ILGenerator> loadField2)
    {
        Type elementType = fieldType.GetElementType()!;

        Label endLabel = ilgen.DefineLabel();
        // The same reference, including two nulls, counts as equal, so the whole block is skipped.
        loadField1(ilgen); // Arg1.Field
        loadField2(ilgen); // Arg1.Field Arg2.Field
        ilgen.Emit(OpCodes.Beq, endLabel); // <empty>

        Label notEqualLabel = ilgen.DefineLabel();
        loadField1(ilgen); // Arg1.Field
        ilgen.Emit(OpCodes.Ldlen); // Arg1.Field[].Length
        loadField2(ilgen); // Arg1.Field[].Length Arg2.Field
        ilgen.Emit(OpCodes.Ldlen); // Arg1.Field[].Length Arg2.Field[].Length

        // For CompareTo, lengths 3 and 5 give 3-5 = -2, which is returned, so the shorter array
        // sorts first.
        if (createCompareTo)
        {
            ilgen.Emit(OpCodes.Sub); // Arg1.Field[].Length-Arg2.Field[].Length
            ilgen.Emit(OpCodes.Dup); // Arg1.Field[].Length-Arg2.Field[].Length Arg1.Field[].Length-Arg2.Field[].Length
            // Branches when the difference is zero. The duplicated copy is still on the stack and
            // is popped at the label, leaving the stack empty for the loop.
            ilgen.Emit(OpCodes.Brfalse_S, notEqualLabel); // Arg1.Field[].Length-Arg2.Field[].Length
            ilgen.Emit(OpCodes.Ret); // Arg1.Field[].Length-Arg2.Field[].Length
            ilgen.MarkLabel(notEqualLabel);
            ilgen.Emit(OpCodes.Pop);
        }
        else
        {
            // For Equals, equal lengths go on to the element loop and different lengths return
            // false.
            ilgen.Emit(OpCodes.Beq_S, notEqualLabel); // <empty>
            ilgen.Emit(OpCodes.Ldc_I4_0); // 0
            ilgen.Emit(OpCodes.Ret); // <empty>
            ilgen.MarkLabel(notEqualLabel);
        }

        LocalBuilder i = ilgen.DeclareLocal(typeof(int));
        ilgen.Emit(OpCodes.Ldc_I4_0); // 0
        ilgen.Emit(OpCodes.Stloc, i); // 0

        // Only the first array's length is read, because both lengths are known to be equal at
        // this point.
        Label loopLabel = ilgen.DefineLabel();
        ilgen.MarkLabel(loopLabel);
        loadField1(ilgen); // Arg1.Field
        ilgen.Emit(OpCodes.Ldlen); // Arg1.Field[].Length
        ilgen.Emit(OpCodes.Ldloc, i); // Arg1.Field[].Length i
        // Leaves the loop once Length <= i, so two empty arrays go straight to endLabel.
        ilgen.Emit(OpCodes.Ble, endLabel); // <empty>

        // The element block returns on the first difference and falls through on a match, so
        // reaching the increment means element i matched.
        CreateCompareToEquals(
            ilgen,
            elementType,
            createCompareTo,
            ilg =>
            {
                loadField1(ilg); // Arg1.Field
                ilg.Emit(OpCodes.Ldloc, i); // Arg1.Field i
                ilg.Emit(OpCodes.Ldelem, elementType); // Arg1.Field[i]
            },
            ilg =>
            {
                loadField2(ilg); // Arg2.Field
                ilg.Emit(OpCodes.Ldloc, i); // Arg2.Field i
                ilg.Emit(OpCodes.Ldelem, elementType); // Arg2.Field[i]
            }
        );

        ilgen.Emit(OpCodes.Ldloc, i); // result i
        ilgen.Emit(OpCodes.Ldc_I4_1); // result i 1
        // Checked increment of the index before branching back to the length test.
        ilgen.Emit(OpCodes.Add_Ovf); // result i+1
        ilgen.Emit(OpCodes.Stloc, i); // result
        ilgen.Emit(OpCodes.Br, loopLabel); // result

        ilgen.MarkLabel(endLabel);
    }

    /// <summary>
    /// Emits the same fall-through-on-match block for a custom datatype. It calls the CompareTo or
    /// Equals method that LookupCustomType gives for fieldType, passing both loaded values.
    /// </summary>
    private void CreateDatatypeCompareToEquals(ILGenerator ilgen, Type fieldType, bool createCompareTo, Action<ILGenerator> loadField1, Action<ILGenerator> loadField2)
    {
        Label endLabel = ilgen.DefineLabel();
        loadField1(ilgen); // Arg1.Field
        loadField2(ilgen); // Arg1.Field Arg2.Field
        if (createCompareTo)
        {
            ilgen.Emit(OpCodes.Call, LookupCustomType(fieldType).CompareToMethod); // result
            ilgen.Emit(OpCodes.Dup); // result result
            // A zero result branches to the label with its copy still on the stack, where it is
            // popped. A nonzero result is returned as the comparison.
            ilgen.Emit(OpCodes.Brfalse_S, endLabel); // result
            ilgen.Emit(OpCodes.Ret); // result
            ilgen.MarkLabel(endLabel); // 0
            ilgen.Emit(OpCodes.Pop); // <empty>
        }
        else
        {
            ilgen.Emit(OpCodes.Call, LookupCustomType(fieldType).EqualsMethod); // result
            // True continues with whatever is emitted next; false returns 0.
            ilgen.Emit(OpCodes.Brtrue_S, endLabel); // <empty>
            ilgen.Emit(OpCodes.Ldc_I4_0); // 0
            ilgen.Emit(OpCodes.Ret); // <empty>
            ilgen.MarkLabel(endLabel);
        }
    }

    /// <summary>
    /// Emits the comparison for a Region by calling the CompareTo or Equals overload whose
    /// parameter is a Region passed by reference. The loaders must push what that signature
    /// requires.
    /// </summary>
    private void CreateRegionCompareToEquals(ILGenerator ilgen, bool createCompareTo, Action<ILGenerator> loadField1, Action<ILGenerator> loadField2)
    {
        Label endLabel = ilgen.DefineLabel();
        loadField1(ilgen); // Field1.Region
        loadField2(ilgen); // Field1.Region Field2.Region
        if (createCompareTo)
        {
            ilgen.Emit(OpCodes.Call, typeof(Region).GetMethod(nameof(Region.CompareTo), new[] { typeof(Region).MakeByRefType() })!); // result
            ilgen.Emit(OpCodes.Dup); // result result
            ilgen.Emit(OpCodes.Brfalse_S, endLabel); // result
            ilgen.Emit(OpCodes.Ret); // result
        }
        else
        {
            ilgen.Emit(OpCodes.Call, typeof(Region).GetMethod(nameof(Region.Equals), new[] { typeof(Region).MakeByRefType() })!); // bool
            ilgen.Emit(OpCodes.Brtrue, endLabel); // <empty>
            ilgen.Emit(OpCodes.Ldc_I4_0); // 0
            ilgen.Emit(OpCodes.Ret); // <empty>
        }
        // Both branches share this label. Only the CompareTo path arrives with the duplicated zero
        // still on the stack, so only that path pops.
        ilgen.MarkLabel(endLabel);
        if (createCompareTo)
            ilgen.Emit(OpCodes.Pop); // <empty>
    }

    /// <summary>
    /// Emits the comparison for a generic nullable wrapper by reading the HasValue field of both
    /// operands. If the flags differ, presence alone decides the result. If both have a value,
    /// their Value fields are compared by recursing into CreateCompareToEquals. Two empty values
    /// count as equal.
    /// </summary>
    private void CreateNullableCompareToEquals(ILGenerator ilgen, Type fieldType, bool createCompareTo, Action<ILGenerator> loadField1, Action<ILGenerator> loadField2)
    {
        Type elementType = fieldType.GetGenericArguments()[0];
        Label endLabel = ilgen.DefineLabel();
        loadField1(ilgen); // Field1.value
        // HasValue and Value are read with ldfld, which accepts either the struct itself or its
        // address from the loader.
        ilgen.Emit(OpCodes.Ldfld, GetField(fieldType, "HasValue")); // Field1.HasValue
        ilgen.Emit(OpCodes.Dup); // Field1.HasValue Field1.HasValue
        loadField2(ilgen); // Field1.HasValue Field1.HasValue Field2.value
        ilgen.Emit(OpCodes.Ldfld, GetField(fieldType, "HasValue")); // Field1.HasValue Field1.HasValue Field2.HasValue
        // Equal flags branch with a copy of the first flag still on the stack, and that copy is
        // tested at endLabel.
        ilgen.Emit(OpCodes.Beq_S, endLabel); // Field1.HasValue
        if (createCompareTo)
        {
            Label hasValueLabel = ilgen.DefineLabel();
            // The flags differ here. An empty first operand returns -1 and a present one returns
            // 1, so empty values sort before present ones.
            ilgen.Emit(OpCodes.Brfalse_S, hasValueLabel); // <empty>
            ilgen.Emit(OpCodes.Ldc_I4_1); // 1
            ilgen.Emit(OpCodes.Ret); // >empty>

            ilgen.MarkLabel(hasValueLabel);
            ilgen.Emit(OpCodes.Ldc_I4_M1); // -1
            ilgen.Emit(OpCodes.Ret); // <empty>
        }
        else
        {
            // Discards the leftover flag before returning false.
            ilgen.Emit(OpCodes.Pop); // <empty>
            ilgen.Emit(OpCodes.Ldc_I4_0); // 0
            ilgen.Emit(OpCodes.Ret); // <empty>
        }

        ilgen.MarkLabel(endLabel);
        Label endLabel2 = ilgen.DefineLabel();
        // Both flags are false, so there is nothing left to compare and the block falls through as
        // equal.
        ilgen.Emit(OpCodes.Brfalse, endLabel2); // <empty>
        CreateCompareToEquals(
            ilgen,
            elementType,
            createCompareTo,
            ilg =>
            {
                loadField1(ilg); // Arg1.Field
                ilg.Emit(OpCodes.Ldfld, GetField(fieldType, "Value")); // Arg1.Field
            },
            ilg =>
            {
                loadField2(ilg); // Arg2.Field
                ilg.Emit(OpCodes.Ldfld, GetField(fieldType, "Value")); // Arg2.Field
            }
        );
        ilgen.MarkLabel(endLabel2);
    }

    /// <summary>
    /// For primitive-like fields, CompareTo subtracts the second operand from the first and returns
    /// any nonzero difference; for example, 7 and 4 return 3. Equals uses beq. Both fall through on
    /// equality.
    /// </summary>
    private static void CreateSimpleCompareToEquals(ILGenerator ilgen, Type fieldType, bool createCompareTo, Action<ILGenerator> loadField1, Action<ILGenerator> loadField2)
    {
        Label endLabel = ilgen.DefineLabel();

        loadField1(ilgen); // Arg1.Field
        loadField2(ilgen); // Arg1.Field Arg2.Field
        if (createCompareTo)
        {
            ilgen.Emit(OpCodes.Sub); // result
            ilgen.Emit(OpCodes.Dup); // result result
            ilgen.Emit(OpCodes.Brfalse_S, endLabel); // result
            ilgen.Emit(OpCodes.Ret); // <empty>
            ilgen.MarkLabel(endLabel); // Arg1.Field-Arg2.Field
            ilgen.Emit(OpCodes.Pop); // <empty>
        }
        else
        {
            ilgen.Emit(OpCodes.Beq_S, endLabel); // <empty>
            ilgen.Emit(OpCodes.Ldc_I4_0); // 0
            ilgen.Emit(OpCodes.Ret); // <empty>
            ilgen.MarkLabel(endLabel);
        }
    }

    /// <summary>
    /// Emits one state field's contribution to the hash-code methods, with projections choosing
    /// where it counts. If projections is null, the field is hashed in every variant. If it is
    /// empty, the field is hashed only by the normal and alternative methods. Otherwise the
    /// projection and alternative projection methods run the field's code only when argument 1 (the
    /// projection) equals a listed value, while the normal and alternative methods always hash it.
    /// </summary>
    private void CreateGetHashCode(HashCodeMethods hc, FieldInfo fieldInfo, int[]? projections)
    {
        List<Disposer> disposers = new();
        Label? projLabel = null, altProjLabel = null;
        if (projections is not null)
        {
            if (projections.Length == 0)
            {
                // Works on a clone, so clearing the projection generators and texts does not
                // change the hc the caller uses for other fields.
                hc = hc.Clone();
                hc.ProjectionImpl = null;
                hc.ProjectionText = null;
                hc.AlternativeProjectionImpl = null;
                hc.AlternativeProjectionText = null;
            }
            else
            {
                // The condition text goes only to the projection texts, matching the IL, which
                // guards only the projection variants.
                MultiScopedTextStream? texts = hc.HasProjectionTexts ? new MultiScopedTextStream(hc.ProjectionText, hc.AlternativeProjectionText) : null;
                projLabel = hc.ProjectionImpl.DefineLabel();
                altProjLabel = hc.AlternativeProjectionImpl.DefineLabel();
                // With a single value, ceq and brfalse jump to the skip label on a mismatch; for
                // example, projections {2} renders as "if(projection == 2)".
                if (projections.Length == 1)
                {
                    if (texts is not null)
                    {
                        texts.WriteLine(FormattableString.Invariant($"if(projection == {projections[0]})"));
                        disposers.Add(texts.OpenScope());
                    }
                    hc.ProjectionImpl.Emit(OpCodes.Ldarg_1); // projection
                    hc.AlternativeProjectionImpl.Emit(OpCodes.Ldarg_1); // projection
                    hc.ProjectionImpl.Emit(OpCodes.Ldc_I4, projections[0]); // projection 1
                    hc.AlternativeProjectionImpl.Emit(OpCodes.Ldc_I4, projections[0]); // projection 1
                    hc.ProjectionImpl.Emit(OpCodes.Ceq); // projection==1
                    hc.AlternativeProjectionImpl.Emit(OpCodes.Ceq); // projection==1
                    hc.ProjectionImpl.Emit(OpCodes.Brfalse, projLabel.Value); // <empty>
                    hc.AlternativeProjectionImpl.Emit(OpCodes.Brfalse, altProjLabel.Value); // <empty>
                }
                else
                {
                    // With several values, each beq jumps into the field's code on a match, and
                    // the br after the loop skips the field if none match; for example, {2, 5}
                    // renders as "if(projection == 2 || projection == 5)".
                    texts?.Write("if(");
                    bool v = false;
                    Label inProjLabel = hc.ProjectionImpl.DefineLabel(), inAltProjLabel = hc.AlternativeProjectionImpl.DefineLabel();
                    foreach (int otherState in projections)
                    {
                        if (texts is not null)
                        {
                            if (v)
                                texts.Write(" || ");
                            else
                                v = true;
                            texts.Write(FormattableString.Invariant($"projection == {otherState}"));
                        }
                        hc.ProjectionImpl.Emit(OpCodes.Ldarg_1); // this
                        hc.AlternativeProjectionImpl.Emit(OpCodes.Ldarg_1); // this
                        hc.ProjectionImpl.Emit(OpCodes.Ldc_I4, otherState); // this otherState
                        hc.AlternativeProjectionImpl.Emit(OpCodes.Ldc_I4, otherState); // this otherState
                        hc.ProjectionImpl.Emit(OpCodes.Beq, inProjLabel); // this
                        hc.AlternativeProjectionImpl.Emit(OpCodes.Beq, inAltProjLabel); // this
                    }
                    if (texts is not null)
                    {
                        texts.WriteLine(')');
                        disposers.Add(texts.OpenScope());
                    }
                    hc.ProjectionImpl.Emit(OpCodes.Br, projLabel.Value); // this
                    hc.AlternativeProjectionImpl.Emit(OpCodes.Br, altProjLabel.Value); // this
                    hc.ProjectionImpl.MarkLabel(inProjLabel); // this
                    hc.AlternativeProjectionImpl.MarkLabel(inAltProjLabel); // this
                }
            }
        }
        // The loader pushes argument 0, the state, then the field's value or its address as the
        // callee requests; the text names it "state." plus the field name.
        CreateGetHashCode(
            hc,
            fieldInfo.FieldType,
            (a, loadAddress) =>
            {
                a.AllTexts?.Write(String.Concat("state.", fieldInfo.Name));
                a.NormalImpl.Emit(OpCodes.Ldarg_0); // state
                a.ProjectionImpl?.Emit(OpCodes.Ldarg_0); // state
                a.AlternativeImpl.Emit(OpCodes.Ldarg_0); // state
                a.AlternativeProjectionImpl?.Emit(OpCodes.Ldarg_0); // state
                a.NormalImpl.Emit(loadAddress ? OpCodes.Ldflda : OpCodes.Ldfld, fieldInfo); // state.Field
                a.ProjectionImpl?.Emit(loadAddress ? OpCodes.Ldflda : OpCodes.Ldfld, fieldInfo); // state.Field
                a.AlternativeImpl.Emit(loadAddress ? OpCodes.Ldflda : OpCodes.Ldfld, fieldInfo); // state.Field
                a.AlternativeProjectionImpl?.Emit(loadAddress ? OpCodes.Ldflda : OpCodes.Ldfld, fieldInfo); // state.Field
            }
        );
        // Closes the text scopes in reverse order of opening, then marks the skip labels so they
        // land just after the field's code in the projection variants.
        for (int i = disposers.Count - 1; i >= 0; i--)
            disposers[i].Dispose();
        if (projLabel != null)
            hc.ProjectionImpl.MarkLabel(projLabel.Value);
        if (altProjLabel != null)
            hc.AlternativeProjectionImpl.MarkLabel(altProjLabel.Value);
    }

    /// <summary>
    /// Chooses the hash emitter by field type. A StateObjectWrapper&lt;T&gt; is unwrapped once: the
    /// loader is wrapped to read the wrapper's Object field, and T is dispatched instead. Rank-1
    /// arrays go to the array emitter, MutableNullable&lt;&gt; to the nullable emitter, and
    /// everything else to CreateSimpleGetHashCode. The loader's bool asks it to push an address
    /// instead of a value.
    /// </summary>
    private void CreateGetHashCode(HashCodeMethods hc, Type fieldType, Action<HashCodeMethods, bool> loadField)
    {
        if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(StateObjectWrapper<>))
        {
            var oldLoadField = loadField;
            var objectField = GetField(fieldType, nameof(StateObjectWrapper<object>.Object));
            // The wrapper is loaded by value, and its Object field is then read in each generator
            // that is present.
            loadField = (a, _) =>
            {
                oldLoadField(a, false);
                a.NormalImpl.Emit(OpCodes.Ldfld, objectField);
                a.ProjectionImpl?.Emit(OpCodes.Ldfld, objectField);
                a.AlternativeImpl.Emit(OpCodes.Ldfld, objectField);
                a.AlternativeProjectionImpl?.Emit(OpCodes.Ldfld, objectField);
            };
            fieldType = fieldType.GetGenericArguments()[0];
        }
        if (fieldType.IsArray && fieldType.GetArrayRank() == 1)
            CreateArrayGetHashCode(hc, fieldType, loadField);
        else if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(MutableNullable<>))
            CreateNullableGetHashCode(hc, fieldType, loadField);
        else
            CreateSimpleGetHashCode(hc, fieldType, loadField);
    }
    /// <summary>
    /// Emits an array's hash: multiplies the running hash on each generator's stack by 179, then
    /// loops over the elements and hashes each one by recursing into CreateGetHashCode, so every
    /// element updates the running value in turn. An empty array adds only the multiplication; for
    /// example, a running value of 2 becomes 358. mul is unchecked, so large values wrap.
    /// </summary>
    private void CreateArrayGetHashCode(HashCodeMethods hc, Type fieldType, Action<HashCodeMethods, bool> loadField)
    {
        Type elementType = fieldType.GetElementType()!;

        //// Create temporary result variables //// 

        hc.AllTexts?.WriteLine("value *= 179;");
        hc.NormalImpl.Emit(OpCodes.Ldc_I4_S, (byte)179); // 179
        hc.ProjectionImpl?.Emit(OpCodes.Ldc_I4_S, (byte)179); // 179
        hc.AlternativeImpl.Emit(OpCodes.Ldc_I4_S, (byte)179); // 179
        hc.AlternativeProjectionImpl?.Emit(OpCodes.Ldc_I4_S, (byte)179); // 179
        hc.NormalImpl.Emit(OpCodes.Mul); // 179
        hc.ProjectionImpl?.Emit(OpCodes.Mul); // 179
        hc.AlternativeImpl.Emit(OpCodes.Mul); // 179
        hc.AlternativeProjectionImpl?.Emit(OpCodes.Mul); // 179
        // Each generator builds a separate method and so needs its own index local. The projection
        // locals exist only when those generators are present.
        LocalBuilder iStd = hc.NormalImpl.DeclareLocal(typeof(int));
        LocalBuilder? iProj = hc.ProjectionImpl?.DeclareLocal(typeof(int));
        LocalBuilder iAlt = hc.AlternativeImpl.DeclareLocal(typeof(int));
        LocalBuilder? iAltProj = hc.AlternativeProjectionImpl?.DeclareLocal(typeof(int));
        hc.NormalImpl.Emit(OpCodes.Ldc_I4_0); // 179 0
        hc.NormalImpl.Emit(OpCodes.Stloc, iStd); // 179
        if (iProj is not null)
        {
            hc.ProjectionImpl!.Emit(OpCodes.Ldc_I4_0); // 179 0
            hc.ProjectionImpl.Emit(OpCodes.Stloc, iProj); // 179
        }
        hc.AlternativeImpl.Emit(OpCodes.Ldc_I4_0); // 179 0
        hc.AlternativeImpl.Emit(OpCodes.Stloc, iAlt); // 179
        if (iAltProj is not null)
        {
            hc.AlternativeProjectionImpl!.Emit(OpCodes.Ldc_I4_0); // 179 0
            hc.AlternativeProjectionImpl.Emit(OpCodes.Stloc, iAltProj); // 179
        }


        //// Create labels and goto start ////

        Label loopLabel = hc.NormalImpl.DefineLabel(); // 179
        Label? projLoopLabel = hc.ProjectionImpl?.DefineLabel();
        Label altLoopLabel = hc.AlternativeImpl.DefineLabel(); // 179
        Label? altProjLoopLabel = hc.AlternativeProjectionImpl?.DefineLabel(); // 179
                                                                               // Skip over long loop.
        Label endLabel = hc.NormalImpl.DefineLabel(); // 179
        Label? projEndLabel = hc.ProjectionImpl?.DefineLabel();
        Label altEndLabel = hc.AlternativeImpl.DefineLabel(); // 179
        Label? altProjEndLabel = hc.AlternativeProjectionImpl?.DefineLabel(); // 179
                                                                              // Loop starts here
        hc.NormalImpl.MarkLabel(loopLabel); // 179
        hc.ProjectionImpl?.MarkLabel(projLoopLabel!.Value);
        hc.AlternativeImpl.MarkLabel(altLoopLabel); // 179
        hc.AlternativeProjectionImpl?.MarkLabel(altProjLoopLabel!.Value);

        //// Loop condition ////

        int i = hc.GetUniqueNumber();
        hc.AllTexts?.Write(FormattableString.Invariant($"for(int i_{i} = 0; i_{i} < "));
        loadField(hc, false); // 179 field
        hc.AllTexts?.WriteLine(FormattableString.Invariant($".Length; ++i_{i})"));
        Disposer? scope = hc.AllTexts?.OpenScope();
        hc.NormalImpl.Emit(OpCodes.Ldlen); // 179 field[].Length
        hc.ProjectionImpl?.Emit(OpCodes.Ldlen); // 179 field[].Length
        hc.AlternativeImpl.Emit(OpCodes.Ldlen); // 179 field[].Length
        hc.AlternativeProjectionImpl?.Emit(OpCodes.Ldlen); // 179 field[].Length
        hc.NormalImpl.Emit(OpCodes.Ldloc, iStd); // 179 field[].Length i
        hc.ProjectionImpl?.Emit(OpCodes.Ldloc, iProj!); // 179 field[].Length i
        hc.AlternativeImpl.Emit(OpCodes.Ldloc, iAlt); // 179 field[].Length i
        hc.AlternativeProjectionImpl?.Emit(OpCodes.Ldloc, iAltProj!); // 179 field[].Length i
        // Exits once Length <= i. The running hash stays on the stack across every iteration.
        hc.NormalImpl.Emit(OpCodes.Ble, endLabel); // 179
        hc.ProjectionImpl?.Emit(OpCodes.Ble, projEndLabel!.Value);
        hc.AlternativeImpl.Emit(OpCodes.Ble, altEndLabel); // 179
        hc.AlternativeProjectionImpl?.Emit(OpCodes.Ble, altProjEndLabel!.Value);

        // The element loader reloads the array by value on each use and indexes it with the
        // current local. It uses ldelema when the callee asks for an address.
        CreateGetHashCode(
            hc,
            elementType,
            (a, loadAddress) =>
            {
                loadField(a, false);
                a.AllTexts?.Write(FormattableString.Invariant($"[i_{i}]"));
                a.NormalImpl.Emit(OpCodes.Ldloc, iStd); // 179 field i
                a.ProjectionImpl?.Emit(OpCodes.Ldloc, iProj!); // 179field i
                a.AlternativeImpl.Emit(OpCodes.Ldloc, iAlt); // 179 field i
                a.AlternativeProjectionImpl?.Emit(OpCodes.Ldloc, iAltProj!); // 179 field i
                a.NormalImpl.Emit(loadAddress ? OpCodes.Ldelema : OpCodes.Ldelem, elementType); // 179 field[i]
                a.ProjectionImpl?.Emit(loadAddress ? OpCodes.Ldelema : OpCodes.Ldelem, elementType); // 179 field[i]
                a.AlternativeImpl.Emit(loadAddress ? OpCodes.Ldelema : OpCodes.Ldelem, elementType); // 179 field[i]
                a.AlternativeProjectionImpl?.Emit(loadAddress ? OpCodes.Ldelema : OpCodes.Ldelem, elementType); // 179 field[i]
            }
        );

        hc.NormalImpl.Emit(OpCodes.Ldloc, iStd); // 179 field[i] i
        hc.ProjectionImpl?.Emit(OpCodes.Ldloc, iProj!); // 179 field[i] i
        hc.AlternativeImpl.Emit(OpCodes.Ldloc, iAlt); // 179 field[i] i
        hc.AlternativeProjectionImpl?.Emit(OpCodes.Ldloc, iAltProj!); // 179 field[i] i
        hc.NormalImpl.Emit(OpCodes.Ldc_I4_1); // 179 field[i] i 1
        hc.ProjectionImpl?.Emit(OpCodes.Ldc_I4_1); // 179 field[i] i 1
        hc.AlternativeImpl.Emit(OpCodes.Ldc_I4_1); // 179 field[i] i 1
        hc.AlternativeProjectionImpl?.Emit(OpCodes.Ldc_I4_1); // 179 field[i] i 1
        // Checked increment of each generator's index, then a branch back to the loop test.
        hc.NormalImpl.Emit(OpCodes.Add_Ovf); // 179 field[i] i+1
        hc.ProjectionImpl?.Emit(OpCodes.Add_Ovf); // 179 field[i] i+1
        hc.AlternativeImpl.Emit(OpCodes.Add_Ovf); // 179 field[i] i+1
        hc.AlternativeProjectionImpl?.Emit(OpCodes.Add_Ovf); // 179 field[i] i+1
        hc.NormalImpl.Emit(OpCodes.Stloc, iStd); // 179 field[i]
        hc.ProjectionImpl?.Emit(OpCodes.Stloc, iProj!); // 179 field[i]
        hc.AlternativeImpl.Emit(OpCodes.Stloc, iAlt); // 179 field[i]
        hc.AlternativeProjectionImpl?.Emit(OpCodes.Stloc, iAltProj!); // 179 field[i]
        hc.NormalImpl.Emit(OpCodes.Br, loopLabel); // 179 field[i]
        hc.ProjectionImpl?.Emit(OpCodes.Br, projLoopLabel!.Value);
        hc.AlternativeImpl.Emit(OpCodes.Br, altLoopLabel); // 179 field[i]
        hc.AlternativeProjectionImpl?.Emit(OpCodes.Br, altProjLoopLabel!.Value);

        // Closes the text scope before the end labels, so the rendered loop body ends where the IL
        // loop ends.
        if (scope.HasValue)
            scope.Value.Dispose();
        hc.NormalImpl.MarkLabel(endLabel); // 179
        hc.ProjectionImpl?.MarkLabel(projEndLabel!.Value);
        hc.AlternativeImpl.MarkLabel(altEndLabel); // 179
        hc.AlternativeProjectionImpl?.MarkLabel(altProjEndLabel!.Value);
    }

    /// <summary>
    /// Emits the hash of a MutableNullable: multiplies the running hash by 157, then hashes Value
    /// through recursion only when HasValue is true. An empty value adds only the multiplication;
    /// for example, 2 becomes 314.
    /// </summary>
    private void CreateNullableGetHashCode(HashCodeMethods hc, Type fieldType, Action<HashCodeMethods, bool> loadField)
    {
        FieldInfo hasValueField = GetField(fieldType, "HasValue");
        FieldInfo valueField = GetField(fieldType, "Value");

        hc.AllTexts?.WriteLine("value *= 157;");
        hc.NormalImpl.Emit(OpCodes.Ldc_I4_S, (byte)157);
        hc.ProjectionImpl?.Emit(OpCodes.Ldc_I4_S, (byte)157);
        hc.AlternativeImpl.Emit(OpCodes.Ldc_I4_S, (byte)157);
        hc.AlternativeProjectionImpl?.Emit(OpCodes.Ldc_I4_S, (byte)157);
        hc.NormalImpl.Emit(OpCodes.Mul);
        hc.ProjectionImpl?.Emit(OpCodes.Mul);
        hc.AlternativeImpl.Emit(OpCodes.Mul);
        hc.AlternativeProjectionImpl?.Emit(OpCodes.Mul);

        hc.AllTexts?.Write("if(");
        Label endLabel = hc.NormalImpl.DefineLabel();
        Label? projLabel = hc.ProjectionImpl?.DefineLabel();
        Label altLabel = hc.AlternativeImpl.DefineLabel();
        Label? altProjLabel = hc.AlternativeProjectionImpl?.DefineLabel();
        // Asks the loader for an address, so HasValue is read in place; the nested Value loader
        // does the same.
        loadField(hc, true);
        hc.AllTexts?.WriteLine(".HasValue)");
        Disposer? scope = hc.AllTexts?.OpenScope();
        hc.NormalImpl.Emit(OpCodes.Ldfld, hasValueField);
        hc.ProjectionImpl?.Emit(OpCodes.Ldfld, hasValueField);
        hc.AlternativeImpl.Emit(OpCodes.Ldfld, hasValueField);
        hc.AlternativeProjectionImpl?.Emit(OpCodes.Ldfld, hasValueField);
        // An empty value skips the Value hashing and jumps to each generator's end label.
        hc.NormalImpl.Emit(OpCodes.Brfalse, endLabel);
        hc.ProjectionImpl?.Emit(OpCodes.Brfalse, projLabel!.Value);
        hc.AlternativeImpl.Emit(OpCodes.Brfalse, altLabel);
        hc.AlternativeProjectionImpl?.Emit(OpCodes.Brfalse, altProjLabel!.Value);
        CreateGetHashCode(
            hc,
            fieldType.GetGenericArguments()[0],
            (a, loadAddress) =>
            {
                loadField(a, true);
                a.AllTexts?.Write(".Value");
                a.NormalImpl.Emit(loadAddress ? OpCodes.Ldflda : OpCodes.Ldfld, valueField);
                a.ProjectionImpl?.Emit(loadAddress ? OpCodes.Ldflda : OpCodes.Ldfld, valueField);
                a.AlternativeImpl.Emit(loadAddress ? OpCodes.Ldflda : OpCodes.Ldfld, valueField);
                a.AlternativeProjectionImpl?.Emit(loadAddress ? OpCodes.Ldflda : OpCodes.Ldfld, valueField);
            }
        );

        // Closes the "if" text scope before the end labels are marked, matching where the skipped
        // IL resumes.
        if (scope.HasValue)
            scope.Value.Dispose();
        hc.NormalImpl.MarkLabel(endLabel);
        hc.ProjectionImpl?.MarkLabel(projLabel!.Value);
        hc.AlternativeImpl.MarkLabel(altLabel);
        hc.AlternativeProjectionImpl?.MarkLabel(altProjLabel!.Value);
    }
}
