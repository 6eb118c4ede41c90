/*
 * Keeps a graph of explored states with a value on each node, where sets of states can be
 * collapsed into one node for greedy value updates over an MDP. Nodes are created on first lookup
 * with a value from GetInitialValue. statesToNode maps every state to its current node, so after
 * Merge all member states point to the merged node. GetQValue sums probability times successor
 * value, plus the transition reward in reward mode, over an edge's target combinations.
 * GetGreedyEdge picks the best edge by that sum, UpdateValue repeats this until
 * IsEpsilonConsistent holds, and greedyPolicy records the chosen edge per node.
 */
using Pelrifen.Exploration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Planning
{
	public class MergeGraph<T> where T : struct, IState<T>
	{
		public class Node
		{
			private double value;
			private HashSet<T> states; // should never be empty
			private HashSet<Edge> edges; // gets initialized later

			private bool isInvalid = false;

			private bool isGoal;
			private bool isDeadEnd;

			public Node(double value, T state, bool isGoal, bool isDeadEnd)
			{
				this.value = value;
				this.states = new HashSet<T>() { state };
				this.isGoal = isGoal;
				this.isDeadEnd = isDeadEnd;
			}
			public Node(double value, HashSet<T> states, HashSet<Edge> edges, bool isGoal, bool isDeadEnd)
			{
				this.value = value;
				this.states = states;
				this.edges = edges;
				this.isGoal = isGoal;
				this.isDeadEnd = isDeadEnd;
			}

			public double GetValue()
			{
				return this.value;
			}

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

			/// <summary>
			/// Takes the transitions of only one state, which fits single-state nodes; merged nodes
			/// are built with their edge set already filled in.
			/// </summary>
			private void InitializeEdges(Network<T> network)
			{
				T s = this.states.First();
				this.edges = new HashSet<Edge>();

				foreach (Synchronisation ed in network.GetTransitions(ref s, true))
				{
					this.edges.Add(new Edge(s, ed));
				}
			}

			internal HashSet<Edge> GetEdges(Network<T> network)
			{
				if (this.edges == null)
					InitializeEdges(network);

				return this.edges;
			}

			internal void Invalidate()
			{
				this.isInvalid = true;
			}
		}

		/// <summary>
		/// Pairs a source state with one synchronised transition. GetSource returns a reference so
		/// that network calls taking the state by ref can use it in place.
		/// </summary>
		public class Edge
		{
			private readonly Synchronisation sync;
			private T source;

			public Edge(T source, Synchronisation sync)
			{
				this.source = source;
				this.sync = sync;
			}

			internal ref T GetSource()
			{
				return ref this.source;
			}

			internal Synchronisation GetSync()
			{
				return this.sync;
			}
		}

		private readonly FRET<T>.Parameters parameters;
		private readonly Dictionary<T, Node> statesToNode;

		private readonly Dictionary<Node, Edge> greedyPolicy;

		public MergeGraph(FRET<T>.Parameters parameters)
		{
			this.parameters = parameters;
			this.statesToNode = new Dictionary<T, Node>();
			this.greedyPolicy = new Dictionary<Node, Edge>();
		}

		/// <summary>
		/// Creates the node on first lookup; its goal and dead-end flags are computed once here and
		/// never recomputed.
		/// </summary>
		private Node GetOrInitializeNode(ref T state)
		{
			if (!this.statesToNode.ContainsKey(state))
			{
				this.statesToNode[state] = new Node(GetInitialValue(ref state), state, this.parameters.IsGoal(ref state), DeadEndCheck<T>.IsDeadEnd(this.parameters, ref state));
			}

			return this.statesToNode[state];
		}

		public Node GetInitialNode()
		{
			parameters.network.GetInitialState(null, out T state);
			return GetOrInitializeNode(ref state);
		}

		public Dictionary<T, Node> GetStatesToNode()
		{
			return this.statesToNode;
		}

		/// <summary>
		/// Reward-max gives 0 at goals, +∞ at dead ends and rewardMax elsewhere. Reward-min gives
		/// +∞ at dead ends and 0 elsewhere. Probability-max gives 0 at dead ends and 1 elsewhere.
		/// Probability-min gives 1 at goals and 0 elsewhere.
		/// </summary>
		private double GetInitialValue(ref T state)
		{
			if (this.parameters.expReward)
			{
				if (this.parameters.calcMax)
				{
					if (this.parameters.IsGoal(ref state))
					{
						return 0;
					}
					else if (DeadEndCheck<T>.IsDeadEnd(this.parameters, ref state))
					{
						return double.PositiveInfinity;
					}
					return this.parameters.rewardMax;
				}

				if (DeadEndCheck<T>.IsDeadEnd(this.parameters, ref state))
				{
					return double.PositiveInfinity;
				}
				return 0;
			}

			if (this.parameters.calcMax)
			{
				if (DeadEndCheck<T>.IsDeadEnd(this.parameters, ref state))
				{
					return 0;
				}
				return 1;
			}
			if (this.parameters.IsGoal(ref state))
			{
				return 1;
			}
			return 0;
		}



		/// <summary>
		/// Returns one node per target combination, in order, so the list has duplicates when
		/// several targets reach the same node; the node argument is not read.
		/// </summary>
		public List<Node> GetSuccessorNodes(Node node, Edge edge)
		{
			var successorNodes = new List<Node>();

			foreach (var target in this.parameters.network.GetTargetCombinations(ref edge.GetSource(), edge.GetSync()))
			{
				parameters.network.Jump(ref edge.GetSource(), edge.GetSync(), target, null, null, null, out T next);
				var nextNode = GetOrInitializeNode(ref next);
				successorNodes.Add(nextNode);
			}

			return successorNodes;
		}

		/// <summary>
		/// Collapses the nodes into one whose states are their union and whose goal and dead-end
		/// flags are the OR of theirs. An edge stays outgoing if any of its targets lands outside
		/// the union; for example, when merging A and B, an edge from A reaching B with 0.5 and C
		/// with 0.5 is kept. The old nodes are removed from the policy, and statesToNode is
		/// redirected to the new node.
		/// </summary>
		public void Merge(HashSet<Node> nodes)
		{
			var states = new HashSet<T>();
			var outgoing = new HashSet<Edge>();

			bool isGoal = false;
			bool isDeadEnd = false;

			foreach (var n in nodes)
			{
				Utilities.AddAll(states, n.GetStates());
				isGoal = isGoal || n.GetIsGoal();
				isDeadEnd = isDeadEnd || n.GetIsDeadEnd();
			}

			foreach (var n in nodes)
			{
				foreach (var edge in n.GetEdges(this.parameters.network))
				{
					foreach (var targetCombination in this.parameters.network.GetTargetCombinations(ref edge.GetSource(), edge.GetSync()))
					{
						this.parameters.network.Jump(ref edge.GetSource(), edge.GetSync(), targetCombination, null, null, null, out T next);
						if (!states.Contains(next))
						{
							outgoing.Add(edge);
							// One escaping target is enough, so the remaining targets are not
							// checked.
							break;
						}
					}
				}
			}

			Edge greedyEdge = null;

			double value;
			// With no escaping edge, the merged set can never leave itself, so it becomes a dead
			// end valued 0 for probabilities and +∞ for expected reward.
			if (outgoing.Count != 0)
			{
				// The value is the Q-value of the best escaping edge, computed from the current
				// successor values.
				greedyEdge = GetGreedyEdge(outgoing, isGoal);
				value = GetQValue(greedyEdge, isGoal);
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

			var newNode = new Node(value, states, outgoing, isGoal, isDeadEnd);
			ManipulateGreedyPolicy(newNode, greedyEdge);

			foreach (var s in states)
			{
				this.statesToNode[s] = newNode;
			}

			foreach (var node in nodes)
			{
				this.greedyPolicy.Remove(node);
				node.Invalidate();
			}
		}

		/// <summary>
		/// Records the greedy edge for source, then adds each successor to the policy with a null
		/// edge if it is not already there.
		/// </summary>
		public Edge GetGreedyEdge(Node source)
		{
			var outgoing = source.GetEdges(this.parameters.network);
			var greedyEdge = GetGreedyEdge(outgoing, source.GetIsGoal());

			ManipulateGreedyPolicy(source, greedyEdge);

			if (greedyEdge != null)
			{
				foreach (var node in GetSuccessorNodes(source, greedyEdge))
					InsertNewIfNotInGreedyPolicy(node, null);
			}

			return greedyEdge;
		}


		/// <summary>
		/// Goal sources and sources with no edges get null. Because the comparisons are strict,
		/// ties keep the edge met first in the set's iteration order.
		/// </summary>
		public Edge GetGreedyEdge(HashSet<Edge> outgoing, bool sourceIsGoal)
		{
			double bestQValue = double.NegativeInfinity;
			double worstQValue = double.PositiveInfinity;


			if (sourceIsGoal)
				return null;
			if (outgoing.Count == 0)
				return null;

			var greedyEdge = outgoing.First();

			double qValue;
			foreach (var edge in outgoing)
			{
				qValue = GetQValue(edge, sourceIsGoal);
				if (this.parameters.calcMax)
				{
					if (qValue > bestQValue)
					{
						bestQValue = qValue;
						greedyEdge = edge;
					}
				}
				else
				{
					if (qValue < worstQValue)
					{
						worstQValue = qValue;
						greedyEdge = edge;
					}
				}
			}

			return greedyEdge;
		}

		/// <summary>
		/// For goals, returns 0 in reward mode and 1 otherwise. Otherwise it sums probability times
		/// successor value; for example, targets with probabilities 0.3 and 0.7 and values 1 and 0
		/// give 0.3. In reward mode, each term also adds rewards[0] as read after Jump.
		/// </summary>
		public double GetQValue(Edge edge, bool sourceIsGoal)
		{
			if (sourceIsGoal)
			{
				if (this.parameters.expReward)
				{
					return 0;
				}
				return 1;
			}

			double qValue = 0;
			if (this.parameters.expReward)
			{
				var indexFilter = new int[] { this.parameters.rewardExpressionIndex };
				double[] rewards = new double[1];
				foreach (var target in this.parameters.network.GetTargetCombinations(ref edge.GetSource(), edge.GetSync()))
				{
					parameters.network.Jump(ref edge.GetSource(), edge.GetSync(), target, null, indexFilter, rewards, out T next);
					// Looking up a successor may create its node, so evaluating a Q-value can grow
					// the graph.
					var nextNode = GetOrInitializeNode(ref next);
					qValue += this.parameters.network.GetProbability(ref edge.GetSource(), edge.GetSync(), target) * (rewards[0] + nextNode.GetValue());
				}
			}
			else
			{
				foreach (var target in this.parameters.network.GetTargetCombinations(ref edge.GetSource(), edge.GetSync()))
				{
					parameters.network.Jump(ref edge.GetSource(), edge.GetSync(), target, null, null, null, out T next);
					var nextNode = GetOrInitializeNode(ref next);
					qValue += this.parameters.network.GetProbability(ref edge.GetSource(), edge.GetSync(), target) * nextNode.GetValue();
				}
			}

			return qValue;
		}

		/// <summary>
		/// Goal nodes keep their value. Each pass picks the greedy edge again and stores its
		/// Q-value, repeating until the old and new values are epsilon-consistent. With no edge,
		/// the value is left unchanged; the greedy argument only decides whether the loop runs.
		/// </summary>
		public void UpdateValue(Node node, Edge greedy = null)
		{
			if (node.GetIsGoal())
				return;

			if (greedy == null)
				greedy = GetGreedyEdge(node);

			if (greedy != null)
			{
				double qValue;
				double oldValue;
				do
				{
					greedy = GetGreedyEdge(node);

					oldValue = node.GetValue();
					qValue = GetQValue(greedy, node.GetIsGoal());

					// update node with qValue
					node.UpdateValue(qValue, this.parameters.calcMax, this.parameters.expReward);


				} while (!this.parameters.IsEpsilonConsistent(oldValue, qValue));
			}
		}


		public Dictionary<Node, Edge> GetGreedyPolicy()
		{
			return this.greedyPolicy;
		}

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

		public void InsertNewIfNotInGreedyPolicy(Node node, Edge edge)
		{
			if (!this.greedyPolicy.ContainsKey(node))
			{
				this.greedyPolicy[node] = edge;
			}
		}

		public void ClearGreedyPolicy()
		{
			this.greedyPolicy.Clear();
		}

		/// <summary>
		/// Builds a fresh policy by depth-first search from the initial node, following greedy
		/// edges only and visiting each node once. It stops early on cancellation and returns what
		/// it has. Its GetGreedyEdge calls also update the stored greedyPolicy as they go.
		/// </summary>
		public Dictionary<Node, Edge> CalculateGreedyPolicy()
		{
			var greedyPolicy = new Dictionary<Node, Edge>();

			var initialNode = GetInitialNode();
			var stack = new Stack<Node>();
			stack.Push(initialNode);

			var visited = new HashSet<Node>() { initialNode };

			Node currNode;
			Edge currGreedy;
			while (stack.Count != 0)
			{
				if (this.parameters.operationState.CancellationToken.IsCancellationRequested)
				{
					break;
				}

				currNode = stack.Pop();
				currGreedy = GetGreedyEdge(currNode);

				greedyPolicy[currNode] = currGreedy;

				if (currGreedy != null)
				{
					var successorNodes = GetSuccessorNodes(currNode, currGreedy);
					foreach (var node in successorNodes)
					{
						if (!visited.Contains(node))
						{
							stack.Push(node);
							visited.Add(node);
						}
					}
				}
			}

			return greedyPolicy;
		}
	}
}
