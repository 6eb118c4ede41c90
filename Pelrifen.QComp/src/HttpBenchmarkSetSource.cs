using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Pelrifen.QComp
{
  /// <summary>
  /// An benchmark set source backed by an HTTP server.
  /// </summary>
  internal sealed class HttpBenchmarkSetSource
    : BenchmarkSetSource
  {
    public HttpBenchmarkSetSource(string url) : base(url)
    {
    }

    public override Disposer StartBatch()
    {
      lock (this.clientLock)
      {
        // The first user creates the client and the last one disposes it, so one client is shared
        // across a batch.
        if (this.clientUserCount == 0)
        {
          this.client = new HttpClient();
        }
        this.clientUserCount++;
      }
      return new Disposer(
        () =>
        {
          lock (this.clientLock)
          {
            this.clientUserCount--;
            if (this.clientUserCount == 0)
            {
              this.client.Dispose();
              this.client = null;
            }
          }
        });
    }

    public override async Task<string> LoadString(string path)
    {
      return await this.Load(path, (c, url) => c.GetStringAsync(url));
    }

    public override async Task<byte[]> LoadBytes(string path)
    {
      return await this.Load(path, (c, url) => c.GetByteArrayAsync(url));
    }

    private async Task<T> Load<T>(string path, Func<HttpClient, string, Task<T>> getHttp)
    {
      using (this.StartBatch())
      {
        // Load holds its own batch, so the client exists for this request even outside any
        // caller's batch. Source must end in '/' for the concatenation to form a valid URL.
        return await getHttp(this.client, this.Source + path);
      }
    }

    /// <summary>
    /// Lock that guards <see cref="clientUserCount"/>.
    /// </summary>
    private readonly object clientLock = new object();

    /// <summary>
    /// Takes care of managing the lifetime of <see cref="client"/>.
    /// </summary>
    private HttpClient client = null;

    /// <summary>
    /// The number of users of <see cref="client"/>.
    /// </summary>
    private int clientUserCount = 0;
  }
}
