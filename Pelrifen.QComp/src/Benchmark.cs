using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Pelrifen.Serialization;

namespace Pelrifen.QComp
{
	/// <summary>
	/// Describes a benchmark of the Quantitative Verification Competition.
	/// </summary>
	public sealed class Benchmark : ISerializable
	{
		/// <summary>
		/// Gets the benchmark collection that this benchmark belongs to.
		/// </summary>
		public BenchmarkSet BenchmarkSet { get; }

		/// <summary>
		/// Gets the benchmark set URL of the benchmark.
		/// </summary>
		private readonly string url;

		/// <summary>
		/// Gets the name of the benchmark.
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// Gets the short, overall unique identifier of the benchmark (lowercase ASCII string).
		/// </summary>
		public string ShortName { get; }

		/// <summary>
		/// Gets the type of the benchmark.
		/// </summary>
		public BenchmarkType Type { get; }

		/// <summary>
		/// Gets the original (not same as type) specification formalism, if specified.
		/// </summary>
		public string OriginalFormalism { get; }

		/// <summary>
		/// Gets the version number of the benchmark.
		/// </summary>
		public int Version { get; }

		/// <summary>
		/// Gets the date of the last benchmark bundle update.
		/// </summary>
		public DateTime Date { get; }

		/// <summary>
		/// Gets the properties of this benchmark.
		/// </summary>
		public Property[] Properties { get; }

		/// <summary>
		/// Gets the configurable parameters.
		/// </summary>
		public Parameter[] Parameters { get; }

		/// <summary>
		/// Gets the files describing instances of this benchmark.
		/// </summary>
		public File[] Files { get; }

