/*
 * Emits IL through Reflection.Emit for the compiled state type. It builds copy helpers that
 * unshare wrapped objects, writes and reads single fields with BinaryWriter and BinaryReader, and
 * generates loads of variables, array elements, datatype members and option values. Field metadata
 * is looked up by (automaton, symbol), falling back to the global key (null, symbol). The public
 * compile entry points refuse to run until isCompiled is set, then hand off to the singleton
 * compilers. GenerateLoad recurses on composite lvalues, loading the container's address first and
 * then stepping into the element, member or option value.
 */
using System;
using System.Linq;
using System.Reflection.Emit;

using Pelrifen.Modularity;
using Pelrifen.Expressions;
using static Pelrifen.Exploration.Formulas.Formula;

namespace Pelrifen.Exploration.Compiled
{
	public sealed partial class CompiledState
	{
		/// <summary>
		/// Builds or reuses a static "CopyWrappedObject(ref T)" for a StateObjectWrapper&lt;&gt; or
		/// MutableNullable&lt;&gt; type, recursing into the types it contains. copyMethods memoizes
		/// results, and a null entry means the type needs no copy helper.
		/// </summary>
		private void CreateCopyMethod(System.Reflection.Emit.TypeBuilder tb, System.Type type)
		{
			// Guards against rebuilding a type and, because the entry is stored before the body is
			// emitted, stops endless recursion on types that refer to themselves.
			if (copyMethods.ContainsKey(type))
				return;

			Type unwrappedType;
			bool isNullable = false;
			// Sets isNullable as a side effect of the condition, and only does so for generic
			// types whose definition is not StateObjectWrapper<>.
			if (!type.IsGenericType || (type.GetGenericTypeDefinition() != typeof(StateObjectWrapper<>) && !(isNullable = type.GetGenericTypeDefinition() == typeof(MutableNullable<>))))
			{
				copyMethods.Add(type, null);
				return;
			}

			unwrappedType = type.GetGenericArguments()[0];

			var copyMethod = tb.DefineMethod("CopyWrappedObject", System.Reflection.MethodAttributes.FamANDAssem | System.Reflection.MethodAttributes.Family | System.Reflection.MethodAttributes.Static,
				typeof(void), new Type[] { type.MakeByRefType() });
			// Registered before the body is generated, so recursive calls for contained types
			// already see this method.
			copyMethods.Add(type, copyMethod);
			var ilgen = copyMethod.GetILGenerator();

			// One-dimensional arrays get a fresh array of the same length. Each slot is copied
			// over from the old array, so the elements themselves are copied by value and not
			// cloned.
			if (!isNullable && unwrappedType.IsArray && unwrappedType.GetArrayRank() == 1)
			{
				var elementType = unwrappedType.GetElementType();
				// Ensures the element type has a copy helper as well, although this body does not
				// call it.
				CreateCopyMethod(tb, elementType);
				var outerArrayLocal = ilgen.DeclareLocal(unwrappedType);
				// Stack trace: [addr, addr, addr], then the old array is read and kept in
				// outerArrayLocal, its length sizes the new array, and the stfld stores the new
				// array into Object. That leaves [addr], which the following ldfld turns into
				// [newArray].
				ilgen.Emit(OpCodes.Ldarg_0);
				ilgen.Emit(OpCodes.Dup);
				ilgen.Emit(OpCodes.Dup);
				ilgen.Emit(OpCodes.Ldfld, type.GetField("Object"));
				ilgen.Emit(OpCodes.Dup);
				ilgen.Emit(OpCodes.Stloc, outerArrayLocal);
				ilgen.Emit(OpCodes.Ldlen);
				ilgen.Emit(OpCodes.Newarr, elementType);
				ilgen.Emit(OpCodes.Stfld, type.GetField("Object"));
				ilgen.Emit(OpCodes.Ldfld, type.GetField("Object"));
				// The loop counter starts at zero because emitted locals are zero-initialised by
				// default.
				var iLocal = ilgen.DeclareLocal(typeof(int));
				var loopStartLabel = ilgen.DefineLabel();
				var loopEndLabel = ilgen.DefineLabel();
				ilgen.MarkLabel(loopStartLabel);
				ilgen.Emit(OpCodes.Dup);
				ilgen.Emit(OpCodes.Ldlen);
				ilgen.Emit(OpCodes.Ldloc, iLocal);
				// Leaves the loop once length <= i. For example, with length 2 the loop runs for i
				// = 0 and i = 1, and exits when i reaches 2.
				ilgen.Emit(OpCodes.Ble, loopEndLabel);
				ilgen.Emit(OpCodes.Dup);
				ilgen.Emit(OpCodes.Ldloc, iLocal);
				ilgen.Emit(OpCodes.Ldloc, outerArrayLocal);
				ilgen.Emit(OpCodes.Ldloc, iLocal);
				ilgen.Emit(OpCodes.Ldelem, elementType);
				// Performs newArray[i] = oldArray[i] while the duplicated new array stays on the
				// stack for the next iteration.
				ilgen.Emit(OpCodes.Stelem, elementType);
				ilgen.Emit(OpCodes.Ldloc, iLocal);
				ilgen.Emit(OpCodes.Ldc_I4_1);
				// Checked increment of the loop counter.
				ilgen.Emit(OpCodes.Add_Ovf);
				ilgen.Emit(OpCodes.Stloc, iLocal);
				ilgen.Emit(OpCodes.Br, loopStartLabel);
				ilgen.MarkLabel(loopEndLabel);
				// Discards the new array that stayed on the stack throughout the loop.
				ilgen.Emit(OpCodes.Pop);
			}
			else if (!isNullable && unwrappedType.BaseType.Equals(typeof(DatatypeBase)))
			{
				// Datatype objects are replaced by the result of their type's clone method. The
				// address is pushed twice: once for the stfld target and once to read the current
				// object.
				ilgen.Emit(OpCodes.Ldarg_0);
				ilgen.Emit(OpCodes.Ldarg_0);
				ilgen.Emit(OpCodes.Ldfld, GetField(type, "Object"));
				ilgen.Emit(OpCodes.Call, LookupCustomType(unwrappedType).CloneMethod); //Returns a new object
				ilgen.Emit(OpCodes.Stfld, GetField(type, "Object"));
				var objType = customTypes.Values.First(ct => ct.Type.Equals(unwrappedType));
				// Ensures copy helpers exist for every field type of the datatype, so nested
				// wrapped fields can be unshared later.
				foreach (var fi in objType.FieldInfos.Values)
					CreateCopyMethod(tb, fi.FieldType);
			}
			else if (isNullable)
			{
				// An option only needs work when its payload has a copy helper. Otherwise the
				// emitted body is just a return.
				CreateCopyMethod(tb, unwrappedType);
				if (copyMethods[unwrappedType] != null)
				{
					var endLabel = ilgen.DefineLabel();
					ilgen.Emit(OpCodes.Ldarg_0);
					ilgen.Emit(OpCodes.Ldfld, GetField(type, "HasValue"));
					// Empty options are left untouched. A present value is copied in place through
					// its address.
					ilgen.Emit(OpCodes.Brfalse_S, endLabel);
					ilgen.Emit(OpCodes.Ldarg_0);
					ilgen.Emit(OpCodes.Ldflda, GetField(type, "Value"));
					ilgen.Emit(OpCodes.Call, copyMethods[unwrappedType]);
					ilgen.MarkLabel(endLabel);
				}
			}
			else
			{
				throw new NotImplementedException();
			}

			// Wrappers (not options) are marked unshared once their content has been replaced,
			// which is why this store is skipped for MutableNullable.
			if (!isNullable)
			{
				ilgen.Emit(OpCodes.Ldarg_0);
				ilgen.Emit(OpCodes.Ldc_I4_0);
				ilgen.Emit(OpCodes.Stfld, GetField(type, "IsShared"));
			}
			ilgen.Emit(OpCodes.Ret);
		}

