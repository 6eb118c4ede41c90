/*
 * Holds one experiment's parameter assignments and builds experiments from text. ParseExperiments
 * turns each raw string such as "a=1, b=2" into a dictionary from name to text. CreateExperiments
 * then parses each text value with the matching model parameter's type into a TypedValue. Both
 * methods report problems through the LocationErrorHandler with an empty identifier, and on the
 * first problem they return null for the whole batch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Pelrifen.Modularity
{
  public sealed class Experiment : IExperiment
  {
    /// <summary>
    /// Parameters missing from this dictionary read back as TypedValue.Empty through the indexer.
    /// </summary>
    private readonly Dictionary<String, TypedValue> parameterValues = new Dictionary<String, TypedValue>();

    public Experiment()
    {
    }

    public void Add(String name, TypedValue value)
    {
      // Dictionary.Add throws ArgumentException for a name that is already present.
      parameterValues.Add(name, value);
    }

    public TypedValue this[String parameterName]
    {
      get
      {
        if (!parameterValues.ContainsKey(parameterName))
        {
          return TypedValue.Empty;
        }

        return parameterValues[parameterName];
      }
    }

    public IEnumerable<String> Parameters
    {
      get
      {
        return parameterValues.Keys;
      }
    }

    public Int32 Count
    {
      get
      {
        return parameterValues.Count;
      }
    }

    public override String ToString()
    {
      return ToString(CultureInfo.CurrentCulture);
    }

    public String ToString(IFormatProvider provider)
    {
      if (provider == null)
      {
        provider = CultureInfo.CurrentCulture;
      }
      // Takes the list separator from the provider when it is, or can supply, a CultureInfo,
      // otherwise from the current culture, and appends a space.
      String listSeparator = (((provider as CultureInfo) ?? (CultureInfo)provider.GetFormat(typeof(CultureInfo)) ?? CultureInfo.CurrentCulture).TextInfo.ListSeparator) + " ";
      StringBuilder text = new StringBuilder();

      foreach (KeyValuePair<String, TypedValue> parameter in parameterValues)
      {
        text.Append(parameter.Key);
        text.Append("=");
        text.Append(parameter.Value.Type.FormatValue(parameter.Value.Value, provider));
        text.Append(listSeparator);
      }

      if (parameterValues.Count != 0)
      {
        // Drops the last two characters appended after the final pair; with separator "," the text
        // reads "x=1, y=2".
        text.Remove(text.Length - 2, 2);
      }

      return text.ToString();
    }

    public static IExperiment[] CreateExperiments(IEnumerable<IExperimentParameter> parameters, Dictionary<String, String>[] parsedExperiments, IFormatProvider provider, LocationErrorHandler leh)
    {
      if (parameters == null)
      {
        throw new ArgumentNullException("parameters");
      }
      if (leh == null)
      {
        throw new ArgumentNullException("leh");
      }

      // No parsed input gives an empty array, so a null result only comes from a reported error.
      if (parsedExperiments == null ||
        parsedExperiments.Length == 0)
      {
        return new IExperiment[0];
      }

      // ToDictionary throws ArgumentException if two parameters share a name.
      Dictionary<String, IExperimentParameter> ep = parameters.ToDictionary(delegate(IExperimentParameter param)
      {
        return param.Name;
      });

      IExperiment[] experiments = new IExperiment[parsedExperiments.Length];
      for (Int32 i = 0; i < parsedExperiments.Length; ++i)
      {
        Experiment experiment = new Experiment();
        // Parameters not mentioned in an experiment are not added to it.
        experiments[i] = experiment;

        foreach (KeyValuePair<String, String> setting in parsedExperiments[i])
        {
          String parameter = setting.Key;
          String value = setting.Value;

          if (!ep.ContainsKey(parameter))
          {
            leh("", String.Format("The model does not have a parameter named \"{0}\".", parameter), Severity.Error);
            // One bad setting discards the whole batch, including experiments already built.
            return null;
          }

          Object parameterValue;
          if (!ep[parameter].Type.TryParseValue(value, provider, out parameterValue))
          {
            leh("", String.Format("\"{0}\" is not a valid value for model parameter \"{1}\".", value, parameter), Severity.Error);
            return null;
          }

          experiment.Add(parameter, new TypedValue(parameterValue, ep[parameter].Type));
        }
      }

      return experiments;
    }

    public static Dictionary<String, String>[] ParseExperiments(String[] rawExperiments, LocationErrorHandler leh, String listSeparator = ",")
    {
      if (leh == null)
      {
        throw new ArgumentNullException("leh");
      }

      // No raw input yields a single empty experiment, so callers still get one run with no
      // assignments.
      if (rawExperiments == null ||
        rawExperiments.Length == 0)
      {
        return new Dictionary<String, String>[] { new Dictionary<String, String>() };
      }

      Dictionary<String, String>[] experiments = new Dictionary<String, String>[rawExperiments.Length];
      for (Int32 i = 0; i < rawExperiments.Length; ++i)
      {
        Dictionary<String, String> experiment = new Dictionary<String, String>();
        experiments[i] = experiment;

        // Splitting "a=1, b=2" on '=' gives ["a", "1, b", "2"]; each middle column holds a value
        // followed by the next parameter name.
        String[] columns = rawExperiments[i].Split('=');
        if (columns.Length < 2)
        {
          leh("", "Invalid experiment specification: expected list of assignments.", Severity.Error);
          return null;
        }

        String parameter = columns[0].Trim();
        for (Int32 j = 1; j < columns.Length; ++j)
        {
          String value;
          // nextParameter keeps the name that this column's value belongs to, while parameter
          // moves on to the name found after the separator.
          String nextParameter = parameter;
          if (j == columns.Length - 1)
          {
            value = columns[j];
          }
          else
          {
            // The last separator splits value from name, so values may contain the separator:
            // "1,2, b" yields value "1,2" and next name "b".
            Int32 index = columns[j].LastIndexOf(listSeparator);
            if (index < 0)
            {
              leh("", "Invalid experiment specification: expected list of assignments.", Severity.Error);
              return null;
            }
            value = columns[j].Substring(0, index);
            parameter = columns[j].Substring(index + listSeparator.Length).Trim();
          }
          value = value.Trim();

          // A name may appear only once within one experiment, but it may appear again in other
          // experiments.
          if (experiment.ContainsKey(nextParameter))
          {
            leh("", String.Format("Model parameter \"{0}\" is specified more than once within the same experiment.", nextParameter), Severity.Error);
            return null;
          }

          experiment.Add(nextParameter, value);
        }
      }

      return experiments;
    }
  }
}
