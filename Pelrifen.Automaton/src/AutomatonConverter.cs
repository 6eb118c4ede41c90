/*
 * Rebuilds an automata network top-down: first the network, then its composition and automata,
 * then locations, edges and destinations. Each level has one virtual hook whose base version
 * returns the input or a plain copy, so subclasses can override single hooks and build on the base
 * result. Locations are handled in two phases. TransformLocations first creates shells and records
 * each old-to-new pair in a mapping. FinaliseTransformLocation then fills in time progress,
 * transient values and edges, so a destination can be redirected to any location, even one visited
 * later. A TransformationState carries the automaton, the mapping and the location, edge and
 * destination being processed.
 */
using Pelrifen.Expressions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// Allows to transform networks to networks and automata to automata, but not expressions.
    /// </summary>
    /// <remarks>Users can inherit from this class and override the methods out=down to
    /// and including the Transform(component) level. Method overrides then should not call the
    /// original methods (as they would lead to endless loops), but apply modifications on top
    /// of the original results and return the modified results.</remarks>
    public abstract class AutomatonConverter
    {
        protected AutomatonConverter()
        {
        }

        /// <summary>
        /// Transforms edge labels, global variables, the global initial-states restriction,
        /// properties and finally the composition, then rebuilds the network from them. Constants,
        /// datatypes and global functions are passed on unchanged. The null automaton argument
        /// tells the variable and restriction hooks that they work at network scope.
        /// </summary>
        protected virtual AutomataNetwork TransformNetwork(AutomataNetwork network)
        {
            var transformedEdgeLabels = TransformEdgeLabels(network.EdgeLabels);
            var transformedVariables = TransformVariables(network.GlobalVariables, null);
            var transformedInitialStatesRestriction = TransformInitialStatesRestriction(network.InitialStatesRestriction, null);
            var transformedProperties = TransformProperties(network.Properties);
            var transformedComposition = TransformComposition(network.AutomataComposition);
            var result = new AutomataNetwork(network.JaniVersion, network.Name,
                network.Metadata, network.ModelType, network.Features, transformedEdgeLabels,
                network.Constants, transformedVariables, transformedInitialStatesRestriction, network.Datatypes, network.GlobalFunctions,
                transformedProperties, transformedComposition, network.Location);
            return result;
        }

        /// <summary>
        /// Hands each automaton of the composition to TransformAutomaton through the composition's
        /// own Transform method.
        /// </summary>
        protected virtual AutomataComposition TransformComposition(AutomataComposition originalComposition) =>
            originalComposition.Transform(automaton => TransformAutomaton(automaton), null);

        /// <summary>
        /// Identity hook that returns the original array itself.
        /// </summary>
        protected virtual EdgeLabel[] TransformEdgeLabels(EdgeLabel[] originalEdgeLabels) => originalEdgeLabels;

        /// <summary>
        /// Identity hook for both global and automaton variables; automaton is null at network
        /// scope.
        /// </summary>
        protected virtual VariableSymbol[] TransformVariables(VariableSymbol[] originalVariables, Automaton? automaton) =>
            originalVariables;

        protected virtual CommentedExpression TransformInitialStatesRestriction(
            CommentedExpression initialStatesRestriction, Automaton? automaton) => initialStatesRestriction;

        protected virtual Property[] TransformProperties(Property[] originalProperties) => originalProperties;

        /// <summary>
        /// Transforms variables and the initial-states restriction, builds the location shells and
        /// maps the initial locations. It then completes every location in the order of
        /// automaton.Locations. Functions, name, source location and comment are carried over as
        /// they are.
        /// </summary>
        protected virtual Automaton TransformAutomaton(Automaton automaton)
        {
            var transformedVariables = TransformVariables(automaton.Variables, automaton);
            var transformedInitialStatesRestriction = TransformInitialStatesRestriction(
                automaton.InitialStatesRestriction, automaton);
            var locationMapping = new Dictionary<Location, Location>();
            // One state object serves the whole automaton, and its Location, Edge and Destination
            // change as the walk descends. Hooks should read them only during their own call.
            var state = new TransformationState(automaton, this, locationMapping);
            var transformedLocations = TransformLocations(automaton.Locations, locationMapping, state);
            // Must follow TransformLocations, because GetNewLocation looks up the mapping. An
            // initial location that is not in automaton.Locations raises KeyNotFoundException.
            var transformedInitialLocations = TransformInitialLocations(automaton.InitialLocations, state);
            foreach (var loc in automaton.Locations)
            {
                state.Location = loc;
                FinaliseTransformLocation(loc, locationMapping[loc], state);
            }
            // Reset so the state no longer reports a location once the walk is over.
            state.Location = null;
            var result = new Automaton(automaton.Name, transformedVariables,
                transformedInitialStatesRestriction, transformedLocations, transformedInitialLocations, automaton.Functions,
                automaton.SourceLocation, automaton.Comment);
            return result;
        }

        /// <summary>
        /// Creates one shell per location in array order and records it. Dictionary.Add throws
        /// ArgumentException if a location that is already mapped appears again.
        /// </summary>
        protected virtual Location[] TransformLocations(Location[] locations,
            Dictionary<Location, Location> locationMapping, TransformationState state) => Array.ConvertAll(locations, loc =>
            {
                var result = TransformLocation(loc, state);
                locationMapping.Add(loc, result);
                return result;
            });

        protected virtual Location[] TransformInitialLocations(Location[] initialLocations, TransformationState state) =>
            Array.ConvertAll(initialLocations, l => state.GetNewLocation(l));

        /// <summary>
        /// The base shell keeps name, label, source location and comment; Finalize supplies its
        /// time progress, transient values and edges later.
        /// </summary>
        protected virtual Location TransformLocation(Location location, TransformationState state) =>
            new Location(location.Name, location.Label, location.SourceLocation, location.Comment);

        /// <summary>
        /// Second phase for one location. It wraps the transformed time-progress expression with
        /// the old source location and comment, then passes that, the transformed transient values
        /// and the transformed edges to Finalize on the shell.
        /// </summary>
        protected virtual void FinaliseTransformLocation(Location loc, Location newLoc, TransformationState state)
        {
            var transformedTimeProgress = new CommentedExpression(TransformTimeProgressCondition(loc.TimeProgress.Expression, state),
                loc.TimeProgress.SourceLocation, loc.TimeProgress.Comment);
            newLoc.Finalize(transformedTimeProgress, TransformTransientValues(
                loc.TransientValues, state), TransformEdges(loc.Edges, state));
        }

        protected virtual Assignment[] TransformTransientValues(Assignment[] transientValues,
            TransformationState state) =>
            Array.ConvertAll(transientValues, tv => TransformTransientValue(tv, state));

        protected virtual Assignment TransformTransientValue(Assignment tv, TransformationState state) => tv;

        protected virtual Expression TransformTimeProgressCondition(Expression tpc, TransformationState state) => tpc;

        protected virtual Edge[] TransformEdges(Edge[] edges, TransformationState state) =>
            Array.ConvertAll(edges, edge => TransformEdge(edge, state));

        /// <summary>
        /// Sets state.Edge for the guard, rate and destination hooks and clears it in finally, so
        /// an exception leaves no stale edge behind. The label is kept, a missing rate stays null,
        /// and the guard is always rewrapped.
        /// </summary>
        protected virtual Edge TransformEdge(Edge edge, TransformationState state)
        {
            state.Edge = edge;
            try
            {
                var transformedGuard = new CommentedExpression(TransformGuard(edge.Guard.Expression, state),
                    edge.Guard.SourceLocation, edge.Guard.Comment);
                var transformedRate = edge.Rate == null ? null : new CommentedExpression(
                    TransformRate(edge.Rate.Expression, state),
                    edge.Rate.SourceLocation, edge.Rate.Comment);
                var transformedDestinations = TransformDestinations(edge.Destinations, state);
                var result = new Edge(edge.Label, transformedRate,
                    transformedGuard, transformedDestinations, edge.SourceLocation, edge.Comment);
                return result;
            }
            finally
            {
                state.Edge = null;
            }
        }

        protected virtual Expression? TransformGuard(Expression? guard, TransformationState state) => guard;

        protected virtual Expression? TransformRate(Expression? rate, TransformationState state) => rate;

        protected virtual Destination[] TransformDestinations(Destination[] destinations, TransformationState state) =>
            Array.ConvertAll(destinations, destination => TransformDestination(destination, state));

        /// <summary>
        /// The target is redirected through the location mapping, which is complete by now because
        /// all shells exist before any edge is transformed. For example, an edge from A to a
        /// location C listed after A still finds C's shell. state.Destination is visible to the
        /// probability and assignment hooks and is cleared in finally.
        /// </summary>
        protected virtual Destination TransformDestination(Destination destination, TransformationState state)
        {
            state.Destination = destination;
            try
            {
                var transformedProbability = new CommentedExpression(TransformProbability(
                    destination.Probability.Expression, state),
                    destination.Probability.SourceLocation, destination.Probability.Comment);
                var transformedAssignments = TransformAssignments(destination.Assignments, state);
                var result = new Destination(state.GetNewLocation(destination.TargetNode),
                    transformedProbability, transformedAssignments!, destination.SourceLocation, destination.Comment);
                return result;
            }
            finally
            {
                state.Destination = null;
            }
        }

        protected virtual Expression? TransformProbability(Expression? probability, TransformationState state) => probability;

        protected virtual Assignment[] TransformAssignments(Assignment[] assignments, TransformationState state) =>
            Array.ConvertAll(assignments, assignment => TransformAssignment(assignment, state));

        protected virtual Assignment TransformAssignment(Assignment assignment, TransformationState state) => assignment;

        /// <summary>
        /// Context passed to every hook below the automaton level. The automaton and location
        /// mapping are fixed per automaton, while Location, Edge and Destination follow the walk.
        /// </summary>
        protected sealed class TransformationState
        {
            private readonly Automaton automaton;
            private readonly AutomatonConverter converter;
            private readonly Dictionary<Location, Location> locationMapping;

            public Location? Location { get; set; }
            public Edge? Edge { get; set; }
            public Destination? Destination { get; set; }

            internal TransformationState(Automaton automaton, AutomatonConverter transformer, Dictionary<Location, Location> locationMapping)
            {
                this.automaton = automaton;
                this.converter = transformer;
                this.locationMapping = locationMapping;
            }

            /// <summary>
            /// Takes automaton, converter and mapping from baseState and shares the same mapping
            /// dictionary. It takes its own location, edge and destination, each defaulting to
            /// null.
            /// </summary>
            public TransformationState(TransformationState baseState, Location? location = null, Edge? edge = null, Destination? destination = null)
            {
                automaton = baseState.automaton;
                converter = baseState.converter;
                locationMapping = baseState.locationMapping;
                Location = location;
                Edge = edge;
                Destination = destination;
            }

            /// <summary>
            /// Returns the shell created for an original location; a location outside the current
            /// automaton raises KeyNotFoundException.
            /// </summary>
            public Location GetNewLocation(Location targetNode) => locationMapping[targetNode];
            public Automaton Automaton => automaton;
            /// <summary>
            /// Shell of the current original location, or null when no location is being processed.
            /// </summary>
            public Location? NewLocation => Location == null ? null : locationMapping[Location];
        }
    }
}
