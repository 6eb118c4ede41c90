/*
 * Emits IL for members of the compiled state type being built: a GetDerivativeValue override that
 * maps a clock-variable index to a derivative value, plus per-field equality and hash-code code.
 * The equality helpers share one convention: each one loads two operands through caller-supplied
 * loader delegates, returns false from the generated method on a mismatch, and falls through on a
 * match, so the caller must emit the final "return true". Loaders are wrapped in further delegates
 * to reach wrapped objects, array elements and nullable values. Projection-aware entry points
 * guard a field's code with a check on a projection-index argument. GetMethod and GetField resolve
 * members on generic types constructed over types still under construction.
 */
using MathNet.Numerics;
using Pelrifen.Automaton;
using Pelrifen.Automaton.AutomataComposition;
using Pelrifen.Diagnostics;
using Pelrifen.Expressions;
using Pelrifen.Intrinsics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace Pelrifen.Exploration.Compiled {
    public sealed partial class CompiledState {
        /// <summary>
        /// Defines the GetDerivativeValue(int) override on the type under construction and returns
        /// it. For real time, the body branches on the argument as an index into the clock
        /// variables. For any other time type, the body only throws NotSupportedException.
        /// </summary>
        MethodInfo CreateGetDerivativeValue(TypeBuilder tb) {
            var method = tb.DefineMethod(nameof(CompiledState.GetDerivativeValue),
                                         MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual,
                                         typeof(double),
                                         new Type[] { typeof(int) });
            var ilgen = method.GetILGenerator();

            if (config.TimeType == ExplorationTimeType.Real) {
                // Get all the clock variables
                var variables = stateFieldInfos.Keys.Where(p => p.Item2.Type == Type.Clock).ToArray();
                // Get all the differential equations in each automaton in the network
                var deDict = new Dictionary<VariableSymbol, Pair<Automaton.Automaton, DifferentialEquation[]>>();
                // Only the first location's time progress decides whether an automaton drives any
                // derivatives; the other locations are read only when it yields at least one
                // equation.
                foreach (var auto in network.AutomataComposition.Automata) {
                    // Get the variables of each differential equation
                    var (_, locTimeProgress, _) = auto.Automaton.Locations[0].TimeProgress.Expression.ExtractDifferentialEquations();
                    var diffVars = Array.ConvertAll(locTimeProgress, eq => eq.Variable);
                    // Get the differential equations of each location of the automaton
                    if (diffVars.Length > 0) {
                        var autoDiffOrigEqs = Array.ConvertAll(auto.Automaton.Locations, loc => loc.TimeProgress.Expression.ExtractDifferentialEquations().Item2);
                        // Copy the equations over to the complete dictionary
                        foreach (var cvi in variables.Where(v => diffVars.Contains(v.Item2))) {
                            deDict.Add(cvi.Item2, Pair.Create(auto.Automaton, Array.ConvertAll(autoDiffOrigEqs, deo => deo[cvi.Item2.Index])));
                        }
                    }
                }
                // Emit the correct IL
                ilgen.Emit(OpCodes.Ldarg_1);
                // Case i of the jump table serves variables[i], so the int argument indexes the
                // clock entries in the order of stateFieldInfos.Keys. Every clock variable needs a
                // deDict entry, or the indexer throws KeyNotFoundException while this method is
                // being built.
                ilgen.CreateJumpTable(variables.Length, i => {
                    // Decode the actual value from the parameter
                    var varAuto = deDict[variables[i].Item2].Item1;
                    var locDerivEq = deDict[variables[i].Item2].Item2;
                    var cdVarIndex = variables[i].Item2.Index;
                    // Each case body lives in its own protected block; its MergeLabel is where all
                    // paths that pick a derivative meet before the value is returned.
                    var tryCatch = ilgen.CreateExceptionBlock(true);
                    {
                        // Invoke IsValid and LookupCustomType
                        ilgen.Emit(OpCodes.Ldarg_0);
                        ilgen.Emit(OpCodes.Ldstr, varAuto.Name);
                        ilgen.Emit(OpCodes.Ldstr, variables[i].Item2.Name);
                        // Before any derivative is chosen, the custom type is looked up by
                        // automaton name and variable name and handed to IsValidObject.
                        ilgen.Emit(OpCodes.Call, GetMethod(typeof(CompiledState), nameof(CompiledState.LookupCustomType), new Type[] { typeof(string), typeof(string) }));
                        ilgen.Emit(OpCodes.Call, GetMethod(typeof(CompiledState), nameof(CompiledState.IsValidObject), new Type[] { typeof(StateObjectWrapper<object>), typeof(CustomType) }));
                        // Invoke ToValue
                        Dictionary<Expression, LocalBuilder> constants = null;
                        ilgen.CreateSwitch(locDerivEq.Length, j => {
                            // For case j, variants collects Derivatives[j] from every location's
                            // equation; entries can be null. Each distinct non-null expression
                            // gets a double local filled by CreateCIL with its constant value, and
                            // the null entry gets one plain double local.
                            var variants = Array.ConvertAll(locDerivEq, deo => (Expression/*?*/)deo.Derivatives[j]);
                            // Create constants
                            constants = variants.Distinct().ToDictionary(v => v, v => v == null ? ilgen.DeclareLocal(typeof(double)) : v.GetConstant().CreateCIL(ilgen));
                            // Setup the case table
                            ilgen.Emit(OpCodes.Ldarg_0);
                            ilgen.Emit(OpCodes.Ldstr, varAuto.Name);
                            ilgen.Emit(OpCodes.Ldc_I4, cdVarIndex);
                            // GetCaseTableValue, given the automaton name and the variable's
                            // index, pushes the selector for the inner jump table, which has one
                            // case per distinct non-null derivative.
                            ilgen.Emit(OpCodes.Call, GetMethod(typeof(CompiledState), nameof(CompiledState.GetCaseTableValue), new Type[] { typeof(string), typeof(int) }));
                            // Jump table
                            ilgen.CreateJumpTable(variants.Distinct().Count(v => v != null), k => {
                                // Case k emits the constant of the k-th distinct non-null variant
                                // and copies it into the local keyed by the last variant, which
                                // acts as the result slot. The copy is skipped when CreateCIL
                                // hands back that same local.
                                var intConstant = variants.Where(v => v != null).Distinct().ElementAt(k).GetConstant().CreateCIL(ilgen);
                                if (intConstant != constants[variants.Last()]) {
                                    ilgen.Emit(OpCodes.Ldloc, intConstant);
                                    ilgen.Emit(OpCodes.Stloc, constants[variants.Last()]);
                                }
                                // All cases jump straight to the merge label, so only one value
                                // ever lands in the result slot.
                                ilgen.Emit(OpCodes.Br, tryCatch.MergeLabel);
                            });
                            // A selector outside the jump table's range falls through to here and
                            // stores the local declared for the null derivative into the result
                            // slot.
                            ilgen.Emit(OpCodes.Ldloc, constants[variants.LastOrDefault(v => v == null)]);
                            ilgen.Emit(OpCodes.Stloc, constants[variants.Last()]);
                            ilgen.Emit(OpCodes.Br, tryCatch.MergeLabel);
                        }, () => { });
                        // Create return
                        ilgen.MarkLabel(tryCatch.MergeLabel);
                        // The returned double is read from the local keyed by the last location's
                        // derivative at this variable's index.
                        tryCatch.CreateReturnLeave(typeof(double), () => {
                            ilgen.Emit(OpCodes.Ldloc, constants[locDerivEq.Last().Derivatives[cdVarIndex]]);
                        });
                    }
                    // Any exception raised inside the case body is replaced. The catch clause
                    // throws a null reference, which the runtime raises as NullReferenceException,
                    // so callers never see the original exception type.
                    tryCatch.CreateCatchClause(typeof(Exception), () => {
                        ilgen.Emit(OpCodes.Ldnull);
                        ilgen.Emit(OpCodes.Throw);
                    });
                }, null);
            } else {
                // We do not have to verify 'isValid' here, because we don't use derivatives for discrete systems.
                ilgen.ThrowException(typeof(NotSupportedException));
            }

            return method;
        }
        /// <summary>
        /// Type.GetMethod throws NotSupportedException on a generic type constructed over a
        /// TypeBuilder. The fallback finds the method on the generic definition and maps it onto
        /// the constructed type with TypeBuilder.GetMethod. Failures on non-generic types are
        /// rethrown unchanged.
        /// </summary>
        MethodInfo GetMethod(Type t, string methodName, Type[] parameterTypes) {
            try {
                return t.GetMethod(methodName, parameterTypes);
            } catch (NotSupportedException) {
                if (t.IsGenericType) {
                    return TypeBuilder.GetMethod(t, t.GetGenericTypeDefinition().GetMethod(methodName, parameterTypes));
                }
                throw;
            }
        }
        /// <summary>
        /// Field counterpart of GetMethod, using the same NotSupportedException fallback through
        /// TypeBuilder.GetField; it uses no instance state, so it is static.
        /// </summary>
        static FieldInfo GetField(Type t, string fieldName) {
            try {
                return t.GetField(fieldName);
            } catch (NotSupportedException) {
                if (t.IsGenericType) {
                    return TypeBuilder.GetField(t, t.GetGenericTypeDefinition().GetField(fieldName));
                }
                throw;
            }
        }

        /// <summary>
        /// Emits the equality test for one state field, comparing this (arg 0) with arg 1, while
        /// arg 2 carries a projection index. With null projections the test always runs. With an
        /// empty array nothing is emitted, so the field never affects equality. Otherwise the test
        /// runs only when arg 2 equals a listed index; for example, projections {3, 5} with arg 2 =
        /// 4 matches neither beq, and the br skips the test.
        /// </summary>
        void CreateEquals(ILGenerator ilgen, FieldInfo fieldInfo, bool useRefParameter, int[] projections) {
            Label? projectionLabel = null;
            if (projections != null) {
                if (projections.Length == 0) {
                    return;
                }
                projectionLabel = ilgen.DefineLabel();
                // A single index needs only ceq/brfalse; several indexes need a chain of beq jumps
                // to a shared entry label, followed by an unconditional skip.
                if (projections.Length == 1) {
                    // Emit projection index only
                    ilgen.Emit(OpCodes.Ldarg_2);
                    ilgen.Emit(OpCodes.Ldc_I4, projections[0]);
                    ilgen.Emit(OpCodes.Ceq);
                    ilgen.Emit(OpCodes.Brfalse, projectionLabel.Value);
                } else {
                    // Emit projection index only
                    var equalsLabel = ilgen.DefineLabel();
                    foreach (var p in projections) {
                        ilgen.Emit(OpCodes.Ldarg_2);
                        ilgen.Emit(OpCodes.Ldc_I4, p);
                        ilgen.Emit(OpCodes.Beq, equalsLabel);
                    }
                    ilgen.Emit(OpCodes.Br, projectionLabel.Value);
                    ilgen.MarkLabel(equalsLabel);
                }
            }
            CreateEquals(ilgen, fieldInfo.FieldType,
                ilg => { // First object
                    ilg.Emit(OpCodes.Ldarg_0);
                    // Region fields are loaded by address because Region.Equals is invoked on the
                    // first operand and takes the second by reference; every other type is loaded
                    // by value.
                    ilg.Emit((fieldInfo.FieldType.Equals(typeof(Region))) ? OpCodes.Ldflda : OpCodes.Ldfld, fieldInfo);
                },
                ilg => { // Second object
                    // When useRefParameter is set, arg 1 already refers to the other state, so
                    // ldfld reads from it directly. Otherwise arg 1 is the state passed by value,
                    // and ldarga.s takes its address so that both ldfld and ldflda work on it.
                    if (useRefParameter) {
                        ilg.Emit(OpCodes.Ldarg_1);
                    } else {
                        ilg.Emit(OpCodes.Ldarga_S, (byte)1);
                    }
                    ilg.Emit((fieldInfo.FieldType.Equals(typeof(Region))) ? OpCodes.Ldflda : OpCodes.Ldfld, fieldInfo);
                }
            );
            if (projectionLabel.HasValue) {
                ilgen.MarkLabel(projectionLabel.Value);
            }
        }
        /// <summary>
        /// Chooses the comparison by field type. The loaders are invoked more than once (arrays
        /// call them for the length and for every element), so each call must only push its
        /// operand.
        /// </summary>
        void CreateEquals(ILGenerator ilgen, Type fieldType, Action<ILGenerator> loadField1, Action<ILGenerator> loadField2) {
            // StateObjectWrapper<T> values are compared as their Object field: both loaders are
            // extended with an ldfld and the type becomes T, so the dispatch below sees the
            // wrapped type.
            if (fieldType.IsGenericType && (fieldType.GetGenericTypeDefinition() == typeof(StateObjectWrapper<>))) {
                var objectField = GetField(fieldType, nameof(StateObjectWrapper<object>.Object));
                fieldType = fieldType.GetGenericArguments()[0];
                var oldLoadField1 = loadField1;
                loadField1 = ilg => {
                    oldLoadField1(ilg);
                    ilg.Emit(OpCodes.Ldfld, objectField);
                };
                var oldLoadField2 = loadField2;
                loadField2 = ilg => {
                    oldLoadField2(ilg);
                    ilg.Emit(OpCodes.Ldfld, objectField);
                };
            }
            // The order matters: Region and rank-1 arrays are tested before the BaseType check,
            // and types whose direct base is DatatypeBase use their custom type's equality method.
            // Anything unmatched falls back to a plain beq.
            if (typeof(Region).Equals(fieldType)) {
                CreateRegionEquals(ilgen, loadField1, loadField2);
            } else if (fieldType.IsArray && (fieldType.GetArrayRank() == 1)) {
                CreateArrayEquals(ilgen, fieldType, loadField1, loadField2);
            } else if (fieldType.BaseType.Equals(typeof(DatatypeBase))) {
                CreateDatatypeEquals(ilgen, fieldType, loadField1, loadField2);
            } else if (fieldType.IsGenericType && (fieldType.GetGenericTypeDefinition() == typeof(MutableNullable<>))) {
                CreateNullableEquals(ilgen, fieldType, loadField1, loadField2);
            } else {
                CreateSimpleEquals(ilgen, fieldType, loadField1, loadField2);
            }
        }
        /// <summary>
        /// Compares through the type's public static op_Equality; a false result returns false from
        /// the generated method.
        /// </summary>
        void CreateValueTypeOperatorOverrideEquals(ILGenerator ilgen, Type fieldType, Action<ILGenerator> loadField1, Action<ILGenerator> loadField2) {
            var returnTrueLabel = ilgen.DefineLabel();

            loadField1(ilgen);
            loadField2(ilgen);
            ilgen.Emit(OpCodes.Call, fieldType.GetMethod("op_Equality", BindingFlags.Static | BindingFlags.Public));
            ilgen.Emit(OpCodes.Brtrue, returnTrueLabel);
            ilgen.Emit(OpCodes.Ldc_I4_0);
            ilgen.Emit(OpCodes.Ret);

            ilgen.MarkLabel(returnTrueLabel);
        }
        /// <summary>
        /// Arrays that are the same reference, including two nulls, count as equal without reading
        /// any element. Arrays of different length return false. Otherwise the elements are
        /// compared pairwise in a loop.
        /// </summary>
        void CreateArrayEquals(ILGenerator ilgen, Type fieldType, Action<ILGenerator> loadField1, Action<ILGenerator> loadField2) {
            Type elementType = fieldType.GetElementType();

            var refLabel = ilgen.DefineLabel();
            var testLengthLabel = ilgen.DefineLabel();

            // Test reference
            loadField1(ilgen); 
            loadField2(ilgen); 
            // beq on the two references jumps past everything to refLabel, the common exit for
            // equal arrays.
            ilgen.Emit(OpCodes.Beq, refLabel);

            // Test array length
            loadField1(ilgen); 
            ilgen.Emit(OpCodes.Ldlen);
            loadField2(ilgen); 
            ilgen.Emit(OpCodes.Ldlen);
            ilgen.Emit(OpCodes.Ceq);
            ilgen.Emit(OpCodes.Brtrue_S, testLengthLabel);
            ilgen.Emit(OpCodes.Ldc_I4_0);
            ilgen.Emit(OpCodes.Ret);
            ilgen.MarkLabel(testLengthLabel);

            // Create local
            var loopVar = ilgen.DeclareLocal(typeof(int));

            // Create array equality loop
            var loopLabel = ilgen.DefineLabel();
            ilgen.MarkLabel(loopLabel);

            // Check loopIndex < length
            loadField1(ilgen);
            ilgen.Emit(OpCodes.Ldlen);
            ilgen.Emit(OpCodes.Ldloc, loopVar);
            // ble exits once length <= index. For example, length 3 compares indexes 0, 1 and 2
            // and leaves when the index reaches 3. Each element comparison recurses through
            // CreateEquals, so a single mismatch returns false from the whole generated method.
            ilgen.Emit(OpCodes.Ble, refLabel);

            // Test with CreateEquals
            CreateEquals(ilgen, elementType, 
                ilg => { // First object
                    loadField1(ilg);
                    ilg.Emit(OpCodes.Ldloc, loopVar);
                    ilg.Emit(OpCodes.Ldelem, elementType);
                },
                ilg => { // Second object
                    loadField2(ilg);
                    ilg.Emit(OpCodes.Ldloc, loopVar);
                    ilg.Emit(OpCodes.Ldelem, elementType);
                }
            );

            // Increment index, jump back up
            ilgen.Emit(OpCodes.Ldloc, loopVar);
            ilgen.Emit(OpCodes.Ldc_I4_1);
            // add.ovf throws OverflowException instead of wrapping the index.
            ilgen.Emit(OpCodes.Add_Ovf);
            ilgen.Emit(OpCodes.Stloc, loopVar);
            ilgen.Emit(OpCodes.Br, loopLabel);

            // If all previous tests have passed: reference equality
            ilgen.MarkLabel(refLabel);
        }
        /// <summary>
        /// Calls the EqualsMethod of the custom type that LookupCustomType returns for fieldType
        /// when the method is built; a false result returns false.
        /// </summary>
        void CreateDatatypeEquals(ILGenerator ilgen, Type fieldType, Action<ILGenerator> loadField1, Action<ILGenerator> loadField2) {
            var returnTrueLabel = ilgen.DefineLabel();

            loadField1(ilgen);
            loadField2(ilgen);
            ilgen.Emit(OpCodes.Call, LookupCustomType(fieldType).EqualsMethod);
            ilgen.Emit(OpCodes.Brtrue_S, returnTrueLabel);
            ilgen.Emit(OpCodes.Ldc_I4_0);
            ilgen.Emit(OpCodes.Ret);

            ilgen.MarkLabel(returnTrueLabel);
        }
        void CreateRegionEquals(ILGenerator ilgen, Action<ILGenerator> loadField1, Action<ILGenerator> loadField2) {
            var returnTrueLabel = ilgen.DefineLabel();

            loadField1(ilgen);
            loadField2(ilgen);
            // Region.Equals takes its argument by reference, so both loaders must push addresses,
            // which the ldflda in the field-level CreateEquals provides.
            ilgen.Emit(OpCodes.Call, typeof(Region).GetMethod(nameof(Region.Equals), new Type[] { typeof(Region).MakeByRefType() }));
            ilgen.Emit(OpCodes.Brtrue, returnTrueLabel);
            ilgen.Emit(OpCodes.Ldc_I4_0);
            ilgen.Emit(OpCodes.Ret);

            ilgen.MarkLabel(returnTrueLabel);
        }
        /// <summary>
        /// Two MutableNullable values are equal when both lack a value, or when both have one and
        /// the inner values compare equal through the recursive dispatcher.
        /// </summary>
        void CreateNullableEquals(ILGenerator ilgen, Type fieldType, Action<ILGenerator> loadField1, Action<ILGenerator> loadField2) {
            var innerType = fieldType.GetGenericArguments()[0];
            var returnFalseLabel = ilgen.DefineLabel();

            // Quick HasValue test
            loadField1(ilgen);
            ilgen.Emit(OpCodes.Ldfld, GetField(fieldType, "HasValue"));
            loadField2(ilgen);
            ilgen.Emit(OpCodes.Ldfld, GetField(fieldType, "HasValue"));
            // Differing HasValue flags return false. Equal flags jump to returnFalseLabel, which
            // despite its name is where the inner comparison continues.
            ilgen.Emit(OpCodes.Beq_S, returnFalseLabel);
            ilgen.Emit(OpCodes.Ldc_I4_0);
            ilgen.Emit(OpCodes.Ret);

            // Test inner value, since we know they're the same
            ilgen.MarkLabel(returnFalseLabel);
            var returnTrueLabel = ilgen.DefineLabel();
            loadField1(ilgen);
            ilgen.Emit(OpCodes.Ldfld, GetField(fieldType, "HasValue"));
            // Since the flags agree, a missing value on the first operand means both are empty and
            // equal, so Value is never read.
            ilgen.Emit(OpCodes.Brfalse, returnTrueLabel);
            CreateEquals(ilgen, innerType, 
                ilg => { // First object
                    loadField1(ilg);
                    ilg.Emit(OpCodes.Ldfld, GetField(fieldType, "Value"));
                },
                ilg => { // Second object
                    loadField2(ilg);
                    ilg.Emit(OpCodes.Ldfld, GetField(fieldType, "Value"));
                }
            );

            ilgen.MarkLabel(returnTrueLabel);
        }
        /// <summary>
        /// beq compares the two pushed values directly: by value for primitives, by identity for
        /// object references.
        /// </summary>
        static void CreateSimpleEquals(ILGenerator ilgen, Type fieldType, Action<ILGenerator> loadField1, Action<ILGenerator> loadField2) {
            var returnTrueLabel = ilgen.DefineLabel();

            loadField1(ilgen);
            loadField2(ilgen);
            ilgen.Emit(OpCodes.Beq_S, returnTrueLabel);
            ilgen.Emit(OpCodes.Ldc_I4_0);
            ilgen.Emit(OpCodes.Ret);

            ilgen.MarkLabel(returnTrueLabel);
        }

        /// <summary>
        /// Emits one field's hash code into up to four generators: standard, projection, alternate
        /// and projection-alternate. The projection generators read the projection index from arg
        /// 1. With null projections the projection generators get unguarded code. With an empty
        /// array they are nulled locally, so the field feeds only the standard and alternate
        /// hashes. A non-empty array requires both projection generators, because labels are
        /// defined on them.
        /// </summary>
        void CreateGetHashCode(ILGenerator ilgenStd, ILGenerator/*?*/ ilgenProj, ILGenerator ilgenAlt, ILGenerator/*?*/ ilgenProjAlt, FieldInfo fieldInfo, int[] projections) {
            Label? projectionLabel = null, projectionAltLabel = null;
            if (projections != null) {
                if (projections.Length == 0) {
                    ilgenProj = null;
                    ilgenProjAlt = null;
                } else {
                    projectionLabel = ilgenProj.DefineLabel();
                    projectionAltLabel = ilgenProjAlt.DefineLabel();

                    // The same guard as in equality is emitted in lockstep into both projection
                    // generators. Each generator gets its own labels, because a Label is valid
                    // only in the ILGenerator that defined it.
                    if (projections.Length == 1) {
                        // Emit projection index only
                        ilgenProj.Emit(OpCodes.Ldarg_1);
                        ilgenProjAlt.Emit(OpCodes.Ldarg_1);
                        ilgenProj.Emit(OpCodes.Ldc_I4, projections[0]);
                        ilgenProjAlt.Emit(OpCodes.Ldc_I4, projections[0]);
                        ilgenProj.Emit(OpCodes.Ceq);
                        ilgenProjAlt.Emit(OpCodes.Ceq);
                        ilgenProj.Emit(OpCodes.Brfalse, projectionLabel.Value);
                        ilgenProjAlt.Emit(OpCodes.Brfalse, projectionAltLabel.Value);
                    } else {
                        // Emit projection index only
                        var equalsLabelProj = ilgenProj.DefineLabel();
                        var equalsLabelProjAlt = ilgenProjAlt.DefineLabel();
                        foreach (var p in projections) {
                            ilgenProj.Emit(OpCodes.Ldarg_1);
                            ilgenProjAlt.Emit(OpCodes.Ldarg_1);
                            ilgenProj.Emit(OpCodes.Ldc_I4, p);
                            ilgenProjAlt.Emit(OpCodes.Ldc_I4, p);
                            ilgenProj.Emit(OpCodes.Beq, equalsLabelProj);
                            ilgenProjAlt.Emit(OpCodes.Beq, equalsLabelProjAlt);
                        }
                        ilgenProj.Emit(OpCodes.Br, projectionLabel.Value);
                        ilgenProjAlt.Emit(OpCodes.Br, projectionAltLabel.Value);
                        ilgenProj.MarkLabel(equalsLabelProj);
                        ilgenProjAlt.MarkLabel(equalsLabelProjAlt);
                    }
                }
            }
            // The loader pushes this and the field into every non-null generator, as an address
            // when the callee asks for loadAddress and as a value otherwise.
            CreateGetHashCode(ilgenStd, ilgenProj, ilgenAlt, ilgenProjAlt, fieldInfo.FieldType,
                (ilgStd, ilgProj, ilgAlt, ilgProjAlt, loadAddress) => {
                    ilgStd.Emit(OpCodes.Ldarg_0);
                    if (ilgProj != null) { ilgProj.Emit(OpCodes.Ldarg_0); }
                    ilgAlt.Emit(OpCodes.Ldarg_0);
                    if (ilgProjAlt != null) { ilgProjAlt.Emit(OpCodes.Ldarg_0); }
                    ilgStd.Emit(loadAddress ? OpCodes.Ldflda : OpCodes.Ldfld, fieldInfo);
                    if (ilgProj != null) { ilgProj.Emit(loadAddress ? OpCodes.Ldflda : OpCodes.Ldfld, fieldInfo); }
                    ilgAlt.Emit(loadAddress ? OpCodes.Ldflda : OpCodes.Ldfld, fieldInfo);
                    if (ilgProjAlt != null) { ilgProjAlt.Emit(loadAddress ? OpCodes.Ldflda : OpCodes.Ldfld, fieldInfo); }
                }
            );
            if (projectionLabel.HasValue) {
                ilgenProj.MarkLabel(projectionLabel.Value);
            }
            if (projectionAltLabel.HasValue) {
                ilgenProjAlt.MarkLabel(projectionAltLabel.Value);
            }
        }
        /// <summary>
        /// Hash-code dispatcher: unlike equality it has no Region or datatype branch. Anything that
        /// is not a rank-1 array or a MutableNullable goes to CreateSimpleGetHashCode.
        /// </summary>
        void CreateGetHashCode(ILGenerator ilgenStd, ILGenerator ilgenProj, ILGenerator ilgenAlt, ILGenerator ilgenProjAlt, Type fieldType,
                               Action<ILGenerator, ILGenerator, ILGenerator, ILGenerator, bool> loadField) {
            if (fieldType.IsGenericType && (fieldType.GetGenericTypeDefinition() == typeof(StateObjectWrapper<>))) {
                var oldLoadField = loadField;
                var objectField = GetField(fieldType, nameof(StateObjectWrapper<object>.Object));
                loadField = (ilgStd, ilgProj, ilgAlt, ilgProjAlt, loadAddress) => {
                    // A wrapper is always loaded by value before its Object field is read; the
                    // loadAddress the callee requests is not passed on to the inner loader.
                    oldLoadField(ilgStd, ilgProj, ilgAlt, ilgProjAlt, false);
                    ilgStd.Emit(OpCodes.Ldfld, objectField);
                    if (ilgProj != null) { ilgProj.Emit(OpCodes.Ldfld, objectField); }
                    ilgAlt.Emit(OpCodes.Ldfld, objectField);
                    if (ilgProjAlt != null) { ilgProjAlt.Emit(OpCodes.Ldfld, objectField); }
                };
                fieldType = fieldType.GetGenericArguments()[0];
            }
            if (fieldType.IsArray && (fieldType.GetArrayRank() == 1)) {
                CreateArrayGetHashCode(ilgenStd, ilgenProj, ilgenAlt, ilgenProjAlt, fieldType, loadField);
            } 
            else if (fieldType.IsGenericType && (fieldType.GetGenericTypeDefinition() == typeof(MutableNullable<>))) {
                CreateNullableGetHashCode(ilgenStd, ilgenProj, ilgenAlt, ilgenProjAlt, fieldType, loadField);
            } else {
                CreateSimpleGetHashCode(ilgenStd, ilgenProj, ilgenAlt, ilgenProjAlt, fieldType, loadField);
            }
        }
    }
}
