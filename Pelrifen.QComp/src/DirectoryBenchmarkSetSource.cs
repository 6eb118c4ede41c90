using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;

namespace Pelrifen.QComp
{
  /// <summary>
  /// A benchmark set source backed by a directory in the local filesystem.
  /// </summary>
  internal sealed class DirectoryBenchmarkSetSource
    : BenchmarkSetSource
  {
    /// <summary>
    /// Constructs a source from the given directory.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="directory"/> is <c>null</c>.</exception>
    public DirectoryBenchmarkSetSource(string directory) : base(directory)
    {
    }

    public override async Task<string> LoadString(string path)
    {
      // No check keeps the combined path inside the directory; a fully qualified path replaces
      // Source in Path.Combine.
      return await File.ReadAllTextAsync(Path.Combine(Source, path.Replace('/', Path.DirectorySeparatorChar)));
    }

    public override async Task<byte[]> LoadBytes(string path)
    {
      return await File.ReadAllBytesAsync(Path.Combine(Source, path.Replace('/', Path.DirectorySeparatorChar)));
    }

    public override Disposer StartBatch()
    {
      // Ignore
      return default(Disposer);
    }
  }
}
