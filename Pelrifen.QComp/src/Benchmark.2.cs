using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;

using Pelrifen.Serialization;

namespace Pelrifen.QComp
{
  /// <summary>
  /// Represents a benchmark in QComp.
  /// </summary>
  public sealed class Benchmark : ISerializable
  {
    /// <summary>
    /// Represents a kind of a model parameter.
    /// </summary>
    public enum ParameterKind
      : byte
    {
      /// <summary>
      /// Unconstrained free parameter
      /// </summary>
      Open,

      /// <summary>
      /// Parameter that directly affects the model file and thus subordinates any files.
      /// </summary>
      File
    }

    /// <summary>
    /// Represents a single file belonging to this benchmark.
    /// </summary>
    public sealed class File
      : ISerializable
    {
      /// <summary>
      /// Constructs a benchmark file from a deserializer.
      /// </summary>
      /// <exception cref="SerializationException">The deserialized data is incorrect.</exception>
      /// <exception cref="SyntaxException">The deserialized data is incorrect.</exception>
      public File(IDeserializer deserializer, Location location)
      {
        // The owning benchmark is taken from the context pushed by the Benchmark constructor while
        // it reads "files"; outside that context this value is not set.
        this.benchmark = (Benchmark)deserializer.GetContextValue("benchmark");
        this.FileName = deserializer.GetNonEmptyString("file");
        // A missing list becomes an empty array, so FileParameterValues is never null and a file
        // without values matches any experiment in GetFile.
        this.FileParameterValues =
          deserializer.HasValue("file-parameter-values")
            ? deserializer.GetNonNullValue<ParameterValue[]>("file-parameter-values")
            : new ParameterValue[] { };
      }

      /// <summary>
      /// Writes data about this file into a serializer.
      /// </summary>
      public void GetObjectData(ISerializer serializer)
      {
        serializer.AddValue("file", this.FileName);
        // An empty list is omitted so that writing and reading back yields the same empty array
        // the constructor would create.
        if (this.FileParameterValues.Length > 0)
        {
          serializer.AddValue("file-parameter-values", this.FileParameterValues);
        }
      }

      /// <summary>
      /// Gets <c>null</c>, since this class is deserialized directly.
      /// </summary>
      public Type SerializationType
      {
        get
        {
          return null;
        }
      }

      /// <summary>
      /// Not implemented, since this class is deserialized directly.
      /// </summary>
      public object GetObjectData(ContextHandler handler)
      {
        throw new InvalidOperationException();
      }

      /// <summary>
      /// Gets a stream with the actual script for this benchmark file.
      /// </summary>
      public Stream Get()
      {
        // This client is created and disposed without being used; the bytes come from the
        // benchmark set source.
        using var httpClient = new HttpClient();
        // The benchmark url ends in '/', so a url of "ab/" and file name "m.jani" give
        // "ab/m.jani". The call blocks until the load completes.
        var responseData = this.benchmark.BenchmarkSet.SourceObject.LoadBytes(this.benchmark.url + this.FileName).GetAwaiter().GetResult();
        return new MemoryStream(responseData);
      }

      /// <summary>
      /// Gets the name of the file.
      /// </summary>
      public string FileName
      {
        get;
      }

      /// <summary>
      /// Gets a list of values for this file's subordinating model parameters.
      /// </summary>
      public ParameterValue[] FileParameterValues
      {
        get;
      }

      /// <summary>
      /// The benchmark this file belongs to.
      /// </summary>
      private readonly Benchmark benchmark;
    }