		/// <summary>
		/// Emits IL that writes one field of the instance in argument 0 to the BinaryWriter in
		/// argument 1.
		/// </summary>
		private void CreateSerialize(System.Reflection.Emit.ILGenerator ilgen, System.Reflection.FieldInfo fieldInfo)
		{
			var fieldType = fieldInfo.FieldType;

			Action pushValue;
			// For wrapped fields, the value written is the wrapper's Object, and the type used for
			// overload selection is the wrapped type.
			if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(StateObjectWrapper<>))
			{
				var objectField = GetField(fieldType, "Object");
				fieldType = fieldType.GetGenericArguments()[0];
				pushValue = () =>
				{
					ilgen.Emit(OpCodes.Ldarg_0);
					ilgen.Emit(OpCodes.Ldflda, fieldInfo);
					ilgen.Emit(OpCodes.Ldfld, objectField);
				};
			}
			else
			{
				pushValue = () =>
				{
					ilgen.Emit(OpCodes.Ldarg_0);
					ilgen.Emit(OpCodes.Ldfld, fieldInfo);
				};
			}

			// The six primitive array types use the matching typed BinarySerializable.Serialize
			// overload.
			if (typeof(byte[]).Equals(fieldType) || typeof(short[]).Equals(fieldType) || typeof(int[]).Equals(fieldType)
				|| typeof(uint[]).Equals(fieldType) || typeof(double[]).Equals(fieldType) || typeof(bool[]).Equals(fieldType))
			{
				ilgen.Emit(OpCodes.Ldarg_1);
				pushValue();
				ilgen.Emit(OpCodes.Call, typeof(BinarySerializable).GetMethod("Serialize", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null,
					new System.Type[] { typeof(System.IO.BinaryWriter), fieldType }, null));
				return;
			}

