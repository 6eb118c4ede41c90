using System;
using System.Collections.Generic;



namespace Pelrifen.Modularity
{
	/// <summary>
	///   Manages the collection of available components.
	/// </summary>
	public sealed class Components
	{
		/// <summary>
		/// Process-wide registry keyed by component ID. Every access locks on this dictionary
		/// itself.
		/// </summary>
		private static readonly Dictionary<Guid, IComponent> components = new Dictionary<Guid, IComponent>();


		/// <summary>
		///   Loads components from a plugin into the collection of available components.
		/// </summary>
		/// <param name="plugin">
		///   The plugin whose components to load into the collection of available components.
		/// </param>
		/// <returns>
		///   The number of new components that were made available.
		/// </returns>
		public static int LoadPlugin(IPlugin plugin)
		{
			int count = 0;

			lock (components)
			{
				// The plugin's components are enumerated while the lock is held.
				foreach(var component in plugin.Components)
				{
					// The first registration of an ID wins. Later components with the same ID are
					// skipped silently and not counted, so loading a plugin twice returns 0 the
					// second time.
					if(!components.ContainsKey(component.Id))
					{
						components.Add(component.Id, component);
						++count;
					}
				}
			}

			return count;
		}


		/// <summary>
		///   Gets a component from the collection of available components.
		/// </summary>
		/// <param name="id">
		///   The ID of the component to fetch.
		/// </param>
		/// <returns>
		///   The component with the given ID if available; otherwise <see langword="null" />.
		/// </returns>
		public static IComponent? Get(Guid id)
		{
			lock(components)
			{
				return components.ContainsKey(id) ? components[id] : null;
			}
		}


		/// <summary>
		///   Gets a required component from the collection of available components.
		/// </summary>
		/// <param name="id">
		///   The ID of the component to fetch.
		/// </param>
		/// <returns>
		///   The <see cref="Component" /> with the given ID.
		/// </returns>
		/// <exception cref="MissingComponentException">
		///   A component with the given <paramref name="id" /> is not available.
		/// </exception>
		public static IComponent GetRequired(Guid id)
		{
			lock (components)
			{
				if (!components.ContainsKey(id))
					throw new MissingComponentException(id);

				return components[id];
			}
		}


		/// <summary>
		///   Gets a required component from the collection of available components.
		/// </summary>
		/// <typeparam name="T">
		///   The expected type (interface or class) of the component to fetch.
		/// </typeparam>
		/// <param name="id">
		///   The ID of the component to fetch.
		/// </param>
		/// <returns>
		///   The <see cref="Component" /> with the given ID, cast to the expected type <typeparamref name="T" />.
		/// </returns>
		/// <exception cref="MissingComponentException">
		///   A component with the given <paramref name="id" /> is not available, or it is not of type <typeparamref name="T" />.
		/// </exception>
		public static T GetRequired<T>(Guid id)
			where T : class, IComponent
		{
			lock (components)
			{
				// A component of the wrong type is reported the same way as a missing one.
				if (!components.ContainsKey(id) || !(components[id] is T))
					throw new MissingComponentException(id);

				return (T) components[id];
			}
		}


		/// <summary>
		///   Gets an enumerable collection of all available components.
		/// </summary>
		/// <value>
		///   An enumerable collection of all available components.
		/// </value>
		public static IEnumerable<IComponent> AvailableComponents
		{
			get
			{
				lock (components)
				{
					// Returns a snapshot array, so callers can enumerate it without the lock while
					// other threads load plugins.
					return components.Values.ToArray();
				}
			}
		}
	}
}