    /// <summary>
    /// Represents a model parameter.
    /// </summary>
    public sealed class Parameter
      : ISerializable
    {
      /// <summary>
      /// Constructs a model parameter from a deserializer.
      /// </summary>
      /// <exception cref="SerializationException">The deserialized data is incorrect.</exception>
      /// <exception cref="SyntaxException">The deserialized data is incorrect.</exception>
      public Parameter(IDeserializer deserializer, Location location)
      {
        this.Name = deserializer.GetNonEmptyString("name");
        // Any kind string other than "file" is read as Open, so unknown kinds are accepted
        // silently.
        this.Kind = deserializer.GetNonEmptyString("kind") == "file" ? ParameterKind.File : ParameterKind.Open;
        this.Description = deserializer.GetNonNullString("description");
        this.Type = deserializer.GetNonNullString("type");
      }

      /// <summary>
      /// Writes data about this model parameter into a serializer.
      /// </summary>
      public void GetObjectData(ISerializer serializer)
      {
        serializer.AddValue("name", this.Name);
        serializer.AddValue("kind", this.Kind == ParameterKind.File ? "file" : "open");
        serializer.AddValue("description", this.Description);
        serializer.AddValue("type", this.Type);
      }

      /// <summary>
      /// Gets <c>null</c>, since this class is deserialized directly.
      /// </summary>
      public Type SerializationType
      {
        get
        {
          return null;
        }
      }

      /// <summary>
      /// Not implemented, since this class is deserialized directly.
      /// </summary>
      public object GetObjectData(ContextHandler handler)
      {
        throw new InvalidOperationException();
      }

      /// <summary>
      /// Gets the name of the model parameter.
      /// </summary>
      public string Name
      {
        get;
      }

      /// <summary>
      /// Gets the kind of the model parameter, which is either open or file-based.
      /// </summary>
      public ParameterKind Kind
      {
        get;
      }

      /// <summary>
      /// Gets a description of the semantics of this model parameter.
      /// </summary>
      public string Description
      {
        get;
      }

      /// <summary>
      /// Gets a description of the type and range of values for the model parameter.
      /// </summary>
      public string Type
      {
        get;
      }
    }

    /// <summary>
    /// Represents a combination of a model parameter with a value for that model parameter.
    /// </summary>
    public sealed class ParameterValue
      : ISerializable
    {
      /// <summary>
      /// Constructs a parameter value from a deserializer.
      /// </summary>
      /// <exception cref="SerializationException">The deserialized data is incorrect.</exception>
      /// <exception cref="SyntaxException">The deserialized data is incorrect.</exception>
      public ParameterValue(IDeserializer deserializer, Location location)
      {
        {
          var paramName = deserializer.GetNonEmptyString("name");
          // Requires the "benchmark" context value and that the benchmark's Parameters are already
          // read, which is why the Benchmark constructor reads "parameters" before "files".
          this.Parameter = ((Benchmark)deserializer.GetContextValue("benchmark")).Parameters.FirstOrDefault(p => p.Name == paramName);
          if (this.Parameter == null)
          {
            // The error points at the "parameters" location of the current object rather than at
            // "name".
            throw new SerializationException("There is no parameter named \"" + paramName + "\".", deserializer.GetValueLocation("parameters"));
          }
        }
        // The value keeps whatever type the deserializer produced; GetFile converts it to a string
        // before comparing.
        this.Value = deserializer.GetNonNullValue("value");
      }

      /// <summary>
      /// Writes data about this parameter value into a serializer.
      /// </summary>
      public void GetObjectData(ISerializer serializer)
      {
        serializer.AddValue("name", this.Parameter.Name);
        serializer.AddValue("value", this.Value);
      }

      /// <summary>
      /// Gets <c>null</c>, since this class is deserialized directly.
      /// </summary>
      public Type SerializationType
      {
        get
        {
          return null;
        }
      }

      /// <summary>
      /// Not implemented, since this class is deserialized directly.
      /// </summary>
      public object GetObjectData(ContextHandler handler)
      {
        throw new InvalidOperationException();
      }

      /// <summary>
      /// Gets the model parameter this value is for.
      /// </summary>
      public Parameter Parameter
      {
        get;
      }

      /// <summary>
      /// Gets the value this object assigns to its model parameter.
      /// </summary>
      public object Value
      {
        get;
      }
    }

    /// <summary>
    /// Gets the <see cref="BenchmarkSet"/> this benchmark belongs to.
    /// </summary>
    public BenchmarkSet BenchmarkSet
    {
      get;
    }

    /// <summary>
    /// Gets the full name of this benchmark.
    /// </summary>
    public string Name
    {
      get;
    }

    /// <summary>
    /// Gets the short name of this benchmark. This is identical to the unique relative path
    /// of this benchmark in the <see cref="BenchmarkSet"/>.
    /// </summary>
    public string ShortName
    {
      get;
    }

    /// <summary>
    /// Gets the type of the stochastic model of this benchmark.
    /// </summary>
    public BenchmarkType Type
    {
      get;
    }

    /// <summary>
    /// Gets the original formalism of this benchmark.
    /// </summary>
    public string OriginalFormalism
    {
      get;
    }

    /// <summary>
    /// Gets the version of this benchmark.
    /// </summary>
    public int Version
    {
      get;
    }

