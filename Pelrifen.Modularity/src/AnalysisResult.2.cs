using System;
using System.Globalization;
using Pelrifen.Serialization;

namespace Pelrifen.Modularity {
  /// <summary>
  /// Describes the analysis result of a property of a model.
  /// </summary>
  public sealed class AnalysisResult : ISerializable {
    private readonly string label;
    private readonly string type;
    private readonly object value;
    private readonly string unit;
    private readonly string formattedValue;

    /// <summary>
    /// Initializes a new instance of the <see cref="AnalysisResult" /> class.
    /// </summary>
    public AnalysisResult(string label, object value, string unit = null, string formattedValue = null) {
      if (label == null) throw new ArgumentNullException(nameof(label));
      this.label = label;
      this.value = value;
      this.unit = unit;
      this.formattedValue = formattedValue;
      // A value must be a bool, int, long, short, Rational, double or string. Anything else,
      // including null, throws. The type tag is what gets serialized.
      if (value is bool) {
        this.type = "bool";
      }
      else if (value is int || value is long || value is short) {
        this.type = "int";
      }
      else if (value is Rational) {
        this.type = "rational";
      }
      else if (value is double) {
        this.type = "decimal";
      }
      else if (value is string) {
        this.type = "string";
      }
      else {
        throw new ArgumentException();
      }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AnalysisResult" /> class.
    /// </summary>
    public AnalysisResult(IDeserializer deserializer, Location location) {
      this.label = deserializer.GetString("label");
      this.type = deserializer.GetString("type");
      // Deserialization does not check the type tag or the value.
      this.value = deserializer.GetValue("value", null);
      if (deserializer.HasValue("unit"))
        this.unit = deserializer.GetString("unit");
      if (deserializer.HasValue("formatted-value"))
        this.formattedValue = deserializer.GetString("formatted-value");
    }

    Type ISerializable.SerializationType => null;

    /// <summary>
    /// Called during serialization to read serialized values from the
    /// current object.
    /// </summary>
    public void GetObjectData(ISerializer serializer) {
      serializer.AddValue("label", this.label);
      serializer.AddValue("type", this.type);
      serializer.AddValue("value", this.value);
      serializer.AddValue("unit", this.unit);
      serializer.AddValue("formatted-value", this.formattedValue);
    }

    object ISerializable.GetObjectData(ContextHandler handler) {
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Gets the label of the analysis result.
    /// </summary>
    public string Label => this.label;

    /// <summary>
    /// Gets the type of the analysis result.
    /// </summary>
    public string Type => this.type;

    /// <summary>
    /// Gets the value of the analysis result.
    /// </summary>
    public object Value => this.value;

    /// <summary>
    /// Gets the unit of the analysis result, or null if it is unitless.
    /// </summary>
    public string Unit => this.unit;

    /// <summary>
    /// Gets the formatted value of the analysis result, or null if it is unformatted.
    /// </summary>
    public string FormattedValue => this.formattedValue;

    /// <summary>
    /// Returns a <see cref="string"/> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="string"/> that represents this instance.
    /// </returns>
    public override string ToString() {
      return this.ToString(0, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Converts the value of this instance to its equivalent string representation using the specified culture-specific format information and indentation.
    /// </summary>
    /// <param name="indent">Indentation to use.</param>
    /// <param name="provider">An <see cref="IFormatProvider" /> that supplies culture-specific formatting information.</param>
    /// <returns>
    /// The string representation of the value of this instance.
    /// </returns>
    public string ToString(int indent, IFormatProvider provider) {
      // The label is padded to the given width with at least one space. For example, "Time" with
      // width 8 becomes "Time:" followed by 3 spaces.
      var label = this.label + ":" + new string(' ', Math.Max(1, indent - this.label.Length - 1));
      if (this.formattedValue != null)
        return label + this.formattedValue;

      var value = this.value;
      var str = value as string;
      if (str != null)
        return label + str;
      if (value is bool) {
        var bol = (bool)value;
        return label + bol.ToString(provider);
      }
      // Int, short and Rational values are normalized to long or double so the unit handling below
      // is shared.
      if (value is int) {
        var i = (int)value;
        value = (long)i;
      }
      if (value is short) {
        var s = (short)value;
        value = (long)s;
      }
      if (value is Rational) {
        var r = (Rational)value;
        value = (double)r;
      }
      if (value is long) {
        var l = (long)value;
        if (this.unit == "s")
          return label + l.ToString(provider) + ".0\u202Fs";
        if (this.unit == "ms")
          return label + l.ToString(provider) + "\u202Fms";
        if (this.unit == "B")
          return label + ((double)l / (1024 * 1024)).ToString("F2", provider) + "\u202FMB";
        return label + l.ToString(provider);
      }
      if (value is double) {
        var d = (double)value;
        if (this.unit == "s")
          return label + d.ToString("F1", provider) + "\u202Fs";
        if (this.unit == "ms")
          return label + d.ToString("F1", provider) + "\u202Fms";
        return label + d.ToString(provider);
      }
      if (value is decimal) {
        var d = (decimal)value;
        if (this.unit == "s")
          return label + d.ToString("F1", provider) + "\u202Fs";
        if (this.unit == "ms")
          return label + d.ToString("F1", provider) + "\u202Fms";
        return label + d.ToString(provider);
      }
      throw new NotImplementedException();
    }
  }
}
