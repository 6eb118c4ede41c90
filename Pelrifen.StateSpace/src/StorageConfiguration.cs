/*
 * Describes where, and under which names, files are stored. GetFile surrounds a name with the
 * prefix and suffix inside Folder, so prefix "Partition 1 (Chunk ", name "3" and suffix ").bin"
 * give "Partition 1 (Chunk 3).bin". Compression is passed along unchanged.
 */
using System.IO;

namespace Pelrifen.StateSpace
{
    public sealed class StorageConfiguration
    {
        public DirectoryInfo Folder { get; }

        public string FilePrefix { get; }

        public string FileSuffix { get; }

        public ICompressionAlgorithm Compression { get; }

        public StorageConfiguration(DirectoryInfo folder, string filePrefix, string fileSuffix, ICompressionAlgorithm compression)
        {
            this.Folder = folder;
            this.FilePrefix = filePrefix;
            this.FileSuffix = fileSuffix;
            this.Compression = compression;
        }

        public FileInfo GetFile(string name)
        {
            return new FileInfo(Path.Combine(Folder.FullName, FilePrefix + name + FileSuffix));
        }
    }
}