			// Next choice is a BinaryWriter.Write overload whose single parameter type equals the
			// field type exactly. For example, an int field picks Write(int).
			var writeMethod = (from m in typeof(System.IO.BinaryWriter).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
							   where m.Name == "Write" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.Equals(fieldType)
							   select m).FirstOrDefault();
			if (writeMethod != null)
			{
				ilgen.Emit(OpCodes.Ldarg_1);
				pushValue();
				ilgen.Emit(OpCodes.Callvirt, writeMethod);
				return;
			}

			// Any other type falls back to Serialize(BinaryWriter, object), boxing value types
			// first.
			ilgen.Emit(OpCodes.Ldarg_1);
			pushValue();
			if (fieldType.IsValueType)
				ilgen.Emit(OpCodes.Box, fieldType);
			var serializeMethodInfo = typeof(BinarySerializable).GetMethod("Serialize", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null,
				new System.Type[] { typeof(System.IO.BinaryWriter), typeof(object) }, null);
			ilgen.Emit(OpCodes.Call, serializeMethodInfo);
		}

		/// <summary>
		/// Emits IL that reads one field from the BinaryReader in argument 1 and stores it into the
		/// instance in argument 0. Argument 0 is always pushed before the read so that popValue's
		/// stfld has its target.
		/// </summary>
		private void CreateDeserialize(System.Reflection.Emit.ILGenerator ilgen, System.Reflection.FieldInfo fieldInfo)
		{
			var fieldType = fieldInfo.FieldType;

			Action popValue;
			if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(StateObjectWrapper<>))
			{
				var field = GetField(fieldType, "Object");
				fieldType = fieldType.GetGenericArguments()[0];
				// Wrapped fields get a new wrapper built from the read value and false before the
				// store.
				popValue = () =>
				{
					ilgen.Emit(OpCodes.Ldc_I4_0);
					ilgen.Emit(OpCodes.Newobj, fieldInfo.FieldType.GetConstructor(new System.Type[] { fieldType, typeof(bool) }));
					ilgen.Emit(OpCodes.Stfld, fieldInfo);
				};
			}
			else
			{
				popValue = () =>
				{
					ilgen.Emit(OpCodes.Stfld, fieldInfo);
				};
			}