		/// <summary>
		/// Constructs a new instance of the <see cref="Benchmark"/> class.
		/// </summary>
		/// <param name="deserializer">The deserializer.</param>
		/// <param name="location">The location of the deserialized object.</param>
		public Benchmark(IDeserializer deserializer, Location location)
		{
			// The url and benchmark-set context values are supplied by BenchmarkSet.LoadOne. url
			// is the benchmark's folder, ending in a slash, and File.Get prefixes it to each file
			// name.
			url = (string)deserializer.GetContextValue("url");
			BenchmarkSet = (BenchmarkSet)deserializer.GetContextValue("benchmark-set");
			Name = deserializer.GetNonEmptyString("name");
			ShortName = deserializer.GetNonEmptyString("short");
			var typeName = deserializer.GetNonEmptyString("type");
			// Type names are matched exactly and in lowercase, so "DTMC" fails. Keep this table in
			// step with the one in GetObjectData so that a written benchmark reads back.
			Type = typeName switch
			{
				"dtmc" => BenchmarkType.Dtmc,
				"ctmc" => BenchmarkType.Ctmc,
				"mdp" => BenchmarkType.Mdp,
				"ma" => BenchmarkType.Ma,
				"pta" => BenchmarkType.Pta,
				_ => throw new SerializationException($"Invalid benchmark type \"{typeName}\".", deserializer.GetValueLocation("type")),
			};
			OriginalFormalism = deserializer.HasValue("original") ? deserializer.GetNonEmptyString("original") : null;
			Version = deserializer.GetInt32("version");
			// Zero and negative versions are rejected, so a loaded benchmark always has a version
			// of at least 1.
			if (Version <= 0)
				throw new SerializationException("The version of a benchmark must be a positive number.", deserializer.GetValueLocation("version"));
			// Only the exact yyyy-MM-dd form is accepted. A one-digit month or day, or a trailing
			// time, fails.
			if (!DateTime.TryParseExact(deserializer.GetNonEmptyString("date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date))
				throw new SerializationException("The date of a benchmark must be of the form YYYY-MM-DD.", deserializer.GetValueLocation("date"));
			Date = date;
			Properties = deserializer.GetNonNullValue<Property[]>("properties");
			// Parameters must be read before Files, because each ParameterValue inside a file
			// looks up its parameter by name in this array. A missing parameters key yields an
			// empty array, not null.
			Parameters = deserializer.HasValue("parameters") ? deserializer.GetNonNullValue<Parameter[]>("parameters") : Array.Empty<Parameter>();
			// The benchmark is pushed as context only while the files are read, so the File and
			// ParameterValue constructors can reach it. It is popped again when the using block
			// ends.
			using (deserializer.PushContextValue("benchmark", this))
				Files = deserializer.GetNonNullValue<File[]>("files");
		}

		/// <summary>
		/// Writes the same keys the constructor reads. "parameters" is written even when the array
		/// is empty.
		/// </summary>
		public void GetObjectData(ISerializer serializer)
		{
			serializer.AddValue("name", Name);
			serializer.AddValue("short", ShortName);
			// This must stay the inverse of the constructor's mapping. An enum member with no name
			// here throws InvalidOperationException on write.
			var typeName = Type switch
			{
				BenchmarkType.Dtmc => "dtmc",
				BenchmarkType.Ctmc => "ctmc",
				BenchmarkType.Mdp => "mdp",
				BenchmarkType.Ma => "ma",
				BenchmarkType.Pta => "pta",
				_ => throw new InvalidOperationException(),
			};
			serializer.AddValue("type", typeName);
			if (OriginalFormalism != null)
				serializer.AddValue("original", OriginalFormalism);
			serializer.AddValue("version", Version);
			serializer.AddValue("date", Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
			serializer.AddValue("properties", Properties);
			serializer.AddValue("parameters", Parameters);
			serializer.AddValue("files", Files);
		}

		/// <summary>
		/// These types are written through the ISerializer overload. The ContextHandler overload is
		/// not supported.
		/// </summary>
		public Type SerializationType => null;

		public object GetObjectData(ContextHandler handler)
		{
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Checks whether the values of all file-based model parameters are the same in all experiments.
		/// </summary>
		/// <param name="parsedExperiments">The parsed experiments.</param>
		/// <returns><see langword="null"/> if all values are equal, otherwise an error message.</returns>
		/// <exception cref="ArgumentException"><paramref name="parsedExperiments"/> is empty.</exception>
		public string AreFileParameterValuesEqual(Dictionary<string, string>[] parsedExperiments)
		{
			if (parsedExperiments == null)
				throw new ArgumentNullException(nameof(parsedExperiments));
			// An empty array is rejected, even though the loop would have nothing to compare.
			if (parsedExperiments.Length == 0)
				throw new ArgumentException(null, nameof(parsedExperiments));
			// Only file parameters are compared, so open parameters may differ between
			// experiments. Each value is compared with the first experiment's value,
			// case-sensitively, so "true" and "True" count as different here, although GetFile
			// accepts either.
			foreach (var parameter in this.Parameters)
			{
				if (parameter.Kind == ParameterKind.File)
				{
					if (!parsedExperiments[0].ContainsKey(parameter.Name))
						return $"No value specified for file-based model parameter \"{parameter.Name}\".";
					var value = parsedExperiments[0][parameter.Name];
					for (var j = 1; j < parsedExperiments.Length; j++)
					{
						// A key missing from a later experiment counts as a difference. For
						// example, {N=3} followed by {} reports parameter N.
						if (!parsedExperiments[j].ContainsKey(parameter.Name) || parsedExperiments[j][parameter.Name] != value)
							return $"Different values specified for file-based model parameter \"{parameter.Name}\" in different experiments.";
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Removes all file parameter values from the parsed experiments.
		/// </summary>
		/// <param name="parsedExperiments">The parsed experiments.</param>
		/// <exception cref="ArgumentException"><paramref name="parsedExperiments"/> is empty.</exception>
		public void RemoveFileParameterValues(Dictionary<string, string>[] parsedExperiments)
		{
			if (parsedExperiments == null)
				throw new ArgumentNullException(nameof(parsedExperiments));
			// An empty array is rejected here too, even though removing from no experiments would
			// do nothing.
			if (parsedExperiments.Length == 0)
				throw new ArgumentException(null, nameof(parsedExperiments));
			foreach (var parameter in this.Parameters)
			{
				if (parameter.Kind == ParameterKind.File)
				{
					// Dictionary.Remove does nothing for an absent key, so experiments that lack
					// the parameter are left as they are.
					foreach (var experiment in parsedExperiments)
						experiment.Remove(parameter.Name);
				}
			}
		}

		/// <summary>
		/// Gets the benchmark file corresponding to the given file parameter configuration.
		/// </summary>
		/// <param name="parsedExperiments">The preprocessed experiment specification.</param>
		/// <returns>The benchmark file, or <see langword="null"/> if no matching file was found.</returns>
		public File GetFile(Dictionary<string, string> parsedExperiments)
		{
			if (parsedExperiments == null)
				throw new ArgumentNullException(nameof(parsedExperiments));
			// Files are tried in order and the first match wins. A file with no file parameter
			// values matches any input.
			foreach (var file in Files)
			{
				var matches = true;
				foreach (var parameterValue in file.FileParameterValues)
				{
					// A missing value ends the whole search with null, not just the check of this
					// file.
					if (!parsedExperiments.ContainsKey(parameterValue.Parameter.Name))
						return null;
					string valueText;
					// Formats the value as it would appear in experiment text: a bool in
					// lowercase, and numbers in the invariant culture, so 0.5 gives "0.5" and not
					// "0,5".
					if (parameterValue.Value is bool boolValue)
						valueText = boolValue ? "true" : "false";
					else if (parameterValue.Value is IFormattable formattable)
						valueText = formattable.ToString(null, CultureInfo.InvariantCulture);
					else
						valueText = parameterValue.Value.ToString();
					// The comparison is ordinal and ignores case, so "TRUE" matches a boolean
					// true.
					if (!string.Equals(parsedExperiments[parameterValue.Parameter.Name], valueText, StringComparison.OrdinalIgnoreCase))
					{
						matches = false;
						break;
					}
				}
				if (matches)
					return file;
			}
			return null;
		}

		/// <summary>
		/// Describes a benchmark file from the <see href="http://qcomp.org/benchmarks/">Quantitative Verification Benchmark Set</see>.
		/// </summary>
		public sealed class File : ISerializable
		{
			private readonly Benchmark benchmark;

			/// <summary>
			/// Gets the file path.
			/// </summary>
			public string FileName { get; }

			/// <summary>
			/// Gets the (file) parameter values for this file.
			/// </summary>
			public ParameterValue[] FileParameterValues { get; }

			/// <summary>
			/// Gets the configurations of the open parameters for which experiment results are available.
			/// </summary>
			public ParameterConfiguration[] OpenParameterConfigurations { get; }

			/// <summary>
			/// Constructs a new instance of the <see cref="File"/> class.
			/// </summary>
			/// <param name="deserializer">The deserializer.</param>
			/// <param name="location">The location of the deserialized object.</param>
			public File(IDeserializer deserializer, Location location)
			{
				// This requires the "benchmark" context pushed by the Benchmark constructor.
				this.benchmark = (Benchmark)deserializer.GetContextValue("benchmark");
				this.FileName = deserializer.GetNonEmptyString("file");
				// A missing key gives an empty array. GetObjectData then leaves the key out, so
				// absence and emptiness read back the same.
				this.FileParameterValues = deserializer.HasValue("file-parameter-values") ? deserializer.GetNonNullValue<ParameterValue[]>("file-parameter-values") : Array.Empty<ParameterValue>();
				this.OpenParameterConfigurations = deserializer.HasValue("open-parameter-values") ? deserializer.GetNonNullValue<ParameterConfiguration[]>("open-parameter-values") : Array.Empty<ParameterConfiguration>();
			}

			public void GetObjectData(ISerializer serializer)
			{
				serializer.AddValue("file", FileName);
				if (FileParameterValues.Length != 0)
					serializer.AddValue("file-parameter-values", FileParameterValues);
				if (OpenParameterConfigurations.Length != 0)
					serializer.AddValue("open-parameter-values", OpenParameterConfigurations);
			}

			public Type SerializationType => null;

			public object GetObjectData(ContextHandler handler)
			{
				throw new InvalidOperationException();
			}

			/// <summary>
			/// Gets a stream that contains the contents of the benchmark file.
			/// </summary>
			/// <returns>A stream containing the contents of the benchmark file.</returns>
			public Stream Get()
			{
				// benchmark.url ends in a slash, so "dtmc/example/" + "model.jani" gives the path
				// from the set root. LoadOne builds the same string when preloading, so both use
				// the same cache entry.
				Stream fileStream = new MemoryStream(benchmark.BenchmarkSet.SourceObject.LoadBytes(benchmark.url + FileName).GetAwaiter().GetResult());
				// .gz files are decompressed here, after the source and any cache have served the
				// compressed bytes. The GZipStream owns the inner stream and closes it. The suffix
				// check is case-sensitive.
				if (FileName.EndsWith(".gz"))
					fileStream = new GZipStream(fileStream, CompressionMode.Decompress, false);
				return fileStream;
			}
		}

		/// <summary>
		/// Describes a configurable benchmark parameter.
		/// </summary>
		public sealed class Parameter : ISerializable
		{
			/// <summary>
			/// Gets the parameter name.
			/// </summary>
			public string Name { get; }

			/// <summary>
			/// Gets the parameter kind.
			/// </summary>
			public ParameterKind Kind { get; }

			/// <summary>
			/// Gets the parameter description.
			/// </summary>
			public string Description { get; }

			/// <summary>
			/// Gets the parameter value type.
			/// </summary>
			public string Type { get; }

			/// <summary>
			/// Constructs a new instance of the <see cref="Parameter"/> class.
			/// </summary>
			/// <param name="deserializer">The deserializer.</param>
			/// <param name="location">The location of the deserialized object.</param>
			public Parameter(IDeserializer deserializer, Location location)
			{
				Name = deserializer.GetNonEmptyString("name");
				// Any kind other than exactly "file" becomes Open.
				Kind = deserializer.GetNonEmptyString("kind") == "file" ? ParameterKind.File : ParameterKind.Open;
				Description = deserializer.GetNonNullString("description");
				Type = deserializer.GetNonNullString("type");
			}

			public void GetObjectData(ISerializer serializer)
			{
				serializer.AddValue("name", Name);
				serializer.AddValue("kind", Kind == ParameterKind.File ? "file" : "open");
				serializer.AddValue("description", Description);
				serializer.AddValue("type", Type);
			}

			public Type SerializationType => null;

			public object GetObjectData(ContextHandler handler)
			{
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Describes the kind of a parameter.
		/// </summary>
		public enum ParameterKind : byte
		{
			/// <summary>
			/// Indicates an open parameter.
			/// </summary>
			Open = 0,

			/// <summary>
			/// Indicates a file parameter.
			/// </summary>
			File = 1,
		}

		/// <summary>
		/// Describes a configuration of open parameters with associated experimental results.
		/// </summary>
		public sealed class ParameterConfiguration : ISerializable
		{
			/// <summary>
			/// Gets the open parameter values for this configuration.
			/// </summary>
			public ParameterValue[] ParameterValues { get; }

			/// <summary>
			/// Gets the state counts (as reported in QComp result files).
			/// </summary>
			public StateCount[] StateCounts { get; }

			/// <summary>
			/// Gets the reference results.
			/// </summary>
			public ReferenceResult[] ReferenceResults { get; }

			/// <summary>
			/// Constructs a new instance of the <see cref="ParameterConfiguration"/> class.
			/// </summary>
			/// <param name="deserializer">The deserializer.</param>
			/// <param name="location">The location of the deserialized object.</param>
			public ParameterConfiguration(IDeserializer deserializer, Location location)
			{
				// Absent keys give empty arrays, and GetObjectData omits empty arrays again, so
				// absence and emptiness read back the same.
				ParameterValues = deserializer.HasValue("values") ? deserializer.GetNonNullValue<ParameterValue[]>("values") : Array.Empty<ParameterValue>();
				StateCounts = deserializer.HasValue("states") ? deserializer.GetNonNullValue<StateCount[]>("states") : Array.Empty<StateCount>();
				ReferenceResults = deserializer.HasValue("results") ? deserializer.GetNonNullValue<ReferenceResult[]>("results") : Array.Empty<ReferenceResult>();
			}

			public void GetObjectData(ISerializer serializer)
			{
				if (ParameterValues.Length != 0)
					serializer.AddValue("values", this.ParameterValues);
				if (StateCounts.Length != 0)
					serializer.AddValue("states", this.StateCounts);
				if (ReferenceResults.Length != 0)
					serializer.AddValue("results", this.ReferenceResults);
			}

			public Type SerializationType => null;

			public object GetObjectData(ContextHandler handler)
			{
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Describes a parameter value.
		/// </summary>
		public sealed class ParameterValue : ISerializable
		{
			/// <summary>
			/// Gets the parameter.
			/// </summary>
			public Parameter Parameter { get; }

			/// <summary>
			/// Gets the value of this parameter.
			/// </summary>
			public object Value { get; }

			/// <summary>
			/// Constructs a new instance of the <see cref="ParameterValue"/> class.
			/// </summary>
			/// <param name="deserializer">The deserializer.</param>
			/// <param name="location">The location of the deserialized object.</param>
			public ParameterValue(IDeserializer deserializer, Location location)
			{
				var paramName = deserializer.GetNonEmptyString("name");
				// The parameter is matched by exact name among the enclosing benchmark's
				// Parameters. An unknown name fails, and the error is located at the "parameters"
				// key.
				Parameter = ((Benchmark)deserializer.GetContextValue("benchmark")).Parameters.FirstOrDefault(p => p.Name == paramName) ?? throw new SerializationException($"There is no parameter named \"{paramName}\".", deserializer.GetValueLocation("parameters"));
				// The value keeps whatever type the deserializer produced. GetFile turns it into
				// text for matching.
				Value = deserializer.GetNonNullValue("value");
			}

			public void GetObjectData(ISerializer serializer)
			{
				serializer.AddValue("name", Parameter.Name);
				serializer.AddValue("value", Value);
			}

			public Type SerializationType => null;

			public object GetObjectData(ContextHandler handler)
			{
				throw new InvalidOperationException();
			}
		}
	}
}
