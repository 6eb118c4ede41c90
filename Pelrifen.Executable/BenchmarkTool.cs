/*
 * Describes one benchmark tool read from serialized data: its name, engine, optional notes,
 * executable path, arguments and a set of named regular expressions. Each class reads its keys in
 * the deserializing constructor and writes the same keys back in GetObjectData(ISerializer). The
 * executable path is adjusted for the current platform while it is read. The ContextHandler
 * overload of GetObjectData throws.
 */
using Pelrifen.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pelrifen.Executable
{
    internal sealed class BenchmarkTool : ISerializable
    {
        public sealed class ResultSpecification : ISerializable
        {
            public string Name { get; }
            public Regex GetResultExpression { get; }

            public ResultSpecification(IDeserializer deserializer, Location location)
            {
                Name = deserializer.GetString("name");
                // Multiline lets ^ and $ match at each line. Only the pattern text is written
                // back, so the options are not stored.
                GetResultExpression = new Regex(deserializer.GetString("get"), RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.Multiline);
            }

            public void GetObjectData(ISerializer serializer)
            {
                serializer.AddValue("name", Name);
                serializer.AddValue("get", GetResultExpression.ToString());
            }

            Type ISerializable.SerializationType => null;

            /// <summary>
            /// This path is not supported: any call throws.
            /// </summary>
            object ISerializable.GetObjectData(ContextHandler handler)
            {
                throw new InvalidOperationException();
            }
        }

        public string Name { get; }
        public string Engine { get; }
        public string Notes { get; }
        public string Executable { get; }
        public string[] Arguments { get; }
        public Dictionary<string, ResultSpecification> ResultSpecifications { get; }

        public BenchmarkTool(IDeserializer deserializer, Location location)
        {
            Name = deserializer.GetString("name");
            Engine = deserializer.GetString("engine");
            if (deserializer.HasValue("notes"))
            {
                Notes = deserializer.GetString("notes");
            }
            // On Windows NT "bin/tool[.exe]" becomes "bin/tool.exe", and elsewhere "bin/tool".
            // GetObjectData writes this adjusted path, so the placeholder is not restored.
            Executable = deserializer.GetString("exe").Replace("[.exe]", Environment.OSVersion.Platform == PlatformID.Win32NT ? ".exe" : string.Empty);
            if(Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // Forward slashes become the Windows separator, so the stored path is
                // platform-specific from here on.
                Executable = Executable.Replace('/', Path.DirectorySeparatorChar);
            }
            Arguments = deserializer.GetValue<string[]>("args");
            
            // ToDictionary throws ArgumentException if two specifications share a name.
            ResultSpecifications = deserializer.GetValue<ResultSpecification[]>("results").ToDictionary(rs => rs.Name);
        }

        public void GetObjectData(ISerializer serializer)
        {
            serializer.AddValue("name", Name);
            serializer.AddValue("engine", Engine);
            // Notes are written only when present, matching the HasValue check in the constructor.
            if (Notes != null)
            {
                serializer.AddValue("notes", Notes);
            }
            serializer.AddValue("exe", Executable);
            serializer.AddValue("args", Arguments);
            serializer.AddValue("results", ResultSpecifications.Values.ToArray());
        }

        Type ISerializable.SerializationType => null;

        object ISerializable.GetObjectData(ContextHandler handler)
        {
            throw new InvalidOperationException();
        }

        public string Identifier
        {
            // Empty parts are skipped with their dots. For example, Name "x", Engine "e" and Notes
            // null give "x.e".
            get => Name + (string.IsNullOrEmpty(Engine) ? string.Empty : ("." + Engine)) + (string.IsNullOrEmpty(Notes) ? string.Empty : ("." + Notes));
        }
    }
}
