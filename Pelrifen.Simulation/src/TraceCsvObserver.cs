/*
 * Writes traces as CSV rows, separated by the list separator of the given culture. The first trace
 * is preceded by a header row, and each later trace by a blank line. Every row begins with the
 * trace number, an empty column, a type (initial, delay, jump or the trace-end text) and a label
 * column. These are followed by one True/False column per component showing whether it took part,
 * a blank column, and then the filtered state variables and continuous variables. Text columns are
 * always quoted; values are quoted only when they contain the separator or a quote.
 */
using Pelrifen.Exploration;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation;

sealed class TraceCsvObserver<T> : TraceStreamObserver<T> where T : struct, IState<T>
{
	private readonly StreamWriter sw;
	private readonly string[]? componentNames;
	private readonly string[]? continuousVariableNames;
	private readonly IFormatProvider provider;
	private readonly string listSeparator;

	public TraceCsvObserver(Stream stream, string[]? componentNames, string[]? continuousVariableNames, Func<string, bool>? actionFilter, Func<string, bool>? variableFilter, bool includeInitialState, bool includeTraceEnd, bool observeIntermediateDelays, IFormatProvider? provider = null) : base(stream, actionFilter, variableFilter, includeInitialState, includeTraceEnd, observeIntermediateDelays)
	{
		sw = new StreamWriter(stream);
		this.componentNames = componentNames;
		this.continuousVariableNames = continuousVariableNames;
		this.provider = provider ?? System.Globalization.CultureInfo.CurrentCulture;
		// Same fallback as Trace.ToString: the provider if it is a CultureInfo, else the
		// CultureInfo it supplies, else the current culture.
		listSeparator = (this.provider as System.Globalization.CultureInfo ?? this.provider.GetFormat(typeof(System.Globalization.CultureInfo)) as System.Globalization.CultureInfo ?? System.Globalization.CultureInfo.CurrentCulture).TextInfo.ListSeparator;
	}

	public override void OnStartExperiment(string experiment)
	{
		if (!string.IsNullOrEmpty(experiment))
		{
			WriteString(@"Experiment: " + experiment);
			sw.WriteLine();
		}
	}

	public override void OnStart(ref T initialState, double[] continuousInitialState = null)
	{
		base.OnStart(ref initialState, continuousInitialState);
		// traceCount is incremented here, so the first trace is numbered 1 and all rows of a trace
		// share its number.
		if (traceCount++ == 0)
			WriteHeader(initialState);
		else
			sw.WriteLine();
		// Five separators come before the component columns, matching the header; the label column
		// stays empty.
		if (includeInitialState)
		{
			WriteValue(traceCount.ToString(provider));
			sw.Write(listSeparator);
			sw.Write(listSeparator);
			WriteString(@"initial");
			sw.Write(listSeparator);
			sw.Write(listSeparator);
			sw.Write(listSeparator);
			WriteInvolvedComponents(null);
			WriteStateValues(initialState, continuousInitialState);
			sw.WriteLine();
		}
	}

	public override void OnDelay(ref T targetState, double[] continuousTargetState = null)
	{
		// NaN stands for an unknown duration and leaves the label column empty.
		OnDelay(double.NaN, ref targetState, continuousTargetState);
	}
	public override void OnDelay(double delay, ref T targetState, double[] continuousTargetState = null)
	{
		if (transitionFilter is null || transitionFilter("delay"))
		{
			WriteValue(traceCount.ToString(provider));
			sw.Write(listSeparator);
			sw.Write(listSeparator);
			WriteString(@"delay");
			sw.Write(listSeparator);
			// The duration goes in the Label column; infinite durations print as ∞ or -∞.
			if (!double.IsNaN(delay))
				WriteValue(DoubleInfinityToString(delay));
			sw.Write(listSeparator);
			sw.Write(listSeparator);
			WriteInvolvedComponents(null);
			WriteStateValues(targetState, continuousTargetState);
			sw.WriteLine();
		}
	}
	public override void OnJump(string label, int[] transitions, ref T targetState, double[] continuousTargetState = null)
	{
		if (transitionFilter is null || transitionFilter(label))
		{
			WriteValue(traceCount.ToString(provider));
			sw.Write(listSeparator);
			sw.Write(listSeparator);
			WriteString(@"jump");
			sw.Write(listSeparator);
			WriteString(label);
			sw.Write(listSeparator);
			sw.Write(listSeparator);
			WriteInvolvedComponents(transitions);
			WriteStateValues(targetState, continuousTargetState);
			sw.WriteLine();
		}
	}

