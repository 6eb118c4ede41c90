/*
 * Holds one finished simulation trace and renders it as text. The constructor requires exactly one
 * more state than transitions. When continuous states are present, it also requires one continuous
 * vector per state plus variable names. The full ToString overload has two layouts: a
 * "continuous-coordinates" list of (time, values) tuples, or a table of transition labels and
 * resulting states that ends in a description of how the trace ended. TraceEndToString is shared
 * with the CSV observer.
 */
using System.Globalization;
using System.Text;

using Pelrifen.Exploration;
using Pelrifen.Exploration.Compiled;

namespace Pelrifen.Simulation;

public sealed class Trace : IFormattable
{
    private readonly IState[] states;
    private readonly double[][]? continuousStates;
    private readonly string[] continuousVariableNames;
    private readonly TransitionLabel[] transitions;
    private readonly bool allPropertiesDecided;
    private readonly TraceEnd end;

    /// <summary>
    /// continuousVariableNames may be null only when continuousStates is null.
    /// </summary>
    public Trace(IState[] states, double[][]? continuousStates, string[] continuousVariableNames, TransitionLabel[] transitions, bool allPropertiesDecided, TraceEnd end)
    {
        if (states is null)
            throw new ArgumentNullException(nameof(states));
        if (transitions is null)
            throw new ArgumentNullException(nameof(transitions));
        if (continuousStates is not null && states.Length != continuousStates.Length)
            throw new ArgumentException(null, nameof(continuousStates));
		if (continuousStates is not null && continuousVariableNames is null)
			throw new ArgumentException(null, nameof(continuousVariableNames));
		if (states.Length != transitions.Length + 1)
            throw new ArgumentException(null, nameof(transitions));

        this.states = states;
        this.continuousStates = continuousStates;
        this.continuousVariableNames = continuousVariableNames;
        this.transitions = transitions;
        this.allPropertiesDecided = allPropertiesDecided;
        this.end = end;
    }

    public IState[] States => states;
    public double[][]? ContinuousStates => continuousStates;
    public TransitionLabel[] Transitions => transitions;
    public bool AllPropertiesDecided => allPropertiesDecided;
    public TraceEnd End => end;