			//Read known primitive types
			if (typeof(byte[]).Equals(fieldType) || typeof(short[]).Equals(fieldType) || typeof(int[]).Equals(fieldType)
				|| typeof(uint[]).Equals(fieldType) || typeof(double[]).Equals(fieldType) || typeof(bool[]).Equals(fieldType))
			{
				// Picks the name suffix of the BinarySerializable.DeserializeXxx method that
				// matches the array type.
				string typeName;
				if (typeof(byte[]).Equals(fieldType)) { typeName = "ByteArray"; }
				else if (typeof(short[]).Equals(fieldType)) { typeName = "Int16Array"; }
				else if (typeof(int[]).Equals(fieldType)) { typeName = "Int32Array"; }
				else if (typeof(uint[]).Equals(fieldType)) { typeName = "UInt32Array"; }
				else if (typeof(double[]).Equals(fieldType)) { typeName = "DoubleArray"; }
				else if (typeof(bool[]).Equals(fieldType)) { typeName = "BooleanArray"; }
				else throw new NotImplementedException();

				ilgen.Emit(OpCodes.Ldarg_0);
				ilgen.Emit(OpCodes.Ldarg_1);
				ilgen.Emit(OpCodes.Call, typeof(BinarySerializable).GetMethod("Deserialize" + typeName, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public));
				popValue();
				return;
			}

			System.Reflection.MethodInfo readMethod = null;
			// Looks for a parameterless Read method returning the field type. The length check
			// excludes Read itself, so an int field finds ReadInt32, for example.
			foreach (var method in typeof(System.IO.BinaryReader).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
				if (method.Name.StartsWith("Read") && method.Name.Length != 4 && method.GetParameters().Length == 0 && method.ReturnType.Equals(fieldType))
				{
					readMethod = method;
					break;
				}

			if (readMethod != null)
			{
				ilgen.Emit(OpCodes.Ldarg_0);
				ilgen.Emit(OpCodes.Ldarg_1);
				ilgen.Emit(OpCodes.Callvirt, readMethod);
				popValue();
				return;
			}

			// Fallback: passes the field's Type (built from its token) to
			// BinarySerializable.Deserialize, then unboxes or casts the object result to the field
			// type.
			ilgen.Emit(OpCodes.Ldarg_0);
			ilgen.Emit(OpCodes.Ldarg_1);
			ilgen.Emit(OpCodes.Ldtoken, fieldType);
			ilgen.Emit(OpCodes.Call, typeof(Type).GetMethod("GetTypeFromHandle", new Type[] { typeof(RuntimeTypeHandle) }));
			ilgen.Emit(OpCodes.Call, typeof(BinarySerializable).GetMethod("Deserialize", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public));
			ilgen.Emit(OpCodes.Unbox_Any, fieldType);
			popValue();
		}

		/// <summary>
		/// Transient symbols are looked up in transientFieldInfos, all others in stateFieldInfos. A
		/// scoped key is tried first, then the global key with a null automaton.
		/// </summary>
		private System.Reflection.FieldInfo GetFieldInfo(Automaton.Automaton scope, VariableSymbol sym)
		{
			var key = Pair.Create(scope, sym);
			var values = (sym != null && sym.IsTransient) ? transientFieldInfos : stateFieldInfos;
			return values.ContainsKey(key) ? values[key] : values[Pair.Create<Pelrifen.Automaton.Automaton, VariableSymbol>(null, sym)];
		}

		/// <summary>
		/// Returns -1 for transient variables. Otherwise it returns the position of the scoped key
		/// in stateFieldInfos, falling back to the position of the global key.
		/// </summary>
		public int GetStateVariableIndex(Automaton.Automaton scope, VariableSymbol sym)
		{
			if (sym != null && sym.IsTransient)
				return -1;

			var key = Pair.Create(scope, sym);
			return stateFieldInfos.ContainsKey(key) ? stateFieldInfos.IndexOf(key) : stateFieldInfos.IndexOf(Pair.Create<Pelrifen.Automaton.Automaton, VariableSymbol>(null, sym));
		}

