/*
 * Makes each automaton's input-enabled labels explicit by adding, to every location and for every
 * such label, a self-loop edge that is enabled exactly when no existing edge with that label is
 * enabled. RemoveInputEnables records the model type under a lock and runs the base network
 * conversion. TransformComposition sets the per-automaton fields inputEnabledLabels and
 * replacementEdges before converting each automaton. TransformLocation builds the extended edge
 * list and stores it by location before calling the base method. TransformEdges then looks up that
 * stored list by state.Location and discards the edges it is given.
 */
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;

namespace Pelrifen.Automaton
{
    internal sealed class InputEnablingRemover
        : AutomatonConverter
    {
        public AutomataNetwork RemoveInputEnables(AutomataNetwork network)
        {
            // The lock serialises whole conversions, because modelType and the per-automaton
            // fields are instance state shared by all the overrides.
            lock (lockObj)
            {
                this.modelType = network.ModelType;
                return TransformNetwork(network);
            }
        }

        protected override AutomataComposition TransformComposition(AutomataComposition composition)
        {
            var references = new AutomataComposition.AutomatonReference[composition.Automata.Length];
            for (int i = 0; i < composition.Automata.Length; ++i)
            {
                // Both fields are reset for each automaton, so labels and replacement edges of one
                // automaton never reach the next one.
                inputEnabledLabels = composition.Automata[i].InputEnabledLabels;
                replacementEdges = new Dictionary<Location,Edge[]>();
                Automaton automaton = TransformAutomaton(composition.Automata[i].Automaton);
                // The rebuilt reference gets an empty input-enabled label array, since those
                // labels are now carried by explicit edges.
                references[i] = new AutomataComposition.AutomatonReference(automaton, new EdgeLabel[] { }, composition.Automata[i].Location, composition.Automata[i].Comment);
            }
            inputEnabledLabels = null;
            replacementEdges = null;

            return new AutomataComposition(references, composition.Synchronisations, composition.Location, composition.Comment);
        }

        protected override Location TransformLocation(Location location, TransformationState state)
        {
            var edges = new List<Edge>(location.Edges);

            foreach (var input in inputEnabledLabels)
            {
                // The new guard is the conjunction of the negated guards of all edges carrying
                // this label; for example, edges guarded x > 0 and y < 3 give !(x > 0) && !(y <
                // 3).
                Expression guard = location.Edges.Where(e => e.Label == input).Select(e => new BooleanNot(e.Guard.Expression)).ImplodeCNF(input.Location).Optimize();

                // If the guard optimises to false, the existing edges already cover every case, so
                // no edge is added for this label.
                if (!BooleanValue.False.Equals(guard))
                {
                    // One destination back to the same location with probability 1 and no
                    // assignments, which makes the new edge a self-loop.
                    var destinations = new Destination[] { new Destination(location, new CommentedExpression(new NumericValue(1, input.Location)), Assignments.None, input.Location) };
                    // Only continuous-time models (CTMC, CTMDP) get a rate of 1; every other model
                    // type gets a null rate.
                    CommentedExpression rate = (modelType == ModelType.CTMC || modelType == ModelType.CTMDP) ? new CommentedExpression(new NumericValue(1, location.SourceLocation)) : null;
                    var edge = new Edge(input, rate, new CommentedExpression(guard), destinations, input.Location, "Introduced to make input-enabled labels explicit.");
                    edges.Add(edge);
                }
            }

            // Add throws if the same location were stored twice while converting one automaton.
            replacementEdges.Add(location, edges.ToArray());
            return base.TransformLocation(location, state);
        }

        protected override Edge[] TransformEdges(Edge[] edges, TransformationState state)
        {
            // The passed-in edges are ignored in favour of the list stored for this location,
            // which includes the added self-loops.
            return base.TransformEdges(replacementEdges[state.Location], state);
        }

        private ModelType modelType;
        private EdgeLabel[] inputEnabledLabels;
        private readonly object lockObj = new object();
        private Dictionary<Location, Edge[]> replacementEdges;
    }
}
