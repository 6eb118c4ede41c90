/*
 * Resolves file names inside a fixed folder and exposes two read-only delegates that callers can
 * apply to read and write streams.
 */
using System;
using System.IO;

namespace Pelrifen.StateSpace
{
    internal sealed class Storage
    {
        private readonly DirectoryInfo folder;

        public FileInfo GetFile(string fileName)
        {
            return new FileInfo(Path.Combine(folder.FullName, fileName));
        }

        private readonly Func<Stream, Stream> wrapReadStream;

        public Func<Stream, Stream> WrapReadStream
        {
            get { return wrapReadStream; }
        }

        private readonly Func<Stream, Stream> wrapWriteStream;

        public Func<Stream, Stream> WrapWriteStream
        {
            get { return wrapWriteStream; }
        }
    }
}