		/// <summary>
		/// Functions are keyed by symbol alone, and the scope argument is not used.
		/// </summary>
		internal void AddMethodInfo(Automaton.Automaton scope, UserDefinedFunctionSymbol sym, System.Reflection.MethodInfo mi, System.Type[] parameterTypes)
		{
			userDefinedFunctionInfos.Add(sym, Pair.Create(mi, parameterTypes));
		}

		public Pair<System.Reflection.MethodInfo, System.Type[]> GetMethodInfo(Automaton.Automaton scope, UserDefinedFunctionSymbol sym)
		{
			return userDefinedFunctionInfos[sym];
		}

		public System.Type CompileExpression(Expression expression, CompilationState state, System.Type desiredType = null)
		{
			if (!isCompiled)
				throw new InvalidOperationException();

			return ExpressionCompiler.Instance.Compile(expression, this, state, desiredType);
		}

		public void CompileSymbolicExpression(Expression expression, CompilationState state)
		{
			if (!isCompiled)
				throw new InvalidOperationException();

			SymbolicExpressionCompiler.Instance.Compile(expression, this, state);
			// The symbolic compiler leaves a Formula on the stack, and the emitted virtual call
			// replaces it with the result of Optimize.
			state.ILGen.Emit(OpCodes.Callvirt, typeof(Formulas.Formula).GetMethod("Optimize"));
		}

		public void CompileScaledTimeConstraint(Expression expression, System.Reflection.Emit.ILGenerator ilgen, Pelrifen.Automaton.Automaton scope, Pelrifen.Automaton.Location location, Action<ILGenerator> pushStateVariableAddress, Action<ILGenerator> pushTimeConstraintAddress)
		{
			// Scaled constraints are compiled exactly like ordinary time constraints.
			CompileTimeConstraint(expression, ilgen, scope, location, pushStateVariableAddress, pushTimeConstraintAddress);
		}

		public void CompileTimeConstraint(Expression expression, System.Reflection.Emit.ILGenerator ilgen, Automaton.Automaton scope, Automaton.Location location, Action<ILGenerator> pushStateVariableAddress, Action<ILGenerator> pushTimeConstraintAddress)
		{
			if (!isCompiled)
				throw new InvalidOperationException();

			// Only the generator, scope, location and state-address pusher are supplied. The four
			// remaining state entries are null.
			var state = new CompilationState(ilgen, scope, location, pushStateVariableAddress, null, null, null, null);
			TimeConstraintCompiler.Instance.Compile(expression, this, state, pushTimeConstraintAddress);
		}

