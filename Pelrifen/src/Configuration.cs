/*
 * Keeps a process-wide set of named settings stores, each built by merging a shipped defaults file
 * from the executable's folder with a per-user file under the application data folder. Initialize
 * must run once before Get or Default; Get then creates each store on first request and caches it
 * by base name. Writing through the indexer arms a one-shot timer, and Save rewrites the user file
 * with only user-owned or changed settings. Each Setting records its value's type and origin so it
 * can round-trip through the JSON serializer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Pelrifen.Serialization;

namespace Pelrifen
{
	public sealed class Configuration : IDisposable
	{
		#region Static Members

		/// <summary>
		/// A non-null value marks the repository as initialized, so a second Initialize call throws
		/// InvalidOperationException.
		/// </summary>
		private static string bundleName;
		private static string defaultBase;
		private static ConcurrentDictionary<string, Configuration> configurations;

		/// <summary>
		/// Locking on the type makes the check and the assignments a single step for concurrent
		/// Initialize calls.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public static void Initialize(string bundleName, string defaultBase = null)
		{
			ArgumentNullException.ThrowIfNull(bundleName);
			if (bundleName.Length == 0)
			{
				throw new ArgumentException(null, nameof(bundleName));
			}

			if (Configuration.bundleName != null)
			{
				throw new InvalidOperationException();
			}

			if (defaultBase != null && defaultBase.Length == 0)
			{
				throw new ArgumentException(null, nameof(defaultBase));
			}

			Configuration.configurations = [];
			Configuration.bundleName = bundleName;
			Configuration.defaultBase = defaultBase;
		}

		/// <summary>
		/// The folder of the toolset, which holds the shipped defaults files.
		/// </summary>
		public static string RootPath => AppContext.BaseDirectory;

		public static Configuration Default
		{
			get
			{
				if (configurations == null)
				{
					throw new InvalidOperationException("The configuration repository must be initialized first.");
				}

				if (defaultBase == null)
				{
					throw new InvalidOperationException("No default base was specified when the configuration repository was initialized.");
				}

				return Get(defaultBase);
			}
		}

		public static Configuration Get(string baseName)
		{
			if (configurations == null)
			{
				throw new InvalidOperationException("The configuration repository must be initialized first.");
			}

			if (bundleName == null)
			{
				throw new InvalidOperationException();
			}

			ArgumentNullException.ThrowIfNull(baseName);
			if (baseName.Length == 0)
			{
				throw new ArgumentException(null, nameof(baseName));
			}

			// Under contention GetOrAdd may run the factory more than once, and so load the files
			// more than once, but only one instance is kept and returned.
			return configurations.GetOrAdd(baseName, static bn => new Configuration(bn));
		}

		#endregion

		#region Dynamic Members

		private readonly string baseName;
		private readonly ConcurrentDictionary<string, Setting> settings;
		private readonly Timer saveTimer;
		private readonly string globalFile;
		private readonly string userFile;

		private Configuration(string baseName)
		{
			// Initialize.
			this.baseName = baseName;
			this.settings = [];
			// The timer starts disarmed; only the indexer's setter arms it.
			this.saveTimer = new(OnSaveTimerElapsed, null, Timeout.Infinite, Timeout.Infinite);

			// Find the configuration files.
			this.globalFile = Path.Combine(AppContext.BaseDirectory, baseName + ".defaults");
			// With bundle "app" and base "editor", this resolves to the application data folder
			// plus app/editor.config.
			this.userFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), bundleName!, baseName + ".config");

			// Find and load the configuration files.
			Load();
		}

		private void Load()
		{
			// Defaults load first so that any key also present in the user file is overwritten by
			// the user's value.
			if (File.Exists(this.globalFile))
			{
				Load(this.globalFile, true);
			}

			if (File.Exists(this.userFile))
			{
				Load(this.userFile, false);
			}
		}

		private void Load(string filename, bool isGlobal)
		{
			IDictionary<string, Setting> d;

			// The "is-global" entry is read by every Setting.Deserialize overload to tag each
			// loaded setting with its origin.
			Dictionary<string, object> context = new()
			{
				{ "is-global", isGlobal },
			};

			try
			{
				d = (IDictionary<string, Setting>)JsonDeserializer.Deserialize(File.ReadAllText(filename, Encoding.UTF8), typeof(IDictionary<string, Setting>), context)!;
			}
			catch
			{
				// A bad defaults file is fatal and propagates out of the constructor through Get,
				// while an unreadable user file is ignored and leaves the defaults in place.
				if (isGlobal)
				{
					throw;
				}

				return;
			}

			foreach (KeyValuePair<string, Setting> kvp in d)
			{
				this.settings[kvp.Key] = kvp.Value;
			}
		}

		private void OnSaveTimerElapsed(object? state)
		{
			Save();
		}

		public void Save()
		{
			// Disarms any pending timed save so an explicit call is not followed by a redundant
			// one.
			this.saveTimer.Change(Timeout.Infinite, Timeout.Infinite);

			// Serializes saves coming from the timer thread and from direct callers.
			lock (this.settings)
			{
				// Unchanged defaults are left out, so the user file never copies them; a default
				// that was loaded and never assigned is skipped, but anything assigned through the
				// indexer is kept.
				Dictionary<string, Setting> d = this.settings.Where(static kvp => (!kvp.Value.IsGlobalValue) || kvp.Value.IsChanged).ToDictionary(static kvp => kvp.Key, static kvp => kvp.Value);
				// If nothing qualifies, the existing user file is left untouched.
				if (d.Count != 0)
				{
					if (!Directory.Exists(Path.GetDirectoryName(this.userFile)))
					{
						Directory.CreateDirectory(Path.GetDirectoryName(this.userFile)!);
					}

					// FileMode.Create truncates any previous user file before the JSON is written.
					using (FileStream stream = File.Open(this.userFile, FileMode.Create, FileAccess.Write, FileShare.None))
					{
						JsonSerializer.Serialize(d, stream, initialContext: null);
					}
				}
			}
		}

		public void Dispose()
		{
			// Leaving the cache first means a later Get builds a new instance that reloads both
			// files; the final Save runs before the timer is disposed.
			configurations.TryRemove(this.baseName, out _);
			Save();
			this.saveTimer.Dispose();
		}

		public object? this[string name]
		{
			get
			{
				if (!this.settings.TryGetValue(name, out Setting s))
				{
					return null;
				}

				return s.Value;
			}
			set
			{
				// A new value counts as user-owned and changed; the constructor rejects
				// unsupported types, and each write restarts the 500 ms delay, so a burst of
				// writes produces one save 500 ms after the last.
				this.settings[name] = new Setting(false, true, value!.GetType(), value);
				this.saveTimer.Change(500, Timeout.Infinite);
			}
		}

		#endregion

		#region Nested Type: Setting

		/// <summary>
		/// Boolean, double, integer, string and string-array values use the typed Deserialize
		/// overloads; other types use the object form carrying "type" and "value" fields.
		/// </summary>
		private struct Setting : ISerializable
		{
			#region Static Members

			public static Setting Deserialize(bool value, ContextHandler handler, Location location)
			{
				// Values read from disk start unchanged, so only a later assignment sets
				// IsChanged.
				return new Setting((bool)handler.GetContextValue("is-global")!, false, typeof(bool), value);
			}

			public static Setting Deserialize(double value, ContextHandler handler, Location location)
			{
				return new Setting((bool)handler.GetContextValue("is-global")!, false, typeof(double), value);
			}

			public static Setting Deserialize(int value, ContextHandler handler, Location location)
			{
				return new Setting((bool)handler.GetContextValue("is-global")!, false, typeof(int), value);
			}

			public static Setting Deserialize(string value, ContextHandler handler, Location location)
			{
				return new Setting((bool)handler.GetContextValue("is-global")!, false, typeof(string), value);
			}

			public static Setting Deserialize(string[] value, ContextHandler handler, Location location)
			{
				return new Setting((bool)handler.GetContextValue("is-global")!, false, typeof(string[]), value);
			}

			public static Setting Deserialize(IDeserializer deserializer, Location location)
			{
				string typeName = deserializer.GetString("type")!;

				// Resolves the stored full name against every type in every loaded assembly; First
				// throws InvalidOperationException when no type matches.
				Type type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(static a => a.GetTypes()).Where(t => t.FullName == typeName).First();
				return new Setting((bool)deserializer.GetContextValue("is-global")!, false, type, deserializer.GetValue("value", type));
			}

			#endregion

			#region Dynamic Properties

			public Type Type;

			/// <summary>
			/// Yields the primitive type for the five directly supported types and null for
			/// everything else.
			/// </summary>
			public readonly Type? SerializationType
			{
				get
				{
					if (typeof(bool).Equals(this.Type))
					{
						return typeof(bool);
					}
					else if (typeof(double).Equals(this.Type))
					{
						return typeof(double);
					}
					else if (typeof(int).Equals(this.Type))
					{
						return typeof(int);
					}
					else if (typeof(string).Equals(this.Type))
					{
						return typeof(string);
					}
					else if (typeof(string[]).Equals(this.Type))
					{
						return typeof(string[]);
					}

					return null;
				}
			}

			public bool IsChanged;
			public bool IsGlobalValue;
			public object? Value;

			#endregion

			#region Methods

			public Setting(bool isGlobalValue, bool isChanged, Type type, object? value)
			{
				// Initialize (but check type).
				this.IsGlobalValue = isGlobalValue;
				this.IsChanged = isChanged;
				this.Value = value;

				if (typeof(bool).Equals(type) || typeof(double).Equals(type) || typeof(int).Equals(type) || typeof(string).Equals(type) || typeof(string[]).Equals(type))
				{
					this.Type = type;
				}
				else
				{
					// GetInterfaces includes inherited interfaces, so the loop stops at the
					// value's own type whenever that type or any base implements ISerializable;
					// otherwise it walks to null and the constructor throws.
					Type? t = type;

					while (t != null)
					{
						if (t.GetInterfaces().Any(static i => i.Equals(typeof(ISerializable))))
						{
							break;
						}

						t = t.BaseType;
					}

					if (t == null)
					{
						throw new ArgumentException($"The type of the value must be {nameof(Boolean)}, {nameof(Double)}, {nameof(Int32)}, {nameof(String)}, or a type that implements {nameof(ISerializable)}.");
					}

					this.Type = t;
				}
			}

			/// <summary>
			/// The primitive form writes the bare value, which the matching typed Deserialize
			/// overload reads back.
			/// </summary>
			public readonly object? GetObjectData(ContextHandler handler)
			{
				return this.Value;
			}

			/// <summary>
			/// Writes the type's full name beside the value so that the object-form Deserialize can
			/// locate the type again.
			/// </summary>
			public readonly void GetObjectData(ISerializer serializer)
			{
				serializer.AddValue("type", this.Type.FullName);
				serializer.AddValue("value", this.Value);
			}

			#endregion
		}

		#endregion
	}
}
