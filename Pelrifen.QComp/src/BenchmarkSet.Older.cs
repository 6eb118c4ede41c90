using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelrifen.Configuration;
using Pelrifen.Serialization;

namespace Pelrifen.QComp
{
	/// <summary>
	/// An in-memory client that connects to a benchmark collection such as the <see href="http://qcomp.org/benchmarks/">Quantitative Verification Benchmark Set</see>.
	/// </summary>
	public sealed class BenchmarkSet : IDisposable
	{
		/// <summary>
		/// The set owns this source and disposes it. Dispose sets it to null.
		/// </summary>
		private BenchmarkSetSource source;

		/// <summary>
		/// A dictionary from benchmark shortcuts to paths.
		/// </summary>
		private readonly Dictionary<string, string> paths;

		/// <summary>
		/// Contains all previously loaded benchmarks.
		/// </summary>
		private readonly Dictionary<string, Benchmark> benchmarks = [];

		/// <summary>
		/// Constructs a new <see cref="BenchmarkSet"/> object.
		/// </summary>
		/// <param name="source">The source object.</param>
		/// <param name="paths">The benchmarks and their paths.</param>
		private BenchmarkSet(BenchmarkSetSource source, BenchmarkPath[] paths)
		{
			this.source = source ?? throw new ArgumentNullException(nameof(source));
			if (paths == null)
				throw new ArgumentNullException(nameof(paths));
			// Every path is stored with a trailing slash so that path + "index.json" and path +
			// file name form valid relative paths. For example, "dtmc/example" becomes
			// "dtmc/example/". A repeated short name makes the Dictionary constructor throw
			// ArgumentException.
			this.paths = new Dictionary<string, string>(paths.Select(path => new KeyValuePair<string, string>(path.ShortName, path.Path[path.Path.Length - 1] == '/' ? path.Path : path.Path + "/")));
		}

		/// <summary>
		/// Load a benchmark collection.
		/// </summary>
		/// <param name="sourceSpec">The specification of the save location to load from.</param>
		///    <para>If this is a URL that starts with <c>http://</c> or <c>https://</c>, it specifies a web server from which to request benchmark files. Otherwise, it is interpreted as a file system path. If the path points to a Zip file, the Zip file is opened; otherwise the directory is assumed to contain the files directly.</para>
		///    <para>If this parameter is <see langword="null"/>, a setting named "QComp-Source" in the "Externals" section of the configuration file is used. If no such setting can be found either, <c>http://qcomp.org/benchmarks/</c> is used.</para>
		/// <param name="useCache">If true, cache files are used for storing downloaded data. Note that the benchmark collection cannot be refreshed if <paramref name="useCache"/> is disabled.</param>
		/// <param name="cachePath">The path to the cache. If this is null, a configuration setting named "QComp-Cache-Path" is used. If that setting does not exist, a temporary directory is used.</param>
		/// <param name="refreshCache">Set to true to refresh the cache. This requires <paramref name="useCache"/> to be true.</param>
		/// <returns>A <see cref="BenchmarkSet"/> object, or <see langword="null"/> if the data source could not be found.</returns>
		public static BenchmarkSet Load(string sourceSpec = null, bool useCache = true, string cachePath = null, bool refreshCache = false)
		{
			// Determine source location
			if (sourceSpec == null)
				sourceSpec = Configuration.Get("Externals")["qcomp-source"] as string;
			BenchmarkSetSource source;
			if (string.IsNullOrWhiteSpace(sourceSpec))
				source = new HttpBenchmarkSetSource("http://qcomp.org/benchmarks/");
			else if (sourceSpec.StartsWith("http://") || sourceSpec.StartsWith("https://"))
				source = new HttpBenchmarkSetSource(sourceSpec);
			else
			{
				// Use file system as source
				sourceSpec = sourceSpec.Replace('/', Path.DirectorySeparatorChar);
				// Relative paths are resolved against the application's base directory, not the
				// current directory.
				if (!Path.IsPathFullyQualified(sourceSpec))
					sourceSpec = Path.Combine(AppContext.BaseDirectory, sourceSpec);
				// A directory takes precedence over a file, and any existing file is opened as a
				// Zip archive. If nothing exists at the path, the result is null.
				if (Directory.Exists(sourceSpec))
					source = new DirectoryBenchmarkSetSource(sourceSpec);
				else if (File.Exists(sourceSpec))
					source = new ZipFileBenchmarkSetSource(sourceSpec);
				else
					return null;
			}
			if (useCache)
			{
				// Apply cache
				if (cachePath == null)
					cachePath = Configuration.Get("Externals")["qcomp-cache-path"] as string;
				// With no configured path, the cache lives in a fixed folder under the system temp
				// directory, shared by every set loaded this way.
				if (string.IsNullOrWhiteSpace(cachePath))
					cachePath = Path.Combine(Path.GetTempPath(), "qcomp.org-cache");
				else if (!Path.IsPathFullyQualified(cachePath))
					cachePath = Path.Combine(AppContext.BaseDirectory, cachePath);
				// A refresh deletes the whole cache directory. A directory that does not exist is
				// fine; any other failure returns null instead of serving old entries.
				if (refreshCache)
				{
					try
					{
						Directory.Delete(cachePath, true);
					}
					catch (DirectoryNotFoundException)
					{
					}
					catch
					{
						return null;
					}
				}
				try
				{
					Directory.CreateDirectory(cachePath);
				}
				catch
				{
					// If the directory cannot be created, a refresh fails outright. A normal load
					// continues with a null cache path, and the wrapper then passes every request
					// straight through.
					if (refreshCache)
						return null;
					else
						cachePath = null;
				}
				source = new CachedBenchmarkSetSource(source, cachePath);
			}

			// Read index file
			var paths = JsonDeserializer.Deserialize<BenchmarkPath[]>(source.ReadFileText("index.json"), null, "index.json");
			return new BenchmarkSet(source, paths);
		}