		/// <summary>
		/// Emits code that pushes an lvalue's value, or its address when loadAddress is set, and
		/// returns its runtime type. With generateCode false, only the type is computed.
		/// unshareWrappedObjects copies shared wrapped content on the access path before it is
		/// used.
		/// </summary>
		internal System.Type GenerateLoad(LValue expression, CompilationState lstate, CompilationState rstate, bool generateCode, bool unshareWrappedObjects = false, bool loadAddress = false)
		{
			if (!isCompiled)
				throw new InvalidOperationException();

			var ilgen = lstate.ILGen;
			var scope = lstate.Scope;

			if (expression is VariableReference vr)
			{
				// Name resolution order is function parameters, then locals, then transient
				// variables, then state variables.
				if (lstate.FunctionParameters != null && lstate.FunctionParameters.ContainsKey(vr.Variable))
				{
					return GenerateFunctionParameterLoad(vr.Variable, lstate, ilgen, generateCode, unshareWrappedObjects, loadAddress);
				}
				else if (lstate.LocalVariables != null && lstate.LocalVariables.ContainsKey(vr.Variable))
				{
					return GenerateLocalVariableLoad(vr.Variable, lstate, ilgen, generateCode, unshareWrappedObjects, loadAddress);
				}
				else if (vr.Variable.IsTransient)
				{
					// If the caller provides transient storage, the stored value is loaded like a
					// state variable.
					if (lstate.PushTransientVariableAddress != null)
						return GenerateStateOrTransientVariableLoad(vr.Variable, ilgen, scope, lstate.PushTransientVariableAddress, generateCode, unshareWrappedObjects, loadAddress);

					var desiredType = ExpandStackType(GetRuntimeType(((ValueSymbol)vr.Variable).Type));
					if (generateCode)
					{
						// Without storage, the transient's defining expression is compiled inline.
						// This happens directly when the variable is global (Item2 null) or
						// belongs to the current scope with a known location. A per-location
						// override from TransientValues takes precedence over the default
						// expression in Item1.
						if ((rstate.Location != null && rstate.Scope != null && rstate.Scope == transientVariableInfos[vr.Variable].Item2) || transientVariableInfos[vr.Variable].Item2 == null)
						{
							var expr = rstate.Location?.TransientValues.FirstOrDefault(a => a.Variable == vr.Variable)?.Right;
							if (expr == null)
								expr = transientVariableInfos[vr.Variable].Item1;
							var tt = ExpressionCompiler.Instance.Compile(expr, this, rstate, desiredType, generateCode);
							if (!desiredType.Equals(tt))
								ExpressionCompiler.ErrorUnexpectedType(expr);
						}
						else
						{
							// The transient belongs to another automaton, so its expression
							// depends on that automaton's location. The value stored under the
							// null-symbol key of tvScope is loaded and serves as the index into
							// tvScope.Locations for the jump table.
							var tvScope = transientVariableInfos[vr.Variable].Item2;
							var localState = rstate.WithScope(tvScope);
							GenerateStateOrTransientVariableLoad(null, ilgen, tvScope, rstate.PushStateVariableAddress, generateCode);
							if (generateCode)
							{
								var postJumpTableLabel = ilgen.DefineLabel();
								CompilerHelper.CreateJumpTable(ilgen, tvScope.Locations.Length, i =>
								{
									var location = tvScope.Locations[i];
									// Locations that define the transient compile its expression
									// in the owning scope. The others load the value stored in
									// this instance's transient field.
									if (location.TransientValues.Any(a => a.Variable == vr.Variable))
									{
										var stype = ExpressionCompiler.Instance.Compile(location.TransientValues.First(a => a.Variable == vr.Variable).Right, this, localState, desiredType, generateCode);
										if (!desiredType.Equals(stype))
											ErrorUnexpectedType(vr);
									}
									else
									{
										ilgen.Emit(OpCodes.Ldarg_0);
										ilgen.Emit(OpCodes.Ldflda, this.transientFieldInfos[Pair.Create(tvScope, vr.Variable)]);
										if (desiredType.IsValueType)
										{
											//Unshare if this is a structure type that contains reference semantics
											UnshareWrappedObject(ilgen, desiredType);
											ilgen.Emit(OpCodes.Ldobj, desiredType);
										}
										else
										{
											//Check if this datatype was wrapped, and duplicate shared objects if yes
											UnannotateWrappedDatatype(desiredType, ilgen);
											var labelUnwrapped = ilgen.DefineLabel();
											ilgen.Emit(OpCodes.Dup);
											// Wrapped reference values are unwrapped only when the
											// object on the stack is actually the wrapper type.
											ilgen.Emit(OpCodes.Isinst, WrapType(desiredType));
											ilgen.Emit(OpCodes.Brfalse_S, labelUnwrapped);
											UnwrapObject(desiredType, ilgen);
											ilgen.MarkLabel(labelUnwrapped);
										}
									}
								});
								ilgen.MarkLabel(postJumpTableLabel);
							}
						}
					}
					return desiredType;
				}
				else
				{
					// In symbolic time mode, clocks and continuous variables have no concrete
					// value to load, so referencing them is a compile-time error.
					if (config.TimeType == ExplorationTimeType.Symbolic && (ClockType.Instance.Equals(((ValueSymbol)vr.Variable).Type) || ContinuousType.Instance.Equals(((ValueSymbol)vr.Variable).Type)))
						throw new ErrorException(string.Empty, "Clocks and continuous variables cannot be referenced here.", vr.Location);
					return GenerateStateOrTransientVariableLoad(vr.Variable, ilgen, scope, lstate.PushStateVariableAddress, generateCode, unshareWrappedObjects, loadAddress);
				}
			}
			else if (expression is ArrayAccess aa)
			{
				// The array is loaded by address so its wrapper's Object field can be read. The
				// element type comes from the wrapper's generic argument.
				var arrayType = GenerateLoad(aa.Array, lstate, rstate, generateCode, unshareWrappedObjects, true);
				var elementType = arrayType.GetGenericArguments()[0].GetElementType();
				if (generateCode)
				{
					ilgen.Emit(OpCodes.Ldfld, arrayType.GetField("Object"));
					var indexerType = ExpressionCompiler.Instance.Compile(aa.Indexer, this, rstate, typeof(int));
					if (!typeof(int).Equals(indexerType) && !typeof(long).Equals(indexerType) && !typeof(uint).Equals(indexerType) && !typeof(ulong).Equals(indexerType))
						throw new ErrorException(string.Empty, "Invalid array indexer type.", aa.Indexer.Location);
					// 64-bit indices are converted to native int with overflow checking, signed
					// for long and unsigned for ulong.
					if (typeof(long).Equals(indexerType) || typeof(ulong).Equals(indexerType))
					{
						ilgen.Emit(typeof(long).Equals(indexerType) ? OpCodes.Conv_Ovf_I : OpCodes.Conv_Ovf_I_Un);
						indexerType = typeof(IntPtr);
					}
					var indexerLocal = ilgen.DeclareLocal(indexerType);
					ilgen.Emit(OpCodes.Stloc, indexerLocal);
					var labelBoundsCheckedSuccessful = ilgen.DefineLabel();
					ilgen.Emit(OpCodes.Dup);
					ilgen.Emit(OpCodes.Ldlen);
					ilgen.Emit(OpCodes.Ldloc, indexerLocal);
					// Continues only when length > index. For example, length 3 with index 3 fails
					// the check and throws an ExplorationException with a null location.
					ilgen.Emit(OpCodes.Bgt, labelBoundsCheckedSuccessful);
					ilgen.Emit(OpCodes.Ldstr, "Index was outside the bounds of the array.");
					ilgen.Emit(OpCodes.Ldnull);
					ilgen.Emit(OpCodes.Newobj, typeof(ExplorationException).GetConstructor(new Type[] { typeof(string), typeof(ILocation) }));
					ilgen.Emit(OpCodes.Throw);
					ilgen.MarkLabel(labelBoundsCheckedSuccessful);
					ilgen.Emit(OpCodes.Ldloc, indexerLocal);
					// An element address is needed both for a caller-requested address and for
					// unsharing in place.
					ilgen.Emit((loadAddress || unshareWrappedObjects) ? OpCodes.Ldelema : OpCodes.Ldelem, elementType);
					if (unshareWrappedObjects)
					{
						//Unshare if this is an array containing reference semantics
						UnshareWrappedObject(ilgen, elementType, ilg => ilg.Emit(OpCodes.Dup));
						if (!loadAddress)
							ilgen.Emit(OpCodes.Ldobj, elementType);
					}
				}
				return elementType;
			}
			else if (expression is DatatypeAccess da)
			{
				// The member is checked before the structure is loaded, so the error is reported
				// even when no code is generated.
				var t = this.customTypes[(Datatype)da.Structure.Type];
				if (!t.FieldInfos.ContainsKey(da.MemberName))
					throw new ErrorException(string.Empty, "Invalid datatype member access.", da.Location);
				var typeType = GenerateLoad(da.Structure, lstate, rstate, generateCode, unshareWrappedObjects, true);
				var rtType = typeType.GetGenericArguments()[0];
				if (generateCode)
				{
					// Reads the wrapped datatype instance out of its wrapper, then loads the
					// member from it.
					ilgen.Emit(OpCodes.Ldfld, typeType.GetField("Object"));
					var fieldInfo = t.FieldInfos[da.MemberName];
					var ft = fieldInfo.FieldType;
					ilgen.Emit((loadAddress || unshareWrappedObjects) ? OpCodes.Ldflda : OpCodes.Ldfld, fieldInfo);
					if (unshareWrappedObjects)
					{
						//Unshare if this is a field containing reference semantics
						UnshareWrappedObject(ilgen, ft, ilg => ilg.Emit(OpCodes.Dup));
						if (!loadAddress)
							ilgen.Emit(OpCodes.Ldobj, ft);
					}
				}
				return t.FieldInfos[da.MemberName].FieldType;
			}
			else if (expression is OptionAccess oa)
			{
				var srcType = GenerateLoad(oa.Variable, lstate, rstate, generateCode, unshareWrappedObjects, true);
				// Accessing the empty option's value is rejected at compile time. Other options
				// get a runtime HasValue check.
				if (typeof(EmptyOption).Equals(srcType))
					throw new ErrorException(string.Empty, "Cannot access the value of the empty option.", oa.Location);
				var rtType = srcType.GetGenericArguments()[0];
				if (generateCode)
				{
					var labelEnd = ilgen.DefineLabel();
					ilgen.Emit(OpCodes.Dup);
					ilgen.Emit(OpCodes.Ldfld, srcType.GetField("HasValue"));
					ilgen.Emit(OpCodes.Brtrue_S, labelEnd);
					ilgen.Emit(OpCodes.Ldstr, "Attempted to access the value of an empty option.");
					ilgen.Emit(OpCodes.Ldnull);
					ilgen.Emit(OpCodes.Newobj, typeof(ExplorationException).GetConstructor(new Type[] { typeof(string), typeof(ILocation) }));
					ilgen.Emit(OpCodes.Throw);
					ilgen.MarkLabel(labelEnd);
					ilgen.Emit((loadAddress || unshareWrappedObjects) ? OpCodes.Ldflda : OpCodes.Ldfld, srcType.GetField("Value"));
					if (unshareWrappedObjects)
					{
						//Unshare if this is an option containing reference semantics
						UnshareWrappedObject(ilgen, rtType, ilg => ilg.Emit(OpCodes.Dup));
						if (!loadAddress)
							ilgen.Emit(OpCodes.Ldobj, rtType);
					}
				}
				return rtType;
			}
			else
			{
				// Any other lvalue kind is rejected with this error.
				throw new ErrorException(string.Empty, "Derivatives are not yet supported.", expression.Location);
			}
		}

