using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace Pelrifen.QComp
{
	/// <summary>
	/// Abstract base class for objects that contain a <see href="http://qcomp.org/benchmarks/">Quantitative Verification Benchmark Set</see>.
	/// </summary>
	internal abstract class BenchmarkSetSource : IDisposable
	{
		/// <summary>
		/// Gets the path of the data source.
		/// </summary>
		public string Source { get; }

		/// <summary>
		/// Constructs a new instance of the <see cref="BenchmarkSetSource"/> class.
		/// </summary>
		/// <param name="source">The path to the data source appropriate for this specific object.</param>
		public BenchmarkSetSource(string source)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			Source = source;
		}

		/// <summary>
		/// Reads a text file given its path relative to the root of the benchmark set.
		/// </summary>
		/// <param name="path">The path relative to the root of the benchmark set.</param>
		/// <returns>The contents of the text file.</returns>
		public virtual string ReadFileText(string path)
		{
			// The StreamReader owns the stream and closes it. The encoding defaults to UTF-8
			// unless a byte order mark says otherwise.
			using (var reader = new StreamReader(OpenFile(path)))
				return reader.ReadToEnd();
		}

		/// <summary>
		/// When overridden in a derived class, releases all resources.
		/// </summary>
		public abstract void Dispose();

		/// <summary>
		/// When overridden in a derived class, opens a file from the data source.
		/// </summary>
		/// <param name="path">The path of the file to open, relative to the root of the benchmark source.</param>
		/// <returns>A readable stream that contains the data of the file.</returns>
		public abstract Stream OpenFile(string path);
	}

	/// <summary>
	/// Represents a <see cref="BenchmarkSetSource"/> that reads from a web server.
	/// </summary>
	internal sealed class HttpBenchmarkSetSource : BenchmarkSetSource
	{
		/// <summary>
		/// One client serves every request of this source and is disposed with it.
		/// </summary>
		private HttpClient client = new HttpClient();

		/// <summary>
		/// Constructs a new instance of the <see cref="HttpBenchmarkSetSource"/> class.
		/// </summary>
		/// <param name="url">The URL of the root of the data source.</param>
		public HttpBenchmarkSetSource(string url)
			: base(url[url.Length - 1] != '/' ? url + "/" : url)
		{
		}

		/// <summary>
		/// Releases all resources used by this <see cref="HttpBenchmarkSetSource"/> object.
		/// </summary>
		public override void Dispose()
		{
			// Nulling the client makes a second Dispose do nothing, and makes OpenFile throw
			// ObjectDisposedException afterwards.
			if (client != null)
			{
				client.Dispose();
				client = null!;
			}
		}

		/// <summary>
		/// Opens a file from the data source.
		/// </summary>
		/// <param name="path">The path of the file to open, relative to the root of the benchmark source.</param>
		/// <returns>A readable stream that contains the data of the file.</returns>
		public override Stream OpenFile(string path)
		{
			if (client == null)
				throw new ObjectDisposedException(null);
			// Source always ends in a slash, because the constructor adds one, so a root ending in
			// "benchmarks/" plus "index.json" joins correctly.
			var request = new HttpRequestMessage(HttpMethod.Get, Source + path);
			// Send reads the whole response body into memory by default before returning.
			return client.Send(request).EnsureSuccessStatusCode().Content.ReadAsStream();
		}
	}

	/// <summary>
	/// A <see cref="BenchmarkSetSource"/> that reads from a directory in the file system.
	/// </summary>
	internal sealed class DirectoryBenchmarkSetSource : BenchmarkSetSource
	{
		/// <summary>
		/// Constructs a new instance of the <see cref="DirectoryBenchmarkSetSource"/> class.
		/// </summary>
		/// <param name="directory">The directory where the benchmark source is stored.</param>
		public DirectoryBenchmarkSetSource(string directory)
			: base(directory)
		{
		}

		/// <summary>
		/// Releases all resources used by this <see cref="DirectoryBenchmarkSetSource"/> object.
		/// </summary>
		public override void Dispose()
		{
		}

		/// <summary>
		/// Opens a file from the data source.
		/// </summary>
		/// <param name="path">The path of the file to open, relative to the root of the benchmark source.</param>
		/// <returns>A readable stream that contains the data of the file.</returns>
		public override Stream OpenFile(string path)
		{
			// Forward slashes in set-relative paths become the platform separator. FileShare.Read
			// lets other readers open the same file at the same time.
			return File.Open(Path.Combine(Source, path.Replace('/', Path.DirectorySeparatorChar)), FileMode.Open, FileAccess.Read, FileShare.Read);
		}
	}

	/// <summary>
	/// Represents a <see cref="BenchmarkSetSource"/> that reads from a Zip file.
	/// </summary>
	internal sealed class ZipFileBenchmarkSetSource : BenchmarkSetSource
	{
		private ZipArchive zipArchive;

		/// <summary>
		/// Constructs a new instance of the <see cref="ZipFileBenchmarkSetSource"/> class.
		/// </summary>
		/// <param name="file">The Zip file.</param>
		public ZipFileBenchmarkSetSource(string file)
			: base(file)
		{
			// The archive stays open until Dispose, because entry streams are opened from it on
			// demand.
			zipArchive = ZipFile.OpenRead(Source);
		}

		/// <summary>
		/// Releases all resources.
		/// </summary>
		public override void Dispose()
		{
			if (zipArchive != null)
			{
				zipArchive.Dispose();
				zipArchive = null!;
			}
		}

		/// <summary>
		/// Opens a file from the data source.
		/// </summary>
		/// <param name="path">The path of the file to open, relative to the root of the benchmark source.</param>
		/// <returns>A readable stream that contains the data of the file.</returns>
		public override Stream OpenFile(string path)
		{
			// The entry is looked up with the path exactly as given, forward slashes included.
			return zipArchive.GetEntry(path).Open();
		}
	}
}
