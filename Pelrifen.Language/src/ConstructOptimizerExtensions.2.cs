/*
 * Rewrites a process tree's behaviour into a simpler form. The public entry copies the root
 * without children or behaviour, and the recursive helper copies each child the same way before
 * filling in ChildProcesses and Behaviour. One ConstructOptimizer is shared across the whole tree,
 * and it maps each old child to its replacement so that process calls point at the new symbols. It
 * also drops constant-true conditions (constant-false for urgent), merges directly nested
 * constructs of the same kind into one with a combined condition, and optimizes every expression
 * it visits.
 */
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
	/// <summary>
	/// Provides extensions concerning Pelrifen behaviour optimizations.
	/// </summary>
	public static class ConstructOptimizerExtensions
	{
		/// <summary>
		/// Optimizes the behavior of a process.
		/// </summary>
		/// <param name="process">The process symbol, whose behavior will be optimized.</param>
		/// <param name="recursive">Flag indicating whether to optimize child processes as well.</param>
		/// <returns>The process symbol, whose behavior has been replaced by an optimized version.</returns>
		public static ProcessSymbol OptimizeBehaviour(this ProcessSymbol process, bool recursive = true)
		{
			// Child processes and behaviour are passed as null here and filled in by the helper,
			// so the new symbol is incomplete until that call returns.
			var result = new ProcessSymbol(process.Name, process.EnclosingProcess, 
				process.Actions, process.Exceptions, process.Constants, 
				process.Datatypes, process.Parameters, process.Variables, 
				process.Functions, process.InitialValues, process.Properties, 
				null, null, process.Options, process.Location);
			OptimizeBehaviour(new ConstructOptimizer(), process, result, recursive);
			return result;
		}

		private static void OptimizeBehaviour(ConstructOptimizer co, ProcessSymbol oldProcess, ProcessSymbol newProcess, bool recursive)
		{
			// Every child at a level is created and registered before any of them is recursed into
			// or any behaviour is optimized, so a call from the parent or from one sibling to
			// another finds its target in the map.
			newProcess.ChildProcesses = new ProcessSymbol[oldProcess.ChildProcesses.Length];
			for (int i = 0; i < oldProcess.ChildProcesses.Length; i++)
			{
				var oldChild = oldProcess.ChildProcesses[i];
				// Without recursion the old child is kept and mapped to itself, so calls to it
				// stay unchanged and its own behaviour is not optimized.
				newProcess.ChildProcesses[i] = recursive ? new ProcessSymbol(oldChild.Name, newProcess,
					oldChild.Actions, oldChild.Exceptions, oldChild.Constants, oldChild.Datatypes, oldChild.Parameters,
					oldChild.Variables, oldChild.Functions, oldChild.InitialValues, oldChild.Properties,
					null, null, oldChild.Options, oldChild.Location) : oldChild;
				// The map is shared by the whole tree, and Dictionary.Add throws if the same old
				// symbol is registered twice.
				co.ChildProcessReplacement.Add(oldChild, newProcess.ChildProcesses[i]);
			}
			if (recursive)
			{
				for (int i = 0; i < oldProcess.ChildProcesses.Length; i++)
				{
					OptimizeBehaviour(co, oldProcess.ChildProcesses[i], newProcess.ChildProcesses[i], true);
				}
			}
			newProcess.Behaviour = co.Optimize(oldProcess.Behaviour);
		}

		private sealed class ConstructOptimizer : SyntaxTransformer
		{
			public readonly System.Collections.Generic.Dictionary<ProcessSymbol, ProcessSymbol> ChildProcessReplacement =
				new System.Collections.Generic.Dictionary<ProcessSymbol, ProcessSymbol>();

			public Construct Optimize(Construct element)
			{
				return this.DoTransform(element);
			}

			protected override Expression Transform(Expression element)
			{
				return element.Optimize();
			}

			protected internal override Construct Transform(ProcessCall element)
			{
				// The dictionary indexer throws KeyNotFoundException for a process the helper
				// never registered; parameters and location are kept as they are.
				return new ProcessCall(this.ChildProcessReplacement[element.Process], element.Parameters, element.Location);
			}

			protected internal override Construct Transform(Guard element)
			{
				if (BooleanValue.True.Equals(element.Condition))
				{
					return element.Behaviour;
				}
				// Merges only one level per call: guard a (guard b P) becomes guard (a && b) P,
				// with the condition locations and the construct locations merged.
				if (element.Behaviour is Guard guard)
				{
					var combinedCondition = element.Condition.Location.Merge(guard.Condition.Location);
					var combinedStructLoc = element.Location.Merge(guard.Location);
					return new Guard(new BooleanAnd(element.Condition, guard.Condition, combinedCondition), guard.Behaviour, 
						combinedStructLoc);
				}
				return element;
			}

			protected internal override Construct Transform(Invariant element)
			{
				if (BooleanValue.True.Equals(element.Condition))
				{
					return element.Behaviour;
				}
				if (element.Behaviour is Invariant invariant)
				{
					var combinedCondition = element.Condition.Location.Merge(invariant.Condition.Location);
					var combinedStructLoc = element.Location.Merge(invariant.Location);
					return new Invariant(new BooleanAnd(element.Condition, invariant.Condition, combinedCondition),
						invariant.Behaviour, combinedStructLoc);
				}
				return element;
			}

			protected internal override Construct Transform(StaticInvariant element)
			{
				if (BooleanValue.True.Equals(element.Condition))
				{
					return element.Behaviour;
				}
				if (element.Behaviour is StaticInvariant invariant)
				{
					var combinedCondition = element.Condition.Location.Merge(invariant.Condition.Location);
					var combinedStructLoc = element.Location.Merge(invariant.Location);
					// Unlike Guard, Invariant and With, the merged node is transformed again, so a
					// chain of three collapses at once: a over b over c P becomes (a && b) over c
					// P, then ((a && b) && c) P.
					return this.Transform(new StaticInvariant(new BooleanAnd(element.Condition, invariant.Condition, combinedCondition),
						invariant.Behaviour, combinedStructLoc));
				}
				return element;
			}

			protected internal override Construct Transform(Urgent element)
			{
				// Urgent is the dual case: a false condition adds nothing, and nested urgency
				// conditions are combined with OR rather than AND.
				if (BooleanValue.False.Equals(element.Condition))
				{
					return element.Behaviour;
				}
				if (element.Behaviour is Urgent urgent)
				{
					var combinedCondition = element.Condition.Location.Merge(urgent.Condition.Location);
					var combinedStructLoc = element.Location.Merge(urgent.Location);
					return new Urgent(new BooleanOr(element.Condition, urgent.Condition, combinedCondition),
						urgent.Behaviour, combinedStructLoc);
				}
				return element;
			}

			protected internal override Construct Transform(With element)
			{
				if (BooleanValue.True.Equals(element.Condition))
				{
					return element.Behaviour;
				}
				if (element.Behaviour is With with)
				{
					var combinedCondition = element.Condition.Location.Merge(with.Condition.Location);
					var combinedStructLoc = element.Location.Merge(with.Location);
					return new With(new BooleanAnd(element.Condition, with.Condition, combinedCondition), with.Behaviour, 
						combinedStructLoc);
				}
				return element;
			}

			protected internal override Construct Transform(StaticWith element)
			{
				if (BooleanValue.True.Equals(element.Condition))
				{
					return element.Behaviour;
				}
				if (element.Behaviour is StaticWith with)
				{
					var combinedCondition = element.Condition.Location.Merge(with.Condition.Location);
					var combinedStructLoc = element.Location.Merge(with.Location);
					return this.Transform(new StaticWith(new BooleanAnd(element.Condition, with.Condition, combinedCondition),
						with.Behaviour, combinedStructLoc));
				}
				return element;
			}

			/// <summary>
			/// Parallel nodes are returned as given rather than rebuilt.
			/// </summary>
			protected internal override Construct Transform(Parallel element)
				=> element;
		}
	}
}