    public override string ToString()
    {
        // The shorter overloads use no indent and no filters, and include both the initial state
        // and the trace end.
        return ToString(0, null, null, true, true, null, CultureInfo.CurrentCulture);
    }
    public string ToString(IFormatProvider? formatProvider)
    {
        return ToString(0, null, null, true, true, null, formatProvider);
    }
    public string ToString(string? format, IFormatProvider? formatProvider)
    {
        return ToString(0, null, null, true, true, format, formatProvider);
    }
    public string ToString(int indent, Func<string, bool>? transitionFilter, Func<string, bool>? variableFilter, bool includeInitialState, bool includeTraceEnd, IFormatProvider? formatProvider)
    {
        return ToString(indent, transitionFilter, variableFilter, includeInitialState, includeTraceEnd, null, formatProvider);
    }
    public string ToString(int indent, Func<string, bool>? transitionFilter, Func<string, bool>? variableFilter, bool includeInitialState, bool includeTraceEnd, string? format, IFormatProvider? formatProvider)
    {
        var sb = new StringBuilder();
        // Missing filters accept every name.
        transitionFilter ??= str => true;
        variableFilter ??= str => true;
        var prefix = new string(' ', indent);
        // Uses formatProvider if it is a CultureInfo, else the CultureInfo it supplies, else the
        // current culture. Only the list separator comes from this; numbers are formatted with
        // formatProvider itself.
        var provider = formatProvider as CultureInfo ?? (formatProvider?.GetFormat(typeof(CultureInfo)) as CultureInfo) ?? CultureInfo.CurrentCulture;
        var listSeparator = provider.TextInfo.ListSeparator + ' ';
        if (format == "continuous-coordinates")
        {
            sb.Append(prefix);
            if (continuousStates is null || continuousStates.Length == 0)
                sb.Append("-");
            else
            {
                // The header lists "time" and each continuous variable name that passes the
                // filter.
                sb.Append("(time");
                foreach (var i in continuousVariableNames)
                    if (variableFilter(i))
                    {
                        sb.Append(listSeparator);
                        sb.Append(i);
                    }
                sb.Append("): ");
                sb.Append("{ ");
                if (continuousStates.Length != transitions.Length + 1)
                    throw new InvalidOperationException();
                bool isFirst = true;
                // Writes one tuple: the time, followed by the continuous values whose names pass
                // the variable filter.
                void AppendValue(double x, double[] values)
                {
                    sb.Append('(');
                    sb.Append(x.ToString(formatProvider));
                    for (int i = 0; i < values.Length; i++)
                        if (variableFilter(continuousVariableNames[i]))
                        {
                            sb.Append(listSeparator);
                            sb.Append(values[i].ToString(formatProvider));
                        }
                    sb.Append(')');
                }
                if (includeInitialState)
                {
                    AppendValue(0, continuousStates[0]);
                    isFirst = false;
                }
                // x is the elapsed time and grows by every delay, including delays the transition
                // filter hides. Example: delay 1.5, a jump, then delay 2 give tuples at times 1.5,
                // 1.5 and 3.5.
                double x = 0;
                for (int i = 0; i < transitions.Length; i++)
                {
                    if (transitions[i].IsDelayTransition)
                        x += transitions[i].Delay;
                    // Filter names are "delay" for delays, the label text for jumps, and "tau" for
                    // unlabelled jumps.
                    if (transitionFilter(transitions[i].IsDelayTransition ? "delay" : transitions[i].Label?.ToString() ?? "tau"))
                    {
                        if (isFirst)
                            isFirst = false;
                        else
                            sb.Append(listSeparator);
                        AppendValue(x, continuousStates[i + 1]);
                    }
                }
                sb.Append(" }");
            }
        }
        else
        {
            // Label column width in text elements, with a minimum of 4, so each grapheme cluster
            // counts as one character.
            int labelWidth = Math.Max(transitions.Length == 0 ? 0 : transitions.Max(tl => new StringInfo(tl.ToString(formatProvider)).LengthInTextElements), 4);
            // Column where the trace-end text starts, matching where state descriptions start on
            // transition lines. This is indent plus labelWidth plus " -> ", plus the extra leading
            // space added when labelWidth is 4.
            string traceEndPrefix = new string(' ', indent + (transitions.Length == 0 ? 0 : labelWidth + (labelWidth >= 5 ? 4 : 5)));

            // Despite its name, this is true when the last thing appended was a line ending that
            // must be trimmed afterwards.
            bool isFirst = false;
            string stateDescription = string.Empty;
            if (includeInitialState)
            {
                if (states.Length != transitions.Length + 1)
                    throw new InvalidOperationException();
                stateDescription = RuntimeLibrary.StateToStringFiltered(ref states[0], continuousStates?[0], continuousVariableNames, variableFilter!, null, formatProvider);
                // The state description's first character, its opening parenthesis, is dropped so
                // the rest continues the "(initial" group. An empty "()" yields "(initial)".
                sb.Append(new string(' ', indent + labelWidth - (labelWidth < 5 ? 4 : 5))).Append("(initial").Append(stateDescription == "()" ? string.Empty : ", ").AppendLine(stateDescription[1..^0]);
                isFirst = true;
            }
            for (int i = 0; i < transitions.Length; i++)
                if (transitionFilter(transitions[i].IsDelayTransition ? "delay" : transitions[i].Label?.ToString() ?? "tau"))
                {
                    sb.Append(prefix);
                    // The extra space is added only when labelWidth is at its minimum of 4.
                    if (labelWidth < 5) sb.Append(' ');
                    string label = transitions[i].ToString(formatProvider);
                    // stateDescription keeps the last printed state so the trace end can be merged
                    // into it.
                    sb.Append(label).Append(new string(' ', labelWidth - new StringInfo(label).LengthInTextElements)).Append(" -> ").AppendLine(stateDescription = RuntimeLibrary.StateToStringFiltered(ref states[i + 1], continuousStates?[i + 1], continuousVariableNames, variableFilter!, null, formatProvider));
                    isFirst = true;
                }
            if (isFirst)
                sb.Remove(sb.Length - Environment.NewLine.Length, Environment.NewLine.Length);
            if (end != TraceEnd.Open && includeTraceEnd)
            {
                // Nothing was printed, so the end text opens its own parenthesised group at the
                // state column.
                if (stateDescription.Length == 0)
                    sb.Append(traceEndPrefix).Append('(');
                else
                {
                    // Drops the closing parenthesis of the last state so the end text goes inside
                    // it. For "()" this gives, for example, "(deadlock)". Otherwise it writes ",",
                    // a new line, and the end text aligned under the state's contents.
                    sb.Remove(sb.Length - 1, 1);
                    if (stateDescription != "()")
                        sb.AppendLine(",").Append(traceEndPrefix).Append(' ');
                }
                sb.Append(TraceEndToString(allPropertiesDecided, end)).Append(')');
            }
            // An empty result is shown as an en dash.
            if (sb.Length == 0) sb.Append(prefix).Append('–');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the end reason, with ", all properties decided" appended when allPropertiesDecided
    /// is set.
    /// </summary>
    internal static string TraceEndToString(bool allPropertiesDecided, TraceEnd end)
    {
        var apd = allPropertiesDecided ? ", all properties decided" : string.Empty;
        switch (end)
        {
            case TraceEnd.Deadlock: return "deadlock" + apd;
            case TraceEnd.DeadlockAndTimelock: return "deadlock and timelock" + apd;
            case TraceEnd.CycleDetected: return "cycle detected" + apd;
            case TraceEnd.Error: return "error" + apd;
            // Other end kinds have no text of their own, so the result is either empty or "all
            // properties decided" without its leading comma.
            default:
                if (apd.Length == 0) return apd;
                return apd.Substring(2, apd.Length - 2);
        }
    }
}
