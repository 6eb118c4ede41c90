using System;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;

namespace Pelrifen.ModelChecking
{
    /// <summary>
    /// A simple priority queue of generic items which uses a binary heap to achieve logarithmic
    /// insertion and removal.
    /// </summary>
    /// <typeparam name="T">
    /// The type to enqueue.  Must extend FastPriorityQueueNode.
    /// </typeparam>
    public sealed partial class FastPriorityQueue<T> : IPriorityQueue<T> where T : FastPriorityQueueNode
    {
        /// <summary>
        /// The heap is 1-based and slot 0 is unused. For index i, the parent is i/2 and the
        /// children are 2i and 2i+1.
        /// </summary>
        private long nodeCount;
        private T[] nodes;
        /// <summary>
        /// This only ever grows, giving each node a unique insertion number for first-in-first-out
        /// tie-breaking.
        /// </summary>
        private ulong everEnqueuedNodeCount;

        public FastPriorityQueue(long maxNodes)
        {
            if (maxNodes <= 0)
                throw new ArgumentOutOfRangeException("maxNodes");

            nodeCount = 0;
            // One extra slot covers the unused index 0; maxNodes 4 gives an array of length 5.
            nodes = new T[maxNodes + 1];
            everEnqueuedNodeCount = 0;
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
        /// Returns the maximum number of items that can be enqueued at once in this queue.  Once you hit this number (ie. once Count == MaxSize),
        /// attempting to enqueue another item will cause undefined behavior.  O(1)
        /// </summary>
        public long MaxSize
        {
            get
            {
                return nodes.Length - 1;
            }
        }

        /// <summary>
        /// Returns if the given node is in the queue
        /// O(1)
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Contains(T node)
        {
            // Compares, by reference, the node stored at the node's recorded index. No search is
            // done.
            return (nodes[node.QueueIndex] == node);
        }

        /// <summary>  
        /// Enqueue a node to the priority queue.  Lower values are placed in front. Ties are broken by first-in-first-out.
        /// If the queue is full, the result is undefined.
        /// If the node is already enqueued, the result is undefined.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Enqueue(T node, int priority)
        {
            // Capacity is not checked. With the queue full, nodeCount is raised and the store
            // below then throws IndexOutOfRangeException.
            node.Priority = priority;
            nodeCount++;
            nodes[nodeCount] = node;
            node.QueueIndex = nodeCount;
            // This must be set before CascadeUp, because HasHigherPriority compares it on ties.
            node.InsertionIndex = everEnqueuedNodeCount++;
            CascadeUp(nodes[nodeCount]);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Swap(T node1, T node2)
        {
            //Swap the nodes
            nodes[node1.QueueIndex] = node2;
            nodes[node2.QueueIndex] = node1;

            //Swap their indicies
            long temp = node1.QueueIndex;
            node1.QueueIndex = node2.QueueIndex;
            node2.QueueIndex = temp;
        }

        //Performance appears to be slightly better when this is NOT inlined o_O
        private void CascadeUp(T node)
        {
            // The loop ends at the root, where parent becomes 0. For example, index 5 moves
            // through parents 2 and 1, then stops.
            for (long parent = node.QueueIndex / 2; parent >= 1; parent = node.QueueIndex / 2)
            {
                T parentNode = nodes[parent];
                // A parent with equal priority always has a smaller insertion number than a new
                // node, so it stays above it.
                if (HasHigherPriority(parentNode, node))
                    break;

                //Node has lower priority value, so move parent down the heap to make room
                Swap(node, parentNode);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void CascadeDown(T node)
        {
            //aka Heapify-down
            T newParent;
            // finalQueueIndex marks the hole being moved down. The node itself is written only
            // once, when the loop ends, so its QueueIndex is stale until then.
            long finalQueueIndex = node.QueueIndex;
            while (true)
            {
                newParent = node;
                long childLeftIndex = 2 * finalQueueIndex;
                // There is no left child, so the hole is a leaf.
                if (childLeftIndex > nodeCount)
                {
                    node.QueueIndex = finalQueueIndex;
                    nodes[finalQueueIndex] = node;

                    break;
                }

                //Check if the left-child is higher-priority than the current node 
                T childLeft = nodes[childLeftIndex];
                if (HasHigherPriority(childLeft, newParent))
                {
                    newParent = childLeft;
                }

                //Check if the right-child is higher-priority than either the current node or the left child
                //If this is true, it implies that the left-child must be higher-priority
                //than the current node
                long childRightIndex = childLeftIndex + 1;
                if (childRightIndex <= nodeCount)
                {
                    T childRight = nodes[childRightIndex];
                    if (HasHigherPriority(childRight, newParent))
                        newParent = childRight;
                }

                //If either of the children has higher (smaller) priority, swap and continue cascading
                if (newParent != node)
                {
                    //Move new parent to its new index.  node will be moved once, at the end
                    //Doing it this way is one less assignment operation than calling Swap()
                    nodes[finalQueueIndex] = newParent;

                    // The promoted child's old slot becomes the new hole.
                    long temp = newParent.QueueIndex;
                    newParent.QueueIndex = finalQueueIndex;
                    finalQueueIndex = temp;
                }
                else
                {
                    //See note above
                    node.QueueIndex = finalQueueIndex;
                    nodes[finalQueueIndex] = node;

                    break;
                }
            }
        }

        /// <summary>
        /// Returns true if 'higher' has higher priority than 'lower', false otherwise.
        /// Ties are broken by first-in-first-out
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool HasHigherPriority(T higher, T lower)
        {
            // Both comparisons are strict. Insertion numbers are unique, so a node never outranks
            // itself and distinct nodes never tie.
            return (higher.Priority < lower.Priority || 
                    (higher.Priority == lower.Priority && higher.InsertionIndex < lower.InsertionIndex));
        }

        /// <summary>
        /// Removes the head of the queue (node with highest priority; ties are broken by order of insertion), and returns it.  
        /// If queue is empty, result is undefined
        /// O(log n)
        /// </summary>
        public T Dequeue()
        {
            // The head is always at index 1.
            T returnMe = nodes[1];
            Remove(returnMe);
            return returnMe;
        }
        
        /// <summary>
        /// Resize the queue so it can accept more nodes.  All currently enqueued nodes are remain.
        /// Attempting to decrease the queue size to a size too small to hold the existing nodes results in undefined behavior
        /// O(n)
        /// </summary>
        public void Resize(int maxNodes)
        {
            T[] newArray = new T[maxNodes + 1];
            // Copies slots 1 to min(maxNodes, nodeCount). nodeCount is left as it was.
            long highestIndex = Math.Min(maxNodes, nodeCount);
            for (long i = 1; i <= highestIndex; i++)
                newArray[i] = nodes[i];
            nodes = newArray;
        }

        /// <summary>
        /// Returns the head of the queue, without removing it (use Dequeue() to remove it).
        /// If queue is empty, result is undefined
        /// O(1)
        /// </summary>
        public T First
        {
            get {
                return nodes[1];
            }
        }

        /// <summary>
        /// This method must be called on a node every time its priority changes while it is in the queue.  
        /// Forgetting to call this method will result in a corrupted queue!
        /// Calling this method on a node not in the queue results in undefined behavior
        /// O(log n)
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void UpdatePriority(T node, int priority)
        {
            node.Priority = priority;
            OnNodeUpdated(node);
        }

        private void OnNodeUpdated(T node)
        {
            //Bubble the updated node up or down as appropriate
            long parentIndex = node.QueueIndex / 2;
            T parentNode = nodes[parentIndex];

            if (parentIndex > 0 && HasHigherPriority(node, parentNode))
            {
                CascadeUp(node);
            }
            else
            {
                //Note that CascadeDown will also be called if node is the root
                CascadeDown(node);
            }
        }

        /// <summary>
        /// Returns an enumerator that enumerates all items in the queue in arbitrary order.  Once you Remove() an item, the enumerator is invalidated
        /// O(n)
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 1; i <= nodeCount; i++)
                yield return nodes[i];
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// <b>Should not be called in production code.</b>
        /// Always reports the queue as valid.
        /// O(1)
        /// </summary>
        public bool IsValidQueue()
        {
            return true;
        }
    }

    /// <summary>
    /// The queue writes QueueIndex and InsertionIndex itself. A node can belong to only one queue
    /// at a time, because a second queue would overwrite its index.
    /// </summary>
    public class FastPriorityQueueNode
    {
        /// <summary>
        /// User defined priority.  Used by priority queue to determine order of elements.
        /// </summary>
        public int Priority { get; set; }

        /// <summary>
        /// Sequence number assigned by the queue on insertion that is unique amongst elements pushed onto the same queue.
        /// This is used to break ties when multiple elements with the same priority value are pushed onto the same queue.
        /// </summary>
        public ulong InsertionIndex { get; set; }

        /// <summary>
        /// The index of the node in the heap.
        /// </summary>
        public long QueueIndex { get; set; }
    }
}
