using System;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrifen.QComp
{
  /// <summary>
  /// A benchmark set source backed by a benchmark set zip file as available on qcomp.org.
  /// </summary>
  internal sealed class ZipFileBenchmarkSetSource
    : BenchmarkSetSource
  {
    public ZipFileBenchmarkSetSource(string file) : base(file)
    {
    }

    public override Disposer StartBatch()
    {
      lock (this.zipArchiveLock)
      {
        if (this.zipArchiveUserCount == 0)
        {
          // The archive is opened for the first user and closed when the count returns to zero, as
          // with the HTTP client.
          this.zipArchive = ZipFile.OpenRead(this.Source);
        }
        this.zipArchiveUserCount++;
      }
      return new Disposer(
        () =>
        {
          lock (this.zipArchiveLock)
          {
            this.zipArchiveUserCount--;
            if (this.zipArchiveUserCount == 0)
            {
              this.zipArchive.Dispose();
              this.zipArchive = null;
            }
          }
        });
    }

    public override async Task<string> LoadString(string path)
    {
      // Bytes are decoded as UTF-8 regardless of any byte order mark or declared encoding.
      return System.Text.Encoding.UTF8.GetString(await this.LoadBytes(path).ConfigureAwait(false));
    }

    public override async Task<byte[]> LoadBytes(string path)
    {
      using (this.StartBatch())
      {
        // Entries of one ZipArchive are not read concurrently, so reads are serialized by this
        // semaphore.
        await this.zipArchiveAccessLock.WaitAsync().ConfigureAwait(false);
        try
        {
          // Entry names are matched with '/' separators as given; a missing entry returns null and
          // the next line throws.
          var zae = this.zipArchive.GetEntry(path);
          var bytes = new byte[zae.Length];
          var read = 0;
          var entryStream = zae.Open();
          await using (entryStream.ConfigureAwait(false))
          {
            while (read < bytes.Length)
            {
              // ReadAsync may return fewer bytes than asked, hence the loop; an entry shorter than
              // its stated length would make it spin on zero-byte reads.
              read += await entryStream.ReadAsync(bytes, read, bytes.Length - read).ConfigureAwait(false);
            }
          }
          return bytes;
        }
        finally
        {
          this.zipArchiveAccessLock.Release();
        }
      }
    }

    /// <summary>
    /// The ZIP file backing this source.
    /// </summary>
    private ZipArchive zipArchive;

    /// <summary>
    /// The number of users of <see cref="zipArchive"/>, taking care of when to close and dispose the archive.
    /// </summary>
    private int zipArchiveUserCount;

    /// <summary>
    /// Guards the access to <see cref="zipArchive"/>.
    /// </summary>
    private readonly SemaphoreSlim zipArchiveAccessLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Guards the access to <see cref="zipArchive"/> and <see cref="zipArchiveUserCount"/>.
    /// </summary>
    private readonly object zipArchiveLock = new object();
  }
}
