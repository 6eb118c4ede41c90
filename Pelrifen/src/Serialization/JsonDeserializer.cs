using System.Numerics;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace Pelrifen.Serialization {
	/// <summary>
	/// This class can be used to deserialize a data structure from the JSON representation.
	/// The deserialization is very loose since the JSON format does not define what type each field should have.
	/// </summary>
	/// <remarks>
	/// The deserializer can make some guesses as to what the deserialized data should be, if you don't specify the target type:
	///    - True, false and null are deserialized verbatim.
	///    - Arrays are deserialized into arrays of <c>object</c>.
	///    - Objects are deserialized into <see cref="ExpandoObject"/>s.
	///    - Numbers are deserialized into <see cref="decimal"/>s.
	///    - Strings are deserialized into strings. Dates specified as strings are not automatically converted, whether in full ("2015-01-15T01:45:47Z") or partial ("2015-01-15") format.
	///
	/// The types that can be deserialized are:
	///    - <c>bool</c>, <c>decimal</c>, <c>double</c>, <c>float</c>, <c>int</c>, <c>long</c>, <c>uint</c>, <c>ulong</c>, <c>string</c>, <c>DateTime</c>, <c>Guid</c>.
	///    - Arrays and generic IEnumerable types for the types above. Note that the deserializer does not actually support deferred execution. Instead, it produces an array.
	///    - Nullable versions of the value types above.
	///    - Dictionaries <c>IDictionary&lt;string, V&gt;</c>, where <c>V</c> is a valid type above.
	///    - Any <c>ISerializable</c> implementation.
	/// </remarks>
	public sealed class JsonDeserializer : ContextHandler, IDeserializer {
		#region "Safety functions."
		/// <summary>
		/// Attempt to deserialize the JSON string.
		/// </summary>
		/// <param name="jsonString">The JSON string to deserialize.</param>
		/// <param name="type">The type to deserialize to. May be <c>null</c> to allow a loosely defined type to be created.</param>
		/// <param name="initialContext">An initial context dictionary to put in effect, if any.</param>
		/// <param name="fileName">Optionally, a file name to use in any error messages. Can be full paths or file names.</param>
		/// <returns>The deserialized data structure.</returns>
		public static object Deserialize(string jsonString, Type type = null, Dictionary<string, object> initialContext = default(Dictionary<string, object>), string fileName = default(string)) {
			// The constructor has already skipped leading whitespace, so pos starts at the first
			// value character. Text after the top-level value is not checked.
			var d = new JsonDeserializer(jsonString, fileName, 0, initialContext);
			var pos = d.currentPos;
			object result;
			// A false result from GetValue carries no position, so the exception has no message or
			// location of its own.
			if (!d.GetValue(ref pos, out result, new Location(null, fileName), type)) throw new SerializationException(null);
			return result;
		}

		/// <summary>
		/// Attempt to deserialize the JSON string.
		/// </summary>
		/// <param name="jsonString">The JSON string to deserialize.</param>
		/// <param name="initialContext">An initial context dictionary to put in effect, if any.</param>
		/// <param name="fileName">Optionally, a file name to use in any error messages. Can be full paths or file names.</param>
		/// <typeparam name="T">The type to deserialize to.</typeparam>
		/// <returns>The deserialized data structure.</returns>
		public static T Deserialize<T>(string jsonString, Dictionary<string, object> initialContext = default(Dictionary<string, object>), string fileName = default(string)) {
			var d = new JsonDeserializer(jsonString, fileName, 0, initialContext);
			var pos = d.currentPos;
			object result;
			if (!d.GetValue(ref pos, out result, new Location(null, fileName), typeof(T))) throw new SerializationException(null);
			return (T)result;
		}

		/// <summary>
		/// Attempt to deserialize the JSON string.
		/// </summary>
		/// <param name="jsonString">The JSON string to deserialize.</param>
		/// <param name="result">The deserialized data structure.</param>
		/// <param name="type">The type to deserialize to. May be <c>null</c> to allow a loosely defined type to be created.</param>
		/// <param name="initialContext">An initial context dictionary to put in effect, if any.</param>
		/// <param name="fileName">Optionally, a file name to use in any error messages. Can be full paths or file names.</param>
		/// <returns><c>true</c> if the data could be deserialized, <c>false</c> if not.</returns>
		public static bool TryDeserialize(string jsonString, out object result, Type type = default(Type), Dictionary<string, object> initialContext = default(Dictionary<string, object>), string fileName = default(string)) {
			var d = new JsonDeserializer(jsonString, fileName, 0, initialContext);
			var pos = d.currentPos;
			return d.GetValue(ref pos, out result, new Location(null, fileName), type);
		}

		/// <summary>
		/// Attempt to deserialize the JSON string.
		/// </summary>
		/// <param name="jsonString">The JSON string to deserialize.</param>
		/// <param name="result">The deserialized data structure.</param>
		/// <param name="initialContext">An initial context dictionary to put in effect, if any.</param>
		/// <param name="fileName">Optionally, a file name to use in any error messages. Can be full paths or file names.</param>
		/// <typeparam name="T">The type to deserialize to.</typeparam>
		/// <returns><c>true</c> if the data could be deserialized, <c>false</c> if not.</returns>
		public static bool TryDeserialize<T>(string jsonString, out T result, Dictionary<string, object> initialContext = default(Dictionary<string, object>), string fileName = default(string)) {
			var d = new JsonDeserializer(jsonString, fileName, 0, initialContext);
			var pos = d.currentPos;
			object val;
			// GetValue returns null for a JSON null. Casting that null to a non-nullable value
			// type throws, and that is turned into a false return here instead.
			if (d.GetValue(ref pos, out val, new Location(null, fileName), typeof(T))) {
				try {
					result = (T)val;
					return true;
				} catch (InvalidCastException) {
				} catch (NullReferenceException) {}
			}
			result = default(T);
			return false;
		}

		/// <summary>
		/// Get a deserializer object that can be used to manually deserialize a data structure.
		/// </summary>
		/// <param name="jsonString">The JSON string to deserialize.</param>
		/// <param name="pos">Optionally, a starting offset into the string.</param>
		/// <param name="initialContext">An initial context dictionary to put in effect, if any.</param>
		/// <param name="fileName">Optionally, a file name to use in any error messages. Can be full paths or file names.</param>
		/// <returns>A deserializer object.</returns>
		public static JsonDeserializer GetDeserializerFor(string jsonString, int pos = 0, Dictionary<string, object> initialContext = default(Dictionary<string, object>), string fileName = default(string)) {
			return new JsonDeserializer(jsonString, fileName, pos, initialContext);
		}
		#endregion
		#region "Private constructor."
		private JsonDeserializer(string jsonString, string fileName, int currentPos = 0, Dictionary<string, object> initialContext = default(Dictionary<string, object>)) : base(initialContext) {
			if (jsonString == null) throw new ArgumentNullException(nameof(jsonString));
			// Equal to the length is allowed, so a reader can be made at the very end of the text.
			// Any read from there fails at its bounds check instead of throwing.
			if (currentPos < 0 || currentPos > jsonString.Length) throw new ArgumentOutOfRangeException(nameof(currentPos));
			this.jsonString = jsonString;
			this.fileName = fileName;
			this.currentPos = currentPos;
			// Every reader below expects pos to sit on the first character of a value, never on
			// whitespace.
			SkipWhitespace(ref this.currentPos);
		}
		#endregion
		#region "Current/next object management."
		private readonly string jsonString;
		private readonly string fileName;
		private int currentPos;
		private Location currentLocation;
		/// <summary>
		/// Maps each member name of the object at currentPos to the offset where that member's
		/// value starts. Values are parsed only when a getter asks for them, so the object is
		/// scanned once and each member can be read again.
		/// </summary>
		private Dictionary<string, int> currentObject;

		/// <summary>
		/// Parses the object lazily on first use, from a copy of currentPos so the field itself
		/// never moves. A top-level "null" gives a null map and counts as failure, as does anything
		/// that is not an object.
		/// </summary>
		private bool EnsureCurrentObject() {
			if (currentObject != null) return true;
			// The root location has no path. Member locations are built by pushing names onto it.
			currentLocation = new Location(null, fileName);
			int pos = currentPos;
			if (ReadObject(ref pos, out currentObject) && currentObject != null) return true;
			currentObject = null;
			return false;
		}
		#endregion
		#region "Determining the type of the next value."
		private JsonDataKind GetDataKind(int pos) {
			if (pos >= jsonString.Length) return JsonDataKind.Invalid;
			switch (jsonString[pos]) {
				case '"': return JsonDataKind.String;
				case '-':
				case '0':
				case '1':
				case '2':
				case '3':
				case '4':
				case '5':
				case '6':
				case '7':
				case '8':
				case '9': return JsonDataKind.Number;
				case '{': return JsonDataKind.Object;
				case '[': return JsonDataKind.Array;
				case 't': return JsonDataKind.True;
				case 'f': return JsonDataKind.False;
				case 'n': return JsonDataKind.Null;
				default: return JsonDataKind.Invalid;
			}
		}
		#endregion
		#region "Deserialization members."
		/// <summary>
		/// Determine if the data structure contains a member of a certain name, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the member to find.</param>
		/// <returns><c>true</c> if the named member was found, <c>false</c> if not.</returns>
		public bool HasValue(string name) {
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) throw new SerializationException(null);
			return currentObject.ContainsKey(name);
		}

		/// <summary>
		/// Get the name and source file of the value that will be returned with the name <paramref name="name"/>, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the member to find.</param>
		/// <returns>The location information for the named member.</returns>
		public Location GetValueLocation(string name) {
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) throw new SerializationException(null);
			// This check comes before the lookup, so a missing member gives this message instead
			// of a KeyNotFoundException from the dictionary.
			if (!currentObject.ContainsKey(name)) throw new SerializationException(@"Property """ + name + @""" not present.", currentLocation);
			return currentLocation.PushOnPath(name);
		}

		/// <summary>
		/// Read a named value which must be a boolean, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <returns>The result read.</returns>
		public bool GetBoolean(string name) {
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) throw new SerializationException(null);
			if (!currentObject.ContainsKey(name)) throw new SerializationException(@"Property """ + name + @""" not present.", currentLocation);
			// The stored offset is copied into a local, because the readers advance it and the map
			// must keep the member's start for later reads.
			var pos = currentObject[name];
			bool result;
			if (!ReadBoolean(ref pos, out result)) throw new SerializationException(@"The value for property """ + name + @""" must be true or false.", currentLocation.PushOnPath(name));
			return result;
		}

		/// <summary>
		/// Attempt to read a named value which must be a boolean, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <param name="result">The result read.</param>
		/// <returns><c>true</c> if the value could be read, <c>false</c> if not.</returns>
		public bool TryGetBoolean(string name, out bool result) {
			// The out value is set before the argument check, because an out parameter must be
			// assigned on every path, including the throw.
			result = default(bool);
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) return false;
			if (!currentObject.ContainsKey(name)) return false;
			var pos = currentObject[name];
			return ReadBoolean(ref pos, out result);
		}

		/// <summary>
		/// Read a named value which must be a decimal number, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <returns>The result read.</returns>
		public decimal GetDecimal(string name) {
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) throw new SerializationException(null);
			if (!currentObject.ContainsKey(name)) throw new SerializationException(@"Property """ + name + @""" not present.", currentLocation);
			var pos = currentObject[name];
			decimal result;
			if (!ReadDecimal(ref pos, out result)) throw new SerializationException(@"The value for property """ + name + @""" must be a decimal number.", currentLocation.PushOnPath(name));
			return result;
		}

		/// <summary>
		/// Attempt to read a named value which must be a decimal number, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <param name="result">The result read.</param>
		/// <returns><c>true</c> if the value could be read, <c>false</c> if not.</returns>
		public bool TryGetDecimal(string name, out decimal result) {
			result = default(decimal);
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) return false;
			if (!currentObject.ContainsKey(name)) return false;
			var pos = currentObject[name];
			return ReadDecimal(ref pos, out result);
		}

		/// <summary>
		/// Read a named value which must be a floating point number, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <returns>The result read.</returns>
		public float GetFloat(string name) {
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) throw new SerializationException(null);
			if (!currentObject.ContainsKey(name)) throw new SerializationException(@"Property """ + name + @""" not present.", currentLocation);
			var pos = currentObject[name];
			float result;
			if (!ReadFloat(ref pos, out result)) throw new SerializationException(@"The value for property """ + name + @""" must be a 32-bit floating-point number.", currentLocation.PushOnPath(name));
			return result;
		}

		/// <summary>
		/// Attempt to read a named value which must be a floating point number, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <param name="result">The result read.</param>
		/// <returns><c>true</c> if the value could be read, <c>false</c> if not.</returns>
		public bool TryGetFloat(string name, out float result) {
			result = default(float);
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) return false;
			if (!currentObject.ContainsKey(name)) return false;
			var pos = currentObject[name];
			return ReadFloat(ref pos, out result);
		}

		/// <summary>
		/// Read a named value which must be a floating point number, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <returns>The result read.</returns>
		public double GetDouble(string name) {
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) throw new SerializationException(null);
			if (!currentObject.ContainsKey(name)) throw new SerializationException(@"Property """ + name + @""" not present.", currentLocation);
			var pos = currentObject[name];
			double result;
			if (!ReadDouble(ref pos, out result)) throw new SerializationException(@"The value for property """ + name + @""" must be a 64-bit floating-point number.", currentLocation.PushOnPath(name));
			return result;
		}

		/// <summary>
		/// Attempt to read a named value which must be a floating point number, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <param name="result">The result read.</param>
		/// <returns><c>true</c> if the value could be read, <c>false</c> if not.</returns>
		public bool TryGetDouble(string name, out double result) {
			result = default(double);
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) return false;
			if (!currentObject.ContainsKey(name)) return false;
			var pos = currentObject[name];
			return ReadDouble(ref pos, out result);
		}

		/// <summary>
		/// Read a named value which must be a 32-bit signed integer, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <returns>The result read.</returns>
		public int GetInt32(string name) {
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) throw new SerializationException(null);
			if (!currentObject.ContainsKey(name)) throw new SerializationException(@"Property """ + name + @""" not present.", currentLocation);
			var pos = currentObject[name];
			int result;
			if (!ReadInt32(ref pos, out result)) throw new SerializationException(@"The value for property """ + name + @""" must be a 32-bit signed integer number.", currentLocation.PushOnPath(name));
			return result;
		}

		/// <summary>
		/// Attempt to read a named value which must be a 32-bit signed integer, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <param name="result">The result read.</param>
		/// <returns><c>true</c> if the value could be read, <c>false</c> if not.</returns>
		public bool TryGetInt32(string name, out int result) {
			result = default(int);
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) return false;
			if (!currentObject.ContainsKey(name)) return false;
			var pos = currentObject[name];
			return ReadInt32(ref pos, out result);
		}

		/// <summary>
		/// Read a named value which must be a 64-bit signed integer, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <returns>The result read.</returns>
		public long GetInt64(string name) {
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) throw new SerializationException(null);
			if (!currentObject.ContainsKey(name)) throw new SerializationException(@"Property """ + name + @""" not present.", currentLocation);
			var pos = currentObject[name];
			long result;
			if (!ReadInt64(ref pos, out result)) throw new SerializationException(@"The value for property """ + name + @""" must be a 64-bit signed integer number.", currentLocation.PushOnPath(name));
			return result;
		}

		/// <summary>
		/// Attempt to read a named value which must be a 64-bit signed integer, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <param name="result">The result read.</param>
		/// <returns><c>true</c> if the value could be read, <c>false</c> if not.</returns>
		public bool TryGetInt64(string name, out long result) {
			result = default(long);
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) return false;
			if (!currentObject.ContainsKey(name)) return false;
			var pos = currentObject[name];
			return ReadInt64(ref pos, out result);
		}

		/// <summary>
		/// Read a named value which must be an integer of any size, directly under the current object.
		/// </summary>
		public BigInteger GetBigInteger(string name) {
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) throw new SerializationException(null);
			if (!currentObject.ContainsKey(name)) throw new SerializationException(@"Property """ + name + @""" not present.", currentLocation);
			var pos = currentObject[name];
			BigInteger result;
			if (!ReadBigInteger(ref pos, out result)) throw new SerializationException(@"The value for property """ + name + @""" must be an integer number.", currentLocation.PushOnPath(name));
			return result;
		}

		public bool TryGetBigInteger(string name, out BigInteger result) {
			result = default(BigInteger);
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) return false;
			if (!currentObject.ContainsKey(name)) return false;
			var pos = currentObject[name];
			return ReadBigInteger(ref pos, out result);
		}

		/// <summary>
		/// Read a named value which must be a nullable string, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <param name="allowNull">If <c>true</c>, <c>null</c> is allowed to be the value, otherwise <c>null</c> values are not allowed and will cause a <see cref="SerializationException"/> to be thrown.</param>
		/// <returns>The result read.</returns>
		private string GetString(string name, bool allowNull) {
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) throw new SerializationException(null);
			if (!currentObject.ContainsKey(name)) throw new SerializationException(@"Property """ + name + @""" not present.", currentLocation);
			var pos = currentObject[name];
			string result;
			// The null literal is tested first. ReadString fails on it, so without this step a
			// JSON null would be reported as "must be a string".
			if (ReadNull(ref pos)) {
				if (allowNull) result = null;
				else throw new SerializationException(@"The value for property """ + name + @""" must not be null.", currentLocation.PushOnPath(name));
			} else if (!ReadString(ref pos, out result)) throw new SerializationException(@"The value for property """ + name + @""" must be a string.", currentLocation.PushOnPath(name));
			return result;
		}

		/// <summary>
		/// Attempt to read a named value which must be a nullable string, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <param name="result">The result read.</param>
		/// <param name="allowNull">If <c>true</c>, <c>null</c> is allowed to be the value, otherwise <c>null</c> values will cause the function to return <c>false</c>.</param>
		/// <returns><c>true</c> if the value could be read, <c>false</c> if not.</returns>
		public bool TryGetString(string name, out string result, bool allowNull) {
			result = null;
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) return false;
			if (!currentObject.ContainsKey(name)) return false;
			var pos = currentObject[name];
			// ReadString never succeeds with a null result, so a JSON null is tested first and
			// decided by allowNull.
			if (ReadNull(ref pos)) return allowNull;
			return ReadString(ref pos, out result) && (allowNull || result != null);
		}

		/// <summary>
		/// Read a named string, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <returns>The result read.</returns>
		public string GetString(string name) {
			return GetString(name, true);
		}

		/// <summary>
		/// Try to read a named string, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <param name="result">The result read.</param>
		/// <returns><c>true</c> if the value could be read, <c>false</c> if not.</returns>
		public bool TryGetString(string name, out string result) {
			return TryGetString(name, out result, true);
		}

		/// <summary>
		/// Read a named non-null string, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <returns>The result read.</returns>
		public string GetNonNullString(string name) {
			return GetString(name, false);
		}

		/// <summary>
		/// Try to read a named non-null string, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <param name="result">The result read.</param>
		/// <returns><c>true</c> if the value could be read, <c>false</c> if not.</returns>
		public bool TryGetNonNullString(string name, out string result) {
			return TryGetString(name, out result, false);
		}

		/// <summary>
		/// Read a named non-empty string, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <returns>The result read.</returns>
		public string GetNonEmptyString(string name) {
			var result = GetString(name, false);
			if (result.Length == 0) throw new SerializationException(@"The value for property """ + name + @""" must not be empty.", currentLocation.PushOnPath(name));
			return result;
		}

		/// <summary>
		/// Try to read a named non-empty string, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <param name="result">The result read.</param>
		/// <returns><c>true</c> if the value could be read, <c>false</c> if not.</returns>
		public bool TryGetNonEmptyString(string name, out string result) {
			// A JSON null or "" both give false here. The first leaves result null and the second
			// fails the IsNullOrEmpty test.
			var retval = TryGetString(name, out result, false);
			if (string.IsNullOrEmpty(result)) return false;
			return retval;
		}

		/// <summary>
		/// Read a named value using loose rules, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <param name="type">The type to deserialize to. May be <c>null</c> to allow a loosely defined type to be created.</param>
		/// <param name="allowNull">If <c>true</c>, <c>null</c> is allowed to be the value, otherwise <c>null</c> values are not allowed and will cause a <see cref="SerializationException"/> to be thrown.</param>
		/// <returns>The result read.</returns>
		private object GetValue(string name, Type type, bool allowNull) {
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) throw new SerializationException(null);
			if (!currentObject.ContainsKey(name)) throw new SerializationException(@"Property """ + name + @""" not present.", currentLocation);
			var pos = currentObject[name];
			// The location is built once and shared by the nested read and both error messages, so
			// all of them point at the same member.
			var location = currentLocation.PushOnPath(name);
			object result;
			if (!GetValue(ref pos, out result, location, type)) throw new SerializationException(@"Could not parse the value for property """ + name + @""".", location);
			if (!allowNull && result == null) throw new SerializationException(@"The value for property """ + name + @""" must not be null.", location);
			return result;
		}

		/// <summary>
		/// Attempt to read a named value using loose rules, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <param name="result">The result read.</param>
		/// <param name="type">The type to deserialize to. May be <c>null</c> to allow a loosely defined type to be created.</param>
		/// <param name="allowNull">If <c>true</c>, <c>null</c> is allowed to be the value, otherwise <c>null</c> values will cause the function to return <c>false</c>.</param>
		/// <returns><c>true</c> if the value could be read, <c>false</c> if not.</returns>
		private bool TryGetValue(string name, out object result, Type type, bool allowNull) {
			result = null;
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) return false;
			if (!currentObject.ContainsKey(name)) return false;
			var pos = currentObject[name];
			return GetValue(ref pos, out result, currentLocation.PushOnPath(name), type) && (allowNull || result != null);
		}

		/// <summary>
		/// Read a named value using loose rules, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <param name="type">The type to deserialize to. May be <c>null</c> to allow a loosely defined type to be created.</param>
		/// <returns>The result read.</returns>
		public object GetValue(string name, Type type = default(Type)) {
			return GetValue(name, type, true);
		}

		/// <summary>
		/// Attempt to read a named value using loose rules, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <param name="result">The result read.</param>
		/// <param name="type">The type to deserialize to. May be <c>null</c> to allow a loosely defined type to be created.</param>
		/// <returns><c>true</c> if the value could be read, <c>false</c> if not.</returns>
		public bool TryGetValue(string name, out object result, Type type = default(Type)) {
			return TryGetValue(name, out result, type, true);
		}

		/// <summary>
		/// Read a named non-null value using loose rules, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <param name="type">The type to deserialize to. May be <c>null</c> to allow a loosely defined type to be created.</param>
		/// <returns>The result read.</returns>
		public object GetNonNullValue(string name, Type type = default(Type)) {
			return GetValue(name, type, false);
		}

		/// <summary>
		/// Attempt to read a named non-null value using loose rules, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <param name="result">The result read.</param>
		/// <param name="type">The type to deserialize to. May be <c>null</c> to allow a loosely defined type to be created.</param>
		/// <returns><c>true</c> if the value could be read, <c>false</c> if not.</returns>
		public bool TryGetNonNullValue(string name, out object result, Type type = default(Type)) {
			return TryGetValue(name, out result, type, false);
		}

		/// <summary>
		/// Read a named value using strict rules, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <param name="allowNull">If <c>true</c>, <c>null</c> is allowed to be the value, otherwise <c>null</c> values are not allowed and will cause a <see cref="SerializationException"/> to be thrown.</param>
		/// <typeparam name="T">The type to deserialize to.</typeparam>
		/// <returns>The result read.</returns>
		private T GetValue<T>(string name, bool allowNull) {
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) throw new SerializationException(null);
			if (!currentObject.ContainsKey(name)) throw new SerializationException(@"Property """ + name + @""" not present.", currentLocation);
			var pos = currentObject[name];
			var location = currentLocation.PushOnPath(name);
			object result;
			if (!GetValue(ref pos, out result, location, typeof(T))) throw new SerializationException(@"Could not parse the value for property """ + name + @""".", location);
			if (!allowNull && result == null) throw new SerializationException(@"The value for property """ + name + @""" must not be null.", location);
			// The cast can throw InvalidCastException when T is a non-nullable value type and the
			// JSON was null with allowNull set.
			return (T)result;
		}

		/// <summary>
		/// Attempt to read a named value using strict rules, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <param name="result">The result read.</param>
		/// <param name="allowNull">If <c>true</c>, <c>null</c> is allowed to be the value, otherwise <c>null</c> values will cause the function to return <c>false</c>.</param>
		/// <typeparam name="T">The type to deserialize to.</typeparam>
		/// <returns><c>true</c> if the value could be read, <c>false</c> if not.</returns>
		private bool TryGetValue<T>(string name, out T result, bool allowNull) {
			result = default(T);
			if (name == null) throw new ArgumentNullException(nameof(name));
			if (!EnsureCurrentObject()) return false;
			if (!currentObject.ContainsKey(name)) return false;
			var pos = currentObject[name];
			object objResult;
			if (!GetValue(ref pos, out objResult, currentLocation.PushOnPath(name), typeof(T)) || (!allowNull && objResult == null)) return false;
			if (objResult == null && default(T) != null) return false;
			// Same cast rule as GetValue<T>. Only a non-null result or a reference-typed T is safe
			// here.
			result = (T)objResult;
			return true;
		}

		/// <summary>
		/// Read a named value using strict rules, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <typeparam name="T">The type to deserialize to.</typeparam>
		/// <returns>The result read.</returns>
		public T GetValue<T>(string name) {
			return GetValue<T>(name, true);
		}

		/// <summary>
		/// Attempt to read a named value using strict rules, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <param name="result">The result read.</param>
		/// <typeparam name="T">The type to deserialize to.</typeparam>
		/// <returns><c>true</c> if the value could be read, <c>false</c> if not.</returns>
		public bool TryGetValue<T>(string name, out T result) {
			return this.TryGetValue<T>(name, out result, true);
		}

		/// <summary>
		/// Read a named non-null value using strict rules, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <typeparam name="T">The type to deserialize to.</typeparam>
		/// <returns>The result read.</returns>
		public T GetNonNullValue<T>(string name) {
			return GetValue<T>(name, false);
		}

		/// <summary>
		/// Attempt to read a named non-null value using strict rules, directly under the current object.
		/// </summary>
		/// <param name="name">The name of the value to read.</param>
		/// <param name="result">The result read.</param>
		/// <typeparam name="T">The type to deserialize to.</typeparam>
		/// <returns><c>true</c> if the value could be read, <c>false</c> if not.</returns>
		public bool TryGetNonNullValue<T>(string name, out T result) {
			return this.TryGetValue<T>(name, out result, false);
		}

		/// <summary>
		/// Read a value at a position in the JSON string, optionally into a specific type.
		/// </summary>
		/// <param name="pos">The position to read from.</param>
		/// <param name="result">The result read.</param>
		/// <param name="location">The location of the value, for error messages.</param>
		/// <param name="type">The type to deserialize to. May be <c>null</c> to allow a loosely defined type to be created.</param>
		/// <returns><c>true</c> if the value could be read, <c>false</c> if not.</returns>
		private bool GetValue(ref int pos, out object result, Location location, Type type = null) {
			result = null;
			// A null literal succeeds for every target type, including non-nullable ones. The
			// caller's cast or null check decides what to do with it.
			if (ReadNull(ref pos)) return true;
			if (type == null) return ReadValue(ref pos, out result);
			// This branch must come first, because a serializable type may also match the other
			// branches. It can take two forms. An object is handed to the type's own Deserialize
			// method or constructor. A bare primitive is handed to one of its static Deserialize
			// overloads.
			if (typeof(ISerializable).IsAssignableFrom(type)) {
				// The nested type reads its members through this same deserializer, using
				// currentObject and currentLocation. These are saved and restored in finally, so
				// the caller's object is intact even if the nested read throws.
				var savedObject = currentObject;
				var savedLocation = currentLocation;
				try {
					// ReadObject fails without moving pos when the value is not an object, which
					// leaves pos on the primitive for the fallback to read.
					if (!ReadObject(ref pos, out currentObject)) {
						result = TryReadAndCreateInstance(ref pos, type, location);
						return result != null;
					}
					// The location is set only after the object parsed, so that the nested type's
					// error messages are rooted at this member's path.
					currentLocation = location;
					result = CreateInstance(type);
					return true;
				} finally {
					currentObject = savedObject;
					currentLocation = savedLocation;
				}
			}
			if (typeof(bool).Equals(type)) {
				bool val;
				if (!ReadBoolean(ref pos, out val)) return false;
				result = val;
				return true;
			}
			if (typeof(double).Equals(type)) {
				double val;
				if (!ReadDouble(ref pos, out val)) return false;
				result = val;
				return true;
			}
			if (typeof(float).Equals(type)) {
				float val;
				if (!ReadFloat(ref pos, out val)) return false;
				result = val;
				return true;
			}
			if (typeof(int).Equals(type)) {
				int val;
				if (!ReadInt32(ref pos, out val)) return false;
				result = val;
				return true;
			}
			if (typeof(long).Equals(type)) {
				long val;
				if (!ReadInt64(ref pos, out val)) return false;
				result = val;
				return true;
			}
			if (typeof(BigInteger).Equals(type)) {
				BigInteger val;
				if (!ReadBigInteger(ref pos, out val)) return false;
				result = val;
				return true;
			}
			if (typeof(uint).Equals(type)) {
				uint val;
				if (!ReadUInt32(ref pos, out val)) return false;
				result = val;
				return true;
			}
			if (typeof(ulong).Equals(type)) {
				ulong val;
				if (!ReadUInt64(ref pos, out val)) return false;
				result = val;
				return true;
			}
			if (typeof(decimal).Equals(type)) {
				decimal val;
				if (!ReadDecimal(ref pos, out val)) return false;
				result = val;
				return true;
			}
			if (typeof(string).Equals(type)) {
				string val;
				if (!ReadString(ref pos, out val)) return false;
				result = val;
				return true;
			}
			if (typeof(DateTime).Equals(type)) {
				DateTime val;
				if (!ReadDateTime(ref pos, out val)) return false;
				result = val;
				return true;
			}
			if (typeof(Guid).Equals(type)) {
				Guid val;
				if (!ReadGuid(ref pos, out val)) return false;
				result = val;
				return true;
			}
			// The null case was already handled above, so only the underlying type needs reading.
			// For example, int? with "5" reads an int 5 and boxes it.
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>)) {
				return GetValue(ref pos, out result, location, type.GetGenericArguments()[0]);
			}
			// Only the open IEnumerable<T> interface itself matches. List<T> and other concrete
			// collections fall through to the final false.
			var isEnumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>);
			if (isEnumerable || type.IsArray) {
				var elementType = isEnumerable ? type.GetGenericArguments()[0] : type.GetElementType();
				IList<int> offsets;
				// ReadArray records element start offsets and moves pos past the closing bracket.
				// Elements are then parsed from those offsets with the element type.
				if (!ReadArray(ref pos, out offsets)) return false;
				// A typed array is created so that the result can be cast to T[] or
				// IEnumerable<T>. For example, "[1,2]" with int[] gives a 2-element int[].
				var arr = Array.CreateInstance(elementType, offsets.Count);
				for (var i = 0; i < offsets.Count; i++) {
					var offset = offsets[i];
					object element;
					// The offset is a copy, so reading an element never disturbs the position that
					// ReadArray already advanced past the whole array.
					if (!GetValue(ref offset, out element, location.PushOnPath(i), elementType)) return false;
					arr.SetValue(element, i);
				}
				result = arr;
				return true;
			}
			// Only the IDictionary<string, V> interface with string keys is accepted. A
			// Dictionary<,> concrete type does not match.
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IDictionary<,>) && typeof(string).Equals(type.GetGenericArguments()[0])) {
				var valueType = type.GetGenericArguments()[1];
				var dictType = typeof(Dictionary<,>).MakeGenericType(typeof(string), valueType);
				result = Activator.CreateInstance(dictType);
				// Works on a copy of pos, so the caller's position moves only when every member
				// has been read.
				var npos = pos;
				Dictionary<string, int> offsets;
				if (!ReadObject(ref npos, out offsets)) return false;
				// Dictionary.Add throws on a duplicate key, but ReadObject has already rejected
				// duplicate names before this point.
				var addMethod = dictType.GetMethod("Add");
				foreach (var kvp in offsets) {
					var offset = kvp.Value;
					object value;
					if (!GetValue(ref offset, out value, location.PushOnPath(kvp.Key), valueType)) return false;
					// A JSON null member value is passed to Add as null. That is accepted when V
					// is a reference or nullable type.
					addMethod.Invoke(result, new object[] { kvp.Key, value });
				}
				pos = npos;
				return true;
			}
			return false;
		}
		#endregion
		#region "Primitive types and arrays."
		private bool ReadGuid(ref int pos, out Guid result) {
			// As with the other composite readers, pos is committed only after both the string and
			// the parse succeed.
			var npos = pos;
			result = default(Guid);
			string str;
			if (!ReadString(ref npos, out str)) return false;
			if (!Guid.TryParse(str, out result)) return false;
			pos = npos;
			return true;
		}

		private bool ReadDateTime(ref int pos, out DateTime result) {
			var npos = pos;
			result = default(DateTime);
			string str;
			if (!ReadString(ref npos, out str)) return false;
			// DateTime.TryParse without a format provider parses using the current culture's
			// rules.
			if (!DateTime.TryParse(str, out result)) return false;
			pos = npos;
			return true;
		}

		/// <summary>
		/// Holds one compiled factory per serializable type, shared across all deserializer
		/// instances and threads. This way the reflection and expression compilation happen once
		/// per type.
		/// </summary>
		private static readonly ConcurrentDictionary<Type, Func<IDeserializer, Location, object>> constructors = new ConcurrentDictionary<Type, Func<IDeserializer, Location, object>>();
		private static readonly Type[] constructorTypes = { typeof(IDeserializer), typeof(Location) };
		/// <summary>
		/// Both lambda forms below reuse these parameter expressions, so the compiled delegate
		/// takes the same (IDeserializer, Location) arguments as the static method or constructor
		/// it calls.
		/// </summary>
		private static readonly ParameterExpression[] constructorParameters = { Expression.Parameter(typeof(IDeserializer)), Expression.Parameter(typeof(Location)) };

		/// <summary>
		/// Handles serializable types written as a bare primitive instead of an object. Each public
		/// static Deserialize overload is tried in the order that GetDeserializationTypeOrder
		/// gives, and the first one whose first parameter type can be read wins. Returns null when
		/// none applies.
		/// </summary>
		private object TryReadAndCreateInstance(ref int pos, Type t, Location loc) {
			// See if it's a primitive type.
			foreach (var kvp in t
				.GetMethods(BindingFlags.Public | BindingFlags.Static)
				.Where(m => m.Name == "Deserialize")
				.Select(m => new KeyValuePair<MethodInfo, ParameterInfo[]>(m, m.GetParameters()))
				.OrderBy(kvp => GetDeserializationTypeOrder(kvp.Value[0].ParameterType))
			) {
				// The remaining arguments passed are always this deserializer and the location,
				// after the primitive value.
				var p = kvp.Value[0];
				var paramType = p.ParameterType;
				if (typeof(bool).Equals(paramType)) {
					bool val;
					// A failed read leaves pos where it was, so the next overload starts from the
					// same character.
					if (!ReadBoolean(ref pos, out val)) continue;
					return WrapStaticInvoke(kvp.Key, val, this, loc);
				} else if (typeof(int).Equals(paramType)) {
					int val;
					if (!ReadInt32(ref pos, out val)) continue;
					return WrapStaticInvoke(kvp.Key, val, this, loc);
				} else if (typeof(long).Equals(paramType)) {
					long val;
					if (!ReadInt64(ref pos, out val)) continue;
					return WrapStaticInvoke(kvp.Key, val, this, loc);
				} else if (typeof(BigInteger).Equals(paramType)) {
					BigInteger val;
					if (!ReadBigInteger(ref pos, out val)) continue;
					return WrapStaticInvoke(kvp.Key, val, this, loc);
				} else if (typeof(decimal).Equals(paramType)) {
					decimal val;
					if (!ReadDecimal(ref pos, out val)) continue;
					return WrapStaticInvoke(kvp.Key, val, this, loc);
				} else if (typeof(double).Equals(paramType)) {
					double val;
					if (!ReadDouble(ref pos, out val)) continue;
					return WrapStaticInvoke(kvp.Key, val, this, loc);
				} else if (typeof(float).Equals(paramType)) {
					float val;
					if (!ReadFloat(ref pos, out val)) continue;
					return WrapStaticInvoke(kvp.Key, val, this, loc);
				} else if (typeof(string).Equals(paramType)) {
					string val;
					if (!ReadString(ref pos, out val)) continue;
					return WrapStaticInvoke(kvp.Key, val, this, loc);
				} else if (typeof(string[]).Equals(paramType)) {
					// A copy is used because ReadArray moves its position even when a later
					// element is not a string. pos advances only if every element reads as a
					// string.
					var npos = pos;
					IList<int> offsets;
					if (ReadArray(ref npos, out offsets)) {
						var val = new string[offsets.Count];
						var allRead = true;
						for (var i = 0; allRead && i < val.Length; i++) {
							var np = offsets[i];
							// The offset is copied per element so that the recorded start in
							// offsets is left intact.
							allRead = ReadString(ref np, out val[i]);
						}
						if (allRead) {
							pos = npos;
							return WrapStaticInvoke(kvp.Key, val, this, loc);
						}
					}
				}
			}
			// Overloads with other first-parameter types sort last and match no branch, so they
			// are never called.
			return null;
		}

		/// <summary>
		/// Reflection wraps exceptions thrown by the invoked method. Rethrowing the inner one lets
		/// a type's own SerializationException reach the caller as itself.
		/// </summary>
		private static object WrapStaticInvoke(MethodInfo mi, params object[] parameters) {
			try {
				return mi.Invoke(null, parameters);
			} catch (TargetInvocationException e) {
				throw e.InnerException;
			}
		}

		/// <summary>
		/// Narrower and cheaper readings come first. int before long before decimal means the
		/// smallest fitting integer overload is chosen. string and string[] come last.
		/// </summary>
		private static int GetDeserializationTypeOrder(Type type) {
			if (typeof(bool).Equals(type)) return 0;
			else if (typeof(int).Equals(type)) return 1;
			else if (typeof(long).Equals(type)) return 2;
			else if (typeof(BigInteger).Equals(type)) return 2;
			else if (typeof(decimal).Equals(type)) return 3;
			else if (typeof(double).Equals(type)) return 4;
			else if (typeof(float).Equals(type)) return 5;
			else if (typeof(string).Equals(type)) return 6;
			else if (typeof(string[]).Equals(type)) return 7;
			else return int.MaxValue;
		}

		private object CreateInstance(Type t) {
			// A JSON null object (ReadObject returning a null map) yields a null instance instead
			// of calling the type.
			if (currentObject == null) return null;
			return constructors.GetOrAdd(t, t2 => {
				// A static Deserialize(IDeserializer, Location) method is preferred. A constructor
				// with that signature is used only when no such method exists.
				var createMethod = t2.GetMethod("Deserialize", BindingFlags.Public | BindingFlags.Static, Type.DefaultBinder, new[] { typeof(IDeserializer), typeof(Location) }, new ParameterModifier[] { });
				if (createMethod != null) {
					// Value types must be boxed explicitly with Convert, because the delegate
					// returns object. Reference types convert implicitly in the expression tree.
					if (t2.IsValueType) return Expression.Lambda<Func<IDeserializer, Location, object>>(Expression.Convert(Expression.Call(createMethod, constructorParameters), typeof(object)), constructorParameters).Compile();
					else return Expression.Lambda<Func<IDeserializer, Location, object>>(Expression.Call(createMethod, constructorParameters), constructorParameters).Compile();
				} else {
					// GetConstructor returns null when no (IDeserializer, Location) constructor
					// exists, and then Expression.New throws while the factory is being built.
					if (t2.IsValueType) return Expression.Lambda<Func<IDeserializer, Location, object>>(Expression.Convert(Expression.New(t2.GetConstructor(constructorTypes), constructorParameters), typeof(object)), constructorParameters).Compile();
					else return Expression.Lambda<Func<IDeserializer, Location, object>>(Expression.New(t2.GetConstructor(constructorTypes), constructorParameters), constructorParameters).Compile();
				}
			})(this, currentLocation);
		}

		/// <summary>
		/// A ref-parameter delegate, because Func cannot take ref arguments. Each element reader
		/// advances the shared position.
		/// </summary>
		private delegate bool ElementReader(ref int pos);

		/// <summary>
		/// Reads a delimited, comma-separated list, such as an array or object. On success pos ends
		/// one past endChar. On failure pos is unchanged. An empty list, such as "[]" or "{ }",
		/// succeeds without calling readElement.
		/// </summary>
		private bool ReadList(ref int pos, char startChar, char endChar, ElementReader readElement) {
			int npos = pos;
			if (!SkipCharacter(ref npos, startChar)) {
				return false;
			}
			SkipWhitespace(ref npos);
			// Each step checks the end of the text before indexing, so a truncated list like "[1,"
			// fails instead of throwing.
			if (npos >= jsonString.Length) return false;
			var @char = jsonString[npos];
			while (@char != endChar) {
				if (!readElement(ref npos)) return false;
				SkipWhitespace(ref npos);
				if (npos >= jsonString.Length) return false;
				@char = jsonString[npos];
				if (@char == ',') {
					++npos;
					SkipWhitespace(ref npos);
					if (npos >= jsonString.Length) return false;
					@char = jsonString[npos];
				} else if (@char != endChar) return false;
			}
			// Skips the closing character itself. For example, "[1]" starting at 0 ends at 3.
			pos = npos + 1;
			return true;
		}

		private bool ReadArray(ref int pos, out IList<int> result) {
			// Offsets are recorded before each element is skipped, so each offset points at the
			// element's first character.
			result = new List<int>();
			IList<int> offsets = result;
			return ReadList(ref pos, '[', ']', (ref int npos) => {
				offsets.Add(npos);
				return SkipValue(ref npos);
			});
		}

		private bool SkipArray(ref int pos) {
			return ReadList(ref pos, '[', ']', SkipValue);
		}

		/// <summary>
		/// Used for loose reading. Members go into an ExpandoObject, so that callers can reach them
		/// as dynamic properties.
		/// </summary>
		private bool ReadDynamicObject(ref int pos, out object result) {
			if (ReadNull(ref pos)) {
				result = null;
				return true;
			}
			result = new ExpandoObject();
			var dict = (IDictionary<string, object>)result;
			return ReadList(ref pos, '{', '}', (ref int npos) => {
				int npos2 = npos;
				string key;
				if (!ReadString(ref npos2, out key)) return false;
				// A repeated member name fails the whole object instead of overwriting the earlier
				// value.
				if (dict.ContainsKey(key)) return false;
				SkipWhitespace(ref npos2);
				SkipCharacter(ref npos2, ':');
				SkipWhitespace(ref npos2);
				object value;
				if (!ReadValue(ref npos2, out value)) return false;
				dict.Add(key, value);
				npos = npos2;
				return true;
			});
		}

		private bool ReadObject(ref int pos, out Dictionary<string, int> result) {
			if (ReadNull(ref pos)) {
				result = null;
				return true;
			}
			result = new Dictionary<string, int>();
			var dict = result;
			return ReadList(ref pos, '{', '}', (ref int npos) => {
				int npos2 = npos;
				string key;
				if (!ReadString(ref npos2, out key)) return false;
				// A repeated member name fails here too. The first offset would otherwise be
				// silently replaced.
				if (dict.ContainsKey(key)) return false;
				SkipWhitespace(ref npos2);
				SkipCharacter(ref npos2, ':');
				SkipWhitespace(ref npos2);
				// The value's start is recorded after whitespace, so the later typed read begins
				// directly on the value.
				dict.Add(key, npos2);
				if (!SkipValue(ref npos2)) return false;
				npos = npos2;
				return true;
			});
		}

		private bool SkipObject(ref int pos) {
			return ReadList(ref pos, '{', '}', (ref int npos) => {
				int npos2 = npos;
				if (!SkipString(ref npos2)) return false;
				SkipWhitespace(ref npos2);
				if (!SkipCharacter(ref npos2, ':')) return false;
				SkipWhitespace(ref npos2);
				if (!SkipValue(ref npos2)) return false;
				npos = npos2;
				return true;
			});
		}

		/// <summary>
		/// On success pos moves past the value and any trailing whitespace, which ReadList needs to
		/// see the following comma or bracket.
		/// </summary>
		private bool SkipValue(ref int pos) {
			int npos = pos;
			if (npos >= jsonString.Length) return false;
			switch (jsonString[npos]) {
				case '"':
					if (!SkipString(ref npos)) return false;
					break;
				case '-':
				case '0':
				case '1':
				case '2':
				case '3':
				case '4':
				case '5':
				case '6':
				case '7':
				case '8':
				case '9':
					if (!SkipNumber(ref npos)) return false;
					break;
				case '{':
					if (!SkipObject(ref npos)) return false;
					break;
				case '[':
					if (!SkipArray(ref npos)) return false;
					break;
				case 't':
				case 'n':
					// The literals are skipped by their length, 4 for true or null and 5 for
					// false. The letters are not checked here. Typed reads check them later.
					npos += 4;
					break;
				case 'f':
					npos += 5;
					break;
				default: return false;
			}
			SkipWhitespace(ref npos);
			pos = npos;
			return true;
		}

		/// <summary>
		/// This is the loose reader, used when no type is given: strings, decimals, ExpandoObjects,
		/// object[] arrays, booleans and null.
		/// </summary>
		private bool ReadValue(ref int pos, out object result) {
			result = null;
			if (pos >= jsonString.Length) return false;
			try {
				switch (jsonString[pos]) {
					case '"':
						string tmp;
						if (ReadString(ref pos, out tmp)) {
							result = tmp;
							return true;
						}
						return false;
					case '-':
					case '0':
					case '1':
					case '2':
					case '3':
					case '4':
					case '5':
					case '6':
					case '7':
					case '8':
					case '9':
						decimal tmp2;
						// Loose numbers are always decimal. A value beyond decimal's range, such
						// as 1e40, fails the read.
						if (ReadDecimal(ref pos, out tmp2)) {
							result = tmp2;
							return true;
						}
						return false;
					case '{':
						return ReadDynamicObject(ref pos, out result);
					case '[':
						IList<int> offsets;
						if (!ReadArray(ref pos, out offsets)) return false;
						var arr = new object[offsets.Count];
						for (int i = 0; i < offsets.Count; i++) {
							var offset = offsets[i];
							// Elements are read loosely from their recorded offsets. Nested arrays
							// become object[] inside object[].
							if (!ReadValue(ref offset, out arr[i])) return false;
						}
						result = arr;
						return true;
					case 't':
						if (ReadTrue(ref pos)) {
							result = true;
							return true;
						}
						return false;
					case 'n':
						if (ReadNull(ref pos)) {
							result = null;
							return true;
						}
						return false;
					case 'f':
						if (ReadFalse(ref pos)) {
							result = false;
							return true;
						}
						return false;
					// An unknown leading character returns false. The finally
					// block still runs.
					default: return false;
				}
			} finally {
				// Runs on success and failure alike, so pos is left past trailing whitespace
				// whenever it was advanced.
				SkipWhitespace(ref pos);
			}
		}
		#endregion
		#region "Primitives."
		/// <summary>
		/// A number ends at the next comma, closing brace or closing bracket, or at the end of the
		/// text. Whitespace inside that span is trimmed before parsing.
		/// </summary>
		private static readonly char[] numberEnd = { ',', '}', ']' };

		/// <summary>
		/// Finds the closing quote without decoding escapes, using IndexOf for speed.
		/// </summary>
		private bool SkipString(ref int pos) {
			var npos = pos;
			if (!SkipCharacter(ref npos, '"')) return false;
			while (true) {
				if (npos >= jsonString.Length) return false;
				npos = jsonString.IndexOf('"', npos);
				if (npos < 0) return false;
				var backslashes = 0;
				while (jsonString[npos - 1 - backslashes] == '\\') backslashes++;
				// Leaves pos one past the closing quote.
				npos++;
				if (backslashes % 2 == 0) break;
			}
			pos = npos;
			return true;
		}

		private bool ReadString(ref int pos, out string result) {
			result = null;
			var npos = pos;
			if (!SkipCharacter(ref npos, '"')) return false;

			var sb = new StringBuilder();
			// result stays null until the closing quote, which makes the loop condition the exit.
			// An empty string "" still ends it, because ToString gives "", not null.
			while (result == null) {
				if (npos >= jsonString.Length) return false;
				var @char = jsonString[npos++];
				switch (@char) {
					case '"':
						result = sb.ToString();
						continue;
					case '\\':
						if (npos >= jsonString.Length) return false;
						@char = jsonString[npos++];
						switch (@char) {
							case '"':
							case '/':
							case '\\':
								sb.Append(@char);
								continue;
							case 'b':
								sb.Append('\b');
								continue;
							case 'f':
								sb.Append('\f');
								continue;
							case 'n':
								sb.Append('\n');
								continue;
							case 'r':
								sb.Append('\r');
								continue;
							case 't':
								sb.Append('\t');
								continue;
							case 'u':
								int hex;
								if (npos + 3 >= jsonString.Length || !int.TryParse(jsonString.Substring(npos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out hex)) return false;
								sb.Append((char)hex);
								npos += 4;
								continue;
							default:
								return false;
						}
					default:
						sb.Append(@char);
						continue;
				}
			}

			pos = npos;
			return true;
		}

		private bool ReadDecimal(ref int pos, out decimal result) {
			decimal value = default(decimal);
			// The parse callback writes into the captured local, which is then copied to the out
			// parameter. Out parameters cannot be captured by a lambda.
			var ret = ReadNumber(ref pos, str => decimal.TryParse(str, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out value));
			result = value;
			return ret;
		}

		private bool ReadDouble(ref int pos, out double result) {
			double value = default(double);
			var ret = ReadNumber(ref pos, str => double.TryParse(str, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out value));
			result = value;
			return ret;
		}

		private bool ReadFloat(ref int pos, out float result) {
			float value = default(float);
			var ret = ReadNumber(ref pos, str => float.TryParse(str, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out value));
			result = value;
			return ret;
		}

		private bool ReadInt32(ref int pos, out int result) {
			int value = default(int);
			// AllowDecimalPoint and AllowExponent let integer targets accept "1e3" as 1000 and
			// "2.0" as 2. A non-zero fraction such as "2.5", or an out-of-range value, fails the
			// parse.
			var ret = ReadNumber(ref pos, str => int.TryParse(str, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out value));
			result = value;
			return ret;
		}

		private bool ReadInt64(ref int pos, out long result) {
			long value = default(long);
			var ret = ReadNumber(ref pos, str => long.TryParse(str, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out value));
			result = value;
			return ret;
		}

		private bool ReadBigInteger(ref int pos, out BigInteger result) {
			BigInteger value = default(BigInteger);
			var ret = ReadNumber(ref pos, str => BigInteger.TryParse(str, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value));
			result = value;
			return ret;
		}

		private bool ReadUInt32(ref int pos, out uint result) {
			uint value = default(uint);
			// AllowLeadingSign lets "-0" parse as 0 for unsigned types. Any negative non-zero
			// value fails.
			var ret = ReadNumber(ref pos, str => uint.TryParse(str, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out value));
			result = value;
			return ret;
		}

		private bool ReadUInt64(ref int pos, out ulong result) {
			ulong value = default(ulong);
			var ret = ReadNumber(ref pos, str => ulong.TryParse(str, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out value));
			result = value;
			return ret;
		}

		private bool SkipNumber(ref int pos) {
			if (pos >= jsonString.Length) return false;
			// A number's end is the next delimiter, not the next non-digit. For example, "12 }"
			// skips to the '}', and the space is left to the list reader.
			pos = jsonString.IndexOfAny(numberEnd, pos);
			if (pos < 0) pos = jsonString.Length;
			return true;
		}

		private bool ReadNumber(ref int pos, Func<string, bool> parseNumber) {
			if (pos >= jsonString.Length) return false;
			// The span may include trailing whitespace, for example "3.5 " before a comma. Trim
			// removes it so the parse sees "3.5".
			int end = jsonString.IndexOfAny(numberEnd, pos);
			if (end < 0) end = jsonString.Length;
			if (parseNumber(jsonString.Substring(pos, end - pos).Trim())) {
				// pos lands on the delimiter, not past it, so the enclosing list still sees the
				// comma or bracket.
				pos = end;
				return true;
			}
			return false;
		}

		private bool ReadBoolean(ref int pos, out bool result) {
			if (ReadTrue(ref pos)) {
				result = true;
				return true;
			}
			// ReadTrue leaves pos unchanged on failure, so ReadFalse starts from the same
			// character.
			if (ReadFalse(ref pos)) {
				result = false;
				return true;
			}
			result = false;
			return false;
		}

		private bool ReadTrue(ref int pos) {
			// The bound check comes first, so the character indexes below stay in range. "true"
			// must fit entirely within the text.
			if (pos + 3 >= jsonString.Length || jsonString[pos] != 't' || jsonString[pos + 1] != 'r' || jsonString[pos + 2] != 'u' || jsonString[pos + 3] != 'e') return false;
			pos += 4;
			return true;
		}

		private bool ReadFalse(ref int pos) {
			if (pos + 4 >= jsonString.Length || jsonString[pos] != 'f' || jsonString[pos + 1] != 'a' || jsonString[pos + 2] != 'l' || jsonString[pos + 3] != 's' || jsonString[pos + 4] != 'e') return false;
			pos += 5;
			return true;
		}

		private bool ReadNull(ref int pos) {
			// Also used as a cheap test before typed reads. It consumes the four characters only
			// on a full match.
			if (pos + 3 >= jsonString.Length || jsonString[pos] != 'n' || jsonString[pos + 1] != 'u' || jsonString[pos + 2] != 'l' || jsonString[pos + 3] != 'l') return false;
			pos += 4;
			return true;
		}

		private bool PeekCharacter(char c, int pos) {
			return pos < jsonString.Length && jsonString[pos] == c;
		}

		private bool SkipCharacter(ref int pos, char c) {
			if (pos >= jsonString.Length || jsonString[pos] != c) return false;
			++pos;
			return true;
		}

		private void SkipWhitespace(ref int pos) {
			while (pos < jsonString.Length && char.IsWhiteSpace(jsonString[pos])) ++pos;
		}
		#endregion
	}
}
