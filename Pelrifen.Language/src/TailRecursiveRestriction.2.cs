using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Pair = Pelrifen.Pair;
using Pelrifen.Graphs;
using Pelrifen.Modularity;
using System.ComponentModel.Composition;

namespace Pelrifen.Language
{
	/// <summary>
	/// Represents the restriction that no tail-recursive process calls may be followed by other tail-recursive process calls.
	/// </summary>
	[Export(typeof(IComponent))]
	public sealed class TailRecursiveRestriction : IModelRestriction
	{
		/// <summary>
		/// Gets the id of the restriction component.
		/// </summary>
		public Guid Id
		{
			get { return PelrifenComponents.TailRecursiveRestriction; }
		}

		/// <summary>
		/// Gets the name of the restriction.
		/// </summary>
		public string Name
		{
			get { return "No process call cycles with non-tail-recursive calls"; }
		}

		/// <summary>
		/// Gets a collection of ids of modelling formalisms to which the restriction can be applied.
		/// </summary>
		public IEnumerable<Guid> ModellingFormalisms
		{
			get
			{
				yield return PelrifenComponents.PelrifenModellingFormalism;
			}
		}

		/// <summary>
		/// Checks the applicability of the restriction on a given model.
		/// </summary>
		/// <param name="model">The model to check.</param>
		/// <param name="operationState">The operation state of this action.</param>
		/// <param name="errors">An error handler.</param>
		/// <returns>Whether the model fulfils the restriction, or null if cancellation occurred.</returns>
		public bool? Check(IModel model, OperationState operationState, IErrorHandler errors)
		{
			#region Checks

			if (model == null)
			{
				throw new ArgumentNullException("model");
			}
			if (errors == null)
			{
				throw new ArgumentNullException("errors");
			}
			if (!(model is PelrifenModel pelrifen))
			{
				throw new ArgumentException();
			}

			#endregion

			operationState.Status = "Checking for absence of non-tail-recursive process call cycles...";
			try
			{
				// Check whether we got cancelled.
				if (operationState.CancellationToken.IsCancellationRequested)
				{
					return null;
				}

				var noCycles = true;

				// 0. Check whether process calls from within guards are tail-recursive.
				var callGraph = pelrifen.Process.GetCallGraph();
				foreach (var node in callGraph.Nodes)
				{
					foreach (var edge in node.Edges)
					{
						// For each guarded call, walk depth first along unguarded calls looking
						// for a path back to the calling process.
						if (edge.CallType.HasFlag(CallTypes.Guarded))
						{
							// Each stack entry is a node with the edges still to try; the last
							// edge of each entry is the one on the current path.
							var searcherStack = new List<Pair<CallGraphNode, List<CallGraphEdge>>>();
							searcherStack.Add(Pair.Create(node, new List<CallGraphEdge>(new[] { edge })));
							while (searcherStack.Count != 0)
							{
								var searcher = searcherStack[searcherStack.Count - 1];
								if (searcher.Item2.Count == 0)
								{
									// Once a node is exhausted, it is popped and the edge that led
									// to it is dropped from its parent.
									searcherStack.RemoveAt(searcherStack.Count - 1);
									if (searcherStack.Count != 0)
									{
										searcherStack[searcherStack.Count - 1].Item2.RemoveAt(
											searcherStack[searcherStack.Count - 1].Item2.Count - 1);
									}
								}
								else
								{
									var nextEdge = searcher.Item2[searcher.Item2.Count - 1];
									if (ReferenceEquals(nextEdge.TargetNode, node))
									{
										var abortSearch = false;
										// Every edge on the found cycle is checked for reading a
										// variable that an edge changes.
										for (int i = searcherStack.Count - 1; i >= 0; i--)
										{
											var entryEdge = searcherStack[i].Item2[searcherStack[i].Item2.Count - 1];
											if (entryEdge.ImmediateVariables.Any(iv => entryEdge.ChangedVariables.Contains(iv)))
											{
												errors.Add(new Error(string.Empty, "Cannot read local variables, or process parameters that change, immediately before a recursive process call.", Severity.ModelError, entryEdge.Location, Id));
												noCycles = false;
												abortSearch = true;
												break;
											}
										}
										if (abortSearch)
										{
											// Only leaves the search loop for this edge, reporting
											// one error per guarded edge.
											break;
										}
										searcher.Item2.RemoveAt(searcher.Item2.Count - 1);
									}
									else if (searcherStack.Any(s => ReferenceEquals(s.Item1, nextEdge.TargetNode)))
									{
										// The target is already on the current path, so this edge
										// closes a cycle that avoids the start node; drop it.
										searcher.Item2.RemoveAt(searcher.Item2.Count - 1);
									}
									else
									{
										// Unguarded-only expansion; nodes already on the current
										// path are not entered again.
										searcherStack.Add(Pair.Create(nextEdge.TargetNode,
											new List<CallGraphEdge>(nextEdge.TargetNode.Edges.Where(e => !e.CallType
												.HasFlag(CallTypes.Guarded)))));
									}
								}
							}
						}
					}
				}

				// 1. Acquire strongly connected components.
				foreach (var scc in callGraph.GetStronglyConnectedComponents())
				{
					foreach (var callEdgeList in scc)
					{
						// Check whether we got cancelled.
						if (operationState.CancellationToken.IsCancellationRequested)
						{
							return null;
						}

						// 3. Find non-tail-recursive calls within those components.
						var nonTailRecursiveCallEdge = callEdgeList.Edges.FirstOrDefault(
							edge => scc.Contains(edge.TargetNode) && !edge.CallType.HasFlag(CallTypes.TailRecursive));
						if (nonTailRecursiveCallEdge != null)
						{
							errors.Add(new Error(string.Empty, "Process call cycle with non-tail-recursive call found.", Severity.ModelError, nonTailRecursiveCallEdge.Location, Id));
							noCycles = false;
							break;
						}

						// 4. Ensure that no co-immediate calls to processes of the same component occur.
						var coImmediateCallEdge = callEdgeList.Edges.FirstOrDefault(
							edge => scc.Contains(edge.TargetNode) && edge.CallType.HasFlag(CallTypes.CoImmediate));
						if (coImmediateCallEdge != null)
						{
							errors.Add(new Error(string.Empty, "Neighboring call to the same process invalidates tail-recursiveness of call.", Severity.ModelError, coImmediateCallEdge.Location, Id));
							noCycles = false;
							break;
						}
					}
				}
				operationState.Progress = 1.0f;
				// False when any error was reported above; all components are still checked to
				// gather every error.
				return noCycles;
			}
			finally
			{
				operationState.MarkCompleted();
			}
		}
	}
}
