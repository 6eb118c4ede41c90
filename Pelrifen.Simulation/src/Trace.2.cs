/*
 * Records one simulation run as its states and the transitions between them, where state i+1 is
 * reached by transition i, together with the reason the run ended and whether all properties were
 * decided. The main ToString overload renders it as a column of padded transition labels, each
 * followed by " -> " and the state reached, optionally preceded by the initial state and closed by
 * the end reason inside the last state's parentheses. The shorter overloads use no filters and
 * include both the initial state and the end reason.
 */
using System.Collections.Generic;

using Pelrifen.Exploration;
using Pelrifen.Exploration.Compiled;
using System;
using System.Linq;
using System.Globalization;
using System.Text;
using Pelrifen.Expressions;

namespace Pelrifen.Simulation {
    // single simulation trace
    public sealed class Trace {

        private readonly IState[] states;
        private readonly TransitionLabel[] transitions;
        private readonly bool allPropertiesDecided;
        private readonly TraceEnd end;

        public Trace(IState[] states, TransitionLabel[] transitions, bool allPropertiesDecided, TraceEnd end) {
            if (states == null) throw new ArgumentNullException("states");
            if (transitions == null) throw new ArgumentNullException("transitions");
            // Three transitions, for example, require exactly four states.
            if (states.Length != transitions.Length + 1) throw new ArgumentException();
            this.states = states;
            this.transitions = transitions;
            this.allPropertiesDecided = allPropertiesDecided;
            this.end = end;
        }

        public IState[] States { get { return states; } }

        public TransitionLabel[] Transitions { get { return transitions; } }

        public bool AllPropertiesDecided { get { return allPropertiesDecided; } }

        // end reason applies to the last state only
        public TraceEnd End { get { return end; } }

        public override string ToString() {
            return ToString(0, null, null, true, true, System.Globalization.CultureInfo.CurrentCulture);
        }

        public string ToString(IFormatProvider provider) {
            return ToString(0, null, null, true, true, provider);
        }

        public string ToString(int indent, IFormatProvider provider) {
            return ToString(indent, null, null, true, true, provider);
        }

        /// <summary>
        /// A null filter accepts everything; the transition filter receives "delay", the label text
        /// or "tau", and a rejected transition hides its target state as well.
        /// </summary>
        public string ToString(int indent, Func<string, bool> transitionFilter, Func<string, bool> variableFilter, bool includeInitialState, bool includeTraceEnd, IFormatProvider provider) {

            // set up filters
            if (transitionFilter == null) transitionFilter = str => true;
            if (variableFilter == null) variableFilter = str => true;

            // determine max transition label length
            // (note: this is the number of text elements, not code units!)
            int maxTransitionLabelLength = Math.Max(
                transitions.Length == 0 ? 0 : transitions.Max(tl => new StringInfo(tl.ToString(provider)).LengthInTextElements),
                4
            );

            // Labels are padded to the widest one, counted in text elements and at least 4, so
            // combining characters count once.
            StringBuilder str = new StringBuilder();
            string indentStr = new string(' ', indent);
            // The end-reason column starts after the label column and the arrow: with indent 2 and
            // width 4 that is 2 + 4 + 5 = 11, with width 7 it is 2 + 7 + 4 = 13; with no
            // transitions it is just the indent.
            string startFinalStateStr = new string(' ', indent + (transitions.Length == 0 ? 0 : maxTransitionLabelLength + (maxTransitionLabelLength >= 5 ? 4 : 5)));

            bool anyTransitions = false;
            string lastStateStr = string.Empty;
            if (includeInitialState) {
                if (states.Length != transitions.Length + 1) throw new InvalidOperationException();
                lastStateStr = RuntimeLibrary.StateToStringFiltered<IState>(ref states[0], variableFilter, null, provider);
                // Substring(1) drops the state's own "(", so "(x=1)" prints as "(initial, x=1)"
                // and "()" as "(initial)".
                str.Append(new string(' ', indent + maxTransitionLabelLength - (maxTransitionLabelLength < 5 ? 4 : 5))).Append("(initial").Append(lastStateStr == "()" ? string.Empty : ", ").AppendLine(lastStateStr.Substring(1));
                anyTransitions = true;
            }
            for (int i = 0; i < transitions.Length; i++) {
                if (transitionFilter(transitions[i].IsDelayTransition ? "delay" : transitions[i].Label?.ToString() ?? "tau")) {
                    str.Append(indentStr);
                    // Labels narrower than 5 get one extra leading space, matching the 5 added to
                    // the end-reason column above.
                    if (maxTransitionLabelLength < 5) str.Append(' ');
                    string lab = transitions[i].ToString(provider);
                    str.Append(lab).Append(new string(' ', maxTransitionLabelLength - new StringInfo(lab).LengthInTextElements)).Append(" -> ").AppendLine(lastStateStr = RuntimeLibrary.StateToStringFiltered<IState>(ref states[i + 1], variableFilter, null, provider));
                    anyTransitions = true;
                }
            }
            // Each printed line ends with a newline; dropping the last one lets the end reason
            // attach to the final line.
            if (anyTransitions) {
                str.Remove(str.Length - Environment.NewLine.Length, Environment.NewLine.Length);
            }
            if (end != TraceEnd.NotTerminated && includeTraceEnd) {
                // An empty lastStateStr means no state was printed, so the end reason opens its
                // own parenthesis at the end-reason column.
                if (lastStateStr.Length == 0) {
                    str.Append(startFinalStateStr).Append('(');
                } else {
                    // The last state's ")" is removed so the reason goes inside it: "()" becomes
                    // "(deadlock)", while a state with variables gets the reason on a new line
                    // under that column.
                    str.Remove(str.Length - 1, 1);
                    if (lastStateStr != "()") str.AppendLine(",").Append(startFinalStateStr).Append(' ');
                }
                str.Append(TraceEndToString(allPropertiesDecided, end)).Append(')');
            }

            var result = str.ToString();
            // When nothing was printed, a dash at the indent is returned instead of blank text.
            if (!string.IsNullOrWhiteSpace(result)) {
                return result;
            } else {
                return new string(' ', indent) + "–";
            }
        }

        /// <summary>
        /// Each reason gets ", all properties decided" appended when that flag is set; for other
        /// end values the leading ", " is dropped, giving only that phrase or an empty string.
        /// </summary>
        internal static string TraceEndToString(bool allPropertiesDecided, TraceEnd end) {
            string completeProperties = allPropertiesDecided ? ", all properties decided" : string.Empty;
            switch (end) {
                case TraceEnd.Deadlock: return "deadlock" + completeProperties;
                case TraceEnd.DeadlockAndTimelock: return "deadlock and timelock" + completeProperties;
                case TraceEnd.CycleDetected: return "cycle detected" + completeProperties;
                case TraceEnd.Error: return "error" + completeProperties;
                default: return completeProperties.Length == 0 ? completeProperties : completeProperties.Substring(2);
            }
        }

    }
}
