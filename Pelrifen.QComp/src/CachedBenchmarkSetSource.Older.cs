using System;
using System.IO;

namespace Pelrifen.QComp
{
	/// <summary>
	/// Represents a <see cref="BenchmarkSetSource"/> that adds a local cache to another benchmark set source.
	/// </summary>
	internal sealed class CachedBenchmarkSetSource : BenchmarkSetSource
	{
		/// <summary>
		/// The wrapped data source.
		/// </summary>
		private readonly BenchmarkSetSource source;

		/// <summary>
		/// The maximum lifetime of a cache entry in hours.
		/// </summary>
		private readonly int cacheHours;

		/// <summary>
		/// Gets the cache path, or <see langword="null"/> if the cache directory is not available.
		/// </summary>
		public string CachePath { get; }

		/// <summary>
		/// Constructs a new instance of the <see cref="CachedBenchmarkSetSource"/> class.
		/// </summary>
		/// <param name="source">The benchmark set source to be cached.</param>
		/// <param name="cachePath">The path of the cache directory.</param>
		/// <param name="cacheHours">The maximum lifetime of a cache entry in hours.</param>
		public CachedBenchmarkSetSource(BenchmarkSetSource source, string cachePath, int cacheHours = 720)
			: base(source.Source)
		{
			this.source = source ?? throw new ArgumentNullException(nameof(source));
			this.CachePath = cachePath;
			// The default of 720 hours is 30 days.
			this.cacheHours = cacheHours;
		}

		/// <summary>
		/// Releases all resources used by this <see cref="CachedBenchmarkSetSource"/> object.
		/// </summary>
		public override void Dispose()
		{
			source.Dispose();
		}

		/// <summary>
		/// Opens a file from the data source.
		/// </summary>
		/// <param name="path">The path of the file to open, relative to the root of the benchmark source.</param>
		/// <returns>A readable stream that contains the data of the file.</returns>
		public override Stream OpenFile(string path)
		{
			// GetFullPath resolves ".." segments, so the check below sees where the file would
			// really go. A path that would leave the cache directory is not cached.
			var cacheName = CachePath == null ? null : Path.GetFullPath(Path.Combine(CachePath, path.Replace('/', Path.DirectorySeparatorChar)));
			if (cacheName != null && !IsInsideCachePath(cacheName))
				cacheName = null;
			// GetCreationTimeUtc returns a far-past time for a missing file, so a missing entry
			// counts as expired. Age is measured from creation, so an entry is fetched again once
			// cacheHours have passed since it was written.
			if (cacheName == null || File.GetCreationTimeUtc(cacheName) < DateTime.UtcNow - new TimeSpan(cacheHours, 0, 0))
			{
				// Read file from data source
				Stream stream = source.OpenFile(path);
				if (cacheName == null)
					return stream;
				try
				{
					Directory.CreateDirectory(Path.GetDirectoryName(cacheName));
				}
				catch
				{
					return stream;
				}
				try
				{
					// The file is written under a "~" name and moved into place afterwards, so no
					// reader sees a half-written entry. CreateNew fails if another writer holds
					// that name, which sends this call to the fallback.
					using var cacheFile = File.Open(cacheName + "~", FileMode.CreateNew, FileAccess.Write, FileShare.None);
					stream.CopyTo(cacheFile);
				}
				catch
				{
					// The source stream may already be partly consumed, so it is rewound if
					// possible and otherwise fetched again.
					if (stream.CanSeek)
					{
						stream.Seek(0, SeekOrigin.Begin);
						return stream;
					}
					else
					{
						stream.Dispose();
						return source.OpenFile(path);
					}
				}
				stream.Dispose();
				try
				{
					// Overwriting replaces an expired entry.
					File.Move(cacheName + "~", cacheName, true);
				}
				catch
				{
					try
					{
						File.Delete(cacheName + "~");
					}
					catch
					{
					}
					// The copy consumed the source stream, so the file is fetched again.
					return source.OpenFile(path);
				}
			}
			try
			{
				// This is also reached right after a fresh copy, so a successful copy is served
				// from the cache file.
				return File.Open(cacheName, FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			catch
			{
				return source.OpenFile(path);
			}
		}

		/// <summary>
		/// Determines whether a full path lies within the cache directory.
		/// </summary>
		/// <param name="fullPath">The full path to check.</param>
		/// <returns><see langword="true"/> if <paramref name="fullPath"/> is located inside the cache directory.</returns>
		private bool IsInsideCachePath(string fullPath)
		{
			var root = Path.GetFullPath(CachePath);
			if (!Path.EndsInDirectorySeparator(root))
				root += Path.DirectorySeparatorChar;
			// The appended separator keeps a sibling such as "cache2" from passing as inside
			// "cache". The comparison is ordinal and case-sensitive.
			return fullPath.StartsWith(root, StringComparison.Ordinal);
		}
	}
}
