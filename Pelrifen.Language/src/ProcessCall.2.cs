using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;


namespace Pelrifen.Language
{
    /// <summary>
    /// Represents a process call.
    /// </summary>
    public sealed class ProcessCall : Construct
    {
        /// <summary>
        /// The process being called.
        /// </summary>
        private readonly ProcessSymbol process;
        /// <summary>
        /// The actual parameters of the process call, i.e., the parameters with which the process is instantiated.
        /// </summary>
        private readonly Expression[] parameters;


        /// <summary>
        /// Create a process call.
        /// </summary>
        /// <param name="process">The process being called.</param>
        /// <param name="parameters">The actual parameters of the process call, i.e., parameters with which the process is instantiated.</param>
        /// <param name="location">The location of the construct.</param>
        public ProcessCall(ProcessSymbol process, Expression[] parameters, ILocation location)
          : base(location)
        {
            // A null argument is rejected here so that later members can dereference both fields
            // without checking.
            if (process == null) throw new ArgumentNullException(nameof(process));
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));

            this.process = process;
            this.parameters = parameters;
        }


        /// <summary>
        /// The child expressions of the construct.
        /// </summary>
        public override IEnumerable<Expression> ChildExpressions
        {
            get { return parameters; }
        }


        /// <summary>
        /// The process being called.
        /// </summary>
        public ProcessSymbol Process
        {
            get { return process; }
        }

        /// <summary>
        /// The actual parameters of the process call, i.e., the parameters with which the process is instantiated.
        /// </summary>
        public Expression[] Parameters
        {
            get { return parameters; }
        }


        /// <summary>
        /// Compute all edge labels.
        /// </summary>
        /// <param name="visitedProcesses">The processes visited to compute the edge labels so far. This is needed to track recursion.</param>
        /// <returns>True if the set of edge labels has changed, false otherwise.</returns>
        public override bool RefineEdgeLabels(Stack<ProcessSymbol> visitedProcesses)
        {
            // The flag is set before recursing, so a call that reaches this construct again
            // through recursion sees it as already computed.
            isEdgeLabelsComputed = true;

            // Recursion guard: a process already on the stack is not descended into again, so
            // mutually recursive processes terminate and contribute whatever labels they have
            // collected so far.
            if (!visitedProcesses.Contains(process))
            {
                visitedProcesses.Push(process);
                process.Behaviour.RefineEdgeLabels(visitedProcesses);
                // Pop only after the recursive refinement, so the stack always holds exactly the
                // chain of processes currently being expanded.
                visitedProcesses.Pop();
            }

            bool changed = false;
            // Labels that are the callee's own actions or exceptions are left out; only labels not
            // declared by the process itself are propagated to the caller.
            foreach (PelrifenEdgeLabel label in process.Behaviour.EdgeLabels)
                if (!process.Actions.Contains(label) && !process.Exceptions.Contains(label))  // Store only non-positional labels.
                    changed |= edgeLabels.Add(label);

            return changed;
        }


        /// <summary>
        /// Gets the sequential assignments performed in the construct as an expression. If there are multiple assignment, it is an e-assignment.
        /// </summary>
        /// <param name="index">The index of the general assignment parts, needed when e-assignments are assigned.</param>
        /// <returns>The assignments as an expression.</returns>
        public override IEnumerable<Assignment> GetAssignments(int index = 0)
        {
            // One assignment per formal parameter; this indexes process.Parameters by the
            // actual-parameter count, so the call must supply at least as many formals as actuals.
            var parms = new List<Assignment>(parameters.Length);
            for (int i = 0; i < parameters.Length; i++)
            {
                var left = new VariableReference(process.Parameters[i].Variable, Location);
                // An actual that is already a reference to its own formal variable would be a
                // self-assignment, so it is skipped.
                if (!left.Equals(parameters[i]))
                    parms.Add(new Assignment(left, parameters[i], index, parameters[i].Location));
            }

            var vars = new List<Assignment>(process.InitialValues.Length);
            // Every local variable gets an assignment: its declared initial value if present,
            // otherwise the default value of its type, located at the call site.
            for (int i = 0; i < process.InitialValues.Length; i++)
            {
                if (process.InitialValues[i] != null)
                    vars.Add(new Assignment(new VariableReference(process.Variables[i], process.InitialValues[i].Location), process.InitialValues[i], index, process.InitialValues[i].Location));
                else
                    vars.Add(new Assignment(new VariableReference(process.Variables[i], Location), process.Variables[i].Type.GetDefaultInitialValue(Location), index, Location));
            }

            // Order matters: parameter bindings first, then local variable initialisation, then
            // the callee's own initial assignments, so later ones can use earlier values.
            return parms.Sequence(vars).Sequence(process.Behaviour.GetAssignments(index));
        }


        /// <summary>
        /// Returns a string representation of the construct.
        /// </summary>
        public override string ToString()
        {
            return Process.Name + "()";
        }


        /// <summary>
        /// Returns true if the two elements are syntactically equal.
        /// </summary>
        /// <param name="element">The element to compare to.</param>
        public override bool Equals(Construct element)
        {
            if (element == (object)this)
                return true;

            // Unequal hash codes prove inequality cheaply before the structural comparison.
            if (element == null || element.GetHashCode() != GetHashCode())
                return false;

            var other = element as ProcessCall;
            // Parameters are compared positionally; the hash covers only the process, so calls
            // that differ only in arguments share a hash and are told apart here.
            return other != null && Process == other.Process && Parameters.SequenceEqual(other.Parameters);
        }


        /// <summary>
        /// Get the syntactic hash code value.
        /// </summary>
        protected override int GetSyntaxHashCodeValue()
        {
            unchecked { return Hashing.ExtendHashCode(base.GetSyntaxHashCodeValue(), Process); }
        }


        /// <summary>
        /// Accept a construct visitor to traverse the construct tree.
        /// </summary>
        /// <param name="transformer">The transformer to accept.</param>
        protected internal override Construct AcceptTraverse(SyntaxTransformer transformer)
        {
            return transformer.Traverse(this);
        }

        /// <summary>
        /// Accept a transformer to transform the construct tree.
        /// </summary>
        /// <param name="transformer">The transformer to accept.</param>
        protected internal override Construct AcceptTransform(SyntaxTransformer transformer)
        {
            return transformer.Transform(this);
        }
    }
}