	public override void OnEnd(bool allPropertiesDecided, TraceEnd end)
	{
		if (includeTraceEnd)
		{
			WriteValue(traceCount.ToString(provider));
			sw.Write(listSeparator);
			sw.Write(listSeparator);
			// Trace-end rows stop after the label column and have no component or state values.
			WriteString(Trace.TraceEndToString(allPropertiesDecided, end));
			sw.Write(listSeparator);
			sw.Write(listSeparator);
			sw.WriteLine();
		}
		// Flushing after each trace makes finished traces visible in the stream before the next
		// one starts.
		sw.Flush();
		base.OnEnd(allPropertiesDecided, end);
	}
	public override void Cancel()
	{
		sw.Flush();
		base.Cancel();
	}

	/// <summary>
	/// Null transitions, as for initial and delay rows, leave each component column empty. An entry
	/// of -1 means the component did not take part. The trailing separator fills the blank column
	/// after the component names in the header.
	/// </summary>
	private void WriteInvolvedComponents(int[] transitions)
	{
		if (componentNames is null)
			return;
		for (int i = 0; i < componentNames.Length; i++)
		{
			if (transitions is not null)
				WriteValue((transitions[i] != -1).ToString());
			sw.Write(listSeparator);
		}
		sw.Write(listSeparator);
	}
	private void WriteStateValues(IState state, double[] continuousState)
	{
		var n = state.VariableNames;
		var t = state.VariableTypes;
		for (int i = 0; i < n.Length; i++)
        {
			if (variableFilter is null || variableFilter(n[i]))
			{
				// Double variables go through DoubleInfinityToString so that infinities print as
				// ∞; other types use their own formatting.
				if (t[i] == TypeInfo.Double)
					WriteValue(DoubleInfinityToString((double)state.GetVariableValue(i)));
				else
					WriteValue(t[i].FormatValue(state.GetVariableValue(i), provider));
				sw.Write(listSeparator);
			}
        }
		// Continuous values follow the discrete ones, in the same order as
		// continuousVariableNames.
		if (continuousState is not null)
			for (int i = 0; i < continuousState.Length; i++)
				if (variableFilter is null || variableFilter(continuousVariableNames[i]))
				{
					WriteValue(DoubleInfinityToString(continuousState[i]));
					sw.Write(listSeparator);
				}
	}
	private void WriteHeader(IState state)
	{
		WriteString(@"Trace");
		sw.Write(listSeparator);
		sw.Write(listSeparator);
		WriteString(@"Status/Type");
		sw.Write(listSeparator);
		WriteString(@"Label");
		sw.Write(listSeparator);
		sw.Write(listSeparator);
		if (componentNames is not null)
		{
			foreach (var v in componentNames)
			{
				WriteString(v);
				sw.Write(listSeparator);
			}
			sw.Write(listSeparator);
		}
		foreach (var v in state.VariableNames)
			if (variableFilter is null || variableFilter(v))
			{
				WriteString(v);
				sw.Write(listSeparator);
			}
		if (continuousVariableNames is not null)
			foreach (var v in continuousVariableNames)
				if (variableFilter is null || variableFilter(v))
				{
					WriteString(v);
					sw.Write(listSeparator);
				}
		sw.WriteLine();
	}
	private void WriteString(string str)
	{
		sw.Write('"');
		// Quotes inside the text are doubled, so a"b becomes "a""b".
		sw.Write(str.Replace(@"""", @""""""));
		sw.Write('"');
	}
	public override void Dispose()
	{
		// Disposing the StreamWriter also closes the underlying stream.
		sw.Dispose();
		base.Dispose();
	}

	private string DoubleInfinityToString(double d)
	{
		if (double.IsPositiveInfinity(d))
			return "∞";
		else if (double.IsNegativeInfinity(d))
			return "-∞";
		else
			return d.ToString(provider);
	}
	private void WriteValue(string value)
	{
		// Example: with separator "," the value 1,5 is written in quotes as "1,5", while 1.5 is
		// written as is.
		if (value.Contains(listSeparator) || value.Contains(@""""))
		{
			sw.Write('"');
			sw.Write(value.Replace(@"""", @""""""));
			sw.Write('"');
		}
		else
			sw.Write(value);
	}
}
