using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Linq;

using System.Diagnostics.CodeAnalysis;



// For Visual Studio's Code Cleanup:
#pragma warning disable format


namespace Pelrifen.Modularity
{
	/// <summary>
	///   Represents an experiment, that is, a set of parameters, their types, and their values.
	/// </summary>
	/// <remarks>
	///   <para>
	///     This class implements the <see cref="IExperiment" /> interface.
	///   </para>
	///   <para>
	///     This class cannot be inherited.
	///   </para>
	/// </remarks>
	public sealed class Experiment
		: IExperiment
	{
		/// <summary>
		/// Keys use the default case-sensitive string comparer.
		/// </summary>
		private readonly Dictionary<string, TypedValue> parameterValues = new Dictionary<string, TypedValue>();


		/// <summary>
		///   Initialises a new <see cref="Experiment" />.
		/// </summary>
		public Experiment()
		{
		}


		/// <summary>
		///   Adds an experiment parameter.
		/// </summary>
		/// <param name="name">
		///   The name of the experiment parameter to add.
		/// </param>
		/// <param name="value">
		///   The value of the experiment parameter to add.
		/// </param>
		/// <exception cref="ArgumentNullException">
		///   <paramref name="name" /> is <see langword="null" />.
		/// </exception>
		/// <exception cref="ArgumentException">
		///   There is already an experiment parameter named <paramref name="name" />.
		/// </exception>
		public void Add(string name, TypedValue value)
		{
			if (name == null)
				throw new ArgumentNullException(nameof(name));
			// Dictionary.Add throws ArgumentException for a name already present, which gives the
			// documented duplicate error.
			parameterValues.Add(name, value);
		}


		/// <summary>
		///   Gets the value of the experiment parameter of a given name.
		/// </summary>
		/// <param name="parameterName">
		///   The name of the experiment parameter whose value to retrieve.
		/// </param>
		/// <value>
		///   The value of the experiment parameter named <paramref name="parameterName" />, or <see cref="TypedValue.Empty" /> if there is no experiment parameter so named.
		/// </value>
		public TypedValue this[string parameterName]
		{
			get
			{
				// A missing name yields TypedValue.Empty rather than throwing. A null name still
				// throws from ContainsKey.
				if(!parameterValues.ContainsKey(parameterName))
					return TypedValue.Empty;

				return parameterValues[parameterName];
			}
		}


		/// <summary>
		///   Gets an enumerable collection of all experiment parameter names.
		/// </summary>
		/// <value>
		///   An enumerable collection of all experiment parameter names.
		/// </value>
		public IEnumerable<string> Parameters
			=> parameterValues.Keys;


		/// <summary>
		///   Gets the number of experiment parameters.
		/// </summary>
		/// <value>
		///   An <see cref="int" /> containing the number of experiment parameters.
		/// </value>
		public int Count
			=> parameterValues.Count;


		/// <summary>
		///   Returns the current culture-specific string representation of this <see cref="Experiment" />.
		/// </summary>
		/// <returns>
		///   A <see cref="string" /> containing the current culture-specific string representation of this <see cref="Experiment" />, using the <see cref="CultureInfo.CurrentCulture" /> instance.
		/// </returns>
		public override string ToString()
			=> ToString(CultureInfo.CurrentCulture);


		/// <summary>
		///   Returns the culture-specific string representation of this <see cref="Experiment" /> using the specified culture information.
		/// </summary>
		/// <param name="provider">
		///   An <see cref="IFormatProvider" /> object that supplies culture-specific formatting information, or <see langword="null" /> to use the <see cref="CultureInfo.CurrentCulture" /> instance.
		/// </param>
		/// <returns>
		///   A <see cref="string" /> containing the culture-specific string representation of this <see cref="Experiment" /> using the given culture information.
		/// </returns>
		public string ToString(IFormatProvider? provider)
		{
			provider ??= CultureInfo.CurrentCulture;

			// The separator is the culture's list separator plus one space. A provider that is not
			// a CultureInfo and returns none from GetFormat falls back to the current culture.
			var sep = ((CultureInfo) (provider as CultureInfo ?? provider.GetFormat(typeof(CultureInfo)) ?? CultureInfo.CurrentCulture)).TextInfo.ListSeparator + " ";

			var sb = new StringBuilder();

			foreach (var parameter in parameterValues)
			{
				sb.Append(parameter.Key);
				sb.Append('=');
				sb.Append(parameter.Value.Type.FormatValue(parameter.Value.Value, provider));
				sb.Append(sep);
			}

			if (parameterValues.Count > 0)
			{
				// Drops the last two characters, which matches a one-character list separator plus
				// its space. For example, "a=1, b=2, " becomes "a=1, b=2".
				sb.Remove(sb.Length - 2, 2);
			}

			return sb.ToString();
		}


		/// <summary>
		///   Creates sets of <see cref="IExperiment" />s.
		/// </summary>
		/// <param name="parsedExperiments">
		///   An array of (unordered) dictionaries of assignments for each intended set of experiments, each dictionary representing one experiment.
		/// </param>
		/// <param name="remove">
		///   If <see langword="true" />, any parsed assignment whose decoded model parameter matches a <see cref="IExperimentParameter" /> of the experiment set is removed from the eponymous dictionary in <paramref name="parsedExperiments" />.
		/// </param>
		/// <param name="models">
		///   An array of models to create experiment sets for.
		/// </param>
		/// <param name="analysisEngine">
		///   The analysis engine to query experiment parameters from.
		/// </param>
		/// <param name="analysisParameters">
		///   The analysis engine's configuration to query experiment parameters from.
		/// </param>
		/// <param name="provider">
		///   An <see cref="IFormatProvider" /> object that supplies culture-specific parsing information, or <see langword="null" /> to use the <see cref="CultureInfo.CurrentCulture" /> instance.
		/// </param>
		/// <param name="errors">
		///   An error handler that receives any parsing errors.
		/// </param>
		/// <param name="ignoreExtras">
		///   If <see langword="true" />, assignments of parameters that are not known to the analysis engine are ignored.
		/// </param>
		/// <param name="collapseIfAllEmpty">
		///   If <see langword="true" /> and all experiment sets would be empty, the resulting experiment set is reduced to a single experiment.
		/// </param>
		/// <returns>
		///   An <see cref="IExperiment" />[<paramref name="models" />.Length][].
		/// </returns>
		/// <seealso cref="CreateExperiments" />
		public static IExperiment[]?[] CreateExperimentSets(
			Dictionary<string, string>?[][] parsedExperiments,
			bool remove,
			IModel?[] models,
			IAnalysisEngine analysisEngine,
			IParameterObject analysisParameters,
			IFormatProvider? provider,
			IErrorHandler errors,
			bool ignoreExtras = false,
			bool collapseIfAllEmpty = false)
		{
			// parsedExperiments is indexed in parallel with models, so it must have at least
			// models.Length entries.
			var experiments = new IExperiment[models.Length][];

			for (int i = 0; i < models.Length; ++i)
			{
				// Values here are parsed with the given provider, or the current culture if none.
				// Errors are attributed to the model's original document and to the analysis
				// engine.
				experiments[i] = CreateExperiments(analysisEngine.GetExperimentParameters(analysisParameters, models[i]), parsedExperiments[i], remove, provider ?? CultureInfo.CurrentCulture, errors.GetLocationErrorHandler(new DocumentLocation(models[i]!.OriginalDocument), analysisEngine.Id), ignoreExtras, collapseIfAllEmpty);

				// A failure for any model makes the whole result null; the reason has already gone
				// to the error handler.
				if(experiments[i] == null)
					return null!;
			}

			return experiments;
		}


		/// <summary>
		///   Creates <see cref="IExperiment" />s from parsed assignments and a set of experiment parameters.
		/// </summary>
		/// <param name="parameters">
		///   The experiment parameters an <see cref="IExperiment" />.
		/// </param>
		/// <param name="parsedExperiments">
		///   An array of (unordered) dictionaries of assignments, each dictionary representing one experiment.
		/// </param>
		/// <param name="remove">
		///   If <see langword="true" />, any parsed assignment whose decoded model parameter matches a <see cref="IExperimentParameter" /> of the experiment set is removed from the eponymous dictionary in <paramref name="parsedExperiments" />.
		/// </param>
		/// <param name="provider">
		///   An <see cref="IFormatProvider" /> object that supplies culture-specific parsing information, or <see langword="null" /> to use the <see cref="CultureInfo.CurrentCulture" /> instance.
		/// </param>
		/// <param name="leh">
		///   A location error handler that receives any parsing errors.
		/// </param>
		/// <param name="ignoreExtras">
		///   If <see langword="true" />, assignments of parameters that are not known to the model are ignored.
		/// </param>
		/// <param name="collapseIfAllEmpty">
		///   If <see langword="true" /> and all experiment sets would be empty, the resulting experiment set is reduced to a single experiment.
		/// </param>
		/// <returns>
		///   An <see cref="IExperiment" />[<paramref name="parsedExperiments" />.Length].
		/// </returns>
		/// <exception cref="ArgumentNullException">
		///   <paramref name="parameters" /> or <paramref name="leh" /> are <see langword="null" />.
		/// </exception>
		/// <seealso cref="CreateExperimentSets" />
		public static IExperiment[]? CreateExperiments(
			IEnumerable<IExperimentParameter> parameters,
			Dictionary<string, string>?[] parsedExperiments,
			bool remove,
			IFormatProvider? provider,
			LocationErrorHandler leh,
			bool ignoreExtras = false,
			bool collapseIfAllEmpty = false)
		{
			if (parameters == null)
				throw new ArgumentNullException(nameof(parameters));
			if (leh == null)
				throw new ArgumentNullException(nameof(leh));

			// No assignments yields one experiment with no parameters, so callers always get at
			// least one run.
			if (parsedExperiments == null || parsedExperiments.Length == 0)
			{
				return new IExperiment[]
				{
					new Experiment()
				};
			}

			// ToDictionary throws ArgumentException if two experiment parameters share a name.
			var qparams = parameters.ToDictionary(ep => ep.Name);
			var experiments = new IExperiment[parsedExperiments.Length];
			bool allEmpty = true;

			for (int i = 0; i < parsedExperiments.Length; ++i)
			{
				var experiment = new Experiment();
				experiments[i] = experiment;

				// Each element must be non-null here, despite the nullable element type.
				var applied = new List<string>(parsedExperiments[i]!.Count);

				foreach (var kvp in parsedExperiments[i]!)
				{
					var name = kvp.Key;
					var value = kvp.Value;

					// An unknown name is either skipped, or it reports one error and aborts the
					// whole call with null.
					if (!qparams.ContainsKey(name))
					{
						if (ignoreExtras)
						{
							// Ignore unknown assignment.
							continue;
						}
						else
						{
							leh(string.Empty, $"The model does not have a parameter named \"{name}\".", Severity.Error);
							return null;
						}
					}

					// The parameter's type parses the raw string. The first value that fails to
					// parse aborts the whole call with null.
					if (!qparams[name].Type.TryParseValue(value, provider, out var typedvalue))
					{
						leh(string.Empty, $"\"{value}\" is not a valid value for model parameter \"{name}\".", Severity.Error);
						return null;
					}

					experiment.Add(name, new TypedValue(typedvalue!, qparams[name].Type));

					// Names are collected and removed after the loop, because removing entries
					// from the dictionary being enumerated would invalidate the enumerator.
					applied.Add(name);
					// allEmpty spans all experiments; skipped unknown assignments do not count as
					// applied.
					allEmpty = false;
				}

				if (remove)
				{
					foreach (var name in applied)
					{
						parsedExperiments[i]!.Remove(name);
					}
				}
			}

			// When nothing was applied anywhere (for example three blank experiments), the result
			// collapses to a single empty experiment.
			if (collapseIfAllEmpty && allEmpty)
			{
				return new IExperiment[]
				{
					new Experiment()
				};
			}

			// Otherwise there is one experiment per parsed dictionary, including empty ones.
			return experiments;
		}


		/// <summary>
		///   Parses an array of raw experiment assignments into an array of dictionaries of parsed assignments.
		/// </summary>
		/// <param name="rawExperiments">
		///   An array of raw experiment assignments.
		/// </param>
		/// <param name="leh">
		///   A location error handler that receives any parsing errors.
		/// </param>
		/// <param name="listSeparator">
		///   The string that separates items in the list of assignments.
		/// </param>
		/// <returns>
		///   A <see cref="Dictionary{TKey, TValue}" />[<paramref name="rawExperiments" />.Length].
		/// </returns>
		/// <exception cref="ArgumentNullException">
		///   <paramref name="leh" /> is <see langword="null" />.
		/// </exception>
		public static Dictionary<string, string>?[] ParseExperiments(
			string[]? rawExperiments,
			LocationErrorHandler leh,
			string listSeparator = ",")
		{
			if (leh == null)
				throw new ArgumentNullException(nameof(leh));

			// Null or empty input yields one empty dictionary, matching the single default
			// experiment in CreateExperiments.
			if (rawExperiments == null || rawExperiments.Length == 0)
			{
				return new Dictionary<string, string>?[]
				{
					new Dictionary<string, string>()
				};
			}

			var experiments = new Dictionary<string, string>?[rawExperiments.Length];

			for (int i = 0; i < rawExperiments.Length; ++i)
			{
				// A blank entry still gets an empty dictionary, never null.
				experiments[i] = new Dictionary<string, string>();

				var experiment = rawExperiments[i].Trim();

				if (experiment.Length == 0)
				{
					// (Nothing to do.)
					continue;
				}

				// Splitting on '=' leaves each middle piece holding the previous value and the
				// next name, divided by the last separator. For example, "a=1,2,b=3" splits into
				// "a", "1,2,b" and "3", giving a="1,2" and b="3".
				var assignments = experiment.Split('=');

				// Text without any '=' is rejected.
				if (assignments.Length < 2)
				{
					leh(string.Empty, "Invalid experiment specification: expected list of assignments.", Severity.Error);
					return null!;
				}

				var name = assignments[0].Trim();

				for (int j = 1; j < assignments.Length; ++j)
				{
					string value;
					// The current key is captured before name is overwritten with the next
					// parameter's name.
					string key = name;

					if (j == assignments.Length - 1)
					{
						value = assignments[j];
					}
					else
					{
						// The last occurrence is used so that earlier separators stay part of the
						// value.
						int index = assignments[j].LastIndexOf(listSeparator);

						// A middle piece without a separator, as in "a=1=2", cannot be split into
						// value and name.
						if (index < 0)
						{
							leh(string.Empty, "Invalid experiment specification: expected list of assignments.", Severity.Error);
							return null!;
						}

						value = assignments[j].Substring(0, index);
						name = assignments[j].Substring(index + listSeparator.Length).Trim();
					}

					value = value.Trim();

					// A duplicate name within one experiment is rejected. The same name may appear
					// in different experiments.
					if (experiments[i]!.ContainsKey(key))
					{
						leh(string.Empty, $"Model parameter \"{key}\" is specified more than once within the same experiment.", Severity.Error);
						return null!;
					}

					experiments[i]!.Add(key, value);
				}
			}

			return experiments;
		}
	}
}
