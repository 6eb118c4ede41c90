/*
 * Declares the reading side of named-value serialization. Values are looked up by member name.
 * Each throwing Get method is paired with a Try form that reports success as a bool and returns
 * the value through an out parameter. Named context values can be checked, read or pushed.
 */
using System;

namespace Pelrifen.Serialization
{
	public interface IDeserializer
	{
		bool HasContextValue(string name);
		object GetContextValue(string name);
		/// <summary>
		/// Pushing returns an IDisposable, as the same member on ISerializer does; what disposal
		/// does depends on the implementation.
		/// </summary>
		IDisposable PushContextValue(string name, object value);

		bool HasValue(string name);
		/// <summary>
		/// Gives the source position of a named member as a Location, the same type that
		/// SerializationException carries.
		/// </summary>
		Location GetValueLocation(string name);

		bool GetBoolean(string name);
		bool TryGetBoolean(string name, out bool result);

		decimal GetDecimal(string name);
		bool TryGetDecimal(string name, out decimal result);

		float GetFloat(string name);
		bool TryGetFloat(string name, out float result);

		double GetDouble(string name);
		bool TryGetDouble(string name, out double result);

		int GetInt32(string name);
		bool TryGetInt32(string name, out int result);

		long GetInt64(string name);
		bool TryGetInt64(string name, out long result);

		System.Numerics.BigInteger GetBigInteger(string name);
		bool TryGetBigInteger(string name, out System.Numerics.BigInteger result);

		string GetString(string name);
		bool TryGetString(string name, out string result);

		string GetNonNullString(string name);
		bool TryGetNonNullString(string name, out string result);

		string GetNonEmptyString(string name);
		bool TryGetNonEmptyString(string name, out string result);

		object GetValue(string name, Type type = null);
		bool TryGetValue(string name, out object result, Type type = null);

		object GetNonNullValue(string name, Type type = null);
		bool TryGetNonNullValue(string name, out object result, Type type = null);

		T GetValue<T>(string name);
		bool TryGetValue<T>(string name, out T result);

		T GetNonNullValue<T>(string name);
		bool TryGetNonNullValue<T>(string name, out T result);
	}
}
