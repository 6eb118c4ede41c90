using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;

using Pelrifen.Serialization;

namespace Pelrifen.QComp
{
  /// <summary>
  /// A class that knows how to load benchmarks from http, from a directory or from a zip file.
  /// </summary>
  public sealed class BenchmarkSet
  {
    /// <summary>
    /// Used to determine which benchmarks exist in a benchmark set.
    /// </summary>
    private sealed class BenchmarkPath
      : ISerializable
    {
      /// <summary>
      /// Constructs a benchmark path from a deserializer.
      /// </summary>
      /// <exception cref="SerializationException">The deserialized data is incorrect.</exception>
      /// <exception cref="SyntaxException">The deserialized data is incorrect.</exception>
      public BenchmarkPath(IDeserializer deserializer, Location location)
      {
        // Empty strings are not rejected here; the constructor of BenchmarkSet indexes the last
        // character of Path, so an empty path fails there.
        this.ShortName = deserializer.GetString("short");
        this.Path = deserializer.GetString("path");
      }

      /// <summary>
      /// Writes data about this benchmark path into a serializer.
      /// </summary>
      public void GetObjectData(ISerializer serializer)
      {
        serializer.AddValue("short", this.ShortName);
        serializer.AddValue("path", this.Path);
      }

      /// <summary>
      /// Gets <c>null</c>, since this class is deserialized directly.
      /// </summary>
      public Type SerializationType
      {
        get
        {
          return null;
        }
      }

      /// <summary>
      /// Not implemented, since this class is deserialized directly.
      /// </summary>
      public object GetObjectData(ContextHandler handler)
      {
        throw new InvalidOperationException();
      }

      /// <summary>
      /// Gets the short name of the benchmark. This is an equivalent, but compressed way of
      /// writing <see cref="Path"/>.
      /// </summary>
      public string ShortName
      {
        get;
      }

      /// <summary>
      /// Gets the relative path from the benchmark set root to a folder containing the index of a benchmark.
      /// </summary>
      public string Path
      {
        get;
      }
    }

    /// <summary>
    /// Constructs a benchmark set from the given source.
    /// </summary>
    private BenchmarkSet(BenchmarkSetSource source, BenchmarkPath[] paths)
    {
      if (source == null)
      {
        throw new ArgumentNullException(nameof(source));
      }
      if (paths == null)
      {
        throw new ArgumentNullException(nameof(paths));
      }
      this.source = source;
      // A trailing '/' is added when absent so that later concatenation forms "path/index.json".
      // Duplicate short names make ToDictionary throw.
      this.paths = paths.ToDictionary(path => path.ShortName, path => path.Path + (path.Path[path.Path.Length - 1] == '/' ? string.Empty : "/"));
      this.benchmarks = new Dictionary<string, Benchmark>();
    }

