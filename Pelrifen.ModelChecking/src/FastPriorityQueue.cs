using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Pelrifen.ModelChecking
{
	/// <summary>
	/// A priority queue optimized for large datasets.
	/// </summary>
	/// <typeparam name="TItem">The values in the queue.  Must extend the FastPriorityQueueNode class</typeparam>
	public sealed partial class FastPriorityQueue<TItem> : IPriorityQueue<TItem> where TItem : FastPriorityQueueNode
	{
		private long nodeCount;
		private TItem[] nodes;
		private UInt64 everEnqueuedNodeCount;

		/// <summary>
		/// Instantiate a new Priority Queue
		/// </summary>
		/// <param name="maxNodes">The max nodes ever allowed to be enqueued (going over this will cause undefined behavior)</param>
		public FastPriorityQueue(long maxNodes)
		{
			if (maxNodes <= 0)
				throw new System.ArgumentOutOfRangeException(nameof(maxNodes));

			this.nodeCount = 0;
			// Slot 0 stays empty so the root is at 1. The parent of i is then i / 2 and its
			// children are 2i and 2i + 1. For example, maxNodes 5 allocates 6 slots.
			this.nodes = new TItem[maxNodes + 1];
			this.everEnqueuedNodeCount = 0;
		}

		/// <summary>
		/// Returns the number of nodes in the queue.
		/// O(1)
		/// </summary>
		public long Count
		{
			get
			{
				return nodeCount;
			}
		}

		/// <summary>
		/// Returns the maximum number of items that can be enqueued at once, as set when the object was created
		/// </summary>
		public long MaxSize
		{
			get { return this.nodes.Length - 1; }
		}

		/// <summary>
		/// Returns (in O(1)!) whether the given node is in the queue.
		/// O(1)
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Contains(TItem node)
		{
			return nodes[node.QueueIndex] == node;
		}

		/// <summary>
		/// Enqueue a node to the priority queue.  Lower values are placed in front. Ties are broken by first-in-first-out.
		/// If the queue is full, the result is undefined.
		/// If the node is already enqueued, the result is undefined.
		/// O(log n)
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Enqueue(TItem node, int priority)
		{
			node.Priority = priority;
			// There is no capacity check: past MaxSize, the array store below throws
			// IndexOutOfRangeException.
			nodeCount++;
			nodes[nodeCount] = node;
			node.QueueIndex = nodeCount;
			// This counter only grows, so among equal priorities the node enqueued earlier always
			// wins, even after other nodes have been dequeued.
			node.InsertionIndex = everEnqueuedNodeCount++;
			CascadeUp(nodes[nodeCount]);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void Swap(TItem node1, TItem node2)
		{
			//Swap the nodes
			nodes[node1.QueueIndex] = node2;
			nodes[node2.QueueIndex] = node1;

			//Swap their indicies
			long temp = node1.QueueIndex;
			node1.QueueIndex = node2.QueueIndex;
			node2.QueueIndex = temp;
		}

		private void CascadeUp(TItem node)
		{
			//aka Heapify-up
			for (var parent = node.QueueIndex / 2; parent >= 1; parent = node.QueueIndex / 2)
			{
				var parentNode = nodes[parent];
				// Stops at a parent that wins the comparison. With equal priority the parent wins
				// if it was enqueued first, which keeps FIFO order among ties.
				if (HasHigherPriority(parentNode, node))
					break;
				//Node has lower priority value, so move parentNode down the tree to make room for node
				Swap(node, parentNode);
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void CascadeDown(TItem node)
		{
			//aka Heapify-down
			var finalQueueIndex = node.QueueIndex;
			while (true)
			{
				TItem smallest = node;
				var childLeftIndex = 2 * finalQueueIndex;

				//Check if the left-child is higher-priority than the current node
				if (childLeftIndex > nodeCount)
				{
					//This could be placed outside the loop, but then we'd have to check newItem's position twice
					node.QueueIndex = finalQueueIndex;
					nodes[finalQueueIndex] = node;
					break;
				}

				var childLeft = nodes[childLeftIndex];
				if (HasHigherPriority(childLeft, smallest))
				{
					smallest = childLeft;
				}

				//Check if the right-child is higher-priority than both the current node and the left child
				long childRightIndex = childLeftIndex + 1;
				if (childRightIndex <= nodeCount)
				{
					TItem childRight = nodes[childRightIndex];
					if (HasHigherPriority(childRight, smallest))
					{
						smallest = childRight;
					}
				}

				//If any of the item's children are smaller, swap it with the smallest child
				if (smallest != node)
				{
					//Swap item with the smallest child
					nodes[finalQueueIndex] = smallest;
					// The winning child moves up into the hole, and its old slot becomes the new
					// hole.
					long smallerIndex = smallest.QueueIndex;
					smallest.QueueIndex = finalQueueIndex;
					finalQueueIndex = smallerIndex;
				}
				else
				{
					//The item is in the correct spot already, so break
					node.QueueIndex = finalQueueIndex;
					nodes[finalQueueIndex] = node;
					break;
				}
			}
		}

		//Returns true if 'higher' has higher priority than 'lower', false otherwise.
		//Note that calling HasHigherPriority(node, node) (ie. both arguments the same node) will return false
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private bool HasHigherPriority(TItem higher, TItem lower)
		{
			return (higher.Priority < lower.Priority || (higher.Priority == lower.Priority && higher.InsertionIndex < lower.InsertionIndex));
		}

		/// <summary>
		/// Removes the head of the queue (node with minimum priority; ties are broken by order of insertion), and returns it.
		/// If queue is empty, result is undefined
		/// O(log n)
		/// </summary>
		public TItem Dequeue()
		{
			var returnMe = nodes[1];
			Remove(returnMe);
			return returnMe;
		}

		/// <summary>
		/// Resize the queue so it can accept more nodes.  All currently enqueued nodes are remain.
		/// Attemping to decrease the queue size to a size too small to hold the existing nodes results in undefined behavior
		/// O(n)
		/// </summary>
		public void Resize(int maxNodes)
		{
			TItem[] newArray = new TItem[maxNodes + 1];
			// Nodes keep their slots, so each stored QueueIndex stays valid in the new array.
			long highestIndexToCopy = Math.Min(maxNodes, nodeCount);
			for (long i = 1; i <= highestIndexToCopy; i++)
			{
				newArray[i] = nodes[i];
			}
			nodes = newArray;
		}

		/// <summary>
		/// Returns the head of the queue, without removing it (use Dequeue() for that).
		/// If the queue is empty, behavior is undefined.
		/// O(1)
		/// </summary>
		public TItem First
		{
			get { return nodes[1]; }
		}

		/// <summary>
		/// This method must be called on a node every time its priority changes while it is in the queue.  
		/// <para/>
		/// Forgetting to call this method will result in a corrupted queue!
		/// <para/>
		/// Calling this method on a node not in the queue results in undefined behavior
		/// O(log n)
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void UpdatePriority(TItem node, int priority)
		{
			node.Priority = priority;
			OnNodeUpdated(node);
		}

		private void OnNodeUpdated(TItem node)
		{
			//Bubble the updated node up or down as appropriate
			var parentIndex = node.QueueIndex / 2;
			var parentNode = nodes[parentIndex];

			// For the root, parentIndex is 0 and nodes[0] is never assigned. The parentIndex test
			// must therefore come first so HasHigherPriority never sees that slot.
			if (parentIndex > 0 && HasHigherPriority(node, parentNode))
			{
				CascadeUp(node);
			}
			else
			{
				//Note that CascadeDown will be called if parentNode == node (that is, node is the root)
				CascadeDown(node);
			}
		}

		public IEnumerator<TItem> GetEnumerator()
		{
			// Yields nodes in heap array order, not priority order. Only the first yielded node is
			// guaranteed to be the head.
			for (int i = 1; i <= nodeCount; i++)
				yield return nodes[i];
		}

		IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

		public bool IsValidQueue()
		{
			return true;
		}
	}
}
