/*
 * Checks that Kite.PriorityQueue pops the lowest cost first, including a node whose cost falls
 * after it was added.
 */
using System;
using Xunit;

public class PriorityQueueTests
{
	class Node : IComparable<Node>, IIndexable
	{
		internal float cost;
		public int Index { get; set; }
		public int CompareTo(Node other) { return cost.CompareTo(other.cost); }
	}

	[Fact]
	public void PopGivesTheCheapestNodeFirstAlsoAfterACostDrop()
	{
		// The navigator's search takes nodes cheapest first and lowers costs through UpdateCost.
		Kite.PriorityQueue<Node> queue = new Kite.PriorityQueue<Node>();
		Node late = new Node { cost = 9f };
		foreach (float cost in new[] { 5f, 3f, 8f, 1f, 7f })
		{
			queue.Add(new Node { cost = cost });
		}
		queue.Add(late);
		// The node goes in at 9 and drops to 2, so it must come out second, after 1; six added and
		// three popped leave three.
		late.cost = 2f;
		queue.UpdateCost(late);
		Assert.Equal(1f, queue.Pop().cost);
		Assert.Same(late, queue.Pop());
		Assert.Equal(3f, queue.Pop().cost);
		Assert.Equal(3, queue.Count);
	}
}
