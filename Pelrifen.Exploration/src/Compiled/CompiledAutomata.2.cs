/*
 * Creates a uniquely named in-memory dynamic assembly and module that callers use as targets for
 * emitting types. When asked to be serializable, it also creates a fresh temporary directory and
 * fixes a path for a .dll inside it. Save, ByteCount and WriteBytes work only through that
 * directory and path, and the finalizer removes the directory. With serializable false the
 * directory stays null, so ByteCount reports 0 and WriteBytes throws.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

namespace Pelrifen.Exploration.Compiled
{
    internal class CompiledAutomata
    {
        /// <summary>
        /// One generator is shared by all instances, so name generation from several threads has to
        /// be serialized.
        /// </summary>
        private static Random random = new Random();

        private readonly string name;

        private readonly DirectoryInfo directory;

        public readonly AssemblyName AssemblyName;

        public readonly AssemblyBuilder AssemblyBuilder;

        public readonly ModuleBuilder ModuleBuilder;

        private readonly string assemblyLocation;

        public CompiledAutomata(bool serializable)
        {
            var nameBytes = new byte[8];
            // System.Random is not thread-safe, so the shared instance is locked while it fills
            // the eight name bytes.
            lock (random)
                random.NextBytes(nameBytes);

            // The eight random bytes are read as one UInt64 and printed in invariant decimal,
            // giving names such as "CompiledAutomata" followed by up to 20 digits.
            name = "CompiledAutomata" + BitConverter.ToUInt64(nameBytes, 0).ToString(CultureInfo.InvariantCulture);
            AssemblyName = new AssemblyName(name);

            // Both branches define the assembly with Run access. The only differences are the
            // temporary directory and the file path that the serializable branch sets up.
            if (serializable)
            {
                directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
                assemblyLocation = Path.Combine(directory.FullName, name + ".dll");
                AssemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(AssemblyName, AssemblyBuilderAccess.Run);
                ModuleBuilder = AssemblyBuilder.DefineDynamicModule(name);
            }
            else
            {
                directory = null;
                AssemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(AssemblyName, AssemblyBuilderAccess.Run);
                ModuleBuilder = AssemblyBuilder.DefineDynamicModule(name);
            }
        }

        /// <summary>
        /// Recursively deletes the temporary directory, if there is one. Any exception is
        /// swallowed, because an exception thrown from a finalizer would end the process.
        /// </summary>
        ~CompiledAutomata()
        {
            try { directory?.Delete(true); }
            catch { }
        }

        /// <summary>
        /// DirectoryInfo.Create does nothing if the directory exists, so this only recreates it if
        /// it was removed. It has no effect when the instance is not serializable.
        /// </summary>
        public void Save() => directory?.Create();

        /// <summary>
        /// Reads the length of the file at assemblyLocation. The checked cast throws
        /// OverflowException above int.MaxValue bytes.
        /// </summary>
        public int ByteCount => checked((int)(directory != null ? new FileInfo(assemblyLocation).Length : 0));

        /// <summary>
        /// Copies the file at assemblyLocation into the caller's stream. The stream stays open and
        /// positioned after the copied bytes.
        /// </summary>
        public void WriteBytes(Stream stream)
        {
            // Only serializable instances have a file location, so any other instance throws here.
            if (directory == null)
                throw new InvalidOperationException();
            using (var fileStream = File.Open(assemblyLocation, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                fileStream.CopyTo(stream);
            }
        }
    }
}
