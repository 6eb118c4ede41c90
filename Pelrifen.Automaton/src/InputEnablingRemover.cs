/*
 * Makes input enabling explicit. For each input-enabled label of an automaton, every location gets
 * a self-loop with that label whose guard holds exactly when no existing edge with the label is
 * enabled, and the automaton's input-enabled label list is then cleared. TransformComposition
 * passes the labels and a per-location edge map through fields to the location and edge overrides.
 */
using System.Diagnostics.CodeAnalysis;

using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
    internal sealed class InputEnablingRemover : AutomatonConverter
    {
        /// <summary>
        /// Serialises calls, because the conversion keeps its working state in instance fields.
        /// </summary>
        private readonly object lockObj = new object();

        private ModelType modelType;

        private EdgeLabel[]? inputEnabledLabels;

        private Dictionary<Location, Edge[]>? replacementEdges;

        public AutomataNetwork RemoveInputEnables(AutomataNetwork network)
        {
            lock (lockObj)
            {
                this.modelType = network.ModelType;
                return TransformNetwork(network);
            }
        }

        protected override AutomataComposition TransformComposition(AutomataComposition composition)
        {
            var newAutomata = new AutomataComposition.AutomatonReference[composition.Automata.Length];

            for (var i = 0; i < composition.Automata.Length; i++)
            {
                inputEnabledLabels = composition.Automata[i].InputEnabledLabels;
                // A fresh map for each automaton; TransformLocation fills it before TransformEdges
                // reads the entry for the same location.
                replacementEdges = [];
                var automaton = TransformAutomaton(composition.Automata[i].Automaton);

                newAutomata[i] = new AutomataComposition.AutomatonReference(
                    automaton: automaton,
                    inputEnabledLabels: [],
                    location: composition.Automata[i].Location,
                    comment: composition.Automata[i].Comment
                    );
            }

            inputEnabledLabels = null;
            replacementEdges = null;

            return new AutomataComposition(newAutomata, composition.Synchronisations, composition.Location, composition.Comment);
        }

        protected override Location TransformLocation(Location location, TransformationState state)
        {
            var edges = new List<Edge>(location.Edges);

            foreach (var iel in inputEnabledLabels!)
            {
                // The guard is the conjunction of the negated guards of this location's edges with
                // the label; for example, guards x>0 and x<5 give !(x>0) ∧ !(x<5). If it
                // simplifies to false, the label is always enabled here and no edge is added.
                var guard = location.Edges.Where((e) => e.Label == iel).Select((e) => new BooleanNot(e.Guard.Expression, null)).ImplodeCNF(iel.Location).Optimize();
                if (!BooleanValue.False.Equals(guard))
                {
                    var destinations = new Destination[] { new Destination(location, new CommentedExpression(new NumericValue(1, iel.Location)), [], iel.Location) };
                    var rate = (modelType == ModelType.CTMC || modelType == ModelType.CTMDP) ? new CommentedExpression(new NumericValue(1, location.SourceLocation)) : null;  // Not exactly the right thing for CTMDPs...
                    var edge = new Edge(iel, rate, new CommentedExpression(guard), destinations, iel.Location, "Introduced to make input-enabled labels explicit.");
                    edges.Add(edge);
                }
            }

            // Keyed by the original location, which TransformEdges looks up through
            // state.Location.
            this.replacementEdges!.Add(location, [.. edges]);

            return base.TransformLocation(location, state);
        }

        protected override Edge[] TransformEdges(Edge[] edges, TransformationState state)
        {
            return base.TransformEdges(replacementEdges![state.Location], state);
        }
    }
}
