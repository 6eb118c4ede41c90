using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Pelrifen.QComp
{
  /// <summary>
  /// Represents a source for a benchmark set.
  /// </summary>
  internal abstract class BenchmarkSetSource
  {
    /// <summary>
    /// Constructs a benchmark set source for the given source.
    /// </summary>
    public BenchmarkSetSource(string source)
    {
      if (source == null)
      {
        throw new ArgumentNullException(nameof(source));
      }
      // The string is kept verbatim; HTTP sources append paths to it directly, so a base URL needs
      // its trailing '/'.
      this.Source = source;
    }

    /// <summary>
    /// Loads a text file from this benchmark set.
    /// </summary>
    public abstract Task<string> LoadString(string path);

    /// <summary>
    /// Loads a binary file from this benchmark set.
    /// </summary>
    public abstract Task<byte[]> LoadBytes(string path);

    /// <summary>
    /// Starts a batch of files to load from a remote server.
    /// This is useful for, e.g., an http source, as it allows to re-use the http client.
    /// 
    /// Dispose the result of this method once all operations are done.
    /// </summary>
    public abstract Disposer StartBatch();

    /// <summary>
    /// Gets the source from which this benchmark set was loaded,
    /// which may be a URL, a file, or a directory.
    /// </summary>
    public string Source
    {
      get;
    }
  }
}