		/// <summary>
		/// Releases all resources.
		/// </summary>
		public void Dispose()
		{
			// Setting the source to null makes repeated Dispose calls do nothing.
			source?.Dispose();
			source = null!;
		}

		/// <summary>
		/// Get a benchmark by its shortname.
		/// </summary>
		/// <param name="shortNameOrUrl">The short name of the benchmark or a model URL in the form <c>qcomp://&lt;shortName&gt;</c>.</param>
		/// <returns>The benchmark, or <see langword="null"/> if the benchmark name could not be matched.</returns>
		public Benchmark GetBenchmark(string shortNameOrUrl)
		{
			if (shortNameOrUrl == null)
				throw new ArgumentNullException(nameof(shortNameOrUrl));
			if (shortNameOrUrl.StartsWith("qcomp://"))
				shortNameOrUrl = shortNameOrUrl[8..];
			if (!paths.ContainsKey(shortNameOrUrl))
				return null;
			// Benchmarks load lazily and stay in memory. A load that throws stores nothing, so a
			// later call tries again.
			if (!benchmarks.ContainsKey(shortNameOrUrl))
				LoadOne(shortNameOrUrl, paths[shortNameOrUrl]);
			// A null message signals that loading is over. It is raised even when nothing had to
			// be loaded.
			StatusChanged?.Invoke(this, new StatusChangedEventArgs(null));
			return benchmarks[shortNameOrUrl];
		}

		/// <summary>
		/// Describes the event arguments for the <see cref="StatusChanged"/> event.
		/// </summary>
		public class StatusChangedEventArgs : EventArgs
		{
			/// <summary>
			/// Gets the new status message.
			/// </summary>
			public string Message { get; set; }

			/// <summary>
			/// Constructs a new instance of the <see cref="StatusChangedEventArgs"/> class.
			/// </summary>
			/// <param name="message">The status message.</param>
			public StatusChangedEventArgs(string message)
			{
				Message = message;
			}
		}

		/// <summary>
		/// Raised to report a status message during loading.
		/// </summary>
		public event EventHandler<StatusChangedEventArgs> StatusChanged;

		/// <summary>
		/// Load all benchmarks that have not yet been loaded and return all loaded benchmarks.
		/// </summary>
		/// <param name="sort">Indciate whether the resulting array should be sorted.</param>
		/// <param name="preloadFiles">Indciate whether files should be preloaded to the cache (if used).</param>
		/// <returns>An array containing all loaded benchmarks.</returns>
		public Benchmark[] GetBenchmarks(bool sort = false, bool preloadFiles = false)
		{
			// Loaded keys are always a subset of the paths, so equal counts mean everything is
			// loaded.
			if (benchmarks.Count != paths.Count)
				LoadAll(preloadFiles);
			var result = new Benchmark[benchmarks.Count];
			var i = 0;
			foreach (var entry in benchmarks)
				result[i++] = entry.Value;
			// Sorts by the enum name, then by short name, both ordinal, giving the order Ctmc,
			// Dtmc, Ma, Mdp, Pta.
			if (sort)
				Array.Sort(result, (b1, b2) =>
				{
					var result = string.CompareOrdinal(b1.Type.ToString(), b2.Type.ToString());
					if (result != 0)
						return result;
					return string.CompareOrdinal(b1.ShortName, b2.ShortName);
				});
			return result;
		}

