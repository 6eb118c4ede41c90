/*
 * Stack of structs over a growable array, using a reserve-then-commit protocol: Reserve returns a
 * reference to the slot above the top and doubles the array when full, and only Add makes that
 * slot part of the stack.
 */
using System;
using Pelrifen.Exploration;

namespace Pelrifen.StateSpace {
	public class StateStack<T> where T: struct, IState<T> {
		private T[] states;
		private long count;
		
		public StateStack(long initialSize = 16) {
			if (initialSize <= 0) {
				throw new ArgumentOutOfRangeException(nameof(initialSize));
			}
			states = new T[initialSize];
		}

		public ref T Reserve() {
			if (states.Length == count) {
				Array.Resize(ref states, states.Length*2);
			}
			return ref states[count];
		}

		public void Add() {
			++count;
		}

		public ref T Get() {
			return ref states[count - 1];
		}

		public void Remove() {
			// Clears the popped slot to default before shrinking.
			states[count - 1] = new();
			--count;
		}

		public ref T this[long index] {
			get {
				return ref states[index];
			}
		}

		public long Count {
			get {
				return count;
			}
		}

		public long Capacity {
			get {
				return states.Length;
			}
		}
	}
}
