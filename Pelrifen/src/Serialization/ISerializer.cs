/*
 * Declares the writing side of named-value serialization: one AddValue overload per supported
 * primitive plus ISerializable and object, next to context-value access; JsonSerializer writes
 * each call as a JSON object member.
 */
using System;

namespace Pelrifen.Serialization
{
	public interface ISerializer
	{
		bool HasContextValue(string name);
		object GetContextValue(string name);
		IDisposable PushContextValue(string name, object value);

		void AddValue(string name, bool value);
		void AddValue(string name, decimal value);
		void AddValue(string name, float value);
		void AddValue(string name, double value);
		void AddValue(string name, int value);
		void AddValue(string name, long value);
		void AddValue(string name, string value);
		void AddValue(string name, ISerializable value);
		void AddValue(string name, object value);
	}
}
