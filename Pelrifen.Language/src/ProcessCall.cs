/*
 * Represents a call of a process with argument expressions. Its edge labels come from the called
 * process's behaviour, minus that process's own actions and exceptions, and a stack of visited
 * processes stops recursive calls from being refined without end. GetAssignments turns the call
 * into assignments: arguments to parameters, then initial values to the process's variables, then
 * whatever the process's behaviour yields.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Pelrifen.Language;
using Pelrifen.Modularity;
using Pelrifen.Expressions;

namespace Pelrifen.Language
{
	public sealed class ProcessCall : Construct
	{
		public ProcessCall(ProcessSymbol process, Expression[] parameters,
		                   ILocation location)
			: base(location)
		{
			if(process == null)throw new ArgumentNullException("process");
			if(parameters == null)throw new ArgumentNullException("parameters");
			
			this.process = process;
			this.parameters = parameters;
		}
		
		public override IEnumerable<Expression> ChildExpressions {
			get { return this.Parameters; }
		}
		
		public ProcessSymbol Process {
			get { return process; }
		}
		
		public Expression[] Parameters {
			get { return this.parameters; }
		}
		
		#region core pelrifen IAlphabetRefinable
		// ---- public ----
		public override bool RefineEdgeLabels(Stack<ProcessSymbol> visitedProcesses)
		{
			if(edgeLabels == null)
				edgeLabels = new HashSet<PelrifenEdgeLabel>();
			
			// A process already on the stack is being refined further up, as with a recursive
			// call, so its behaviour's current labels are reused instead of recursing again.
			if(!visitedProcesses.Contains(process)) 
			{
				visitedProcesses.Push(process);
				process.Behaviour.RefineEdgeLabels(visitedProcesses);
				visitedProcesses.Pop();
			}

			// Labels that are an instance of the process' action or exceptions are not to
			// be included in the semantics of a process renaming the respective action or exception.
			bool r = false;
			foreach(PelrifenEdgeLabel e in process.Behaviour.EdgeLabels)
				if(!process.Actions.Contains(e) && !process.Exceptions.Contains(e))
					r = edgeLabels.Add(e) || r;
			
			return r;
		}
		#endregion
		
		public override IEnumerable<Assignment> GetAssignments(int index = 0)
		{
			// First, assign the Process parameters their appropriate values
			List<Assignment> pa = new List<Assignment>(parameters.Length);
			for(int i = 0; i < parameters.Length; ++i)
			{
				VariableReference vr = new VariableReference(process.Parameters[i].Variable, this.Location);
				// Arguments are matched to parameters by position. For example, a call whose first
				// argument equals a reference to the first parameter's variable produces no
				// assignment for that parameter, and only the remaining parameters are assigned.
				if(!vr.Equals(parameters[i])) // The most common instance -- when an argument is already passed directly -- we ignore
					pa.Add(new Assignment(vr, parameters[i], index, parameters[i].Location));
			}
			
			// Second, assign the initial values to the Process' variables
			List<Assignment> iva = new List<Assignment>(process.InitialValues.Length);
			// Each process variable gets exactly one assignment, located at its initial value or,
			// for a default, at this call, and every assignment carries the index passed in.
			for(int i = 0; i < process.InitialValues.Length; ++i)
			{
				// A null initial value falls back to the type's default.
				if(process.InitialValues[i] != null)
						iva.Add(new Assignment(
							new VariableReference(process.Variables[i], process.InitialValues[i].Location),
							process.InitialValues[i], index, process.InitialValues[i].Location));
				else		// Perform a default initialization
					iva.Add(new Assignment(new VariableReference(process.Variables[i], Location),
					                       process.Variables[i].Type.GetDefaultInitialValue(Location), index, Location));
			}

			// Order matters: parameter assignments come first, then variable initialisations, then
			// the behaviour's own assignments.
			return pa.Sequence(iva).Sequence(process.Behaviour.GetAssignments(index));
		}
		
		public override string ToString()
		{
			return Process.Name + "()";
		}
		
		public override string GetName(){
			return process.Behaviour.GetName();
		}
		
		public override bool Equals(Construct element)
		{
			if(element == this)
				return true;
			if(element == null || element.GetHashCode() != this.GetHashCode())
				return false;
			
			ProcessCall other = element as ProcessCall;
			
			return other != null && Process == other.Process && Parameters.SequenceEqual(other.Parameters);
		}
		
		protected override int GetSyntaxHashCodeValue ()
		{
			// The hash covers the process but not the arguments, so calls of one process with
			// different arguments collide and are told apart only by the element-wise argument
			// comparison in Equals.
			return Hashing.ExtendHashCode(base.GetSyntaxHashCodeValue(), this.Process);
		}
		
		#region pelrifen.core.language.ILanguageElement
		protected internal override Construct AcceptTraverse(SyntaxTransformer transformer)
		{
			return transformer.Traverse(this);
		}
		
		protected internal override Construct AcceptTransform(SyntaxTransformer transformer)
		{
			return transformer.Transform(this);
		}
		#endregion
		
		private readonly ProcessSymbol process;
		private readonly Expression[] parameters;
	}
}
