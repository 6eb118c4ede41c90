using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;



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


		/// <summary>
		///   Loads the plugin files listed under "components" in the "Components" configuration.
		/// </summary>
		public static void Initialize()
		{
			string[] files;
			using (Configuration configuration = Configuration.Get("Components"))
			{
				files = configuration["components"] as string[];
			}

			if (files != null)
			{
				foreach (string file in files)
					Instance.LoadPlugin(file);
			}
		}


		/// <summary>
		///   Gets the instance-style view of the collection of available components.
		/// </summary>
		public static Registry Instance { get; } = new Registry();


		/// <summary>
		///   Instance-style access to the collection of available components.
		/// </summary>
		public sealed class Registry
		{
			internal Registry()
			{
			}


			/// <summary>
			///   Loads an assembly and makes the components of each plugin it holds available.
			///   Relative names resolve against the directory of the program.
			/// </summary>
			/// <returns>
			///   The number of new components that were made available.
			/// </returns>
			public int LoadPlugin(string filename)
			{
				if (!Path.IsPathRooted(filename))
					filename = Path.Combine(AppContext.BaseDirectory, filename);

				int count = 0;
				foreach (Type type in Assembly.LoadFrom(filename).GetTypes())
				{
					if (typeof(IPlugin).IsAssignableFrom(type) && type.GetField("Plugin", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) is IPlugin plugin)
						count += Components.LoadPlugin(plugin);
				}

				return count;
			}


			public IComponent? this[Guid id] => Get(id);


			public IComponent GetRequired(Guid id) => Components.GetRequired(id);


			public T GetRequired<T>(Guid id)
				where T : class, IComponent
				=> Components.GetRequired<T>(id);


			public IEnumerable<IComponent> AvailableComponents => Components.AvailableComponents;
		}
	}
}
