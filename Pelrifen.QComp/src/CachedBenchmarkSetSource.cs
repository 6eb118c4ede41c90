using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace Pelrifen.QComp
{
  /// <summary>
  /// Caches the access to the contents of a backing benchmark set source.
  /// </summary>
  internal sealed class CachedBenchmarkSetSource
    : BenchmarkSetSource
  {
    /// <summary>
    /// Constructs a new instance of <see cref="CachedBenchmarkSetSource"/>.
    /// </summary>
    /// <param name="source">The source to cache.</param>
    /// <param name="cachePath">Path indicating where to cache contents.</param>
    /// <param name="cacheHours">The time in hours for which cache entries remain valid. Defaults to a (non-leap) month.</param>
    public CachedBenchmarkSetSource(BenchmarkSetSource source, string cachePath, int cacheHours = 30 * 24)
      : base(source.Source)
    {
      if (source == null)
      {
        throw new ArgumentNullException(nameof(source));
      }
      if (cachePath == null)
      {
        throw new ArgumentNullException(nameof(cachePath));
      }
      this.source = source;
      this.CachePath = cachePath;
      this.cacheHours = cacheHours;
    }

    /// <summary>
    /// Starts a batch of requests, if this is supported by the backing <see cref="source"/>.
    /// </summary>
    public override Disposer StartBatch()
    {
      return this.source.StartBatch();
    }

    /// <summary>
    /// Loads a class <c>T</c> from the cache, if possible, or from the backing source.
    /// </summary>
    /// <typeparam name="T">The type to load.</typeparam>
    /// <param name="path">The path to the content to load.</param>
    /// <param name="readFile">A function to read <c>T</c> from a file.</param>
    /// <param name="writeFile">A function to write <c>T</c> into a file.</param>
    /// <param name="loadFromSource">A function to read <c>T</c> from the backing source.</param>
    /// <returns>The loaded content.</returns>
    private async Task<T> Load<T>(string path, Func<string, Task<T>> readFile, Func<string, T, Task> writeFile, Func<string, Task<T>> loadFromSource)
    {
      // GetCacheFilePath yields null for paths escaping the cache directory, which then bypass the
      // cache entirely.
      var fsPath = (this.CachePath == null) ? null : this.GetCacheFilePath(path);
      if (fsPath != null)
      {
        await this.cacheLock.WaitAsync().ConfigureAwait(false);
        try
        {
          // Freshness uses creation time: with the default 720 hours an entry created 31 days ago
          // is reloaded. Replacing a file may keep the older creation time on some file systems.
          if (fsPath != null && File.Exists(fsPath) && File.GetCreationTimeUtc(fsPath) >= DateTime.UtcNow - new TimeSpan(this.cacheHours, 0, 0))
          {
            return await readFile(fsPath).ConfigureAwait(false);
          }
        }
        catch
        {
          // A failed cache read disables writing for this request too; the content is then fetched
          // from the source.
          fsPath = null;
        }
        finally
        {
          this.cacheLock.Release();
        }
      }
      // Loading from the source happens outside the lock so slow downloads do not block other
      // cache reads.
      var response = await loadFromSource(path).ConfigureAwait(false);
      if (fsPath != null)
      {
        await this.cacheLock.WaitAsync().ConfigureAwait(false);
        try
        {
          Directory.CreateDirectory(Path.GetDirectoryName(fsPath));
          // Content is written to a "~" file first so a failed write never leaves a truncated
          // entry under the real name.
          await writeFile(fsPath + "~", response).ConfigureAwait(false);
          if (File.Exists(fsPath))
          {
            // File.Replace needs an existing target, hence the separate Move branch for new
            // entries.
            File.Replace(fsPath + "~", fsPath, fsPath + ".bak");
            File.Delete(fsPath + ".bak");
          }
          else
          {
            File.Move(fsPath + "~", fsPath);
          }
        }
        catch
        {
          // Ignore cache update failure
        }
        finally
        {
          this.cacheLock.Release();
        }
      }
      return response;
    }

    /// <summary>
    /// Maps a benchmark set path to a file below <see cref="CachePath"/>, or returns <c>null</c>
    /// if the path does not denote a location inside the cache directory.
    /// </summary>
    private string GetCacheFilePath(string path)
    {
      var root = Path.GetFullPath(this.CachePath);
      if (!Path.EndsInDirectorySeparator(root))
      {
        root += Path.DirectorySeparatorChar;
      }
      var fullPath = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
      // Resolving ".." first and requiring the root prefix keeps, for example, "../x" from mapping
      // outside the cache.
      return fullPath.StartsWith(root, StringComparison.Ordinal) ? fullPath : null;
    }

    /// <summary>
    /// Loads a text file from the cache or the backing source and updates the cache accordingly.
    /// </summary>
    public override Task<string> LoadString(string path)
    {
      return this.Load(path, fsPath => File.ReadAllTextAsync(fsPath), async (fsPath, response) => await File.WriteAllTextAsync(fsPath, response), p => source.LoadString(p));
    }

    /// <summary>
    /// Loads a binary file from the cache or the backing source and updates the cache accordingly.
    /// </summary>
    public override Task<byte[]> LoadBytes(string path)
    {
      return this.Load(path, fsPath => File.ReadAllBytesAsync(fsPath), async (fsPath, response) => await File.WriteAllBytesAsync(fsPath, response), p => source.LoadBytes(p));
    }

    /// <summary>
    /// Gets the path to the cache backing <see cref="BenchmarkSetSource.Source"/>.
    /// </summary>
    public string CachePath
    {
      get;
    }

    /// <summary>
    /// The original source this is caching.
    /// </summary>
    private readonly BenchmarkSetSource source;

    /// <summary>
    /// Used to access the cache in a thread-safe manner.
    /// </summary>
    private readonly SemaphoreSlim cacheLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// The number of hours for which cache entries remain valid.
    /// </summary>
    private readonly int cacheHours;
  }
}