		/// <summary>
		/// Gets a value indicating whether a model URL is qcomp for the specification of a benchmark from the <see href="http://qcomp.org/benchmarks/">Quantitative Verification Benchmark Set</see>.
		/// </summary>
		/// <param name="url">The URL.</param>
		/// <returns><see langword="true"/> if <paramref name="url"/> has the <c>qcomp://</c> scheme and only valid characters (alphanumeric and dashes), otherwise <see langword="false"/>.</returns>
		public static bool IsBenchmarkSetUrl(string url)
		{
			if (url == null || !url.StartsWith("qcomp://"))
				return false;
			ReadOnlySpan<char> s = url.AsSpan(8);
			for (var i = 0; i < s.Length; i++)
			{
				var c = s[i];
				if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '-' || c == '_'))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Get the model short name from a benchmark set URL.
		/// </summary>
		/// <param name="benchmarkSetUrl">The benchmark set URL.</param>
		/// <returns>The model short name.</returns>
		public static string GetModelShortName(string benchmarkSetUrl)
		{
			// Drops the first eight characters without checking them, so call IsBenchmarkSetUrl
			// first. A shorter string throws ArgumentOutOfRangeException.
			return benchmarkSetUrl[8..];
		}

		/// <summary>
		/// Load all benchmarks into memory that have not yet been loaded.
		/// </summary>
		/// <param name="preloadFiles">Indicate whether the benchmark files should ba loaded as well (which could cache them).</param>
		private void LoadAll(bool preloadFiles = false)
		{
			foreach (var path in paths)
			{
				if (!benchmarks.ContainsKey(path.Key))
					LoadOne(path.Key, path.Value, preloadFiles);
			}
			StatusChanged?.Invoke(this, new StatusChangedEventArgs(null));
		}

		/// <summary>
		/// Load a single benchmark.
		/// </summary>
		/// <param name="shortName">The short name of the benchmark to load.</param>
		/// <param name="path">The path to the benchmark files.</param>
		/// <param name="preloadFiles">Indicate whether the benchmark files should ba loaded as well (which could cache them).</param>
		private void LoadOne(string shortName, string path, bool preloadFiles = false)
		{
			StatusChanged?.Invoke(this, new StatusChangedEventArgs("loading \"" + shortName + "\""));
			var benchmark = JsonDeserializer.Deserialize<Benchmark>(source.ReadFileText(path + "index.json"), new Dictionary<string, object>
			{
				{ "url", path },
				{ "benchmark-set", this },
			}, shortName + "/index.json");
			// Opening and disposing each file is enough, because a cached source copies the whole
			// file into the cache before returning. The path matches the one File.Get builds, so
			// the cache entries are shared.
			if (preloadFiles)
			{
				foreach (var file in benchmark.Files)
				{
					using (source.OpenFile(path + file.FileName))
					{
					}
				}
			}
			benchmarks[shortName] = benchmark;
		}

		/// <summary>
		/// Gets the path of the data source.
		/// </summary>
		public string Source => source.Source;

		/// <summary>
		/// Gets the path of the cache files, or <see langword="null"/> if no cache is used.
		/// </summary>
		public string CachePath => (source as CachedBenchmarkSetSource)?.CachePath;

		/// <summary>
		/// Gets the underlying <see cref="BenchmarkSetSource"/> object.
		/// </summary>
		internal BenchmarkSetSource SourceObject => source;

		/// <summary>
		/// Describes a benchmark with its path.
		/// </summary>
		private sealed class BenchmarkPath : ISerializable
		{
			/// <summary>
			/// Gets the short name of the benchmark.
			/// </summary>
			public string ShortName { get; }

			/// <summary>
			/// Gets the path of the benchmark.
			/// </summary>
			public string Path { get; }

			/// <summary>
			/// Constructs a new instance of the <see cref="BenchmarkPath"/> class.
			/// </summary>
			/// <param name="deserializer">The deserializer.</param>
			/// <param name="location">The location of the deserialized object.</param>
			public BenchmarkPath(IDeserializer deserializer, Location location)
			{
				ShortName = deserializer.GetString("short");
				Path = deserializer.GetString("path");
			}

			public void GetObjectData(ISerializer serializer)
			{
				serializer.AddValue("short", ShortName);
				serializer.AddValue("path", Path);
			}

			public Type SerializationType => null;

			public object GetObjectData(ContextHandler handler)
			{
				throw new InvalidOperationException();
			}
		}
	}
}
