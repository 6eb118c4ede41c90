/*
 * Writes simulation traces as CSV, separating cells with the list separator of the chosen culture.
 * The header is written once, from the first trace's initial state. Each row holds: trace number,
 * a blank spacer, row type, label or delay, a blank spacer, one cell per component, another
 * spacer, then the filtered discrete and continuous variable values. Traces are separated by an
 * empty line.
 */
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using System;
using System.Globalization;
using System.IO;

namespace Pelrifen.Simulation
{
    internal sealed class TraceCsvObserver<T> : TraceStreamObserver<T> where T : struct, IState<T>
    {
        private readonly string[] componentNames;
        private readonly string[] continuousVariableNames;
        private readonly IFormatProvider provider;
        private readonly StreamWriter sw;
        private readonly string listSeparator;

        /// <summary>
        /// provider defaults to the current culture and controls both number formatting and the
        /// list separator.
        /// </summary>
        public TraceCsvObserver(Stream stream, string[] componentNames, string[] continuousVariableNames, Func<string, bool> actionFilter, Func<string, bool> variableFilter, bool includeInitialState, bool includeTraceEnd, bool observeIntermediateDelays, IFormatProvider provider = null) : base(stream, actionFilter, variableFilter, includeInitialState, includeTraceEnd, observeIntermediateDelays)
        {
            this.sw = new StreamWriter(stream);

            this.componentNames = componentNames;
            this.continuousVariableNames = continuousVariableNames;
            this.provider = provider ?? CultureInfo.CurrentCulture;

            // The separator comes from provider when it is a CultureInfo, else from
            // provider.GetFormat, else from the current culture. For example, it is "," for en-US
            // and ";" for de-DE.
            this.listSeparator = ((CultureInfo)(this.provider as CultureInfo ?? this.provider.GetFormat(typeof(CultureInfo)) ?? CultureInfo.CurrentCulture)).TextInfo.ListSeparator;
        }

        public override void OnStartExperiment(string experiment)
        {
            // A null or empty experiment name writes nothing.
            if (!string.IsNullOrEmpty(experiment))
            {
                WriteString("Experiment: " + experiment);
                sw.WriteLine();
            }
        }

        public override void OnStart(ref T initialState, double[] continuousInitialState = null)
        {
            base.OnStart(ref initialState, continuousInitialState);

            // traceCount numbers the traces starting at 1. Only the first trace writes the header;
            // each later trace is preceded by an empty line.
            if (++this.traceCount == 1)
            {
                WriteHeader((IState)initialState);
            }
            else
            {
                this.sw.WriteLine();
            }

            // The label cell of the initial row stays empty, and WriteInvolvedComponents(null)
            // leaves the component cells empty.
            if (this.includeInitialState)
            {
                WriteValue(this.traceCount.ToString(this.provider));
                this.sw.Write(this.listSeparator);
                this.sw.Write(this.listSeparator);
                WriteString("initial");
                this.sw.Write(this.listSeparator);
                this.sw.Write(this.listSeparator);
                this.sw.Write(this.listSeparator);
                WriteInvolvedComponents(null);
                WriteStateValues((IState)initialState, continuousInitialState);
                this.sw.WriteLine();
            }
        }

        public override void OnDelay(ref T targetState, double[] continuousTargetState = null)
        {
            // NaN means no duration is known, and it leaves the label cell empty.
            OnDelay(double.NaN, ref targetState, continuousTargetState);
        }

        public override void OnDelay(double delay, ref T targetState, double[] continuousTargetState = null)
        {
            // Delays are filtered under the name "delay", the same way jumps are filtered by their
            // label.
            if (this.transitionFilter == null || this.transitionFilter("delay"))
            {
                WriteValue(this.traceCount.ToString(this.provider));
                this.sw.Write(this.listSeparator);
                this.sw.Write(this.listSeparator);
                WriteString("delay");
                this.sw.Write(this.listSeparator);
                // Infinite delays print as ∞ or -∞ through DoubleInfinityToString.
                if (!double.IsNaN(delay))
                    WriteValue(DoubleInfinityToString(delay));
                this.sw.Write(this.listSeparator);
                this.sw.Write(this.listSeparator);
                WriteInvolvedComponents(null);
                WriteStateValues((IState)targetState, continuousTargetState);
                this.sw.WriteLine();
            }
        }

        public override void OnJump(string label, int[] transitions, ref T targetState, double[] continuousTargetState = null)
        {
            if (this.transitionFilter == null || this.transitionFilter(label))
            {
                WriteValue(this.traceCount.ToString(this.provider));
                this.sw.Write(this.listSeparator);
                this.sw.Write(this.listSeparator);
                WriteString("jump");
                this.sw.Write(this.listSeparator);
                WriteString(label);
                this.sw.Write(this.listSeparator);
                this.sw.Write(this.listSeparator);
                // Marks which components took part in the jump.
                WriteInvolvedComponents(transitions);
                WriteStateValues((IState)targetState, continuousTargetState);
                this.sw.WriteLine();
            }
        }

