/*
 * Rebuilds a process tree with simplified behaviour. Each process gets a fresh ProcessSymbol with
 * the same declarations, and when recursive is set each descendant does too. Every behaviour is
 * then rewritten by one shared ConstructOptimizer. All child copies are registered in the
 * optimizer's old-to-new map before any behaviour is rewritten, so process calls inside the
 * rewritten behaviour point to the copies. The rewriter optimises every expression it reaches. It
 * also collapses condition wrappers whose condition is neutral or that directly wrap a wrapper of
 * the same kind.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Expressions;

namespace Pelrifen.Language {
    public static class ConstructOptimizerExtensions {

        public static ProcessSymbol OptimizeBehaviour(this ProcessSymbol process, bool recursive = true) {
            // The copy starts with two constructor arguments left null; the private overload below
            // assigns its ChildProcesses and Behaviour, and no property of the original process is
            // assigned.
            ProcessSymbol newProcess = new ProcessSymbol(process.Name, process.EnclosingProcess, process.Actions, process.Exceptions, process.Constants, process.Datatypes, 
                process.Parameters, process.Variables, process.Functions, process.InitialValues, process.Properties, null, null, process.Options, process.Location);
            OptimizeBehaviour(new ConstructOptimizer(), process, newProcess, recursive);
            return newProcess;
        }

        private static void OptimizeBehaviour(ConstructOptimizer co, ProcessSymbol oldProcess, ProcessSymbol newProcess, bool recursive) {
            // All children at this level are copied and registered before any recursion or
            // rewriting, so a call from one child's behaviour to a sibling already finds its
            // replacement. When recursive is false each child maps to itself and calls keep their
            // old targets. Dictionary.Add throws if the same child symbol appears twice.
            newProcess.ChildProcesses = new ProcessSymbol[oldProcess.ChildProcesses.Length];
            for (int i = 0; i < oldProcess.ChildProcesses.Length; ++i) {
                ProcessSymbol child = oldProcess.ChildProcesses[i];
                newProcess.ChildProcesses[i] = recursive ? new ProcessSymbol(child.Name, newProcess, child.Actions, child.Exceptions, child.Constants, child.Datatypes, 
                    child.Parameters, child.Variables, child.Functions, child.InitialValues, child.Properties, null, null, child.Options, child.Location) : child;
                co.ChildProcessReplacement.Add(child, newProcess.ChildProcesses[i]);
            }

            // Descendants are handled depth first with the same optimizer, so the replacement map
            // grows across the whole tree, and a parent's behaviour is rewritten only after all of
            // its descendants.
            if (recursive) {
                for (int i = 0; i < oldProcess.ChildProcesses.Length; ++i) {
                    OptimizeBehaviour(co, oldProcess.ChildProcesses[i], newProcess.ChildProcesses[i], true);
                }
            }

            newProcess.Behaviour = co.Optimize(oldProcess.Behaviour);
        }

        private sealed class ConstructOptimizer : SyntaxTransformer {
            public readonly Dictionary<ProcessSymbol, ProcessSymbol> ChildProcessReplacement = new();

            public ConstructOptimizer() {

            }

            public Construct Optimize(Construct element) {
                return DoTransform(element);
            }

            protected override Expression Transform(Expression element) {
                return element.Optimize();
            }

            /// <summary>
            /// The indexer throws KeyNotFoundException if the called process was never registered
            /// earlier in this run; the call's parameters are reused unchanged.
            /// </summary>
            protected internal override Construct Transform(ProcessCall element) {
                return new ProcessCall(ChildProcessReplacement[element.Process], element.Parameters, element.Location);
            }

            /// <summary>
            /// A guard on true is dropped. A guard that directly wraps another guard becomes a
            /// single guard on the conjunction, with both locations merged: Guard(a, Guard(b, P))
            /// becomes Guard(a and b, P). The merged node is not transformed again here.
            /// </summary>
            protected internal override Construct Transform(Guard element) {
                if (BooleanValue.True.Equals(element.Condition)) {
                    return element.Behaviour;
                }
                if (element.Behaviour is Guard behaviour) {
                    var condLocation = element.Condition.Location.Merge(behaviour.Condition.Location);
                    var location = element.Location.Merge(behaviour.Location);
                    return new Guard(new BooleanAnd(element.Condition, behaviour.Condition, condLocation), behaviour.Behaviour, location);
                }
                return element;
            }

            /// <summary>
            /// Follows the Guard scheme: a true invariant vanishes, and directly nested invariants
            /// merge into one conjunction.
            /// </summary>
            protected internal override Construct Transform(Invariant element) {
                if (BooleanValue.True.Equals(element.Condition)) {
                    return element.Behaviour;
                }
                if (element.Behaviour is Invariant behaviour) {
                    var condLocation = element.Condition.Location.Merge(behaviour.Condition.Location);
                    var location = element.Location.Merge(behaviour.Location);
                    return new Invariant(new BooleanAnd(element.Condition, behaviour.Condition, condLocation), behaviour.Behaviour, location);
                }
                return element;
            }

            /// <summary>
            /// Unlike Guard, the merged node goes back through Transform, so a chain keeps
            /// collapsing: S(a, S(b, S(c, P))) becomes S(a and b, S(c, P)) and then S((a and b) and
            /// c, P).
            /// </summary>
            protected internal override Construct Transform(StaticInvariant element) {
                if (BooleanValue.True.Equals(element.Condition)) {
                    return element.Behaviour;
                }
                if (element.Behaviour is StaticInvariant behaviour) {
                    var condLocation = element.Condition.Location.Merge(behaviour.Condition.Location);
                    var location = element.Location.Merge(behaviour.Location);
                    return Transform(new StaticInvariant(new BooleanAnd(element.Condition, behaviour.Condition, condLocation), behaviour.Behaviour, location));
                }
                return element;
            }

            /// <summary>
            /// Urgent is the dual case: a false condition makes it a no-op, and nested conditions
            /// are joined with or, so Urgent(a, Urgent(b, P)) becomes Urgent(a or b, P).
            /// </summary>
            protected internal override Construct Transform(Urgent element) {
                if (BooleanValue.False.Equals(element.Condition)) {
                    return element.Behaviour;
                }
                if (element.Behaviour is Urgent behaviour) {
                    var condLocation = element.Condition.Location.Merge(behaviour.Condition.Location);
                    var location = element.Location.Merge(behaviour.Location);
                    return new Urgent(new BooleanOr(element.Condition, behaviour.Condition, condLocation), behaviour.Behaviour, location);
                }
                return element;
            }

            protected internal override Construct Transform(With element) {
                if (BooleanValue.True.Equals(element.Condition)) {
                    return element.Behaviour;
                }
                if (element.Behaviour is With behaviour) {
                    var condLocation = element.Condition.Location.Merge(behaviour.Condition.Location);
                    var location = element.Location.Merge(behaviour.Location);
                    return new With(new BooleanAnd(element.Condition, behaviour.Condition, condLocation), behaviour.Behaviour, location);
                }
                return element;
            }

            /// <summary>
            /// Like StaticInvariant, the merged node is transformed again, so longer StaticWith
            /// chains collapse fully.
            /// </summary>
            protected internal override Construct Transform(StaticWith element) {
                if (BooleanValue.True.Equals(element.Condition)) {
                    return element.Behaviour;
                }
                if (element.Behaviour is StaticWith behaviour) {
                    var condLocation = element.Condition.Location.Merge(behaviour.Condition.Location);
                    var location = element.Location.Merge(behaviour.Location);
                    return Transform(new StaticWith(new BooleanAnd(element.Condition, behaviour.Condition, condLocation), behaviour.Behaviour, location));
                }
                return element;
            }
        }
    }
}