    /// <summary>
    /// Loads the given benchmark set file. Returns <c>null</c> if the source could not be loaded
    /// or was not of the correct form.
    /// </summary>
    /// <param name="sourceSpec">
    /// <para>
    /// A string that indicates where the benchmark set should be loaded from. This can be (in order of preference
    /// if <c>null</c> is passed):
    /// <list type="number">
    /// <item>
    /// <description>
    /// <para>
    /// A URl from the <c>qcomp-source</c> external setting. If it is either not set, or if it is set to a string
    /// that is <see cref="string.IsNullOrWhiteSpace(string)"/>, then:
    /// </para>
    /// </description>
    /// </item>
    /// <item>
    /// <description>
    /// <para>
    /// <c>http://qcomp.org/benchmarks/</c>, which uses the benchmark set as published by the organizers.
    /// </para>
    /// </description>
    /// </item>
    /// </list>
    /// If the given source starts with <c>http://</c> or <c>https://</c>, the string is interpreted as the
    /// base URL for all benchmark set files.
    /// </para>
    /// <para>
    /// If the given string does not start with an http URL scheme, then it is interpreted as path to either
    /// a directory containing the local copy of a benchmark set or a <c>.zip</c> file containing a benchmark
    /// set. Such a directory must contain a file with relative path <c>index.json</c>, just as the local
    /// copy of the formal benchmark set.
    /// </para>
    /// </param>
    /// <param name="useCache">Indicates whether a cache should be used for accessing the benchmark set.</param>
    /// <param name="cachePath">For the cache, a string that indicates where the cache should be stored. This can be (in order of preference
    /// if <c>null</c> is passed):
    /// <list type="number">
    /// <item>
    /// <description>
    /// <para>
    /// A path from the <c>qcomp-cache-path</c> external setting. If it is either not set, or if it is set to a string
    /// that is <see cref="string.IsNullOrWhiteSpace(string)"/>, then:
    /// </para>
    /// </description>
    /// </item>
    /// <item>
    /// <description>
    /// <para>
    /// A directory called <c>qcomp.org-cache</c> in the system's temporary directory.
    /// </para>
    /// </description>
    /// </item>
    /// </list>
    /// If the given source is a relative path, then its absolute counterpart is computed based on the current
    /// Pelrifen Toolset root.
    /// </param>
    /// <param name="refreshCache">
    /// Indicates whether the cache should be refreshed from the source. If the cache is refreshed, then
    /// it is deleted. If deleting the cache fails for some reason, then <c>null</c> is returned.
    /// </param>
    public static async Task<BenchmarkSet> Load(string sourceSpec = null, bool useCache = true, string cachePath = null, bool refreshCache = false)
    {
      // First, set up the source
      if (sourceSpec == null)
      {
        // Only consulted when no source is given; an empty or whitespace setting falls through to
        // the default address.
        sourceSpec = (Configuration.Get("Externals")["qcomp-source"] as string);
      }
      BenchmarkSetSource source;
      if (string.IsNullOrWhiteSpace(sourceSpec))
      {
        source = new HttpBenchmarkSetSource("http://qcomp.org/benchmarks/");
      }
      else
      {
        if (sourceSpec.StartsWith("http://") || sourceSpec.StartsWith("https://"))
        {
          source = new HttpBenchmarkSetSource(sourceSpec);
        }
        else
        {
          // '/' is accepted in local paths on every platform by converting to the native
          // separator.
          sourceSpec = sourceSpec.Replace('/', Path.DirectorySeparatorChar);
          if (!Path.IsPathFullyQualified(sourceSpec))
          {
            // Relative paths are resolved against the toolset root, not the current directory.
            sourceSpec = Path.Combine(Configuration.RootPath, sourceSpec);
          }
          // A directory is checked first; any existing file is assumed to be a zip archive, and a
          // path that does not exist makes Load return null.
          if (Directory.Exists(sourceSpec))
          {
            source = new DirectoryBenchmarkSetSource(sourceSpec);
          }
          else if (File.Exists(sourceSpec))
          {
            source = new ZipFileBenchmarkSetSource(sourceSpec);
          }
          else
          {
            return null;
          }
        }
      }

      // Second, use the cache if applicable
      if (useCache)
      {
        // Set up the cache path
        if (cachePath == null)
        {
          cachePath = Configuration.Get("Externals")["qcomp-cache-path"] as string;
        }
        if (string.IsNullOrWhiteSpace(cachePath))
        {
          cachePath = Path.Combine(Path.GetTempPath(), "qcomp.org-cache");
        }
        else if (!Path.IsPathFullyQualified(cachePath))
        {
          cachePath = Path.Combine(Configuration.RootPath, cachePath);
        }

        // Empty cache if required
        if (refreshCache)
        {
          try
          {
            // Deletion removes the whole cache directory; a missing directory counts as already
            // refreshed.
            Directory.Delete(cachePath, true);
          }
          catch (DirectoryNotFoundException)
          {
            // Ignore
          }
          catch
          {
            // Any other deletion failure aborts, since stale entries could otherwise be served as
            // fresh.
            return null;
          }
        }

        try
        {
          // Creating an existing directory does nothing, so this also succeeds when the cache is
          // already present.
          Directory.CreateDirectory(cachePath);
        }
        catch
        {
          if (refreshCache)
          {
            // If the cache was supposed to be refreshed, but the cache path could not be created,
            // then we effectively failed to refresh the cache.
            //
            // Thus, abort, lest we create the impression that we refreshed the cache.
            return null;
          }
          // Turn off caching if cache path creation failed.
          cachePath = null;
        }

        if (cachePath != null)
        {
          // The cache wraps the chosen source, so all later loads, including the index below, go
          // through it.
          source = new CachedBenchmarkSetSource(source, cachePath);
        }
      }

      // Finally, create the benchmark set
      var paths = JsonDeserializer.Deserialize<BenchmarkPath[]>(await source.LoadString("index.json"), null, "index.json");
      return new BenchmarkSet(source, paths);
    }

