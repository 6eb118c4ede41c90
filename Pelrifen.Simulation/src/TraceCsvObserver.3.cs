/*
 * Writes simulation traces as CSV text through a UTF-8 StreamWriter layered over the base
 * observer's stream. The first OnStart writes a header row and each later one writes a blank line.
 * OnStart, OnDelay, OnJump and OnEnd then each append a row that follows the header's column
 * layout: trace number, spacer, step type, label, spacer, optional component participation cells
 * plus a spacer, and then the values of the variables that pass the filter. Cells are separated by
 * the format provider's list separator. OnEnd and Cancel flush the writer before delegating to the
 * base class, which tracks trace status and truncates a cancelled trace.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text;
using Pelrifen.Exploration;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation
{
    internal sealed class TraceCsvObserver : TraceStreamObserver
    {
        #region Fields
        private readonly StreamWriter sw;

        /// <summary>
        /// When null, no component participation columns appear in either the header or the rows.
        /// </summary>
        private readonly string[] componentNames;

        private readonly IFormatProvider provider;
        private readonly string listSeparator;
        #endregion

        #region Public interface
        public TraceCsvObserver(Stream stream, string[] componentNames,
            Func<string, bool> actionFilter, Func<string, bool> variableFilter,
            bool includeInitialState, bool includeTraceEnd,
            IFormatProvider provider = null)
            : base(stream, actionFilter, variableFilter, includeInitialState, includeTraceEnd)
        {
            sw = new StreamWriter(stream, Encoding.UTF8);
            this.componentNames = componentNames;
            this.provider = provider ?? CultureInfo.CurrentCulture;
            // Takes the separator from the provider if it is a CultureInfo, else from the
            // CultureInfo it returns through GetFormat, else from the current culture; with the
            // invariant culture the separator is a comma.
            listSeparator =
                (((this.provider as CultureInfo)
                    ?? (CultureInfo)(this.provider.GetFormat(typeof(CultureInfo))
                        ?? CultureInfo.CurrentCulture))
                    .TextInfo.ListSeparator);
        }

        public override void OnStartExperiment(string experiment)
        {
            if (!string.IsNullOrEmpty(experiment))
            {
                WriteString("Experiment: " + experiment);
                sw.WriteLine();
            }
        }

        public override void OnStart(IState initialState)
        {
            // Called first so the base class checks that no trace is in progress and records the
            // stream position where this trace's output begins.
            base.OnStart(initialState);

            // The post-increment means the first trace writes the header and is numbered 1; every
            // later trace is preceded by a blank line instead.
            if (traceCount++ == 0)
                WriteHeader(initialState);
            else
                sw.WriteLine();
            
            // The initial row leaves the label cell empty and, by passing null, leaves every
            // component participation cell blank.
            if (includeInitialState)
            {
                WriteValue(traceCount.ToString(provider));
                sw.Write(listSeparator);
                
                sw.Write(listSeparator);
                WriteString("initial");
                sw.Write(listSeparator);

                sw.Write(listSeparator);
                
                sw.Write(listSeparator);
                WriteInvolvedComponents(null);

                WriteStateValues(initialState);

                sw.WriteLine();
            }
        }

        public override void OnDelay(IState targetState)
        {
            // NaN stands for an unknown delay, which leaves the label cell of the delay row empty.
            OnDelay(double.NaN, targetState);
        }

        public override void OnDelay(double delay, IState targetState)
        {
            if (transitionFilter == null || transitionFilter("delay"))
            {
                WriteValue(traceCount.ToString(provider));
                sw.Write(listSeparator);
                
                sw.Write(listSeparator);
                WriteString("delay");
                sw.Write(listSeparator);

                if (!double.IsNaN(delay))
                    WriteValue(DoubleInfinityToString(delay));
                sw.Write(listSeparator);

                sw.Write(listSeparator);
                WriteInvolvedComponents(null);

                WriteStateValues(targetState);

                sw.WriteLine();
            }
        }

        public override void OnJump(string label, int[] transitions, IState targetState)
        {
            if (transitionFilter == null || transitionFilter(label))
            {
                WriteValue(traceCount.ToString(provider));
                sw.Write(listSeparator);

                sw.Write(listSeparator);
                WriteString("jump");
                sw.Write(listSeparator);
                WriteString(label);
                sw.Write(listSeparator);

                sw.Write(listSeparator);
                WriteInvolvedComponents(transitions);

                WriteStateValues(targetState);

                sw.WriteLine();
            }
        }

        public override void OnEnd(bool allPropertiesDecided, TraceEnd end)
        {
            // The end row holds the trace number and, in the type column, the end description,
            // followed by empty label and spacer cells; it has no component or state cells.
            if (includeTraceEnd)
            {
                WriteValue(traceCount.ToString(provider));
                sw.Write(listSeparator);

                sw.Write(listSeparator);
                WriteString(Trace.TraceEndToString(allPropertiesDecided, end));
                sw.Write(listSeparator);

                sw.Write(listSeparator);
                sw.WriteLine();
            }

            // Flushing here puts the finished trace on the stream, so the position recorded by the
            // next OnStart lies after it.
            sw.Flush();
            base.OnEnd(allPropertiesDecided, end);
        }

        public override void Cancel()
        {
            // Flushes first so that buffered text of the cancelled trace reaches the stream before
            // the base class seeks back and truncates it; otherwise that text would be written
            // after the truncation.
            sw.Flush();
            base.Cancel();
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Writes one cell per component: True when its edge entry is not -1, False otherwise, or
        /// an empty cell when transitions is null. A spacer cell follows. For example, entries {2,
        /// -1} give True, False and a blank spacer.
        /// </summary>
        private void WriteInvolvedComponents(int[] transitions)
        {
            if (componentNames == null)
                return;

            for (int i = 0; i < componentNames.Length; i++)
            {
                if (transitions != null)
                    WriteValue((transitions[i] != -1).ToString());
                sw.Write(listSeparator);
            }
            sw.Write(listSeparator);
        }

        /// <summary>
        /// Uses the same variable filter as the header, so each value stays under its column name;
        /// doubles go through DoubleInfinityToString and all other types through their own
        /// FormatValue.
        /// </summary>
        private void WriteStateValues(IState state)
        {
            string[] names = state.VariableNames;
            ITypeInfo[] types = state.VariableTypes;
            for (int i = 0; i < names.Length; i++)
            {
                if (variableFilter == null || variableFilter(names[i]))
                {
                    if (types[i] == TypeInfo.Double)
                        WriteValue(DoubleInfinityToString((double)state.GetVariableValue(i)));
                    else
                        WriteValue(types[i].FormatValue(state.GetVariableValue(i), provider));
                    sw.Write(listSeparator);
                }
            }
        }

        /// <summary>
        /// Column order must match every data row: trace, spacer, type, label, spacer, component
        /// names plus a spacer, then the filtered variable names.
        /// </summary>
        private void WriteHeader(IState state)
        {
            WriteString("Trace");
            sw.Write(listSeparator);
            sw.Write(listSeparator);
            WriteString("Status/Type");
            sw.Write(listSeparator);
            WriteString("Label");
            sw.Write(listSeparator);

            sw.Write(listSeparator);
            if (componentNames != null)
            {
                foreach (string name in componentNames)
                {
                    WriteString(name);
                    sw.Write(listSeparator);
                }
                sw.Write(listSeparator);
            }

            var names = state.VariableNames;
            for (int i = 0; i < names.Length; i++)
            {
                if (variableFilter == null || variableFilter(names[i]))
                {
                    WriteString(names[i]);
                    sw.Write(listSeparator);
                }
            }

            sw.WriteLine();
        }

        /// <summary>
        /// Always quotes the text and doubles any inner quotes, so a"b becomes "a""b".
        /// </summary>
        private void WriteString(string str)
        {
            sw.Write('"');
            sw.Write(str.Replace("\"", "\"\""));
            sw.Write('"');
        }

        public override void Dispose()
        {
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

        /// <summary>
        /// Quotes only when needed: a value containing the list separator or a quote is wrapped as
        /// in WriteString, so 1,5 becomes "1,5" when the separator is a comma.
        /// </summary>
        private void WriteValue(string value)
        {
            if (value.Contains(listSeparator) || value.Contains("\""))
            {
                sw.Write('"');
                sw.Write(value.Replace("\"", "\"\""));
                sw.Write('"');
            }
            else
                sw.Write(value);
        }
        #endregion
    }
}
