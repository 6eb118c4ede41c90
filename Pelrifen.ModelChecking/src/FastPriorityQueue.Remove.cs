namespace Pelrifen.ModelChecking
{
	/// <summary>
	/// Removing nodes from the queue.
	/// </summary>
	public sealed partial class FastPriorityQueue<TItem>
	{
		/// <summary>
		/// Removes every node from the queue.
		/// O(n)
		/// </summary>
		public void Clear()
		{
			System.Array.Clear(nodes, 1, (int)nodeCount);
			nodeCount = 0;
		}

		/// <summary>
		/// Removes a node from the queue. The node does not need to be the head of the queue.
		/// If the node is not in the queue, the result is undefined.
		/// O(log n)
		/// </summary>
		public void Remove(TItem node)
		{
			// The last node takes the removed node's place and is moved up or down from there.
			if (node.QueueIndex == nodeCount)
			{
				nodes[nodeCount] = null;
				nodeCount--;
				return;
			}
			var formerLastNode = nodes[nodeCount];
			Swap(node, formerLastNode);
			nodes[nodeCount] = null;
			nodeCount--;
			OnNodeUpdated(formerLastNode);
		}
	}
}
