/*
 * Builds an in-memory dynamic assembly and module under a generated name, so callers can emit
 * types into ModuleBuilder. Save does nothing without a path. Given a path, it creates the
 * directory before it calls GetBytes, and GetBytes always throws NotSupportedException.
 */
using System;
using System.IO;
using System.Reflection.Emit;

namespace Pelrifen.Exploration.Compiled;

internal class CompiledAutomata
{
    /// <summary>
    /// Shared by every instance and used only under its own lock, because Random is not
    /// thread-safe.
    /// </summary>
    private static readonly Random random = new();

    public readonly System.Reflection.AssemblyName AssemblyName;
    public readonly AssemblyBuilder AssemblyBuilder;
    public readonly ModuleBuilder ModuleBuilder;

    private readonly string name;

    public CompiledAutomata()
    {
        lock (random)
        {
            // Adding a random number keeps names distinct when two instances are created within
            // the same second.
            name = FormattableString.Invariant($"CompiledAutomata-{DateTime.Now:yyyyMMddHHmmss}-{random.Next()}");
        }

        AssemblyName = new System.Reflection.AssemblyName(name);
        AssemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(AssemblyName, AssemblyBuilderAccess.Run);
        ModuleBuilder = AssemblyBuilder.DefineDynamicModule(name);
    }

    public void Save(string path = null)
    {
        if (path == null)
        {
            return;
        }

        // For a bare file name this is empty, so no directory is created.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        File.WriteAllBytes(path, GetBytes());
    }

    /// <summary>
    /// The assembly is built to run in this process; .NET cannot write such an assembly out
    /// (Lokad.ILPack, which did, is not available).
    /// </summary>
    public byte[] GetBytes()
    {
        throw new NotSupportedException("Compiled models cannot be saved: the compiled assembly " + name + " exists only in this process.");
    }
}
