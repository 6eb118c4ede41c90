namespace Pelrifen.Modularity
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using Serialization;

	/// <summary>
	/// Represents the result of the analysis of a model.
	/// </summary>
	public sealed class AnalysisDataSet : ISerializable
	{
		/// <summary>
		/// Exactly one of label and property is set. When property is set, results holds at least
		/// one entry, and results[0] is the primary result.
		/// </summary>
		private readonly string label;
		private readonly string property;
		private readonly List<AnalysisResult> results = new List<AnalysisResult>();
		private readonly List<AnalysisDataSet> dataSets = new List<AnalysisDataSet>();
		
		/// <summary>
		/// Initializes a new instance of the <see cref="AnalysisDataSet"/> class.
		/// </summary>
		/// <param name="property">The name of the property analyzed by the data.</param>
		/// <param name="propertyResult">The primary result for the property.</param>
		/// <param name="results">A list of result values or <c>null</c>.</param>
		/// <param name="dataSets">A list of sub-data sets or <c>null</c>.</param>
		public AnalysisDataSet(
			string property, AnalysisResult propertyResult, IEnumerable<AnalysisResult> results = null,
			IEnumerable<AnalysisDataSet> dataSets = null)
		{
			if (property == null)
			{
				throw new ArgumentNullException(nameof(property));
			}
			if (propertyResult == null)
			{
				throw new ArgumentNullException(nameof(propertyResult));
			}

			this.property = property;
			this.results.Add(propertyResult);
			if (results != null)
			{
				this.results.AddRange(results);
			}
			if (dataSets != null)
			{
				this.dataSets.AddRange(dataSets);
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="AnalysisDataSet"/> class.
		/// </summary>
		/// <param name="label">The label of the data set.</param>
		/// <param name="results">A list of result values or <c>null</c>.</param>
		/// <param name="dataSets">A list of sub-data sets or <c>null</c>.</param>
		public AnalysisDataSet(string label, IEnumerable<AnalysisResult> results = null,
			               IEnumerable<AnalysisDataSet> dataSets = null)
		{
			if (label == null)
			{
				throw new ArgumentNullException(nameof(label));
			}

			this.label = label;
			if (results != null)
			{
				this.results.AddRange(results);
			}
			if (dataSets != null)
			{
				this.dataSets.AddRange(dataSets);
			}
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="AnalysisDataSet"/> class.
		/// </summary>
		/// <param name="deserializer">The serializer to read from.</param>
		/// <param name="location">The location in the source file.</param>
		public AnalysisDataSet(IDeserializer deserializer, Location location)
		{
			// "label" wins over the older "experiment" key, and both win over "property". A
			// labelled set therefore never has a property.
			if (deserializer.HasValue("label"))
			{
				if ((label = deserializer.GetString("label")) == null)
				{
					throw new Serialization.SerializationException();
				}
			}
			else if (deserializer.HasValue("experiment"))
			{
				// For backwards compatibility.
				if ((label = deserializer.GetString("experiment")) == null)
				{
					throw new Serialization.SerializationException();
				}
			}
			else if ((property = deserializer.GetString("property")) == null)
			{
				throw new Serialization.SerializationException();
			}

			if (deserializer.HasValue("results"))
			{
				AnalysisResult[] analysisResults = deserializer.GetValue<AnalysisResult[]>("results");
				// A property set needs a primary result at index 0, so an empty list is rejected
				// only when property is set.
				if (analysisResults == null || (property != null && analysisResults.Length == 0))
				{
					throw new Serialization.SerializationException();
				}
				results.AddRange(analysisResults);
			}
			if (deserializer.HasValue("data-sets"))
			{
				AnalysisDataSet[] analysisDataSets = deserializer.GetValue<AnalysisDataSet[]>("data-sets");
				if (analysisDataSets == null)
				{
					throw new Serialization.SerializationException();
				}
				dataSets.AddRange(analysisDataSets);
			}
		}
		
		/// <summary>
		/// Gets a value indicating how the serialization management system should store this object during
		/// serialization operations.
		/// </summary>
		/// <remarks>This method always return <c>null</c> because serialization is performed manually.</remarks>
		Type Serialization.ISerializable.SerializationType => null;
		
		/// <summary>
		/// Retrieves an object's serializable data.
		/// </summary>
		/// <param name="serializer">The serializer to be used to serialize the object.</param>
		public void GetObjectData(ISerializer serializer)
		{
			// Only one of the two keys is written, matching the order the deserializing
			// constructor reads them in.
			if (label != null)
			{
				serializer.AddValue("label", label);
			}
			else
			{
				serializer.AddValue("property", property);
			}
			if (results.Count != 0)
			{
				serializer.AddValue("results", results);
			}
			if (dataSets.Count != 0)
			{
				serializer.AddValue("data-sets", dataSets);
			}
		}
		
		/// <summary>
		/// Looks up the <see cref="ContextHandler"/> that should be used as a substitute of the current one.
		/// </summary>
		/// <param name="handler">The handler that is looked up.</param>
		/// <returns>The desired instance of the <see cref="ContextHandler"/> interface.</returns>
		/// <remarks>This method is not used because serialization is done manually.</remarks>
		object Serialization.ISerializable.GetObjectData(ContextHandler handler)
		{
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Specifies the position of an added item.
		/// </summary>
		public readonly struct Position
		{
			/// <summary>
			/// 0 (the default) adds at the end of a list, n &gt; 0 inserts at index n - 1, and -1
			/// inserts directly after the primary result of a property data set.
			/// </summary>
			private readonly int value;

			/// <summary>
			/// The item is inserted at the given index of a list, or at its end if the list is shorter.
			/// </summary>
			public Position(int index)
			{
				if (index < 0)
				{
					throw new ArgumentOutOfRangeException(nameof(index));
				}
				value = index + 1;
			}

			private Position(int value, bool raw)
			{
				this.value = value;
			}

			/// <summary>
			/// The item is added at the end of a list.
			/// </summary>
			public static readonly Position Back = default, Append = default, Post = default, Default = default;

			/// <summary>
			/// The item is added at the front of a list.
			/// </summary>
			public static readonly Position Front = new Position(0), First = Front, Prepend = Front, Start = Front, BeforeDataSets = Front;

			/// <summary>
			/// The result is inserted directly after the primary result of a property data set, and
			/// anything else at the front of its list.
			/// </summary>
			public static readonly Position AfterProperty = new Position(-1, true);

			internal int GetIndex(int count, int afterProperty)
			{
				return value == 0 ? count : value < 0 ? afterProperty : Math.Min(value - 1, count);
			}
		}
		
		/// <summary>
		/// Adds an analysis result.
		/// </summary>
		/// <param name="result">The result to add.</param>
		/// <param name="position">Specifies the position of the result that is being added.</param>
		public void AddResult(AnalysisResult result, Position position = default)
		{
			// On a property set, inserting at the front makes the new result the one
			// PropertyResult returns.
			results.Insert(position.GetIndex(results.Count, property != null && results.Count != 0 ? 1 : 0), result);
		}

		/// <summary>
		/// Adds an analysis data set.
		/// </summary>
		/// <param name="dataSet">The data set to add.</param>
		/// <param name="position">Specifies the position of the data set that is being added.</param>
		public void AddDataSet(AnalysisDataSet dataSet, Position position = default)
		{
			dataSets.Insert(position.GetIndex(dataSets.Count, 0), dataSet);
		}

		/// <summary>
		/// Makes a labelled property data set from this data set.
		/// </summary>
		/// <param name="propertyResult">The primary result of the property data set.</param>
		/// <returns>The property data set.</returns>
		public AnalysisDataSet MakePropertyDataSet(AnalysisResult propertyResult)
		{
			// The new set's property is this set's label or property. The given result becomes
			// primary, and all existing results follow it.
			return new AnalysisDataSet(
				label ?? property, propertyResult, results, dataSets
			);
		}

		/// <summary>
		/// Makes a labelled data set for this data set. If the data set already has its own label, only one label is created.
		/// </summary>
		/// <param name="recursive">Indicates whether a labelled data set should be made for each child data set as well.</param>
		/// <returns>A labelled data set.</returns>
		public AnalysisDataSet MakeLabelledDataSet(bool recursive = false)
		{
			// The copy has a label and no property, so its former primary result becomes an
			// ordinary first result.
			return new AnalysisDataSet(
				label ?? property, results, recursive ? dataSets.Select(ds => ds.MakeLabelledDataSet(true)) : dataSets
			);
		}
		
		/// <summary>
		/// Gets the label of this analysis, if any.
		/// </summary>
		public string Label => label;
		
		/// <summary>
		/// Gets the name of the property that this list of results is for.
		/// </summary>
		/// <value>A string containing the name of the property, or <c>null</c> if this analysis is not for a particular property.</value>
		public string Property => property;

		/// <summary>
		/// Gets the primary result of a data set of a certain property.
		/// </summary>
		/// <value>An instance of the <see cref="AnalysisResult"/> class representing the primary result of the property.</value>
		/// <exception cref="System.InvalidOperationException">Thrown if this data set is not a property data set. That is, if the <see cref="Property"/> property is <c>null</c>.</exception>
		public AnalysisResult PropertyResult
		{
			get
			{
				if (property == null)
				{
					throw new InvalidOperationException();
				}
				return results[0];
			}
		}
		
		/// <summary>
		/// Gets a list of results.
		/// </summary>
		public IEnumerable<AnalysisResult> Results => results;

		/// <summary>
		/// Gets a list of sub data sets.
		/// </summary>
		public IEnumerable<AnalysisDataSet> DataSets => dataSets;
		
		/// <summary>
		/// Outputs this results list to a stream.
		/// </summary>
		/// <param name="writer">The writer to use.</param>
		/// <param name="data">Additional data that is passed when formatting.</param>
		/// <param name="format">The format to use.</param>
		public void Format(ITextStream writer, object data = null, AnalysisDataFormat format = AnalysisDataFormat.Text)
		{
			switch (format)
			{
				case AnalysisDataFormat.Text:
					FormatText(writer, data);
					break;
				case AnalysisDataFormat.Json:
					FormatJson(writer, data);
					break;
				case AnalysisDataFormat.Minimal:
					FormatMinimal(writer, data);
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(format));
			}
		}

		private void FormatText(ITextStream writer, object data)
		{
			writer.Write("Analysis results");
			if (string.IsNullOrEmpty(label ?? property))
			{
				writer.WriteLine();
			}
			else
			{
				writer.WriteLine(" for {0}", label ?? "property " + property);
			}
			// The heading was already written above. The unnamed wrapper with indent -2 prints no
			// bullet and no heading, and the root results start at column 0.
			FormatText(new AnalysisDataSet(string.Empty, results, dataSets), writer, -2);
		}

		private static void FormatText(AnalysisDataSet dataSet, ITextStream writer, int indent)
		{
			// Unnamed sets with no results and a single child add only an empty bullet level, so
			// they are skipped.
			while (string.IsNullOrEmpty(dataSet.Label ?? dataSet.Property) && dataSet.results.Count == 0
			       && dataSet.dataSets.Count == 1)
			{
				dataSet = dataSet.dataSets[0];
			}

			if (indent >= 0)
			{
				writer.WriteLine();
				writer.Write(new string(' ', indent) + "+ ");
			}
			indent += 2;
			// Nested sets always finish their "+ " line, even with an empty name.
			if (indent > 0 || !string.IsNullOrEmpty(dataSet.label ?? dataSet.property))
			{
				if (dataSet.label != null)
				{
					writer.WriteLine(dataSet.label);
				}
				else
				{
					writer.WriteLine("Property " + dataSet.property);
				}
			}
			FormatText(dataSet.results, writer, indent);
			foreach (AnalysisDataSet d in dataSet.dataSets)
			{
				FormatText(d, writer, indent);
			}
		}

		private static void FormatText(IEnumerable<AnalysisResult> results, ITextStream writer, int indent)
		{
			// Values line up in one column that is two wider than the longest label. For labels
			// "Time" and "States" it is 8. Continuation lines of multi-line values are indented to
			// that column.
			int min = results.Any() ? results.Max(result => result.Label.Length) : 0;
			min += 2;
			string s1 = new string(' ', indent);
			string s2 = Environment.NewLine + new string(' ', indent + min); 
			foreach (AnalysisResult result in results)
			{
				writer.Write(s1).WriteLine(result.ToString(min, CultureInfo.InvariantCulture).Replace(Environment.NewLine, s2));
			}
		}
		
		/// <summary>
		/// Outputs the results structure as JSON data.
		/// </summary>
		/// <param name="writer">The writer to use.</param>
		/// <param name="data">Additional data that is passed when formatting. Must be an instance of <see cref="AnalysisDataSetJsonInfo"/>.</param>
		private void FormatJson(ITextStream writer, object data)
		{
			if (data == null)
			{
				throw new ArgumentNullException(nameof(data));
			}
			// data must be an AnalysisDataSetJsonInfo; any other type fails the cast.
			AnalysisDataSetJsonInfo info = (AnalysisDataSetJsonInfo)data;

			writer.WriteLine('{');
			string indent = "\t";
			string f = info.FilePath;
			// The report always uses forward slashes, whatever the platform separator.
			if (Path.DirectorySeparatorChar == '\\')
			{
				f = info.FilePath.Replace('\\', '/');
			}
			writer.Write(indent).Write("\"file\": ").Write(Json.EscapeString(f, true)).WriteLine(',');
			writer.Write(indent).WriteLine("\"version\": 1,");
			writer.Write(indent).Write("\"date\": \"")
			      .Write(DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).WriteLine("\",");
			writer.Write(indent).WriteLine("\"submitter\": \"" + Json.EscapeString(Environment.UserName, false) + " <EMAIL>\",");

			if (info.Experiment != null)
			{
				writer.Write(indent).WriteLine("\"open-parameter-values\": [");
				indent += "\t";
				for (int i = 0; i < info.Experiment.Count; ++i)
				{
					// Experiment.Count and the order of Parameters must agree, since the i-th
					// parameter name is used for the i-th entry.
					string p = info.Experiment.Parameters.Skip(i).First();
					writer.Write(indent).Write("{ \"name\": ").Write(Json.EscapeString(p, true)).Write(", \"value\": ");
					var value = info.Experiment[p];
					writer.Write(FormatJsonValue(value.Value)).Write(" }");
					// JSON allows no trailing comma, so the last element gets none. The same rule
					// is used for every list below.
					if (i != info.Experiment.Count - 1)
					{
						writer.Write(',');
					}
					writer.WriteLine();
				}
				indent = indent.Substring(0, indent.Length - 1);
				writer.Write(indent).WriteLine("],");
			}
			
			writer.Write(indent).WriteLine("\"tool\": {");
			indent += "\t";
			writer.Write(indent).Write("\"name\": ").Write(Json.EscapeString(info.ToolName, true)).WriteLine(',');
			var version = ((System.Reflection.AssemblyInformationalVersionAttribute)
				           System.Reflection.Assembly.GetEntryAssembly()
				                 .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)[0]).InformationalVersion;
			// A leading "v" and any suffix from the first "-" are removed. "v1.2-beta" becomes
			// "1.2" and "v3.1" becomes "3.1". Versions without "v" are kept unchanged.
			if (version.StartsWith("v"))
			{
				version = version.Substring(1, (version.Contains("-", StringComparison.CurrentCulture) ? version.IndexOf("-", StringComparison.CurrentCulture) : version.Length) - 1);
			}
			writer.Write(indent).Write("\"version\": ").Write(Json.EscapeString(version, true)).WriteLine(',');
			writer.Write(indent).WriteLine("\"variant\": [],");
			writer.Write(indent).WriteLine("\"url\": \"http://www.toolset.example/\",");
			writer.Write(indent).WriteLine("\"part-of\": \"the Pelrifen Toolset\",");
			writer.Write(indent).WriteLine("\"part-of-url\": \"http://www.toolset.example/\"");
			indent = indent.Substring(0, indent.Length - 1);
			writer.Write(indent).WriteLine("},");

			writer.Write(indent).WriteLine("\"system\": {");
			indent += "\t";
			writer.Write(indent).Write("\"cpu\": ").Write(Json.EscapeString(SystemInformation.Processors, true)).WriteLine(',');
			// Adding 2^29 before dividing by 2^30 rounds half up. A value of 3·2^29 gives 2, and
			// 5·2^29 gives 3.
			writer.Write(indent).Write("\"ram\": ").Write(FormatJsonValue((SystemInformation.InstalledMemory + (1 << 29)) / (1 << 30))).WriteLine(',');
			writer.Write(indent).Write("\"os\": ").Write(Json.EscapeString(SystemInformation.OperatingSystem, true)).WriteLine(',');
			writer.Write(indent).Write("\"runtime\": ").WriteLine(Json.EscapeString(SystemInformation.Runtime, true));
			indent = indent.Substring(0, indent.Length - 1);
			writer.Write(indent).WriteLine("},");

			// The command line might contain the absolute path.
			string cmd = Environment.CommandLine;
			if (!string.IsNullOrEmpty(cmd))
			{
				// The quotes are removed only when the first space comes after the closing quote.
				// "\"tool\" check m" becomes "tool check m".
				if (cmd[0] == '"' && cmd.IndexOf(' ') > cmd.IndexOf('"', 1))
				{
					// The path to the application contains spaces. So, the command line has to start
					// with a quote.
					cmd = cmd.Substring(1, cmd.IndexOf('"', 1) - 1) + cmd.Substring(cmd.IndexOf('"', 1) + 1);
				}
				// A command under the working directory is made relative. With /work as the
				// directory, "/work/bin/tool a" becomes "bin/tool a".
				if (cmd.StartsWith(Environment.CurrentDirectory + Path.DirectorySeparatorChar))
				{
					cmd = cmd.Substring(Environment.CurrentDirectory.Length + 1);
				}
				writer.Write(indent).Write("\"command\": ").Write(Json.EscapeString(cmd, true)).WriteLine(',');
			}
			// The value is divided by 1000 and is never below 0.001. 1234 is written as "1.234",
			// and 0 as "0.001".
			writer.Write(indent).Write("\"time\": ").Write((Math.Max(info.Time, 1) / 1000.0).ToString("F3", CultureInfo.InvariantCulture)).WriteLine(',');
			if (info.Memory > 0)
			{
				writer.Write(indent).Write("\"memory\": ").Write(FormatJsonValue(info.Memory)).WriteLine(',');
			}
			writer.Write(indent).WriteLine("\"property-times\": [");
			indent += "\t";
			List<AnalysisDataSet> propertyDataSets = new List<AnalysisDataSet>();
			// The search is depth first over the root's descendants, parents before children. It
			// picks property sets that have a result labelled "time" in any letter case.
			void AddDataSets(IEnumerable<AnalysisDataSet> dss)
			{
				foreach (AnalysisDataSet d in dss)
				{
					if (d.Property != null && d.Results.Any(r => r.Label.ToLowerInvariant() == "time"))
					{
						propertyDataSets.Add(d);
					}
					AddDataSets(d.DataSets);
				}
			}
			AddDataSets(dataSets);
			for (int i = 0; i < propertyDataSets.Count; i++)
			{
				AnalysisDataSet d = propertyDataSets[i];
				writer.Write(indent).Write("{ ");
				writer.Write("\"name\": \"").Write(d.Property).Write("\", ");
				// That "time" value must be a boxed double, or the cast throws.
				writer.Write("\"time\": ").Write(
					((double)d.Results.First(r => r.Label.ToLowerInvariant() == "time").Value)
						.ToString("F3", CultureInfo.InvariantCulture)
				);
				writer.Write(" }");
				if (i != propertyDataSets.Count - 1)
				{
					writer.Write(",");
				}
				writer.WriteLine();
			}
			indent = indent.Substring(0, indent.Length - 1);
			writer.Write(indent).WriteLine("],");
			writer.Write(indent).WriteLine("\"data\": [");
			// Make a data set with no property or label to ensure that each analysis result is where
			// it belongs on the root level.
			FormatJson(new List<AnalysisDataSet>{ new AnalysisDataSet(string.Empty, results, dataSets) }, writer, indent + "\t");
			writer.Write(indent).WriteLine(']');
			writer.WriteLine('}');		
		}

		private static void FormatJson(List<AnalysisDataSet> dataSets, ITextStream writer, string indent)
		{
			// Remove labels and property data sets that do not have any extra data for an innermost level
			// label or property.
			while (dataSets.Count == 1 &&
			       (string.IsNullOrEmpty(dataSets[0].Label ?? dataSets[0].Property)
			        || (dataSets[0].Label != null && dataSets[0].Label.StartsWith("Experiment ")))
			       && dataSets[0].results.Count == 0)
			       {
				       // For backwards compatibility, remove experiment labels as well.
					   dataSets = dataSets[0].dataSets;
			       }
			// Each set becomes one object. A labelled set is written as "group". A property set is
			// written as "property" and "value". Then come the remaining "values" and any nested
			// "data".
			for (int di = 0; di < dataSets.Count; di++)
			{
				AnalysisDataSet dataSet = dataSets[di];
				writer.Write(indent).WriteLine('{');
				indent += "\t";
				List<AnalysisResult> results = new List<AnalysisResult>(dataSet.results.Count);
				results.AddRange(dataSet.results);
				if (!string.IsNullOrEmpty(dataSet.Label))
				{
					writer.Write(indent).Write("\"group\": ").Write(Json.EscapeString(dataSet.Label, true));
					if (results.Count != 0 || dataSet.dataSets.Count != 0)
					{
						writer.Write(',');
					}
					writer.WriteLine();
				}
				else if (!string.IsNullOrEmpty(dataSet.Property))
				{
					// The primary result is already written as "value", so it is dropped from
					// "values".
					results.RemoveAt(0);
					writer.Write(indent).Write("\"property\": ").Write(Json.EscapeString(dataSet.Property, true)).WriteLine(',');
					writer.Write(indent).Write("\"value\": ").Write(FormatJsonValue(dataSet.PropertyResult.Value));
					if (results.Count != 0 || dataSet.dataSets.Count != 0)
					{
						writer.Write(',');
					}
					writer.WriteLine();
				}
				if (results.Count != 0)
				{
					writer.Write(indent).Write("\"values\": [");
					// At least one result will always be printed.
					if (results.Count == 1)
					{
						// A single value stays on one line, as in "values": [ { ... } ].
						writer.Write(' ');
					}
					else
					{
						writer.WriteLine();
					}
					indent += "\t";
					for (int i = 0; i < results.Count; ++i)
					{
						if (results.Count != 1)
						{
							writer.Write(indent);
						}
						FormatJson(results[i], writer);
						if (i != results.Count - 1)
						{
							writer.Write(',');
						}
						if (results.Count != 1)
						{
							writer.WriteLine();
						}
					}
					indent = indent.Substring(0, indent.Length - 1);
					writer.Write(results.Count == 1 ? " " : indent).Write(']');
					if (dataSet.dataSets.Count != 0)
					{
						writer.Write(',');
					}
					writer.WriteLine();
				}
				if (dataSet.dataSets.Count != 0)
				{
					writer.Write(indent).WriteLine("\"data\": [");
					FormatJson(dataSet.dataSets, writer, indent + "\t");
					writer.Write(indent).WriteLine(']');
				}
				indent = indent.Substring(0, indent.Length - 1);
				writer.Write(indent).Write('}');
				if (di != dataSets.Count - 1)
				{
					writer.Write(',');
				}
				writer.WriteLine();
			}
		}

		private static void FormatJson(AnalysisResult value, ITextStream writer)
		{
			object v = value.Value;
			if (v is double)
			{
				double d = (double)v;
				if (value.Unit == "s")
				{
					// Seconds are rounded to milliseconds, with 0.001 as the floor. 2.34567
					// becomes 2.346, and 0.0004 becomes 0.001.
					v = Math.Max(Math.Round(d, 3), 0.001);
				}
			}
			writer.Write("{ \"name\": ").Write(Json.EscapeString(value.Label, true)).Write(", \"value\": ").Write(FormatJsonValue(v));
			if (!string.IsNullOrEmpty(value.Unit))
			{
				writer.Write(", \"unit\": ").Write(Json.EscapeString(value.Unit, true));
			}
			writer.Write(" }");
		}
		
		private static string FormatJsonValue(object value)
		{
			if (value == null) return "null";
			if (value is double)
			{
				// JSON floats must use dots as separators regardless the current culture.
				double d = (double)value;
				// G17 keeps enough digits for the double to round-trip.
				string s = d.ToString("G17", CultureInfo.InvariantCulture);
				// JSON has no literal for NaN or infinities, so those are written as quoted
				// strings.
				if (!double.IsFinite(d))
				{
					return Json.EscapeString(s, true);
				}
				return s;
			}
			if (value is bool)
			{
				return (bool)value ? "true" : "false";
			}
			if (value is int)
			{
				return ((int)value).ToString("D", CultureInfo.InvariantCulture);
			}
			if (value is long)
			{
				return ((long)value).ToString("D", CultureInfo.InvariantCulture);
			}
			if (value is string)
			{
				return Json.EscapeString((string)value, true);
			}
			// Other formattable values such as decimal are written with invariant culture.
			IFormattable formattable = value as IFormattable;
			if (formattable != null)
			{
				return formattable.ToString(null, CultureInfo.InvariantCulture);
			}
			return value.ToString();
		}

		private void FormatMinimal(ITextStream writer, object data)
		{
			FormatMinimal(this, writer);
		}

		private static void FormatMinimal(AnalysisDataSet dataSet, ITextStream writer)
		{
			// A set without a property is only descended into; its own results are never printed.
			// The children of a property set are not visited.
			if (dataSet.property == null)
			{
				foreach (AnalysisDataSet ds in dataSet.dataSets)
				{
					FormatMinimal(ds, writer);
				}
			}
			else
			{
				writer.Write("\"" + dataSet.property.Replace("\"", "\\\"") + "\": ");
				// A preformatted value takes precedence over formatting the raw value.
				if (dataSet.PropertyResult.FormattedValue != null)
				{
					writer.WriteLine(dataSet.PropertyResult.FormattedValue);
				}
				else
				{
					IFormattable f = dataSet.PropertyResult.Value as IFormattable;
					if (f != null)
					{
						writer.WriteLine(f.ToString(null, CultureInfo.InvariantCulture));
					}
					else
					{
						writer.WriteLine(dataSet.PropertyResult.Value.ToString());
					}
				}
			}
		}
	}
}
