/*
 * Builds on demand a graph whose nodes pair a set of states with an accumulated step count, and
 * estimates for each node either a reachability probability or an expected reward, maximised or
 * minimised as the parameters select. Nodes are created lazily by GetOrInitializeNode whenever
 * successors or Q-values are computed, seeded with an initial estimate, and found through a
 * dictionary keyed by (state, step count). GetGreedyEdge picks the edge with the best Q-value and
 * records it in the shared greedy-policy dictionary, UpdateValue repeats such backups on one node,
 * and Merge collapses several nodes into one and re-keys their states. GetInitialNode supplies the
 * starting node at step count 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Exploration;
using Pelrifen.Modularity;

namespace Pelrifen.Planning
{
    /// <summary>
    /// A graph structure for state-and-step MDPs, where each node is a set of states.
    /// </summary>
    public class StepCountGraph<T> where T : struct, IState<T>
    {
        /// <summary>
        /// Holds one or more states that share a step count, their current value estimate and, once
        /// requested, their outgoing edges; the policy dictionary compares nodes by reference.
        /// </summary>
        public class Node
        {
            /// <summary>
            /// Current estimate: a probability for reachability, or an expected reward that is
            /// positive infinity for dead ends.
            /// </summary>
            private double value;

            /// <summary>
            /// Holds more than one state only for nodes built by Merge.
            /// </summary>
            private HashSet<T> states;

            /// <summary>
            /// Null until GetEdges first builds it for single-state nodes; Merge passes it in
            /// directly.
            /// </summary>
            private HashSet<Edge> edges;

            /// <summary>
            /// Set by Invalidate when Merge replaces this node.
            /// </summary>
            private bool isInvalid;

            private readonly bool isGoal;

            private readonly bool isDeadEnd;

            /// <summary>
            /// Kept as a double because a branch-reward bound can advance it by a non-integer
            /// value.
            /// </summary>
            private readonly double stepCounter;

            /// <summary>
            /// Leaves the edges null so they are built lazily from this single state.
            /// </summary>
            public Node(double value, T state, bool isGoal, bool isDeadEnd, double stepCounter)
            {
                this.value = value;
                this.states = new HashSet<T>
                {
                    state
                };
                this.isGoal = isGoal;
                this.isDeadEnd = isDeadEnd;
                this.stepCounter = stepCounter;
            }

            /// <summary>
            /// Used by Merge, which passes the union of the states and the edges that leave that
            /// union.
            /// </summary>
            public Node(double value, HashSet<T> states, HashSet<Edge> edges, bool isGoal, bool isDeadEnd, double stepCounter)
            {
                this.value = value;
                this.states = states;
                this.edges = edges;
                this.isGoal = isGoal;
                this.isDeadEnd = isDeadEnd;
                this.stepCounter = stepCounter;
            }

            public double GetValue()
            {
                return this.value;
            }

            /// <summary>
            /// Overwrites the stored value; the graph's UpdateValue passes in the Q-value of the
            /// greedy edge.
            /// </summary>
            public void UpdateValue(double value, bool calcMax, bool expReward)
            {
                this.value = value;
            }

            public bool GetIsGoal()
            {
                return this.isGoal;
            }

            public bool GetIsDeadEnd()
            {
                return this.isDeadEnd;
            }

            internal HashSet<T> GetStates()
            {
                return this.states;
            }

            public double GetStepCounter()
            {
                return this.stepCounter;
            }

            /// <summary>
            /// Builds one edge per transition of the first state only, which for a single-state
            /// node is its sole state; each edge keeps its own copy of that state.
            /// </summary>
            private void InitializeEdges(Network<T> network)
            {
                T firstState = this.states.First();
                this.edges = new HashSet<Edge>();
                foreach (Synchronisation sync in network.GetTransitions(ref firstState, true))
                {
                    this.edges.Add(new Edge(firstState, sync));
                }
            }

            /// <summary>
            /// Builds the edges on the first call, so the network passed then determines them for
            /// the node's lifetime.
            /// </summary>
            internal HashSet<Edge> GetEdges(Network<T> network)
            {
                if (this.edges == null)
                {
                    this.InitializeEdges(network);
                }

                return this.edges;
            }

            internal void Invalidate()
            {
                this.isInvalid = true;
            }
        }

        /// <summary>
        /// An outgoing choice: a source state together with one synchronisation of the network; the
        /// edge sets compare edges by reference.
        /// </summary>
        public class Edge
        {
            private T source;
            private readonly Synchronisation sync;

            public Edge(T source, Synchronisation sync)
            {
                this.source = source;
                this.sync = sync;
            }

            /// <summary>
            /// Returns a reference to the stored copy so it can be passed by ref to the network
            /// calls.
            /// </summary>
            internal ref T GetSource()
            {
                return ref this.source;
            }

            internal Synchronisation GetSync()
            {
                return this.sync;
            }
        }

        /// <summary>
        /// Supplies the network, the goal and dead-end checks, the reward bounds and expression
        /// indexes, the max/min and reward/reachability flags, and the epsilon test.
        /// </summary>
        private readonly FRET<T>.Parameters parameters;
        /// <summary>
        /// Maps each (state, step count) pair to its node; after Merge, several keys share the same
        /// node.
        /// </summary>
        private readonly Dictionary<Tuple<T, double>, Node> stateAndCountToNode;
        /// <summary>
        /// Greedy edge per node; a null edge marks a node that was reached but has no chosen edge
        /// yet, or a goal or edge-less node.
        /// </summary>
        private readonly Dictionary<Node, Edge> greedyPolicy;

        public StepCountGraph(FRET<T>.Parameters parameters)
        {
            this.parameters = parameters;
            this.stateAndCountToNode = new Dictionary<Tuple<T, double>, Node>();
            this.greedyPolicy = new Dictionary<Node, Edge>();
        }

        /// <summary>
        /// Returns the node for the pair, creating it on first access with its initial value and
        /// its goal and dead-end flags for that step count. Because Q-value and successor
        /// computations call this, they grow the graph as a side effect.
        /// </summary>
        private Node GetOrInitializeNode(ref T state, double stepCounter)
        {
            // Tuple equality compares the state and the exact double, so step counts of 2.0 and
            // 2.0000001 lead to different nodes.
            Tuple<T, double> sNode = new Tuple<T, double>(state, stepCounter);
            if (!this.stateAndCountToNode.ContainsKey(sNode))
            {
                bool isDeadEnd = DeadEndCheckBounded<T>.IsDeadEnd(this.parameters, ref state, stepCounter);
                this.stateAndCountToNode[sNode] = new Node(this.GetInitialValue(ref state, stepCounter), state, this.parameters.IsGoalBounded(ref state, stepCounter), isDeadEnd, stepCounter);
            }

            return this.stateAndCountToNode[sNode];
        }

        /// <summary>
        /// Starts the search at step count 0.
        /// </summary>
        public Node GetInitialNode()
        {
            this.parameters.network.GetInitialState(null, out T s);
            return this.GetOrInitializeNode(ref s, 0);
        }

        /// <summary>
        /// Returns the live dictionary, not a copy.
        /// </summary>
        public Dictionary<Tuple<T, double>, Node> GetStateAndCountToNode()
        {
            return this.stateAndCountToNode;
        }

        // This is not Q-value
        private double GetInitialValue(ref T state, double stepCounter)
        {
            // Seeds a fresh node: for maximal expected reward, goals get 0, dead ends infinity and
            // other states rewardMax; for minimal expected reward, dead ends get infinity and all
            // others 0; for maximal reachability, dead ends get 0 and others 1; for minimal
            // reachability, goals get 1 and others 0.
            if (this.parameters.expReward) // == EXPECTED_REWARD
            {
                if (this.parameters.calcMax)
                {
                    if (this.parameters.IsGoalBounded(ref state, stepCounter))
                    {
                        return 0.0;
                    }

                    // [Max R] dead end => infinite reward
                    if (DeadEndCheckBounded<T>.IsDeadEnd(this.parameters, ref state, stepCounter))
                    {
                        return double.PositiveInfinity;
                    }

                    return this.parameters.rewardMax;
                }
                else
                {
                    // [Min R] dead end => infinite reward
                    if (DeadEndCheckBounded<T>.IsDeadEnd(this.parameters, ref state, stepCounter))
                    {
                        return double.PositiveInfinity;
                    }

                    return 0.0;
                }
            }
            else // == REACHABILITY
            {
                if (this.parameters.calcMax)
                {
                    if (DeadEndCheckBounded<T>.IsDeadEnd(this.parameters, ref state, stepCounter))
                    {
                        return 0.0;
                    }

                    return 1.0;
                }
                else
                {
                    if (this.parameters.IsGoalBounded(ref state, stepCounter))
                    {
                        return 1.0;
                    }
                }
            }

            // Reached only for minimal reachability on a non-goal state.
            return 0.0;
        }

        public List<Node> GetSuccessorNodes(Node node, Edge edge)
        {
            List<Node> successors = new List<Node>();
            // With a branch-reward bound, each successor's step count grows by the bound
            // expression's value on that transition instead of by 1; for example, from step count
            // 3 a value of 2.5 leads to a node at 5.5.
            if (this.parameters.branchRewardBound.boundExpressionIndex != -1)
            {
                int[] exprIndex = new[] { this.parameters.branchRewardBound.boundExpressionIndex };
                double[] values = new double[1];

                foreach (int[] transition in this.parameters.network.GetTargetCombinations(ref edge.GetSource(), edge.GetSync()))
                {
                    this.parameters.network.Jump(ref edge.GetSource(), edge.GetSync(), transition, null, exprIndex, values, out T target);
                    Node successor = this.GetOrInitializeNode(ref target, node.GetStepCounter() + values[0]);
                    successors.Add(successor);
                }
            }
            else
            {
                foreach (int[] transition in this.parameters.network.GetTargetCombinations(ref edge.GetSource(), edge.GetSync()))
                {
                    this.parameters.network.Jump(ref edge.GetSource(), edge.GetSync(), transition, null, null, null, out T target);
                    Node successor = this.GetOrInitializeNode(ref target, node.GetStepCounter() + 1);
                    successors.Add(successor);
                }
            }

            return successors;
        }

        /// <summary>
        /// Collapses the nodes, which must all share the first node's step count, into one node.
        /// Edges that leave the union are kept. A union with no exit becomes a dead end, with value
        /// infinity for expected reward and 0 for reachability. Every state is then re-keyed to the new node,
        /// and the old nodes are invalidated and removed from the policy.
        /// </summary>
        public void Merge(HashSet<Node> nodes)
        {
            HashSet<T> states = new HashSet<T>();
            HashSet<Edge> outgoing = new HashSet<Edge>();

            bool isGoal = false;
            bool isDeadEnd = false;
            double stepCounter = nodes.First().GetStepCounter();

            foreach (Node node in nodes) 
            {
                states.AddAll(node.GetStates());
                isGoal |= node.GetIsGoal();
                isDeadEnd |= node.GetIsDeadEnd();
            }

            // An edge counts as leaving the union when any of its targets is a state outside it;
            // targets are compared by state alone, not by step count.
            foreach (Node node in nodes)
            {
                foreach (Edge edge in node.GetEdges(this.parameters.network))
                {
                    foreach (int[] transition in this.parameters.network.GetTargetCombinations(ref edge.GetSource(), edge.GetSync()))
                    {
                        this.parameters.network.Jump(ref edge.GetSource(), edge.GetSync(), transition, null, null, null, out T target);
                        if (!states.Contains(target))
                        {
                            outgoing.Add(edge);
                        }
                    }
                }
            }

            double value;
            Edge greedyEdge = null;
            if (outgoing.Count != 0)
            {
                // If any merged node is a goal, GetGreedyEdge returns null and GetQValue then
                // yields 0 for expected reward or 1 for reachability without reading the edge.
                greedyEdge = this.GetGreedyEdge(outgoing, isGoal, stepCounter);
                value = this.GetQValue(greedyEdge, isGoal, stepCounter);
            }
            else 
            {
                if (!this.parameters.expReward)
                {
                    value = 0;
                }
                else 
                {
                    value = double.PositiveInfinity;
                }
                isDeadEnd = true;
            }

            Node merged = new Node(value, states, outgoing, isGoal, isDeadEnd, stepCounter);

            // The merged node's policy entry is its greedy edge, or null when it has none.
            this.ManipulateGreedyPolicy(merged, greedyEdge);

            foreach (T s in states) 
            {
                // Re-keys every state at this step count, so later lookups of any of them return
                // the merged node.
                this.stateAndCountToNode[new Tuple<T, double>(s, stepCounter)] = merged;
            }

            foreach (Node node in nodes) 
            {
                greedyPolicy.Remove(node);
                node.Invalidate();
            }
        }

        /// <summary>
        /// Chooses the node's greedy edge, records it in the policy, and adds each successor of
        /// that edge to the policy with a null edge unless already present, creating those nodes if
        /// needed. Returns null for goals and nodes without edges.
        /// </summary>
        public Edge GetGreedyEdge(Node source)
        {
            HashSet<Edge> outgoing = source.GetEdges(this.parameters.network);
            Edge greedyEdge = this.GetGreedyEdge(outgoing, source.GetIsGoal(), source.GetStepCounter());

            this.ManipulateGreedyPolicy(source, greedyEdge);

            if (greedyEdge != null)
            {
                // Initialize succesors of the greedy edge and add to greedy policy
                foreach (Node successorNode in this.GetSuccessorNodes(source, greedyEdge))
                {
                    this.InsertNewIfNotInGreedyPolicy(successorNode, null);
                }
            }

            return greedyEdge;
        }

        /// <summary>
        /// Returns null for a goal or an empty set; otherwise the edge with the largest Q-value
        /// when maximising, or the smallest when minimising.
        /// </summary>
        public Edge GetGreedyEdge(HashSet<Edge> outgoing, bool sourceIsGoal, double stepCounter)
        {
            double maxValue = double.NegativeInfinity;
            double minValue = double.PositiveInfinity;

            if (sourceIsGoal)
            {
                return null;
            }

            if (outgoing.Count == 0)
            {
                return null;
            }

            // Starting from the first edge means that, when minimising and every Q-value is
            // infinity, that edge is still returned.
            Edge greedyEdge = outgoing.First();

            foreach (Edge edge in outgoing)
            {
                double qValue = this.GetQValue(edge, sourceIsGoal, stepCounter);
                if (this.parameters.calcMax)
                {
                    // Comparisons are strict, so on ties the edge enumerated first wins, and the
                    // hash set's enumeration order decides which that is.
                    if (qValue > maxValue)
                    {
                        maxValue = qValue;
                        greedyEdge = edge;
                    }
                }
                else
                {
                    if (qValue < minValue)
                    {
                        minValue = qValue;
                        greedyEdge = edge;
                    }
                }
            }

            return greedyEdge;
        }

        // This is Q-value
        public double GetQValue(Edge edge, bool sourceIsGoal, double stepCounter)
        {
            // A goal is worth 0 further reward or probability 1, and the edge is not read, so it
            // may be null.
            if (sourceIsGoal)
            {
                if (this.parameters.expReward) // == EXPECTED_REWARD
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }

            double qValue = 0;

            if (this.parameters.expReward) // == EXPECTED_REWARD
            {
                // values[0] receives the reward expression on each transition and, when a bound is
                // set, values[1] the bound expression.
                int[] exprIndex = this.parameters.branchRewardBound.boundExpressionIndex != -1
                    ? new[] { this.parameters.rewardExpressionIndex, this.parameters.branchRewardBound.boundExpressionIndex }
                    : new[] { this.parameters.rewardExpressionIndex };
                double[] values = new double[exprIndex.Length];

                foreach (int[] transition in this.parameters.network.GetTargetCombinations(ref edge.GetSource(), edge.GetSync()))
                {
                    this.parameters.network.Jump(ref edge.GetSource(), edge.GetSync(), transition, null, exprIndex, values, out T target);
                    // The step count grows by the bound expression's value when a branch-reward
                    // bound is set, and by 1 otherwise.
                    Node successor = this.GetOrInitializeNode(ref target, stepCounter + (exprIndex.Length > 1 ? values[1] : 1));

                    // Sums probability times (reward plus successor value); two targets of
                    // probability 0.5 with reward 2 and successor values 4 and 6 give 0.5·6 +
                    // 0.5·8 = 7.
                    qValue += this.parameters.network.GetProbability(ref edge.GetSource(), edge.GetSync(), transition) * (values[0] + successor.GetValue());
                }
            }
            else // == REACHABILITY
            {
                // Reachability sums probability times successor value, with the step count
                // advanced as in GetSuccessorNodes.
                if (this.parameters.branchRewardBound.boundExpressionIndex != -1)
                {
                    int[] exprIndex = new[] { this.parameters.branchRewardBound.boundExpressionIndex };
                    double[] values = new double[1];

                    foreach (int[] transition in this.parameters.network.GetTargetCombinations(ref edge.GetSource(), edge.GetSync()))
                    {
                        this.parameters.network.Jump(ref edge.GetSource(), edge.GetSync(), transition, null, exprIndex, values, out T target);
                        Node successor = this.GetOrInitializeNode(ref target, stepCounter + values[0]);

                        qValue += this.parameters.network.GetProbability(ref edge.GetSource(), edge.GetSync(), transition) * successor.GetValue();
                    }
                }
                else
                {
                    foreach (int[] transition in this.parameters.network.GetTargetCombinations(ref edge.GetSource(), edge.GetSync()))
                    {
                        this.parameters.network.Jump(ref edge.GetSource(), edge.GetSync(), transition, null, null, null, out T target);
                        Node successor = this.GetOrInitializeNode(ref target, stepCounter + 1);

                        qValue += this.parameters.network.GetProbability(ref edge.GetSource(), edge.GetSync(), transition) * successor.GetValue();
                    }
                }
            }

            return qValue;
        }

        /// <summary>
        /// Backs up a non-goal node until its value settles: each pass picks the greedy edge anew,
        /// which also updates the policy, and replaces the value with that edge's Q-value, until
        /// old and new values pass the epsilon test. Repeating matters when a successor is the node
        /// itself, as when the bound expression adds 0 to the count. A node without edges keeps its
        /// value.
        /// </summary>
        public void UpdateValue(Node node, Edge greedy = null)
        {
            if (node.GetIsGoal())
            {
                return;
            }

            if (greedy == null)
            {
                greedy = this.GetGreedyEdge(node);
            }
            if (greedy != null)
            {
                double value;
                double oldValue;

                do
                {
                    greedy = this.GetGreedyEdge(node);
                    oldValue = node.GetValue();
                    value = this.GetQValue(greedy, node.GetIsGoal(), node.GetStepCounter());
                    node.UpdateValue(value, this.parameters.calcMax, this.parameters.expReward);
                }
                while (!this.parameters.IsEpsilonConsistent(oldValue, value));
            }
        }

        public Dictionary<Node, Edge> GetGreedyPolicy()
        {
            return this.greedyPolicy;
        }

        /// <summary>
        /// Sets the node's edge, adding a new entry or overwriting the existing one.
        /// </summary>
        public void ManipulateGreedyPolicy(Node node, Edge edge)
        {
            if (!this.greedyPolicy.ContainsKey(node))
            {
                this.greedyPolicy.Add(node, edge);
            }
            else
            {
                this.greedyPolicy[node] = edge;
            }
        }

        /// <summary>
        /// Leaves an existing entry untouched, whatever edge it holds.
        /// </summary>
        public void InsertNewIfNotInGreedyPolicy(Node node, Edge edge)
        {
            if (this.greedyPolicy.ContainsKey(node))
            {
                return;
            }
            this.greedyPolicy[node] = edge;
        }

        /// <summary>
        /// Empties the policy only; nodes and their values stay in the graph.
        /// </summary>
        public void ClearGreedyPolicy()
        {
            this.greedyPolicy.Clear();
        }
    }
}
