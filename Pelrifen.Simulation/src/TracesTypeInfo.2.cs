/*
 * Formats an array of traces as one bracketed text value, rendering each trace through
 * Trace.ToString with the filters and inclusion flags fixed at construction. Parsing is not
 * supported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Pelrifen.Exploration;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation
{
    internal sealed class TracesTypeInfo : TypeInfo<Trace[]>
    {
        private readonly Func<string, bool> transitionFilter;
        private readonly Func<string, bool> variableFilter;
        private readonly bool includeInitialState;
        private readonly bool includeTraceEnd;

        public TracesTypeInfo(Func<string, bool> transitionFilter, Func<string, bool> variableFilter, bool includeInitialState, bool includeTraceEnd)
        {
            this.transitionFilter = transitionFilter;
            this.variableFilter = variableFilter;
            this.includeInitialState = includeInitialState;
            this.includeTraceEnd = includeTraceEnd;
        }

        #region Implementation details
        /// <summary>
        /// Always fails, returning false with a null result.
        /// </summary>
        protected override bool TryParseValueImplementation(string value, IFormatProvider provider, out Trace[] result)
        {
            result = null;
            return false;
        }

        protected override string FormatValueImplementation(Trace[] value, IFormatProvider provider)
        {
            if (value == null)
                return string.Empty;

            if (provider == null)
                provider = CultureInfo.CurrentCulture;

            // The separator is the culture's list separator plus a space, resolved in order from
            // the provider itself, then its CultureInfo format, then the current culture.
            string listSeparator =
                (((provider as CultureInfo)
                    ?? (CultureInfo)(provider.GetFormat(typeof(CultureInfo))
                        ?? CultureInfo.CurrentCulture))
                    .TextInfo.ListSeparator) + " ";
            StringBuilder sb = new StringBuilder("[ ");
            bool first = true;
            foreach (Trace trace in value)
            {
                string traceStr = trace.ToString(2, transitionFilter, variableFilter, includeInitialState, includeTraceEnd, provider);

                // Only the first trace loses its two-space indentation, so it sits directly after
                // the opening "[ ".
                if (first && traceStr.Length > 2)
                    traceStr = traceStr.Substring(2); // Remove the two spaces of indentation at the start

                first = false;

                sb.Append(traceStr).AppendLine(listSeparator);
            }
            // Removes the separator and newline after the last trace. For traces A and B this
            // leaves "[ A, " followed by a newline, then B's indented text and " ]". An empty
            // array gives "[  ]".
            if (value.Length > 0)
                sb.Remove(sb.Length - listSeparator.Length - Environment.NewLine.Length, listSeparator.Length + Environment.NewLine.Length);
            sb.Append(" ]");
            return sb.ToString();
        }
        #endregion
    }
}
