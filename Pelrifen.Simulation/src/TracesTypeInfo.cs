/*
 * Turns an array of traces into one text value and refuses parsing. Each trace is printed with the
 * stored filters and options, the traces are joined by the culture's list separator and a line
 * break, and the whole is wrapped in brackets, except for a single continuous-coordinates trace.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Pelrifen.Expressions;
using Pelrifen.Exploration;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation {
    internal sealed class TracesTypeInfo : TypeInfo<Trace[]> {
        private readonly Func<string, bool> transitionFilter;
        private readonly Func<string, bool> variableFilter;
        private readonly bool includeInitialState;
        private readonly bool includeTraceEnd;
        private readonly TraceFormat format;
        
        public TracesTypeInfo(Func<string, bool> transitionFilter, Func<string, bool> variableFilter, bool includeInitialState, bool includeTraceEnd, TraceFormat format) {
            this.transitionFilter = transitionFilter;
            this.variableFilter = variableFilter;
            this.includeInitialState = includeInitialState;
            this.includeTraceEnd = includeTraceEnd;
            this.format = format;
        }

        /// <summary>
        /// Always fails and leaves result null, so traces cannot be read back from text.
        /// </summary>
        protected override bool TryParseValueImplementation(string value, IFormatProvider provider, out Trace[] result) {
            // Do no support input.
            result = null;
            return false;
        }
        
        protected override string FormatValueImplementation(Trace[] value, IFormatProvider provider) {
            if (value == null) return String.Empty;
            if (provider == null) provider = CultureInfo.CurrentCulture;
            // Uses the provider itself if it is a CultureInfo, else the CultureInfo it supplies,
            // else the current culture; in en-US this gives ", ".
            var listSeparator = ((CultureInfo)(provider as CultureInfo ?? provider.GetFormat(typeof(CultureInfo)) ?? CultureInfo.CurrentCulture)).TextInfo.ListSeparator + " ";
            var sb = new StringBuilder();
            if (format != TraceFormat.ContinuousCoordinates || value.Length != 1) sb.Append("[ ");
            bool first = true;
            foreach (var trace in value) {
                var str = trace.ToString(2, transitionFilter, variableFilter, includeInitialState, includeTraceEnd, format == TraceFormat.ContinuousCoordinates ? "continuous-coordinates" : null, provider);
                // Drops the first two characters of the first trace only, so that it follows "[ "
                // directly; a text of two characters or fewer is kept whole.
                if (first && str.Length > 2 /* No spaces */) str = str.Substring(2, str.Length - 2);
                first = false;
                sb.Append(str).AppendLine(listSeparator);
            }
            // Removes the separator and line break after the last trace: for traces A and B in
            // en-US the result is "[ A, " then a newline then "B ]", and an empty array gives "[
            // ]".
            if (value.Length != 0) sb.Remove(sb.Length - listSeparator.Length - Environment.NewLine.Length, listSeparator.Length + Environment.NewLine.Length);
            if (format != TraceFormat.ContinuousCoordinates || value.Length != 1) sb.Append(" ]");
            return sb.ToString();
        }
    }
}
