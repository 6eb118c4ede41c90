/*
 * Computes, for every location of an automaton, which variables may be read there or later before
 * being overwritten, by a backward fixed-point iteration. Each set starts as the location's own
 * read variables; each pass adds, for every destination of every outgoing edge, the target's set
 * minus the variables that destination assigns, until a pass adds nothing.
 */
using Pelrifen.Expressions;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Automaton
{
    public static class ActiveVariables
    {
        /// <summary>
        /// Determines the active variables of every location of the automaton.
        /// </summary>
        public static Dictionary<Location, HashSet<VariableSymbol>> GetActiveVariables(this Automaton automaton)
        {
            var dict = automaton.Locations.ToDictionary(loc => loc, loc => new HashSet<VariableSymbol>(loc.ReadVariables));

            bool updated;
            do
            {
                updated = false;

                foreach (var location in automaton.Locations)
                {
                    var set = dict[location];

                    foreach (var edge in location.Edges)
                    {
                        foreach (var destination in edge.Destinations)
                        {
                            int originalCount = set.Count;
                            // Only assignments whose left side is a plain VariableReference remove
                            // a variable; any other left side leaves the target's variables in the
                            // set.
                            set.UnionWith(dict[destination.TargetNode].Except(destination.Assignments.Select(assgn => assgn.Left as VariableReference).WhereNotNull().Select(vr => vr.Variable)));
                            updated |= (originalCount != set.Count);
                        }
                    }
                }
            }
            while (updated);

            return dict;
        }
    }
}