        /// <summary>
        /// The end row carries only the trace number and status. It is written only when
        /// includeTraceEnd is set, but the writer is flushed after every trace either way.
        /// </summary>
        public override void OnEnd(bool allPropertiesDecided, TraceEnd end)
        {
            if (this.includeTraceEnd)
            {
                WriteValue(this.traceCount.ToString(this.provider));
                this.sw.Write(this.listSeparator);
                this.sw.Write(this.listSeparator);
                WriteString(Trace.TraceEndToString(allPropertiesDecided, end));
                this.sw.Write(this.listSeparator);
                this.sw.Write(this.listSeparator);
                this.sw.WriteLine();
            }
            this.sw.Flush();

            base.OnEnd(allPropertiesDecided, end);
        }

        /// <summary>
        /// Flushes buffered rows without writing an end row.
        /// </summary>
        public override void Cancel()
        {
            this.sw.Flush();

            base.Cancel();
        }

        /// <summary>
        /// Writes one cell per component and then the spacer cell, matching the header. A component
        /// cell is "True" when its transitions entry is not -1 and "False" otherwise. With null
        /// transitions the cells stay empty. When componentNames is null nothing is written, not
        /// even the spacer.
        /// </summary>
        private void WriteInvolvedComponents(int[] transitions)
        {
            if (this.componentNames == null) return;

            for (int i = 0; i < this.componentNames.Length; i++)
            {
                if (transitions != null)
                    WriteValue((transitions[i] != -1).ToString());
                this.sw.Write(this.listSeparator);
            }
            this.sw.Write(this.listSeparator);
        }

        /// <summary>
        /// Cells follow the same filter as the header, so columns line up. Double variables go
        /// through DoubleInfinityToString; other types use their own FormatValue with provider.
        /// When a variable filter is set, continuousVariableNames needs a name for each continuous
        /// value.
        /// </summary>
        private void WriteStateValues(IState state, double[] continuousState)
        {
            var names = state.VariableNames;
            var types = state.VariableTypes;

            for (int i = 0; i < names.Length; i++)
            {
                if (this.variableFilter == null || this.variableFilter(names[i]))
                {
                    if (types[i] == Pelrifen.Modularity.TypeInfo.Double)
                        WriteValue(DoubleInfinityToString((double)state.GetVariableValue(i)));
                    else
                        WriteValue(types[i].FormatValue(state.GetVariableValue(i), this.provider));
                    this.sw.Write(this.listSeparator);
                }
            }
            if (continuousState != null)
            {
                for (int i = 0; i < continuousState.Length; i++)
                {
                    if (this.variableFilter == null || this.variableFilter(continuousVariableNames[i]))
                    {
                        WriteValue(DoubleInfinityToString(continuousState[i]));
                        this.sw.Write(this.listSeparator);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the header, which must match the order of the data rows exactly: fixed columns,
        /// component names, filtered discrete names, then filtered continuous names.
        /// </summary>
        private void WriteHeader(IState state)
        {
            WriteString("Trace");
            this.sw.Write(this.listSeparator);
            this.sw.Write(this.listSeparator);
            WriteString("Status/Type");
            this.sw.Write(this.listSeparator);
            WriteString("Label");
            this.sw.Write(this.listSeparator);
            this.sw.Write(this.listSeparator);
            if (this.componentNames != null)
            {
                foreach (var name in this.componentNames)
                {
                    WriteString(name);
                    this.sw.Write(this.listSeparator);
                }
                this.sw.Write(this.listSeparator);
            }
            foreach (var name in state.VariableNames)
            {
                if (this.variableFilter == null || this.variableFilter(name))
                {
                    WriteString(name);
                    this.sw.Write(this.listSeparator);
                }
            }
            if (this.continuousVariableNames != null)
            {
                foreach (var name in this.continuousVariableNames)
                {
                    if (this.variableFilter == null || this.variableFilter(name))
                    {
                        WriteString(name);
                        this.sw.Write(this.listSeparator);
                    }
                }
            }
            this.sw.WriteLine();
        }

        /// <summary>
        /// Always quotes and doubles inner quotes, so a"b becomes "a""b". Used for names and
        /// labels.
        /// </summary>
        private void WriteString(string str)
        {
            this.sw.Write('"');
            this.sw.Write(str.Replace("\"", "\"\""));
            this.sw.Write('"');
        }

        /// <summary>
        /// Disposing sw also closes the stream passed to the constructor, before the base class
        /// disposes.
        /// </summary>
        public override void Dispose()
        {
            this.sw.Dispose();

            base.Dispose();
        }

        private string DoubleInfinityToString(double d)
        {
            if (double.IsPositiveInfinity(d))
                return "∞";
            else if (double.IsNegativeInfinity(d))
                return "-∞";

            return d.ToString(provider);
        }

        /// <summary>
        /// Quotes only when needed. For example, a value "1,5" is quoted when the list separator is
        /// also ",", and written as is when it is ";".
        /// </summary>
        private void WriteValue(string value)
        {
            if (value.Contains(this.listSeparator) || value.Contains("\""))
            {
                this.sw.Write('"');
                this.sw.Write(value.Replace("\"", "\"\""));
                this.sw.Write('"');
            }
            else
            {
                this.sw.Write(value);
            }
        }
    }
}
