/*
 * Checks that each continuous variable in a network gets its derivative from exactly one
 * automaton, and from every location of that automaton. The base checks run first, then continuous
 * variables are indexed and each automaton's locations are scanned for differential equations. A
 * per-variable tri-state array carries results across automata, so errors for repeated or
 * incomplete specification are reported during the scan. Variables that no automaton specified are
 * reported in a final pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Exploration
{
    /// <summary>
    /// Defines a model checking restriction that checks for supported use of clocks and continuous variables,
    /// requiring the derivative of every continuous variable to be specified in all locations of exactly one automaton.
    /// </summary>
    [System.ComponentModel.Composition.Export(typeof(IComponent))]
    public class ContinuousVariablesExplorationRestriction : ClockAndContinuousConstraintsRestriction
    {
        private static readonly Guid id = new Guid("9B034C36-2B11-48E8-A086-757F2D2EE8DE");

        #region IComponent members

        /// <summary>
        /// Gets the ID of the component.
        /// </summary>
        public override Guid Id { get { return id; } }

        /// <summary>
        /// Gets the name of this component.
        /// </summary>
        public override String Name { get { return "Restricted use of clocks and continuous variables"; } }

        #endregion

        /// <summary>
        /// These switches are overridden for the base restriction: integer-bound and diagonal-free
        /// checks are off, and the closed check is on.
        /// </summary>
        protected override bool CheckIntegerBounds
        {
            get { return false; }
        }

        protected override bool CheckDiagonalFree
        {
            get { return false; }
        }

        protected override bool CheckClosed
        {
            get { return true; }
        }

        protected override string StatusText
        {
            get { return "Checking for supported use of clocks and continuous variables..."; }
        }

        protected override bool CheckAutomataNetwork(AutomataNetwork network, CancellationToken ct, ComponentErrorHandler addError)
        {
            // If the base checks fail, nothing here runs and false is returned.
            if (!base.CheckAutomataNetwork(network, ct, addError))
                return false;

            // Collect the continuous variables

            VariableSymbol[] continuousVariables = (from vs
                in network.GlobalVariables
                          where ContinuousType.Instance.Equals(vs.Type)
                          select vs).Concat(from ar in network.AutomataComposition.Automata
                                                from vs in ar.Automaton.Variables
                                                where ContinuousType.Instance.Equals(vs.Type)
                                                select vs).ToArray();
            // Globals come first, then each automaton's locals in composition order. The array
            // position becomes the index into the per-variable arrays. Add throws if the same
            // symbol is collected twice.
            Dictionary<VariableSymbol, int> continuousVariableToIndex = new Dictionary<VariableSymbol, int>();
            for (int i = 0; i < continuousVariables.Length; i++)
                continuousVariableToIndex.Add(continuousVariables[i], i);

            // null means no automaton has specified a derivative yet. true means one automaton
            // specified it in all of its locations. false means an error has already been
            // reported.
            bool?[] differentialEquationSpecified = new bool?[continuousVariables.Length];

            // Check derivatives of continuous variables

            foreach (AutomataComposition.AutomatonReference automaton in network.AutomataComposition.Automata)
            {
                // Counts, for this automaton only, the equations found for each variable across
                // its locations.
                int[] derivativeSpecificationCount = new int[continuousVariables.Length];

                try
                {
                    foreach (Location location in automaton.Automaton.Locations)
                    {
                        Pair<Expression, DifferentialEquation[]> decomposition = location.TimeProgress.Expression.ExtractDifferentialEquations();
                        foreach (DifferentialEquation equation in decomposition.Item2)
                        {
                            // The equation's variable must be one of the collected continuous
                            // variables, or the dictionary indexer throws.
                            int index = continuousVariableToIndex[equation.Variable];
                            if (derivativeSpecificationCount[index] >= 0)
                                derivativeSpecificationCount[index]++;
                        }
                    }
                }
                catch (ErrorException e)
                {
                    // An extraction error is reported, and the whole check stops at once without
                    // visiting the remaining automata.
                    e.RaiseComponentError(addError);
                    return false;
                }

                for (int i = 0; i < derivativeSpecificationCount.Length; i++)
                {
                    // Only variables that this automaton mentions at all are judged here.
                    if (derivativeSpecificationCount[i] != 0)
                    {
                        // Any earlier verdict, true or false, means a second automaton has
                        // specified this variable. For example, x is complete in A, then B gives x
                        // in one location: this error fires and x becomes false.
                        if (differentialEquationSpecified[i] != null)
                        {
                            addError(String.Empty, "The derivative of continuous variable \"" + continuousVariables[i].Name + "\" is specified in more than one automaton.",
                                Severity.Error, continuousVariables[i].Location);
                            differentialEquationSpecified[i] = false;
                        }
                        else
                        {
                            // Every location must specify the variable. An automaton with 3
                            // locations, only 2 of which give x, is reported as incomplete.
                            if (derivativeSpecificationCount[i] == automaton.Automaton.Locations.Length)
                            {
                                differentialEquationSpecified[i] = true;
                            }
                            else
                            {
                                addError(String.Empty, "The derivative of continuous variable \"" + continuousVariables[i].Name + "\" is not specified in some of the locations of automaton \"" + automaton.Automaton.Name + "\".",
                                    Severity.Error, continuousVariables[i].Location);
                                differentialEquationSpecified[i] = false;
                            }
                        }
                    }
                }
            }

            bool allDifferentialEquationSpecified = true;

            for (int i = 0; i < differentialEquationSpecified.Length; i++)
            {
                // A variable still null was never specified by any automaton. It is reported only
                // here.
                if (differentialEquationSpecified[i] == null)
                {
                    addError(String.Empty, "The derivative of continuous variable \"" + continuousVariables[i].Name + "\" is not specified.",
                        Severity.Error, continuousVariables[i].Location);
                    allDifferentialEquationSpecified = false;
                }
                else if (differentialEquationSpecified[i] == false)
                {
                    // A false entry was already reported during the scan, so it only fails the
                    // result.
                    allDifferentialEquationSpecified = false;
                }
            }

            // The result is true only when every entry is true. It is also true when there are no
            // continuous variables.
            return allDifferentialEquationSpecified;
        }
    }
}
