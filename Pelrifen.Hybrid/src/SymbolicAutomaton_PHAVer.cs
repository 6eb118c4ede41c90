/*
 * Writes the symbolic automaton as a PHAVer script: optional options, an optional time bound, one
 * automaton "aut", and a closing reach_graph command. The automaton has one PHAVer location per
 * symbolic location plus a frozen error location, and its initial condition is written last.
 * PhaverOperatorInfo renders formulas with PHAVer's & and | and throws SymbolicErrorException for
 * operators and intervals the output cannot express. The avoid and forbidden sets come from each
 * location's expression values at caller-given positions. A forbidden state is modelled as a jump
 * to the error location, and that location is the set handed to reach_graph. Branch probabilities
 * become decimal weights inside palt blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Automaton;
using Pelrifen.Exploration;
using Pelrifen.Exploration.Formulas;

using Boolean = Pelrifen.Exploration.Formulas.Boolean;

namespace Pelrifen.Hybrid
{
    internal partial class SymbolicAutomaton
    {
        // Class PhaverOperatorInfo
        private sealed class PhaverOperatorInfo : Pelrifen.Exploration.Formulas.OperatorInfo
        {
            // Overloaded methods for class Pelrifen.Exploration.Formulas.OperatorInfo

            public override string ToString(Pelrifen.Exploration.Formulas.Operator op)
            {
                // Neq, Not, Max and Min throw, which aborts the whole export with a message;
                // operators not listed here use the base rendering.
                switch (op)
                {
                    case Operator.Neq: throw new SymbolicErrorException(String.Empty, "Inequality comparisons are not supported by PHAVer.");
                    case Operator.And: return "&";
                    case Operator.Or: return "|";
                    case Operator.Not: throw new SymbolicErrorException(String.Empty, "The negation operator is not supported by PHAVer.");
                    case Operator.Max: throw new SymbolicErrorException(String.Empty, "The maximum function is not supported by PHAVer.");
                    case Operator.Min: throw new SymbolicErrorException(String.Empty, "The minimum function is not supported by PHAVer."); 
                    default: return base.ToString(op);
                }
            }

            public override void FormatInterval(
                Pelrifen.Exploration.Formulas.Interval interval, ITextStream stream,
                Func<int, String> getVariableName, Func<int, String> getConstantName, IFormatProvider provider)
            {
                // Intervals in updates are rewritten into bound comparisons in ToPhaver before
                // formatting, so only intervals elsewhere in a formula reach this throw.
                throw new SymbolicErrorException(String.Empty, "Nondeterministic values are only supported in initial values and assignments.");
            }
        }

        /// <summary>
        /// Writes the whole script to stream in one pass. A SymbolicErrorException can be thrown
        /// midway, after part of the script has already been written.
        /// </summary>
        public void ToPhaver(
            ITextStream stream, PhaverOutputConfiguration config, int avoidSetExpressionIndex,
            int forbiddenSetExpressionIndex, Rational? timeBound, String graphFile)
        {
            // Any constant left in a formula makes formatting throw, so only models without open
            // constants can be exported.
            String getConstantName(int index)
            {
                throw new SymbolicErrorException(String.Empty, "Open constants are not supported.");
            }

            // Maps formula variable indices to PHAVer names. It is filled while the state_var line
            // is written and used by every later Format call, so that section must come first.
            Dictionary<int, string> variableNames = new Dictionary<int, string>();
            Func<int, String> getVariableName = index => variableNames[index];
            PhaverOperatorInfo operatorInfo = new PhaverOperatorInfo();

            // Write general options
            if (config.NoPartitionCheckRelevanceDuring)
                stream.WriteLine("PARTITION_CHECK_TIME_RELEVANCE_DURING = false;");
            if (config.NoCheapContainReturnOthers)
                stream.WriteLine("CHEAP_CONTAIN_RETURN_OTHERS = false;");
            if (config.NoPartitionCheckRelevanceDuring || config.NoCheapContainReturnOthers)
                stream.WriteLine();

            // time_bound is written as a script-level constant in exact rational form.
            if (timeBound.HasValue)
            {
                stream.Write("time_bound := ");
                stream.Write(timeBound.Value.ToString(CultureInfo.InvariantCulture, true, true));
                stream.WriteLine(";");
                stream.WriteLine();
            }

            // Write automaton specification
            stream.WriteLine("automaton aut");
            stream.WriteLine("\tsynclabs: jump, error;");

            // Output state variables
            stream.Write("\tstate_var: ");
            // time and time_bound get the indices right after clocks plus continuous variables;
            // with 2 clocks and 3 continuous variables they are 5 and 6. Only time is declared as
            // a state variable; time_bound is named so that formulas can refer to the constant.
            int timeIndex = -1;
            int timeBoundIndex = -1;
            Formula timeWithinBound = null;
            if (timeBound.HasValue)
            {
                timeIndex = clockVariables.Length + continuousVariables.Length;
                timeBoundIndex = timeIndex + 1;
                variableNames.Add(timeIndex, "time");
                variableNames.Add(timeBoundIndex, "time_bound");
                stream.Write("time");
                timeWithinBound = new Operation(Operator.Lte, new Variable(timeIndex), new Variable(timeBoundIndex));
            }
            // When time was written first, every following name needs a leading comma.
            bool first = !timeBound.HasValue;
            foreach (int clock in clockVariables)
            {
                if (!first)
                    stream.Write(", ");
                first = false;
                // Clock index 0 named "x" becomes "clk_1_x". The 1-based index keeps names
                // distinct even when two sanitized names coincide.
                string variableName = "clk_" + (clock + 1).ToString(CultureInfo.InvariantCulture) + "_" + SanitizeVariableName(GetVariableName(clock));
                stream.Write(variableName);
                variableNames.Add(clock, variableName);
            }
            foreach (int variable in continuousVariables)
            {
                if (!first)
                    stream.Write(", ");
                first = false;
                string variableName = "var_" + (variable + 1).ToString(CultureInfo.InvariantCulture) + "_" + SanitizeVariableName(GetVariableName(variable));
                stream.Write(variableName);
                variableNames.Add(variable, variableName);
            }
            stream.WriteLine(";");

            // Output locations
            string errorLocationName = "loc_error";
            // Locations are named loc_1, loc_2, … in array order; names must exist before any edge
            // refers to its target.
            Dictionary<SymbolicLocation, string> locationNames = new Dictionary<SymbolicLocation, string>();
            foreach (SymbolicLocation loc in locations)
                locationNames.Add(loc, "loc_" + (locationNames.Count + 1).ToString(CultureInfo.InvariantCulture));
            foreach (SymbolicLocation loc in locations)
            {
                stream.Write("\tloc ");
                stream.Write(locationNames[loc]);
                stream.WriteLine(":");

                Formula flow = Boolean.True, invariant = Boolean.True;
                // Conjuncts containing a derivative go into invariant, which is written in the
                // wait block. All other conjuncts go into flow, which is written after while. A
                // derivative conjunct that also contains Or is rejected.
                foreach (Formula conjunct in loc.Invariant.GetConjunctiveClauses())
                    if (conjunct.Contains(Operator.Der))
                        if (conjunct.Contains(Operator.Or))
                            throw new SymbolicErrorException(String.Empty, "To specify continuous dynamics, PHAVer only supports convex linear formulas over the continuous variables and their derivatives.");
                        else
                            invariant = new Operation(Operator.And, invariant, conjunct);
                    else
                        flow = new Operation(Operator.And, flow, conjunct);
                // Every clock gets der(clock) == 1 in every location.
                foreach (int clock in clockVariables)
                    invariant = new Operation(Operator.And, invariant, new Operation(Operator.Eq, new Operation(Operator.Der, new Variable(clock)), Number.One));
                invariant = invariant.Optimize();
                
                // avoidSetExpressionIndex and forbiddenSetExpressionIndex are positions in each
                // location's ExpressionValues. A non-false avoid set is added to the while
                // condition after ToNNF(true).
                Formula avoid = loc.ExpressionValues[avoidSetExpressionIndex];
                if (avoid != Boolean.False)
                    flow = new Operation(Operator.And, flow, avoid.ToNNF(true));
                flow = flow.Optimize();

                stream.Write("\t\twhile ");
                if (timeBound.HasValue)
                    stream.Write("time <= time_bound & ");
                // With the "time <= time_bound & " prefix, a top-level operator such as Or is
                // wrapped in parentheses, so the prefix applies to the whole formula: (a | b)
                // rather than a bare a | b after the &.
                if (timeBound.HasValue &&
                    flow is Operation && ((Operation)flow).Operator != Operator.And && operatorInfo.GetPrecedence(((Operation)flow).Operator) <= operatorInfo.GetPrecedence(Operator.And))
                {
                    stream.Write('(');
                    flow.Format(stream, operatorInfo, getVariableName, getConstantName, CultureInfo.InvariantCulture);
                    stream.Write(')');
                }
                else
                    flow.Format(stream, operatorInfo, getVariableName, getConstantName, CultureInfo.InvariantCulture);

                stream.WriteLine();
                stream.Write("\t\twait { ");
                if (timeBound.HasValue)
                    stream.Write("time' == 1 & ");
                if (timeBound.HasValue &&
                    invariant is Operation && ((Operation)invariant).Operator != Operator.And && operatorInfo.GetPrecedence(((Operation)invariant).Operator) <= operatorInfo.GetPrecedence(Operator.And))
                {
                    stream.Write('(');
                    invariant.Format(stream, operatorInfo, getVariableName, getConstantName, CultureInfo.InvariantCulture);
                    stream.Write(')');
                }
                else
                    invariant.Format(stream, operatorInfo, getVariableName, getConstantName, CultureInfo.InvariantCulture);
                stream.WriteLine(" };");

                // A non-false forbidden set adds an edge labelled error to loc_error, restricted
                // to time within the bound when a bound is set. The edge sets every variable's
                // post-value, and time's, to 0.
                Formula forbidden = loc.ExpressionValues[forbiddenSetExpressionIndex];
                if (forbidden != Boolean.False)
                {
                    if (timeWithinBound != null)
                        forbidden = new Operation(Operator.And, forbidden, timeWithinBound).Optimize();
                    stream.Write("\t\twhen ");
                    forbidden.Optimize().Format(stream, operatorInfo, getVariableName, getConstantName, CultureInfo.InvariantCulture);
                    stream.Write(" sync ");
                    stream.Write("error");
                    stream.Write(" do { ");
                    if (timeBound.HasValue)
                        stream.Write("time' == 0");
                    first = !timeBound.HasValue;
                    // Clocks come first, then continuous variables; the first flag again controls
                    // the " & " separators.
                    foreach (int v in EnumerableExtensions.Concat(clockVariables, continuousVariables))
                    {
                        if (!first)
                            stream.Write(" & ");
                        first = false;
                        stream.Write(variableNames[v]);
                        stream.Write("' == 0");
                    }
                    stream.Write(" } goto ");
                    stream.Write(errorLocationName);
                    stream.WriteLine(";");
                }

                foreach (SymbolicEdge edge in loc.Edges)
                {
                    stream.Write("\t\twhen ");

                    Formula guard = edge.Guard;
                    // Ordinary edges get the forbidden formula after ToNNF(true) added to their
                    // guard.
                    if (forbidden != Boolean.False)
                        guard = new Operation(Operator.And, guard, forbidden.ToNNF(true));
                    guard.Optimize().Format(stream, operatorInfo, getVariableName, getConstantName, CultureInfo.InvariantCulture);

                    stream.Write(" sync ");
                    stream.Write("jump");

                    // Only edges with more than one branch are wrapped in palt with weights; a
                    // single branch is written as a plain do block.
                    if (edge.Branches.Length != 1)
                        stream.Write(" palt {");
                    stream.WriteLine();

                    // Calculate weights of the branches and output assignments
                    double[] probabilities = new double[edge.Branches.Length];
                    // Every branch probability must be a Number here; a symbolic probability
                    // aborts the export.
                    for (int i = 0; i < edge.Branches.Length; i++)
                        if (edge.Branches[i].Probability is Number)
                            probabilities[i] = (double)((Number)edge.Branches[i].Probability).Value;
                        else
                            throw new SymbolicErrorException(String.Empty, "Failed to compute the numeric value of a branch's probability.");
                    string[] weights = ProbabilitiesToWeights(probabilities, config.WeightPrecision);

                    for (int b = 0; b < edge.Branches.Length; b++)
                    {
                        SymbolicBranch branch = edge.Branches[b];
                        if (b > 0)
                            stream.WriteLine(",");
                        stream.Write("\t\t\t");
                        if (edge.Branches.Length != 1)
                            stream.Write(weights[b] + ": ");
                        stream.Write("do { ");
                        
                        // Extract updates from the update formula
                        HashSet<int> updatedVariables = new HashSet<int>();
                        Formula doFormula = Boolean.True;
                        foreach (Update update in branch.Updates)
                        {
                            if (update.ExecutionIndex != 0)
                                throw new SymbolicErrorException(String.Empty, "Indexed assignments are not supported.");
                            updatedVariables.Add(update.VariableIndex);
                            Operation variableValue = new Operation(Operator.Der, new Variable(update.VariableIndex));
                            if (update.NewValue is Pelrifen.Exploration.Formulas.Interval)
                            {
                                Pelrifen.Exploration.Formulas.Interval interval = (Pelrifen.Exploration.Formulas.Interval)update.NewValue;
                                // An interval [l, u) on x gives l <= x' & x' < u; an infinite
                                // bound adds no comparison, so (-inf, inf) adds nothing for x.
                                if (!interval.LowerBoundIsInfinity)
                                    doFormula = new Operation(Operator.And, doFormula, new Operation(interval.LowerBoundIsInclusive ? Operator.Lte : Operator.Lt, interval.LowerBound, variableValue));
                                if (!interval.UpperBoundIsInfinity)
                                    doFormula = new Operation(Operator.And, doFormula, new Operation(interval.UpperBoundIsInclusive ? Operator.Lte : Operator.Lt, variableValue, interval.UpperBound));
                            }
                            else
                            {
                                Operation assignment = new Operation(Operator.Eq, variableValue, update.NewValue);
                                doFormula = new Operation(Operator.And, doFormula, assignment);
                            }
                        }
                        // Each variable the branch does not update gets x' == x, so the jump keeps
                        // its value.
                        foreach (int v in EnumerableExtensions.Concat(clockVariables, continuousVariables))
                            if (!updatedVariables.Contains(v))
                            {
                                Operation variableValue = new Operation(Operator.Der, new Variable(v));
                                doFormula = new Operation(Operator.And, doFormula, new Operation(Operator.Eq, variableValue, new Variable(v)));
                            }
                        // Optimize and output the extended updates
                        doFormula = doFormula.Optimize();
                        // Jumps leave time unchanged.
                        if (timeBound.HasValue)
                            stream.Write("time' == time & ");
                        if (
                            doFormula is Operation && ((Operation)doFormula).Operator != Operator.And && operatorInfo.GetPrecedence(((Operation)doFormula).Operator) <= operatorInfo.GetPrecedence(Operator.And))
                        {
                            stream.Write('(');
                            doFormula.Optimize().Format(stream, operatorInfo, getVariableName, getConstantName, CultureInfo.InvariantCulture);
                            stream.Write(')');
                        }
                        else
                            doFormula.Optimize().Format(stream, operatorInfo, getVariableName, getConstantName, CultureInfo.InvariantCulture);
                        stream.Write(" } goto ");
                        stream.Write(locationNames[branch.Target]);
                    }

                    if (edge.Branches.Length != 1)
                        stream.Write(" }");
                    stream.WriteLine(";");
                }
            }
            // The error location allows time to pass with every derivative, and time's, fixed at
            // 0, so nothing changes once it is reached.
            stream.Write("\tloc ");
            stream.Write(errorLocationName);
            stream.Write(": while true wait { ");
            if (timeBound.HasValue)
                stream.Write("time' == 0");
            first = !timeBound.HasValue;
            foreach (int v in EnumerableExtensions.Concat(clockVariables, continuousVariables))
            {
                if (!first)
                    stream.Write(" & ");
                first = false;
                stream.Write(variableNames[v]);
                stream.Write("' == 0");
            }
            stream.WriteLine(" };");

            // Output initial states
            stream.Write("\tinitially: ");
            // Exactly one initial location is required; initialStates is added unless it is
            // Boolean.True, and time starts at 0 when bounded.
            if (initialLocations.Length != 1)
                throw new SymbolicErrorException(String.Empty, "PHAVer only supports a single initial location.");
            stream.Write(locationNames[initialLocations[0]]);
            if (initialStates != Boolean.True)
            {
                stream.Write(" & ");
                if (initialStates is Operation && ((Operation)initialStates).Operator != Operator.And && operatorInfo.GetPrecedence(((Operation)initialStates).Operator) <= operatorInfo.GetPrecedence(Operator.And))
                {
                    stream.Write('(');
                    initialStates.Format(stream, operatorInfo, getVariableName, getConstantName, CultureInfo.InvariantCulture);
                    stream.Write(')');
                }
                else
                    initialStates.Format(stream, operatorInfo, getVariableName, getConstantName, CultureInfo.InvariantCulture);
            }
            if (timeBound.HasValue)
                stream.Write(" & time == 0");
            stream.WriteLine(";");

            // Output final commands
            stream.WriteLine("end");
            stream.WriteLine();
            // A nonzero TimeBoundPartitioning adds a tick label and refines the reachable set on
            // time in steps of that size.
            if (timeBound.HasValue && config.TimeBoundPartitioning != 0.0)
            {
                stream.WriteLine("aut.add_label(tick);");
                stream.Write("aut.set_refine_constraints((time, ");
                stream.Write(config.TimeBoundPartitioning.ToString(CultureInfo.InvariantCulture));
                stream.WriteLine("), tick);");
                stream.WriteLine();
            }
            // The forbidden region is all of loc_error. graphFile is inserted verbatim between the
            // quotes of reach_graph.
            stream.Write("forbidden = aut.{ ");
            stream.Write(errorLocationName);
            stream.WriteLine(" & true };");
            stream.WriteLine("aut.reach_graph(\"" + graphFile + "\", forbidden);");
        }

        // Methods
        private static String[] ProbabilitiesToWeights(double[] probabilities, int weightPrecision)
        {
            // Returns one weight per probability, with all weights scaled by the same power of
            // ten. Precision 4 turns {0.05, 0.95} into "0.0500" and "0.9500", then "0500" and
            // "9500". Trailing zeros are cut to "05" and "95", and the leading zero is stripped to
            // give "5" and "95", keeping the 5:95 ratio. A single branch always gets "1".
            if (probabilities.Length == 0)
                return new String[0];
            if (probabilities.Length == 1)
                return new String[] { "1" };

            String[] weights = probabilities.SelectArray(p => p.ToString("F" + weightPrecision.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
            // A probability that rounds to all zeros at this precision is rejected; 0.00001 at
            // precision 4 becomes "0.0000".
            if (weights.Any(ws => ws.All(c => c == '0' || c == '.')))
                throw new SymbolicErrorException(String.Empty, "Some probabilities are zero or too small for an analysis with PHAVer at the current weight precision of " + weightPrecision.ToString(CultureInfo.InvariantCulture) + ".");

            // Shorten the floats
            for (int p = 0; p < weights.Length; p++)
                weights[p] = weights[p].Substring(2, weights[p].Length - 2);
            // Finds the last position where any weight has a nonzero digit. The loop stops at 0,
            // so at least one digit is always kept.
            int i = weightPrecision - 1;
            for (; i > 0; i--)
                if (weights.Any(w => w[i] != '0'))
                    break;
            // Cutting every weight to the same length keeps the ratios between them unchanged.
            for (int p = 0; p < weights.Length; p++)
                weights[p] = weights[p].Substring(0, i + 1);
            for (int p = 0; p < weights.Length; p++)
                while (weights[p].Length > 1 && weights[p][0] == '0')
                    weights[p] = weights[p].Substring(1, weights[p].Length - 1);

            // Final check of the weights
            if (weights.Any(ws => ws.All(c => c == '0' || c == '.')))
                throw new SymbolicErrorException(String.Empty, "Some probabilities are zero or too small for an analysis with PHAVer.");

            return weights;
        }

        /// <summary>
        /// Replaces every character except ASCII letters, underscore and non-leading digits with
        /// '_', keeping the length; "2x-y" becomes "_x_y".
        /// </summary>
        private static String SanitizeVariableName(String name)
        {
            String output = String.Empty;
            for (int i = 0; i < name.Length; i++)
            {
                if ((name[i] >= 'A' && name[i] <= 'Z') || (name[i] >= 'a' && name[i] <= 'z') ||
                    (i > 0 && name[i] >= '0' && name[i] <= '9') || name[i] == '_')
                    output += name[i];
                else
                    output += '_';
            }
            return output;
        }
    }
}
