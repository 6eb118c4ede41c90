/*
 * Builds and prints a tree of analysis results, where each node is named either by a label or by a
 * property and holds its own results and nested data sets. Nodes come from the constructors, the
 * deserializing constructor or Merge, which wraps several trees under one root. Every constructor
 * sets exactly one of label or property, and a property node keeps its value as results[0];
 * PropertyResult, serialization and JSON output all depend on that. Format sends a whole tree to a
 * recursive text, JSON or minimal writer, and only the JSON writer needs the extra data argument.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Pelrifen.Serialization;

namespace Pelrifen.Modularity {
  /// <summary>
  /// Extension methods for <see cref="AnalysisDataSet" />.
  /// </summary>
  public static class AnalysisDataSetExtensions {
    /// <summary>
    /// Merges multiple analysis result data sets into one.
    /// </summary>
    public static AnalysisDataSet Merge(
      this IEnumerable<AnalysisDataSet> analysisResults, string label = null) {
      if (analysisResults == null)
        throw new ArgumentNullException(nameof(analysisResults));
      // Materializing once lets the length checks and the wrapper below share one enumeration of a
      // possibly lazy sequence.
      var arr = analysisResults.ToArray();
      // An empty input gives null, not an empty data set, so callers must handle null.
      if (arr.Length == 0) return null;
      // A single set with no new label is returned as the same instance, not a copy.
      if (arr.Length == 1 && string.IsNullOrEmpty(label))
        return arr[0];
      // At this point label is non-empty; a single unnamed set is renamed by copying its contents
      // into a new node rather than nesting it one level deeper.
      if (arr.Length == 1 && string.IsNullOrEmpty((arr[0].Label ?? arr[0].Property)))
        return new AnalysisDataSet(label: label, results: arr[0].Results, dataSets: arr[0].DataSets);
      // This passes the array, not the original sequence, so a lazy sequence is enumerated only
      // once.
      return new AnalysisDataSet(label: label ?? string.Empty, dataSets: arr);
    }
  }

  /// <summary>
  /// Describes the results of performing an analysis of a model.
  /// </summary>
  public sealed class AnalysisDataSet : ISerializable {
    private readonly string label;
    private readonly string property;
    private readonly List<AnalysisResult> results = new List<AnalysisResult>();
    private readonly List<AnalysisDataSet> dataSets = new List<AnalysisDataSet>();

    /// <summary>
    /// Initializes a new instance of the <see cref="AnalysisDataSet" /> class.
    /// </summary>
    public AnalysisDataSet(string property, AnalysisResult propertyResult, IEnumerable<AnalysisResult> results = null, IEnumerable<AnalysisDataSet> dataSets = null) {
      if (property == null)
        throw new ArgumentNullException(nameof(property));
      if (propertyResult == null)
        throw new ArgumentNullException(nameof(propertyResult));
      this.property = property;
      this.results.Add(propertyResult);
      if (results != null)
        this.results.AddRange(results);
      if (dataSets != null)
        this.dataSets.AddRange(dataSets);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AnalysisDataSet" /> class.
    /// </summary>
    public AnalysisDataSet(string label, IEnumerable<AnalysisResult> results = null, IEnumerable<AnalysisDataSet> dataSets = null) {
      if (label == null)
        throw new ArgumentNullException(nameof(label));
      this.label = label;
      if (results != null)
        this.results.AddRange(results);
      if (dataSets != null)
        this.dataSets.AddRange(dataSets);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AnalysisDataSet" /> class.
    /// </summary>
    public AnalysisDataSet(IDeserializer deserializer, Location location) {
      // "experiment" is read as another key for the label, and a node with neither key must carry
      // a property, so one of the two names is always set.
      if (deserializer.HasValue("label")) {
        this.label = deserializer.GetString("label");
        if (this.label == null)
          throw new SerializationException(default(Location));
      }
      else if (deserializer.HasValue("experiment")) {
        this.label = deserializer.GetString("experiment");
        if (this.label == null)
          throw new SerializationException(default(Location));
      }
      else {
        this.property = deserializer.GetString("property");
        if (this.property == null)
          throw new SerializationException(default(Location));
      }

      if (deserializer.HasValue("results")) {
        var results = deserializer.GetValue<AnalysisResult[]>("results");
        // A property node with an empty results list would have no results[0], so that case is
        // rejected along with a null array.
        if (results == null || (this.property != null && results.Length == 0))
          throw new SerializationException(default(Location));
        this.results.AddRange(results);
      }

      if (deserializer.HasValue("data-sets")) {
        var dataSets = deserializer.GetValue<AnalysisDataSet[]>("data-sets");
        if (dataSets == null)
          throw new SerializationException(default(Location));
        this.dataSets.AddRange(dataSets);
      }
    }

    Type ISerializable.SerializationType => null;

    /// <summary>
    /// Called during serialization to read serialized values from the
    /// current object.
    /// </summary>
    public void GetObjectData(ISerializer serializer) {
      // Label is preferred because the constructors leave exactly one of label and property
      // non-null.
      if (this.label != null)
        serializer.AddValue("label", this.label);
      else serializer.AddValue("property", this.property);
      // Empty lists are left out; the deserializing constructor treats a missing key as an empty
      // list, so a round trip keeps the same shape.
      if (this.results.Count != 0)
        serializer.AddValue("results", this.results);
      if (this.dataSets.Count != 0)
        serializer.AddValue("data-sets", this.dataSets);
    }

    /// <summary>
    /// This overload always throws InvalidOperationException; the ISerializer overload is the one
    /// that writes data.
    /// </summary>
    object ISerializable.GetObjectData(ContextHandler handler) {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Adds a result to the current data set.
    /// </summary>
    public void AddResult(AnalysisResult result) {
      this.results.Add(result);
    }

    /// <summary>
    /// Adds a data set to the current data set.
    /// </summary>
    public void AddDataSet(AnalysisDataSet dataSet) {
      this.dataSets.Add(dataSet);
    }

    /// <summary>
    /// Makes the current data set into a data set describing a property.
    /// </summary>
    public AnalysisDataSet MakePropertyDataSet(AnalysisResult propertyResult) {
      // The current label, or property if there is no label, becomes the property name, and the
      // new result is put before copies of the existing results and nested sets.
      return new AnalysisDataSet(property: this.label ?? this.property, propertyResult: propertyResult, results: this.results, dataSets: this.dataSets);
    }

    /// <summary>
    /// Gets the optional label.
    /// </summary>
    public string Label => this.label;

    /// <summary>
    /// Gets the optional property the data set describes the value of.
    /// </summary>
    public string Property => this.property;

    /// <summary>
    /// Gets the analysis result of the described property.
    /// </summary>
    public AnalysisResult PropertyResult {
      get {
        if (this.property == null)
          throw new InvalidOperationException();
        // Valid only for property nodes, whose first result is always the property result placed
        // there by the constructors.
        return this.results[0];
      }
    }

    /// <summary>
    /// Gets the direct analysis results of the current data set.
    /// </summary>
    public IEnumerable<AnalysisResult> Results => this.results;

    /// <summary>
    /// Gets the nested data sets.
    /// </summary>
    public IEnumerable<AnalysisDataSet> DataSets => this.dataSets;

    /// <summary>
    /// Formats the data set.
    /// </summary>
    public void Format(ITextStream writer, object data = null, AnalysisDataFormat format = AnalysisDataFormat.Text) {
      // The data argument is read only by the JSON writer, which casts it to
      // AnalysisDataSetJsonInfo.
      switch (format) {
        case AnalysisDataFormat.Text: this.FormatText(writer, data); break;
        case AnalysisDataFormat.Json: this.FormatJson(writer, data); break;
        case AnalysisDataFormat.Minimal: this.FormatMinimal(writer, data); break;
        default: throw new ArgumentOutOfRangeException(nameof(format));
      }
    }

    private void FormatText(ITextStream writer, object data) {
      writer.Write("Analysis results");
      // The header names the node when it has one, for example "Analysis results for property p";
      // otherwise only the bare header line is printed.
      if (string.IsNullOrEmpty(this.label ?? this.property)) {
        writer.WriteLine();
      }
      else {
        writer.WriteLine(" for {0}", this.label ?? "property " + this.property);
      }
      // The contents are wrapped in an unnamed node with indent -2, so the root gets no "+ "
      // bullet and its name is not printed a second time after the header.
      FormatText(new AnalysisDataSet(string.Empty, this.results, this.dataSets), writer, -2);
    }

    private static void FormatText(AnalysisDataSet dataSet, ITextStream writer, int indent) {
      // Skip nested data sets that have no label nor property and hold no results and only one data set.
      while (string.IsNullOrEmpty(dataSet.Label ?? dataSet.Property) && dataSet.results.Count == 0 && dataSet.dataSets.Count == 1)
        dataSet = dataSet.dataSets[0];

      // A negative indent occurs only for the root call, which therefore starts on the header's
      // line.
      if (indent >= 0) {
        writer.WriteLine();
        writer.Write(new string(' ', indent) + "+ ");
      }
      indent += 2;
      // At indent 0 the name is printed only if non-empty, so the unnamed root wrapper prints no
      // blank title line.
      if (indent > 0 || !string.IsNullOrEmpty(dataSet.label ?? dataSet.property)) {
        if (dataSet.label != null) {
          writer.WriteLine(dataSet.label);
        }
        else {
          writer.WriteLine("Property " + dataSet.property);
        }
      }
      FormatText(dataSet.results, writer, indent);
      foreach (var ds in dataSet.dataSets) {
        FormatText(ds, writer, indent);
      }
    }

    private static void FormatText(IEnumerable<AnalysisResult> results, ITextStream writer, int indent) {
      // The label column is the longest label plus two; with "time" as the longest label it is 6
      // wide, so ToString pads "time:" with one space before the value.
      var unitLength = results.Any() ? results.Max(result => result.Label.Length) : 0;
      unitLength += 2;
      var text = new string(' ', indent);
      // Continuation lines of a multi-line value are shifted past the indent and the label column,
      // so they line up under the first line of the value.
      var replacement = Environment.NewLine + new string(' ', indent + unitLength);
      foreach (var result in results)
        writer.Write(text).WriteLine(result.ToString(unitLength, CultureInfo.InvariantCulture).Replace(Environment.NewLine, replacement));
    }

    private void FormatJson(ITextStream writer, object data) {
      // JSON output cannot be produced without the extra information, so a null data argument is
      // rejected.
      if (data == null)
        throw new ArgumentNullException(nameof(data));

      var info = (AnalysisDataSetJsonInfo)data;

      writer.WriteLine('{');
      var indent = "\t";

      // file name
      string filePath = info.FilePath;
      // On systems that separate paths with backslashes, the file path is rewritten with forward
      // slashes so the output looks the same on every platform.
      if (Path.DirectorySeparatorChar == '\\') {
        filePath = info.FilePath.Replace('\\', '/');
      }
      writer.Write(indent).Write("\"file\": ").Write(Json.EscapeString(filePath, true)).WriteLine(',');

      // version 1 of output format
      writer.Write(indent).WriteLine("\"version\": 1,");

      // date
      writer.Write(indent).Write("\"date\": \"").Write(DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).WriteLine("\",");

      // user name
      writer.Write(indent).WriteLine("\"submitter\": \"" + Json.EscapeString(Environment.UserName, false) + " <EMAIL>\",");

      // model parameters
      if (info.Experiment != null) {
        writer.Write(indent).WriteLine("\"open-parameter-values\": [");
        indent += "\t";
        for (int i = 0; i < info.Experiment.Count; i++) {
          var name = info.Experiment.Parameters.Skip(i).First();
          writer.Write(indent).Write("{ \"name\": ").Write(Json.EscapeString(name, true)).Write(", \"value\": ").Write(FormatJsonValue(info.Experiment[name].Value)).Write(" }");
          // A comma follows each entry except the last; the same pattern is used for every JSON
          // array below.
          if (i != info.Experiment.Count - 1)
            writer.Write(',');
          writer.WriteLine();
        }
        // Removing one trailing tab undoes the indentation added for the array just written.
        indent = indent.Substring(0, indent.Length - 1);
        writer.Write(indent).WriteLine("],");
      }

      // tool info
      writer.Write(indent).WriteLine("\"tool\": {");
      indent += "\t";
      //   name
      writer.Write(indent).Write("\"name\": ").Write(Json.EscapeString(info.ToolName, true)).WriteLine(',');
      //   version
      var version = ((AssemblyInformationalVersionAttribute)Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)[0]).InformationalVersion;
      if (version.StartsWith("v"))
        version = version.Substring(1, (version.IndexOf("-") == -1 ? version.Length : version.IndexOf("-")) - 1);
      writer.Write(indent).Write("\"version\": ").Write(Json.EscapeString(version, true)).WriteLine(',');
      writer.Write(indent).WriteLine("\"variant\": [],");
      //   URL
      writer.Write(indent).WriteLine("\"url\": \"http://www.analysis-tools.example/\",");
      //   part-of info
      writer.Write(indent).WriteLine("\"part-of\": \"the Pelrifen Toolset\",");
      writer.Write(indent).WriteLine("\"part-of-url\": \"http://www.analysis-tools.example/\"");
      indent = indent.Substring(0, indent.Length - 1);
      writer.Write(indent).WriteLine("},");

      // system
      writer.Write(indent).WriteLine("\"system\": {");
      indent += "\t";
      //   CPU
      writer.Write(indent).Write("\"cpu\": ").Write(Json.EscapeString(SystemInformation.Processors, true)).WriteLine(',');
      //   RAM
      writer.Write(indent).Write("\"ram\": ").Write(FormatJsonValue((SystemInformation.InstalledMemory + (512 * 1024 * 1024)) / (1024 * 1024 * 1024))).WriteLine(',');
      //   OS
      writer.Write(indent).Write("\"os\": ").Write(Json.EscapeString(SystemInformation.OperatingSystem, true)).WriteLine(',');
      //   runtime
      writer.Write(indent).Write("\"runtime\": ").WriteLine(Json.EscapeString(SystemInformation.Runtime, true));
      indent = indent.Substring(0, indent.Length - 1);
      writer.Write(indent).WriteLine("},");

      // command line
      var cmdLine = Environment.CommandLine;
      if (!string.IsNullOrEmpty(cmdLine)) {
        // Remove the quotes around a program path that contains no spaces.
        if (cmdLine[0] == '"' && cmdLine.IndexOf(' ') > cmdLine.IndexOf('"', 1))
          cmdLine = cmdLine.Substring(1, cmdLine.IndexOf('"', 1) - 1) + cmdLine.Substring(cmdLine.IndexOf('"', 1) + 1);

        // Make path relative to current working directory if possible.
        if (cmdLine.StartsWith(Environment.CurrentDirectory + Path.DirectorySeparatorChar))
          cmdLine = cmdLine.Substring(Environment.CurrentDirectory.Length + 1);

        writer.Write(indent).Write("\"command\": ").Write(Json.EscapeString(cmdLine, true)).WriteLine(',');
      }

      // total time
      writer.Write(indent).Write("\"time\": ").Write((Math.Max(info.Time, 1) / 1000.0).ToString("F3", CultureInfo.InvariantCulture)).WriteLine(',');
      if (info.Memory > 0) {
        writer.Write(indent).Write("\"memory\": ").Write(FormatJsonValue(info.Memory)).WriteLine(',');
      }

      // per-property timings
      writer.Write(indent).WriteLine("\"property-times\": [");
      indent += "\t";
      var propertyDataSets = new List<AnalysisDataSet>();
      void AddDataSets(IEnumerable<AnalysisDataSet> dss) {
        foreach (var ds in dss) {
          // Nested sets are searched depth-first, and a property node with a result labelled
          // "time" in any letter case is listed in the order it is found.
          if (ds.Property != null && ds.Results.Any(r => r.Label.ToLowerInvariant() == "time")) {
            propertyDataSets.Add(ds);
          }
          AddDataSets(ds.DataSets);
        }
      }
      AddDataSets(dataSets);
      for (int i = 0; i < propertyDataSets.Count; i++) {
        var ds = propertyDataSets[i];
        writer.Write(indent).Write("{ ");
        writer.Write("\"name\": \"").Write(ds.Property).Write("\", ");
        writer.Write("\"time\": ").Write(((double)ds.Results.First(r => r.Label.ToLowerInvariant() == "time").Value).ToString("F3", CultureInfo.InvariantCulture));
        writer.Write(" }");
        if (i != propertyDataSets.Count - 1)
          writer.Write(",");
        writer.WriteLine();
      }
      indent = indent.Substring(0, indent.Length - 1);
      writer.Write(indent).WriteLine("],");

      // other results
      writer.Write(indent).WriteLine("\"data\": [");
      // The root's contents are wrapped in an unnamed node so the static writer starts from one
      // list; its skip loop then removes that wrapper.
      FormatJson(new List<AnalysisDataSet> { new AnalysisDataSet(string.Empty, this.results, this.dataSets) }, writer, indent + "\t");
      writer.Write(indent).WriteLine(']');

      writer.WriteLine('}');
    }

    private static void FormatJson(List<AnalysisDataSet> dataSets, ITextStream writer, string indent) {
      // Skip first nested data sets that have no label nor property and hold no results and only one data set.
      while (dataSets.Count == 1 && 
        (string.IsNullOrEmpty(dataSets[0].Label ?? dataSets[0].Property) || 
         dataSets[0].Label != null && dataSets[0].Label.StartsWith("Experiment ")) && 
        dataSets[0].results.Count == 0)
        dataSets = dataSets[0].dataSets;

      // Every data set becomes one JSON object and the indent grows by a tab while its fields are
      // written.
      for (int i = 0; i < dataSets.Count; i++) {
        var ds = dataSets[i];

        writer.Write(indent).WriteLine('{');
        indent += "\t";

        // A copy is used because the property branch removes an entry, and the node's own list
        // must not change.
        var results = new List<AnalysisResult>(ds.results.Count);
        results.AddRange(ds.results);

        if (!string.IsNullOrEmpty(ds.Label)) {
          writer.Write(indent).Write("\"group\": ").Write(Json.EscapeString(ds.Label, true));
          if (results.Count != 0 || ds.dataSets.Count != 0)
            writer.Write(',');
          writer.WriteLine();
        }
        else if (!string.IsNullOrEmpty(ds.Property)) {
          // The first result is the property value, written as "value" just below, so it is
          // removed to keep it out of the "values" list.
          results.RemoveAt(0);
          writer.Write(indent).Write("\"property\": ").Write(Json.EscapeString(ds.Property, true)).WriteLine(',');
          writer.Write(indent).Write("\"value\": ").Write(FormatJsonValue(ds.PropertyResult.Value));
          if (results.Count != 0 || ds.dataSets.Count != 0)
            writer.Write(',');
          writer.WriteLine();
        }

        if (results.Count != 0) {
          writer.Write(indent).Write("\"values\": [");
          // One result is written inline as "[ { ... } ]", while several are each written on their
          // own indented line.
          if (results.Count == 1) {
            writer.Write(' ');
          }
          else {
            writer.WriteLine();
          }
          indent += "\t";
          for (int j = 0; j < results.Count; j++) {
            if (results.Count != 1)
              writer.Write(indent);
            FormatJson(results[j], writer);
            if (j != results.Count - 1)
              writer.Write(',');
            if (results.Count != 1)
              writer.WriteLine();
          }
          indent = indent.Substring(0, indent.Length - 1);
          writer.Write(results.Count == 1 ? " " : indent).Write(']');
          if (ds.dataSets.Count != 0)
            writer.Write(',');
          writer.WriteLine();
        }

        // Nested sets are written by recursion, which applies the skip loop again at each level.
        if (ds.dataSets.Count != 0) {
          writer.Write(indent).WriteLine("\"data\": [");
          FormatJson(ds.dataSets, writer, indent + "\t");
          writer.Write(indent).WriteLine(']');
        }

        indent = indent.Substring(0, indent.Length - 1);
        writer.Write(indent).Write('}');
        if (i != dataSets.Count - 1)
          writer.Write(',');
        writer.WriteLine();
      }
    }

    private static void FormatJson(AnalysisResult value, ITextStream writer) {
      var fv = value.Value;
      // Results in seconds are rounded to three decimals with a floor of 0.001, so 0.0004 s is
      // written as 0.001 and a zero time never appears.
      if (fv is double) {
        var time = (double)fv;
        if (value.Unit == "s")
          fv = Math.Max(Math.Round(time, 3), 0.001);
      }
      writer.Write("{ \"name\": ").Write(Json.EscapeString(value.Label, true)).Write(", \"value\": ").Write(FormatJsonValue(fv));
      if (!string.IsNullOrEmpty(value.Unit))
        writer.Write(", \"unit\": ").Write(Json.EscapeString(value.Unit, true));
      writer.Write(" }");
    }

    private static string FormatJsonValue(object value) {
      if (value == null)
        return "null";
      if (value is double) {
        var dbl = (double)value;
        // The "R" format gives a string that parses back to the same double, written with the
        // invariant culture so the decimal separator is always a dot.
        return dbl.ToString("R", CultureInfo.InvariantCulture);
      }
      if (value is bool) {
        var bol = (bool)value;
        return bol ? "true" : "false";
      }
      if (value is int) {
        var i = (int)value;
        return i.ToString("D", CultureInfo.InvariantCulture);
      }
      if (value is long) {
        var i = (long)value;
        return i.ToString("D", CultureInfo.InvariantCulture);
      }
      if (value is string) {
        var str = (string)value;
        return Json.EscapeString(str, true);
      }
      // Values not matched above, such as other numeric types, are formatted with the invariant
      // culture before the plain ToString fallback.
      if (value is IFormattable) {
        var fmt = (IFormattable)value;
        return fmt.ToString(null, CultureInfo.InvariantCulture);
      }
      return value.ToString();
    }

    private void FormatMinimal(ITextStream writer, object data) {
      FormatMinimal(this, writer);
    }

    private static void FormatMinimal(AnalysisDataSet dataSet, ITextStream writer) {
      // Only property nodes write a line, as "name": value; labelled nodes add nothing themselves,
      // and results other than the property result are never written.
      if (dataSet.property != null) {
        writer.Write("\"" + dataSet.property.Replace("\"", "\\\"") + "\": ");
        // A preset formatted value is used as is; otherwise an IFormattable value is printed with
        // the invariant culture, and any other value with its own ToString.
        if (dataSet.PropertyResult.FormattedValue != null)
          writer.WriteLine(dataSet.PropertyResult.FormattedValue);
        else {
          var fv = dataSet.PropertyResult.Value as IFormattable;
          if (fv != null)
            writer.WriteLine(fv.ToString(null, CultureInfo.InvariantCulture));
          else writer.WriteLine(dataSet.PropertyResult.Value.ToString());
        }
      }
      // Nested sets are visited in order, so property lines appear depth-first in the order the
      // tree was built.
      foreach (var s in dataSet.dataSets) {
        FormatMinimal(s, writer);
      }
    }
  }
}