		/// <summary>
		/// Loads a function argument by its index in FunctionParameters, or its address when
		/// loadAddress is set. unshareWrappedObjects has no effect here. The symbol's runtime type
		/// is returned even when no code is emitted.
		/// </summary>
		internal System.Type GenerateFunctionParameterLoad(VariableSymbol sym, CompilationState state, ILGenerator ilgen, bool generateCode = true, bool unshareWrappedObjects = false, bool loadAddress = false)
		{
			if (generateCode)
			{
				var index = state.FunctionParameters[sym];
				ilgen.Emit(loadAddress ? OpCodes.Ldarga : OpCodes.Ldarg, index);
			}
			return GetRuntimeType(((ValueSymbol)sym).Type);
		}

		/// <summary>
		/// Same as the parameter load, but for locals indexed through LocalVariables.
		/// </summary>
		internal System.Type GenerateLocalVariableLoad(VariableSymbol sym, CompilationState state, ILGenerator ilgen, bool generateCode = true, bool unshareWrappedObjects = false, bool loadAddress = false)
		{
			if (generateCode)
			{
				var index = state.LocalVariables[sym];
				ilgen.Emit(loadAddress ? OpCodes.Ldloca : OpCodes.Ldloc, index);
			}
			return GetRuntimeType(((ValueSymbol)sym).Type);
		}

		/// <summary>
		/// Pushes the state through the caller's pusher, then reads regionField from it, by address
		/// unless loadAddress is false.
		/// </summary>
		internal void GenerateLoadRegion(ILGenerator ilgen, Action<ILGenerator> pushStateVariableAddress, bool loadAddress = true)
		{
			pushStateVariableAddress(ilgen);
			ilgen.Emit(loadAddress ? OpCodes.Ldflda : OpCodes.Ldfld, regionField);
		}
	}
}