    /// <summary>
    /// Gets a benchmark given its short name.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="shortNameOrUrl"/> is <c>null</c>.</exception>
    /// <returns>The benchmark, or <c>null</c> if no such benchmark exists.</returns>
    public async Task<Benchmark> GetBenchmark(string shortNameOrUrl)
    {
      if (shortNameOrUrl == null)
      {
        throw new ArgumentNullException(nameof(shortNameOrUrl));
      }
      if (shortNameOrUrl.StartsWith("qcomp://"))
      {
        shortNameOrUrl = shortNameOrUrl.Substring("qcomp://".Length);
      }
      if (!this.paths.ContainsKey(shortNameOrUrl))
      {
        return null;
      }
      bool loadIt;
      lock (this.benchmarks)
      {
        // The check and the load are not one atomic step, so two concurrent calls may both load
        // the benchmark; the later result replaces the earlier one.
        loadIt = !this.benchmarks.ContainsKey(shortNameOrUrl);
      }
      if (loadIt)
      {
        // Not yet loaded.
        await this.LoadOne(shortNameOrUrl, this.paths[shortNameOrUrl]);
      }
      lock (this.benchmarks)
      {
        // LoadOne has stored the entry unless it threw, in which case this line is not reached.
        return this.benchmarks[shortNameOrUrl];
      }
    }

    /// <summary>
    /// Gets all benchmarks in this set.
    /// </summary>
    /// <returns>The benchmarks in this set.</returns>
    public async Task<Benchmark[]> GetBenchmarks()
    {
      bool loadAll;
      lock (this.benchmarks)
      {
        // Comparing counts works because only keys from paths are ever added to benchmarks.
        loadAll = this.benchmarks.Count != this.paths.Count;
      }
      if (loadAll)
      {
        await this.LoadAll();
      }
      lock (this.benchmarks)
      {
        // Order follows dictionary enumeration, not the order of the index.
        return this.benchmarks.Select(kvp => kvp.Value).ToArray();
      }
    }

    /// <summary>
    /// Checks if the given URL is a QComp benchmark set URL.
    /// </summary>
    public static bool IsBenchmarkSetUrl(string url)
    {
      if (url == null || !url.StartsWith("qcomp://"))
      {
        return false;
      }
      foreach (var c in url.Substring("qcomp://".Length))
      {
        if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '-' || c == '_'))
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Loads each benchmark in this set.
    /// </summary>
    private async Task LoadAll()
    {
      // The batch keeps one client or archive open across all parallel loads instead of opening
      // one per file.
      using (this.source.StartBatch())
      {
        // All benchmarks load concurrently; one failure faults the whole task, while those that
        // loaded stay stored.
        await Task.WhenAll(this.paths.Select(
          async kvp =>
          {
            bool loadIt;
            lock (this.benchmarks)
            {
              loadIt = !this.benchmarks.ContainsKey(kvp.Key);
            }
            if (loadIt)
            {
              await this.LoadOne(kvp.Key, kvp.Value);
            }
          }));
      }
    }

    private async Task LoadOne(string shortName, string path)
    {
      // The "url" and "benchmark-set" context values are read by the Benchmark constructor; the
      // last argument names the file in error locations.
      var benchmark = JsonDeserializer.Deserialize<Benchmark>(await source.LoadString(path + "index.json"), new Dictionary<string, object>() { { "url", path }, { "benchmark-set", this } }, shortName + "/index.json");
      lock (this.benchmarks)
      {
        this.benchmarks[shortName] = benchmark;
      }
    }

    /// <summary>
    /// Gets the source from which this benchmark set has been loaded,
    /// which is either an HTTP URL, a path to a directory, or a path to a ZIP file.
    /// </summary>
    public string Source
    {
      get
      {
        return this.source.Source;
      }
    }

    /// <summary>
    /// Gets the path to the cache of this benchmark set, or <c>null</c>
    /// for sets that are not backed by a cache.
    /// </summary>
    public string CachePath
    {
      get
      {
        return (this.source as CachedBenchmarkSetSource)?.CachePath;
      }
    }

    /// <summary>
    /// Gets the benchmark set source of this benchmark set.
    /// </summary>
    internal BenchmarkSetSource SourceObject
    {
      get
      {
        return this.source;
      }
    }

    /// <summary>
    /// The source this benchmark set is loaded from.
    /// </summary>
    private readonly BenchmarkSetSource source;

    /// <summary>
    /// Maps the short name of each benchmark to its relative path.
    /// </summary>
    private readonly Dictionary<string, string> paths;

    /// <summary>
    /// The benchmarks loaded so far, by short name.
    /// </summary>
    private readonly Dictionary<string, Benchmark> benchmarks;
  }
}
