/*
 * Writes and reads objects to binary streams by their type, building one delegate per type with
 * expression trees the first time that type is seen and keeping it in a static dictionary.
 * Serialize and Deserialize look in the cache. On a miss, CreateSerializationMethod or
 * CreateDeserializationMethod picks a handler: the type's own IBinarySerializable methods, a
 * generic array method for arrays of such types, or one of the fixed primitive array methods
 * below. Each array is written as an Int32 length followed by its elements, and each reader
 * mirrors its writer's layout. BinarySerializable<T> builds the per-type read delegate for
 * IBinarySerializable types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Pelrifen.Exploration.Formulas;

namespace Pelrifen.Exploration
{
	public static class BinarySerializable
	{
		#region Serialization

		/// <summary>
		/// Serializer cache keyed by the runtime type of the written value; entries are added once
		/// and never removed.
		/// </summary>
		private static Dictionary<Type, Action<BinaryWriter, object>> serializers = new Dictionary<Type, Action<BinaryWriter, object>>();

		public static void Serialize(BinaryWriter writer, object value)
		{
			// The value's runtime type, not its static type, selects the serializer, so a null
			// value cannot reach a serializer through this path.
			var type = value.GetType();

			Action<BinaryWriter, object> serializer;
			// On a miss the delegate is built and compiled before it is stored; if building
			// throws, nothing is cached and the next call for that type tries again.
			if (!serializers.TryGetValue(type, out serializer))
				serializers.Add(type, serializer = CreateSerializationMethod(type));

			serializer(writer, value);
		}

		#endregion

		#region Deserialize

		/// <summary>
		/// Deserializer cache keyed by the requested type, since there is no value yet to take a
		/// runtime type from.
		/// </summary>
		private static Dictionary<Type, Func<BinaryReader, object>> deserializers = new Dictionary<Type, Func<BinaryReader, object>>();

		public static object Deserialize(BinaryReader reader, Type type)
		{
			Func<BinaryReader, object> deserializer;
			if (!deserializers.TryGetValue(type, out deserializer))
				deserializers.Add(type, deserializer = CreateDeserializationMethod(type));

			return deserializer(reader);
		}

		#endregion

		#region CreateSerializationMethod

		private static Action<BinaryWriter, object> CreateSerializationMethod(Type type)
		{
			var writer = Expression.Parameter(typeof(BinaryWriter));
			var obj = Expression.Parameter(typeof(object));

			// Types implementing IBinarySerializable write themselves: the lambda casts the object
			// argument to the type and calls its public instance Serialize with the writer, so
			// exactly one such public instance method named Serialize is expected.
			if (typeof(IBinarySerializable).IsAssignableFrom(type))
			{
				var serializeMethod = type.GetMethod("Serialize", BindingFlags.Instance | BindingFlags.Public);
				return Expression.Lambda<Action<BinaryWriter, object>>(Expression.Call(Expression.Convert(obj, type), serializeMethod, writer), writer, obj).Compile();
			}
			else if (type.IsArray && typeof(IBinarySerializable).IsAssignableFrom(type.GetElementType()))
			{
				// Finds the open generic Serialize<T>(BinaryWriter, T[]) among the public static
				// methods: non-generic overloads are rejected, and the type argument must match
				// the element type of the second parameter. It is then closed over the array's
				// element type, so Foo[] yields Serialize<Foo>.
				var serializeMethod = typeof(BinarySerializable).GetMethods(BindingFlags.Public | BindingFlags.Static).First(m =>
				{
					if ((m.Name != "Serialize") || !m.IsGenericMethod)
						return false;

					var parameters = m.GetParameters();
					return (parameters.Length == 2) && (parameters[0].ParameterType.Equals(typeof(BinaryWriter))) && m.GetGenericArguments()[0].Equals(parameters[1].ParameterType.GetElementType());
				}).MakeGenericMethod(type.GetElementType());

				return Expression.Lambda<Action<BinaryWriter, object>>(Expression.Call(serializeMethod, writer, Expression.Convert(obj, type)), writer, obj).Compile();
			}
			else if (typeof(byte[]).Equals(type))
			{
				// Each primitive array case resolves its non-generic overload by exact parameter
				// types and compiles a call that casts the object to that array type.
				var serializeMethod = typeof(BinarySerializable).GetMethod("Serialize", new Type[] { typeof(BinaryWriter), typeof(byte[]) });
				return Expression.Lambda<Action<BinaryWriter, object>>(Expression.Call(serializeMethod, writer, Expression.Convert(obj, typeof(byte[]))), writer, obj).Compile();
			}
			else if (typeof(short[]).Equals(type))
			{
				var serializeMethod = typeof(BinarySerializable).GetMethod("Serialize", new Type[] { typeof(BinaryWriter), typeof(short[]) });
				return Expression.Lambda<Action<BinaryWriter, object>>(Expression.Call(serializeMethod, writer, Expression.Convert(obj, typeof(short[]))), writer, obj).Compile();
			}
			else if (typeof(int[]).Equals(type))
			{
				var serializeMethod = typeof(BinarySerializable).GetMethod("Serialize", new Type[] { typeof(BinaryWriter), typeof(int[]) });
				return Expression.Lambda<Action<BinaryWriter, object>>(Expression.Call(serializeMethod, writer, Expression.Convert(obj, typeof(int[]))), writer, obj).Compile();
			}
			else if (typeof(uint[]).Equals(type))
			{
				var serializeMethod = typeof(BinarySerializable).GetMethod("Serialize", new Type[] { typeof(BinaryWriter), typeof(uint[]) });
				return Expression.Lambda<Action<BinaryWriter, object>>(Expression.Call(serializeMethod, writer, Expression.Convert(obj, typeof(uint[]))), writer, obj).Compile();
			}
			else if (typeof(double[]).Equals(type))
			{
				var serializeMethod = typeof(BinarySerializable).GetMethod("Serialize", new Type[] { typeof(BinaryWriter), typeof(double[]) });
				return Expression.Lambda<Action<BinaryWriter, object>>(Expression.Call(serializeMethod, writer, Expression.Convert(obj, typeof(double[]))), writer, obj).Compile();
			}
			else if (typeof(bool[]).Equals(type))
			{
				var serializeMethod = typeof(BinarySerializable).GetMethod("Serialize", new Type[] { typeof(BinaryWriter), typeof(bool[]) });
				return Expression.Lambda<Action<BinaryWriter, object>>(Expression.Call(serializeMethod, writer, Expression.Convert(obj, typeof(bool[]))), writer, obj).Compile();
			}
			else if (typeof(int[][]).Equals(type))
			{
				// int[][] is a jagged array with its own overload; other nested array types fall
				// through to the exception below.
				var serializeMethod = typeof(BinarySerializable).GetMethod("Serialize", new Type[] { typeof(BinaryWriter), typeof(int[][]) });
				return Expression.Lambda<Action<BinaryWriter, object>>(Expression.Call(serializeMethod, writer, Expression.Convert(obj, typeof(int[][]))), writer, obj).Compile();
			}

			// Any other type is unsupported, and the exception surfaces from Serialize the first
			// time that type is written.
			throw new NotImplementedException();
		}

		#endregion

		#region CreateDeserializationMethod

		private static Func<BinaryReader, object> CreateDeserializationMethod(Type type)
		{
			var reader = Expression.Parameter(typeof(BinaryReader));

			// For IBinarySerializable types the compiled reader is taken from
			// BinarySerializable<T>.DeserializeObject, which runs that class's static constructor
			// for the type on first access.
			if (typeof(IBinarySerializable).IsAssignableFrom(type))
			{
				var returnType = typeof(BinarySerializable<>).MakeGenericType(type);
				return (Func<BinaryReader, object>)returnType.GetField("DeserializeObject", BindingFlags.Static | BindingFlags.Public).GetValue(null);
			}
			else if (type.IsArray && typeof(IBinarySerializable).IsAssignableFrom(type.GetElementType()))
			{
				// Chooses DeserializeValueTypeArray or DeserializeReferenceTypeArray by building
				// the name from the element type's kind, then closes it over the element type;
				// MakeGenericMethod throws if a reference element type lacks a public
				// parameterless constructor.
				var deserializeMethod = typeof(BinarySerializable).GetMethod("Deserialize" + (type.GetElementType().IsValueType ? "Value" : "Reference") + "TypeArray", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(type.GetElementType());
				// The Convert to object is needed because the compiled delegate returns object
				// while the called method returns a typed array.
				return Expression.Lambda<Func<BinaryReader, object>>(Expression.Convert(Expression.Call(deserializeMethod, reader), typeof(object)), reader).Compile();
			}
			else if (typeof(byte[]).Equals(type))
			{
				// Primitive array readers are found by name and pair one to one with the writers
				// below.
				var deserializeMethod = typeof(BinarySerializable).GetMethod("DeserializeByteArray", BindingFlags.Static | BindingFlags.Public);
				return Expression.Lambda<Func<BinaryReader, object>>(Expression.Convert(Expression.Call(deserializeMethod, reader), typeof(object)), reader).Compile();
			}
			else if (typeof(short[]).Equals(type))
			{
				var deserializeMethod = typeof(BinarySerializable).GetMethod("DeserializeInt16Array", BindingFlags.Static | BindingFlags.Public);
				return Expression.Lambda<Func<BinaryReader, object>>(Expression.Convert(Expression.Call(deserializeMethod, reader), typeof(object)), reader).Compile();
			}
			else if (typeof(int[]).Equals(type))
			{
				var deserializeMethod = typeof(BinarySerializable).GetMethod("DeserializeInt32Array", BindingFlags.Static | BindingFlags.Public);
				return Expression.Lambda<Func<BinaryReader, object>>(Expression.Convert(Expression.Call(deserializeMethod, reader), typeof(object)), reader).Compile();
			}
			else if (typeof(uint[]).Equals(type))
			{
				var deserializeMethod = typeof(BinarySerializable).GetMethod("DeserializeUInt32Array", BindingFlags.Static | BindingFlags.Public);
				return Expression.Lambda<Func<BinaryReader, object>>(Expression.Convert(Expression.Call(deserializeMethod, reader), typeof(object)), reader).Compile();
			}
			else if (typeof(double[]).Equals(type))
			{
				var deserializeMethod = typeof(BinarySerializable).GetMethod("DeserializeDoubleArray", BindingFlags.Static | BindingFlags.Public);
				return Expression.Lambda<Func<BinaryReader, object>>(Expression.Convert(Expression.Call(deserializeMethod, reader), typeof(object)), reader).Compile();
			}
			else if (typeof(bool[]).Equals(type))
			{
				var deserializeMethod = typeof(BinarySerializable).GetMethod("DeserializeBooleanArray", BindingFlags.Static | BindingFlags.Public);
				return Expression.Lambda<Func<BinaryReader, object>>(Expression.Convert(Expression.Call(deserializeMethod, reader), typeof(object)), reader).Compile();
			}
			else if (typeof(int[][]).Equals(type))
			{
				var deserializeMethod = typeof(BinarySerializable).GetMethod("DeserializeInt32ArrayArray", BindingFlags.Static | BindingFlags.Public);
				return Expression.Lambda<Func<BinaryReader, object>>(Expression.Convert(Expression.Call(deserializeMethod, reader), typeof(object)), reader).Compile();
			}

			// Types with no matching case fail here, before anything is stored in the cache.
			throw new NotImplementedException();
		}

		#endregion

		#region Serialization Methods

		/// <summary>
		/// Writes the Int32 element count, then one byte per value as BinaryWriter stores a bool.
		/// </summary>
		public static void Serialize(BinaryWriter writer, bool[] array)
		{
			writer.Write(array.Length);

			for (int i = 0; i < array.Length; ++i)
				writer.Write(array[i]);
		}

		public static bool[] DeserializeBooleanArray(BinaryReader reader)
		{
			// The count is read first; a negative count makes the array allocation throw.
			int length = reader.ReadInt32();

			var array = new bool[length];
			for (int i = 0; i < array.Length; ++i)
				array[i] = reader.ReadBoolean();

			return array;
		}

		public static void Serialize(BinaryWriter writer, byte[] array)
		{
			writer.Write(array.Length);
			// The bytes go out as one block after the length prefix rather than element by
			// element.
			writer.Write(array);
		}

		public static byte[] DeserializeByteArray(BinaryReader reader)
		{
			int length = reader.ReadInt32();
			// ReadBytes returns fewer bytes than requested when the stream ends early, so the
			// result can be shorter than the stored length.
			return reader.ReadBytes(length);
		}

		/// <summary>
		/// Writes a length prefix, then two bytes per element.
		/// </summary>
		public static void Serialize(BinaryWriter writer, short[] array)
		{
			writer.Write(array.Length);

			for (int i = 0; i < array.Length; ++i)
				writer.Write(array[i]);
		}

		public static short[] DeserializeInt16Array(BinaryReader reader)
		{
			int length = reader.ReadInt32();

			var array = new short[length];
			for (int i = 0; i < array.Length; ++i)
				array[i] = reader.ReadInt16();

			return array;
		}

		public static void Serialize(BinaryWriter writer, int[] array)
		{
			writer.Write(array.Length);

			for (int i = 0; i < array.Length; ++i)
				writer.Write(array[i]);
		}

		public static int[] DeserializeInt32Array(BinaryReader reader)
		{
			int length = reader.ReadInt32();

			var array = new int[length];
			for (int i = 0; i < array.Length; ++i)
				array[i] = reader.ReadInt32();

			return array;
		}

		public static void Serialize(BinaryWriter writer, uint[] array)
		{
			writer.Write(array.Length);

			for (int i = 0; i < array.Length; ++i)
				writer.Write(array[i]);
		}

		public static uint[] DeserializeUInt32Array(BinaryReader reader)
		{
			int length = reader.ReadInt32();

			var array = new uint[length];
			for (int i = 0; i < array.Length; ++i)
				array[i] = reader.ReadUInt32();

			return array;
		}

		/// <summary>
		/// Writes a length prefix, then eight bytes per element.
		/// </summary>
		public static void Serialize(BinaryWriter writer, double[] array)
		{
			writer.Write(array.Length);

			for (int i = 0; i < array.Length; ++i)
				writer.Write(array[i]);
		}

		public static double[] DeserializeDoubleArray(BinaryReader reader)
		{
			int length = reader.ReadInt32();

			var array = new double[length];
			for (int i = 0; i < array.Length; ++i)
				array[i] = reader.ReadDouble();

			return array;
		}

		/// <summary>
		/// Writes the outer length, then each row's length followed by its values; for {{1,2},{}}
		/// that is 2, 2, 1, 2, 0, five Int32 values or twenty bytes.
		/// </summary>
		public static void Serialize(BinaryWriter writer, int[][] array)
		{
			writer.Write(array.Length);

			for (int i = 0; i < array.Length; ++i)
			{
				writer.Write(array[i].Length);

				for (int j = 0; j < array[i].Length; ++j)
					writer.Write(array[i][j]);
			}
		}

		public static int[][] DeserializeInt32ArrayArray(BinaryReader reader)
		{
			int length = reader.ReadInt32();

			var array = new int[length][];
			for (int i = 0; i < array.Length; ++i)
			{
				// Each row's own length is read before its values, so rows of different lengths
				// round-trip.
				int innerLength = reader.ReadInt32();
				array[i] = new int[innerLength];

				for (int j = 0; j < innerLength; ++j)
					array[i][j] = reader.ReadInt32();
			}

			return array;
		}

		/// <summary>
		/// Each element encodes itself after the shared length prefix; no per-element length or
		/// type tag is written, so the reader must already know the element type.
		/// </summary>
		public static void Serialize<T>(BinaryWriter writer, T[] array)
			where T : IBinarySerializable
		{
			writer.Write(array.Length);

			for (int i = 0; i < array.Length; ++i)
				array[i].Serialize(writer);
		}

		public static T[] DeserializeValueTypeArray<T>(BinaryReader reader)
			where T : struct, IBinarySerializable
		{
			int length = reader.ReadInt32();

			// Elements start as default values and Deserialize runs on the array slot itself, so
			// the struct's changes stay in the array instead of landing in a copy.
			var array = new T[length];
			for (int i = 0; i < array.Length; ++i)
				array[i].Deserialize(reader);

			return array;
		}

		public static T[] DeserializeReferenceTypeArray<T>(BinaryReader reader)
			where T : class, IBinarySerializable, new()
		{
			int length = reader.ReadInt32();

			var array = new T[length];
			for (int i = 0; i < array.Length; ++i)
			{
				// Each element needs a fresh instance before it can read itself, hence the new()
				// constraint.
				array[i] = new T();
				array[i].Deserialize(reader);
			}

			return array;
		}

		#endregion
	}

	/// <summary>
	/// Builds, once per T in the static constructor, a delegate that creates a T from a reader;
	/// these fields are what CreateDeserializationMethod fetches.
	/// </summary>
	public static class BinarySerializable<T>
		where T : IBinarySerializable
	{
		public static readonly Func<BinaryReader, T> Deserialize;
		public static readonly Func<BinaryReader, object> DeserializeObject;

		static BinarySerializable()
		{
			// A public constructor taking a BinaryReader is preferred and compiled into a direct
			// constructor call.
			var constructor = typeof(T).GetConstructor(new Type[] { typeof(BinaryReader) });
			if (constructor != null)
			{
				var reader = Expression.Parameter(typeof(BinaryReader));
				Deserialize = Expression.Lambda<Func<BinaryReader, T>>(Expression.New(constructor, reader), reader).Compile();
			}
			else if (typeof(T).IsValueType)
			{
				// Value types without that constructor start from default(T) and fill themselves
				// in; result is a local variable, so the mutation is kept.
				Deserialize = new Func<BinaryReader, T>(reader => {
					var result = default(T);
					result.Deserialize(reader);
					return result;
				});
			}
			else
			{
				constructor = typeof(T).GetConstructor(Type.EmptyTypes);

				// With no usable constructor the failure is deferred: type initialisation succeeds
				// and each read call throws InvalidOperationException.
				if (constructor == null)
					Deserialize = new Func<BinaryReader, T>(reader => {
						throw new InvalidOperationException();
					});
				else
				{
					// The parameterless constructor is compiled once so that each read avoids
					// reflection.
					var defaultConstructor = Expression.Lambda<Func<T>>(Expression.New(constructor), new ParameterExpression[] { }).Compile();
					Deserialize = new Func<BinaryReader, T>(reader => {
						var result = defaultConstructor();
						result.Deserialize(reader);
						return result;
					});
				}
			}

			// The object-returning form boxes value types and reads the Deserialize field each
			// time it is called.
			DeserializeObject = new Func<BinaryReader, object>(r => Deserialize(r));
		}
	}
}
