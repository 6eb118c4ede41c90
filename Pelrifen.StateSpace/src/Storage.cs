using System;
using System.IO;

using K4os.Compression.LZ4.Streams;

using Pelrifen.Serialization;

namespace Pelrifen.StateSpace {
	internal sealed class Storage {
		private readonly DirectoryInfo folder;
		private readonly Func<Stream, Stream> wrapReadStream;
		private readonly Func<Stream, Stream> wrapWriteStream;

		/// <summary>
		/// Combines the folder with the name as given, without any prefix or suffix.
		/// </summary>
		public FileInfo GetFile(string fileName) {
			return new FileInfo(Path.Combine(this.folder.FullName, fileName));
		}
		
		public Func<Stream, Stream> WrapReadStream => this.wrapReadStream;

		public Func<Stream, Stream> WrapWriteStream => this.wrapWriteStream;
	}

	/// <summary>
	/// The configuration used to represent where and how a partition is stored.
	/// </summary>
	public sealed class StorageConfiguration {
		/// <summary>
		///  Gets the folder in which the storage is located.
		/// </summary>
		public DirectoryInfo Folder { get; }

		/// <summary>
		/// Gets the prefix that is prepended to all files.
		/// </summary>
		public string FilePrefix { get; }

		/// <summary>
		/// Gets the suffix that is appended to all files.
		/// </summary>
		public string FileSuffix { get; }

		/// <summary>
		/// Gets the algorithm used for compression, or null if no compression is used.
		/// </summary>
		public ICompressionAlgorithm Compression { get; }

		/// <summary>
		/// Initializes a new instance of <see cref="StorageConfiguration"/> providing the folder, file prefix 
		/// and file suffix for the storage.
		/// </summary>
		/// <param name="folder">The folder in which the storage is located.</param>
		/// <param name="filePrefix">Prefix for all files used in the storage.</param>
		/// <param name="fileSuffix">Suffix for all files used in the storage.</param>
		/// <param name="compression">Algorithm to be used for compression, or null if no compression should be used.</param>
		public StorageConfiguration(DirectoryInfo folder, string filePrefix, string fileSuffix, ICompressionAlgorithm compression) {
			this.Folder = folder;
			this.FilePrefix = filePrefix;
			this.FileSuffix = fileSuffix;
			this.Compression = compression;
		}

		/// <summary>
		/// Computes the <see cref="FileInfo"/> for a file given the storage's folder, the file prefix, a file-
		/// specific name, and the file suffix.
		/// </summary>
		public FileInfo GetFile(string name) {
			// With prefix "Partition 3 (Chunk ", name "7" and suffix ").bin", this yields
			// "Partition 3 (Chunk 7).bin" inside Folder.
			return new FileInfo(Path.Combine(this.Folder.FullName, this.FilePrefix + name + this.FileSuffix));
		}
	}
}
