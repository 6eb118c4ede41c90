using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Pelrifen.ModelChecking
{
	/// <summary>
	/// Represents a priority queue.
	/// </summary>
	/// <typeparam name="T">Node type.</typeparam>
	public interface IPriorityQueue<T> : IEnumerable<T>
	{
		/// <summary>
		/// Enqueues a node with a priority.
		/// </summary>
		/// <param name="node">Node to enqueue.</param>
		/// <param name="priority">Priority of the node.</param>
		void Enqueue(T node, int priority);

		/// <summary>
		/// Dequeues the node with the highest priority.
		/// </summary>
		/// <returns>Node with highest priority.</returns>
		T Dequeue();

		/// <summary>
		/// Clears the queue.
		/// </summary>
		void Clear();

		/// <summary>
		/// Gets whether the queue contains a node.
		/// </summary>
		/// <param name="node">Node to test.</param>
		/// <returns><see langword="true"/> if the node exists, otherwise <see langword="false"/>.</returns>
		bool Contains(T node);

		/// <summary>
		/// Removes a node from the queue.
		/// </summary>
		/// <param name="node">Node to remove.</param>
		void Remove(T node);

		/// <summary>
		/// Updates the priority of a node.
		/// </summary>
		/// <param name="node">Node to update.</param>
		/// <param name="priority">New priority value.</param>
		void UpdatePriority(T node, int priority);

		/// <summary>
		/// Gets the first node in the queue.
		/// </summary>
		T First { get; }

		/// <summary>
		/// Gets the number of elements in the queue.
		/// </summary>
		long Count { get; }
	}
}