    /// <summary>
    /// Gets the date this benchmark was published.
    /// </summary>
    public DateTime Date
    {
      get;
    }

    /// <summary>
    /// Gets all model parameters for this benchmark.
    /// </summary>
    public Parameter[] Parameters
    {
      get;
    }

    /// <summary>
    /// Gets all files for this benchmark.
    /// </summary>
    public File[] Files
    {
      get;
    }

    /// <summary>
    /// Constructs a benchmark from a deserializer.
    /// </summary>
    /// <exception cref="SerializationException">The deserialized data is incorrect.</exception>
    /// <exception cref="SyntaxException">The deserialized data is incorrect.</exception>
    public Benchmark(IDeserializer deserializer, Location location)
    {
      // The "url" context value is the benchmark's folder path relative to the set root, with a
      // trailing '/', as supplied by BenchmarkSet.LoadOne.
      this.url = (string)deserializer.GetContextValue("url");
      this.BenchmarkSet = (BenchmarkSet)deserializer.GetContextValue("benchmark-set");
      this.Name = deserializer.GetNonEmptyString("name");
      this.ShortName = deserializer.GetNonEmptyString("short");
      var typeName = deserializer.GetNonEmptyString("type");
      // These strings must stay in step with the mapping in GetObjectData so that serialized
      // benchmarks read back to the same type.
      switch (typeName)
      {
        case "dtmc":
          this.Type = BenchmarkType.Dtmc;
          break;
        case "ctmc":
          this.Type = BenchmarkType.Ctmc;
          break;
        case "mdp":
          this.Type = BenchmarkType.Mdp;
          break;
        case "ma":
          this.Type = BenchmarkType.Ma;
          break;
        case "pta":
          this.Type = BenchmarkType.Pta;
          break;
        default:
          throw new SerializationException("Invalid benchmark type \"" + typeName + "\".", deserializer.GetValueLocation("type"));
      }
      this.OriginalFormalism = deserializer.GetNonEmptyString("original");
      this.Version = deserializer.GetInt32("version");
      if (this.Version <= 0)
      {
        throw new SerializationException("The version of a benchmark must be a positive number.", deserializer.GetValueLocation("version"));
      }
      // The exact invariant-culture format rejects dates such as "2019-1-5"; AssumeUniversal
      // treats the date as UTC.
      if (!DateTime.TryParseExact(deserializer.GetNonEmptyString("date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date))
      {
        throw new SerializationException("The date of a benchmark must be of the form YYYY-MM-DD.", deserializer.GetValueLocation("date"));
      }
      this.Date = date;
      // Parameters must be set before the files are read, because each ParameterValue looks its
      // parameter up by name in this array.
      this.Parameters =
        deserializer.HasValue("parameters")
          ? deserializer.GetNonNullValue<Parameter[]>("parameters")
          : new Parameter[] { };
      // The pushed context lets File and ParameterValue constructors reach this benchmark; it is
      // removed again when the using block ends.
      using (deserializer.PushContextValue("benchmark", this))
      {
        this.Files = deserializer.GetNonNullValue<File[]>("files");
      }
    }

    /// <summary>
    /// Writes data about this benchmark into a serializer.
    /// </summary>
    public void GetObjectData(ISerializer serializer)
    {
      serializer.AddValue("name", this.Name);
      serializer.AddValue("short", this.ShortName);
      string type;
      switch (this.Type)
      {
        case BenchmarkType.Dtmc:
          type = "dtmc";
          break;
        case BenchmarkType.Ctmc:
          type = "ctmc";
          break;
        case BenchmarkType.Mdp:
          type = "mdp";
          break;
        case BenchmarkType.Ma:
          type = "ma";
          break;
        case BenchmarkType.Pta:
          type = "pta";
          break;
        default:
          // Only reachable for a BenchmarkType value outside the five named members.
          throw new InvalidOperationException();
      }
      serializer.AddValue("type", type);
      serializer.AddValue("original", this.OriginalFormalism);
      serializer.AddValue("version", this.Version);
      serializer.AddValue("date", this.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
      // Parameters are always written, even when empty, unlike a file's parameter values.
      serializer.AddValue("parameters", this.Parameters);
      serializer.AddValue("files", this.Files);
    }

    /// <summary>
    /// Gets <c>null</c>, since this class is deserialized directly.
    /// </summary>
    public Type SerializationType
    {
      get
      {
        return null;
      }
    }

    /// <summary>
    /// Not implemented, since this class is deserialized directly.
    /// </summary>
    public object GetObjectData(ContextHandler handler)
    {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Checks if the values of the file-based parameters in the given parsed experiments are equal.
    /// </summary>
    /// <param name="parsedExperiments">A list of parsed experiments (such as those returned from StarExec).</param>
    /// <returns>
    /// A string describing the issue if the values of file-based paramters are inequal,
    /// or <c>null</c> if all is well.
    /// </returns>
    public string AreFileParameterValuesEqual(Dictionary<string, string>[] parsedExperiments)
    {
      if (parsedExperiments == null)
      {
        throw new ArgumentNullException(nameof(parsedExperiments));
      }
      if (parsedExperiments.Length == 0)
      {
        // An empty list has no first experiment to compare against.
        throw new ArgumentException();
      }
      foreach (var param in this.Parameters)
      {
        if (param.Kind == Benchmark.ParameterKind.File)
        {
          // The first experiment's value is the reference; every later experiment must have the
          // same key with an identical string, compared ordinally.
          if (!parsedExperiments[0].ContainsKey(param.Name))
          {
            return "No value specified for file-based model parameter \"" + param.Name + "\".";
          }
          var expected = parsedExperiments[0][param.Name];
          for (var i = 1; i < parsedExperiments.Length; i++)
          {
            if (!parsedExperiments[i].ContainsKey(param.Name) ||
                parsedExperiments[i][param.Name] != expected)
            {
              return "Different values specified for file-based model parameter \"" + param.Name + "\" in different experiments.";
            }
          }
        }
      }
      // Also returned when the benchmark has no file-based parameters.
      return null;
    }

    /// <summary>
    /// Removes the value for each file-based parameter from the given parsed experiments.
    /// </summary>
    /// <param name="parsedExperiments">A list of parsed experiments (such as those returned from StarExec).</param>
    public void RemoveFileParameterValues(Dictionary<string, string>[] parsedExperiments)
    {
      if (parsedExperiments == null)
      {
        throw new ArgumentNullException(nameof(parsedExperiments));
      }
      if (parsedExperiments.Length == 0)
      {
        throw new ArgumentException();
      }
      foreach (var param in this.Parameters)
      {
        if (param.Kind == Benchmark.ParameterKind.File)
        {
          foreach (var exp in parsedExperiments)
          {
            // Removing a key that is absent has no effect, so experiments lacking the parameter
            // are left unchanged.
            exp.Remove(param.Name);
          }
        }
      }
    }

    /// <summary>
    /// Gets the file the given dictionary of parsed experiments belongs to.
    /// Requires that <see cref="AreFileParameterValuesEqual(Dictionary{string, string}[])"/> has been run
    /// over the parsed experiments and that <see cref="RemoveFileParameterValues(Dictionary{string, string}[])"/> has been run
    /// over the parsed experiments before calling this method to ensure that the designed file is retrieved.
    /// </summary>
    public File GetFile(Dictionary<string, string> parsedExperiments)
    {
      if (parsedExperiments == null)
      {
        throw new ArgumentNullException(nameof(parsedExperiments));
      }
      // Files are tried in order and the first whose every parameter value matches is returned.
      foreach (var file in this.Files)
      {
        var matches = true;
        foreach (var param in file.FileParameterValues)
        {
          if (!parsedExperiments.ContainsKey(param.Parameter.Name))
          {
            // A missing key ends the whole search with null instead of trying the remaining files.
            return null;
          }
          string value;
          // Booleans are spelled in lower case to match the parsed experiment strings, unlike
          // bool.ToString, which gives "True".
          if (param.Value is bool b)
          {
            value = b ? "true" : "false";
          }
          else if (param.Value is IFormattable f)
          {
            // Numbers are formatted with the invariant culture, so 0.5 becomes "0.5" regardless of
            // the current culture.
            value = f.ToString(null, CultureInfo.InvariantCulture);
          }
          else
          {
            value = param.Value.ToString();
          }
          // Comparison is an exact, case-sensitive string match.
          if (parsedExperiments[param.Parameter.Name] != value)
          {
            matches = false;
            break;
          }
        }
        if (matches)
        {
          return file;
        }
      }
      return null;
    }

    /// <summary>
    /// The URL of this benchmark.
    /// </summary>
    private readonly string url;
  }
}
