/*
 * Emits IL through an ILGenerator that loads, assigns and range-checks variables held as fields of
 * the generated state and transient types, and exposes the compiled types and clock indices once
 * compilation has finished. CompileAssignment drives a store: GeneratePushStorageLocation pushes
 * the target container, the expression compiler pushes the value, and GenerateStore checks bounds
 * and writes the field or array element. In Regions or Zones time mode, clock assignments skip
 * this path and become Reset calls on the region or difference bound matrix. Loads of
 * copy-on-write wrapped objects can first copy a shared object, so the stored value is not changed
 * through an alias.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using MathNet.Numerics;
using Pelrifen.Automaton;
using Pelrifen.Bindings;
using Pelrifen.Collections;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Reflection.Emit;
using OpCodes = System.Reflection.Emit.OpCodes;

namespace Pelrifen.Exploration.Compiled
{
	public sealed partial class CompiledState
	{
		private static readonly VariableSymbol RegionVariable = new VariableSymbol("clockRegion",
			RealType.Instance);
		private static int typeCount = 0;

		/// <summary>
		/// Returns the field type even when generateCode is false, so callers can ask for a
		/// variable's type without emitting anything. In Regions or Zones mode, clock and
		/// continuous variables are rejected here because this method only reads them as fields.
		/// </summary>
		internal Type GenerateStateOrTransientVariableLoad(VariableSymbol sym, ILGenerator ilgen, Automaton.Automaton scope, Action<ILGenerator> pushStateOrTransientVariableAddress, bool generateCode = true, bool unshareWrappedObjects = false, bool loadAddress = false)
		{
			if (sym != null)
			{
				if (this.config.TimeType == ExplorationTimeType.Regions || this.config.TimeType == ExplorationTimeType.Zones)
				{
					if (ClockType.Instance.Equals(sym.Type) || ContinuousType.Instance.Equals(sym.Type))
						throw new InvalidOperationException();
				}
			}

			var fi = this.GetFieldInfo(scope, sym);
			if (generateCode)
			{
				pushStateOrTransientVariableAddress(ilgen);
				// For a StateObjectWrapper field, the field address is pushed and kept on the
				// stack while UnshareWrappedObject runs, using Dup as its loader; Ldobj then reads
				// the wrapper by value unless the caller wants the address.
				if (unshareWrappedObjects && fi.FieldType.IsGenericType && fi.FieldType.GetGenericTypeDefinition() == typeof(StateObjectWrapper<>))
				{
					ilgen.Emit(OpCodes.Ldflda, fi);
					UnshareWrappedObject(ilgen, fi.FieldType, ilg => ilg.Emit(OpCodes.Dup));
					if (!loadAddress)
						ilgen.Emit(System.Reflection.Emit.OpCodes.Ldobj, fi.FieldType);
				}
				else
					ilgen.Emit(loadAddress ? System.Reflection.Emit.OpCodes.Ldflda : System.Reflection.Emit.OpCodes.Ldfld, fi);
			}

			return fi.FieldType;
		}

		/// <summary>
		/// Expects the wrapper address on the stack and leaves exactly that address there on every
		/// path. Each MutableNullable layer is unwrapped through its Value address. The object is
		/// copied through copyMethods only when IsShared is set, and code is skipped when any
		/// HasValue is false.
		/// </summary>
		private void UnshareWrappedObject(ILGenerator ilgen, Type wrappedType, Action<ILGenerator> loadObjectAddress)
		{
			Label endLabel = ilgen.DefineLabel();
			Label retLabel = ilgen.DefineLabel();

			bool firstNullable = false;
			while (wrappedType.IsGenericType && wrappedType.GetGenericTypeDefinition() == typeof(MutableNullable<>))
			{
				loadObjectAddress(ilgen);
				ilgen.Emit(OpCodes.Ldfld, wrappedType.GetField("HasValue"));
				// On the first layer only the outer address is on the stack, so a missing value
				// goes to endLabel, which pops nothing; on deeper layers an inner Value address is
				// also on the stack and must be popped at retLabel.
				ilgen.Emit(OpCodes.Brfalse, firstNullable ? retLabel : endLabel);
				if (!firstNullable)
					loadObjectAddress(ilgen);
				ilgen.Emit(OpCodes.Ldflda, wrappedType.GetField("Value"));
				wrappedType = wrappedType.GetGenericArguments()[0];
				if (!firstNullable)
				{
					firstNullable = true;
					// From here on, loads duplicate the innermost Value address, and each deeper
					// Ldflda replaces it. For MutableNullable<MutableNullable<T>> the stack is
					// outer, then inner Value address, when IsShared is tested.
					loadObjectAddress = ilg => ilg.Emit(OpCodes.Dup);
				}
			}

			loadObjectAddress(ilgen);
			ilgen.Emit(OpCodes.Ldfld, wrappedType.GetField("IsShared"));
			ilgen.Emit(OpCodes.Brfalse, retLabel);
			loadObjectAddress(ilgen);
			ilgen.Emit(OpCodes.Call, copyMethods[wrappedType]);

			ilgen.MarkLabel(retLabel);
			// Removes the inner Value address pushed by the nullable loop, leaving only the
			// original address as the caller expects.
			if (firstNullable)
				ilgen.Emit(OpCodes.Pop);

			ilgen.MarkLabel(endLabel);
		}

		public void CompileAssignment(LValue lhs, Expression rhs, ILGenerator ilgen,
			Automaton.Automaton scope, Location location,
			Action<ILGenerator> pushSourceStateVariableAddress, Action<ILGenerator> pushSourceTransientVariableAddress,
			Action<ILGenerator> pushTargetStateVariableAddress, Action<ILGenerator> pushTargetTransientVariableAddress,
			Action<ILGenerator> pushSamplingExpressionEvaluatorAddress, Action<ILGenerator> pushZoneAddress)
		{
			if (!this.isCompiled)
				throw new InvalidOperationException();

			// A clock assignment must have a form ClockReset.Parse accepts; it is compiled only as
			// a reset of that clock's index in clockVariableIndices and returns without any field
			// store.
			if (lhs is VariableReference)
			{
				if (this.config.TimeType == ExplorationTimeType.Regions || this.config.TimeType == ExplorationTimeType.Zones)
				{
					if (ClockType.Instance.Equals(((VariableReference)lhs).Variable.Type))
					{
						ClockReset assignment;
						ClockReset.Parse(lhs, rhs, out assignment);

						if (this.config.TimeType == ExplorationTimeType.Regions)
						{
							// Load region, load index, call Reset
							GenerateLoadRegion(ilgen, pushTargetStateVariableAddress, true);
							ilgen.Emit(OpCodes.Ldc_I4, this.clockVariableIndices[assignment.Clock]);
							ilgen.Emit(OpCodes.Call, typeof(Region).GetMethod("Reset", new Type[] { typeof(int) }));
						}
						else
						{
							// Load zone, load index, call Reset
							pushZoneAddress(ilgen);
							ilgen.Emit(OpCodes.Ldc_I4, this.clockVariableIndices[assignment.Clock]);
							ilgen.Emit(OpCodes.Call, typeof(DifferenceBoundMatrix).GetMethod("Reset", new Type[] { typeof(int) }));
						}

						return;
					}
				}
			}

			var state = new CompilationState(ilgen, scope, location, pushSourceStateVariableAddress, pushSourceTransientVariableAddress, pushSamplingExpressionEvaluatorAddress);

			// Order matters: the target object, or array and index, must be on the stack below the
			// value for the Stfld or Stelem emitted by GenerateStore. The returned type is passed
			// to the expression compiler as the expected result type.
			var type = GeneratePushStorageLocation(lhs, pushTargetStateVariableAddress, pushTargetTransientVariableAddress, state);

			var rhsType = ExpressionCompiler.Instance.Compile(rhs, this, state, type);

			GenerateStore(lhs, rhsType, ilgen, scope, rhs);
		}

		/// <summary>
		/// Mirrors the CLR evaluation stack, which holds byte and short values as int32. For
		/// example, short becomes int, while long and int are returned as they are.
		/// </summary>
		private static Type ExpandStackType(Type type)
		{
			if (typeof(byte).Equals(type) || typeof(short).Equals(type))
				return typeof(int);
			return type;
		}

		private Type GeneratePushStorageLocation(LValue element,
			Action<ILGenerator> pushTargetStateVariableAddress, Action<ILGenerator> pushTargetTransientVariableAddress, CompilationState state)
		{
			if (!this.isCompiled)
				throw new InvalidOperationException();

			// Array and datatype containers are loaded through the target delegates, while the
			// index expression below is compiled with the source state, so indices are read from
			// the state before the assignment.
			var targetState = new CompilationState(state.ILGen, state.Scope, state.Location, pushTargetStateVariableAddress, pushTargetTransientVariableAddress);

			{
				var varReference = element as VariableReference;
				if (varReference != null)
				{
					if (varReference.Variable.IsTransient)
						pushTargetTransientVariableAddress(state.ILGen);
					else
						pushTargetStateVariableAddress(state.ILGen);

					return this.GetFieldInfo(state.Scope, varReference.Variable).FieldType;
				}
			}

			{
				var arrayAccess = element as ArrayAccess;
				if (arrayAccess != null)
				{
					// Loads the wrapper of the array's container. Its first generic argument is
					// the array type, and the Object field holds the array instance onto which the
					// index is pushed.
					var varReferenceType = this.GenerateLoad(arrayAccess.Array, targetState, state, true, true);
					var varReferenceElementType = varReferenceType.GetGenericArguments()[0];
					state.ILGen.Emit(OpCodes.Ldfld, varReferenceType.GetField("Object"));
					var indexType = ExpressionCompiler.Instance.Compile(arrayAccess.Indexer, this, state, typeof(int));
					// Only int, long, uint and ulong indices pass; any other type, such as a real,
					// is a compile error at the indexer's location.
					if (!typeof(int).Equals(indexType) && !typeof(long).Equals(indexType) && !typeof(uint).Equals(indexType) && !typeof(ulong).Equals(indexType))
						throw new ErrorException(string.Empty, "Invalid array indexer type.", arrayAccess.Indexer.Location);
					return varReferenceElementType.GetElementType();
				}
			}

			{
				var structureAccess = element as DatatypeAccess;
				if (structureAccess != null)
				{
					var ct = this.customTypes[(Datatype)structureAccess.Structure.Type];
					if (!ct.FieldInfos.ContainsKey(structureAccess.MemberName))
						throw new ErrorException(string.Empty, "Invalid datatype member access.", element.Location);

					var varReferenceType = this.GenerateLoad(structureAccess.Structure, targetState, state, true, true);
					var varReferenceElementType = varReferenceType.GetGenericArguments()[0];
					state.ILGen.Emit(OpCodes.Ldfld, varReferenceType.GetField("Object"));

					return ct.FieldInfos[structureAccess.MemberName].FieldType;
				}
			}

			{
				var optionAccess = element as OptionAccess;
				if (optionAccess != null)
				{
					throw new ErrorException(string.Empty, "An option access cannot be assigned to.", optionAccess.Location);
				}
			}

			throw new NotImplementedException();
		}

		/// <summary>
		/// Pushes only the state address, whatever symbol is given.
		/// </summary>
		[Obsolete]
		internal void GeneratePushStorageLocation(VariableSymbol sym, ILGenerator ilgen, Action<ILGenerator> pushTargetStateVariableAddress)
		{
			pushTargetStateVariableAddress(ilgen);
		}

		private void GenerateStore(LValue element, Type type, ILGenerator ilgen, Automaton.Automaton scope, Expression rhs = null)
		{
			if (!this.isCompiled)
				throw new InvalidOperationException();

			if (element is VariableReference)
			{
				var varRef = (VariableReference)element;
				var fi = this.GetFieldInfo(scope, varRef.Variable);
				GenerateBoundsCheck(ilgen, fi, 0, "variable \"" + varRef.Variable.Name + "\"", rhs);
				ilgen.Emit(System.Reflection.Emit.OpCodes.Stfld, fi);
			}
			else if (element is ArrayAccess)
			{
				var arrayAccess = (ArrayAccess)element;
				var arrayTarget = arrayAccess.Array;
				var id = 1;
				// Walks inward to the root variable or datatype member, counting array nesting.
				// For a[i][j], id ends at 2; an option access is passed through without adding a
				// level.
				while (!(arrayTarget is VariableReference || arrayTarget is DatatypeAccess))
				{
					var curArrayAccess = arrayTarget as ArrayAccess;
					if (curArrayAccess != null)
					{
						arrayTarget = curArrayAccess.Array;
						id++;
					}
					else
					{
						var curOptionAccess = arrayTarget as OptionAccess;
						if (curOptionAccess != null)
						{
							arrayTarget = curOptionAccess.Variable;
						}
						else
						{
							throw new NotImplementedException();
						}
					}
				}

				FieldInfo fi = null;
				string varName = null;
				var varRef = arrayTarget as VariableReference;
				if (varRef != null)
				{
					fi = this.GetFieldInfo(scope, varRef.Variable);
					varName = "variable \"" + varRef.Variable.Name + "\"";
				}
				else
				{
					var structureAccess = arrayTarget as DatatypeAccess;
					if (structureAccess != null)
					{
						var ct = this.customTypes[(Datatype)structureAccess.Structure.Type];
						if (!ct.FieldInfos.ContainsKey(structureAccess.MemberName))
							throw new ErrorException(string.Empty, "Invalid datatype member access.", arrayTarget.Location);

						fi = ct.FieldInfos[structureAccess.MemberName];
						varName = "datatype member \"" + structureAccess.MemberName + "\"";
					}
				}

				// The recorded bounds apply only when their level equals id, so a bound on scalar
				// elements of a two-level array is not applied to a one-level store.
				GenerateBoundsCheck(ilgen, fi, id, "element of " + varName, rhs);
				ilgen.Emit(OpCodes.Stelem, type);
			}
			else if (element is DatatypeAccess)
			{
				var memberAccess = (DatatypeAccess)element;
				var ct = this.customTypes[(Datatype)memberAccess.Structure.Type];
				if (!ct.FieldInfos.ContainsKey(memberAccess.MemberName))
					throw new ErrorException(string.Empty, "Invalid datatype member access.", element.Location);

				var fi = ct.FieldInfos[memberAccess.MemberName];
				GenerateBoundsCheck(ilgen, fi, 0, "datatype member \"" + memberAccess.MemberName + "\"", rhs);
				ilgen.Emit(OpCodes.Stfld, ct.FieldInfos[memberAccess.MemberName]);
			}
			else if (element is OptionAccess)
			{
				throw new ErrorException(string.Empty, "An option access cannot be assigned to.", ((OptionAccess)element).Location);
			}
			else
				throw new NotImplementedException();
		}

		/// <summary>
		/// Checks only fields with recorded bounds, and only when GenerateSafeCode is set. Item1
		/// and Item2 are the optional lower and upper bounds, and Item3 is the array level they
		/// apply to.
		/// </summary>
		private void GenerateBoundsCheck(ILGenerator ilgen, FieldInfo fieldInfo, int arrayLevel, string errorObjectRef, Expression rhs = null)
		{
			if (this.config.GenerateSafeCode && this.boundedFields.ContainsKey(fieldInfo))
			{
				var fieldInfoBounds = this.boundedFields[fieldInfo];
				if (fieldInfoBounds.Item3 != arrayLevel)
					return;

				if (rhs != null)
				{
					// A constant right-hand side inside the bounds needs no runtime check; for
					// example, storing 5 into a field bounded by 0 and 10 emits nothing.
					var nRhs = rhs as NumericValue;
					if (nRhs != null)
					{
						if ((fieldInfoBounds.Item1 == null || nRhs.Value >= fieldInfoBounds.Item1.Value) && (fieldInfoBounds.Item2 == null || nRhs.Value <= fieldInfoBounds.Item2.Value))
							return;
					}

					// For a missing bound the matching side is set to Zero rather than computed,
					// so the null test below depends only on the bounds that exist.
					NumericValue minValueRhs = fieldInfoBounds.Item1 != null ? rhs.GetMinimumValue() as NumericValue : NumericValue.Zero;
					NumericValue maxValueRhs = fieldInfoBounds.Item2 != null ? rhs.GetMaximumValue() as NumericValue : NumericValue.Zero;

					if (minValueRhs != null && maxValueRhs != null)
					{
						if ((fieldInfoBounds.Item1 == null || minValueRhs.Value >= fieldInfoBounds.Item1.Value) && (fieldInfoBounds.Item2 == null || maxValueRhs.Value <= fieldInfoBounds.Item2.Value))
							return;
					}
				}

				// stack: #
				ilgen.Emit(OpCodes.Dup);
				if (ExpressionCompiler.IsInt32StackType(fieldInfo.FieldType))
				{
					// Uses the cheaper int32 check only when both bounds fit in int; an absent
					// bound becomes int.MinValue or int.MaxValue.
					if ((fieldInfoBounds.Item1 == null || (fieldInfoBounds.Item1.Value >= int.MinValue && fieldInfoBounds.Item1.Value <= int.MaxValue))
						&& (fieldInfoBounds.Item2 == null || (fieldInfoBounds.Item2.Value >= int.MinValue && fieldInfoBounds.Item2.Value <= int.MaxValue)))
					{
						if (fieldInfoBounds.Item1 != null)
							ilgen.Emit(OpCodes.Ldc_I4, (int)fieldInfoBounds.Item1.Value);
						else
							ilgen.Emit(OpCodes.Ldc_I4, int.MinValue);

						if (fieldInfoBounds.Item2 != null)
							ilgen.Emit(OpCodes.Ldc_I4, (int)fieldInfoBounds.Item2.Value);
						else
							ilgen.Emit(OpCodes.Ldc_I4, int.MaxValue);

						ilgen.Emit(OpCodes.Ldstr, errorObjectRef);
						ilgen.Emit(OpCodes.Call, typeof(RuntimeLibrary).GetMethod("CheckBounds", new Type[] { typeof(int), typeof(int), typeof(int), typeof(string) }));
						return;
					}
				}

				// stack: long value = #
				if (!typeof(long).Equals(fieldInfo.FieldType))
					ilgen.Emit(OpCodes.Conv_I8);

				if (fieldInfoBounds.Item1 != null)
					ilgen.Emit(OpCodes.Ldc_I8, fieldInfoBounds.Item1.Value);
				else
					ilgen.Emit(OpCodes.Ldc_I8, long.MinValue);

				if (fieldInfoBounds.Item2 != null)
					ilgen.Emit(OpCodes.Ldc_I8, fieldInfoBounds.Item2.Value);
				else
					ilgen.Emit(OpCodes.Ldc_I8, long.MaxValue);

				ilgen.Emit(OpCodes.Ldstr, errorObjectRef);
				ilgen.Emit(OpCodes.Call, typeof(RuntimeLibrary).GetMethod("CheckBounds", new Type[] { typeof(long), typeof(long), typeof(long), typeof(string) }));
			}
		}

		[Obsolete]
		internal void GenerateStore(VariableSymbol sym, ILGenerator ilgen, Automaton.Automaton scope)
		{
			ilgen.Emit(OpCodes.Stfld, this.GetFieldInfo(scope, sym));
		}

		public ExplorationConfiguration Configuration { get { return config; } }

		public int StateVariableCount { get { return this.stateFieldInfos.Count; } }

		/// <summary>
		/// Maps each clock symbol to the index passed to Region.Reset or
		/// DifferenceBoundMatrix.Reset.
		/// </summary>
		public Dictionary<VariableSymbol, int> ClockVariables { get { return this.clockVariableIndices; } }

		public Dictionary<VariableSymbol, int> ContinuousVariables { get { return this.continuousVariableIndices; } }

		/// <summary>
		/// This property and the three after it throw until compilation has finished.
		/// </summary>
		public Type CompiledStateType
		{
			get
			{
				if (!this.isCompiled)
					throw new InvalidOperationException();

				return this.compiledStateType;
			}
		}

		public Type CompiledTransientType
		{
			get
			{
				if (!this.isCompiled)
					throw new InvalidOperationException();

				return this.compiledTransientType;
			}
		}

		public FieldInfo MaximumClockValuesField
		{
			get
			{
				if (!this.isCompiled)
					throw new InvalidOperationException();

				return this.maximumClockValuesField;
			}
		}

		public FieldInfo RegionField
		{
			get
			{
				if (!this.isCompiled)
					throw new InvalidOperationException();

				return this.regionField;
			}
		}

		internal CompiledAutomata CompiledAutomata { get { return this.compiledAutomata; } }

		public int MinAssignmentIndex { get { return this.minAssignmentIndex; } }

		public int MaxAssignmentIndex { get { return this.maxAssignmentIndex; } }

		/// <summary>
		/// Leaves a new LocationTypeInfo on the stack, built from a string array holding the
		/// automaton's location names in the order of automaton.Locations.
		/// </summary>
		internal static void GenerateNewLocationTypeInfo(ILGenerator ilg, Automaton.Automaton automaton)
		{
			var locNames = Array.ConvertAll(automaton.Locations, l => l.Name);
			var localStringArray = ilg.DeclareLocal(typeof(string[]));
			ilg.Emit(OpCodes.Ldc_I4, locNames.Length);
			ilg.Emit(OpCodes.Newarr, typeof(string));
			ilg.Emit(OpCodes.Stloc, localStringArray);
			for (int j = 0; j < locNames.Length; j++)
			{
				ilg.Emit(OpCodes.Ldloc, localStringArray);
				ilg.Emit(OpCodes.Ldc_I4, j);
				ilg.Emit(OpCodes.Ldstr, locNames[j]);
				ilg.Emit(OpCodes.Stelem, typeof(string));
			}
			ilg.Emit(OpCodes.Ldloc, localStringArray);
			ilg.Emit(OpCodes.Newobj, typeof(LocationTypeInfo).GetConstructor(new Type[] { typeof(string[]) }));
		}
	}
}
