using System;
using System.Collections.Generic;

namespace Pelrifen.Expressions {
	/// <summary>
	/// Base class for all composite types, i.e.,
	/// bounded types, datatypes, arrays, and option types.
	/// </summary>
	public abstract class CompositeType : ValueSymbolType {
		/// <summary>
		/// Gets the subtypes of this type.
		/// </summary>
		public abstract IEnumerable<ValueSymbolType> NestedTypes { get; }

		/// <summary>
		/// Gets a value indicating whether this type contains
		/// continuous fields or variables.
		/// </summary>
		protected abstract bool IsDirectlyDependent { get; }

		protected CompositeType() {
		}

		/// <summary>
		/// Gets the depth of nesting for this type.
		/// An atomic type has nesting depth 0.
		/// </summary>
		public int GetNestingDepth() {
			// An atomic type has depth 0 and each composite level adds 1. For example, an option
			// of an option of int has depth 2.
			return GetNestingDepth(new Stack<CompositeType>());
		}

		/// <summary>
		/// Gets the depth of nesting for this type.
		/// An atomic type has nesting depth 0.
		/// </summary>
		/// <param name="typeStack">A stack containing all composite types being considered,
		/// to ensure termination for recursive datatypes.</param>
		private int GetNestingDepth(Stack<CompositeType> typeStack) {
			// A type met again on the current path is a recursive datatype. It returns
			// int.MinValue, so that +1 stays far below 0 and the cycle adds no depth.
			if(typeStack.Contains(this))
				return int.MinValue;
			typeStack.Push(this);
			int maxDepth = 0;
			foreach(ValueSymbolType nestedType in NestedTypes) {
				CompositeType nestedCompositeType = nestedType as CompositeType;
				if(nestedCompositeType != null)
					maxDepth = Math.Max(maxDepth, nestedCompositeType.GetNestingDepth(typeStack) + 1);
			}
			// The pop undoes the push, so sibling branches that share a type are still visited.
			typeStack.Pop();
			return maxDepth;
		}

		/// <summary>
		/// Gets a value indicating whether this type contains
		/// continuous fields or variables.
		/// </summary>
		public sealed override bool IsDependent {
			get {
				return GetIsDependent(new Stack<CompositeType>());
			}
		}

		/// <summary>
		/// Gets a value indicating whether this type contains
		/// continuous fields or variables.
		/// </summary>
		/// <param name="typeStack">A stack containing all composite types being considered,
		/// to ensure termination for recursive datatypes.</param>
		private bool GetIsDependent(Stack<CompositeType> typeStack) {
			// The answer is true as soon as any member is found dependent, so the search stops at
			// the first hit.
			bool isDependent = IsDirectlyDependent;
			if(isDependent)
				// Don't have to answer the question any more recursively,
				// as we just need to know if we have at least one dependent
				// member.
				return true;
			if(typeStack.Contains(this))
				// Isn't dependent so far, and looping anyway,
				// so must not be dependent.
				return isDependent;
			typeStack.Push(this);
			try {
				foreach(ValueSymbolType nestedType in NestedTypes) {
					CompositeType nestedCompositeType = nestedType as CompositeType;
					if(nestedCompositeType != null) {
						if(nestedCompositeType.GetIsDependent(typeStack))
							return true;
					} else {
						if(nestedType.IsDependent)
							return true;
					}
				}
				return false;
			} finally {
				// The pop runs in a finally block so that the early returns inside the loop still
				// leave the stack balanced.
				typeStack.Pop();
			}
		}
	}
}
