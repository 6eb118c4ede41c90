/*
 * Generates runtime types with Reflection.Emit for the network's datatypes and maps each model
 * value type to the CLR type of the field that stores it. CreateCustomType defines a sealed
 * subclass of DatatypeBase. It opens IL for CompareTo, Equals, two hash methods, Clone,
 * MarkAsShared, Serialize and Deserialize. It then appends per-member code through CreateField and
 * the helper emitters, and closes every method only after the member loop. The customTypes
 * dictionary is filled before members are processed, so a datatype reached again through its own
 * members gets the cached entry instead of a second definition. Bounded integer fields are
 * recorded in boundedFields with their bounds and array nesting depth.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using MathNet.Numerics;
using System;
using Pelrifen.Exploration.Compiled;

namespace Pelrifen.Exploration.Compiled
{
	public sealed partial class CompiledState
	{
		/// <summary>
		/// Ranks field types as byte 1, short 2, bool 3, int 4, long 5, float 6, double 7, any
		/// other value type 8 and anything else (reference types) 9.
		/// </summary>
		private static int GetFieldTypeOrderValue(Type type)
		{
			if (typeof(byte).Equals(type))
				return 1;
			if (typeof(short).Equals(type))
				return 2;
			if (typeof(bool).Equals(type))
				return 3;
			if (typeof(int).Equals(type))
				return 4;
			if (typeof(long).Equals(type))
				return 5;
			if (typeof(float).Equals(type))
				return 6;
			if (typeof(double).Equals(type))
				return 7;
			if (type.IsValueType)
				return 8;
			return 9;
		}

		/// <summary>
		/// Datatypes already built through another datatype's members come back from the cache, so
		/// each datatype still gets one type.
		/// </summary>
		private void CreateCustomTypes()
		{
			foreach (var dataType in network.Datatypes)
				CreateCustomType(dataType);
		}

		private CompiledDatatype CreateCustomType(Datatype datatype)
		{
			if (customTypes.TryGetValue(datatype, out var compiledDatatype))
				return compiledDatatype;

			// The interlocked counter gives each type a distinct number, used both as the name
			// suffix and as the Random seed below.
			int num = Interlocked.Increment(ref typeCount);

			var name = "CompiledAutomata.Datatype" + num.ToString(CultureInfo.InvariantCulture);
			var tb = CompiledAutomata.ModuleBuilder.DefineType(
				name, TypeAttributes.Sealed | TypeAttributes.Public, typeof(DatatypeBase));

			tb.AddInterfaceImplementation(typeof(IBinarySerializable));

			var constructorBuilder = tb.DefineDefaultConstructor(MethodAttributes.Public);

			var compareToMethodBuilder = tb.DefineMethod(
				"CompareTo", MethodAttributes.Public, typeof(int), new Type[] { tb });
			var compareToMethodIL = compareToMethodBuilder.GetILGenerator();

			// CompareTo and Equals start with a reference check: when both arguments are the same
			// object, control jumps to a label marked after all per-member code.
			var compareToSameLabel = compareToMethodIL.DefineLabel();
			compareToMethodIL.Emit(OpCodes.Ldarg_0);
			compareToMethodIL.Emit(OpCodes.Ldarg_1);
			compareToMethodIL.Emit(OpCodes.Beq, compareToSameLabel);

			var equalsMethodBuilder = tb.DefineMethod(
				"Equals", MethodAttributes.Public, typeof(bool), new Type[] { tb });
			var equalsMethodIL = equalsMethodBuilder.GetILGenerator();

			var equalsSameLabel = equalsMethodIL.DefineLabel();
			equalsMethodIL.Emit(OpCodes.Ldarg_0);
			equalsMethodIL.Emit(OpCodes.Ldarg_1);
			equalsMethodIL.Emit(OpCodes.Beq, equalsSameLabel);

			// These attributes are reused for the hash methods, MarkAsShared, Serialize and
			// Deserialize.
			const MethodAttributes hashCodeFlags = MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.Family | MethodAttributes.FamANDAssem;

			// Seeding with the type number makes the two starting constants of GetHashCode and
			// GetAlternativeHashCode reproducible for that number; per-member code from
			// CreateGetHashCode follows each constant, and Ret is emitted after the loop.
			var random = new Random(num);

			var ghcMethod = tb.DefineMethod("GetHashCode", hashCodeFlags, typeof(int), Type.EmptyTypes);
			var ghcMethodIL = ghcMethod.GetILGenerator();
			ghcMethodIL.Emit(OpCodes.Ldc_I4, random.Next(int.MinValue, int.MaxValue));

			var ghcAlternativeMethod = tb.DefineMethod("GetAlternativeHashCode", hashCodeFlags, typeof(int), Type.EmptyTypes);
			var ghcAlternativeMethodIL = ghcAlternativeMethod.GetILGenerator();
			ghcAlternativeMethodIL.Emit(OpCodes.Ldc_I4, random.Next(int.MinValue, int.MaxValue));

			// Clone creates a new instance into local 0, and each member's CreateCopyTo call
			// copies from this (ldarg 0) into that local before it is returned.
			var copyMethodBuilder = tb.DefineMethod("Clone", MethodAttributes.Public, tb, Type.EmptyTypes);
			var copyMethodIL = copyMethodBuilder.GetILGenerator();
			copyMethodIL.DeclareLocal(tb);
			copyMethodIL.Emit(OpCodes.Newobj, constructorBuilder);
			copyMethodIL.Emit(OpCodes.Stloc_0);
			
			var markAsSharedMethodBuilder = tb.DefineMethod("MarkAsShared", hashCodeFlags, typeof(void), Type.EmptyTypes);
			var markAsSharedMethodIL = markAsSharedMethodBuilder.GetILGenerator();

			var serializeMethodBuilder = tb.DefineMethod("Serialize", hashCodeFlags, typeof(void), new Type[] { typeof(BinaryWriter) });
			var serializeMethodIL = serializeMethodBuilder.GetILGenerator();

			var deserializeMethodBuilder = tb.DefineMethod("Deserialize", hashCodeFlags, typeof(void), new Type[] { typeof(BinaryReader) });
			var deserializeMethodIL = deserializeMethodBuilder.GetILGenerator();

			// Registered before the member loop so that recursive references through
			// GetRuntimeType(..., true) find this entry instead of recursing without end.
			compiledDatatype = new CompiledDatatype(datatype, tb, compareToMethodBuilder, equalsMethodBuilder, copyMethodBuilder, markAsSharedMethodBuilder);
			customTypes.Add(datatype, compiledDatatype);

			var names = new UniqueNames<NamedMember>();

			HashCodeMethods hc = new HashCodeMethods { NormalImpl = ghcMethodIL, AlternativeImpl = ghcAlternativeMethodIL };

			foreach (var field in datatype.Members)
			{
				string name2 = names.GetName(field, field.Name);

				// Argument positions matter here: the CompareTo and Equals generators go into the
				// reference-comparison slots of CreateField, while copy, serialize and projection
				// slots stay null because those parts are emitted separately in this loop.
				var (info, _) = CreateField(
					tb, GetRuntimeType(field.Type, true).CompiledType, name2,
					null, compareToMethodIL, null,
					null, equalsMethodIL, null,
					hc,
					null, null,
					null, null, null, true, true);

				// Records range information if the member is a bounded integer or an array of
				// them.
				TrackFieldBounds(info, field.Type);
				var fieldType = info.FieldType;

				// FieldInfos is keyed by the member's model name, not the name returned by
				// names.GetName; until CreateType it holds the builder's field object.
				compiledDatatype.FieldInfos.Add(field.Name, info);

				CreateCopyTo(copyMethodIL, null, info,
					(ilg) => ilg.Emit(OpCodes.Ldarg_0),
					(ilg) => ilg.Emit(OpCodes.Ldloc_0));

				// Add to MarkAsShared method
				GenerateMarkAsShared(markAsSharedMethodIL, fieldType, null,
					(ilg) =>
					{
						// The lambda pushes the address of this instance's field so
						// GenerateMarkAsShared can work on it in place.
						markAsSharedMethodIL.Emit(OpCodes.Ldarg_0);
						markAsSharedMethodIL.Emit(OpCodes.Ldflda, info);
					});

				CreateSerialize(serializeMethodIL, info);
				CreateDeserialize(deserializeMethodIL, info);
			}

			// Both the early reference branch and the fall-through after the last member's code
			// reach these returns, so a datatype with no members compares as 0 and Equals gives
			// true.
			compareToMethodIL.MarkLabel(compareToSameLabel);
			compareToMethodIL.Emit(OpCodes.Ldc_I4_0);
			compareToMethodIL.Emit(OpCodes.Ret);
			equalsMethodIL.MarkLabel(equalsSameLabel);
			equalsMethodIL.Emit(OpCodes.Ldc_I4_1);
			equalsMethodIL.Emit(OpCodes.Ret);
			ghcMethodIL.Emit(OpCodes.Ret);
			ghcAlternativeMethodIL.Emit(OpCodes.Ret);
			copyMethodIL.Emit(OpCodes.Ldloc_0);
			copyMethodIL.Emit(OpCodes.Ret);
			markAsSharedMethodIL.Emit(OpCodes.Ret);
			serializeMethodIL.Emit(OpCodes.Ret);
			deserializeMethodIL.Emit(OpCodes.Ret);

			// After CreateType, the loop below replaces each stored builder field with the created
			// type's FieldInfo, found by its emitted name, so later reflection uses the finished
			// type.
			var compiledType = tb.CreateType();
			
			compiledDatatype.CompiledType = compiledType;

			// fix field info objects to point to the created type
			foreach (var info in compiledDatatype.FieldInfos.Keys.ToList())
			{
				compiledDatatype.FieldInfos[info] = compiledType.GetField(compiledDatatype.FieldInfos[info].Name,
					BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			}

			return compiledDatatype;
		}

		/// <summary>
		/// First throws InvalidOperationException when no created datatype has this CLR type.
		/// </summary>
		private CompiledDatatype LookupCustomType(Type t)
		{
			return customTypes.Values.First(cdt => cdt.CompiledType.Equals(t));
		}

		/// <summary>
		/// The indexer throws KeyNotFoundException if the datatype has not been created yet.
		/// </summary>
		internal CompiledDatatype GetCompiledDatatype(Datatype datatype)
		{
			return customTypes[datatype];
		}

		/// <summary>
		/// Emits IL equivalent to RuntimeLibrary.GetTypeInfo(typeof(type)), leaving the result on
		/// the stack.
		/// </summary>
		private static void EmitGetTypeInfo(Type type, ILGenerator ilgen)
		{
			ilgen.Emit(OpCodes.Ldtoken, type);
			ilgen.Emit(OpCodes.Call, typeof(Type).GetMethod("GetTypeFromHandle", new Type[] { typeof(RuntimeTypeHandle) }));
			ilgen.Emit(OpCodes.Call, typeof(RuntimeLibrary).GetMethod("GetTypeInfo", BindingFlags.Static | BindingFlags.Public));
		}

		/// <summary>
		/// Only byte is unsigned, so any negative lower bound skips it. For example, 0..200 gives
		/// byte/8, -1..100 gives short/16, and 0..70000 gives int/32.
		/// </summary>
		private static (Type Type, int Bits) GetSmallestIntegerType(long lowerBound, long upperBound)
		{
			if (lowerBound >= byte.MinValue && upperBound <= byte.MaxValue)
				return (typeof(byte), 8);
			if (lowerBound >= short.MinValue && upperBound <= short.MaxValue)
				return (typeof(short), 16);
			if (lowerBound >= int.MinValue && upperBound <= int.MaxValue)
				return (typeof(int), 32);
			return (typeof(long), 64);
		}

		/// <summary>
		/// Arrays recurse on their element type and count nesting, so an array of arrays of bounded
		/// integers is stored with arrayLevel 2; other non-integer types record nothing.
		/// </summary>
		private void TrackFieldBounds(FieldInfo fieldInfo, ValueSymbolType type, int arrayLevel = 0)
		{
			if (type is ArrayType arrayType)
			{
				TrackFieldBounds(fieldInfo, arrayType.ElementType, arrayLevel + 1);
				return;
			}

			if (type is BoundedType boundedType && IntegerType.Instance.IsAssignableFrom(boundedType))
			{
				// Stays null when the type has no lower bound, leaving that side open in the
				// stored triple.
				long? lowerBound = null;

				if (boundedType.LowerBound != null)
				{
					// A bound that did not reduce to a NumericValue cannot be used, so compilation
					// stops with an error at the bound's location.
					if (boundedType.LowerBound is not NumericValue bvalue)
						throw new ErrorException("", "Could not determine the value of the lower bound of a bounded integer type.",
							boundedType.LowerBound.Location);

					lowerBound = (long)bvalue.Value;

					// A positive non-integer lower bound is raised by one after the cast. checked
					// makes an overflow past long.MaxValue throw instead of wrapping.
					if (!bvalue.Value.IsInteger && bvalue.Value > 0)
						lowerBound = checked(lowerBound + 1); // rounding up
				}

				long? upperBound = null;

				if (boundedType.UpperBound != null)
				{
					if (boundedType.UpperBound is not NumericValue bvalue)
						throw new ErrorException("", "Could not determine the value of the upper bound of a bounded integer type.",
							boundedType.UpperBound.Location);

					upperBound = (long)bvalue.Value;

					// Mirrors the lower bound: a negative non-integer upper bound is lowered by
					// one, with checked guarding underflow.
					if (!bvalue.Value.IsInteger && bvalue.Value < 0)
						upperBound = checked(upperBound - 1); // rounding down
				}

				boundedFields.Add(fieldInfo, Triple.Create(lowerBound, upperBound, arrayLevel));
			}
		}

		/// <summary>
		/// A bounded integer gets the smallest fitting type only when both bounds are integer
		/// NumericValues; 0..10 becomes byte. Otherwise it falls through to the plain integer case.
		/// </summary>
		public CompiledStateVariableType GetRuntimeType(ValueSymbolType type, bool createCustomTypes = false)
		{
			if (type is BoundedType boundedType && IntegerType.Instance.IsAssignableFrom(boundedType) &&
				boundedType.LowerBound is NumericValue lower && lower.Value.IsInteger &&
				boundedType.UpperBound is NumericValue upper && upper.Value.IsInteger)
			{
				var (clrType, bits) = GetSmallestIntegerType((long)lower.Value, (long)upper.Value);
				return new CompiledStateVariableType(clrType, new BoundedIntegerStateVariableType((long)lower.Value, (long)upper.Value, bits));
			}

			if (IntegerType.Instance.IsAssignableFrom(type))
			{
				int bits;
				// The width follows config.DefaultIntegerType; only long, int and short are
				// handled, and any other type throws NotImplementedException.
				if (typeof(long).Equals(config.DefaultIntegerType))
					bits = 64;
				else if (typeof(int).Equals(config.DefaultIntegerType))
					bits = 32;
				else if (typeof(short).Equals(config.DefaultIntegerType))
					bits = 16;
				else
					throw new NotImplementedException();
				return new CompiledStateVariableType(config.DefaultIntegerType, new IntegerStateVariableType(bits));
			}

			// Reals and the array, datatype and option cases below pass null as the state-variable
			// type.
			if (RealType.Instance.IsAssignableFrom(type))
				return new CompiledStateVariableType(typeof(double), null);

			if (BooleanType.Instance.IsAssignableFrom(type))
				return new CompiledStateVariableType(typeof(bool), StateVariableType.Boolean8);

			if (type is ArrayType arrayType)
			{
				var elementType = GetRuntimeType(arrayType.ElementType, createCustomTypes);
				var wrappedType = elementType.CompiledType.MakeArrayType();

				// Arrays are stored as StateObjectWrapper of an array of the element's compiled
				// type, so nested arrays nest wrappers inside the element type.
				return new CompiledStateVariableType(typeof(StateObjectWrapper<>).MakeGenericType(wrappedType), null);
			}

			if (type is Datatype datatype)
			{
				// With createCustomTypes false, the datatype must already exist in customTypes, or
				// the indexer throws.
				var cdt = createCustomTypes ? CreateCustomType(datatype) : customTypes[datatype];
				var wrappedType = cdt.CompiledType;

				return new CompiledStateVariableType(typeof(StateObjectWrapper<>).MakeGenericType(wrappedType), null);
			}

			if (type is OptionType optionType)
			{
				var elementType = GetRuntimeType(optionType.ElementType, createCustomTypes);

				// Options become MutableNullable of the element's compiled type.
				return new CompiledStateVariableType(typeof(MutableNullable<>).MakeGenericType(elementType.CompiledType), null);
			}

			throw new NotImplementedException();
		}

		/// <summary>
		/// A null symbol means the field holds the automaton's location index. Three locations give
		/// the range 0..2 and a byte; Math.Max keeps the range at 0..0 when there are no locations.
		/// </summary>
		private CompiledStateVariableType GetFieldType(Automaton.Automaton automaton, VariableSymbol sym)
		{
			if (sym == null)
			{
				var maxLocation = Math.Max(0, automaton.Locations.Length - 1);
				var (clrType, bits) = GetSmallestIntegerType(0, maxLocation);
				return new CompiledStateVariableType(clrType, new BoundedIntegerStateVariableType(0, maxLocation, bits));
			}
			return GetRuntimeType(sym.Type);
		}

		private (StateVariableType, FieldInfo, Action<ILGenerator>) CreateField(TypeBuilder tb, Automaton.Automaton automaton, VariableSymbol sym, string fieldName,
			ILGenerator compareToMethodIL, ILGenerator refCompareToMethodIL, ILGenerator refCompareToProjMethodIL,
			ILGenerator equalsMethodIL, ILGenerator refEqualsMethodIL, ILGenerator refEqualsProjMethodIL,
			HashCodeMethods hc,
			ILGenerator copyToMethodIL, ILGenerator copyToProjMethodIL,
			ILGenerator serializeMethodIL, ILGenerator deserializeMethodIL, bool createCopyMethod = true, bool createTypeInfo = true)
		{
			// Transient variables and runs without projections get null. Otherwise the field keeps
			// the indices of the projections containing its automaton (location field) or its
			// variable.
			int[] fieldProjections = null;
			if (projections.Length > 0 && (sym == null || !sym.IsTransient))
				fieldProjections = Enumerable.Range(0, projections.Length)
					.Where(i => sym == null ? projections[i].ContainsAutomaton(automaton) : projections[i].ContainsVariable(sym))
					.ToArray();

			CompiledStateVariableType fieldType = GetFieldType(automaton, sym);
			var (info, typeAction) = CreateField(
				tb, fieldType.CompiledType, fieldName,
				compareToMethodIL, refCompareToMethodIL, refCompareToProjMethodIL,
				equalsMethodIL, refEqualsMethodIL, refEqualsProjMethodIL,
				hc,
				copyToMethodIL, copyToProjMethodIL,
				serializeMethodIL, deserializeMethodIL, fieldProjections, createCopyMethod, createTypeInfo);

			// Only variable fields record bounds here; location fields already carry their range
			// in their state-variable type.
			if (sym != null)
				TrackFieldBounds(info, sym.Type);

			return (fieldType, info, typeAction);
		}

		/// <summary>
		/// Built-in types are fixed size. Bounded and option types inherit the answer from their
		/// base or element type, and arrays and datatypes are not fixed size.
		/// </summary>
		private static bool IsFixedSize(ValueSymbolType type)
		{
			if (type.IsBuiltInType)
				return true;

			if (type is BoundedType t)
				return IsFixedSize(t.BaseType);

			if (type is OptionType t2)
				return IsFixedSize(t2.ElementType);

			return false;
		}

		/// <summary>
		/// Declares an assembly-visible field and appends its part to each generator the caller
		/// passed non-null. The hash code is emitted if any of the four hash implementations is
		/// set. The returned action, when requested, later emits the field type's type-info lookup.
		/// </summary>
		private (FieldInfo, Action<ILGenerator>) CreateField(TypeBuilder tb,
			Type fieldType, string fieldName,
			ILGenerator compareToMethodIL, ILGenerator refCompareToMethodIL, ILGenerator refCompareToProjMethodIL,
			ILGenerator equalsMethodIL, ILGenerator refEqualsMethodIL, ILGenerator refEqualsProjMethodIL,
			HashCodeMethods hc,
			ILGenerator copyToMethodIL, ILGenerator copyToProjMethodIL,
			ILGenerator serializeMethodIL, ILGenerator deserializeMethodIL, int[] projections,
			bool createCopyMethod = true, bool createTypeInfo = true)
		{
			var info = tb.DefineField(fieldName, fieldType, FieldAttributes.Assembly);
			var typeAction = createTypeInfo ? new Action<ILGenerator>(ilg => EmitGetTypeInfo(fieldType, ilg)) : null;

			if (copyToMethodIL != null)
				CreateCopyTo(copyToMethodIL, copyToProjMethodIL, info, projections);

			if (compareToMethodIL != null)
				CreateCompareToEquals(compareToMethodIL, info, true, false, null);
			if (refCompareToMethodIL != null)
				CreateCompareToEquals(refCompareToMethodIL, info, true, true, null);
			if (refCompareToProjMethodIL != null)
				CreateCompareToEquals(refCompareToProjMethodIL, info, true, true, projections);

			if (equalsMethodIL != null)
				CreateCompareToEquals(equalsMethodIL, info, false, false, null);
			if (refEqualsMethodIL != null)
				CreateCompareToEquals(refEqualsMethodIL, info, false, true, null);
			if (refEqualsProjMethodIL != null)
				CreateCompareToEquals(refEqualsProjMethodIL, info, false, true, projections);

			if (hc.NormalImpl != null || hc.ProjectionImpl != null || hc.AlternativeImpl != null || hc.AlternativeProjectionImpl != null)
				CreateGetHashCode(hc, info, projections);

			if (serializeMethodIL != null)
				CreateSerialize(serializeMethodIL, info);

			if (deserializeMethodIL != null)
				CreateDeserialize(deserializeMethodIL, info);

			// CreateCopyMethod is called with the field's type, not the field, whenever
			// createCopyMethod is true.
			if (createCopyMethod)
				CreateCopyMethod(tb, fieldType);

			return (info, typeAction);
		}
	}
}
