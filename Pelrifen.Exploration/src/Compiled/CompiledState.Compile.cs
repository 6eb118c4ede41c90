/*
 * Builds two value types at run time with Reflection.Emit: a sealed state struct that implements
 * IState<T> over itself, and a companion struct for transient variables. Compile gathers variables
 * from the network's globals and from each automaton and sorts them into clocks, continuous
 * variables, transient variables and ordinary state variables, then orders them. Several IL
 * generators for CompareTo, Equals, GetHashCode, CopyTo, Serialize and Deserialize are opened with
 * a prologue first, receive per-field code from CreateField in field order, and get their closing
 * instructions only after all fields exist. The time type chooses how the Region property and the
 * Delay overloads behave. Static constructors fill the name, type-info and maximum-clock arrays,
 * after which both types are created and the network reference is dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using MathNet.Numerics;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using FieldInfo = System.Reflection.FieldInfo;

namespace Pelrifen.Exploration.Compiled
{
	public sealed partial class CompiledState
	{
		/// <summary>
		/// Runs once per instance: isCompiled is set at the very end, so a second call throws
		/// InvalidOperationException. isCompiled is briefly set to true around
		/// CreateGetDerivativeValue and each clock-bound expression compile, then reset, so those
		/// calls see the instance as compiled while the types are still being built.
		/// </summary>
		public void Compile()
		{
			if (isCompiled)
			{
				throw new InvalidOperationException();
			}

			// Maps each non-location variable to an emitter that pushes that variable's ITypeInfo
			// object. The static constructor uses these emitters to fill the variableTypes array.
			// Location fields have no entry here.
			var stateFieldTypeInfos = new Dictionary<VariableSymbol, Action<ILGenerator>>();
			// Clock and continuous variables are paired with their owning automaton; global ones
			// are paired with null.
			var clockDefinitions = new List<Pair<Automaton.Automaton, VariableSymbol>>();
			var continuousDefinitions = new List<Pair<Automaton.Automaton, VariableSymbol>>();

			// Determine constant clock bounds.
			if (config.TimeType == ExplorationTimeType.Regions || config.TimeType == ExplorationTimeType.Zones)
			{
				// For Regions and Zones every clock bound must reduce to a numeric constant. One
				// half is added before the int conversion, and Math.Max with 0 keeps the stored
				// bound non-negative, so any bound that converts to a negative value is stored as
				// 0.
				foreach (var bound in clockBounds)
				{
					NumericValue boundValue = bound.Value.Optimize() as NumericValue;
					if (boundValue != null)
					{
						clockBoundValues.Add(bound.Key, Math.Max(0, (int)(boundValue.Value + new Rational(1L, 2L))));
					}
					else
					{
						// A bound that does not optimize to a NumericValue, for example one that
						// depends on a variable, stops compilation here.
						throw new ErrorException(string.Empty, "Could not determine maximum value for clock \"" + bound.Key.Name + "\".", bound.Key.Location);
					}
				}
			}

			// Create unique counter as ID.
			int typeIndex = Interlocked.Increment(ref typeCount);
			// The shared counter gives each compilation distinct type names within the same
			// module; the third Compile call, for example, produces State3 and Transient3.
			string typeName = "CompiledAutomata.State" + typeIndex.ToString(CultureInfo.InvariantCulture);
			string transientTypeName = "CompiledAutomata.Transient" + typeIndex.ToString(CultureInfo.InvariantCulture);

			// The state type derives from ValueType, which makes it a struct, and implements
			// IState<> closed over itself.
			TypeBuilder code = compiledAutomata.ModuleBuilder.DefineType(typeName, TypeAttributes.Public | TypeAttributes.Sealed, typeof(ValueType));
			code.AddInterfaceImplementation(typeof(IState<>).MakeGenericType(code));

			// The transient struct implements no interface and gets only fields, CopyTo and a
			// static constructor.
			TypeBuilder transient = compiledAutomata.ModuleBuilder.DefineType(transientTypeName, TypeAttributes.Public | TypeAttributes.Sealed, typeof(ValueType));

			// Add well-known members from interfaces
			{
				ILGenerator ilg;

				// string ToString()
				{
					// ToString() passes the current culture and a null format to the same
					// RuntimeLibrary helper that the two-argument overload uses, so both overloads
					// produce the same text.
					ilg = code.DefineMethod("ToString", MethodAttributes.Public | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final, typeof(string), Type.EmptyTypes).GetILGenerator();
					ilg.Emit(OpCodes.Ldarg_0);
					ilg.Emit(OpCodes.Ldnull);
					ilg.Emit(OpCodes.Call, typeof(CultureInfo).GetProperty("CurrentCulture").GetGetMethod());
					ilg.Emit(OpCodes.Call, typeof(RuntimeLibrary).GetMethod("StateToString").MakeGenericMethod(code));
					ilg.Emit(OpCodes.Ret);
				}

				// string ToString(string format, IFormatProvider formatProvider)
				{
					// Forwards this, the format and the provider unchanged to
					// RuntimeLibrary.StateToString.
					ilg = code.DefineMethod("ToString", MethodAttributes.Public | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final, typeof(string), new Type[] { typeof(string), typeof(IFormatProvider) }).GetILGenerator();
					ilg.Emit(OpCodes.Ldarg_0);
					ilg.Emit(OpCodes.Ldarg_1);
					ilg.Emit(OpCodes.Ldarg_2);
					ilg.Emit(OpCodes.Call, typeof(RuntimeLibrary).GetMethod("StateToString").MakeGenericMethod(code));
					ilg.Emit(OpCodes.Ret);
				}
			}

			// Define custom types.
			CreateCustomTypes();


			// Define methods.

			ILGenerator equalsIlg;
			// These generators stay open while fields are added. CreateField appends per-field
			// code to them, and the shared tail near the end adds the final result: 0 for
			// CompareTo and true for Equals. When every field's code falls through, the states
			// therefore count as equal.
			ILGenerator typedEqualsIlg;
			ILGenerator compareToIlg;
			ILGenerator compareToIlg2;
			ILGenerator compareToIlg3;
			ILGenerator cloneIlg;
			ILGenerator copyToIlg;
			ILGenerator copyToIlg2;
			ILGenerator copyToTransientIlg;
			ILGenerator serializeIlg;
			ILGenerator deserializeIlg;
			MethodBuilder equalsMethod;

			{
				// CompareTo taking the other state by value.
				MethodBuilder compareToMethod = code.DefineMethod("CompareTo", MethodAttributes.Public | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final, typeof(int), new Type[] { code });
				compareToIlg = compareToMethod.GetILGenerator();
			}
			{
				// CompareTo taking the other state by reference.
				MethodBuilder compareToMethod = code.DefineMethod("CompareTo", MethodAttributes.Public | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final, typeof(int), new Type[] { code.MakeByRefType() });
				compareToIlg2 = compareToMethod.GetILGenerator();
			}
			{
				// CompareTo taking a reference and a projection index.
				MethodBuilder compareToMethod = code.DefineMethod("CompareTo", MethodAttributes.Public | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final, typeof(int), new Type[] { code.MakeByRefType(), typeof(int) });
				compareToIlg3 = compareToMethod.GetILGenerator();
			}
			{
				// Equals by reference. The object overload below calls it, so it must be defined
				// before that overload's IL is emitted.
				equalsMethod = code.DefineMethod("Equals", MethodAttributes.Public | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final, typeof(bool), new Type[] { code.MakeByRefType() });
				equalsIlg = equalsMethod.GetILGenerator();
			}
			{
				// Defines the Equals(ref state, int projection) overload and keeps its generator
				// in cloneIlg. With no projections its body only throws InvalidOperationException,
				// and cloneIlg is set to null so the tail does not append to it.
				MethodBuilder cloneMethod = code.DefineMethod("Equals", MethodAttributes.Public | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final, typeof(bool), new Type[] { code.MakeByRefType(), typeof(int) });
				cloneIlg = cloneMethod.GetILGenerator();
				if (projections.Length == 0)
				{
					cloneIlg.ThrowException(typeof(InvalidOperationException));
					cloneIlg = null;
				}
			}
			{
				MethodBuilder typedEqualsMethod = code.DefineMethod("Equals", MethodAttributes.Public | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final, typeof(bool), new Type[] { code });
				typedEqualsIlg = typedEqualsMethod.GetILGenerator();
			}
			{
				// Equals(object) tests the argument with isinst. A null argument or one that is
				// not a boxed instance of this type jumps to falseLabel and returns false.
				// Otherwise the box is unboxed to a pointer and passed to the by-reference Equals.
				MethodBuilder objEqualsMethod = code.DefineMethod("Equals", MethodAttributes.Public | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final, typeof(bool), new Type[] { typeof(object) });
				ILGenerator objEqualsIlg = objEqualsMethod.GetILGenerator();
				System.Reflection.Emit.Label falseLabel = objEqualsIlg.DefineLabel();
				objEqualsIlg.Emit(OpCodes.Ldarg_1);
				objEqualsIlg.Emit(OpCodes.Isinst, code);
				objEqualsIlg.Emit(OpCodes.Brfalse_S, falseLabel);
				objEqualsIlg.Emit(OpCodes.Ldarg_0);
				objEqualsIlg.Emit(OpCodes.Ldarg_1);
				objEqualsIlg.Emit(OpCodes.Unbox, code);
				objEqualsIlg.Emit(OpCodes.Call, equalsMethod);
				objEqualsIlg.Emit(OpCodes.Ret);
				objEqualsIlg.MarkLabel(falseLabel);
				objEqualsIlg.Emit(OpCodes.Ldc_I4_0);
				objEqualsIlg.Emit(OpCodes.Ret);
			}

			// GetHashCode() and GetHashCode(int projection).
			HashCodeMethods hashCode = new HashCodeMethods();
			// Text scopes opened while writing the readable hash-code source are collected here.
			// They are disposed in reverse order at the end, so inner braces close before outer
			// ones.
			List<Disposer> usingDisposer = new List<Disposer>();
			// These builders stay null unless GenerateHashImplementationStrings is set. The
			// CodeFor… properties at the end then also become null.
			StringBuilder hashCodeTextBuilder = null;
			StringBuilder altHashCodeTextBuilder = null;
			StringBuilder hashCodeProjectionTextBuilder = null;
			StringBuilder altHashCodeProjectionTextBuilder = null;
			{
				MethodBuilder getHashCodeMethod = code.DefineMethod("GetHashCode", MethodAttributes.Public | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final, typeof(int), Type.EmptyTypes);
				hashCode.NormalImpl = getHashCodeMethod.GetILGenerator();
				// Multiply-add hashing starts from 17. The tail returns whatever per-field code
				// has left on the stack.
				hashCode.NormalImpl.Emit(OpCodes.Ldc_I4_S, (sbyte)17);		// Push initial value for GetHashCode method.

				// The readable text reproduces the emitted hash code as C#-like source, indented
				// with tabs and wrapped in an unchecked block.
				if (config.GenerateHashImplementationStrings)
				{
					hashCodeTextBuilder = new StringBuilder();
					hashCode.NormalText = new ScopedTextStream(new StringBuilderTextStream(hashCodeTextBuilder), "\t", "{", "}", true, true, true, true);
					hashCode.NormalText.WriteLine("int GetHashCode(T state)");
					usingDisposer.Add(hashCode.NormalText.OpenScope());
					hashCode.NormalText.WriteLine("// Using a multiply-add approach");
					hashCode.NormalText.WriteLine("unchecked");
					usingDisposer.Add(hashCode.NormalText.OpenScope());
					hashCode.NormalText.WriteLine("int value = 17;");
				}

				MethodBuilder getAlternativeHashCodeMethod = code.DefineMethod("GetAlternativeHashCode", MethodAttributes.Public | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final, typeof(int), Type.EmptyTypes);
				hashCode.AlternativeImpl = getAlternativeHashCodeMethod.GetILGenerator();
				// The alternative hash uses a different scheme and starts from 0, so the two hash
				// methods give independent values for the same state.
				hashCode.AlternativeImpl.Emit(OpCodes.Ldc_I4_0);		// Push initial value for GetHashCode method.

				if (config.GenerateHashImplementationStrings)
				{
					altHashCodeTextBuilder = new StringBuilder();
					hashCode.AlternativeText = new ScopedTextStream(new StringBuilderTextStream(altHashCodeTextBuilder), "\t", "{", "}", true, true, true, true);
					hashCode.AlternativeText.WriteLine("int GetAlternativeHashCode(T state)");
					usingDisposer.Add(hashCode.AlternativeText.OpenScope());
					hashCode.AlternativeText.WriteLine("// Using a \"modified Bernstein\" approach");
					hashCode.AlternativeText.WriteLine("unchecked");
					usingDisposer.Add(hashCode.AlternativeText.OpenScope());
					hashCode.AlternativeText.WriteLine("int value = 0;");
				}

				// The projection overloads follow the same pattern, but their bodies only throw
				// when no projections are defined.
				MethodBuilder getHashCodeWithProjectionMethod = code.DefineMethod("GetHashCode", MethodAttributes.Public | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final, typeof(int), new Type[] { typeof(int) });
				hashCode.ProjectionImpl = getHashCodeWithProjectionMethod.GetILGenerator();

				if (config.GenerateHashImplementationStrings)
				{
					hashCodeProjectionTextBuilder = new StringBuilder();
					hashCode.ProjectionText = new ScopedTextStream(new StringBuilderTextStream(hashCodeProjectionTextBuilder), "\t", "{", "}", true, true, true, true);
					hashCode.ProjectionText.WriteLine("int GetHashCode(T state, int projection)");
				}

				// With no projections the method throws InvalidOperationException. Its generator
				// is nulled so that later steps skip it, and the tail at the end checks
				// projections.Length before emitting ret.
				if (projections.Length == 0)
				{
					hashCode.ProjectionImpl.ThrowException(typeof(InvalidOperationException));
					hashCode.ProjectionImpl = null;		// Don't interfer with any remaining calls that try to finalize this method.

					if (config.GenerateHashImplementationStrings)
					{
						using (hashCode.ProjectionText.OpenScope())
						{
							hashCode.ProjectionText.WriteLine("throw new InvalidOperationException(); // no projections defined");
						}
						// Setting the text to null lets later steps that test for projection texts
						// skip this method.
						hashCode.ProjectionText = null;
					}
				}
				else
				{
					// Same starting value as the plain multiply-add hash.
					hashCode.ProjectionImpl.Emit(OpCodes.Ldc_I4_S, (sbyte)17);		// Push initial value for GetHashCode with projection method.

					if (config.GenerateHashImplementationStrings)
					{
						usingDisposer.Add(hashCode.ProjectionText.OpenScope());
						hashCode.ProjectionText.WriteLine("// Using a multiply-add approach");
						hashCode.ProjectionText.WriteLine("unchecked");
						usingDisposer.Add(hashCode.ProjectionText.OpenScope());
						hashCode.ProjectionText.WriteLine("int value = 17;");
					}
				}

				MethodBuilder getAlternativeHashCodeWithProjectionMethod = code.DefineMethod("GetAlternativeHashCode", MethodAttributes.Public | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final, typeof(int), new Type[] { typeof(int) });
				hashCode.AlternativeProjectionImpl = getAlternativeHashCodeWithProjectionMethod.GetILGenerator();

				if (config.GenerateHashImplementationStrings)
				{
					altHashCodeProjectionTextBuilder = new StringBuilder();
					hashCode.AlternativeProjectionText = new ScopedTextStream(new StringBuilderTextStream(altHashCodeProjectionTextBuilder), "\t", "{", "}", true, true, true, true);
					hashCode.AlternativeProjectionText.WriteLine("int GetAlternativeHashCode(T state, int projection)");
				}

				// Mirrors the handling above for the alternative projection hash.
				if (projections.Length == 0)
				{
					hashCode.AlternativeProjectionImpl.ThrowException(typeof(InvalidOperationException));
					hashCode.AlternativeProjectionImpl = null;		// Don't interfer with any remaining calls that try to finalize this method.

					if (config.GenerateHashImplementationStrings)
					{
						using (hashCode.AlternativeProjectionText.OpenScope())
						{
							hashCode.AlternativeProjectionText.WriteLine("throw new InvalidOperationException(); // no projections defined");
						}
						hashCode.AlternativeProjectionText = null;
					}
				}
				else
				{
					// Same starting value as the plain alternative hash.
					hashCode.AlternativeProjectionImpl.Emit(OpCodes.Ldc_I4_0);		// Push initial value for GetHashCode with projection method.

					if (config.GenerateHashImplementationStrings)
					{
						usingDisposer.Add(hashCode.AlternativeProjectionText.OpenScope());
						hashCode.AlternativeProjectionText.WriteLine("unchecked");
						hashCode.AlternativeProjectionText.WriteLine("// Using a \"modified Bernstein\" approach");
						usingDisposer.Add(hashCode.AlternativeProjectionText.OpenScope());
						hashCode.AlternativeProjectionText.WriteLine("int value = 0;");
					}
				}
			}

			// CopyTo and CopyToTransient.
			{
				// CopyTo writes every field into the target state, whose first parameter is marked
				// as out and named targetState.
				MethodBuilder copyToMethod = code.DefineMethod("CopyTo", MethodAttributes.Public | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final, typeof(void), new Type[] { code.MakeByRefType() });
				CompilerHelper.MakeOutParameter(copyToMethod, 1, "targetState", ParameterAttributes.None);
				copyToIlg = copyToMethod.GetILGenerator();

				// The projection variant of CopyTo throws InvalidOperationException and is nulled
				// when no projections are defined. The tail checks for null before emitting ret.
				MethodBuilder copyToWithProjectionMethod = code.DefineMethod("CopyTo", MethodAttributes.Public | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final, typeof(void), new Type[] { code.MakeByRefType(), typeof(int) });
				copyToIlg2 = copyToWithProjectionMethod.GetILGenerator();
				if (projections.Length == 0)
				{
					copyToIlg2.ThrowException(typeof(InvalidOperationException));
					copyToIlg2 = null;
				}

				// The transient CopyTo is public but not virtual, since the transient struct
				// implements no interface.
				MethodBuilder copyToTransientMethod = transient.DefineMethod("CopyTo", MethodAttributes.Public, typeof(void), new Type[] { transient.MakeByRefType() });
				CompilerHelper.MakeOutParameter(copyToTransientMethod, 1, "targetTransient", ParameterAttributes.None);
				copyToTransientIlg = copyToTransientMethod.GetILGenerator();
			}

			// Serialize and Deserialize.
			{
				// Serialize and Deserialize get their per-field reads and writes in the same order
				// as the fields are defined below, so the two stay symmetric.
				MethodBuilder serializeMethod = code.DefineMethod("Serialize", MethodAttributes.Public | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final, typeof(void), new Type[] { typeof(BinaryWriter) });
				serializeIlg = serializeMethod.GetILGenerator();

				MethodBuilder deserializeMethod = code.DefineMethod("Deserialize", MethodAttributes.Public | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final, typeof(void), new Type[] { typeof(BinaryReader) });
				deserializeIlg = deserializeMethod.GetILGenerator();
			}


			// Figure out variable definition list.
			UniqueNames<VariableSymbol> stateFieldNames = new UniqueNames<VariableSymbol>();
			List<Triple<Automaton.Automaton, VariableSymbol, string>> variableDefinitions = new List<Triple<Automaton.Automaton, VariableSymbol, string>>();
			List<Triple<Automaton.Automaton, VariableSymbol, string>> transientVariableDefinitions = new List<Triple<Automaton.Automaton, VariableSymbol, string>>();
			// Only a single initial value per variable is supported. Any complex initial
			// specification is rejected here, and again per automaton further down.
			var globalInitialValues = network.GetGlobalInitialValues(out CommentedExpression initialComment);
			if (initialComment != null)
			{
				throw new ErrorException(string.Empty, "Complex initial states specifications are not yet supported.", initialComment.SourceLocation);
			}

			// Each global variable falls into exactly one group. Clocks and continuous variables
			// must not be transient. Transient variables go into the transient struct and need an
			// initial value. Everything else becomes an ordinary state field.
			foreach (VariableSymbol vs in network.GlobalVariables)
			{
				if (ClockType.Instance.Equals(vs.Type))
				{
					if (vs.IsTransient)
					{
						throw new ErrorException(string.Empty, "Clocks cannot be transient.", vs.Location);
					}
					// Only non-transient clocks.
					clockDefinitions.Add(Pair.Create<Automaton.Automaton, VariableSymbol>(null, vs));
				}
				else if (ContinuousType.Instance.Equals(vs.Type))
				{
					if (vs.IsTransient)
					{
						throw new ErrorException(string.Empty, "Continuous variables cannot be transient.", vs.Location);
					}
					// Only non-transient continuous.
					continuousDefinitions.Add(Pair.Create<Automaton.Automaton, VariableSymbol>(null, vs));
				}
				else if (vs.IsTransient)
				{
					transientVariableDefinitions.Add(Triple.Create<Automaton.Automaton, VariableSymbol, string>(null, vs, stateFieldNames.GetName(vs, vs.Name)));
					// A null entry means the variable has no single initial value. Transient
					// variables are reset to this value, so one is required.
					if (globalInitialValues[vs] == null)
					{
						throw new ErrorException(string.Empty, "Transient variables must have a single initial value.", vs.Location);
					}
					// Global transients record a null owning automaton. The loop below may later
					// attach an automaton that supplies location values.
					transientVariableInfos.Add(vs, new TransientVariableInfo(globalInitialValues[vs], null));
				}
				else
				{
					variableDefinitions.Add(Triple.Create<Automaton.Automaton, VariableSymbol, string>(null, vs, stateFieldNames.GetName(vs, vs.Name)));
				}
			}

			// Each transient variable may get per-location values from only one automaton. The
			// first automaton that sets a value is recorded, and a different automaton setting a
			// value for the same variable raises an error. Variables that are not transient are
			// ignored here.
			foreach (var ar in network.AutomataComposition.Automata)
			{
				foreach (var location in ar.Automaton.Locations)
				{
					foreach (var t in location.TransientValues)
					{
						VariableSymbol vs = ((VariableReference)t.Left).Variable;
						if (transientVariableInfos.TryGetValue(vs, out var tvi))
						{
							if (tvi.AutomatonWithLocationValues == null)
							{
								tvi.AutomatonWithLocationValues = ar.Automaton;
							}
							else if (tvi.AutomatonWithLocationValues != ar.Automaton)
							{
								throw new ErrorException(string.Empty, $"Cannot define location values for transient variable \"{vs.Name}\" in both \"{tvi.AutomatonWithLocationValues.Name}\" and \"{ar.Automaton.Name}\".", vs.Location);
							}
						}
					}
				}
			}

			// Gives each automaton a unique name for field prefixes. A blank name becomes
			// "Automaton", and repeats get a counter suffix: three automata named "A" become "A",
			// "A_2" and "A_3", because the first retry pre-increments nameOffset from 1 to 2.
			HashSet<string> names = new HashSet<string>();
			foreach (var ar in network.AutomataComposition.Automata)
			{
				var automaton = ar.Automaton;
				string name = string.IsNullOrWhiteSpace(automaton.Name) ? "Automaton" : automaton.Name.Trim();
				int nameOffset = 1;
				while (!names.Add(name))
				{
					name = (string.IsNullOrWhiteSpace(automaton.Name) ? "Automaton" : automaton.Name.Trim()) + "_" + (++nameOffset).ToString(CultureInfo.InvariantCulture);
				}

				// This symbol exists only to reserve a unique field name. The definition stores a
				// null variable, and a null Item2 is what marks a location field everywhere below.
				var vs = new VariableSymbol(name + "_location", IntegerType.Instance, false, false, automaton.SourceLocation);
				variableDefinitions.Add(Triple.Create<Automaton.Automaton, VariableSymbol, string>(automaton, null, stateFieldNames.GetName(vs, vs.Name)));

				var initialValues = automaton.GetInitialValues(out CommentedExpression complexInitialValues);
				if (complexInitialValues != null)
				{
					throw new ErrorException(string.Empty, "Complex initial states specifications are not yet supported.", complexInitialValues.SourceLocation);
				}

				// Variables local to an automaton follow the same rules as global ones. Their
				// field names carry the unique automaton prefix, for example "A_2_x".
				foreach (VariableSymbol vs2 in automaton.Variables)
				{
					if (ClockType.Instance.Equals(vs2.Type))
					{
						if (vs2.IsTransient)
						{
							throw new ErrorException(string.Empty, "Clocks cannot be transient.", vs2.Location);
						}
						clockDefinitions.Add(Pair.Create<Automaton.Automaton, VariableSymbol>(automaton, vs2));
					}
					else if (ContinuousType.Instance.Equals(vs2.Type))
					{
						if (vs2.IsTransient)
						{
							throw new ErrorException(string.Empty, "Continuous variables cannot be transient.", vs2.Location);
						}
						continuousDefinitions.Add(Pair.Create<Automaton.Automaton, VariableSymbol>(automaton, vs2));
					}
					else if (vs2.IsTransient)
					{
						transientVariableDefinitions.Add(Triple.Create<Automaton.Automaton, VariableSymbol, string>(automaton, vs2, stateFieldNames.GetName(vs2, name + "_" + vs2.Name)));
						if (initialValues[vs2] == null)
						{
							throw new ErrorException(string.Empty, "Transient variables must have a single initial value.", vs2.Location);
						}
						transientVariableInfos.Add(vs2, new TransientVariableInfo(initialValues[vs2], automaton));
					}
					else
					{
						variableDefinitions.Add(Triple.Create<Automaton.Automaton, VariableSymbol, string>(automaton, vs2, stateFieldNames.GetName(vs2, name + "_" + vs2.Name)));
					}
				}
			}

			// Sort variable definitions.
			clockDefinitions = clockDefinitions.OrderBy(pair => GetRuntimeType(pair.Item2.Type).CompiledType.Name.Length).ToList();

			// The array positions become the clock indices assigned further down. Continuous
			// variables come after all clocks in that numbering.
			clockVariables = clockDefinitions.Select(cvws => cvws.Item2).ToArray();
			continuousVariables = continuousDefinitions.Select(cvws => cvws.Item2).ToArray();

			// Sorting by name fixes the field order, and with it the order of all per-field code
			// in the shared generators. Location fields sort under LocationVariableName.
			variableDefinitions = variableDefinitions.OrderBy(pair => pair.Item2 == null ? LocationVariableName : pair.Item2.Name).ToList();
			transientVariableDefinitions = transientVariableDefinitions.OrderBy(pair => pair.Item2 == null ? LocationVariableName : pair.Item2.Name).ToList();
			var stateVariableDefinitions = variableDefinitions;
			// Only in Real time do clocks and continuous variables become ordinary double fields
			// of the struct. In the other time types clocks are not fields, and for Regions they
			// are represented by the region field added below.
			if (config.TimeType == ExplorationTimeType.Real)
			{
				// Clocks must be placed after other variables.
				stateVariableDefinitions = stateVariableDefinitions.Concat(clockDefinitions.Select(pair => Triple.Create<Automaton.Automaton, VariableSymbol, string>(pair.Item1, pair.Item2, stateFieldNames.GetName(pair.Item2, pair.Item1 == null ? pair.Item2.Name : pair.Item1.Name + "_" + pair.Item2.Name)))).Concat(continuousDefinitions.Select(pair => Triple.Create<Automaton.Automaton, VariableSymbol, string>(pair.Item1, pair.Item2, stateFieldNames.GetName(pair.Item2, pair.Item1 == null ? pair.Item2.Name : pair.Item1.Name + pair.Item2.Name)))).OrderBy(pair => pair.Item2 == null ? LocationVariableName : pair.Item2.Name).ToList();
			}

			// Define fields.
			foreach (Triple<Automaton.Automaton, VariableSymbol, string> item in stateVariableDefinitions)
			{
				// A single variable of a type that is not fixed size makes the whole state not
				// fixed size. Location fields, where Item2 is null, never change the flag.
				if (item.Item2 != null && !IsFixedSize(item.Item2.Type))
				{
					isFixedSize = false;
				}

				// CreateField defines the field and appends its code to every open generator. In
				// the returned tuple, Item2 is the field and Item3 is the emitter for its type
				// info.
				var fieldInformation = CreateField(code, item.Item1, item.Item2, item.Item3, compareToIlg, compareToIlg2, compareToIlg3, typedEqualsIlg, equalsIlg, cloneIlg, hashCode, copyToIlg, copyToIlg2, serializeIlg, deserializeIlg, true, true);
				// Location fields carry the names of their automaton's locations so their integer
				// values can be shown as names.
				string[] enumNames = item.Item2 == null ? Array.ConvertAll(item.Item1.Locations, l => l.Name) : null;
				// The display name is "Automaton.variable", or just the variable name for globals
				// and unnamed automata. A location field uses LocationVariableName as the variable
				// part.
				string fieldName = (item.Item1 == null ? string.Empty : (string.IsNullOrEmpty(item.Item1.Name) ? string.Empty : item.Item1.Name + ".")) + (item.Item2 == null ? LocationVariableName : item.Item2.Name);
				// The index is the current count, so each variable's index matches its insertion
				// position in stateFieldInfos.
				var variableInfo = new CompiledStateVariableInfo(fieldInformation.Item2, stateFieldInfos.Count, fieldName, fieldInformation.Item1, item.Item2 != null && item.Item2.IsObservable, enumNames);
				stateFieldInfos.Add(Pair.Create<Automaton.Automaton, VariableSymbol>(item.Item1, item.Item2), variableInfo);
				if (item.Item2 != null)
				{
					stateFieldTypeInfos.Add(item.Item2, fieldInformation.Item3);
				}
			}
			foreach (Triple<Automaton.Automaton, VariableSymbol, string> item in transientVariableDefinitions)
			{
				// Don't serialize or mark as fixed (if not already being).

				var fieldInformation = CreateField(transient, item.Item1, item.Item2, item.Item3, null, null, null, null, null, null, HashCodeMethods.Empty, copyToTransientIlg, null, null, null, true, true);
				transientFieldInfos.Add(Pair.Create<Automaton.Automaton, VariableSymbol>(item.Item1, item.Item2), fieldInformation.Item2);

				// Initial value fields.
				var tvi = transientVariableInfos[item.Item2];
				// Boolean, constant and numeric initial values are literals. Any other initial
				// expression gets a private static field, which the transient static constructor
				// evaluates once.
				if (!(tvi.InitialValue is BooleanValue || tvi.InitialValue is ConstantValue || tvi.InitialValue is NumericValue))
				{
					tvi.InitialValueField = transient.DefineField(item.Item3 + "_initial", GetFieldType(item.Item1, item.Item2).CompiledType, FieldAttributes.FamANDAssem | System.Reflection.FieldAttributes.Static | FieldAttributes.Private);
				}
			}

			// Construct clock type info.
			if (config.TimeType == ExplorationTimeType.Stochastic && clockVariables.Length > 0)
			{
				throw new ErrorException(string.Empty, "Clocks are not supported.", clockVariables[0].Location ?? network.Location);
			}
			if ((config.TimeType != ExplorationTimeType.Real && config.TimeType != ExplorationTimeType.Symbolic) && continuousVariables.Length > 0)
			{
				throw new ErrorException(string.Empty, "Continuous variables are not supported.", continuousVariables[0].Location ?? network.Location);
			}

			// Real time uses double clock values and bounds; every other time type uses int.
			Type clockType = config.TimeType == ExplorationTimeType.Real ? typeof(double) : typeof(int);

			// The array is filled by the static constructor further down. It is read back by name
			// after CreateType, which is why it is looked up with NonPublic binding.
			maximumClockValuesField = code.DefineField("MaximumClockValues", clockType.MakeArrayType(), FieldAttributes.Assembly | System.Reflection.FieldAttributes.Static);
			isCompiled = true;
			MethodBuilder getDerivativeValueMethod = CreateGetDerivativeValue(code);
			isCompiled = false;

			{
				// Region is a read-only property returning a reference to the state's Region. Its
				// getter and the three Delay overloads get a body in every time-type branch below.
				PropertyBuilder pb = code.DefineProperty("Region", System.Reflection.PropertyAttributes.None, typeof(Region).MakeByRefType(), null);
				MethodBuilder mb = code.DefineMethod("get_Region", MethodAttributes.Public | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final | System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.SpecialName, typeof(Region).MakeByRefType(), Type.EmptyTypes);
				ILGenerator getRegionIlg = mb.GetILGenerator();

				ILGenerator delayIlg = code.DefineMethod("Delay", MethodAttributes.Public, typeof(void), Type.EmptyTypes).GetILGenerator();
				ILGenerator intDelayIlg = code.DefineMethod("Delay", MethodAttributes.Public, typeof(void), new Type[] { typeof(int) }).GetILGenerator();
				ILGenerator doubleDelayIlg = code.DefineMethod("Delay", MethodAttributes.Public, typeof(void), new Type[] { typeof(double) }).GetILGenerator();

				// These time types have no region or built-in delay, so all four methods throw
				// NotSupportedException.
				if (config.TimeType == ExplorationTimeType.Stochastic || config.TimeType == ExplorationTimeType.Zones || config.TimeType == ExplorationTimeType.Symbolic)
				{
					getRegionIlg.ThrowException(typeof(NotSupportedException));
					delayIlg.ThrowException(typeof(NotSupportedException));
					intDelayIlg.ThrowException(typeof(NotSupportedException));
					doubleDelayIlg.ThrowException(typeof(NotSupportedException));
				}
				else if (config.TimeType == ExplorationTimeType.Regions)
				{
					// Regions exploration does not allow projections.
					if (projections.Length > 0)
						throw new InvalidOperationException();

					if (clockDefinitions.Count > 0)
					{
						// With clocks present, the region becomes an extra state field after all
						// variable fields. It is registered under RegionVariable so that it also
						// gets a name and a type info.
						regionField = code.DefineField("clockRegion", typeof(Region), FieldAttributes.Assembly);
						var variableInfo = new CompiledStateVariableInfo(regionField, stateFieldInfos.Count, "Clock Region", null, false, null);
						stateFieldInfos.Add(Pair.Create<Automaton.Automaton, VariableSymbol>(null, RegionVariable), variableInfo);

						// Compile clock names type info (easier than creating an IEnumerable<PrefixedVariableSymbol> type info instance).
						string clockNames = clockDefinitions.Select(cvws => (cvws.Item1 == null ? string.Empty : cvws.Item1.Name + ".") + cvws.Item2.Name).Implode(", ", "clockNames: [", "\"", "\"", "]");
						stateFieldTypeInfos.Add(RegionVariable, ilg =>
						{
							ilg.Emit(OpCodes.Ldstr, clockNames);
							ilg.Emit(OpCodes.Newobj, typeof(FormattableTypeInfo<>).MakeGenericType(typeof(Region)).GetConstructor(new Type[] { typeof(string) }));
						});

						getRegionIlg.Emit(OpCodes.Ldarg_0);
						getRegionIlg.Emit(OpCodes.Ldflda, regionField);
						getRegionIlg.Emit(OpCodes.Ret);

						// Support cloning.
						CreateCopyTo(copyToIlg, null, regionField, null);
						CreateCompareToEquals(compareToIlg, regionField, true, false, null);
						CreateCompareToEquals(compareToIlg2, regionField, true, true, null);
						CreateCompareToEquals(typedEqualsIlg, regionField, false, false, null);
						CreateCompareToEquals(equalsIlg, regionField, false, true, null);
						CreateGetHashCode(hashCode, regionField, null);
						CreateCopyMethod(code, typeof(Region));
						CreateSerialize(serializeIlg, regionField);
						CreateDeserialize(deserializeIlg, regionField);

						// Delay() and Delay(int) forward to Region.Delay on the field in place.
						// When there are no clocks, both simply return.
						delayIlg.Emit(OpCodes.Ldarg_0);
						delayIlg.Emit(OpCodes.Ldflda, regionField);
						delayIlg.Emit(OpCodes.Call, typeof(Region).GetMethod("Delay", Type.EmptyTypes));

						intDelayIlg.Emit(OpCodes.Ldarg_0);
						intDelayIlg.Emit(OpCodes.Ldflda, regionField);
						intDelayIlg.Emit(OpCodes.Ldarg_1);
						intDelayIlg.Emit(OpCodes.Call, typeof(Region).GetMethod("Delay", new Type[] { typeof(int) }));
					}
					else
					{
						// With no clocks there is no region to return.
						getRegionIlg.ThrowException(typeof(NotSupportedException));
					}

					delayIlg.Emit(OpCodes.Ret);
					intDelayIlg.Emit(OpCodes.Ret);
					// Delay(double) is not available with regions.
					doubleDelayIlg.ThrowException(typeof(NotSupportedException));
				}
				else if (config.TimeType == ExplorationTimeType.Real)
				{
					// Define delay methods.
					foreach (var cvws in clockDefinitions)
					{
						FieldInfo fi = stateFieldInfos[cvws].Field;

						// Add clock advancement.
						doubleDelayIlg.Emit(OpCodes.Ldarg_0);
						// This first this is the target address for the final stfld; the second
						// one loads the current value.
						doubleDelayIlg.Emit(OpCodes.Ldarg_0);
						doubleDelayIlg.Emit(OpCodes.Ldfld, fi);
						doubleDelayIlg.Emit(OpCodes.Ldarg_1);
						doubleDelayIlg.Emit(OpCodes.Add);
						doubleDelayIlg.Emit(OpCodes.Stfld, fi);
					}
					foreach (var cvws in continuousDefinitions)
					{
						FieldInfo fi = stateFieldInfos[cvws].Field;

						// Add continuous advancement by derivative times delay.
						System.Reflection.Emit.Label lblNodelay = doubleDelayIlg.DefineLabel();
						System.Reflection.Emit.Label lblCont = doubleDelayIlg.DefineLabel();

						// Continuous variables advance by their derivative times d. With value 1,
						// derivative 0.5 and d = 4, the new value is 3. The derivative comes from
						// getDerivativeValue, called with the variable's index in stateFieldInfos.
						doubleDelayIlg.Emit(OpCodes.Ldarg_0);
						doubleDelayIlg.Emit(OpCodes.Ldarg_0);
						doubleDelayIlg.Emit(OpCodes.Ldc_I4, stateFieldInfos.IndexOf(cvws));
						doubleDelayIlg.Emit(OpCodes.Call, getDerivativeValueMethod);
						doubleDelayIlg.Emit(OpCodes.Dup);
						doubleDelayIlg.Emit(OpCodes.Ldc_R8, 0.0d);				// No change when derivative is zero.
						// beq pops the duplicate and the zero. When the derivative is zero, the
						// stack still holds the state address and the derivative, and both are
						// popped without touching the field.
						doubleDelayIlg.Emit(OpCodes.Beq_S, lblNodelay);
						doubleDelayIlg.Emit(OpCodes.Ldarg_1);
						doubleDelayIlg.Emit(OpCodes.Mul);
						doubleDelayIlg.Emit(OpCodes.Ldarg_0);
						doubleDelayIlg.Emit(OpCodes.Ldfld, fi);
						doubleDelayIlg.Emit(OpCodes.Add);
						doubleDelayIlg.Emit(OpCodes.Stfld, fi);
						doubleDelayIlg.Emit(OpCodes.Br_S, lblCont);
						doubleDelayIlg.MarkLabel(lblNodelay);
						doubleDelayIlg.Emit(OpCodes.Pop);		// Pop derivative value and state reference.
						doubleDelayIlg.Emit(OpCodes.Pop);		// Pop derivative value and state reference.
						doubleDelayIlg.MarkLabel(lblCont);
					}
					doubleDelayIlg.Emit(OpCodes.Ret);

					// Throw exceptions for region access and integer-based delay.
					getRegionIlg.ThrowException(typeof(NotSupportedException));
					delayIlg.ThrowException(typeof(NotSupportedException));
					intDelayIlg.ThrowException(typeof(NotSupportedException));
				}
				else
				{
					// Any other time type is not implemented here.
					throw new NotImplementedException();
				}

				// The getter is attached only after a branch above has given it a body.
				pb.SetGetMethod(mb);
			}

			// Compute variable indices explicitly (for debugging).
			for (int i = 0; i < clockVariables.Length; ++i)
			{
				clockVariableIndices.Add(clockVariables[i], i);
			}

			for (int i = 0; i < continuousVariables.Length; ++i)
			{
				continuousVariableIndices.Add(continuousVariables[i], i + clockVariables.Length);
			}

			constants = network.Constants;
			for (int i = 0; i < constants.Length; ++i)
			{
				constantIndices.Add(constants[i], i);
			}

			// Add something if no variables are defined, to avoid an empty type.
			if (variableDefinitions.Count == 0 && regionField == null)
			{
				code.DefineField("__dummy", typeof(byte), FieldAttributes.Private);
			}

			if (transientVariableDefinitions.Count == 0)
			{
				transient.DefineField("__dummy", typeof(byte), FieldAttributes.Private);
			}

			// Create well-known methods.
			compareToIlg.Emit(OpCodes.Ldc_I4_0);
			compareToIlg.Emit(OpCodes.Ret);

			compareToIlg2.Emit(OpCodes.Ldc_I4_0);
			compareToIlg2.Emit(OpCodes.Ret);

			if (compareToIlg3 != null)
			{
				compareToIlg3.Emit(OpCodes.Ldc_I4_0);
				compareToIlg3.Emit(OpCodes.Ret);
			}

			// Likewise, both Equals overloads return true when no field differed.
			typedEqualsIlg.Emit(OpCodes.Ldc_I4_1);
			typedEqualsIlg.Emit(OpCodes.Ret);

			equalsIlg.Emit(OpCodes.Ldc_I4_1);
			equalsIlg.Emit(OpCodes.Ret);

			// The projection Equals only gets its tail when it was not replaced by a throwing
			// body.
			if (cloneIlg != null)
			{
				cloneIlg.Emit(OpCodes.Ldc_I4_1);
			}

			if (cloneIlg != null)
			{
				cloneIlg.Emit(OpCodes.Ret);
			}

			// Returns the hash accumulated on the stack by the per-field code.
			hashCode.NormalImpl.Emit(OpCodes.Ret);
			hashCode.AlternativeImpl.Emit(OpCodes.Ret);
			if (hashCode.HasTexts)
			{
				hashCode.NormalText.WriteLine("return value;");
				hashCode.AlternativeText.WriteLine("return value;");
			}

			// When there are no projections these generators were nulled after a throw was
			// emitted, so ret is only emitted when projections exist.
			if (projections.Length > 0)
			{
				hashCode.ProjectionImpl.Emit(OpCodes.Ret);
				hashCode.AlternativeProjectionImpl.Emit(OpCodes.Ret);
				if (hashCode.HasProjectionTexts)
				{
					hashCode.ProjectionText.WriteLine("return value;");
					hashCode.AlternativeProjectionText.WriteLine("return value;");
				}
			}

			// Disposing the scopes closes the braces of the text versions. This has to happen
			// before the builders are turned into strings below.
			for (int i = usingDisposer.Count - 1; i >= 0; --i)
			{
				usingDisposer[i].Dispose();
			}

			CodeForHashCode = hashCodeTextBuilder?.ToString();
			CodeForAlternativeHashCode = altHashCodeTextBuilder?.ToString();
			CodeForProjectionHashCode = hashCodeProjectionTextBuilder?.ToString();
			CodeForAlternativeProjectionHashCode = altHashCodeProjectionTextBuilder?.ToString();

			// Terminates the copy, transient copy and serialization methods after their per-field
			// code.
			copyToIlg.Emit(OpCodes.Ret);
			if (copyToIlg2 != null)
			{
				copyToIlg2.Emit(OpCodes.Ret);
			}
			copyToTransientIlg.Emit(OpCodes.Ret);
			serializeIlg.Emit(OpCodes.Ret);
			deserializeIlg.Emit(OpCodes.Ret);

			// Generate remaining methods.
			CreateGetAndSetVariableValues(code);
			CreateDecisionDiagramSupport(code);

			// VariableNames property.
			FieldBuilder fb_variableNames = code.DefineField("variableNames", typeof(string[]), System.Reflection.FieldAttributes.Static | FieldAttributes.InitOnly | FieldAttributes.Private);
			{
				PropertyBuilder pb = code.DefineProperty("VariableNames", System.Reflection.PropertyAttributes.None, typeof(string[]), null);
				MethodBuilder mb = code.DefineMethod("get_VariableNames", MethodAttributes.Public | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final | System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.SpecialName, typeof(string[]), Type.EmptyTypes);
				pb.SetGetMethod(mb);
				ILGenerator ilg = mb.GetILGenerator();
				ilg.Emit(OpCodes.Ldsfld, fb_variableNames);
				ilg.Emit(OpCodes.Ret);
			}

			// VariableTypes property.
			FieldBuilder fb_variableTypes = code.DefineField("variableTypes", typeof(ITypeInfo[]), System.Reflection.FieldAttributes.Static | FieldAttributes.InitOnly | FieldAttributes.Private);
			{
				PropertyBuilder pb = code.DefineProperty("VariableTypes", System.Reflection.PropertyAttributes.None, typeof(ITypeInfo[]), null);
				MethodBuilder mb = code.DefineMethod("get_VariableTypes", MethodAttributes.Public | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final | System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.SpecialName, typeof(ITypeInfo[]), Type.EmptyTypes);
				pb.SetGetMethod(mb);
				ILGenerator ilg = mb.GetILGenerator();
				ilg.Emit(OpCodes.Ldsfld, fb_variableTypes);
				ilg.Emit(OpCodes.Ret);
			}

			// IsFixedSize property.
			{
				PropertyBuilder pb = code.DefineProperty("IsFixedSize", System.Reflection.PropertyAttributes.None, typeof(bool), null);
				MethodBuilder mb = code.DefineMethod("get_IsFixedSize", MethodAttributes.Public | System.Reflection.MethodAttributes.Virtual | System.Reflection.MethodAttributes.Final | System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.SpecialName, typeof(bool), Type.EmptyTypes);
				pb.SetGetMethod(mb);
				ILGenerator ilg = mb.GetILGenerator();
				// The result of the fixed-size scan is baked in as a constant.
				ilg.Emit(isFixedSize ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
				ilg.Emit(OpCodes.Ret);
			}

			// Constructor.
			ILGenerator ctorIlg = code.DefineConstructor(MethodAttributes.Static | MethodAttributes.FamANDAssem | System.Reflection.MethodAttributes.Family, System.Reflection.CallingConventions.Standard, Type.EmptyTypes).GetILGenerator();

			// Clocks.
			if (clockVariableIndices.Count > 0)
			{
				// Initialize array of maximum clock values.
				ctorIlg.Emit(OpCodes.Ldc_I4, clockVariableIndices.Count);
				ctorIlg.Emit(OpCodes.Newarr, clockType);
				ctorIlg.Emit(OpCodes.Stsfld, maximumClockValuesField);
				foreach (var cvws in clockDefinitions)
				{
					VariableSymbol vs = cvws.Item2;
					ctorIlg.Emit(OpCodes.Ldsfld, maximumClockValuesField);
					ctorIlg.Emit(OpCodes.Ldc_I4, clockVariableIndices[vs]);

					if (!clockBounds.TryGetValue(vs, out var maxClockValue) || maxClockValue == null)
					{
						if (typeof(int).Equals(clockType))
						{
							ctorIlg.Emit(OpCodes.Ldc_I4, int.MaxValue);
						}
						else
						{
							ctorIlg.Emit(OpCodes.Ldc_R8, double.PositiveInfinity);
						}
					}
					else
					{
						// This should always be a constant.
						isCompiled = true;
						// The CompilationState is given a callback that raises "not constant" if
						// the bound expression's compilation invokes it.
						CompilationState cs = new CompilationState(ctorIlg, cvws.Item1, null, ilGen =>
						{
							throw new ErrorException(string.Empty, "Maximum value for clock is not constant.", maxClockValue.Location);
						}, null, null, null, null, false);
						CompileExpression(maxClockValue, cs, clockType);
						isCompiled = false;
					}
					ctorIlg.Emit(OpCodes.Stelem, clockType);
				}
			}

			// Set state variable names property.
			string[] stateVariableNames = stateFieldInfos.Keys.SelectArray(p => (p.Item1 == null ? string.Empty : (string.IsNullOrEmpty(p.Item1.Name) ? string.Empty : p.Item1.Name + ".")) + (p.Item2 == null ? LocationVariableName : p.Item2.Name));
			ctorIlg.Emit(OpCodes.Ldc_I4, stateVariableNames.Length);
			ctorIlg.Emit(OpCodes.Newarr, typeof(string));
			ctorIlg.Emit(OpCodes.Stsfld, fb_variableNames);
			for (int i = 0; i < stateVariableNames.Length; ++i)
			{
				ctorIlg.Emit(OpCodes.Ldsfld, fb_variableNames);
				ctorIlg.Emit(OpCodes.Ldc_I4, i);
				ctorIlg.Emit(OpCodes.Ldstr, stateVariableNames[i]);
				ctorIlg.Emit(OpCodes.Stelem, typeof(string));
			}

			// Set state variable types property. Location fields have no entry in
			// stateFieldTypeInfos; their type info lists the automaton's location names.
			Action<ILGenerator> GetTypeInfoGenerator(Pair<Automaton.Automaton, VariableSymbol> p) =>
				p.Item2 == null ? ilg => EmitLocationTypeInfo(ilg, p.Item1) : stateFieldTypeInfos[p.Item2];
			// Built in the same key order as the names, so both arrays line up index for index.
			Action<ILGenerator>[] stateVariableTypeInfos = stateFieldInfos.Keys.SelectArray<Pair<Automaton.Automaton, VariableSymbol>, Action<ILGenerator>>(GetTypeInfoGenerator);
			ctorIlg.Emit(OpCodes.Ldc_I4, stateVariableTypeInfos.Length);
			ctorIlg.Emit(OpCodes.Newarr, typeof(ITypeInfo));
			ctorIlg.Emit(OpCodes.Stsfld, fb_variableTypes);
			for (int i = 0; i < stateVariableTypeInfos.Length; ++i)
			{
				ctorIlg.Emit(OpCodes.Ldsfld, fb_variableTypes);
				ctorIlg.Emit(OpCodes.Ldc_I4, i);
				// Each emitter leaves one ITypeInfo on the stack between the index and the stelem.
				stateVariableTypeInfos[i](ctorIlg);
				ctorIlg.Emit(OpCodes.Stelem, typeof(ITypeInfo));
			}

			ctorIlg.Emit(OpCodes.Ret);

			// Transient constructor.
			{
				// The transient struct's static constructor evaluates each non-literal initial
				// value once into its static field.
				ILGenerator tilg = transient.DefineConstructor(MethodAttributes.Static | MethodAttributes.FamANDAssem | System.Reflection.MethodAttributes.Family, System.Reflection.CallingConventions.Standard, Type.EmptyTypes).GetILGenerator();

				// Initialize transient initial values, if needed.
				foreach (var item in transientVariableDefinitions)
				{
					var tvi = transientVariableInfos[item.Item2];
					if (tvi.InitialValueField != null)
					{
						Type initialValueType = ExpressionCompiler.Instance.Compile(tvi.InitialValue, this, new CompilationState(tilg, null, null, null, null, null, null, null, false), tvi.InitialValueField.FieldType, true);
						// The compiled expression must produce exactly the field's type; any other
						// result type is reported as an error.
						if (!tvi.InitialValueField.FieldType.Equals(initialValueType))
							ExpressionCompiler.ErrorUnexpectedType(tvi.InitialValue);

						tilg.Emit(OpCodes.Stsfld, tvi.InitialValueField);
					}
				}

				tilg.Emit(OpCodes.Ret);
			}

			// Create type.
			compiledStateType = code.CreateType();
			compiledTransientType = transient.CreateType();

			// Remove network reference to avoid keeping it alive.
			network = null;

			// Get remaining fields.
			maximumClockValuesField = compiledStateType.GetField("MaximumClockValues", BindingFlags.Static | BindingFlags.NonPublic);
			// Replaces the builder fields with runtime FieldInfo objects from the created type.
			// regionField becomes null when no clockRegion field was defined.
			regionField = compiledStateType.GetField("clockRegion", BindingFlags.Instance | BindingFlags.NonPublic);

			// Marks the instance as compiled, which makes any later Compile call throw.
			isCompiled = true;
		}
	}
}
