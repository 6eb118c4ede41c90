/*
 * Writes an object graph as JSON text, either into a returned string or onto a caller's stream.
 * Every value passes through WriteValue(object), which picks a writer by testing for null,
 * ISerializable, an exact-type table, arrays, dictionaries, other enumerables and finally public
 * fields and properties found by reflection. ISerializable objects call back into AddValue, which
 * writes "name": pairs into the same output. An instance owns one output stream, and its indent
 * and isNotFirst fields carry layout state across nested calls, so BeginBlock and EndBlock must be
 * paired.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections;
using System.Reflection;
using System.Globalization;
using System.Collections.Generic;

namespace Pelrifen.Serialization
{
	public sealed class JsonSerializer : ContextHandler, ISerializer
	{
		/// <summary>
		/// Builds the whole text in a StringBuilder; useLongFormat adds line breaks, tab
		/// indentation and a space after member colons written by AddValue.
		/// </summary>
		public static string Serialize(object obj, bool useLongFormat = false, IDictionary<string, object> initialContext = null)
		{
			var sb = new StringBuilder();
			var s = new JsonSerializer(new StringBuilderTextStream(sb), useLongFormat, initialContext);
			s.WriteValue(obj);
			return sb.ToString();
		}

		/// <summary>
		/// Output is complete only once the StreamWriter is disposed at the end of the using block,
		/// which flushes its buffer.
		/// </summary>
		public static void Serialize(object obj, Stream stream, bool useLongFormat = false, IDictionary<string, object> initialContext = null)
		{
			using (var ns = new NonClosingStream(stream))
			using (var sw = new StreamWriter(ns))
			{
				var s = new JsonSerializer(new StreamWriterTextStream(sw), useLongFormat, initialContext);
				s.WriteValue(obj);
			}
		}

		/// <summary>
		/// Looked up by the value's exact runtime type, so only these types match; int is widened
		/// to long and uint to ulong before formatting, which gives the same digits.
		/// </summary>
		private static readonly Dictionary<Type, Action<JsonSerializer, object>> serializers = new Dictionary<Type, Action<JsonSerializer, object>>
		{
			{ typeof(bool), (self, value) => self.WriteValue((bool)value) },
			{ typeof(decimal), (self, value) => self.WriteValue((decimal)value) },
			{ typeof(double), (self, value) => self.WriteValue((double)value) },
			{ typeof(float), (self, value) => self.WriteValue((float)value) },
			{ typeof(int), (self, value) => self.WriteValue((long)(int)value) },
			{ typeof(long), (self, value) => self.WriteValue((long)value) },
			{ typeof(uint), (self, value) => self.WriteValue((ulong)(uint)value) },
			{ typeof(ulong), (self, value) => self.WriteValue((ulong)value) },
			{ typeof(string), (self, value) => self.WriteValue((string)value) },
			{ typeof(DateTime), (self, value) => self.WriteValue((DateTime)value) },
			{ typeof(Guid), (self, value) => self.WriteValue((Guid)value) }
		};
		private readonly ITextStream stream;
		private readonly bool useLongFormat;
		/// <summary>
		/// Grows by one tab per BeginBlock and shrinks by one per EndBlock; only touched in long
		/// format.
		/// </summary>
		private string indent = string.Empty;
		/// <summary>
		/// True once a member has been written in the current ISerializable object, so the next
		/// WriteMember emits a comma first.
		/// </summary>
		private bool isNotFirst;

		private JsonSerializer(ITextStream stream, bool useLongFormat, IDictionary<string, object> initialContext) :
			base(initialContext)
		{
			if (stream == null) throw new ArgumentNullException("stream");

			this.stream = stream;
			this.useLongFormat = useLongFormat;
		}

		/// <summary>
		/// Each AddValue writes a "name": prefix, then the value in the form its WriteValue
		/// overload chooses.
		/// </summary>
		public void AddValue(string name, bool value)
		{
			WriteMember(name);
			WriteValue(value);
		}

		public void AddValue(string name, decimal value)
		{
			WriteMember(name);
			WriteValue(value);
		}

		public void AddValue(string name, float value)
		{
			WriteMember(name);
			WriteValue(value);
		}

		public void AddValue(string name, double value)
		{
			WriteMember(name);
			WriteValue(value);
		}

		public void AddValue(string name, int value)
		{
			WriteMember(name);
			WriteValue(value);
		}

		public void AddValue(string name, long value)
		{
			WriteMember(name);
			WriteValue(value);
		}

		public void AddValue(string name, string value)
		{
			WriteMember(name);
			WriteValue(value);
		}

		public void AddValue(string name, ISerializable value)
		{
			WriteMember(name);
			WriteValue(value);
		}

		public void AddValue(string name, object value)
		{
			WriteMember(name);
			WriteValue(value);
		}

		/// <summary>
		/// ISerializable wins over every other rule; dictionaries are tested before IEnumerable
		/// because they are enumerable too and would otherwise come out as arrays; strings are
		/// caught by the table first.
		/// </summary>
		private void WriteValue(object value)
		{
			if (value == null)
			{
				stream.Write("null");
				return;
			}

			if (value is ISerializable serializable)
			{
				WriteValue(serializable);
				return;
			}

			var type = value.GetType();

			if (serializers.ContainsKey(type))
			{
				serializers[type](this, value);
				return;
			}

			if (type.IsArray)
			{
				WriteList((Array)value);
				return;
			}

			if (typeof(IDictionary).IsAssignableFrom(type))
			{
				WriteDictionary((IDictionary)value);
				return;
			}

			// Reached only by types implementing IDictionary<,> but not the non-generic
			// IDictionary, since Dictionary<TKey,TValue> already matched above. A non-string key
			// type throws a SerializationException without message or location.
			var dict = type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));
			if (dict != null)
			{
				var args = dict.GetGenericArguments();
				if (args[0] != typeof(string))
					throw new SerializationException();
				// Calls WriteGenericDictionary closed over the value type by reflection;
				// exceptions thrown inside arrive wrapped in TargetInvocationException.
				GetType().GetMethod(nameof(WriteGenericDictionary), BindingFlags.Instance | BindingFlags.NonPublic).MakeGenericMethod(args[1]).Invoke(this, new[] { value });
				return;
			}

			if (typeof(IEnumerable).IsAssignableFrom(type))
			{
				WriteEnumerable((IEnumerable)value);
				return;
			}

			WriteValueReflective(value);
		}

		/// <summary>
		/// Sets isNotFirst after the comma check, so the first member of an object gets no comma
		/// and every later one does.
		/// </summary>
		private void WriteMember(string name)
		{
			NextInList(isNotFirst);
			isNotFirst = true;
			WriteValue(name);
			stream.Write(':');
			if (useLongFormat) stream.Write(' ');
		}

		private void WriteArray<T>(T[] values, Action<T> writeValue)
		{
			if (values.Length == 0)
			{
				stream.Write("[]");
			}
			else if (values.Length == 1)
			{
				stream.Write('[');
				if (useLongFormat) stream.Write(' ');
				writeValue(values[0]);
				if (useLongFormat) stream.Write(' ');
				stream.Write(']');
			}
			else
			{
				stream.Write('[');
				BeginBlock();
				for (int i = 0; i < values.Length; ++i)
				{
					NextInList(i != 0);
					writeValue(values[i]);
				}
				EndBlock();
				stream.Write(']');
			}
		}

		/// <summary>
		/// Empty gives "[]", one element stays inline ("[ 5 ]" in long format), more go in an
		/// indented block: [1,2] in long format becomes "[", newline, tab "1,", newline, tab "2",
		/// newline, "]"; compact output is "[1,2]".
		/// </summary>
		private void WriteList(IList values)
		{
			if (values.Count == 0)
			{
				stream.Write("[]");
			}
			else if (values.Count == 1)
			{
				stream.Write('[');
				if (useLongFormat) stream.Write(' ');
				WriteValue(values[0]);
				if (useLongFormat) stream.Write(' ');
				stream.Write(']');
			}
			else
			{
				stream.Write('[');
				BeginBlock();
				for (int i = 0; i < values.Count; ++i)
				{
					NextInList(i != 0);
					WriteValue(values[i]);
				}
				EndBlock();
				stream.Write(']');
			}
		}

		/// <summary>
		/// Walks the sequence once without a count, so a single element still gets the block
		/// layout; the first element is written before the loop so only later ones are preceded by
		/// a comma.
		/// </summary>
		private void WriteEnumerable(IEnumerable values)
		{
			var iter = values.GetEnumerator();
			if (!iter.MoveNext())
			{
				stream.Write("[]");
				return;
			}

			stream.Write('[');
			BeginBlock();
			WriteValue(iter.Current);
			for (; iter.MoveNext(); )
			{
				NextInList(true);
				WriteValue(iter.Current);
			}
			EndBlock();
			stream.Write(']');
		}

		private void WriteValue(bool value)
		{
			stream.Write(value ? "true" : "false");
		}

		/// <summary>
		/// Fixed-point with up to 32 fraction digits and no trailing zeros: 1.50m gives "1.5" and
		/// 2m gives "2".
		/// </summary>
		private void WriteValue(decimal value)
		{
			stream.Write(value.ToString("0.################################", CultureInfo.InvariantCulture));
		}

		private void WriteValue(double value)
		{
			stream.Write(value.ToString("R", CultureInfo.InvariantCulture));
		}

		private void WriteValue(float value)
		{
			stream.Write(value.ToString("R", CultureInfo.InvariantCulture));
		}

		private void WriteValue(int value)
		{
			stream.Write(value.ToString("D", CultureInfo.InvariantCulture));
		}

		private void WriteValue(uint value)
		{
			stream.Write(value.ToString("D", CultureInfo.InvariantCulture));
		}

		private void WriteValue(long value)
		{
			stream.Write(value.ToString("D", CultureInfo.InvariantCulture));
		}

		private void WriteValue(ulong value)
		{
			stream.Write(value.ToString("D", CultureInfo.InvariantCulture));
		}

		private void WriteValue(string value)
		{
			if (value == null)
			{
				stream.Write("null");
				return;
			}

			stream.Write('"').Write(Json.EscapeString(value, false)).Write('"');
		}

		/// <summary>
		/// UTC values end in Z; other kinds carry the local machine's offset through zzz, such as
		/// +02:00. Fractions of a second are dropped.
		/// </summary>
		private void WriteValue(DateTime value)
		{
			if (value.Kind == DateTimeKind.Utc)
			{
				WriteValue(value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'", CultureInfo.InvariantCulture));
			}
			else
			{
				WriteValue(value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'sszzz", CultureInfo.InvariantCulture));
			}
		}

		private void WriteValue(Guid value)
		{
			// N gives 32 hex digits with no hyphens, written as a JSON string.
			WriteValue(value.ToString("N", CultureInfo.InvariantCulture));
		}

		private void WriteValue(ISerializable value)
		{
			if (value == null)
			{
				stream.Write("null");
				return;
			}

			// A null SerializationType means an object built from AddValue calls; otherwise
			// GetObjectData(ContextHandler) must return a boxed value of exactly that type, or the
			// unboxing cast throws InvalidCastException.
			var type = value.SerializationType;
			if (type == null)
			{
				// Cleared so the object's first AddValue writes no comma, and set again afterwards
				// because the object now counts as a written member of any enclosing object.
				isNotFirst = false;
				stream.Write('{');
				BeginBlock();
				value.GetObjectData((ISerializer)this);
				EndBlock();
				stream.Write('}');
				isNotFirst = true;
			}
			else if (typeof(bool).Equals(type))
			{
				WriteValue((bool)value.GetObjectData((ContextHandler)this));
			}
			else if (typeof(decimal).Equals(type))
			{
				WriteValue((decimal)value.GetObjectData((ContextHandler)this));
			}
			else if (typeof(float).Equals(type))
			{
				WriteValue((float)value.GetObjectData((ContextHandler)this));
			}
			else if (typeof(double).Equals(type))
			{
				WriteValue((double)value.GetObjectData((ContextHandler)this));
			}
			else if (typeof(int).Equals(type))
			{
				WriteValue((int)value.GetObjectData((ContextHandler)this));
			}
			else if (typeof(long).Equals(type))
			{
				WriteValue((long)value.GetObjectData((ContextHandler)this));
			}
			else if (typeof(System.Numerics.BigInteger).Equals(type))
			{
				// Written unquoted with all its digits, so the value is not limited to the long
				// range.
				stream.Write(((System.Numerics.BigInteger)value.GetObjectData((ContextHandler)this)).ToString(CultureInfo.InvariantCulture));
			}
			else if (typeof(string).Equals(type))
			{
				WriteValue((string)value.GetObjectData((ContextHandler)this));
			}
			else if (typeof(string[]).Equals(type))
			{
				// A string array binds to WriteValue(object) and is laid out by WriteList.
				WriteValue((string[])value.GetObjectData((ContextHandler)this));
			}
			else
			{
				throw new SerializationException("Unsupported serialization type: " + type.Name);
			}
		}

		private void WriteDictionary(IDictionary value)
		{
			if (value == null)
			{
				stream.Write("null");
				return;
			}

			// This local flag shadows the field, so the comma state of an enclosing ISerializable
			// object is untouched. Keys are cast to string, so any other key type throws
			// InvalidCastException.
			var isNotFirst = false;
			stream.Write('{');
			BeginBlock();
			foreach (DictionaryEntry e in value)
			{
				NextInList(isNotFirst);
				isNotFirst = true;
				WriteValue((string)e.Key);
				stream.Write(':');
				WriteValue(e.Value);
			}
			EndBlock();
			stream.Write('}');
		}

		private void WriteGenericDictionary<TValue>(IDictionary<string, TValue> value)
		{
			if (value == null)
			{
				stream.Write("null");
				return;
			}

			var isNotFirst = false;
			stream.Write('{');
			BeginBlock();
			// Values are statically typed TValue, so they bind to WriteValue(object) and are
			// dispatched at runtime.
			foreach (var (k, v) in value)
			{
				NextInList(isNotFirst);
				isNotFirst = true;
				WriteValue(k);
				stream.Write(':');
				WriteValue(v);
			}
			EndBlock();
			stream.Write('}');
		}

		private void WriteValueReflective(object value)
		{
			if (value == null)
			{
				stream.Write("null");
				return;
			}

			var type = value.GetType();
			var isNotFirst = false;
			stream.Write('{');
			BeginBlock();
			// Public instance fields come first, then public properties, each written as a
			// "name":value member.
			foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
			{
				NextInList(isNotFirst);
				isNotFirst = true;
				WriteValue(field.Name);
				stream.Write(':');
				WriteValue(field.GetValue(value));
			}
			foreach (var prop in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
			{
				NextInList(isNotFirst);
				isNotFirst = true;
				WriteValue(prop.Name);
				stream.Write(':');
				WriteValue(prop.GetValue(value));
			}
			EndBlock();
			stream.Write('}');
		}

		private void BeginBlock()
		{
			if (useLongFormat)
			{
				stream.WriteLine();
				indent += "\t";
				stream.Write(indent);
			}
		}

		/// <summary>
		/// Compact output separates items with a comma only; long format puts each following item
		/// on a new indented line.
		/// </summary>
		private void NextInList(bool isNotFirst)
		{
			if (isNotFirst)
			{
				stream.Write(',');
				if (useLongFormat) stream.WriteLine().Write(indent);
			}
		}

		private void EndBlock()
		{
			if (useLongFormat)
			{
				stream.WriteLine();
				// Removes the tab added by the matching BeginBlock; an EndBlock without one would
				// throw on an empty indent.
				indent = indent.Substring(0, indent.Length - 1);
				stream.Write(indent);
			}
		}
	}
}
