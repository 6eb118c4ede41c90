using System;
using System.Collections.Generic;

namespace Pelrifen.Serialization
{
	/// <summary>
	/// Holds the named context values that serializers and deserializers hand on to the objects
	/// they process. A pushed value holds until the returned handle is disposed, which restores
	/// the value the name had before.
	/// </summary>
	public abstract class ContextHandler
	{
		private readonly Dictionary<string, object> context;

		protected ContextHandler(IDictionary<string, object> initialContext)
		{
			context = initialContext == null ? new Dictionary<string, object>() : new Dictionary<string, object>(initialContext);
		}

		public bool HasContextValue(string name)
		{
			return context.ContainsKey(name);
		}

		public object GetContextValue(string name)
		{
			if (!context.TryGetValue(name, out var value)) throw new KeyNotFoundException("No context value \"" + name + "\".");
			return value;
		}

		public IDisposable PushContextValue(string name, object value)
		{
			bool had = context.TryGetValue(name, out var old);
			context[name] = value;
			return new Disposer(() =>
			{
				if (had) context[name] = old;
				else context.Remove(name);
			});
		}
	}
}
